/*
 * Aligns retention times across a set of runs by merging the runs pairwise along a clustering
 * tree, then writes a corrected MS1 time scale into each run. Align reads the parameters and
 * RtAlignImpl drives the work. PrecalcData loads formula, charge, time and intensity-rank arrays
 * from each run's positive layer, CalcDistanceMatrix turns pairwise match counts into distances,
 * and hierarchical clustering fixes the merge order. At each merge GetFilteredMassMatches pairs
 * the features of the two sides and fits a time-dependent shift curve, which is applied to every
 * run under the left branch before both sides are pooled into one sorted feature set for later
 * merges. The per-run MS1 time arrays are the state carried across merges, and Align finally sorts
 * them and stores them in both polarity layers.
 */
namespace DorleRaLibS.Domains.Metabolites.Matching {
    using BaseLibS.Num;
    using BaseLibS.Num.Cluster;
    using BaseLibS.Num.Matrix;
    using BaseLibS.Util;
    using DorleRaLibS.Domains.Metabolites.Basic;
    using DorleRaLibS.Domains.Metabolites.Data;
    using DorleRaLibS.Domains.Metabolites.Features;
    using System;
    using System.Collections.Generic;

    public static class RetentionTimeAlignmentM {
        /// <summary>
        /// Upper bound on the number of isotope patterns handled at once: PrecalcData thins each
        /// run when the total over all runs exceeds it, and RtAlignImpl derives the per-merge size
        /// cap from it.
        /// </summary>
        public const long maxCount = 5242880;

        /// <summary>
        /// The same calibration, derived from the positive layer only, is written to both the
        /// positive and the negative layer of every run.
        /// </summary>
        public static void Align(string mqparFile, int nThreads) {
            DorleRaMParams parms = DorleRaMParams.Read(mqparFile);
            // The alignment window is the retention-time tolerance used both for counting matches
            // between runs and for pairing features at each merge.
            double longGradientDeltaRT = parms.alignmentTimeWindow;
            string[] rawFiles = parms.FilePaths;
            int count = rawFiles.Length;
            double[][] cals = RtAlignImpl(rawFiles, longGradientDeltaRT, nThreads);
            for (int i = 0; i < count; i++) {
                double[] cal = cals[i];
                // Shifts applied piecewise by Apply can reorder neighbouring times, so each
                // calibrated array is sorted before it is stored.
                Array.Sort(cal);
                RunM run = new RunM(rawFiles[i]);
                SetAlignment(run, cal, true);
                SetAlignment(run, cal, false);
            }
        }

        /// <summary>
        /// Stores the calibrated times for one polarity, persists them with WriteMzrtInfo, and
        /// disposes the layer afterwards.
        /// </summary>
        private static void SetAlignment(RunM runm, double[] cal, bool positiveMode) {
            RunLayerM layer = runm.GetLayer(positiveMode);
            PeakListLayerM peakListLayer = layer.PeakListLayer;
            peakListLayer.SetCalibratedRt(cal);
            peakListLayer.WriteMzrtInfo();
            layer.Dispose();
        }

        /// <summary>
        /// Runs the per-file PrecalcData for all files on nthreads workers, and each worker writes
        /// only its own slot i of the result arrays.
        /// </summary>
        private static void PrecalcData(IList<string> rawFiles, out double[][] ms1Rts, out string[][] formulas, out int[][] charges, out double[][] times, out bool[][] topQuantile, int nthreads) {
            int count = rawFiles.Count;
            long totalCount = GetTotalCount(rawFiles);
            int nreduce = 1;
            // Example: 12,000,000 patterns in total give nreduce = ceil(12000000 / 5242880) = 3,
            // so each run keeps every third pattern after sorting.
            if (totalCount > maxCount) {
                nreduce = (int)Math.Ceiling((double)totalCount / maxCount);
            }
            double[][] ms1Rts1 = new double[count][];
            string[][] formulas1 = new string[count][];
            int[][] charges1 = new int[count][];
            double[][] times1 = new double[count][];
            bool[][] topQuantile1 = new bool[count][];
            ThreadDistributor distr = new ThreadDistributor(nthreads, count, (i) => {
                PrecalcData(i, rawFiles, nreduce, out ms1Rts1[i], out formulas1[i], out charges1[i], out times1[i], out topQuantile1[i]);
            });
            distr.Start();
            // Out parameters cannot be captured by the lambda, so the workers fill local arrays
            // that are copied out here.
            ms1Rts = ms1Rts1;
            formulas = formulas1;
            charges = charges1;
            times = times1;
            topQuantile = topQuantile1;
        }

