/*
 * Collects a parameter file, an information folder, a list of variant files and a thread count,
 * checks the count and hands everything to VariantWorkflow.Run. The workflow runs inside the run
 * button's click handler, so the window waits until it returns. Errors of the kinds ToolForm
 * catches appear in the output box in place of the summary.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DorleRaPLib.Forms.MutationExtractor.tmp;

namespace DorleRaPLib.Forms
{
    /// <summary>
    /// Runs the variant workflow (extraction, merging, annotation) on sequencing variant files with a parameter
    /// file, writing its progress into an information folder.
    /// </summary>
    public class MutationExtractionForm : ToolForm
    {
        private readonly TextBox paramBox;
        private readonly TextBox folderBox;
        private readonly TextBox filesBox;
        private readonly TextBox threadsBox;

        public MutationExtractionForm() : base("Variation extraction", "Run")
        {
            paramBox = AddPathField("Parameter file", "Parameter file (*.xml)|*.xml|All files (*.*)|*.*");
            folderBox = AddPathField("Information folder", "", folder: true);
            filesBox = AddField("Variant files (one per line)", true);
            threadsBox = AddField("Threads");
            // Defaults to one thread per logical processor that the runtime reports.
            threadsBox.Text = Environment.ProcessorCount.ToString();
        }

        protected override string Run()
        {
            // Trimming drops the '\r' that Windows line endings leave before each '\n', and blank
            // lines are skipped, so "a.vcf\r\n\r\nb.vcf" gives two files.
            string[] files = filesBox.Text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            if (!int.TryParse(threadsBox.Text, out int threads) || threads < 1)
            {
                throw new FormatException("The number of threads must be a positive whole number.");
            }
            // Creates the folder and any missing parents, and leaves an existing folder as it is;
            // an empty path throws ArgumentException, which ToolForm shows.
            Directory.CreateDirectory(folderBox.Text);
            VariantWorkflow.Run(threads, paramBox.Text, folderBox.Text, files);
            return "Variant workflow done for " + files.Length + " files.";
        }
    }
}
