/*
 * Reads each listed folder's proteinGroups.txt, finds its Protein IDs column, and records for each
 * protein ID the folders it appears in, then writes one sorted row per ID. A missing file or
 * column stops the run with an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DorleRaPLib.Forms
{
    /// <summary>
    /// Builds an atlas of the proteins identified in several analyses: from the protein groups table
    /// (proteinGroups.txt) of each results folder, every protein with the number and names of the analyses that
    /// found it, written as a tab-separated table.
    /// </summary>
    public class DorleRaAtlasForm : ToolForm
    {
        private readonly TextBox foldersBox;
        private readonly TextBox outputBox;

        public DorleRaAtlasForm() : base("DorleRa Atlas", "Build atlas")
        {
            foldersBox = AddField("Results folders (one per line)", true);
            outputBox = AddPathField("Atlas file", "Tab-separated text (*.txt)|*.txt", true);
        }

        protected override string Run()
        {
            // Trim also drops the carriage return left by Windows line ends, and blank lines are
            // skipped.
            string[] folders = foldersBox.Text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            // Ordinal comparison sorts the output rows by ID in code point order.
            var found = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (string folder in folders)
            {
                string file = Path.Combine(folder, "proteinGroups.txt");
                string[] lines = File.ReadAllLines(file);
                int col = Array.IndexOf(lines[0].Split('\t'), "Protein IDs");
                if (col < 0)
                {
                    throw new FormatException(file + " has no column \"Protein IDs\".");
                }
                // Rows too short to reach the column are skipped; a cell like "P1;P2" yields two
                // IDs, and Distinct lets each ID count once per folder.
                foreach (string id in lines.Skip(1).Select(l => l.Split('\t')).Where(w => w.Length > col).SelectMany(w => w[col].Split(';')).Distinct())
                {
                    // Empty IDs come from trailing or doubled semicolons.
                    if (id.Length == 0)
                    {
                        continue;
                    }
                    if (!found.TryGetValue(id, out List<string> list))
                    {
                        found.Add(id, list = new List<string>());
                    }
                    list.Add(folder);
                }
            }
            // Example: P2 seen in folders A and B gives the line P2, 2, A;B, separated by tabs.
            File.WriteAllLines(outputBox.Text, new[] {"Protein ID\tAnalyses\tFolders"}
                .Concat(found.Select(kv => kv.Key + "\t" + kv.Value.Count + "\t" + string.Join(";", kv.Value))));
            return found.Count + " proteins from " + folders.Length + " analyses written to " + outputBox.Text;
        }
    }
}