        /// <summary>
        /// Builds the feature arrays for one run: each isotope pattern's base formula, charge and
        /// retention time, and whether its intensity is above the run's median.
        /// </summary>
        private static void PrecalcData(int i, IList<string> rawFiles, int nreduce, out double[] ms1Rt, out string[] formulas, out int[] charges, out double[] times, out bool[] topQuantile) {
            RunLayerM layer = new RunM(rawFiles[i]).GetPosLayer();
            PeakListLayerM peakList = layer.PeakListLayer;
            ms1Rt = layer.Ms1Rt;
            int nip = peakList.IsotopePatternCount;
            formulas = new string[nip];
            charges = new int[nip];
            times = new double[nip];
            double[] intensities = new double[nip];
            for (int j = 0; j < nip; j++) {
                IsotopePatternM ip = peakList.GetIsotopePattern(j);
                formulas[j] = ip.BaseFormula;
                charges[j] = ip.Charge;
                times[j] = ip.RetentionTime;
                intensities[j] = ip.Intensity;
            }
            // The median is taken over all patterns before the per-formula filtering below, so
            // topQuantile marks the more intense half of the whole run; an intensity exactly equal
            // to the median counts as not in the top.
            double quantile = ArrayUtils.Quantile(intensities, 0.5);
            topQuantile = new bool[nip];
            for (int j = 0; j < nip; j++) {
                topQuantile[j] = intensities[j] > quantile;
            }
            // All four arrays are subset by the same indices, so position j keeps describing one
            // pattern.
            int[] indices = FilterIntensity(formulas, intensities);
            formulas = ArrayUtils.SubArray(formulas, indices);
            charges = ArrayUtils.SubArray(charges, indices);
            times = ArrayUtils.SubArray(times, indices);
            topQuantile = ArrayUtils.SubArray(topQuantile, indices);
            // Sorting by formula is required because CountMassMatches and GetMassMatches find a
            // formula's entries by binary search over these arrays. FilterIntensity returns
            // indices grouped per formula in dictionary enumeration order, not sorted, so this
            // sort must come after it.
            indices = ArrayUtils.Order(formulas);
            formulas = ArrayUtils.SubArray(formulas, indices);
            charges = ArrayUtils.SubArray(charges, indices);
            times = ArrayUtils.SubArray(times, indices);
            topQuantile = ArrayUtils.SubArray(topQuantile, indices);
            // Decimating the formula-sorted arrays takes every nreduce-th pattern across all
            // formulas, so the thinning is spread over the whole sorted range.
            if (nreduce > 1) {
                formulas = ArrayUtils.EveryNth(formulas, nreduce);
                charges = ArrayUtils.EveryNth(charges, nreduce);
                times = ArrayUtils.EveryNth(times, nreduce);
                topQuantile = ArrayUtils.EveryNth(topQuantile, nreduce);
            }
            layer.Dispose();
        }

        /// <summary>
        /// Caps each formula at 100 patterns: indices are grouped by formula, and any group larger
        /// than 100 is cut to its 100 most intense members through GetBest. For example, a formula
        /// with 250 patterns keeps 100, and one with 3 patterns keeps all 3.
        /// </summary>
        private static int[] FilterIntensity(IList<string> formulas, double[] intensities) {
            Dictionary<string, List<int>> dict = new Dictionary<string, List<int>>();
            for (int i = 0; i < formulas.Count; i++) {
                string formula = formulas[i];
                if (!dict.ContainsKey(formula)) {
                    dict.Add(formula, new List<int>());
                }
                dict[formula].Add(i);
            }
            List<int> res = new List<int>();
            foreach (List<int> group in dict.Values) {
                res.AddRange(group.Count > 100 ? GetBest(group, intensities, 100) : group);
            }
            return res.ToArray();
        }

        /// <summary>
        /// Maps the top-N positions within the group's own intensity array back to the original
        /// pattern indices.
        /// </summary>
        private static IEnumerable<int> GetBest(IList<int> indices, IList<double> intensities, int topN) {
            double[] ints1 = ArrayUtils.SubArray(intensities, indices);
            return ArrayUtils.SubArray(indices, ArrayUtils.GetTopN(ints1, topN));
        }

