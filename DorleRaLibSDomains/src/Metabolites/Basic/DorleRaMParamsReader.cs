/*
 * Reads a parameter XML file into the given DorleRaMParams by streaming it with XmlTextReader and
 * routing each node to handlers by depth and by the current block. Children of the root are
 * top-level parameters, looked up in mqpar.map, except for two blocks. In the parameterGroups
 * block each parameterGroup element collects fields into a GroupParamsM. In the msmsParamsArray
 * block each msmsParams element collects fields into a FragmentSpectrumSettings. Text goes into
 * one shared buffer and is stored when the owning item closes. Array items gather one entry per
 * child element. Each block's results reach mqpar only when the block's closing tag is seen.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Collections.Generic;
using DorleRaLibS.Domains.Peptides.Basic;
using BaseLibS.Util;
using DorleRaLibS.Domains.Metabolites.Data;
using MsLib.Fragment;

namespace DorleRaLibS.Domains.Metabolites.Basic {
    public class DorleRaMParamsReader {
        /// <summary>
        /// Set between the top-level parameterGroups start and end tags, so deeper elements are
        /// sent to the group handlers.
        /// </summary>
        protected bool inParameterGroups;
        protected bool inMsmsParamsArray;
        /// <summary>
        /// Set for a top-level element that is neither a known parameter nor one of the two blocks;
        /// while it is set, text is dropped and nested end tags are ignored.
        /// </summary>
        protected bool inUnknownParameter;
        /// <summary>
        /// The parameter whose value is being collected; it is set on the item's start tag and
        /// reset to null once the value has been stored.
        /// </summary>
        protected InputParameter currentItem;
        protected readonly DorleRaMParams mqpar;
        /// <summary>
        /// Shared text accumulator: a scalar item receives its whole text, while an array item
        /// turns it into one entry at each child's end tag; it is cleared after each use.
        /// </summary>
        protected readonly StringBuilder buffer = new StringBuilder();
        protected readonly List<String> currentArray = new List<String>();
        /// <summary>
        /// Groups and MS/MS settings are built here in document order and handed to mqpar only at
        /// the closing tag of their block.
        /// </summary>
        protected readonly List<GroupParamsM> tmpGroups = new List<GroupParamsM>();
        protected readonly List<FragmentSpectrumSettings> tmpMsmsParams = new List<FragmentSpectrumSettings>();

        public DorleRaMParamsReader(DorleRaMParams mqpar) {
            this.mqpar = mqpar;
        }

        /// <summary>
        /// Always the most recently opened parameterGroup, so a group field must follow a
        /// parameterGroup start tag; on an empty list the index is -1 and the List indexer throws.
        /// </summary>
        private GroupParamsM CurrentGroup {
            get { return tmpGroups[tmpGroups.Count - 1]; }
        }
        private FragmentSpectrumSettings CurrentMsmsParams {
            get { return tmpMsmsParams[tmpMsmsParams.Count - 1]; }
        }

        /// <summary>
        /// Opens the file for reading with shared read access and walks every node once; only
        /// element, end-element and text nodes are acted on.
        /// </summary>
        public void Read(string filePath) {
            int depth = 0;
            Stream input = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            XmlTextReader reader = new XmlTextReader(new StreamReader(input));
            // Ignoring DTDs and leaving no resolver stops the reader from processing document type
            // declarations or loading external resources.
            reader.DtdProcessing = DtdProcessing.Ignore;
            reader.XmlResolver = null;
            while (reader.Read()) {
                switch (reader.NodeType) {
                    case XmlNodeType.Element:
                        String startName = reader.Name;
                        bool isEmptyElement = reader.IsEmptyElement;
                        // depth is the number of open ancestors: the root is at 0 and gets no
                        // handler, its children at 1 are top-level parameters, and deeper elements
                        // are values or block members.
                        if (depth == 1) {
                            StartElementToplevel(startName);
                            // An empty element such as <x/> yields no EndElement node, so its end
                            // handler runs right away and depth is not raised.
                            if (isEmptyElement) {
                                EndElementToplevel(startName);
                            }
                        } else if (depth > 1) {
                            StartElement(startName);
                            if (isEmptyElement) {
                                EndElement(startName);
                            }
                        }
                        if (!isEmptyElement) {
                            depth++;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        // Decrementing first puts a closing tag at the same depth as its start
                        // tag, so </param> under the root reaches EndElementToplevel at depth 1.
                        depth--;
                        if (depth == 1) {
                            EndElementToplevel(reader.Name);
                        } else if (depth > 1) {
                            EndElement(reader.Name);
                        }
                        break;
                    case XmlNodeType.Text:
                        Characters(reader.Value, 0, reader.Value.Length);
                        break;
                }
            }
            reader.Close();
        }

        /// <summary>
        /// Inside a block, a wrapper element opens a new settings object and returns; any other
        /// element is treated as a field of the newest one.
        /// </summary>
        protected virtual void StartElement(String qName) {
            if (inParameterGroups) {
                if (qName.Equals("parameterGroup")) {
                    GroupParamsM cgp = new GroupParamsM();
                    tmpGroups.Add(cgp);
                    return;
                }
                StartElementGroup(qName);
            } else if (inMsmsParamsArray) {
                if (qName.Equals("msmsParams")) {
                    FragmentSpectrumSettings fss = new FragmentSpectrumSettings();
                    tmpMsmsParams.Add(fss);
                    return;
                }
                StartElementFss(qName);
            }
        }
        protected virtual void StartElementToplevel(String qName) {
            // A name found in mqpar.map is taken as a parameter before the block names are
            // checked.
            if (mqpar.map.ContainsKey(qName)) {
                currentItem = mqpar.map[qName];
            } else {
                switch (qName) {
                    case "parameterGroups": {
                            inParameterGroups = true;
                            break;
                        }
                    case "msmsParamsArray": {
                            inMsmsParamsArray = true;
                            break;
                        }
                    default:
                        inUnknownParameter = true;
                        break;
                }
            }
        }

        protected virtual void EndElement(String qName) {
            if (inUnknownParameter) {
                return;
            }
            if (inParameterGroups) {
                EndElementGroup(qName);
                return;
            } else if (inMsmsParamsArray) {
                EndElementFss(qName);
                return;
            }
            // For an array parameter each child element closes one entry:
            // <x><string>a</string><string>b</string></x> yields ["a", "b"].
            if (currentItem != null && currentItem.IsArray) {
                currentArray.Add(buffer.ToString());
                buffer.Clear();
            }
        }

        protected virtual void EndElementToplevel(String qName) {
            if (mqpar.map.ContainsKey(qName)) {
                // Stores the collected value through DorleRaParamsReader using the item looked up
                // at the start tag, then resets the state for the next parameter.
                if (currentItem.IsArray) {
                    DorleRaParamsReader.SetArray(currentArray.ToArray(), currentItem, mqpar);
                    currentArray.Clear();
                } else {
                    DorleRaParamsReader.SetScalar(buffer.ToString(), currentItem, mqpar);
                    buffer.Clear();
                }
                currentItem = null;
            } else {
                switch (qName) {
                    case "parameterGroups": {
                            // Groups are assigned in file order, so group index i is the i-th
                            // parameterGroup element.
                            mqpar.groups = tmpGroups.ToArray();
                            tmpGroups.Clear();
                            inParameterGroups = false;
                            break;
                        }
                    case "msmsParamsArray": {
                            foreach (var fss in tmpMsmsParams) {
                                // Each settings object is keyed by its Name, which it has read
                                // from its own fields by this point.
                                mqpar.msmsParams.Add(fss.Name, fss);
                            }
                            tmpMsmsParams.Clear();
                            inMsmsParamsArray = false;
                            break;
                        }
                    default:
                        inUnknownParameter = false;
                        break;
                }
            }
        }

        /// <summary>
        /// Text inside an unknown top-level element is dropped; all other text is appended,
        /// including text of block fields.
        /// </summary>
        protected virtual void Characters(String buf, int offset, int len) {
            if (inUnknownParameter) {
                return;
            }
            buffer.Append(buf, offset, len);
        }

        protected void StartElementFss(String qName) {
            if (CurrentMsmsParams.map.ContainsKey(qName)) {
                currentItem = CurrentMsmsParams.map[qName];
            }
        }

        /// <summary>
        /// Mirrors EndElementGroup against the newest FragmentSpectrumSettings: a known field
        /// stores its value, and any other end tag inside an array field adds one entry.
        /// </summary>
        protected void EndElementFss(String qName) {
            if (CurrentMsmsParams.map.ContainsKey(qName)) {
                if (currentItem.IsArray) {
                    DorleRaParamsReader.SetArray(currentArray.ToArray(), currentItem, CurrentMsmsParams);
                    currentArray.Clear();
                } else {
                    DorleRaParamsReader.SetScalar(buffer.ToString(), currentItem, CurrentMsmsParams);
                    buffer.Clear();
                }
                currentItem = null;
            } else if (currentItem != null && currentItem.IsArray) {
                currentArray.Add(buffer.ToString());
                buffer.Clear();
            }
        }

        protected void StartElementGroup(String qName) {
            if (CurrentGroup.map.ContainsKey(qName)) {
                currentItem = CurrentGroup.map[qName];
            }
        }

        /// <summary>
        /// A known field's end tag stores its value into the newest group; any other end tag while
        /// an array field is open adds the buffered text as one entry.
        /// </summary>
        protected void EndElementGroup(String qName) {
            if (CurrentGroup.map.ContainsKey(qName)) {
                if (currentItem.IsArray) {
                    DorleRaParamsReader.SetArray(currentArray.ToArray(), currentItem, CurrentGroup);
                    currentArray.Clear();
                } else {
                    DorleRaParamsReader.SetScalar(buffer.ToString(), currentItem, CurrentGroup);
                    buffer.Clear();
                }
                currentItem = null;
            } else if (currentItem != null && currentItem.IsArray) {
                currentArray.Add(buffer.ToString());
                buffer.Clear();
            }
        }
    }
}
