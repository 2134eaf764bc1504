/*
 * GetIsomers finds the indices of the modifiable residues. Combinations yields every set of count
 * of those indices, and each set is written out as the sequence with the tag after each chosen
 * residue. Run upper-cases the sequence and the residues before matching, so input of either case
 * works, and it lists the isomers after their number.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace DorleRaPLib.Forms
{
    /// <summary>
    /// Lists the positional isomers of a peptide: every way to place a number of modifications on the residues
    /// that can carry them, each shown with the modification's tag after its residue, e.g. "PEPT(ph)IDES".
    /// </summary>
    public class PositionalIsomersForm : ToolForm
    {
        private readonly TextBox sequenceBox;
        private readonly TextBox residuesBox;
        private readonly TextBox countBox;
        private readonly TextBox tagBox;

        public PositionalIsomersForm() : base("Positional isomers", "List")
        {
            sequenceBox = AddField("Peptide sequence");
            residuesBox = AddField("Modifiable residues");
            residuesBox.Text = "STY";
            countBox = AddField("Number of modifications");
            countBox.Text = "1";
            tagBox = AddField("Tag");
            tagBox.Text = "ph";
        }

        /// <summary>The isomers in order of their modified positions.</summary>
        public static string[] GetIsomers(string sequence, string residues, int count, string tag)
        {
            // A residue is a site when its letter appears anywhere in residues; for "PEPTIDES"
            // with "STY" the sites are 3 (T) and 7 (S).
            int[] sites = Enumerable.Range(0, sequence.Length).Where(i => residues.IndexOf(sequence[i]) >= 0).ToArray();
            var result = new List<string>();
            // A count of 0 gives one isomer, the unmodified sequence, and a count above the number
            // of sites gives none; "PEPTIDES" with count 1 gives "PEPT(ph)IDES" and
            // "PEPTIDES(ph)".
            foreach (int[] chosen in Combinations(sites, count))
            {
                var sb = new StringBuilder();
                for (int i = 0; i < sequence.Length; i++)
                {
                    sb.Append(sequence[i]);
                    if (chosen.Contains(i))
                    {
                        sb.Append("(" + tag + ")");
                    }
                }
                result.Add(sb.ToString());
            }
            return result.ToArray();
        }

        /// <summary>
        /// Yields each k-element subset of items from start on, keeping the items' order, so
        /// subsets come out in lexicographic order of position.
        /// </summary>
        private static IEnumerable<int[]> Combinations(int[] items, int k, int start = 0)
        {
            if (k == 0)
            {
                yield return new int[0];
                yield break;
            }
            // The bound leaves k-1 items after i for the recursive call, so no branch runs short;
            // items {3, 7} with k 2 stops i at 0 and yields {3, 7} once.
            for (int i = start; i <= items.Length - k; i++)
            {
                foreach (int[] rest in Combinations(items, k - 1, i + 1))
                {
                    yield return new[] {items[i]}.Concat(rest).ToArray();
                }
            }
        }

        protected override string Run()
        {
            // A negative count is rejected here as a FormatException, which ToolForm shows as the
            // message.
            if (!int.TryParse(countBox.Text, out int count) || count < 0)
            {
                throw new System.FormatException("The number of modifications must be a whole number of at least 0.");
            }
            string[] isomers = GetIsomers(sequenceBox.Text.Trim().ToUpperInvariant(), residuesBox.Text.Trim().ToUpperInvariant(), count, tagBox.Text.Trim());
            return isomers.Length + " positional isomers\r\n" + string.Join("\r\n", isomers);
        }
    }
}
