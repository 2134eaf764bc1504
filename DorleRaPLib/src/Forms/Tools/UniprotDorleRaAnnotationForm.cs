using System.IO;
using System.Windows.Forms;

namespace DorleRaPLib.Forms
{
    /// <summary>
    /// Writes the annotation of the proteins of a UniProt text file as a tab-separated table: accessions, entry
    /// name, protein name, gene names, organism, taxonomy ID and sequence length.
    /// </summary>
    public class UniprotDorleRaAnnotationForm : ToolForm
    {
        private readonly TextBox inputBox;
        private readonly TextBox outputBox;

        public UniprotDorleRaAnnotationForm() : base("UniProt info extraction", "Extract")
        {
            inputBox = AddPathField("UniProt file", "UniProt text file (*.dat;*.txt)|*.dat;*.txt|All files (*.*)|*.*");
            outputBox = AddPathField("Annotation file", "Tab-separated text (*.txt)|*.txt", true);
        }

        protected override string Run()
        {
            int n = 0;
            using (var writer = new StreamWriter(outputBox.Text))
            {
                writer.WriteLine("Accessions\tEntry name\tProtein name\tGene names\tOrganism\tTaxonomy ID\tLength");
                foreach (UniprotEntry e in UniprotEntry.Read(inputBox.Text))
                {
                    writer.WriteLine(string.Join("\t", string.Join(";", e.Accessions), e.EntryName, e.ProteinName, string.Join(";", e.GeneNames),
                        e.Organism, e.TaxonomyId, e.Sequence.Length.ToString()));
                    n++;
                }
            }
            return n + " proteins written to " + outputBox.Text;
        }
    }
}