        /// <summary>
        /// Returns, for each run, its MS1 retention times after all shifts along the clustering
        /// tree have been applied. Node i of the tree is merged in iteration i. A child index of 0
        /// or more is a run, and a negative index -k-1 is the merged result of node k, which must
        /// already be stored in the cluster arrays.
        /// </summary>
        private static double[][] RtAlignImpl(IList<string> rawFiles, double deltaRt, int nThreads) {
            double[][] ms1Rts;
            string[][] formulas;
            int[][] charges;
            double[][] times;
            bool[][] topQuantile;
            PrecalcData(rawFiles, out ms1Rts, out formulas, out charges, out times, out topQuantile, nThreads);
            // Distances are smaller for run pairs that share more formula and charge matches
            // within deltaRt, so similar runs sit close together for the clustering.
            double[,] dist = CalcDistanceMatrix(formulas, charges, times, deltaRt, nThreads);
            // Uses maximum (complete) linkage, and the empty callback ignores progress reports.
            HierarchicalClusterNode[] nodes = HierarchicalClustering.TreeCluster(new DoubleMatrixIndexer(dist), HierarchicalClusterLinkage.Maximum, false, false, Math.Min(nThreads, 2), (i) => {});
            int count = rawFiles.Count;
            // A tree over n runs has n - 1 internal nodes, and each node gets one merged feature
            // set.
            string[][] clusterFormulas = new string[count - 1][];
            int[][] clusterCharges = new int[count - 1][];
            double[][] clusterTimes = new double[count - 1][];
            bool[][] clusterTopQuantile = new bool[count - 1][];
            // Size cap for each merged set. For example, 4 runs give round(5242880 * 4 / 4) =
            // 5242880 entries, and 10 runs give 2097152.
            int maxSize = (int)Math.Round(maxCount * 4.0 / count);
            for (int i = 0; i < count - 1; i++) {
                HierarchicalClusterNode node = nodes[i];
                string[] formulas1 = GetCorrect(formulas, clusterFormulas, node.left);
                int[] charges1 = GetCorrect(charges, clusterCharges, node.left);
                double[] times1 = GetCorrect(times, clusterTimes, node.left);
                bool[] topquantile1 = GetCorrect(topQuantile, clusterTopQuantile, node.left);
                string[] formulas2 = GetCorrect(formulas, clusterFormulas, node.right);
                int[] charges2 = GetCorrect(charges, clusterCharges, node.right);
                double[] times2 = GetCorrect(times, clusterTimes, node.right);
                bool[] topquantile2 = GetCorrect(topQuantile, clusterTopQuantile, node.right);
                // The right side acts as the reference: tlCurve is a grid of left-side times, and
                // deltaCurve holds the shift that moves left-side times onto the right side's
                // scale.
                int[][] matches = GetFilteredMassMatches(formulas1, charges1, times1, topquantile1, formulas2, charges2, times2, topquantile2, deltaRt, out double[] tlCurve, out double[] deltaCurve);
                int[] bestidx1 = matches[0];
                int[] bestidx2 = matches[1];
                // Complement gives the positions in the left set that have no partner; rightidx
                // does the same for the right set.
                int[] leftidx = ArrayUtils.Complement(bestidx1, formulas1.Length); // indices only on level 1
                int[] rightidx = ArrayUtils.Complement(bestidx2, formulas2.Length); // indices only on level 2
                // align previous scans
                int[] children = GetChildren(nodes, node.left);
                // Every run under the left branch gets the same shift, so runs merged earlier stay
                // aligned with each other while the whole group moves onto the right side's scale.
                // Runs under the right branch are unchanged at this step.
                foreach (int child in children) {
                    ms1Rts[child] = Apply(tlCurve, deltaCurve, ms1Rts[child]);
                }
                // mass correction
                int n1 = bestidx1.Length;
                // For matched pairs the merged entry keeps the left formula and charge. Its time
                // is the mean of the shifted left time and the right time, and it is top-quantile
                // if either partner was. For example, a left time of 10.0 shifted by +0.4 and a
                // right time of 10.6 give 10.5.
                string[] beformulas1 = new string[n1];
                double[] betimes1 = new double[n1];
                bool[] betopQuantile = new bool[n1];
                for (int j = 0; j < n1; j++) {
                    int i1 = bestidx1[j];
                    int i2 = bestidx2[j];
                    beformulas1[j] = formulas1[i1]; // keep formula!
                    betimes1[j] = (Apply(tlCurve, deltaCurve, times1[i1]) + times2[i2]) * 0.5; // correct RT and merge
                    betopQuantile[j] = topquantile1[i1] || topquantile2[i2];
                }
                // merge data
                int[] mecharges = ArrayUtils.Concat(new[] { ArrayUtils.SubArray(charges1, bestidx1), ArrayUtils.SubArray(charges1, leftidx), ArrayUtils.SubArray(charges2, rightidx) });
                // The merged arrays are laid out as matched pairs, then unmatched left entries,
                // then unmatched right entries, and all four arrays must follow this same order.
                string[] meformulas = ArrayUtils.Concat(new[] { beformulas1, ArrayUtils.SubArray(formulas1, leftidx), ArrayUtils.SubArray(formulas2, rightidx) });
                bool[] metopQuantile = ArrayUtils.Concat(new[] { betopQuantile, ArrayUtils.SubArray(topquantile1, leftidx), ArrayUtils.SubArray(topquantile2, rightidx) });
                // Unmatched left entries still need the shift so that the merged set lies entirely
                // on the right side's time scale.
                double[] metimes1 = ArrayUtils.SubArray(times1, leftidx);
                for (int j = 0; j < metimes1.Length; j++) {
                    metimes1[j] = Apply(tlCurve, deltaCurve, metimes1[j]); // correct RT
                }
                double[] metimes = ArrayUtils.Concat(new[] { betimes1, metimes1, ArrayUtils.SubArray(times2, rightidx) });
                // sort this
                int[] indices = ArrayUtils.Order(meformulas);
                meformulas = ArrayUtils.SubArray(meformulas, indices);
                metopQuantile = ArrayUtils.SubArray(metopQuantile, indices);
                metimes = ArrayUtils.SubArray(metimes, indices);
                mecharges = ArrayUtils.SubArray(mecharges, indices);
                // reduce number of datapoints
                int reduce = (int)Math.Ceiling(meformulas.Length / (1.0 * maxSize));
                if (reduce > 1) {
                    meformulas = ArrayUtils.EveryNth(meformulas, reduce);
                    mecharges = ArrayUtils.EveryNth(mecharges, reduce);
                    metimes = ArrayUtils.EveryNth(metimes, reduce);
                    metopQuantile = ArrayUtils.EveryNth(metopQuantile, reduce);
                }
                // set in array
                clusterFormulas[i] = meformulas;
                clusterTimes[i] = metimes;
                clusterCharges[i] = mecharges;
                clusterTopQuantile[i] = metopQuantile;
            }
            return ms1Rts;
        }

