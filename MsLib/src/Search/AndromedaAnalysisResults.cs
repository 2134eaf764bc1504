/*
 * Turns peptide search hits for one spectrum entry into tab-separated text lines. Each hit line is
 * built from a standard peptide block, then either a linked second-peptide block or four dash
 * placeholders, then an optional link-pattern block. The list-based writer first emits a header
 * from the entry title, then reads parallel per-hit lists. The score-info writer emits a single
 * hit line and no header. Protein names are merged with mutation markers into one quoted field.
 */
using BaseLibS.Mol;
using MsLib.Search.Crosslink;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MsLib.Search
{
    public static class AndromedaAnalysisResults
    {
        /// <summary>
        /// All lists are read at the same index up to sequences1.Count, so each must be at least
        /// that long. sequences2, linkPatternResults and the fragment-overlap arrays are needed
        /// only when the matching null checks pass. As an iterator, nothing runs until enumeration,
        /// and the header is yielded even when sequences1 is null.
        /// </summary>
        public static IEnumerable<string> ResultsToStrings(AplEntry entry, IList<double> scores, IList<double> partialScores1, IList<double> partialScores2,
            IList<int> nMatches1, IList<int> nMatches2, IList<string> sequences1, IList<double> theorMasses, IList<PeptideModificationState> mods1, 
            IList<string[]> protNames1, IList<byte[]> isMutated1, IList<string[]> basePeptides1, bool[] proteogenomic1,
            IList<string> sequences2, IList<PeptideModificationState> mods2, IList<string[]> protNames2, IList<byte[]> isMutated2, 
            IList<string[]> basePeptides2, bool[] proteogenomic2, 
            LinkPatternResult[] linkPatternResults, int[] fragOverlaps1, int[] fragOverlaps2)
        {
            string header = ">" + entry.Title;
            yield return header;

            if (sequences1 != null)
            {
                for (int pepIndex = 0; pepIndex < sequences1.Count; pepIndex++)
                {
                    // The delta mass is precursor minus theoretical mass. For example, 1000.5 -
                    // 1000.0 gives 0.5.
                    string s = StandardPeptideToString(sequences1[pepIndex], scores[pepIndex], theorMasses[pepIndex], entry.PrecursorMass - theorMasses[pepIndex],
                        mods1[pepIndex], CombinedProteinNames(protNames1[pepIndex], isMutated1[pepIndex], basePeptides1[pepIndex]), entry.PrecursorCharge, proteogenomic1[pepIndex]);
                    StringBuilder sb = new StringBuilder(s);
                    // If sequences2 is null, the null-conditional index yields null, so no linked
                    // block is written for any hit.
                    if (sequences2?[pepIndex] != null)
                    {
                        sb.Append("\t" + LinkedPeptideToString(sequences2[pepIndex], mods2[pepIndex], CombinedProteinNames(protNames2[pepIndex], isMutated2[pepIndex], basePeptides2[pepIndex]), proteogenomic2[pepIndex]));
                    }
                    else if (sequences2?[pepIndex] == null && linkPatternResults?[pepIndex] != null)
                    {
                        // These four dashes stand in for the four linked-peptide fields: sequence,
                        // modifications, proteins and proteogenomic flag. This keeps the
                        // link-pattern columns in the same position whether or not a second
                        // peptide exists.
                        sb.Append("\t" + "-" + "\t" + "-" + "\t" + "-" + "\t" + "-");
                    }

                    if (linkPatternResults?[pepIndex] != null)
                    {
                        sb.Append("\t" + LinkPatternToString(linkPatternResults[pepIndex], partialScores1[pepIndex], partialScores2[pepIndex], nMatches1[pepIndex], nMatches2[pepIndex], fragOverlaps1[pepIndex], fragOverlaps2[pepIndex]));
                    }

                    yield return sb.ToString();
                }
            }
        }

        /// <summary>
        /// Yields nothing when scoreInfo is null and exactly one line otherwise.
        /// </summary>
        public static IEnumerable<string> ResultsToStrings(AplEntry entry, AndromedaAnalysisScoreInfo scoreInfo)
        {
            if (scoreInfo != null)
            {
                string s = StandardPeptideToString(scoreInfo.Sequence1, scoreInfo.Score, scoreInfo.TheorMasses, entry.PrecursorMass - scoreInfo.TheorMasses,
                    scoreInfo.Mod1, CombinedProteinNames(scoreInfo.ProtNames1, scoreInfo.IsMutated1, scoreInfo.BasePeptides1), entry.PrecursorCharge, scoreInfo.Proteogenomic1);
                StringBuilder sb = new StringBuilder(s);
                if (scoreInfo.Sequence2 != null)
                {
                    sb.Append("\t" + LinkedPeptideToString(scoreInfo.Sequence2, scoreInfo.Mod2, CombinedProteinNames(scoreInfo.ProtNames2, scoreInfo.IsMutated2, scoreInfo.BasePeptides2), scoreInfo.Proteogenomic2));
                }
                else if (scoreInfo.LinkPatternResult != null)
                {
                    sb.Append("\t" + "-" + "\t" + "-" + "\t" + "-" + "\t" + "-");
                }

                if (scoreInfo.LinkPatternResult != null)
                {
                    sb.Append("\t" + LinkPatternToString(scoreInfo));
                }

                yield return sb.ToString();
            }
        }

        /// <summary>
        /// Writes eleven fields: five link counts, then two partial scores, two match counts and
        /// two fragment overlaps. The numbers use ToString with the current culture.
        /// </summary>
        public static string LinkPatternToString(LinkPatternResult linkPatternResult, double partialScore1, double partialScore2, int nMatch1, int nMatch2, int fragOverlap1, int fragOverlap2)
        {
            StringBuilder sb = new StringBuilder(linkPatternResult.GetInterLinks() + "\t" + linkPatternResult.GetIntraLinks1() + "\t" + linkPatternResult.GetIntraLinks2() + "\t" + linkPatternResult.GetUnsatLinks1() + "\t" + linkPatternResult.GetUnsatLinks2());
            sb.Append("\t" + partialScore1.ToString() + "\t" + partialScore2.ToString());
            sb.Append("\t" + nMatch1.ToString() + "\t" + nMatch2.ToString() + "\t" + fragOverlap1.ToString() + "\t" + fragOverlap2.ToString());
            return sb.ToString();
        }

        /// <summary>
        /// Uses the same eleven-field layout as the overload above, taking the values from
        /// scoreInfo. LinkPatternResult is dereferenced without a check, so callers must only call
        /// this when it is set.
        /// </summary>
        public static string LinkPatternToString(AndromedaAnalysisScoreInfo scoreInfo)
        {
            StringBuilder sb = new StringBuilder(scoreInfo.LinkPatternResult.GetInterLinks() + "\t" + scoreInfo.LinkPatternResult.GetIntraLinks1() + "\t" + scoreInfo.LinkPatternResult.GetIntraLinks2() + "\t" + scoreInfo.LinkPatternResult.GetUnsatLinks1() + "\t" + scoreInfo.LinkPatternResult.GetUnsatLinks2());
            sb.Append("\t" + scoreInfo.Score1.ToString() + "\t" + scoreInfo.Score2.ToString());
            sb.Append("\t" + scoreInfo.NMatch1.ToString() + "\t" + scoreInfo.NMatch2.ToString() + "\t" + scoreInfo.FragOverlap1.ToString() + "\t" + scoreInfo.FragOverlap2.ToString());
            return sb.ToString();
        }

        public static string LinkedPeptideToString(string sequence, PeptideModificationState peptideModificationState, string combinedProteinNames, bool isProteogenomic)
        {
            // A null modification state gives an empty field, because string concatenation treats
            // null as empty. The bool is written as True or False.
            return sequence + "\t" + peptideModificationState?.ToString() + "\t" + combinedProteinNames + "\t" + isProteogenomic;
        }

        public static string StandardPeptideToString(string sequence, double score, double theorMass, double deltaMass, PeptideModificationState peptideModificationState, string combinedProteinNames1, int precursorCharge, bool isProteogenomic)
        {
            // Writes eight fields in this fixed order. Doubles are formatted by implicit
            // concatenation, which uses the current culture.
            return  sequence + "\t" +  score + "\t" +  theorMass + "\t"
                + deltaMass + "\t" + peptideModificationState?.ToString() + "\t" + combinedProteinNames1 + "\t"
                + precursorCharge + "\t" + isProteogenomic;
        }

        /// <summary>
        /// isMutated and basePeptides must be at least as long as protNames. basePeptides is read
        /// only where the mutation value is positive.
        /// </summary>
        public static string CombinedProteinNames(IList<string> protNames, IList<byte> isMutated, IList<string> basePeptides)
        {
            string[] vals = new string[protNames.Count];
            for(int ind = 0; ind < vals.Length; ind++)
            {
                string isMut;
                // A positive byte marks a mutated entry. For example, name P2 with value 2 and
                // base peptide ABC becomes "P2:M2!ABC", while value 0 for P1 becomes "P1:N".
                if(isMutated[ind] > 0) {
                    isMut = "M" + isMutated[ind] + "!" + basePeptides[ind];
                }
                else {
                    isMut = "N";
                }
                vals[ind] = "\"" + protNames[ind] + ":" + isMut + "\"";
            }
            // The quoted entries are passed to StringUtils.Concat with a semicolon separator. An
            // empty protNames gives an empty array.
            return BaseLibS.Util.StringUtils.Concat(";", vals);
        }


    }
}
