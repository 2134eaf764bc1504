/*
 * Finds and post-processes dependent peptides. Unidentified or decoy-identified MS/MS scans are
 * matched against fragment masses of identified reference peptides, with a mass shift slid along
 * each reference sequence. Each raw file gets one result set for multiplets and one for isotope
 * clusters outside any multiplet. The later passes read those stored results back and pool them
 * across files to compute cluster statistics, mass-difference clusters with composition names,
 * posterior error probabilities and a PEP cutoff from the decoy ratio. Most pooled passes share
 * one shape: per-file lists filled in parallel, concatenated in file order, processed centrally,
 * then written back per file by a second parallel pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Num;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Search;
using MsLib.Search;
using Utils.Num.Clust;

namespace DorleRaLibS.Domains.Peptides.Dependent
{
    public static class DependentSearch
    {
        /// <summary>
        /// Absolute tolerance used by IsMatch when a known composition has no window of its own.
        /// The difference must be strictly below this value, so 100.000 against a cluster mean of
        /// 100.005 (difference 0.005) matches.
        /// </summary>
        private const double massMatchTol = 0.007;

        /// <summary>
        /// Reads the parameter file and recomputes cluster statistics over all of its raw files.
        /// </summary>
        public static void DependentCalculation(string mqparFile, int nThreads)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            ReCalculateClusterProperties(mqpar.FilePaths, nThreads);
        }

        /// <summary>
        /// PEPs are fitted and applied separately, first for multiplet results (iso false) and then
        /// for isotope-cluster results (iso true). Each call pools only its own result kind across
        /// all files.
        /// </summary>
        public static void CalcPep(string mqparFile, int nThreads)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            CalcPep(mqpar.FilePaths, false, nThreads);
            CalcPep(mqpar.FilePaths, true, nThreads);
        }

        /// <summary>
        /// Processes only the raw file at position index in the parameter file's path list. Its
        /// multiplet results are handled first, then its isotope-cluster results, each written back
        /// separately.
        /// </summary>
        public static void IncompletePeptides(string mqparFile, int index)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            IncompletePeptides(false, mqpar.dependentPeptideMassBin, mqpar, index);
            IncompletePeptides(true, mqpar.dependentPeptideMassBin, mqpar, index);
        }

        /// <summary>
        /// Merges the cluster assignments already stored in every file's results, computes each
        /// cluster's mean and spread from the merged masses, and writes renumbered cluster info
        /// back to each file. Returns the number of distinct cluster indices seen.
        /// </summary>
        private static int ReCalculateClusterProperties(IList<string> rawFiles, int nThreads)
        {
            // One dictionary per file, so each parallel worker writes only its own slot and needs
            // no locking.
            Dictionary<int, MassCluster2>[] clusterMap1 = new Dictionary<int, MassCluster2>[rawFiles.Count];
            for (int i = 0; i < rawFiles.Count; i++)
            {
                clusterMap1[i] = new Dictionary<int, MassCluster2>();
            }

            // The merge below reads clusterMap1 right after Start, so all per-file work has to be
            // complete when Start returns.
            var threadDistributor1 = new BaseLibS.Util.ThreadDistributor(nThreads, rawFiles.Count, i => ReCalculateClusterProperties1(rawFiles[i], clusterMap1[i]));
            threadDistributor1.Start();

            var clusterMap = new Dictionary<int, MassCluster2>();
            for (int i = 0; i < rawFiles.Count; i++)
            {
                foreach (KeyValuePair<int, MassCluster2> keyValuePair in clusterMap1[i])
                {
                    // The first file that holds a cluster index contributes its MassCluster2
                    // object itself. Later files' clusters are added into that same object, so
                    // after the loop it holds the members from all files.
                    if (!clusterMap.ContainsKey(keyValuePair.Key))
                    {
                        clusterMap.Add(keyValuePair.Key, keyValuePair.Value);
                    }
                    else
                    {
                        clusterMap[keyValuePair.Key].Add(keyValuePair.Value);
                    }
                }
            }

            // Sorting gives every old cluster index a dense position. With old indices {3, 7, 12},
            // cluster 7 gets position 1, and ReCalculateClusterProperties2 writes that position
            // back as the new cluster index.
            int[] oldClusterIndices = clusterMap.Keys.ToArray();
            Array.Sort(oldClusterIndices);
            double[] means = new double[oldClusterIndices.Length];
            double[] sdevs = new double[oldClusterIndices.Length];

            for (int i = 0; i < means.Length; i++)
            {
                var massesArr = clusterMap[oldClusterIndices[i]].GetMasses();
                var count = clusterMap[oldClusterIndices[i]].Count;
                means[i] = massesArr.Mean();
                // Population standard deviation, dividing by N rather than N-1: for masses 1.0 and
                // 3.0 the mean is 2.0 and sdev is 1.0. A single-member cluster gets NaN instead of
                // 0.
                if (count > 1)
                {
                    foreach (double t in massesArr)
                    {
                        sdevs[i] += (t - means[i])*(t - means[i]);
                    }
                    sdevs[i] /= massesArr.Length;
                    sdevs[i] = Math.Sqrt(sdevs[i]);
                }
                else
                {
                    sdevs[i] = double.NaN;
                }
            }

            
            // The second pass only reads the shared merged map and arrays, so the files can be
            // updated in parallel.
            var threadDistributor2 = new BaseLibS.Util.ThreadDistributor(nThreads, rawFiles.Count,
                i => ReCalculateClusterProperties2(rawFiles[i], clusterMap, oldClusterIndices, means, sdevs));
            threadDistributor2.Start();
            int nClusters = oldClusterIndices.Length;
            return nClusters;
        }

        /// <summary>
        /// Collects the mass difference and decoy flag of every multiplet and isotope-cluster
        /// result of one file into clusterMap1, keyed by the stored cluster index. Both result
        /// kinds land in the same clusters.
        /// </summary>
        private static void ReCalculateClusterProperties1(string rawFile, IDictionary<int, MassCluster2> clusterMap1)
        {
            RunLayer layer = new Run(rawFile).GetPosLayer();
            DependentIdentifications multiDpi = layer.MultiDpi;
            DependentIdentifications isoDpi = layer.IsoDpi;

            int count = multiDpi.Count;
            for (int i = 0; i < count; i++)
            {
                double massDiff = multiDpi.GetMassDifference(i);
                bool isDecoy = multiDpi.GetDecoy(i);
                int clusterIndex = multiDpi.GetClusterIndex(i);
                if (!clusterMap1.ContainsKey(clusterIndex))
                {
                    clusterMap1.Add(clusterIndex, new MassCluster2());
                }
                clusterMap1[clusterIndex].Add(massDiff, isDecoy);
            }
            count = isoDpi.Count;
            for (int i = 0; i < count; i++)
            {
                double massDiff = isoDpi.GetMassDifference(i);
                bool isDecoy = isoDpi.GetDecoy(i);
                int clusterIndex = isoDpi.GetClusterIndex(i);
                if (!clusterMap1.ContainsKey(clusterIndex))
                {
                    clusterMap1.Add(clusterIndex, new MassCluster2());
                }
                clusterMap1[clusterIndex].Add(massDiff, isDecoy);
            }
            layer.Dispose();
        }

        /// <summary>
        /// Rewrites the cluster info of every result in one file. cind is the cluster's position in
        /// the sorted index array; mean, sdev, total member count and decoy count come from the
        /// merged data. Every stored cluster index has to be a key of clusterMap, which holds here
        /// because the map was built from these same files.
        /// </summary>
        private static void ReCalculateClusterProperties2(string rawFile, IDictionary<int, MassCluster2> clusterMap, int[] oldClusterIndices, IList<double> means, IList<double> sdevs)
        {
            RunLayer layer = new Run(rawFile).GetPosLayer();
            DependentIdentifications multiDpi = layer.MultiDpi;
            DependentIdentifications isoDpi = layer.IsoDpi;

            int count = multiDpi.Count;
            for (int i = 0; i < count; i++)
            {
                int clusterIndex = multiDpi.GetClusterIndex(i);
                MassCluster2 mc = clusterMap[clusterIndex];
                // BinarySearch needs oldClusterIndices in ascending order, which the Array.Sort
                // call in ReCalculateClusterProperties provides before this pass starts.
                int cind = Array.BinarySearch(oldClusterIndices, clusterIndex);
                multiDpi.UpdateClusterInfo(i, cind, means[cind], sdevs[cind], mc.Count, mc.DecoyCount);
            }
            multiDpi.Write();

            count = isoDpi.Count;
            for (int i = 0; i < count; i++)
            {
                int clusterIndex = isoDpi.GetClusterIndex(i);
                MassCluster2 mc = clusterMap[clusterIndex];
                int cind = Array.BinarySearch(oldClusterIndices, clusterIndex);
                isoDpi.UpdateClusterInfo(i, cind, means[cind], sdevs[cind], mc.Count, mc.DecoyCount);
            }
            isoDpi.Write();
            layer.Dispose();
        }

        /// <summary>
        /// Clusters the stored mass differences of all files, multiplet and isotope-cluster results
        /// together, by one-dimensional clustering with bin width dependentPeptideMassBin. It then
        /// computes per-cluster statistics and composition names and writes cluster info back to
        /// each result.
        /// </summary>
        public static void CalcMassHistogram(string mqparFile, int nThreads)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            IList<string> rawFiles = mqpar.FilePaths;
            double binMass = mqpar.dependentPeptideMassBin;

            // pos1[i] receives two block sizes for file i (multiplet block, then isotope-cluster
            // block). The other per-file lists receive one entry per record, in that same block
            // order.
            var pos1 = new List<int>[rawFiles.Count];
            var massDiffs1 = new List<double>[rawFiles.Count];
            var decoy1 = new List<bool>[rawFiles.Count];
            var baseSequence1 = new List<string>[rawFiles.Count];
            for (int i = 0; i < rawFiles.Count; i++)
            {
                pos1[i] = new List<int>();
                massDiffs1[i] = new List<double>();
                decoy1[i] = new List<bool>();
                baseSequence1[i] = new List<string>();
            }
            var threadDistributor1 = new BaseLibS.Util.ThreadDistributor(nThreads, rawFiles.Count, 
                i => CalcMassHistogram1(rawFiles[i], pos1[i], massDiffs1[i], decoy1[i], baseSequence1[i]));
            threadDistributor1.Start();
            var pos = new List<int>();
            var massDiffs = new List<double>();
            var decoy = new List<bool>();
            var baseSequence = new List<string>();
            // pos gets two block starts per file, multiplet then isotope, so block b belongs to
            // file b/2 and is an isotope block when b is odd. With sizes file0 = (3,2) and file1 =
            // (4,1), pos becomes [0,3,5,9].
            for(int i = 0; i < rawFiles.Count; i++)
            {
                if (i == 0)
                {
                    pos.Add(0);
                    pos.Add(pos1[0][0]);
                }
                else
                {
                    // This file's multiplet block starts at the previous isotope block's start
                    // plus that block's size pos1[i-1][1]; in the example, 3 + 2 = 5.
                    pos.Add(pos[pos.Count - 1] + pos1[i - 1][1]);
                    pos.Add(pos[pos.Count - 1] + pos1[i][0]);
                }
                massDiffs.AddRange(massDiffs1[i]);
                decoy.AddRange(decoy1[i]);
                baseSequence.AddRange(baseSequence1[i]);
            }
            // members[i] lists indices into the concatenated massDiffs for cluster i. The same
            // indices address decoy and baseSequence, because all three were appended in the same
            // order.
            int[][] members = OneDClustering.Clustering(massDiffs, binMass, nThreads, DependentCompositions.minMasses, DependentCompositions.maxMasses);
            double[] mean = new double[members.Length];
            double[] err = new double[members.Length];
            int[] forwardCount = new int[members.Length];
            int[] reverseCount = new int[members.Length];
            string[] modName = new string[members.Length];
            var compositionList = DependentCompositions.compositions;
            var massList = DependentCompositions.masses;
            for (int i = 0; i < members.Length; i++)
            {
                int[] localInd = members[i];
                var forwardMembers = new List<int>();
                var reverseMembers = new List<int>();
                foreach (int ind in localInd)
                {
                    if (decoy[ind])
                        reverseMembers.Add(ind);
                    else
                        forwardMembers.Add(ind);
                }
                
                // Counts are of distinct base sequences, not of records: three target records on
                // two distinct sequences give forwardCount 2.
                forwardCount[i] = baseSequence.SubArray(forwardMembers).UniqueValues().Length;
                reverseCount[i] = baseSequence.SubArray(reverseMembers).UniqueValues().Length;
                // Mean and spread use target members only, and a NaN mean is left unnamed below.
                // The spread is computed only when the whole cluster, decoys included, has more
                // than one member, and it divides by the number of target members.
                mean[i] = massDiffs.SubArray(forwardMembers).Mean();
                if (members[i].Length > 1)
                {
                    err[i] = 0;
                    foreach (double d in forwardMembers.Select(ind => massDiffs[ind]))
                    {
                        err[i] += (d - mean[i])*(d - mean[i]);
                    }
                    err[i] /= forwardMembers.Count;
                    err[i] = Math.Sqrt(err[i]);
                }
                else
                {
                    err[i] = double.NaN;
                }
                if (!double.IsNaN(mean[i]))
                {
                    // Only the single closest known mass is tested. IsMatch decides with that
                    // composition's own window if it has one, otherwise with massMatchTol.
                    int closestMassInd = massList.ClosestIndex(mean[i]);
                    if (IsMatch(compositionList[closestMassInd], massList[closestMassInd], mean[i]))
                    {
                        if (modName[i] == null)
                        {
                            modName[i] = compositionList[closestMassInd].Name;
                        }
                        else
                        {
                            modName[i] += ";" + compositionList[closestMassInd].Name;
                        }
                    }
                }
            }
            // Clusters without a composition name fall back to GetSpecialName, so a mean of 2.1
            // becomes "Diffuse:2" while 1.5 stays unnamed.
            for (int i = 0; i < members.Length; i++)
            {
                if (string.IsNullOrEmpty(modName[i]))
                {
                    string specialHypothesisName = GetSpecialName(mean[i]);
                    if (!string.IsNullOrEmpty(specialHypothesisName))
                    {
                        modName[i] = specialHypothesisName;
                    }
                }
            }

            // Each worker writes only records whose global index falls into its own file's blocks,
            // and only reads the shared cluster arrays.
            var threadDistributor2 = new BaseLibS.Util.ThreadDistributor(nThreads, rawFiles.Count,
                i => CalcMassHistogram2(i, rawFiles[i], members, pos, mean, err, forwardCount, reverseCount, modName));
            threadDistributor2.Start();
        }

        /// <summary>
        /// Returns a label when the mass lies strictly within 0.3 of an integer from 1 to 7. The
        /// bounds are exclusive, so 1.3 returns null while 1.29 returns "Diffuse:1". Negative
        /// masses and values from 7.3 upward also return null.
        /// </summary>
        private static string GetSpecialName(double d)
        {
            if (d > 0.7 && d < 1.3)
            {
                return "Diffuse:1";
            }
            if (d > 1.7 && d < 2.3)
            {
                return "Diffuse:2";
            }
            if (d > 2.7 && d < 3.3)
            {
                return "Diffuse:3";
            }
            if (d > 3.7 && d < 4.3)
            {
                return "Diffuse:4";
            }
            if (d > 4.7 && d < 5.3)
            {
                return "Diffuse:5";
            }
            if (d > 5.7 && d < 6.3)
            {
                return "Diffuse:6";
            }
            if (d > 6.7 && d < 7.3)
            {
                return "Diffuse:7";
            }
            return null;
        }

        /// <summary>
        /// A composition with a window (WindowMin not NaN) matches only means strictly between
        /// WindowMin and WindowMax, and knownMass is then ignored. Otherwise the mean must lie
        /// within massMatchTol of knownMass.
        /// </summary>
        private static bool IsMatch(DependentComposition knownMod, double knownMass, double mean)
        {
            if (!double.IsNaN(knownMod.WindowMin))
            {
                return (mean > knownMod.WindowMin) && (mean < knownMod.WindowMax);
            }
            return Math.Abs(knownMass - mean) < massMatchTol;
        }

        /// <summary>
        /// Writes cluster j's statistics into each record of file i by mapping every global member
        /// index back to its block and its offset in that block. Members of other files are
        /// skipped, so every worker walks all clusters but touches only its own records.
        /// </summary>
        private static void CalcMassHistogram2(int i, string rawFile, int[][] members, List<int> pos, IList<double> mean, IList<double> err, 
            IList<int> forwardCount, IList<int> reverseCount, IList<string> modName)
        {
            RunLayer layer = new Run(rawFile).GetPosLayer();
            DependentIdentifications multiDpi = layer.MultiDpi;
            DependentIdentifications isoDpi = layer.IsoDpi;

            for (int j = 0; j < members.Length; j++)
            {
                foreach (int ind in members[j])
                {
                    // mind is the block holding ind, so localInd is the offset inside that block.
                    // With pos [0,3,5,9], global index 6 lies in block 2 (start 5): file 1, an
                    // even block and so a multiplet result, local index 1.
                    int mind = pos.FloorIndex(ind);
                    int fileIndex = mind/2;
                    if (fileIndex != i)
                    {
                        continue;
                    }
                    int localInd = ind - pos[mind];
                    if ((mind%2) == 0)
                    {
                        multiDpi.SetClusterInfo(localInd, j, mean[j], err[j], forwardCount[j], reverseCount[j], modName[j]);
                    }
                    else
                    {
                        isoDpi.SetClusterInfo(localInd, j, mean[j], err[j], forwardCount[j], reverseCount[j], modName[j]);
                    }
                }
            }

            multiDpi.Write();
            isoDpi.Write();
            layer.Dispose();
        }

        /// <summary>
        /// Appends one file's multiplet records, then its isotope-cluster records, plus the two
        /// block sizes in pos1. An empty block still gets one placeholder record (mass
        /// double.MaxValue, decoy, empty sequence) and size 1. Every block therefore spans at least
        /// one index, and the block starts in pos stay strictly increasing. Because placeholders
        /// are flagged decoy, they never enter target means.
        /// </summary>
        private static void CalcMassHistogram1(string rawFile, ICollection<int> pos1, ICollection<double> massDiffs1,
            ICollection<bool> decoy1, ICollection<string> baseSequence1)
        {
            RunLayer layer = new Run(rawFile).GetPosLayer();
            DependentIdentifications multiDpi = layer.MultiDpi;
            DependentIdentifications isoDpi = layer.IsoDpi;
            int count = multiDpi.Count;
            pos1.Add(count > 0 ? count : 1);
            for (int i = 0; i < count; i++)
            {
                massDiffs1.Add(multiDpi.GetMassDifference(i));
                decoy1.Add(multiDpi.GetDecoy(i));
                baseSequence1.Add(multiDpi.GetBaseSequence(i));
            }
            if (count == 0)
            {
                massDiffs1.Add(double.MaxValue);
                decoy1.Add(true);
                baseSequence1.Add("");
            }
            count = isoDpi.Count;
            pos1.Add(count > 0 ? count : 1);
            for (int i = 0; i < count; i++) {
                massDiffs1.Add(isoDpi.GetMassDifference(i));
                decoy1.Add(isoDpi.GetDecoy(i));
                baseSequence1.Add(isoDpi.GetBaseSequence(i));
            }
            if (count == 0) {
                massDiffs1.Add(double.MaxValue);
                decoy1.Add(true);
                baseSequence1.Add("");
            }
            layer.Dispose();
        }
        
        /// <summary>
        /// Pools target flags and PEPs of all results of all files and finds the largest PEP at
        /// which the running decoy-to-target ratio, walked in PEP order, is within
        /// dependentPeptideFdr. Every file is then filtered with that PEP cutoff.
        /// </summary>
        public static void CalcAndFilterFdr(string mqparFile, int nThreads)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            IList<string> rawFiles = mqpar.FilePaths;
            double fdrThreshold = mqpar.dependentPeptideFdr;

            var correct1 = new List<bool>[rawFiles.Count];
            var pep1 = new List<double>[rawFiles.Count];
            for (int i = 0; i < rawFiles.Count; i++)
            {
                correct1[i] = new List<bool>();
                pep1[i] = new List<double>();
            }

            var threadDistributor1 = new BaseLibS.Util.ThreadDistributor(nThreads, rawFiles.Count, i => CollectCorrectIndicatorsAndPeps(rawFiles[i], correct1[i], pep1[i]));
            threadDistributor1.Start();

            var correct = new List<bool>();
            var pep = new List<double>();
            for (int i = 0; i < rawFiles.Count; i++)
            {
                correct.AddRange(correct1[i]);
                pep.AddRange(pep1[i]);
            }

            double[] pepArr = pep.ToArray();
            var pepind = pepArr.Order();
            // pepind is the order from Order. Applying it to both arrays keeps each PEP next to
            // its own target flag.
            pepArr = pepArr.SubArray(pepind);
            bool[] correctArr = correct.SubArray(pepind);
            // counter is the number of decoys so far and correctCount the number of targets so
            // far. For target, target, decoy, target the ratios are 0, 0, 0.5 and 0.333, so with
            // threshold 0.4 positions 0, 1 and 3 qualify. A decoy in first place gives 1/0,
            // positive infinity, which never passes.
            int counter = 0;
            var goodPeps = new List<double>();
            for (int i = 0; i < pepArr.Length; i++)
            {
                if(!correctArr[i])
                    counter++;
                double correctCount = i + 1.0 - counter;
                double fdr = counter/correctCount;
                if (fdr <= fdrThreshold)
                {
                    goodPeps.Add(pepArr[i]);
                }
            }

            // The cutoff is the largest qualifying PEP, even when some positions before it failed;
            // in the example above it is the PEP at position 3.
            double pepThreshold = goodPeps.ToArray().Max();

            var threadDistributor2 = new BaseLibS.Util.ThreadDistributor(nThreads, rawFiles.Count, i => FilterFdrAndPep(rawFiles[i], fdrThreshold, pepThreshold));
            threadDistributor2.Start();
        }

        /// <summary>
        /// With fdrThreshold of 1 or more, no PEP filter is applied to either result kind.
        /// Isotope-cluster results also pass through LimitPep in every case before being written.
        /// </summary>
        private static void FilterFdrAndPep(string rawFile, double fdrThreshold, double pepThreshold)
        {
            RunLayer layer = new Run(rawFile).GetPosLayer();
            DependentIdentifications multiDpi = layer.MultiDpi;
            DependentIdentifications isoDpi = layer.IsoDpi;

            if (fdrThreshold < 1)
            {
                multiDpi.FilterPep(pepThreshold);
            }
            multiDpi.Write();

            if (fdrThreshold < 1)
            {
                isoDpi.FilterPep(pepThreshold);
            }
            isoDpi.LimitPep();
            isoDpi.Write();

            layer.Dispose();
        }

        /// <summary>
        /// Both result kinds of a file go into the same pool, and a record counts as correct when
        /// it is not a decoy.
        /// </summary>
        private static void CollectCorrectIndicatorsAndPeps(string rawFile, ICollection<bool> correct1, ICollection<double> pep1)
        {
            RunLayer layer = new Run(rawFile).GetPosLayer();
            DependentIdentifications multiDpi = layer.MultiDpi;
            DependentIdentifications isoDpi = layer.IsoDpi;

            int count = multiDpi.Count;
            for (int i = 0; i < count; i++)
            {
                correct1.Add(!multiDpi.GetDecoy(i));
                pep1.Add(multiDpi.GetPep(i));
            }

            count = isoDpi.Count;
            for (int i = 0; i < count; i++)
            {
                correct1.Add(!isoDpi.GetDecoy(i));
                pep1.Add(isoDpi.GetPep(i));
            }

            layer.Dispose();
        }

        /// <summary>
        /// Calls CheckPeptideLengthChange for each record of one result kind in one file, skipping
        /// records whose absolute mass difference is below 57.0, then writes the results back.
        /// </summary>
        private static void IncompletePeptides(bool iso, double dpiMassBin, DorleRaParams mqpar, int index)
        {
            string rawFile = mqpar.FilePaths[index];
            RunLayer layer = new Run(rawFile).GetPosLayer();
            var identifications = iso ? layer.IsoDpi : layer.MultiDpi;
            int count = identifications.Count;
            var proteinSet = mqpar.GetProteinSet();
            for (int i = 0; i < count; i++)
            {
                if (Math.Abs(identifications.GetMassDifference(i)) < 57.0)
                {
                    continue;
                }
                identifications.CheckPeptideLengthChange(i, mqpar.GetGroupParamsForFile(index), dpiMassBin, proteinSet, mqpar);
            }
            identifications.Write();
            layer.Dispose();
        }

        /// <summary>
        /// Pools target flags, scores and log total cluster sizes for one result kind across all
        /// files, fits a BayesianInversion2D on score and log cluster size, and lets every file
        /// compute PEPs from it. When the pool is empty, lacks targets or decoys, or the fit is not
        /// valid, null is passed to CalcPep instead.
        /// </summary>
        private static void CalcPep(IList<string> rawFiles, bool iso, int nThreads)
        {
            var correctMod1 = new List<bool>[rawFiles.Count];
            var scoresMod1 = new List<double>[rawFiles.Count];
            var clusterSizeMod1 = new List<double>[rawFiles.Count];
            for (int i = 0; i < rawFiles.Count; i++)
            {
                correctMod1[i] = new List<bool>();
                scoresMod1[i] = new List<double>();
                clusterSizeMod1[i] = new List<double>();
            }
            var threadDistributor1 = new BaseLibS.Util.ThreadDistributor(nThreads, rawFiles.Count, 
                i => CalcPep1(rawFiles[i], iso, correctMod1[i], scoresMod1[i], clusterSizeMod1[i]));
            threadDistributor1.Start();
            var correctMod = new List<bool>();
            var scoresMod = new List<double>();
            var clusterSizeMod = new List<double>();
            for (int i = 0; i < rawFiles.Count; i++)
            {
                correctMod.AddRange(correctMod1[i]);
                scoresMod.AddRange(scoresMod1[i]);
                clusterSizeMod.AddRange(clusterSizeMod1[i]);
            }

            BayesianInversion2D biMod = null;
            // MissingSupport is true whenever either class is absent, so a fit is attempted only
            // with at least one target and one decoy.
            if (correctMod.Count > 0 && !MissingSupport(correctMod))
            {
                biMod = new BayesianInversion2D(scoresMod, clusterSizeMod, correctMod, nThreads, 0, null, global::Utils.BuildType.debug);
            }

            if (biMod != null && !biMod.IsValid())
            {
                biMod = null;
            }
            var threadDistributor2 = new BaseLibS.Util.ThreadDistributor(nThreads, rawFiles.Count, j => CalcPep2(rawFiles[j], iso, biMod));
            threadDistributor2.Start();
        }

        private static void CalcPep2(string rawFile, bool iso, BayesianInversion2D biMod)
        {
            RunLayer layer = new Run(rawFile).GetPosLayer();
            DependentIdentifications identifications = iso ? layer.IsoDpi : layer.MultiDpi;
            identifications.CalcPep(biMod);
            identifications.Write();
            layer.Dispose();
        }

        private static void CalcPep1(string rawFile, bool iso, ICollection<bool> correctMod1, ICollection<double> scoresMod1, ICollection<double> clusterSizeMod1)
        {
            RunLayer layer = new Run(rawFile).GetPosLayer();
            DependentIdentifications identifications = iso ? layer.IsoDpi : layer.MultiDpi;
            int count = identifications.Count;
            for (int i = 0; i < count; i++)
            {
                correctMod1.Add(!identifications.GetDecoy(i));
                scoresMod1.Add(identifications.GetScore(i));
                // Log scaling: a total cluster size of 1 gives 0, and a size of 100 gives about
                // 4.6.
                clusterSizeMod1.Add(Math.Log(identifications.GetTotalClusterSize(i)));
            }
            layer.Dispose();
        }

        /// <summary>
        /// Returns false as soon as both a true and a false value have been seen. An empty
        /// sequence, or one holding a single value throughout, returns true: [true, true] gives
        /// true, [true, false] gives false.
        /// </summary>
        private static bool MissingSupport(IEnumerable<bool> correct)
        {
            bool decoyPresent = false;
            bool targetPresent = false;
            foreach (bool isCorrect in correct)
            {
                if (isCorrect)
                {
                    targetPresent = true;
                } else
                {
                    decoyPresent = true;
                }
                if (decoyPresent && targetPresent)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Maps each protein id to the protein groups that contain it and creates one
        /// DependentProteinGroupSites per group from the sequence of the group's first protein.
        /// Every non-decoy multiplet result of every file is then added to each group containing
        /// one of its peptide's proteins, together with the result's cluster index.
        /// </summary>
        public static void FindDependentProteins(string mqparFile)
        {
            DorleRaParams param = DorleRaParams.Read(mqparFile);

            var proteinSet = param.GetProteinSet();
            var combinedData = new CombinedData(param.CombinedFolder);
            var proteinId2PgInds = new Dictionary<string, List<int>>();

            var dependentProteinGroupSites = new DependentProteinGroupSites[combinedData.ProteinGroupCount];
            // A protein id listed in several groups maps to all of them, in group order.
            for (int i = 0; i < combinedData.ProteinGroupCount; i++)
            {
                var pg = combinedData.GetProteinGroupAt(i);
                var protein1 = proteinSet.Get(pg.ProteinIds[0]);
                dependentProteinGroupSites[i] = new DependentProteinGroupSites(protein1.AaSequence);
                foreach (string proteinId in pg.ProteinIds)
                {
                    if(!proteinId2PgInds.ContainsKey(proteinId))
                        proteinId2PgInds.Add(proteinId, new List<int>());
                    proteinId2PgInds[proteinId].Add(i);
                }
            }

            // Only multiplet results are assigned to protein groups; isotope-cluster results are
            // not read here.
            for (int fileInd = 0; fileInd < param.FileCount; fileInd++)
            {
                RunLayer layer = new Run(param.FilePaths[fileInd]).GetPosLayer();
                DependentIdentifications dpis = layer.MultiDpi;
                for (int ind = 0; ind < dpis.Count; ind++)
                {
                    if(dpis.GetDecoy(ind))
                        continue;
                    AndromedaPeptide peptide = dpis.GetPeptide(ind);
                    int[] pgInds = GetProteinGroupIds(peptide.GetProteinIds(proteinSet), proteinId2PgInds);
                    foreach (int pgInd in pgInds)
                    {    
                        dependentProteinGroupSites[pgInd].AddDepPep(dpis.GetPeptide(ind), dpis.GetClusterIndex(ind));
                    }
                }
            }
        }

        /// <summary>
        /// Returns the union of the groups of all given protein ids, with duplicates removed by the
        /// HashSet. Every id must be a key of the map, otherwise the dictionary indexer throws
        /// KeyNotFoundException.
        /// </summary>
        private static int[] GetProteinGroupIds(string[] proteinIds, Dictionary<string, List<int>> proteinId2PgInds)
        {
            var proteinGroupIds = new HashSet<int>();
            foreach (var proteinId in proteinIds)
            {
                foreach (int pgInd in proteinId2PgInds[proteinId])
                {
                    proteinGroupIds.Add(pgInd);
                }
            }
            return proteinGroupIds.ToArray();
        }

        /// <summary>
        /// Runs the search for one file, attaches both result sets to that file's layer and writes
        /// them.
        /// </summary>
        public static void FindDependentPeptides(int fileIndex, string mqparFile)
        {
            DorleRaParams param = DorleRaParams.Read(mqparFile);
            RunLayer layer = new Run(param.FilePaths[fileIndex]).GetPosLayer();
            (DependentIdentifications isoDpi, DependentIdentifications multiDpi) = IdentifyDependentPeptides(fileIndex, mqparFile);
                
            // IdentifyDependentPeptides returns the isotope results first, which is why the
            // deconstruction above names isoDpi before multiDpi.
            layer.MultiDpi = multiDpi;
            layer.IsoDpi = isoDpi;
            multiDpi.Write();
            isoDpi.Write();
        }

        /// <summary>
        /// Searches one file's unidentified and decoy-identified MS/MS scans against reference
        /// peptides gathered from this file and from every file Utils.GetOtherFileIndices lists.
        /// Existing result files of both kinds are deleted first. The reference data live in
        /// parallel lists filled by GetIdentifiedPeptideSpectra, all indexed alike, and the same
        /// lists and score cache feed both searches.
        /// </summary>
        public static (DependentIdentifications, DependentIdentifications) IdentifyDependentPeptides(int fileIndex, string mqparFile)
        {
            DorleRaParams param = DorleRaParams.Read(mqparFile);
            int[] otherFileIndices = Utils.GetOtherFileIndices(fileIndex, param);
            RunLayer layer = new Run(param.FilePaths[fileIndex]).GetPosLayer();
            BaseLibS.Util.FileUtils.DeleteFile(layer.BasePath + MsLib.Util.Suffix.Dep(MsLib.Util.QueryType.Multiplet));
            BaseLibS.Util.FileUtils.DeleteFile(layer.BasePath + MsLib.Util.Suffix.Dep(MsLib.Util.QueryType.Isotope));

            var proteinSet = param.GetProteinSet();
            var baseScanNumbers = new List<int>();
            var baseFileIndices = new List<int>();
            var charges = new List<int>();
            var masses = new List<double[]>();
            var times = new List<double>();
            var massLists = new List<double[][]>();
            var peakAnnotations = new List<MsLib.Annot.PeakAnnotation[]>();
            var sequences = new List<string>();
            var cachedAndromedaScoreForMassAnalyzer = new System.Collections.Concurrent.ConcurrentDictionary<string, ICachedAndromedaScore>();
            // decoy is true, so each reference contributes a forward entry with its reversed entry
            // right after it. Both searches rely on this pairing to read decoy status from index
            // parity.
            GetIdentifiedPeptideSpectra(fileIndex, param, proteinSet, true, baseScanNumbers, baseFileIndices, charges, masses, times, massLists, 
                peakAnnotations, sequences, cachedAndromedaScoreForMassAnalyzer);
            foreach (int ind in otherFileIndices)
            {
                GetIdentifiedPeptideSpectra(ind, param, proteinSet, true, baseScanNumbers, baseFileIndices, charges, masses, times, massLists, 
                    peakAnnotations, sequences, cachedAndromedaScoreForMassAnalyzer);
            }
            var multiDpi = SearchMulti(layer, proteinSet, param, baseScanNumbers, baseFileIndices, charges, masses, times, 
                massLists, peakAnnotations, sequences, cachedAndromedaScoreForMassAnalyzer);

            var isoDpi = SearchIso(layer, proteinSet, param, baseScanNumbers, baseFileIndices, charges, masses, times,
                massLists, peakAnnotations, sequences, cachedAndromedaScoreForMassAnalyzer);       
            return (isoDpi, multiDpi);
        }

        /// <summary>
        /// Lazily yields the mass lists listed in the unidentified position file, then those in the
        /// identified one, from files in combinedFolder. Nothing is read until the sequence is
        /// enumerated.
        /// </summary>
        private static IEnumerable<MsLib.Util.MassList> ReadMassLists(string combinedFolder)
        {
            foreach (MsLib.Util.MassList massList in ReadMassLists(combinedFolder, "matchesFilePosU", MsLib.Util.Suffix.tmpMassLists + "_unidentified")) yield return massList;
            foreach (MsLib.Util.MassList massList in ReadMassLists(combinedFolder, "matchesFilePos", MsLib.Util.Suffix.tmpMassLists)) yield return massList;
        }

        /// <summary>
        /// Reads an array of Int64 byte offsets from matchedFilePositionsPath, then seeks to each
        /// offset in massListPath and reads one MassList there, in offset-array order. If either
        /// file is missing, the sequence ends without yielding anything.
        /// </summary>
        private static IEnumerable<MsLib.Util.MassList> ReadMassLists(string combinedFolder, string matchedFilePositionsPath, string massListPath)
        {
            var fullMatchedFilePositionsPath = System.IO.Path.Combine(combinedFolder, matchedFilePositionsPath);
            if (!System.IO.File.Exists(fullMatchedFilePositionsPath))
            {
                yield break;
            }
            System.IO.BinaryReader reader = BaseLibS.Util.FileUtils.GetBinaryReader(fullMatchedFilePositionsPath);
            long[] matchesFilePosU = BaseLibS.Util.FileUtils.ReadInt64Array(reader);
            reader.Close();

            var fullMassListPath = System.IO.Path.Combine(combinedFolder, massListPath);
            if (!System.IO.File.Exists(fullMassListPath))
            {
                yield break;
            }
            System.IO.BinaryReader readerU = BaseLibS.Util.FileUtils.GetBinaryReader(fullMassListPath);

            foreach (long t in matchesFilePosU)
            {
                readerU.BaseStream.Seek(t, System.IO.SeekOrigin.Begin);
                var ml = new MsLib.Util.MassList(readerU);
                yield return ml;
            }
        }

        /// <summary>
        /// Searches each MS/MS scan of each multiplet in this run that is not already identified as
        /// a forward peptide. It finds the best-scoring reference and shift position and collects
        /// one result record per accepted scan into parallel lists that become the multiplet
        /// DependentIdentifications. A scan is dropped when its spectrum or spectrum masses are
        /// missing, when no reference scores above 0, or when the reference's peptide cannot be
        /// found again in its source file.
        /// </summary>
        private static DependentIdentifications SearchMulti(RunLayer run, BaseLibS.Ms.Data.Protein.ProteinSet proteinSet, DorleRaParams mqpar, IList<int> baseScanNumbers,
            IList<int> baseFileIndices, IList<int> charges, IList<double[]> masses, IList<double> times, IList<double[][]> massLists, IList<MsLib.Annot.PeakAnnotation[]> peakAnnotations,
             IList<string> sequences, IDictionary<string, ICachedAndromedaScore> cachedAndromedaScoreForMassAnalyzer)
        {
            var pl = run.PeakListLayer;
            pl.ReadCalibration();
            var msmsData = run.MsmsData;
            var identifications = run.MultiIdentifications;
            var decoys = new List<bool>();
            var scores = new List<double>();
            var profiles = new List<double[]>();
            var bestPositions = new List<int>();
            var massDifferences = new List<double>();
            var massDifferencesCal = new List<double>();
            var peptides = new List<AndromedaPeptide>();
            var fixedMods = new List<object>();
            var scanNumbers1 = new List<int>();
            var fileIndices1 = new List<int>();
            var scanNumbers = new List<int>();
            var multipletIndices = new List<int>();
            var bestCharges = new List<int>();
            for (int i = 0; i < pl.MultipletCount; i++)
            {
                var msmsIds = pl.GetMsmsIdsForMultiplet(i);
                if (msmsIds == null || msmsIds.Length == 0)
                {
                    continue;
                }

                int charge = pl.GetMultipletCharge(i);
                var multiplet = pl.GetMultiplet(i);
                double mass = multiplet.Mass;
                foreach (var msmsId in msmsIds)
                {
                    var scanNumber = pl.Ms2ScanNumbers[msmsId];
                    var ind = identifications.GetIndexByScanNumber(scanNumber);
                    // Scans with a forward identification are skipped, while unidentified scans
                    // and scans identified as decoys are searched.
                    if (ind >= 0)
                    {
                        var peptide = identifications.GetPeptidesAt(ind)[0];
                        if (peptide.IsForward(proteinSet))
                        {
                            continue;
                        }
                    }

                    // The second element of the multiplet info is passed as the label index, so
                    // only that label's reference mass list is scored.
                    var labelInd = pl.GetMultipletInfoForMsmsScanNumber(scanNumber)[1];
                    MsLib.Search.MsmsSpectrum spectrum = msmsData.GetSpectrumFromScanNumber(scanNumber);
                    if (spectrum == null)
                    {
                        continue;
                    }

                    string massAnalyzer = spectrum.massAnalyzer;
                    double[] specMasses = spectrum.masses;
                    float[] specIntensities = spectrum.intensities;
                    if (specMasses == null)
                    {
                        continue;
                    }
                    MsLib.Fragment.FragmentSpectrumSettings fts = mqpar.GetFragmentSpectrumSettings(massAnalyzer);
                    // One score cache per mass analyzer name, shared by the reference collection
                    // and both searches through the dictionary created in
                    // IdentifyDependentPeptides.
                    if(!cachedAndromedaScoreForMassAnalyzer.TryGetValue(massAnalyzer, out ICachedAndromedaScore cachedAndromedaScore))
                    {
                        cachedAndromedaScore = new CachedAndromedaScoreDynamic(fts.TopxInterval, 500);
                        cachedAndromedaScoreForMassAnalyzer[massAnalyzer] = cachedAndromedaScore;
                    }
                    int bestInd = GetBestPositionScore(charges, masses, massLists, peakAnnotations, sequences, ref labelInd, mass, charge, specMasses, specIntensities,
                        out double bestScore, out double[] bestProfile, out int bestPosition, out double bestDeltaMass,
                        fts, cachedAndromedaScore);
                    if (bestInd < 0)
                    {
                        continue;
                    }
                    // References are stored as forward/reversed pairs, so odd indices are reversed
                    // entries; bestInd 7 is the reversed partner of entry 6.
                    bool decoy = (bestInd % 2) == 1;

                    // The reference peptide is looked up again in its source file by its base scan
                    // number, first among multiplet identifications and then among isotope
                    // identifications. That file's layer is opened per accepted scan and disposed
                    // afterwards.
                    RunLayer run1 = new Run(mqpar.FilePaths[baseFileIndices[bestInd]]).GetPosLayer();
                    int baseScanNumber = baseScanNumbers[bestInd];
                    var basePeptide = run1.MultiIdentifications;
                    int basePepInd = basePeptide.GetIndexByScanNumber(baseScanNumber);
                    AndromedaPeptide bestPeptide = null;
                    object fixedModsArray = null;
                    if (basePepInd >= 0)
                    {
                        bestPeptide = basePeptide.GetPeptidesAt(basePepInd)[0];
                        fixedModsArray = basePeptide.FixedModifications[basePepInd];
                    } else
                    {
                        basePeptide = run1.IsotopeIdentifications;
                        basePepInd = basePeptide.GetIndexByScanNumber(baseScanNumber);
                        if (basePepInd >= 0)
                        {
                            bestPeptide = basePeptide.GetPeptidesAt(basePepInd)[0];
                            fixedModsArray = basePeptide.FixedModifications[basePepInd];
                        }
                    }
                    if (bestPeptide != null)
                    {
                        decoys.Add(decoy);
                        scores.Add(bestScore);
                        profiles.Add(bestProfile);
                        bestPositions.Add(bestPosition);
                        massDifferences.Add(bestDeltaMass);
                        // Stores the retention-time difference between this multiplet and the
                        // reference spectrum.
                        massDifferencesCal.Add(multiplet.RetentionTime - times[bestInd]);
                        peptides.Add(bestPeptide);
                        scanNumbers1.Add(baseScanNumber);
                        fileIndices1.Add(baseFileIndices[bestInd]);
                        scanNumbers.Add(scanNumber);
                        multipletIndices.Add(i);
                        bestCharges.Add(labelInd);
                        fixedMods.Add(fixedModsArray);
                    }
                    run1.Dispose();
                }
            }

            // All thirteen lists grow together for each accepted scan, so index k of every array
            // describes the same result.
            var identifications1 = new DependentIdentifications(run.BasePath + MsLib.Util.Suffix.Dep(MsLib.Util.QueryType.Multiplet), decoys.ToArray(), scores.ToArray(), profiles.ToArray(),
                bestPositions.ToArray(), massDifferences.ToArray(), massDifferencesCal.ToArray(), peptides.ToArray(), fixedMods.ToArray(), scanNumbers1.ToArray(), fileIndices1.ToArray(), scanNumbers.ToArray(),
                multipletIndices.ToArray(), bestCharges.ToArray());
            return identifications1;
        }

        /// <summary>
        /// Same search as SearchMulti, applied to isotope clusters that belong to no multiplet,
        /// with the precursor mass taken from the cluster's own mass estimate. No label is known,
        /// so which starts at -1 and every label's reference mass list is scored. The winning label
        /// index is stored in bestCharges and the cluster index in multipletIndices.
        /// </summary>
        private static DependentIdentifications SearchIso(RunLayer run, BaseLibS.Ms.Data.Protein.ProteinSet proteinSet, DorleRaParams mqpar, IList<int> baseScanNumbers,
            IList<int> baseFileIndices, IList<int> charges, IList<double[]> masses, IList<double> times, IList<double[][]> massLists, IList<MsLib.Annot.PeakAnnotation[]> peakAnnotations,
            IList<string> sequences, IDictionary<string, ICachedAndromedaScore> cachedAndromedaScoreForMassAnalyzer)
        {
            var pl = run.PeakListLayer;
            pl.ReadCalibration();
            var msmsData = run.MsmsData;
            var identifications = run.IsotopeIdentifications;
            var decoys = new List<bool>();
            var scores = new List<double>();
            var profiles = new List<double[]>();
            var bestPositions = new List<int>();
            var massDifferences = new List<double>();
            var massDifferencesCal = new List<double>();
            var peptides = new List<AndromedaPeptide>();
            var fixedMods = new List<object>();
            var scanNumbers1 = new List<int>();
            var fileIndices1 = new List<int>();
            var scanNumbers = new List<int>();
            var multipletIndices = new List<int>();
            var bestCharges = new List<int>();
            for (int i = 0; i < pl.IsotopeClusterCount; i++)
            {
                var ic = pl.GetIsotopeCluster(i);
                // Clusters inside a multiplet are covered by SearchMulti.
                if (ic.MultipletIndex >= 0)
                {
                    continue;
                }
                var msmsIds = pl.GetMsmsIdsForIsotopeCluster(i);
                if (msmsIds == null || msmsIds.Count <= 0)
                {
                    continue;
                }

                int charge = ic.Charge;
                double mass = pl.GetIsotopeClusterMassEstimate(new[] { i }, new[] { ic.IsotopePatternStart }, new double[1]);
                foreach (var msmsId in msmsIds)
                {
                    var scanNumber = pl.Ms2ScanNumbers[msmsId];
                    var ind = identifications.GetIndexByScanNumber(scanNumber);
                    if (ind >= 0)
                    {
                        var peptide = identifications.GetPeptidesAt(ind)[0];
                        bool isDecoy = !peptide.IsForward(proteinSet);
                        if(!isDecoy)
                            continue;
                    }
                    MsLib.Search.MsmsSpectrum spectrum = msmsData.GetSpectrumFromScanNumber(scanNumber);
                    if (spectrum == null)
                    {
                        continue;
                    }
                    string massAnalyzer = spectrum.massAnalyzer;
                    double[] specMasses = spectrum.masses;
                    float[] specIntensities = spectrum.intensities;
                    if (specMasses == null)
                    {
                        continue;
                    }
                    int which = -1;
                    MsLib.Fragment.FragmentSpectrumSettings fts = mqpar.GetFragmentSpectrumSettings(massAnalyzer);
                    if (!cachedAndromedaScoreForMassAnalyzer.TryGetValue(massAnalyzer, out ICachedAndromedaScore cachedAndromedaScore))
                    {
                        cachedAndromedaScore = new CachedAndromedaScoreDynamic(fts.TopxInterval, 500);
                        cachedAndromedaScoreForMassAnalyzer[massAnalyzer] = cachedAndromedaScore;
                    }
                    int bestInd = GetBestPositionScore(charges, masses, massLists, peakAnnotations, sequences, ref which, mass, charge, specMasses, specIntensities,
                        out double bestScore, out double[] bestProfile, out int bestPosition, out double bestDeltaMass,
                        fts, cachedAndromedaScore);
                    if (bestInd < 0)
                    {
                        continue;
                    }
                    bool decoy = (bestInd % 2) == 1;

                    RunLayer run1 = new Run(mqpar.FilePaths[baseFileIndices[bestInd]]).GetPosLayer();
                    int baseScanNumber = baseScanNumbers[bestInd];
                    var basePeptide = run1.MultiIdentifications;
                    int basePepInd = basePeptide.GetIndexByScanNumber(baseScanNumber);
                    AndromedaPeptide bestPeptide = null;
                    object fixedModsArray = null;
                    if (basePepInd >= 0)
                    {
                        bestPeptide = basePeptide.GetPeptidesAt(basePepInd)[0];
                        fixedModsArray = basePeptide.FixedModifications[basePepInd];
                    }
                    else
                    {
                        basePeptide = run1.IsotopeIdentifications;
                        basePepInd = basePeptide.GetIndexByScanNumber(baseScanNumber);
                        if (basePepInd >= 0)
                        {
                            bestPeptide = basePeptide.GetPeptidesAt(basePepInd)[0];
                            fixedModsArray = basePeptide.FixedModifications[basePepInd];
                        }
                    }
                    if (bestPeptide != null)
                    {
                        decoys.Add(decoy);
                        scores.Add(bestScore);
                        profiles.Add(bestProfile);
                        bestPositions.Add(bestPosition);
                        massDifferences.Add(bestDeltaMass);
                        // Retention-time difference between this isotope cluster and the reference
                        // spectrum.
                        massDifferencesCal.Add(ic.RetentionTime - times[bestInd]);
                        peptides.Add(bestPeptide);
                        scanNumbers1.Add(baseScanNumbers[bestInd]);
                        fileIndices1.Add(baseFileIndices[bestInd]);
                        scanNumbers.Add(scanNumber);
                        multipletIndices.Add(i);
                        bestCharges.Add(which);
                        fixedMods.Add(fixedModsArray);
                    }
                    run1.Dispose();
                }
            }

            var identifications1 = new DependentIdentifications(run.BasePath + MsLib.Util.Suffix.Dep(MsLib.Util.QueryType.Isotope), decoys.ToArray(), scores.ToArray(), profiles.ToArray(),
                bestPositions.ToArray(), massDifferences.ToArray(), massDifferencesCal.ToArray(), peptides.ToArray(), fixedMods.ToArray(), scanNumbers1.ToArray(), fileIndices1.ToArray(), scanNumbers.ToArray(),
                multipletIndices.ToArray(), bestCharges.ToArray());
            return identifications1;
        }

        /// <summary>
        /// Scores the spectrum against every reference with the same charge and returns the index
        /// of the best one, or -1 when none scores above 0. A reference is skipped when the larger
        /// of the two mass ratios is 1.8 or more, or when the precursor lies 800 or more below the
        /// reference's first label mass. A precursor of 1500 against a reference of 1000 gives
        /// ratio 1.5 and passes; 1000 against 1900 gives 1.9 and fails. When which is at least 0
        /// only that label's mass list is scored; otherwise all labels are tried and which returns
        /// the winner.
        /// </summary>
        private static int GetBestPositionScore(IList<int> charges, IList<double[]> masses, IList<double[][]> massLists, IList<MsLib.Annot.PeakAnnotation[]> peakAnnotations,
            IList<string> sequences, ref int which, double mass, int charge, double[] specMasses, float[] specIntensities, out double bestScore, out double[] bestProfile,
            out int bestPosition, out double bestDeltaMass, MsLib.Fragment.FragmentSpectrumSettings ftd, ICachedAndromedaScore cachedAndromedaScore)
        {
            bestScore = 0;
            bestProfile = null;
            int bestInd = -1;
            bestPosition = -1;
            bestDeltaMass = double.NaN;
            int bestWhich = which;
            
            for (int i = 0; i < massLists.Count; i++)
            {
                if (charges[i] != charge)
                {
                    continue;
                }
                double locBestDeltaMass = double.NaN;
                double locBestScore = -1;
                double[] locBestProfile = null;
                int locBestPosition = -1;
                int locWhich = which;

                // The ratio filter uses label 0's mass even when another label's list is scored
                // below.
                double massRatio = Math.Max(mass/masses[i][0], masses[i][0]/mass);
                if (!(massRatio < 1.8))
                {
                    continue;
                }
                if (!(mass - masses[i][0] > -800))
                {
                    continue;
                }
                if (which >= 0)
                {
                    locBestDeltaMass = mass - masses[i][0];
                    locBestScore = CalcScore(massLists[i][which], peakAnnotations[i], specMasses, specIntensities, locBestDeltaMass,
                        sequences[i].Length, ftd.MatchTolerance, ftd.MatchToleranceInPpm, out locBestProfile, out locBestPosition, 
                        ftd.Topx, cachedAndromedaScore, mass, massRatio);
                } else
                {
                    for (int j = 0; j < massLists[i].Length; j++)
                    {
                        double deltaMass = mass - masses[i][j];
                        double massRatio1 = Math.Max(mass/masses[i][j], masses[i][j]/mass);
                        double score = CalcScore(massLists[i][j], peakAnnotations[i], specMasses, specIntensities, deltaMass,
                            sequences[i].Length, ftd.MatchTolerance, ftd.MatchToleranceInPpm, out var profile, out int position, 
                            ftd.Topx, cachedAndromedaScore, mass, massRatio1);
                        // Strict comparisons keep the first of equal scores, both across labels
                        // here and across references below.
                        if (score > locBestScore)
                        {
                            locBestScore = score;
                            locBestProfile = profile;
                            locBestPosition = position;
                            locBestDeltaMass = deltaMass;
                            locWhich = j;
                        }
                    }
                }
                if (locBestScore > bestScore)
                {
                    bestScore = locBestScore;
                    bestInd = i;
                    bestProfile = locBestProfile;
                    bestPosition = locBestPosition;
                    bestDeltaMass = locBestDeltaMass;
                    bestWhich = locWhich;
                }
            }
            // Only the winning profile is converted, into weights that sum to 1.
            if(bestProfile != null)
                bestProfile = TransformProfile(bestProfile);
            // When no reference wins, which keeps the value it came in with.
            which = bestWhich;
            return bestInd;
        }

        /// <summary>
        /// Converts each score s to 10^((s-100)/10) and divides by the sum, giving weights that sum
        /// to 1. Scores 100 and 110 give 1 and 10, hence 1/11 and 10/11. The 100 offset cancels in
        /// the division and only scales the intermediate values.
        /// </summary>
        private static double[] TransformProfile(IList<double> profile)
        {
            var result = new double[profile.Count];
            double sum = 0;
            for (int i = 0; i < profile.Count; i++)
            {
                result[i] = Math.Exp((profile[i]-100)*BaseLibS.Num.NumConstants.ln10/10);
                sum += result[i];
            }
            for (int i = 0; i < profile.Count; i++)
            {
                result[i] /= sum;
            }
            return result;
        }

        /// <summary>
        /// Returns the highest entry of the score profile, with its position through bestPos. If no
        /// entry is above 0, it returns 0 with bestPos -1; for profile [3, 8, 8] it returns 8 at
        /// position 1.
        /// </summary>
        private static double CalcScore(IList<double> massList, IList<MsLib.Annot.PeakAnnotation> annotations, double[] specMasses,
            float[] specIntensities, double deltaMass, int pepLen, double tolerance, bool inPpm, out double[] profile, out int bestPos, 
            int topx, ICachedAndromedaScore cachedAndromedaScore, double mass, double massRatio)
        {
            profile = CalcScoreProfile(massList, annotations, specMasses, specIntensities, deltaMass, 
                pepLen, tolerance, inPpm, topx, cachedAndromedaScore, mass, massRatio);
            bestPos = -1;
            double bestScore = 0;
            for (int i = 0; i < profile.Length; i++)
            {
                if (!(profile[i] > bestScore))
                {
                    continue;
                }
                bestScore = profile[i];
                bestPos = i;
            }
            return bestScore;
        }

        /// <summary>
        /// Builds one score per sequence position at which deltaMass is placed. Position 0 uses
        /// Shift0's copy, which carries the shift on all N-terminal fragments, and each later
        /// position moves the shift one step by Shift. Shift edits the copy in place, so positions
        /// must be scored in increasing order. The stored reference list is never changed, because
        /// Shift0 returned a new array.
        /// </summary>
        private static double[] CalcScoreProfile(IList<double> massList, IList<MsLib.Annot.PeakAnnotation> annotations, double[] specMasses,
            float[] specIntensities, double deltaMass, int pepLen, double tolerance, bool inPpm, int topx, ICachedAndromedaScore cachedAndromedaScore,
            double mass, double massRatio)
        {
            // Peak ranks depend only on the spectrum, so they are computed once for all positions.
            int[] specTopx = MsLib.Search.AndromedaScorePositioning.CalcSpecTopx(specMasses, specIntensities, cachedAndromedaScore.TopxWindow);
            double[] profile = new double[pepLen];
            double[] theseMasses = Shift0(massList, annotations, deltaMass);
            // No dependent array is passed, so every theoretical mass is tried and n equals the
            // mass list length.
            profile[0] = Score(theseMasses, null, specMasses, specIntensities, specTopx, tolerance, inPpm, topx, 
                mass, massRatio, cachedAndromedaScore);
            for (int i = 1; i < pepLen; i++)
            {
                Shift(theseMasses, annotations, i, pepLen, deltaMass);
                profile[i] = Score(theseMasses, null, specMasses, specIntensities, specTopx, tolerance, inPpm, topx, 
                    mass, massRatio, cachedAndromedaScore);
            }
            return profile;
        }

        /// <summary>
        /// Convenience overload without peak annotations; the matched-annotation output is
        /// discarded.
        /// </summary>
        private static double Score(double[] masses, short[] dependent, double[] specMasses, float[] specIntensities, int[] specTopx, 
            double tolerance, bool inPpm, int topx, double mass, double massRatio, ICachedAndromedaScore cachedAndromedaScore)
        {
            return Score(masses, null, dependent, specMasses, specIntensities, specTopx, tolerance, inPpm, out _, topx, 
                mass, massRatio, cachedAndromedaScore);
        }

        /// <summary>
        /// Counts matches of the theoretical masses against the spectrum. It passes the scaled
        /// count of tried masses, the per-rank match counts and the precursor mass to the cache's
        /// ScoreFunc. The tried count is multiplied by massRatio and truncated, so 40 tried masses
        /// with ratio 1.25 count as 50. When descriptions is not null, description returns the
        /// annotations of the matched masses.
        /// </summary>
        public static double Score(double[] masses, MsLib.Annot.PeakAnnotation[] descriptions, short[] dependent, double[] specMasses, float[] specIntensities, int[] specTopx,
            double tolerance, bool inPpm, out MsLib.Annot.PeakAnnotation[] description, int topx, double mass, double massRatio, ICachedAndromedaScore cachedAndromedaScore)
        {
            int[] matches = CountMatchesSafe(masses, descriptions, dependent, specMasses, specIntensities, specTopx, tolerance, inPpm,
                out description, out var intensities, out var massDiffs, out var matchedMasses, out int n, topx);
            return cachedAndromedaScore.ScoreFunc((int)(n * massRatio), matches, mass);
        }

        /// <summary>
        /// For each theoretical mass, finds the nearest spectrum peak and counts a match when it
        /// lies within tolerance, either absolute or in ppm of the theoretical mass. matches[o]
        /// counts matched masses whose peak rank from specTopx is at most o, so a match at rank 2
        /// with topx 5 increments matches[2] through matches[4]. n counts only the masses actually
        /// tried. A null or empty spectrum yields n 0 and an all-zero array of length topx.
        /// </summary>
        private static int[] CountMatchesSafe(double[] massesArray, MsLib.Annot.PeakAnnotation[] descriptionsArray, short[] dependentArray, double[] specMasses, 
            float[] specIntensities, int[] specTopx, double tolerance, bool isPpm, out MsLib.Annot.PeakAnnotation[] description, out double[] intensities, 
            out double[] massDiffs, out double[] matchedMasses, out int n, int topx)
        {
            if (specMasses == null)
            {
                n = 0;
                description = new MsLib.Annot.PeakAnnotation[0];
                intensities = new double[0];
                massDiffs = new double[0];
                matchedMasses = new double[0];
                return new int[topx];
            }
            int len = specMasses.Length;
            if (len == 0)
            {
                n = 0;
                description = new MsLib.Annot.PeakAnnotation[0];
                intensities = new double[0];
                massDiffs = new double[0];
                matchedMasses = new double[0];
                return new int[topx];
            }
            n = 0;
            List<MsLib.Annot.PeakAnnotation> hitDescriptions = null;
            List<double> hitIntensities = null;
            List<double> hitMassDiffs = null;
            List<double> hitMatchedMasses = null;
            if (descriptionsArray != null)
            {
                hitDescriptions = new List<MsLib.Annot.PeakAnnotation>();
                hitIntensities = new List<double>();
                hitMassDiffs = new List<double>();
                hitMatchedMasses = new List<double>();
            }
            int[] matches = new int[topx];
            var hitPeaks = new HashSet<int>();
            for (int i = 0; i < massesArray.Length; i++)
            {
                // A mass with a non-negative dependent entry is tried only after the mass it
                // points to has matched. hitPeaks holds indices of matched theoretical masses, so
                // the referenced mass has to come earlier in the array to be seen.
                bool check = dependentArray == null || dependentArray[i] < 0 || hitPeaks.Contains(dependentArray[i]);
                if (!check)
                {
                    continue;
                }
                double m = massesArray[i];
                n++;
                int j = MsLib.Search.AndromedaScore.ClosestIndexM(specMasses, len, m);
                if (j == -1)
                {
                    continue;
                }
                // In ppm mode, a theoretical mass of 1000 against a peak at 1000.005 gives 5 ppm.
                bool tolCheck = isPpm ? Math.Abs(m - specMasses[j])/m*1E6 <= tolerance : Math.Abs(m - specMasses[j]) <= tolerance;
                if (!tolCheck)
                {
                    continue;
                }
                hitPeaks.Add(i);
                for (int o = specTopx[j]; o < topx; o++)
                {
                    matches[o]++;
                }
                if (descriptionsArray == null)
                {
                    continue;
                }
                hitDescriptions.Add(descriptionsArray[i]);
                hitIntensities.Add(specIntensities[j]);
                hitMassDiffs.Add(m - specMasses[j]);
                hitMatchedMasses.Add(specMasses[j]);
            }
            
            hitPeaks.Clear();
            description = null;
            intensities = null;
            massDiffs = null;
            matchedMasses = null;
            if (descriptionsArray != null)
            {
                description = hitDescriptions.ToArray();
                intensities = hitIntensities.ToArray();
                massDiffs = hitMassDiffs.ToArray();
                matchedMasses = hitMatchedMasses.ToArray();
            }
            return matches;
        }

        /// <summary>
        /// Copies massList and adds deltaMass/charge to every N-terminal fragment, which places the
        /// shift at the first position. The shift is divided by the fragment charge, so a shift of
        /// 10 moves a doubly charged fragment by 5.
        /// </summary>
        private static double[] Shift0(IList<double> massList, IList<MsLib.Annot.PeakAnnotation> annotations, double deltaMass)
        {
            var result = new double[massList.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = massList[i];
                if (!annotations[i].IsNTerminal)
                {
                    continue;
                }
                int charge = annotations[i].Charge;
                result[i] += deltaMass/charge;
            }
            return result;
        }

        /// <summary>
        /// Moves the shift from position index-1 to position index: N-terminal fragments whose
        /// Index equals index lose it, and other fragments whose Index equals length - index gain
        /// it. After steps 1 to i, N-terminal fragments with Index up to i are unshifted and other
        /// fragments with Index of at least length - i are shifted. For length 5 and i = 2,
        /// N-terminal Index 1 and 2 are unshifted and the others with Index 3 or 4 are shifted.
        /// </summary>
        private static void Shift(IList<double> massList, IList<MsLib.Annot.PeakAnnotation> annotations, int index, int length, double deltaMass)
        {
            for (int i = 0; i < massList.Count; i++)
            {
                int num = annotations[i].Index;
                int charge = annotations[i].Charge;
                if (annotations[i].IsNTerminal)
                {
                    if (num == index)
                    {
                        massList[i] -= deltaMass/charge;
                    }
                    continue;
                }
                if (num == length - index)
                {
                    massList[i] += deltaMass/charge;
                }
            }
        }

        /// <summary>
        /// Gathers reference entries from one file, multiplets first and then isotope clusters
        /// outside any multiplet. For each, Process adds the best-identified scan, plus its
        /// reversed partner when decoy is set. Multiplets use the multiplet identifications and
        /// their own charge; lone isotope clusters use the isotope identifications.
        /// </summary>
        private static void GetIdentifiedPeptideSpectra(int fileIndex, DorleRaParams mqpar, BaseLibS.Ms.Data.Protein.ProteinSet proteinSet, bool decoy,
            IList<int> scanNumbers, IList<int> fileIndices, IList<int> charges, IList<double[]> parentMass, IList<double> time, IList<double[][]> massList,
            IList<MsLib.Annot.PeakAnnotation[]> peakAnnotation, IList<string> sequences, IDictionary<string, ICachedAndromedaScore> cachedAndromedaScoresForMassAnalyzer)
        {
            string rawFile = mqpar.FilePaths[fileIndex];
            GroupParams groupParams = mqpar.GetGroupParamsForFile(fileIndex);
            Run run = new Run(rawFile);
            RunLayer layer = run.GetPosLayer();
            var multipletLayer = layer.PeakListLayer;
            var msmsData = layer.MsmsData;

            for (int i = 0; i < multipletLayer.MultipletCount; i++)
            {
                int[] msmsIds = multipletLayer.GetMsmsIdsForMultiplet(i);
                if (msmsIds == null || msmsIds.Length == 0)
                {
                    continue;
                }
                int charge = multipletLayer.GetMultipletCharge(i);
                var multiplet = multipletLayer.GetMultiplet(i);
                Process(fileIndex, msmsIds, multipletLayer, msmsData, layer.MultiIdentifications, groupParams,
                    charge, multiplet.RetentionTime, scanNumbers, fileIndices, charges, parentMass, time, massList, peakAnnotation, sequences, decoy, proteinSet, 
                    mqpar, cachedAndromedaScoresForMassAnalyzer);
            }
            for (int i = 0; i < multipletLayer.IsotopeClusterCount; i++)
            {
                var ic = multipletLayer.GetIsotopeCluster(i);
                if (ic.MultipletIndex >= 0)
                {
                    continue;
                }
                var msmsIds = multipletLayer.GetMsmsIdsForIsotopeCluster(i);
                if (msmsIds == null || msmsIds.Count <= 0)
                {
                    continue;
                }
                int charge = ic.Charge;
                Process(fileIndex, msmsIds, multipletLayer, msmsData, layer.IsotopeIdentifications, groupParams,
                    charge, ic.RetentionTime, scanNumbers, fileIndices, charges, parentMass, time, massList, peakAnnotation, sequences, decoy, proteinSet, 
                    mqpar, cachedAndromedaScoresForMassAnalyzer);
            }

            layer.Dispose();
        }

        /// <summary>
        /// Returns the MS/MS id whose scan carries the highest-scoring identified peptide with a
        /// valid sequence, or -1. Unidentified scans and invalid sequences keep score 0, and a best
        /// score of 0 or below gives -1, so an id is returned only for a positive score.
        /// </summary>
        private static int GetBestMsmsId(IList<int> msmsIds, DorleRaLibS.Domains.Peptides.Data.PlistData.GenericPeakListLayerData pl, Identifications identifications)
        {
            if (msmsIds == null || msmsIds.Count == 0)
            {
                return -1;
            }
            double[] scores = new double[msmsIds.Count];
            string[] pepseqs = new string[msmsIds.Count];
            for (int i = 0; i < scores.Length; i++)
            {
                pepseqs[i] = "";
                int msmsInd = msmsIds[i];
                int scanNumber = pl.Ms2ScanNumbers[msmsInd];
                int pepInd = identifications.GetIndexByScanNumber(scanNumber);
                if (pepInd < 0)
                {
                    continue;
                }
                var pep = identifications.GetPeptidesAt(pepInd)[0];
                if (!BaseLibS.Mol.AminoAcids.ValidSequence(pep.Peptide1.Sequence))
                {
                    continue;
                }
                pepseqs[i] = pep.Peptide1.Sequence;
                scores[i] = pep.Score;
            }
            int maxInd = scores.MaxInd();
            if (maxInd < 0)
            {
                return -1;
            }
            if (scores[maxInd] <= 0)
            {
                return -1;
            }
            return msmsIds[maxInd];
        }

        /// <summary>
        /// Computes the theoretical fragments of the peptide with its fixed and variable
        /// modifications and returns the annotations of those that match a peak in this spectrum
        /// within tolerance. These matched annotations decide which fragment masses the reference
        /// later contributes.
        /// </summary>
        private static MsLib.Annot.PeakAnnotation[] GetPeakAnnotations(double[] specMasses, float[] specIntensities, string sequence, BaseLibS.Mol.PeptideModificationState varMods, double mass, 
            int charge, BaseLibS.Mol.Modification2[] fixedMods, double tolerance, bool inPpm, 
            MsLib.Fragment.FragmentSpectrumSettings ftd, MsLib.Fragment.FragmentationType fragType, bool higherCharges, Dictionary<ushort, BaseLibS.Mol.Modification2> specialMods, ICachedAndromedaScore cachedAndromedaScore)
        {
            // localMass only hands its modifications to the call below.
            double peptideMass = BaseLibS.Mol.Modification2.CalcMonoisotopicMass(sequence, fixedMods, false, false);
            MsLib.Data.ModPep.ModifiedPeptide localMass = new MsLib.Data.ModPep.ModifiedPeptide(peptideMass, 
                sequence.Length) { modifications = varMods, mass = mass };
            int[] specTopx = MsLib.Search.AndromedaScorePositioning.CalcSpecTopx(specMasses, specIntensities, cachedAndromedaScore.TopxWindow);
            var mi = new MsLib.Search.PeptideModificationInfo(fixedMods, sequence, false, false);
            var theseArgs = new MsLib.Search.ScoreArgs(tolerance, inPpm, higherCharges, ftd.IncludeWater, ftd.IncludeAmmonia, ftd.DependentLosses, 100000, ftd.Topx, false, 1f, 1f, 1f);
            return GetAnnotations(theseArgs, sequence, specMasses, specIntensities, specTopx, mi, tolerance, inPpm, charge, localMass.modifications, fragType, mass, specialMods, cachedAndromedaScore);
        }

        /// <summary>
        /// Gets theoretical masses, their annotations and their dependency links from the
        /// fragmentation type. It then scores them with the annotations passed, so the matched
        /// annotations come back; the score value itself is discarded.
        /// </summary>
        private static MsLib.Annot.PeakAnnotation[] GetAnnotations(MsLib.Search.ScoreArgs args, string sequence, double[] specMasses, float[] specIntensities, 
            int[] specTopx, MsLib.Search.PeptideModificationInfo fixedModifications, double tolerance, bool inPpm, int charge,
            BaseLibS.Mol.PeptideModificationState modifications, MsLib.Fragment.FragmentationType fragType, double mass, Dictionary<ushort, BaseLibS.Mol.Modification2> specialMods, ICachedAndromedaScore cachedAndromedaScore)
        {
            double[] descriptions = fragType.GetQueryMasses(args, new MsLib.Predict.Rank.EmptyRankPredictionModel(), sequence, null, null, null, null, fixedModifications, modifications, fragType, charge, false,
                true, true, new double[0], Array.Empty<char>(), null, null, specialMods, out var vals, out var dependent, out _, out _, out _, null);
            Score(descriptions, vals, dependent, specMasses, specIntensities, specTopx, tolerance, inPpm, out MsLib.Annot.PeakAnnotation[] peakAnnotations, args.topx,
                mass, 1, cachedAndromedaScore);
            return peakAnnotations;
        }

        /// <summary>
        /// Turns the best-identified scan of one multiplet or isotope cluster into reference
        /// entries. It does nothing when no scan has a positive-scoring valid identification or
        /// when that peptide is not forward. With decoy set, the reversed sequence and reversed
        /// variable modifications are annotated against the same spectrum and added right after the
        /// forward entry. Forward entries therefore sit at even indices and reversed ones at odd
        /// indices.
        /// </summary>
        private static void Process(int fileIndex, IList<int> msmsIds, DorleRaLibS.Domains.Peptides.Data.PlistData.GenericPeakListLayerData pl, MsLib.Search.MsmsData msmsData, DorleRaLibS.Domains.Peptides.Search.Identifications identifications,
            GroupParams param, int charge, double elutionTime, ICollection<int> scanNumbers, ICollection<int> fileIndices, 
            ICollection<int> charges, ICollection<double[]> parentMass, ICollection<double> times, ICollection<double[][]> massList,
            ICollection<MsLib.Annot.PeakAnnotation[]> peakAnnotation, ICollection<string> sequences, bool decoy, 
            BaseLibS.Ms.Data.Protein.ProteinSet proteinSet, DorleRaParams mqpar, IDictionary<string, ICachedAndromedaScore> cachedAndromedaScoresForMassAnalyzer)
        {
            var specialMods = new Dictionary<ushort, BaseLibS.Mol.Modification2>();
            int bestMsmsId = GetBestMsmsId(msmsIds, pl, identifications);
            if (bestMsmsId < 0)
            {
                return;
            }
            int scanNumber = pl.Ms2ScanNumbers[bestMsmsId];
            int ind = identifications.GetIndexByScanNumber(scanNumber);
            // GetBestMsmsId only returns an id whose scan has an identification, so ind is a valid
            // index here.
            var peptide = identifications.GetPeptidesAt(ind)[0];
            if (!peptide.IsForward(proteinSet))
            {
                return;
            }
            string sequence = peptide.Peptide1.Sequence;
            BaseLibS.Mol.PeptideModificationState varMods = peptide.Peptide1.Modifications;
            double mass = peptide.Mass;
            BaseLibS.Mol.Modification2[] fixedMods = identifications.GetFixedModifications(ind);
            MsLib.Search.MsmsSpectrum spectrum = msmsData.GetSpectrumFromScanNumber(scanNumber);
            string fragStr = spectrum.fragType;
            string massAnalyzer = spectrum.massAnalyzer;
            double[] specMasses = spectrum.masses;
            float[] specIntensities = spectrum.intensities;

            var fts = mqpar.GetFragmentSpectrumSettings(massAnalyzer);
            var fragType = MsLib.Fragment.FragmentationType.FromName(fragStr);
            if (!cachedAndromedaScoresForMassAnalyzer.TryGetValue(massAnalyzer, out ICachedAndromedaScore cachedAndromedaScore))
            {
                cachedAndromedaScore = new CachedAndromedaScoreDynamic(fts.TopxInterval, 500);
                cachedAndromedaScoresForMassAnalyzer[massAnalyzer] = cachedAndromedaScore;
            }
            var peakAnnotations = GetPeakAnnotations(specMasses, specIntensities, sequence, varMods, mass, charge, fixedMods,
                fts.MatchTolerance, fts.MatchToleranceInPpm, fts, fragType, !fts.Deisotope, specialMods, cachedAndromedaScore);
            // Only fixed modifications of a standard variable type are passed on. AddPeptide then
            // appends each label's own modifications to this list.
            var varModsReduced = new List<BaseLibS.Mol.Modification2>();
            foreach (var mod in fixedMods)
            {
                if (BaseLibS.Mol.Modification.IsStandardVarMod(mod.ModificationType))
                {
                    varModsReduced.Add(mod);
                }
            }
            var varModsArray = varModsReduced.ToArray();
            AddPeptide(fileIndex, peakAnnotations, sequence, varMods, varModsArray, 
                param, charge, elutionTime, scanNumber, fragType, scanNumbers, fileIndices, charges, parentMass, times, massList, 
                peakAnnotation, sequences, !fts.Deisotope, fts.IncludeWater, fts.IncludeAmmonia, fts.DependentLosses, specialMods);
            if (decoy)
            {
                string sequenceRev = Revert(sequence);
                var varModsRev = varMods.Revert();
                peakAnnotations = GetPeakAnnotations(specMasses, specIntensities, sequenceRev, varModsRev, mass, charge, fixedMods,
                    fts.MatchTolerance, fts.MatchToleranceInPpm, fts, fragType, !fts.Deisotope, specialMods, cachedAndromedaScore);
                AddPeptide(fileIndex, peakAnnotations, sequenceRev, varModsRev, varModsArray,
                    param, charge, elutionTime, scanNumber, fragType, scanNumbers, fileIndices, charges, parentMass, times, massList,
                    peakAnnotation, sequences, !fts.Deisotope, fts.IncludeWater, fts.IncludeAmmonia, fts.DependentLosses, specialMods);
            }
        }

        /// <summary>
        /// Reverses the inner residues while keeping the first and last in place, so "PEPTIDEK"
        /// becomes "PEDITPEK". Sequences shorter than 3 come back unchanged.
        /// </summary>
        private static string Revert(string sequence)
        {
            if (sequence.Length < 2)
            {
                return sequence;
            }
            var builder = new System.Text.StringBuilder();
            builder.Append(sequence[0]);
            for (int i = sequence.Length - 2; i >= 1; i--)
            {
                builder.Append(sequence[i]);
            }
            builder.Append(sequence[sequence.Length - 1]);
            return builder.ToString();
        }

        /// <summary>
        /// Appends one reference entry: one fragment mass list and one parent mass per label state,
        /// for up to three states (labels 0, 1 and 2, as the multiplicity allows). Each mass list
        /// is aligned with peakAnnotations, so index k in every label's list is the same fragment.
        /// The eight output collections are appended together and stay index-aligned with each
        /// other.
        /// </summary>
        private static void AddPeptide(int fileIndex, MsLib.Annot.PeakAnnotation[] peakAnnotations, string sequence, BaseLibS.Mol.PeptideModificationState varMods, IList<BaseLibS.Mol.Modification2> fixedMods, GroupParams param,
            int charge, double time, int scanNumber, MsLib.Fragment.FragmentationType fragType, ICollection<int> scanNumbers, ICollection<int> fileIndices,
            ICollection<int> charges, ICollection<double[]> parentMass, ICollection<double> times,
            ICollection<double[][]> massList, ICollection<MsLib.Annot.PeakAnnotation[]> peakAnnotation,
            ICollection<string> sequences, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses, 
            Dictionary<ushort, BaseLibS.Mol.Modification2> specialMods)
        {
            var theseMasses = new double[(int)param.Multiplicity][];
            var parentMasses = new double[(int)param.Multiplicity];
            // Label modifications are stripped from the variable ones, because each label state
            // adds its own through GetModificationsByLabels below.
            varMods = varMods.RemoveLabelModifications();
            theseMasses[0] = ConstructMsmsMasses(sequence, fixedMods.Concat(param.GetModificationsByLabels(0)).ToArray(),
                varMods, peakAnnotations, out parentMasses[0], fragType,
                charge, higherCharges, includeWater, includeAmmonia, dependentLosses, specialMods);
            if (theseMasses.Length > 1)
            {
                theseMasses[1] = ConstructMsmsMasses(sequence, fixedMods.Concat(param.GetModificationsByLabels(1)).ToArray(),
                    varMods, peakAnnotations, out parentMasses[1], fragType, charge,
                    higherCharges, includeWater, includeAmmonia, dependentLosses, specialMods);
            }
            if (theseMasses.Length > 2)
            {
                theseMasses[2] = ConstructMsmsMasses(sequence, fixedMods.Concat(param.GetModificationsByLabels(2)).ToArray(),
                    varMods, peakAnnotations, out parentMasses[2], fragType, charge,
                    higherCharges, includeWater, includeAmmonia, dependentLosses, specialMods);
            }
            scanNumbers.Add(scanNumber);
            fileIndices.Add(fileIndex);
            charges.Add(charge);
            parentMass.Add(parentMasses);
            massList.Add(theseMasses);
            peakAnnotation.Add(peakAnnotations);
            sequences.Add(sequence);
            times.Add(time);
        }

        /// <summary>
        /// Recomputes the theoretical fragments under the given modifications. For each reference
        /// annotation it takes the mass of the equal annotation in the new list, so result[k]
        /// belongs to annotations[k]. parentMass returns the monoisotopic mass with fixed
        /// modifications plus the variable modifications' delta mass.
        /// </summary>
        private static double[] ConstructMsmsMasses(string sequence, BaseLibS.Mol.Modification2[] fixedMods, BaseLibS.Mol.PeptideModificationState varMods, 
            IList<MsLib.Annot.PeakAnnotation> annotations, out double parentMass, MsLib.Fragment.FragmentationType fragType, int charge, bool higherCharges, bool includeWater, 
            bool includeAmmonia, bool dependentLosses, Dictionary<ushort, BaseLibS.Mol.Modification2> specialMods)
        {
            var locMass = BaseLibS.Mol.Modification2.CalcMonoisotopicMass(sequence, fixedMods, false, false);
            var mp = SetVariableModifications(varMods, locMass, sequence.Length);
            parentMass = mp.mass;
            var mi = new MsLib.Search.PeptideModificationInfo(fixedMods, sequence, false, false);
            var theseArgs = new MsLib.Search.ScoreArgs(2d, true, higherCharges, includeWater, includeAmmonia, dependentLosses, 100000, 10, false, 1f, 1f, 1f);
            double[] masses = fragType.GetQueryMasses(theseArgs, new MsLib.Predict.Rank.EmptyRankPredictionModel(), sequence, null, null, null, null, mi, varMods, fragType, charge,
                false, true, true, new double[0], Array.Empty<char>(), null, null, specialMods, out var anntts, out _, out _, out _, out _, null);
            var result = new double[annotations.Count];
            for (int i = 0; i < annotations.Count; i++)
            {
                result[i] = masses[BaseLibS.Num.ArrayUtils.IndexOf(anntts, annotations[i])];
            }
            return result;
        }

        /// <summary>
        /// Adds the variable modifications' delta mass to the monoisotopic mass; a null
        /// modification state leaves the mass unchanged.
        /// </summary>
        private static MsLib.Data.ModPep.ModifiedPeptide SetVariableModifications(BaseLibS.Mol.PeptideModificationState varMods, double monoisotopicMass, int length)
        {
            var p = new MsLib.Data.ModPep.ModifiedPeptide(monoisotopicMass, length) { modifications = varMods };
            if (varMods != null)
            {
                p.mass += varMods.GetDeltaMass();
            }
            return p;
        }

    }
}
