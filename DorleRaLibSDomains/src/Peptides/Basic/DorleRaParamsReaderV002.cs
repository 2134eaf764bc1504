/*
 * Extends group reading so that a group field listed in mapIsobaricLabels is read as an array of
 * IsobaricLabelInfo objects instead of strings. Opening such a field sets inIsobaricLabels, and
 * each IsobaricLabelInfo element inside it appends a new object. The fields of that object are
 * stored one by one through a separate currentItemIsobaricLabel, which leaves currentItem pointing
 * at the group field. When the field closes, the collected objects are written to the group by
 * reflection.
 */
using BaseLibS.Mol;
using BaseLibS.Util;
using System.Collections.Generic;
using System.Reflection;

namespace DorleRaLibS.Domains.Peptides.Basic
{
    public class DorleRaParamsReaderV002 : DorleRaParamsReaderV001
    {
        /// <summary>
        /// True between the start and end of an isobaric-label field in a group.
        /// </summary>
        private bool inIsobaricLabels;

        private IsobaricLabelInfo CurrentIsobaricLabel => tmpIsobaricLabelsArray[tmpIsobaricLabelsArray.Count - 1];
        /// <summary>
        /// The field of the latest label being read. It is kept apart from currentItem, which still
        /// names the group field that receives the whole array.
        /// </summary>
        private InputParameter currentItemIsobaricLabel;

        private readonly List<IsobaricLabelInfo> tmpIsobaricLabelsArray = new List<IsobaricLabelInfo>();

        public DorleRaParamsReaderV002(DorleRaParams mqpar) : base(mqpar) { }

        /// <summary>
        /// A name in mapIsobaricLabels must also be a key of map, because the item is taken from
        /// map.
        /// </summary>
        protected override void StartElementGroupToplevel(string qName)
        {
            if (CurrentGroup.mapIsobaricLabels.ContainsKey(qName))
            {
                inIsobaricLabels = true;
                currentItem = CurrentGroup.map[qName];
            }
            else if (CurrentGroup.map.ContainsKey(qName))
            {
                currentItem = CurrentGroup.map[qName];
            }
            else
            {
                inUnknownParameter = true;
            }
        }

        protected override void EndElementGroupToplevel(string qName)
        {
            if (CurrentGroup.mapIsobaricLabels.ContainsKey(qName))
            {
                // Writes every label collected for this field, even when there are none, and then
                // clears the list and the flag.
                SetIsobaricLabelsArray(tmpIsobaricLabelsArray.ToArray(), currentItem, CurrentGroup);
                tmpIsobaricLabelsArray.Clear();
                currentItem = null;
                inIsobaricLabels = false;
            }
            else if (CurrentGroup.map.ContainsKey(qName))
            {
                if (currentItem != null)
                {
                    if (currentItem.IsArray)
                    {
                        SetArray(currentArray.ToArray(), currentItem, CurrentGroup);
                        currentArray.Clear();
                    }
                    else
                    {
                        SetScalar(buffer.ToString(), currentItem, CurrentGroup);
                        buffer.Clear();
                    }
                }
                currentItem = null;
            }
            else
            {
                inUnknownParameter = false;
            }
        }

        /// <summary>
        /// Sets the public field named by item.VariableName, or the property of that name when no
        /// such field exists.
        /// </summary>
        private static void SetIsobaricLabelsArray(IsobaricLabelInfo[] s, InputParameter item, GroupParams o)
        {
            var field = o.GetType().GetField(item.VariableName);

            if (field != null)
            {
                field.SetValue(o, s);
            }
            else
            {
                var prop = o.GetType().GetProperty(item.VariableName);
                prop.SetValue(o, s);
            }
        }

        protected override void StartElementGroup(string qName)
        {
            if (inIsobaricLabels)
            {
                // Each IsobaricLabelInfo element starts a new label, and its children are the
                // fields of that label.
                if (qName.Equals("IsobaricLabelInfo"))
                {
                    var isobaricLabel = new IsobaricLabelInfo();
                    tmpIsobaricLabelsArray.Add(isobaricLabel);
                    return;
                }
                StartElementIsobaricLabels(qName);
            }
        }

        private void StartElementIsobaricLabels(string qName)
        {
            if (CurrentIsobaricLabel.map.ContainsKey(qName))
            {
                currentItemIsobaricLabel = CurrentIsobaricLabel.map[qName];
            }
        }

        protected override void EndElementGroup(string qName)
        {
            if (inIsobaricLabels)
            {
                EndElementIsobaricLabels(qName);
            }
            else if (currentItem != null && currentItem.IsArray)
            {
                currentArray.Add(buffer.ToString());
                buffer.Clear();
            }
        }

        /// <summary>
        /// Label fields are always stored as scalars. A closing tag whose name is not in the
        /// label's map stores nothing.
        /// </summary>
        private void EndElementIsobaricLabels(string qName)
        {
            if (CurrentIsobaricLabel.map.ContainsKey(qName))
            {
                SetScalar(buffer.ToString(), currentItemIsobaricLabel, CurrentIsobaricLabel);
                buffer.Clear();
                currentItemIsobaricLabel = null;
            }
        }
    }
}
