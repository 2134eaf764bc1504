/*
 * Turns a tab-separated spectral library into transition groups, each a precursor with its
 * fragment ions. The header row fixes column positions by name, and every later row becomes one
 * Fragment. Consecutive rows sharing a TransitionGroupId are gathered until the ID changes; the
 * gathered fragments then become a TransitionGroup whose precursor fields come from the group's
 * last row. ConvertModSequence rewrites UniMod-style modification tags as named ones.
 */
using BaseLibS.Util;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DorleRaLibS.Domains.Peptides.Dia.Library
{
    public static class SimpleLibraryParser
    {
        public static List<TransitionGroup> FromTabSeparatedFile(StreamReader reader) {
            string line = reader.ReadLine();
            if (line == null) {
                throw new ArgumentException("Library file does not contain any rows.");
            }
            string[] tokens = line.Split('\t');
            // Columns are looked up by exact header name, so the header may list them in any
            // order.
            int transitionGroupIdInd = Array.IndexOf(tokens, "TransitionGroupId");
            int precursorMzInd = Array.IndexOf(tokens, "PrecursorMz");
            int precursorChargeInd = Array.IndexOf(tokens, "PrecursorCharge");
            int decoyInd = Array.IndexOf(tokens, "Decoy");
            int proteinIdInd = Array.IndexOf(tokens, "ProteinId");
            int modifiedPeptideSequenceInd = Array.IndexOf(tokens, "ModifiedPeptideSequence");
            int normalizedRetentionTimeInd = Array.IndexOf(tokens, "NormalizedRetentionTime");
            int productMzInd = Array.IndexOf(tokens, "ProductMz");
            int productChargeInd = Array.IndexOf(tokens, "ProductCharge");
            int libraryIntensityInd = Array.IndexOf(tokens, "LibraryIntensity");
            int fragmentTypeInd = Array.IndexOf(tokens, "FragmentType");
            int fragmentSeriesNumberInd = Array.IndexOf(tokens, "FragmentSeriesNumber");
            List<TransitionGroup> transitionGroups = new List<TransitionGroup>();
            List<Fragment> fragments = new List<Fragment>();
            string lastTransitionGroupToken = string.Empty;
            string[] lastFragmentTokens = null;
            // Rows of one group must be adjacent: an ID that reappears later starts a second
            // group.
            while ((line = reader.ReadLine()) != null) {
                string[] strings = line.Split('\t');
                string curTransitionGroupToken = strings[transitionGroupIdInd];
                // lastFragmentTokens still holds the previous group's last row here, so its
                // precursor columns describe that group.
                if (lastTransitionGroupToken != curTransitionGroupToken && fragments.Count > 0) {
                    TransitionGroup newTransitionGroup = ParseTransitionGroup(lastFragmentTokens, fragments, precursorMzInd, precursorChargeInd, decoyInd, proteinIdInd, modifiedPeptideSequenceInd);
                    transitionGroups.Add(newTransitionGroup);
                    fragments.Clear();
                }
                Fragment newFragment = ParseFragment(strings, normalizedRetentionTimeInd, productMzInd, productChargeInd, libraryIntensityInd, fragmentTypeInd, fragmentSeriesNumberInd);
                fragments.Add(newFragment);
                lastTransitionGroupToken = curTransitionGroupToken;
                lastFragmentTokens = strings;
            }
            // The loop only closes a group when the next one begins, so the final group is built
            // here.
            TransitionGroup newTransitionGroup2 = ParseTransitionGroup(lastFragmentTokens, fragments, precursorMzInd, precursorChargeInd, decoyInd, proteinIdInd, modifiedPeptideSequenceInd);
            transitionGroups.Add(newTransitionGroup2);
            return new List<TransitionGroup>(transitionGroups);
        }

        public static Fragment ParseFragment(string[] tokens, int normalizedRetentionTimeInd, int productMzInd, int productChargeInd, int libraryIntensityInd, int fragmentTypeInd, int fragmentSeriesNumberInd) {
            // Product m/z, series number and intensity go through Parser, and retention time is
            // parsed with the invariant culture. FragmentType must be exactly one character, or
            // Single throws.
            Fragment fragment = new Fragment(Parser.Double(tokens[productMzInd]), int.Parse(tokens[productChargeInd]), float.Parse(tokens[normalizedRetentionTimeInd], CultureInfo.InvariantCulture), tokens[fragmentTypeInd].Single(), Parser.Int(tokens[fragmentSeriesNumberInd]), Parser.Double(tokens[libraryIntensityInd]));
            return fragment;
        }

        public static TransitionGroup ParseTransitionGroup(string[] strings, List<Fragment> fragments, int precursorMzInd, int precursorChargeInd, int decoyInd, int proteinIdInd, int modifiedPeptideSequenceInd) {
            // The group's retention time is the mean of its fragments' times, so 10 and 12 give
            // 11. Decoy is true only for the text "1". The fragment list is copied to an array
            // before the caller clears it.
            TransitionGroup transitionGroup = new TransitionGroup(Parser.Double(strings[precursorMzInd]), int.Parse(strings[precursorChargeInd]), fragments.Average(fragment => fragment.retentionTime), strings[proteinIdInd], strings[modifiedPeptideSequenceInd], strings[decoyInd] == "1", fragments.ToArray());
            return transitionGroup;
        }

        private static string ConvertModSequence(string uniModSequence) {
            StringBuilder sb = new StringBuilder();
            int i = 0;
            // Parenthesized groups before the first residue are skipped and dropped. A string made
            // only of such groups yields null.
            while (i != uniModSequence.Length && uniModSequence[i] == '(') {
                i = uniModSequence.IndexOf(')', i + 1) + 1;
            }
            if (i == uniModSequence.Length) {
                return null;
            }

            int openBraceInd = uniModSequence.IndexOf('(', i);
            while (openBraceInd != -1) {
                sb.Append(uniModSequence.Substring(i, openBraceInd - i));
                int closeBraceInd = uniModSequence.IndexOf(')', openBraceInd);
                // origMod spans from the residue before the bracket through the closing bracket;
                // the residue itself was already appended with the text before it. For
                // "PEPC(UniMod:4)K" this gives "C(UniMod:4)", and the result is
                // "PEPC(Carbamidomethyl (C))K".
                string origMod = uniModSequence.Substring(openBraceInd - 1, closeBraceInd - openBraceInd + 2);
                switch (origMod) {
                    case "C(UniMod:4)":
                        sb.Append("(Carbamidomethyl (C))");
                        break;
                    case "N(UniMod:7)":
                    case "Q(UniMod:7)":
                        sb.Append("(Deamidation (NQ))");
                        break;
                    case "S(UniMod:21)":
                    case "T(UniMod:21)":
                        sb.Append("(Phospho (ST))");
                        break;
                    case "M(UniMod:35)":
                        sb.Append("(Oxidation (M))");
                        break;
                    // Any tag not listed makes the whole conversion return null.
                    default:
                        return null;
                }

                i = closeBraceInd + 1;
                // Two tags in a row on one residue also return null.
                if (i != uniModSequence.Length && uniModSequence[i] == '(') {
                    return null;
                }
                openBraceInd = uniModSequence.IndexOf('(', i);
            }
            sb.Append(uniModSequence.Substring(i, uniModSequence.Length - i));
            return sb.ToString();
        }
    }
}
