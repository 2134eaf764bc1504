/*
 * Reads a parameter XML file element by element and writes each value into the DorleRaParams given
 * to the constructor. Read tracks nesting depth and sends start, end and text events either to the
 * top-level handlers or to the nested ones. Text builds up in a shared buffer until the element
 * that owns it closes, and then it is passed to SetScalar or SetArray. Repeated container entries
 * (parameter groups, msms settings and fragmentation settings) are collected in temporary lists,
 * and the handlers always write into the last entry in each list. A container is copied into mqpar
 * when its closing tag arrives, and default fragmentation settings are filled in if the file
 * supplied none.
 */
using BaseLibS.Mol;
using BaseLibS.Util;
using MsLib.Fragment;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace DorleRaLibS.Domains.Peptides.Basic
{
    /// <summary>
    /// Streaming reader that fills a DorleRaParams from its XML file. Nesting depth decides what
    /// an element is: the root is at depth 0, named parameters and containers are at depth 1,
    /// container entries are at depth 2, and fields of a parameter group are at depth 3. Flags
    /// record which container is open.
    /// </summary>
    public class DorleRaParamsReaderV000 : DorleRaParamsReader
    {
        /// <summary>
        /// Each container flag is set by StartElementToplevel when its container opens and cleared
        /// by EndElementToplevel when it closes. StartElement and EndElement test them in this
        /// order.
        /// </summary>
        protected bool inParameterGroups;
        protected bool inMsmsParamsArray;
        protected bool inFragmentationParamsArray;
        /// <summary>
        /// Set for a top-level element or group field whose name is not known. While it is set,
        /// text is dropped and EndElement returns early.
        /// </summary>
        protected bool inUnknownParameter;

        /// <summary>
        /// The parameter whose value is being read, or null between parameters. It stays set across
        /// the child elements of an array parameter, so each child's text is appended to
        /// currentArray.
        /// </summary>
        protected InputParameter currentItem;
        /// <summary>
        /// Holds the text of the current element for all handlers. It is cleared whenever a value
        /// is stored; otherwise the next value would carry the old text.
        /// </summary>
        protected readonly StringBuilder buffer = new StringBuilder();
        /// <summary>
        /// Collects one string per child element of an array parameter. For example, two children
        /// with text A and B give [A, B] when the parameter closes.
        /// </summary>
        protected readonly List<string> currentArray = new List<string>();

        protected readonly DorleRaParams mqpar;
        /// <summary>
        /// Entries of the open container. The last element is the one being filled.
        /// </summary>
        protected readonly List<GroupParams> tmpGroups = new List<GroupParams>();
        protected readonly List<FragmentSpectrumSettings> tmpMsmsParams = new List<FragmentSpectrumSettings>();
        protected readonly List<FragmentationTypeSettings> tmpFragmentationParams = new List<FragmentationTypeSettings>();
        /// <summary>
        /// The number of open, non-empty elements above the current node.
        /// </summary>
        protected int level;

        public DorleRaParamsReaderV000(DorleRaParams mqpar)
        {
            this.mqpar = mqpar;
        }

        /// <summary>
        /// Each of these throws if its list is empty, so an entry element must open before any of
        /// its fields.
        /// </summary>
        protected GroupParams CurrentGroup => tmpGroups[tmpGroups.Count - 1];
        private FragmentSpectrumSettings CurrentMsmsParams => tmpMsmsParams[tmpMsmsParams.Count - 1];
        private FragmentationTypeSettings CurrentFragmentationParams => tmpFragmentationParams[tmpFragmentationParams.Count - 1];

        public override void Read(string filePath)
        {
            level = 0;
            var myStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var myReader = new XmlTextReader(new StreamReader(myStream));
            // Stops the reader from resolving external resources, such as DTDs, that the file may
            // reference.
            myReader.XmlResolver = null;
            while (myReader.Read())
            {
                switch (myReader.NodeType)
                {
                    case XmlNodeType.Element:
                        var tag = myReader.Name;
                        var isEmpty = myReader.IsEmptyElement;
                        // Depth 0 is the root, which has no handler. Elements at depth 1 go to the
                        // top-level handler.
                        if (level == 1)
                        {
                            StartElementToplevel(tag);
                            // An empty element such as <x/> produces no end node, so its end
                            // handler is called right away.
                            if (isEmpty)
                            {
                                EndElementToplevel(tag);
                            }
                        }
                        else if (level > 1)
                        {
                            StartElement(tag, isEmpty);
                            if (isEmpty)
                            {
                                EndElement(tag);
                            }
                        }
                        // Depth is raised after the handlers run, so a handler sees the depth of
                        // the element itself. For example, a field inside a parameterGroup sees 3.
                        if (!isEmpty) { level++; }
                        break;
                    case XmlNodeType.EndElement:
                        // Lowered before dispatch, so the end handler sees the same depth as the
                        // matching start handler.
                        level--;
                        if (level == 1)
                        {
                            EndElementToplevel(myReader.Name);
                        }
                        else if (level > 1)
                        {
                            EndElement(myReader.Name);
                        }
                        break;
                    // Only Text nodes feed the buffer. Whitespace and CDATA nodes have other node
                    // types and are ignored here.
                    case XmlNodeType.Text:
                        Characters(myReader.Value, 0, myReader.Value.Length);
                        break;
                }
            }
            myReader.Close();

            // A file with no fragmentationParamsArray, or an empty one, gets one default entry per
            // fragmentation type.
            if (mqpar.fragmentationSettings.Count == 0)
            {
                SetDefaultFragmentationTypeSettings();
            }
        }

        /// <summary>
        /// Builds settings from each type's defaults and adds only names not already present, so
        /// when type names repeat the first entry is kept.
        /// </summary>
        private void SetDefaultFragmentationTypeSettings()
        {
            foreach (var ft in FragmentationType.AllTypes)
            {
                var settings = new FragmentationTypeSettings
                {
                    Name = ft.Name,
                    Connected = ft.ConnectedDefault,
                    ConnectedScore0 = ft.ConnectedScore0Default,
                    ConnectedScore1 = ft.ConnectedScore1Default,
                    ConnectedScore2 = ft.ConnectedScore2Default,
                    InternalFragments = ft.InternalFragmentsDefault,
                    InternalFragmentAas = ft.InternalFragmentAasDefault,
                    InternalFragmentWeight = ft.InternalFragmentWeightDefault
                };
                if (!mqpar.fragmentationSettings.ContainsKey(settings.Name))
                {
                    mqpar.fragmentationSettings.Add(settings.Name, settings);
                }
            }
        }

        /// <summary>
        /// Handles elements at depth 2 and deeper. Inside parameterGroups, a parameterGroup element
        /// starts a new group, its children at depth 3 are the group's fields, and anything deeper
        /// goes to StartElementGroup. In the msms and fragmentation arrays, an entry element starts
        /// a new settings object and any other element is looked up as a field of the latest entry.
        /// </summary>
        protected virtual void StartElement(string qName, bool isEmpty)
        {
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

        /// <summary>
        /// A name found in mqpar.map is a plain parameter and becomes currentItem. Otherwise the
        /// name selects a container flag, and any other name is skipped as unknown.
        /// </summary>
        protected virtual void StartElementToplevel(string qName)
        {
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

        /// <summary>
        /// Mirrors StartElement for depth 2 and deeper. Outside containers, the closing tag of a
        /// child of an array parameter moves the buffered text into currentArray. Inside a
        /// container, the handler for that container decides what happens.
        /// </summary>
        protected virtual void EndElement(string qName)
        {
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
            if (currentItem != null && currentItem.IsArray)
            {
                currentArray.Add(buffer.ToString());
                buffer.Clear();
            }
        }

        /// <summary>
        /// Stores a plain parameter's value. For a container, it moves the collected entries into
        /// mqpar and clears the temporary list and the flag. Groups replace mqpar.groups as a
        /// whole, while msms and fragmentation entries are added keyed by their Name.
        /// </summary>
        protected virtual void EndElementToplevel(string qName)
        {
            if (mqpar.map.ContainsKey(qName))
            {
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
                // Cleared so that text read after this element cannot be attached to it.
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
        /// offset and len select the slice of buf to append, and Read passes the whole value.
        /// </summary>
        protected virtual void Characters(string buf, int offset, int len)
        {
            if (inUnknownParameter)
            {
                return;
            }
            buffer.Append(buf, offset, len);
        }

        /// <summary>
        /// An unknown field name leaves currentItem unchanged and is not flagged as unknown.
        /// </summary>
        protected void StartElementFss(string qName)
        {
            if (CurrentMsmsParams.map.ContainsKey(qName))
            {
                currentItem = CurrentMsmsParams.map[qName];
            }
        }

        /// <summary>
        /// A field of the latest msms entry is stored the same way as in EndElementToplevel. The
        /// closing tag of a child of an array field adds one item to currentArray instead.
        /// </summary>
        protected void EndElementFss(string qName)
        {
            if (CurrentMsmsParams.map.ContainsKey(qName))
            {
                if (currentItem.IsArray)
                {
                    SetArray(currentArray.ToArray(), currentItem, CurrentMsmsParams);
                    currentArray.Clear();
                }
                else
                {
                    SetScalar(buffer.ToString(), currentItem, CurrentMsmsParams);
                    buffer.Clear();
                }
                currentItem = null;
                return;
            }
            if (currentItem != null && currentItem.IsArray)
            {
                currentArray.Add(buffer.ToString());
                buffer.Clear();
            }
        }

        protected void StartElementFts(string qName)
        {
            if (CurrentFragmentationParams.map.ContainsKey(qName))
            {
                currentItem = CurrentFragmentationParams.map[qName];
            }
        }

        /// <summary>
        /// Same handling as EndElementFss, but it targets the latest fragmentation entry.
        /// </summary>
        protected void EndElementFts(string qName)
        {
            if (CurrentFragmentationParams.map.ContainsKey(qName))
            {
                if (currentItem.IsArray)
                {
                    SetArray(currentArray.ToArray(), currentItem, CurrentFragmentationParams);
                    currentArray.Clear();
                }
                else
                {
                    SetScalar(buffer.ToString(), currentItem, CurrentFragmentationParams);
                    buffer.Clear();
                }
                currentItem = null;
                return;
            }
            if (currentItem != null && currentItem.IsArray)
            {
                currentArray.Add(buffer.ToString());
                buffer.Clear();
            }
        }

        /// <summary>
        /// Handles a field at depth 3 of the latest group. An unknown name sets inUnknownParameter,
        /// so its text is ignored until EndElementGroupToplevel clears the flag.
        /// </summary>
        protected virtual void StartElementGroupToplevel(string qName)
        {
            if (CurrentGroup.map.ContainsKey(qName))
            {
                currentItem = CurrentGroup.map[qName];
            }
            else
            {
                inUnknownParameter = true;
            }
        }

        /// <summary>
        /// Hook for elements below group fields. It does nothing here, so such elements contribute
        /// only through EndElementGroup.
        /// </summary>
        protected virtual void StartElementGroup(string qName) { }

        /// <summary>
        /// Stores the value of a known group field. For an unknown field it only clears
        /// inUnknownParameter.
        /// </summary>
        protected virtual void EndElementGroupToplevel(string qName)
        {
            if (CurrentGroup.map.ContainsKey(qName))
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
        /// Runs on the closing tag of a child of a group's array field and adds that child's text
        /// as one array item.
        /// </summary>
        protected virtual void EndElementGroup(string qName)
        {
            if (currentItem != null && currentItem.IsArray)
            {
                currentArray.Add(buffer.ToString());
                buffer.Clear();
            }
        }
    }
}
