/*
 * Holds the peptides for one spectrum query, keyed by the count passed to Add. FromString takes
 * the raw file and index from the "RawFile: ... Index: ..." pattern and the scan from the
 * "Silind:" pattern. It then converts the fixed modifications once for the query. Best-peptide
 * selection and disposal work as in the other query types.
 */
using BaseLibS.Ms.Data.Protein;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;

namespace MsLib.Search
{
    public class AndromedaQuerySp : AndromedaQuery
    {
        public int ScanNum { get; }
        public int Index { get; }
        public object FixedMods { get; private set; }

        private static readonly Regex regex0 = new Regex("RawFile: (.*) Index: ([0-9]+)");
        private static readonly Regex regex1 = new Regex("Silind: (.*)");
        private readonly Dictionary<int, AndromedaPeptide> peptides = new Dictionary<int, AndromedaPeptide>();

        public AndromedaQuerySp(string rawFile, int scanNum, int index, object fixedMods) : base(rawFile)
        {
            ScanNum = scanNum;
            Index = index;
            FixedMods = fixedMods;
        }

        public static AndromedaQuerySp FromString(string line, string[] fixedMods)
        {
            string rawFile = regex0.Match(line).Groups[1].Value;
            int index = int.Parse(regex0.Match(line).Groups[2].Value);
            // If either pattern fails to match, the group value is empty and int.Parse throws a
            // FormatException.
            int scan = int.Parse(regex1.Match(line).Groups[1].Value);
            object modI = TransformFixedMods(fixedMods);
            return new AndromedaQuerySp(rawFile, index, scan, modI);
        }

        public override AndromedaPeptide GetBestPeptide()
        {
            if (peptides.Count == 0) return null;
            AndromedaPeptide bestPeptide = null;
            // Starting at double.MinValue with a strict comparison returns the first peptide among
            // equal top scores.
            double bestScore = double.MinValue;
            foreach (AndromedaPeptide peptide in peptides.Values)
            {
                if (peptide.Score > bestScore)
                {
                    bestPeptide = peptide;
                    bestScore = peptide.Score;
                }
            }
            return bestPeptide;
        }

        public override AndromedaPeptide[] GetPeptides()
        {
            return peptides.Values.ToArray();
        }

        public override void Dispose()
        {
            FixedMods = null;
            foreach (KeyValuePair<int, AndromedaPeptide> pair in peptides)
            {
                pair.Value.Dispose();
            }
            // Clearing after disposal leaves the query empty, so Count becomes 0 and
            // GetBestPeptide returns null.
            peptides.Clear();
        }

        public override void Add(int count, string line, ProteinSet proteinSet, int minLength)
        {
            AndromedaPeptide peptide = AndromedaPeptide.FromString(line, proteinSet);
            if (peptide.Peptide1.Sequence.Length >= minLength)
            {
                // Dictionary.Add throws ArgumentException if the same count is added twice, unlike
                // the list used for DIA queries.
                peptides.Add(count, peptide);
            }
        }

        public override int Count => peptides.Count;
    }
}
