/*
 * Writes a DorleRaMParams out as XML in the layout that DorleRaMParamsReader reads back. It writes
 * top-level values first, then a parameterGroups block with one parameterGroup per group, then an
 * msmsParamsArray block with one msmsParams per MS/MS settings entry. Each value is formatted by
 * DorleRaParamsWriter.Write at an indent that deepens by one level for each nesting step.
 */
using System.IO;
using DorleRaLibS.Domains.Peptides.Basic;

namespace DorleRaLibS.Domains.Metabolites.Basic {
    public class DorleRaMParamsWriter {
        private readonly DorleRaMParams mqpar;

        public DorleRaMParamsWriter(DorleRaMParams mqpar) {
            this.mqpar = mqpar;
        }

        public void Write(string filePath) {
            // StreamWriter creates the file or overwrites an existing one.
            using (StreamWriter writer = new StreamWriter(filePath)) {
                writer.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                // The reader does not check the root's name; it needs only these children directly
                // under the root.
                writer.WriteLine("<DorleRaParams xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
                foreach (var ip in mqpar.vals) {
                    DorleRaParamsWriter.Write(writer, ip, mqpar, DorleRaParamsWriter.indent, false, false);
                }
                writer.WriteLine(DorleRaParamsWriter.indent + "<parameterGroups>");
                // Groups are written in array order, and the reader rebuilds them in that same
                // order.
                foreach (var group in mqpar.groups) {
                    WriteGroup(group, writer,  DorleRaParamsWriter.indent);
                }
                writer.WriteLine(DorleRaParamsWriter.indent + "</parameterGroups>");
                writer.WriteLine(DorleRaParamsWriter.indent + "<msmsParamsArray>");
                // The entries carry no key of their own in the XML; the reader rebuilds the keys
                // from each entry's Name.
                foreach (var msms in mqpar.msmsParams.Values) {
                    WriteFss(msms, writer, DorleRaParamsWriter.indent);
                }
                writer.WriteLine(DorleRaParamsWriter.indent + "</msmsParamsArray>");
                writer.WriteLine("</DorleRaParams>");
                writer.Close();
            }
        }

        /// <summary>
        /// Writes one parameterGroup wrapper one indent below baseIndent and its fields two indents
        /// below it, giving the depth the reader expects for group fields.
        /// </summary>
        private void WriteGroup(GroupParamsM gp, TextWriter writer, string baseIndent) {
            writer.WriteLine(baseIndent + DorleRaParamsWriter.indent + "<parameterGroup>");
            foreach (var ip in gp.vals) {
                DorleRaParamsWriter.Write(writer, ip, gp, baseIndent + DorleRaParamsWriter.indent + DorleRaParamsWriter.indent, false, false);
            }
            writer.WriteLine(baseIndent + DorleRaParamsWriter.indent + "</parameterGroup>");
        }

        private void WriteFss(MsLib.Fragment.FragmentSpectrumSettings x, TextWriter writer, string baseIndent) {
            writer.WriteLine(baseIndent + DorleRaParamsWriter.indent + "<msmsParams>");
            foreach (var ip in x.vals) {
                DorleRaParamsWriter.Write(writer, ip, x, baseIndent + DorleRaParamsWriter.indent + DorleRaParamsWriter.indent, false, false);
            }
            writer.WriteLine(baseIndent + DorleRaParamsWriter.indent + "</msmsParams>");
        }
    }
}
