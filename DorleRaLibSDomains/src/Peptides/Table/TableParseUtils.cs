/*
 * Pairs up modification sites on the same peptide so that two positional isomers of one singly
 * modified peptide can be compared by retention time and ion mobility. Clusters are built from the
 * site table, given a sequence from the peptide table, then pruned against the evidence table by
 * experiment, modification, sequence, localization probability and charge until each holds exactly
 * two sites with one evidence row each. Site, peptide and evidence IDs are used directly as row
 * indices, so all three tables must come from the same search output. Surviving pairs get their
 * retention and 1/K0 values and are written one per tab-separated line.
 */
using BaseLibS.Num;
using BaseLibS.Parse;
using BaseLibS.Param;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DorleRaLibS.Domains.Peptides.Table
{
    public static class TableParseUtils
    {
        /// <summary>
        /// Doublets must be found before ReadRt, which only fills in values for pairs that survived
        /// every filter; minLocProb is applied at site, per-experiment and per-evidence level
        /// alike.
        /// </summary>
        public static void FindSiteIsomers(string siteTablePath, string evidenceTablePath, string peptideTablePath, string outPath, double minLocProb)
        {
            var doublets = FindDoublets(siteTablePath, evidenceTablePath, peptideTablePath, minLocProb);
            ReadRt(doublets, evidenceTablePath);
            Write(doublets, outPath);
        }

        private static void Write(IsomerDoublet[] doublets, string outPath)
        {
            var sWriter = new StreamWriter(outPath);
            sWriter.WriteLine("Drt\tDK0Inv\tSequence\tLength\tDistance\tAAs\tCharge");
            foreach (var doublet in doublets)
            {
                // Both differences are scaled by the mean peak width: Drt = |rt2 - rt1| / ((rtLen1
                // + rtLen2) / 2). For example rt 30.0 and 30.5 with lengths 0.4 and 0.6 give 0.5 *
                // 2 / 1.0 = 1.0, one average width apart; DK0Inv is built the same way from 1/K0.
                // Distance is the gap between the two modified positions and AAs joins both
                // residue letters.
                sWriter.WriteLine((Math.Abs(doublet.rt2 - doublet.rt1) * 2.0 / (doublet.rtLen1 + doublet.rtLen2)).ToString() + "\t" + (Math.Abs(doublet.k0Inv2 - doublet.k0Inv1) * 2.0 / (doublet.k0InvLen1 + doublet.k0InvLen2)).ToString() + "\t" + doublet.sequence + "\t" + doublet.sequence.Length.ToString() + "\t" + Math.Abs(doublet.posInPeptide1 - doublet.posInPeptide2) + "\t" + doublet.aminoAcid1 + doublet.aminoAcid2 + "\t" + doublet.charge);
            }
            sWriter.Close();
        }

        private static void ReadRt(IsomerDoublet[] doublets, string evidenceTablePath)
        {
            // Each column is indexed by evidence ID, so the IDs held in a doublet must be row
            // numbers of this same evidence table.
            var rts = TabSep.GetDoubleColumn("Retention time", evidenceTablePath);
            var k0s = TabSep.GetDoubleColumn("1/K0", evidenceTablePath);
            var rtLens = TabSep.GetDoubleColumn("Retention length", evidenceTablePath);
            var k0Lens = TabSep.GetDoubleColumn("1/K0 length", evidenceTablePath);
            foreach (var doublet in doublets)
            {
                doublet.rt1 = rts[doublet.evidenceId1];
                doublet.rt2 = rts[doublet.evidenceId2];
                doublet.k0Inv1 = k0s[doublet.evidenceId1];
                doublet.k0Inv2 = k0s[doublet.evidenceId2];
                doublet.rtLen1 = rtLens[doublet.evidenceId1];
                doublet.rtLen2 = rtLens[doublet.evidenceId2];
                doublet.k0InvLen1 = k0Lens[doublet.evidenceId1];
                doublet.k0InvLen2 = k0Lens[doublet.evidenceId2];
            }
        }

        private static IsomerDoublet[] FindDoublets(string siteTablePath, string evidenceTablePath, string peptideTablePath, double minLocProb)
        {
            // The modification name must match the prefix of the evidence table's "<mod>
            // Probabilities" column and the entries of its Modifications column.
            var mod = GetMod(siteTablePath);
            var clusters = GetIsomerClusters(siteTablePath, minLocProb);
            // Sequences have to be set first, because ParseEvidenceTable compares each evidence
            // row's sequence with the cluster sequence.
            ParsePeptideTable(peptideTablePath, clusters);
            ParseEvidenceTable(evidenceTablePath, clusters, mod, minLocProb);
            // Charge filtering runs before FilterClusters so that a site seen at several charges
            // can still end up with exactly one evidence row at the chosen charge.
            FilterCharges(clusters);
            clusters = FilterClusters(clusters);
            return ToDoublets(clusters);
        }

        private static IsomerDoublet[] ToDoublets(IsomerCluster[] clusters)
        {
            var doublets = new List<IsomerDoublet>();
            foreach (var c in clusters)
            {
                var d = c.ToDoublet();
                // Both sites can be backed by the same evidence row; such a pair would compare a
                // feature with itself and is dropped.
                if (d.evidenceId1 != d.evidenceId2) doublets.Add(d);
            }
            return doublets.ToArray();
        }

        private static void FilterCharges(IsomerCluster[] clusters)
        {
            foreach (var cluster in clusters) FilterCharges(cluster);
        }

        private static void FilterCharges(IsomerCluster c)
        {
            // All sites of a cluster are cut down to one shared charge, so both members of a
            // doublet are compared at the same charge state.
            var bestCharge = GetBestCharge(c);
            for (int i = 0; i < c.evidenceIds.Length; i++)
            {
                var evIds = new List<int>();
                // j is a position within this site's arrays, not an evidence ID, so SubArray keeps
                // evidenceIds[i] and charges[i] aligned.
                for (int j = 0; j < c.evidenceIds[i].Length; j++) if (c.charges[i][j] == bestCharge) evIds.Add(j);
                c.evidenceIds[i] = c.evidenceIds[i].SubArray(evIds);
                c.charges[i] = c.charges[i].SubArray(evIds);
            }
        }

        private static int GetBestCharge(IsomerCluster c)
        {
            // counts[z] is the number of sites with at least one evidence row at charge z; a site
            // adds one per charge however many rows it has there. Charges of 10 or more fall
            // outside this array.
            var counts = new int[10];
            foreach (var charges in c.charges)
            {
                var uniqueCharges = charges.UniqueValues();
                foreach (var uniqueCharge in uniqueCharges) counts[uniqueCharge]++;
            }

            // Ties among the most frequent charges prefer 2, then avoid 1, then take the lowest:
            // tied {2, 3} gives 2, tied {1, 3} gives 3, tied {3, 4} gives 3.
            var maxCounts = counts.MaxInds();
            if (maxCounts.Length == 1) return maxCounts[0];
            Array.Sort(maxCounts);
            if (Array.BinarySearch(maxCounts, 2) >= 0) return 2;
            if (maxCounts[0] == 1) return maxCounts[1];
            return maxCounts[0];
        }

        private static IsomerCluster[] FilterClusters(IsomerCluster[] clusters)
        {
            var nClusters = new List<IsomerCluster>();
            foreach (var c in clusters)
            {
                var inds = new List<int>();
                // Only sites left with exactly one evidence row are kept, and every parallel array
                // is cut with the same indices so they stay aligned.
                for (int i = 0; i < c.evidenceIds.Length; i++) if (c.evidenceIds[i].Length == 1) inds.Add(i);

                c.siteIds = c.siteIds.SubArray(inds);
                c.charges = c.charges.SubArray(inds);
                c.posInPeptide = c.posInPeptide.SubArray(inds);
                c.aminoAcids = c.aminoAcids.SubArray(inds);
                c.evidenceIds = c.evidenceIds.SubArray(inds);

                // A cluster survives only as an exact pair; one with three or more clean sites is
                // discarded rather than split.
                if (c.siteIds.Length == 2) nClusters.Add(c);
            }
            return nClusters.ToArray();
        }

        private static void ParsePeptideTable(string peptideTablePath, IsomerCluster[] clusters)
        {
            var seqs = TabSep.GetColumn("Sequence", peptideTablePath);
            // peptideId serves as a row index into the peptide table's Sequence column.
            foreach (var c in clusters) c.SetSequence(seqs[c.peptideId]);
        }

        private static string GetMod(string siteTablePath)
        {
            var fileName = Path.GetFileName(siteTablePath);
            // The last nine characters, the length of "sites.txt", are cut off without checking
            // their content, so "Phospho (STY)Sites.txt" yields "Phospho (STY)".
            return fileName.Substring(0, fileName.Length - "sites.txt".Length);
        }

        private static void ParseEvidenceTable(string evidenceTablePath, IsomerCluster[] clusters, string mod, double minLocProb)
        {
            var exps = TabSep.GetColumn("Experiment", evidenceTablePath);
            var seqs = TabSep.GetColumn("Sequence", evidenceTablePath);
            var probSeqs = TabSep.GetColumn(mod + " Probabilities", evidenceTablePath);
            var mods = SplitMods(TabSep.GetColumn("Modifications", evidenceTablePath));
            var modOk = ModOk(mods, mod);
            var charges = TabSep.GetIntColumn("Charge", evidenceTablePath);
            foreach (var c in clusters)
            {
                for (int i = 0; i < c.evidenceIds.Length; i++)
                {
                    var expsSub = exps.SubArray(c.evidenceIds[i]);
                    var seqsSub = seqs.SubArray(c.evidenceIds[i]);
                    var modOkSub = modOk.SubArray(c.evidenceIds[i]);
                    var validInds = new List<int>();
                    for (int j = 0; j < expsSub.Length; j++)
                    {
                        var exp = expsSub[j];
                        // An evidence row is kept only if it comes from the cluster's chosen
                        // experiment, carries exactly the one modification and has the cluster's
                        // sequence; validInds collects evidence IDs, not positions.
                        if (exp.Equals(c.exp) && modOkSub[j] && seqsSub[j].Equals(c.sequence)) validInds.Add(c.evidenceIds[i][j]);
                    }
                    c.evidenceIds[i] = validInds.ToArray();
                    // Because validInds holds evidence IDs, charges and probability strings are
                    // taken straight from the full columns.
                    c.charges[i] = charges.SubArray(validInds);
                    var probSeqsSub = probSeqs.SubArray(validInds);
                    var loc = ExtractProbs(probSeqsSub, c.posInPeptide[i]);
                    var goodInds = new List<int>();
                    // goodInds are positions within this site's arrays, keeping only rows whose
                    // probability at the site's position reaches minLocProb.
                    for (int j = 0; j < loc.Length; j++) if (loc[j] >= minLocProb) goodInds.Add(j);
                    c.evidenceIds[i] = c.evidenceIds[i].SubArray(goodInds);
                    c.charges[i] = c.charges[i].SubArray(goodInds);
                }
            }
        }

        private static double[] ExtractProbs(string[] probSeqs, int pos)
        {
            var probs = new double[probSeqs.Length];
            for (int i = 0; i < probs.Length; i++) probs[i] = ExtractProb(probSeqs[i], pos);
            return probs;
        }

        private static double ExtractProb(string probSeq, int pos)
        {
            // Counts only residue letters outside parentheses and stops once pos residues are
            // passed, so pos is 1-based. For "PEPS(0.9)T(0.1)IDE" and pos 4 the loop stops at i =
            // 4 after P, E, P, S; the rest begins "(0.9)", and 0.9 is returned.
            int locPos = 0;
            bool inMod = false;
            int i;
            for (i = 0; i < probSeq.Length; i++)
            {
                if (locPos == pos) break;
                if (probSeq[i] == '(') inMod = true;
                else if (probSeq[i] == ')') inMod = false;
                else if(inMod == false) locPos++;
            }
            var ps = probSeq.Substring(i);
            // The first bracketed number at or after the stop point is read, so a residue without
            // its own bracket takes the value of the next annotated residue.
            int ind1 = ps.IndexOf('(');
            int ind2 = ps.IndexOf(')');
            string probString = ps.Substring(ind1 + 1, ind2 - ind1 - 1);
            // Invariant culture makes a decimal point parse the same on any machine locale.
            return double.Parse(probString, CultureInfo.InvariantCulture);
        }

        private static bool[] ModOk(string[][] mods, string mod)
        {
            bool[] b = new bool[mods.Length];
            for (int i = 0; i < b.Length; i++) b[i] = ModOk(mods[i], mod);
            return b;
        }

        private static bool ModOk(string[] mods, string mod)
        {
            // Rows whose comma-separated Modifications field lists more than one entry are
            // rejected; a single entry must equal mod.
            if (mods.Length > 1) return false;
            foreach (var m in mods)
            {
                if (m.Equals(mod)) return true;
            }
            return false;
        }

        private static string[][] SplitMods(string[] strings)
        {
            var splits = new string[strings.Length][];
            for (int i = 0; i < splits.Length; i++)
            {
                splits[i] = strings[i].Split(',');
            }
            return splits;
        }

        private static IsomerCluster[] GetIsomerClusters(string siteTablePath, double minLocProb)
        {
            var exps = GetExperimentNames(siteTablePath);
            string[] locProbCols = new string[exps.Length];
            // locProbs is indexed further on as locProbs[experiment][siteRow].
            for (int i = 0; i < exps.Length; i++) locProbCols[i] = "Localization prob " + exps[i];
            var locProbs = TabSep.GetDoubleColumns(locProbCols, siteTablePath);
            var locProbCons = TabSep.GetDoubleColumn("Localization prob", siteTablePath);
            var seqWindows = TabSep.GetColumn("Sequence window", siteTablePath);
            var siteColumns = TabSep.GetColumns(new string[] { "Peptide IDs", "Amino acid", "Number of Phospho (STY)", "Evidence IDs" }, siteTablePath);
            var pepIds = siteColumns[0];
            var aas = siteColumns[1];
            var phosphos = siteColumns[2];
            var evIds = siteColumns[3];
            var pepIdsToSitesIds = new Dictionary<int, List<int>>();
            for (int i = 0; i < locProbCons.Length; i++)
            {
                // The "Number of Phospho (STY)" test is a substring check for the character 1, so
                // values such as "1;2" also pass.
                if (locProbCons[i] < minLocProb) continue;
                if (!phosphos[i].Contains("1")) continue;
                // A site may belong to several semicolon-separated peptides and is listed under
                // each.
                string[] pepIdss = pepIds[i].Split(';');
                foreach (string pepId in pepIdss)
                {
                    int pi = int.Parse(pepId);
                    if (!pepIdsToSitesIds.ContainsKey(pi)) pepIdsToSitesIds.Add(pi, new List<int>());
                    pepIdsToSitesIds[pi].Add(i);
                }
            }

            var bestExpInd = new Dictionary<int, Tuple<int, int[]>>();
            foreach(var e in pepIdsToSitesIds)
            {
                var pepId = e.Key;
                var siteIds = e.Value;
                (int expInd, int[] siteIdsSub) = GetBestExpInd(siteIds, locProbs, minLocProb);
                if (expInd < 0) continue;
                bestExpInd.Add(pepId, new Tuple<int, int[]>(expInd, siteIdsSub));
            }

            var isomerClusters = new List<IsomerCluster>();
            foreach (var e in pepIdsToSitesIds)
            {
                if (bestExpInd.ContainsKey(e.Key))
                {
                    int expInd = bestExpInd[e.Key].Item1;
                    int[] siteIdsSub = bestExpInd[e.Key].Item2;
                    // The cluster gets only the sites localized in the chosen experiment, with
                    // their sequence windows, residues and evidence ID strings.
                    isomerClusters.Add(new IsomerCluster(e.Key, siteIdsSub, exps[expInd], seqWindows.SubArray(siteIdsSub), aas.SubArray(siteIdsSub), evIds.SubArray(siteIdsSub)));
                }
            }
            return isomerClusters.ToArray();
        }

        private static (int idxExp, int[] siteIds) GetBestExpInd(List<int> siteIds, double[][] locProbs, double minLocProb)
        {
            if (siteIds.Count < 2) return (-1, null);
            (int[] idx, int[][] siteIdsSub) = GetCandidates(siteIds, locProbs, minLocProb);
            if(idx.Length == 0) return (-1, null);
            // Ties go to the lowest experiment index, the earliest matching column in the file.
            return (idx[0], siteIdsSub[0]);
        }

        private static (int[] indexExp, int[][] siteIds) GetCandidates(List<int> siteIds, double[][] locProbs, double minLocProb)
        {
            var indsExp = new List<int>();
            var sites = new int[locProbs.Length][];
            int maxNumSites = 0;
            for (int i = 0; i < locProbs.Length; i++)
            {
                sites[i] = ValidSites(locProbs[i], siteIds, minLocProb);
                if (sites[i].Length > maxNumSites) maxNumSites = sites[i].Length;
            }
            // With three experiments localizing 2, 3 and 3 sites, experiments 1 and 2 are
            // candidates and 1 wins; if none localizes more than one site, the list is empty.
            for (int i = 0; i < locProbs.Length; i++) if (maxNumSites > 1 && sites[i].Length == maxNumSites) indsExp.Add(i);
            return (indsExp.ToArray(), sites.SubArray(indsExp));
        }

        private static int[] ValidSites(double[] locProb, List<int> siteIds, double minLocProb)
        {
            var inds = new List<int>();
            foreach (int siteId in siteIds)
            {
                if (locProb[siteId] >= minLocProb)
                {
                    inds.Add(siteId);
                }
            }
            return inds.ToArray();
        }


        private static string[] GetExperimentNames(string siteTablePath)
        {
            var colNames = TabSep.GetColumnNames(siteTablePath);
            var expNames = new List<string>();
            foreach (var colName in colNames)
            {
                // The prefix includes its trailing space, so the combined "Localization prob"
                // column is not taken as an experiment.
                if (colName.StartsWith("Localization prob ")) expNames.Add(colName.Substring("Localization prob ".Length));
            }
            return expNames.ToArray();
        }
    }
}