        /// <summary>
        /// Opens every run's positive layer once, one after another, only to sum the isotope
        /// pattern counts used for the thinning factor.
        /// </summary>
        private static long GetTotalCount(IList<string> rawFiles) {
            int count = rawFiles.Count;
            long totalCount = 0;
            for (int i = 0; i < count; i++) {
                RunLayerM layer = new RunM(rawFiles[i]).GetPosLayer();
                PeakListLayerM peakList = layer.PeakListLayer;
                int nip = peakList.IsotopePatternCount;
                totalCount += nip;
                layer.Dispose();
            }
            return totalCount;
        }

        /// <summary>
        /// Fills pairwise counts from CountMassMatches in parallel, then, for entries with j &lt;
        /// i, replaces each count c with max + 1 - c, where max is the largest count. For example,
        /// counts of 80, 50 and 0 with a max of 80 become distances of 1, 31 and 81, so every
        /// distance is at least 1 and more matches mean a smaller distance.
        /// </summary>
        private static double[,] CalcDistanceMatrix(IList<string[]> formulas, IList<int[]> charges, IList<double[]> times, double deltaRt, int nThreads) {
            int n = formulas.Count;
            double[,] dist = new double[n, n];
            ThreadDistributorTriangularMatrix distr = new ThreadDistributorTriangularMatrix(nThreads, n, (i, j) => {
                dist[i, j] = CountMassMatches(formulas[i], charges[i], times[i], formulas[j], charges[j], times[j], deltaRt);
            });
            distr.Start();
            double max = 0;
            for (int i = 0; i < n; i++) {
                for (int j = 0; j < i; j++) {
                    if (dist[i, j] > max) {
                        max = dist[i, j];
                    }
                }
            }
            for (int i = 0; i < n; i++) {
                for (int j = 0; j < i; j++) {
                    dist[i, j] = max + 1 - dist[i, j];
                }
            }
            return dist;
        }

