/*
 * Extends the streaming reader with sequence database entries. A top-level element named in
 * mapFasta sets inFasta, and from then on every deeper element goes to the fasta branch, ahead of
 * groups, msms and fragmentation handling. Each FastaFileInfo child appends a new entry to
 * tmpFastaArray, and that entry's fields are set as scalars from the shared buffer through
 * currentItemFasta. When the container closes, the collected entries are stored as one array on
 * the mqpar member named by the item, through reflection. All other elements are handled as in the
 * base reader.
 */
using MsLib.Fragment;
using System.Collections.Generic;

namespace DorleRaLibS.Domains.Peptides.Basic
{
    /// <summary>
    /// Adds reading of sequence database entries. A top-level parameter listed in mapFasta holds
    /// FastaFileInfo children, and each child's fields are read as scalars.
    /// </summary>
    public class DorleRaParamsReaderV001 : DorleRaParamsReaderV000
    {
        /// <summary>
        /// Set when a mapFasta element opens at depth 1 and cleared when it closes. While it is
        /// set, StartElement and EndElement send every deeper element to the fasta methods.
        /// </summary>
        protected bool inFasta;

        /// <summary>
        /// Indexing an empty list throws, so a field element must come after its FastaFileInfo
        /// element.
        /// </summary>
        private BaseLibS.Mol.FastaFileInfo CurrentFasta => tmpFastaArray[tmpFastaArray.Count - 1];
        /// <summary>
        /// Kept separate from currentItem, which must keep holding the top-level fasta item until
        /// its container closes.
        /// </summary>
        private BaseLibS.Util.InputParameter currentItemFasta;

        /// <summary>
        /// The last entry is the one being filled. The list is cleared when its container closes,
        /// so a second fasta container starts empty.
        /// </summary>
        protected readonly List<BaseLibS.Mol.FastaFileInfo> tmpFastaArray = new List<BaseLibS.Mol.FastaFileInfo>();

        public DorleRaParamsReaderV001(DorleRaParams mqpar) : base(mqpar)
        {
        }

        protected override void StartElementToplevel(string qName)
        {
            // Checked before map. The item itself is taken from map, so a fasta name must appear
            // in both.
            if (mqpar.mapFasta.ContainsKey(qName))
            {
                inFasta = true;
                // currentItem keeps this item until the container closes, so that
                // EndElementToplevel can pass it to SetFastaArray.
                currentItem = mqpar.map[qName];
                return;
            }
            if (mqpar.map.ContainsKey(qName))
            {
                currentItem = mqpar.map[qName];
                return;
            }
            switch (qName)
            {
                case "parameterGroups":
                    inParameterGroups = true;
                    break;
                case "msmsParamsArray":
                    inMsmsParamsArray = true;
                    break;
                case "fragmentationParamsArray":
                    inFragmentationParamsArray = true;
                    break;
                default:
                    inUnknownParameter = true;
                    break;
            }
        }

        protected override void EndElementToplevel(string qName)
        {
            // Checked before map, so a name in both lists is treated as a fasta container and
            // never as an ordinary scalar or array.
            if (mqpar.mapFasta.ContainsKey(qName))
            {
                // Assigns the gathered entries as one array. An empty container gives an empty
                // array.
                SetFastaArray(tmpFastaArray.ToArray(), currentItem, mqpar);
                // ToArray made a new array, so clearing the list does not empty the value just
                // assigned.
                tmpFastaArray.Clear();
                currentItem = null;
                inFasta = false;
                return;
            }
            if (mqpar.map.ContainsKey(qName))
            {
                // Same as the base reader: array items take the entries gathered from child
                // elements, and scalars take the buffered text.
                if (currentItem.IsArray)
                {
                    SetArray(currentArray.ToArray(), currentItem, mqpar);
                    currentArray.Clear();
                }
                else
                {
                    SetScalar(buffer.ToString(), currentItem, mqpar);
                    buffer.Clear();
                }
                currentItem = null;
                return;
            }
            switch (qName)
            {
                case "parameterGroups":
                    mqpar.groups = tmpGroups.ToArray();
                    tmpGroups.Clear();
                    inParameterGroups = false;
                    break;
                case "msmsParamsArray":
                    foreach (var msp in tmpMsmsParams)
                    {
                        mqpar.msmsParams.Add(msp.Name, msp);
                    }
                    tmpMsmsParams.Clear();
                    inMsmsParamsArray = false;
                    break;
                case "fragmentationParamsArray":
                    foreach (var fta in tmpFragmentationParams)
                    {
                        mqpar.fragmentationSettings.Add(fta.Name, fta);
                    }
                    tmpFragmentationParams.Clear();
                    inFragmentationParamsArray = false;
                    break;
                default:
                    inUnknownParameter = false;
                    break;
            }
        }

