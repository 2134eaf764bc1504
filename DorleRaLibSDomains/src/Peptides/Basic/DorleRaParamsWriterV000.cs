/*
 * Serializes a DorleRaParams object to an XML file by writing the declaration and root element,
 * then the top-level parameter values, then three wrapper sections holding parameter groups, MS/MS
 * settings and fragmentation settings. Every parameter value goes through the inherited Write
 * overload with the current indent and both verbose flags. Subclasses therefore change the output
 * only by setting those flags. Nested sections deepen indentation by concatenating the indent
 * string.
 */
using BaseLibS.Util;
using MsLib.Fragment;
using System.IO;

namespace DorleRaLibS.Domains.Peptides.Basic {
    public class DorleRaParamsWriterV000 : DorleRaParamsWriter {
        /// <summary>
        /// Source of the values, groups, msmsParams and fragmentationSettings read by Write.
        /// </summary>
        private readonly DorleRaParams mqpar;

        public DorleRaParamsWriterV000(DorleRaParams mqpar) {
            this.mqpar = mqpar;
        }

        /// <summary>
        /// The StreamWriter creates or overwrites the file at filePath, and its default UTF-8
        /// encoding matches the encoding in the declaration.
        /// </summary>
        override public void Write(string filePath) {
            using (StreamWriter writer = new StreamWriter(filePath)) {
                writer.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                writer.WriteLine("<DorleRaParams xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
                
                // Top-level values sit one indent level under the root, and the params object
                // itself is passed as the owner of each value.
                foreach (InputParameter vol in mqpar.vals) {
                    Write(writer, vol, mqpar, indent, verboseFasta, verboseIsobaricLabels);
                }

                writer.WriteLine(indent + "<parameterGroups>");
                
                foreach (GroupParams gp in mqpar.groups) {
                    WriteGroup(gp, writer, indent);
                }
                
                writer.WriteLine(indent + "</parameterGroups>");
                writer.WriteLine(indent + "<msmsParamsArray>");
                
                // Only the Values collection is enumerated, so the keys never appear in the file.
                foreach (FragmentSpectrumSettings fss in mqpar.msmsParams.Values) {
                    WriteFss(fss, writer, indent);
                }
                
                writer.WriteLine(indent + "</msmsParamsArray>");
                writer.WriteLine(indent + "<fragmentationParamsArray>");

                foreach (FragmentationTypeSettings fts in mqpar.fragmentationSettings.Values) {
                    WriteFts(fts, writer, indent);
                }

                writer.WriteLine(indent + "</fragmentationParamsArray>");
                writer.WriteLine("</DorleRaParams>");
                writer.Close();
            }
        }

        /// <summary>
        /// The wrapper tag sits one level deeper than baseIndent and each value two levels deeper,
        /// so with baseIndent equal to indent a value gets three copies of indent.
        /// </summary>
        void WriteGroup(GroupParams gp, TextWriter writer, string baseIndent) {
            writer.WriteLine(baseIndent + indent + "<parameterGroup>");
            
            foreach (InputParameter vol in gp.vals) {
                Write(writer, vol, gp, baseIndent + indent + indent, verboseFasta, verboseIsobaricLabels);
            }
            
            writer.WriteLine(baseIndent + indent + "</parameterGroup>");
        }

        /// <summary>
        /// Same layout as WriteGroup, with the MS/MS settings object passed as the owner.
        /// </summary>
        void WriteFss(FragmentSpectrumSettings x, TextWriter writer, string baseIndent) {
            writer.WriteLine(baseIndent + indent + "<msmsParams>");
            foreach (InputParameter vol in x.vals) {
                Write(writer, vol, x, baseIndent + indent + indent, verboseFasta, verboseIsobaricLabels);
            }
            writer.WriteLine(baseIndent + indent + "</msmsParams>");
        }

        void WriteFts(FragmentationTypeSettings x, TextWriter writer, string baseIndent) {
            writer.WriteLine(baseIndent + indent + "<fragmentationParams>");
            foreach (InputParameter vol in x.vals) {
                Write(writer, vol, x, baseIndent + indent + indent, verboseFasta, verboseIsobaricLabels);
            }
            writer.WriteLine(baseIndent + indent + "</fragmentationParams>");
        }
    }
}