        /// <summary>
        /// Shifts each time in a list by the curve value at its nearest grid point and returns the
        /// results in a new array.
        /// </summary>
        private static double[] Apply(double[] t, IList<double> deltat, IList<double> oldTimes) {
            return ArrayUtils.FillArray((i) => Apply(t, deltat, oldTimes[i]), oldTimes.Count);
        }

        /// <summary>
        /// Finds the grid point nearest to oldTime and adds that point's shift. When ClosestIndex
        /// returns -1, the time is returned unchanged.
        /// </summary>
        private static double Apply(double[] t, IList<double> deltat, double oldTime) {
            int idx = t.ClosestIndex(oldTime);
            return idx != -1 ? oldTime + deltat[idx] : oldTime;
        }

        /// <summary>
        /// Collects the run indices under a tree entry. A non-negative index is itself a run, and a
        /// negative index -k-1 expands recursively into node k's left and right branches.
        /// </summary>
        private static int[] GetChildren(IList<HierarchicalClusterNode> nodes, int top) {
            if (top >= 0) {
                return new int[] { top };
            } else {
                int index = -top - 1;
                HierarchicalClusterNode node = nodes[index];
                return ArrayUtils.Concat(GetChildren(nodes, node.left), GetChildren(nodes, node.right));
            }
        }

        /// <summary>
        /// Resolves a tree index to data: a non-negative index picks a run's array, and a negative
        /// index -k-1 picks the merged array of node k. The four overloads differ only in element
        /// type.
        /// </summary>
        private static bool[] GetCorrect(IList<bool[]> x, IList<bool[]> clusterX, int index) {
            return index >= 0 ? x[index] : clusterX[-index - 1];
        }
        private static double[] GetCorrect(IList<double[]> x, IList<double[]> clusterX, int index) {
            return index >= 0 ? x[index] : clusterX[-index - 1];
        }

        private static int[] GetCorrect(IList<int[]> x, IList<int[]> clusterX, int index) {
            return index >= 0 ? x[index] : clusterX[-index - 1];
        }

        private static string[] GetCorrect(IList<string[]> x, IList<string[]> clusterX, int index) {
            return index >= 0 ? x[index] : clusterX[-index - 1];
        }

        /// <summary>
        /// Counts the entries of the second set that have at least one partner in the first set
        /// with the same formula, the same charge and a time difference of at most timeTol. Each
        /// second-set entry counts at most once, but first-set entries may be reused. So in general
        /// the count changes when the arguments are swapped: one first-set entry near two
        /// second-set entries counts 2, and 1 the other way round. formulas1 must be sorted for
        /// BinarySearchWithTies.
        /// </summary>
        private static int CountMassMatches(string[] formulas1, IList<int> charges1, IList<double> times1, IList<string> formulas2, IList<int> charges2, IList<double> times2, double timeTol) {
            int matches = 0;
            for (int i = 0; i < formulas2.Count; i++) {
                string formula = formulas2[i];
                double time = times2[i];
                int charge = charges2[i];
                // first and last bound the run of equal formulas, and a negative first is treated
                // as the formula being absent.
                formulas1.BinarySearchWithTies(formula, out int first, out int last);
                if (first < 0) {
                    continue;
                }
                for (int j = first; j <= last; j++) {
                    if (charges1[j] != charge) {
                        continue;
                    }
                    double ms1Rt1 = times1[j];
                    if (Math.Abs(time - ms1Rt1) <= timeTol) {
                        matches++;
                        break;
                    }
                }
            }
            return matches;
        }