        /// <summary>
        /// Sets the member named by item.VariableName through reflection, trying a public field
        /// first and then a public property. One of the two must exist.
        /// </summary>
        protected static void SetFastaArray(BaseLibS.Mol.FastaFileInfo[] s, BaseLibS.Util.InputParameter item, DorleRaParams o)
        {
            // When no public field has that name, the lookup returns null and the property is
            // tried.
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

        protected override void StartElement(string qName, bool isEmpty)
        {
            // Fasta entries are handled before all other containers.
            if (inFasta)
            {
                // Each FastaFileInfo element starts a new entry, and its child elements are that
                // entry's fields.
                if (qName.Equals("FastaFileInfo"))
                {
                    // The entry's own map then resolves the names of the field elements that
                    // follow.
                    var fastaFileInfo = new BaseLibS.Mol.FastaFileInfo();
                    tmpFastaArray.Add(fastaFileInfo);
                    return;
                }
                StartElementFasta(qName);
                // Returning here keeps fasta children out of the group, msms and fragmentation
                // branches, even if one of those flags is still set.
                return;
            }
            if (inParameterGroups)
            {
                if (qName.Equals("parameterGroup"))
                {
                    var group = new GroupParams();
                    tmpGroups.Add(group);
                    return;
                }
                if (level == 3)
                {
                    StartElementGroupToplevel(qName);
                }
                else
                {
                    StartElementGroup(qName);
                }
                return;
            }
            if (inMsmsParamsArray)
            {
                if (qName.Equals("msmsParams"))
                {
                    var msmsParam = new FragmentSpectrumSettings();
                    tmpMsmsParams.Add(msmsParam);
                    return;
                }
                StartElementFss(qName);
            }
            if (inFragmentationParamsArray)
            {
                if (qName.Equals("fragmentationParams"))
                {
                    var fps = new FragmentationTypeSettings();
                    tmpFragmentationParams.Add(fps);
                    return;
                }
                StartElementFts(qName);
            }
        }

        protected void StartElementFasta(string qName)
        {
            // Names not found in the entry's map are ignored.
            if (CurrentFasta.map.ContainsKey(qName))
            {
                // Stored apart from currentItem, so the top-level fasta item stays available for
                // the close of the container.
                currentItemFasta = CurrentFasta.map[qName];
            }
        }

        protected override void EndElement(string qName)
        {
            if (inFasta)
            {
                // For example, <list><FastaFileInfo><f>x</f></FastaFileInfo></list>, where list is
                // in mapFasta and f is a key of the entry's map: closing f sets that field to "x".
                // Closing FastaFileInfo changes nothing unless its name is also a key of the map.
                EndElementFasta(qName);
                return;
            }
            if (inParameterGroups)
            {
                if (level == 3)
                {
                    EndElementGroupToplevel(qName);
                }
                else
                {
                    EndElementGroup(qName);
                }
                return;
            }
            if (inMsmsParamsArray)
            {
                EndElementFss(qName);
                return;
            }
            if (inFragmentationParamsArray)
            {
                EndElementFts(qName);
                return;
            }
            if (inUnknownParameter)
            {
                return;
            }
            // Reached only outside every container, for a child of a top-level array parameter.
            if (currentItem != null && currentItem.IsArray)
            {
                currentArray.Add(buffer.ToString());
                buffer.Clear();
            }
        }

        protected void EndElementFasta(string qName)
        {
            // An element whose name is not in the entry's map is ignored, and its text stays in
            // the buffer.
            if (CurrentFasta.map.ContainsKey(qName))
            {
                // Fasta entry fields are read as scalars only.
                SetScalar(buffer.ToString(), currentItemFasta, CurrentFasta);
                buffer.Clear();
                // Cleared so that the next field has to be resolved again by StartElementFasta.
                currentItemFasta = null;
            }
        }
    }
}
