/*
 * Holds the peptides for one window-based query. Add parses each line with FromStringDia and
 * appends it to a list if its sequence is long enough. The count argument is ignored, and
 * duplicate lines are kept. GetBestPeptide and GetPeptides read that list, and Dispose empties it.
 */
using BaseLibS.Ms.Data.Protein;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MsLib.Search
{
    public class AndromedaQueryDia : AndromedaQuery
    {
        public int[] Clique { get; }
        public object FixedMods { get; private set; }
        public int Window { get; }

        private readonly List<AndromedaPeptide> peptides = new List<AndromedaPeptide>();

        public AndromedaQueryDia(string rawFile, int window, int[] clique, string[] fixedMods) : base(rawFile)
        {
            Window = window;
            Clique = clique;
            FixedMods = TransformFixedMods(fixedMods);
        }

        public override string ToString()
        {
            // Example: raw file "a", window 3 and clique {1,2} give "a\t3\t1;2".
            return String.Join("\t", new object[] { RawFile, Window, String.Join(";", Clique)});
        }

        public override int Count => peptides.Count;

        public override AndromedaPeptide[] GetPeptides()
        {
            return peptides.ToArray();
        }

        public override void Dispose()
        {
            FixedMods = null;
            foreach (AndromedaPeptide peptide in peptides)
            {
                peptide.Dispose();
            }
            // Clearing after disposal means a second Dispose call finds no peptides to dispose
            // again.
            peptides.Clear();
        }

        public override void Add(int count, string line, ProteinSet proteinSet, int minLength)
        {
            AndromedaPeptide peptide = AndromedaPeptide.FromStringDia(line, proteinSet);
            if (peptide.Peptide1.Sequence.Length >= minLength)
            {
                peptides.Add(peptide);
            }
        }

        public override AndromedaPeptide GetBestPeptide()
        {
            if (peptides.Count == 0) return null;
            AndromedaPeptide bestPeptide = null;
            // The strict comparison keeps the first of equal scores. A peptide scoring NaN or
            // negative infinity is never chosen, so null can come back even from a non-empty list.
            double bestScore = double.MinValue;
            foreach (AndromedaPeptide peptide in peptides)
            {
                if (peptide.Score > bestScore)
                {
                    bestPeptide = peptide;
                    bestScore = peptide.Score;
                }
            }
            return bestPeptide;
        }
    }
}