        /// <summary>
        /// Builds a one-to-one pairing between the two sets in two passes and returns parallel
        /// arrays of first-set and second-set positions.
        /// </summary>
        private static int[][] GetMassMatches(string[] formulas1, IList<int> charges1, IList<double> times1, bool[] topQuantile1, IList<string> formulas2, IList<int> charges2, IList<double> times2, bool[] topQuantile2, double timeTol) {
            List<int> idx1 = new List<int>();
            List<int> idx2 = new List<int>();
            HashSet<int> used1 = new HashSet<int>();
            HashSet<int> used2 = new HashSet<int>();
            // First pass: only pairs where both entries are in the top half by intensity. Each
            // second-set entry takes the first-set entry with equal formula and charge and the
            // smallest time difference within timeTol. If that closest entry is already taken, the
            // second-set entry is not matched here and waits for the second pass.
            for (int i = 0; i < formulas2.Count; i++) {
                if (!topQuantile2[i]) {
                    continue;
                }
                string formula = formulas2[i];
                int charge = charges2[i];
                double time = times2[i];
                formulas1.BinarySearchWithTies(formula, out int first, out int last);
                if (first < 0) {
                    continue;
                }
                double bestDiffRt = double.MaxValue;
                int bestIndex = -1;
                for (int j = first; j <= last; j++) {
                    if (!topQuantile1[j]) {
                        continue;
                    }
                    int charge1 = charges1[j];
                    if (charge != charge1) {
                        continue;
                    }
                    double ms1Rt1 = times1[j];
                    double diffRt = Math.Abs(time - ms1Rt1);
                    if (diffRt <= timeTol) {
                        if (diffRt < bestDiffRt) {
                            bestDiffRt = diffRt;
                            bestIndex = j;
                        }
                    }
                }
                if (bestIndex == -1) {
                    continue;
                }
                // Keeps the pairing one-to-one, so the earlier claim on a first-set entry wins.
                if (used1.Contains(bestIndex)) {
                    continue;
                }
                idx1.Add(bestIndex);
                idx2.Add(i);
                used1.Add(bestIndex);
                used2.Add(i);
            }
            // hopefully most are filled in now
            // search for previously missing ones
            for (int i = 0; i < formulas2.Count; i++) {
                if (used2.Contains(i)) { // was found before
                    continue;
                }
                string formula = formulas2[i];
                int charge = charges2[i];
                double time = times2[i];
                formulas1.BinarySearchWithTies(formula, out int first, out int last);
                if (first < 0) {
                    continue;
                }
                double bestDiffRt = double.MaxValue;
                int bestIndex = -1;
                for (int j = first; j <= last; j++) {
                    if (used1.Contains(j)) {
                        continue;
                    }
                    if (!topQuantile1[j] && !topQuantile2[i]) {
                        continue;
                    }
                    int charge1 = charges1[j];
                    if (charge != charge1) {
                        continue;
                    }
                    double ms1Rt1 = times1[j];
                    double diffRt = Math.Abs(time - ms1Rt1);
                    if (diffRt <= timeTol) {
                        if (diffRt < bestDiffRt) {
                            bestDiffRt = diffRt;
                            bestIndex = j;
                        }
                    }
                }
                if (bestIndex == -1) {
                    continue;
                }
                idx1.Add(bestIndex);
                idx2.Add(i);
                used1.Add(bestIndex);
                used2.Add(i);
            }
            return new int[][] { idx1.ToArray(), idx2.ToArray() };
        }

