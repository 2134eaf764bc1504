/*
 * Reads entries through UniprotEntry.Read and writes each as a FASTA record. Each record is a
 * header built from the accession, entry name, protein name, organism and first gene name,
 * followed by the sequence. StreamWriter creates the output file or overwrites an existing one.
 */
using System.IO;
using System.Windows.Forms;

namespace DorleRaPLib.Forms
{
    /// <summary>Writes the protein sequences of a UniProt text file as a FASTA file.</summary>
    public class UniprotSequenceExtractionForm : ToolForm
    {
        private readonly TextBox inputBox;
        private readonly TextBox outputBox;

        public UniprotSequenceExtractionForm() : base("UniProt sequence extraction", "Extract")
        {
            inputBox = AddPathField("UniProt file", "UniProt text file (*.dat;*.txt)|*.dat;*.txt|All files (*.*)|*.*");
            outputBox = AddPathField("FASTA file", "FASTA file (*.fasta)|*.fasta", true);
        }

        protected override string Run()
        {
            int n = 0;
            using (var writer = new StreamWriter(outputBox.Text))
            {
                foreach (UniprotEntry e in UniprotEntry.Read(inputBox.Text))
                {
                    // Only the first gene name goes into GN, and with no gene names the GN field
                    // is left out.
                    writer.WriteLine(">" + e.Accession + "|" + e.EntryName + " " + e.ProteinName + " OS=" + e.Organism +
                                     (e.GeneNames.Count > 0 ? " GN=" + e.GeneNames[0] : ""));
                    string seq = e.Sequence.ToString();
                    // Wraps at 60 residues per line, so 130 residues give lines of 60, 60 and 10;
                    // an empty sequence writes the header alone.
                    for (int i = 0; i < seq.Length; i += 60)
                    {
                        writer.WriteLine(seq.Substring(i, System.Math.Min(60, seq.Length - i)));
                    }
                    n++;
                }
            }
            return n + " sequences written to " + outputBox.Text;
        }
    }
}
