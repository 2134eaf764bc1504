/*
 * Holds the peptides for one standard precursor query, keyed by count. FromString reads the raw
 * file, index and type tag from a header line, maps the tag to a QueryType and converts the fixed
 * modifications. Add parses result lines, filters them by sequence length and stores them, and
 * GetBestPeptide picks the top score.
 */
using BaseLibS.Ms.Data.Protein;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MsLib.Util;

namespace MsLib.Search
{
    public class AndromedaQueryStandard : AndromedaQuery
    {
        public int ScanNum { get; }
        public QueryType QueryType { get; set; }
        public object FixedMods { get; private set; }

        /// <summary>
        /// Group 1 is the raw file, group 2 the index, group 3 the precursor and group 4 the
        /// underscore-wrapped type tag. FromString does not read group 3.
        /// </summary>
        protected static readonly Regex regexAndromeda = new Regex("RawFile: (.*) Index: ([0-9]+) Precursor: ([0-9]+) (_[peak|iso|multi]+_)");

        private readonly Dictionary<int, AndromedaPeptide> peptides = new Dictionary<int, AndromedaPeptide>();

        public AndromedaQueryStandard(string rawFile, int scanNum, QueryType queryType, object fixedMods) : base(rawFile)
        {
            ScanNum = scanNum;
            QueryType = queryType;
            FixedMods = fixedMods;
        }

        public static AndromedaQueryStandard FromString(string line, string[] fixedMods)
        {
            GroupCollection groups = regexAndromeda.Match(line).Groups;
            string rawFile = groups[1].Value;
            // The index group becomes ScanNum. With no match the group is empty and int.Parse
            // throws a FormatException.
            int scanNum = int.Parse(groups[2].Value);
            QueryType queryType;
            string type = groups[4].Value;
            // The tag keeps its underscores, so "_iso_" maps to Isotope. Any other tag text
            // throws.
            switch (type)
            {
                case "_multi_":
                    queryType = QueryType.Multiplet;
                    break;
                case "_iso_":
                    queryType = QueryType.Isotope;
                    break;
                case "_peak_":
                    queryType = QueryType.Peak;
                    break;
                default:
                    throw new Exception("Unknown type: " + type);
            }

            object modI = TransformFixedMods(fixedMods);
            return new AndromedaQueryStandard(rawFile, scanNum, queryType, modI);
        }

        public override int Count => peptides.Count;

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
            peptides.Clear();
        }

        public override void Add(int count, string line, ProteinSet proteinSet, int minLength)
        {
            AndromedaPeptide peptide = AndromedaPeptide.FromString(line, proteinSet);
            if (peptide.Peptide1.Sequence.Length >= minLength)
            {
                Add(count, peptide);
            }
        }

        /// <summary>
        /// Lets callers store an already-built peptide without the length filter. A repeated count
        /// throws ArgumentException from Dictionary.Add.
        /// </summary>
        public void Add(int count, AndromedaPeptide peptide)
        {
            peptides.Add(count, peptide);
        }

        public override AndromedaPeptide GetBestPeptide()
        {
            if (peptides.Count == 0) return null;
            AndromedaPeptide bestPeptide = null;
            // Ties keep the first peptide met in dictionary enumeration order, and NaN scores are
            // never picked.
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
    }
}