        /// <summary>
        /// Pairs the two sets with GetMassMatches and fits a smooth shift curve from left times to
        /// right times. At each of 100 evenly spaced left times, the chosen shift is the one among
        /// 1000 candidates between the smallest and largest observed shift where a Gaussian kernel
        /// sum over the matches is largest. The kernel widths are 4 in time and 0.4 in shift, and
        /// WindowMedian then smooths the curve. The returned pairs are all matches, ordered by left
        /// retention time.
        /// </summary>
        private static int[][] GetFilteredMassMatches(
            string[] formulas1, IList<int> charges1, IList<double> times1, bool[] topQuantile1,
            IList<string> formulas2, IList<int> charges2, IList<double> times2, bool[] topQuantile2,
            double timeTol,
            out double[] tlCurve, out double[] deltaCurve) {
            int[][] idx = GetMassMatches(formulas1, charges1, times1, topQuantile1, formulas2, charges2, times2, topQuantile2, timeTol); // primitive step
            int[] bestidx1 = idx[0];
            int[] bestidx2 = idx[1];
            double[] ms1Rt1 = times1.SubArray(bestidx1); // x
            int[] order = ms1Rt1.Order();
            ms1Rt1 = ms1Rt1.SubArray(order);
            bestidx1 = bestidx1.SubArray(order);
            bestidx2 = bestidx2.SubArray(order);
            double[] ms1Rt2 = times2.SubArray(bestidx2);
            // A positive diff means the right side elutes later, so adding the shift moves a left
            // time onto the right side's scale.
            double[] diff = new double[ms1Rt1.Length]; // y
            for (int i = 0; i < ms1Rt1.Length; i++) {
                diff[i] = ms1Rt2[i] - ms1Rt1[i];
            }
            // Example grid: left times from 0 to 99 give grid points 0, 1, ..., 99, and shifts
            // from -1 to 1 give candidate steps of 2/999.
            ArrayUtils.MinMax(diff, out double dmin, out double dmax);
            ArrayUtils.MinMax(ms1Rt1, out double xmin, out double xmax);
            int nx = 100;
            int ny = 1000;
            tlCurve = new double[nx];
            deltaCurve = new double[nx];
            double sigmax = 4;
            double sigmay = 0.4;
            for (int i = 0; i < nx; i++) {
                // grid
                double xc = xmin + (xmax - xmin) / (nx - 1.0) * i;
                // Grid values are stored at float precision, like the deltaCurve values below.
                tlCurve[i] = (float)xc;
                double max = double.MinValue;
                int iymax = -1;
                for (int j = 0; j < ny; j++) {
                    double yc = dmin + (dmax - dmin) / (ny - 1.0) * j;
                    double sum = 0;
                    for (int k = 0; k < diff.Length; k++) {
                        double xd = (xc - ms1Rt1[k]) * (xc - ms1Rt1[k]) / sigmax / sigmax;
                        // A squared standardized distance above 25 lies beyond 5 standard
                        // deviations, that is, more than 20 time units in x or more than 2 in
                        // shift, and such terms are skipped as negligible.
                        if (xd > 25) { //optimization for speed
                            continue;
                        }
                        double yd = (yc - diff[k]) * (yc - diff[k]) / sigmay / sigmay;
                        if (yd > 25) { //optimization for speed
                            continue;
                        }
                        sum += Math.Exp(-0.5 * (xd + yd));
                    }
                    // max starts at double.MinValue and only a strictly larger sum replaces it, so
                    // the earliest candidate wins ties. When no match lies within reach of a grid
                    // column, every sum is zero and the shift becomes dmin.
                    if (sum > max) {
                        max = sum;
                        iymax = j;
                    }
                }
                deltaCurve[i] = (float)(dmin + (dmax - dmin) / (ny - 1.0) * iymax);
            }
            deltaCurve = WindowMedian(deltaCurve);
            List<int> finalIndices = new List<int>();
            for (int i = 0; i < diff.Length; i++) {
                finalIndices.Add(i);
            }
            int[] finalIndices1 = finalIndices.ToArray();
            return new int[][] { bestidx1.SubArray(finalIndices1), bestidx2.SubArray(finalIndices1) };
        }

        /// <summary>
        /// Smooths the curve with a three-point running median. Each end takes the mean of its own
        /// value and its single neighbour, and arrays shorter than 2 are returned as they are. For
        /// example, the sequence 1, 5, 2 gives 2 in the middle, which removes a single outlying
        /// grid shift.
        /// </summary>
        private static double[] WindowMedian(double[] curve) {
            int n = curve.Length;
            if (n < 2) {
                return curve;
            }
            double[] res = new double[n];
            res[0] = 0.5 * (curve[0] + curve[1]);
            res[n - 1] = 0.5 * (curve[n - 2] + curve[n - 1]);
            for (int i = 1; i < n - 1; i++) {
                double m = curve[i - 1];
                double c = curve[i];
                double p = curve[i + 1];
                // The six branches cover every ordering of m, c and p, ties included, and each one
                // picks the middle value.
                if (m <= c && c <= p) {
                    res[i] = c;
                } else if (m <= p && p <= c) {
                    res[i] = p;
                } else if (c <= p && p <= m) {
                    res[i] = p;
                } else if (c <= m && m <= p) {
                    res[i] = m;
                } else if (p <= m && m <= c) {
                    res[i] = m;
                } else if (p <= c && c <= m) {
                    res[i] = c;
                }
            }
            return res;
        }
    }
}
