/*
 * Aligns a coordinate called target across many runs of mass-sorted features by merging the runs
 * two at a time, in the order of a hierarchical clustering. First, each pair of runs is scored by
 * how many features agree in charge, mass, target and aux. These counts are turned into distances
 * for maximum-linkage clustering. At each merge, the code matches features between the two sides,
 * fits a curve of target shift against target, and applies that shift to the elementA values of
 * every run under the left side. It then pools both sides into one mass-sorted set, which later
 * merges reach through negative node indices. Subclasses choose what fills elementA, target and
 * aux.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Num;
using BaseLibS.Num.Cluster;
using BaseLibS.Num.Vector;
using BaseLibS.Util;
using System.Linq;
using BaseLibS.Num.Matrix;
using DorleRaLibS.Domains.Peptides.Data.PlistData;

namespace DorleRaLibS.Domains.Peptides.Matching {
    public abstract class Aligner {
        private const long maxCount = 5242880;
        /// <summary>
        /// Mass errors are multiplied by this factor before the normalised squared mass distance is
        /// tested against 1. Two masses therefore match when they differ by no more than the
        /// combined three-sigma error. With both errors at 0.001, the limit is sqrt(2 * 0.003²) ≈
        /// 0.0042.
        /// </summary>
        private const int sigmas = 3;

        /// <summary>
        /// This field is the largest target difference allowed between matched features; the next
        /// field is the largest aux difference.
        /// </summary>
        private readonly double deltaTarget;
        private readonly double deltaAux;
        /// <summary>
        /// These are the kernel widths of the calibration score: deltaTl along the target axis and
        /// deltaDeltaT along the shift axis. deltaDeltaT also sets the band of ±2 * deltaDeltaT
        /// that a match must lie within to be kept.
        /// </summary>
        private readonly double deltaTl;
        private readonly double deltaDeltaT;
        /// <summary>
        /// Half-width of the mass window searched around each feature before the error-based test
        /// is applied.
        /// </summary>
        private readonly double maxError;
        private readonly int nThreads;
        /// <summary>
        /// When set, each merge fits its curve twice; the second fit uses a 4000-step shift grid
        /// limited to the first curve's range.
        /// </summary>
        private readonly bool doubleGridCalibration;

        /// <summary>
        /// For one run, fills elementA (the values that are shifted by calibration and returned),
        /// target (the coordinate the shift curve is fitted on) and aux (compared within deltaAux).
        /// target and aux are indexed together with the run's mass-sorted feature arrays.
        /// </summary>
        protected abstract void ToAlignmentData(ExtractedData data, out double[] elementA, out double[] target, out double[] aux);

        protected Aligner(double deltaTarget, double deltaAux, double deltaTl, double deltaDeltaT, double maxError, int nThreads, bool doubleGridCalibration) {
            this.deltaTarget = deltaTarget;
            this.deltaAux = deltaAux;
            this.deltaTl = deltaTl;
            this.deltaDeltaT = deltaDeltaT;
            this.maxError = maxError;
            this.nThreads = nThreads;
            this.doubleGridCalibration = doubleGridCalibration;
        }

        /// <summary>
        /// Gives one entry per run, in input order. Masses, charges and mass errors are taken
        /// directly from each ExtractedData; the other arrays come from the subclass.
        /// </summary>
        protected void ToAlignmentData(ExtractedData[] datas, out double[][] elementA, out double[][] masses, out int[][] charges, out double[][] massErrors, out double[][] target, out double[][] aux) {
            int length = datas.Length;
            elementA = new double[length][];
            charges = new int[length][];
            massErrors = new double[length][];
            masses = new double[length][];
            target = new double[length][];
            aux = new double[length][];

            for (int i = 0; i < datas.Length; i++) {
                masses[i] = datas[i].Masses;
                charges[i] = datas[i].Charges;
                massErrors[i] = datas[i].MassErrors;
                ToAlignmentData(datas[i], out elementA[i], out target[i], out aux[i]);
            }
        }

        /// <summary>
        /// Distances fall as the number of features shared by two runs rises.
        /// </summary>
        private HierarchicalClusterNode[] CalcClusterNodes(double[][] masses, int[][] charges, double[][] massErrors, double[][] target, double[][] aux) {
            double[,] distMatrix = CalcDistanceMatrix(masses, charges, massErrors, target, aux, maxError, deltaTarget, deltaAux, nThreads);
            return HierarchicalClustering.TreeCluster(new DoubleMatrixIndexer(distMatrix), HierarchicalClusterLinkage.Maximum, false, false, Math.Min(nThreads, 2), delegate { });
        }

        /// <summary>
        /// Returns, for each input run in order, its elementA values before calibration and after
        /// all shifts applied to it along the merge tree.
        /// </summary>
        public AlignmentResult[] Align(ExtractedData[] datas) {
            double[][] elementA, masses;
            int[][] charges;
            double[][] massErrors, target, aux;
            ToAlignmentData(datas, out elementA, out masses, out charges, out massErrors, out target, out aux);

            HierarchicalClusterNode[] clusterNodes = CalcClusterNodes(masses, charges, massErrors, target, aux);

            int outLength = elementA.Length;
            double[][] correctElements = new double[outLength][];

            // Keeps the values as they were before any shift, because elementA entries are
            // replaced as the merges shift them.
            for (int i = 0; i < outLength; i++) {
                correctElements[i] = new double[elementA[i].Length];
                Array.Copy(elementA[i], correctElements[i], elementA[i].Length);
            }
            // Slot i holds the pooled features of merge node i. With n runs there are n - 1
            // merges; a single run leaves these arrays empty, so its result holds the same values
            // twice.
            double[][] clusterMasses = new double[outLength - 1][];
            int[][] clusterCharges = new int[outLength - 1][];
            double[][] clusterMassErrors = new double[outLength - 1][];
            double[][] clusterTarget = new double[outLength - 1][];
            double[][] clusterAux = new double[outLength - 1][];

            // Caps each pooled set at about 20971520 / n features. With 10 runs the cap is
            // 2097152, and a pooled set of 5,000,000 features is thinned with step ceil(5000000 /
            // 2097152) = 3.
            double curMaxCount = Math.Round(20971520 / (1d * outLength));
            for (int i = 0; i < outLength - 1; i++) {
                HierarchicalClusterNode node = clusterNodes[i];
                // A negative child index names an earlier merge whose pooled arrays must already
                // be filled. This loop therefore relies on each node's children appearing before
                // the node itself in clusterNodes.
                double[] masses1 = GetCorrect(masses, clusterMasses, node.left);
                int[] charges1 = GetCorrect(charges, clusterCharges, node.left);
                double[] massErrs1 = GetCorrect(massErrors, clusterMassErrors, node.left);
                double[] target1 = GetCorrect(target, clusterTarget, node.left);
                double[] auxes1 = GetCorrect(aux, clusterAux, node.left);

                double[] masses2 = GetCorrect(masses, clusterMasses, node.right);
                int[] charges2 = GetCorrect(charges, clusterCharges, node.right);
                double[] massErrs2 = GetCorrect(massErrors, clusterMassErrors, node.right);
                double[] target2 = GetCorrect(target, clusterTarget, node.right);
                double[] auxes2 = GetCorrect(aux, clusterAux, node.right);

                int[][] match = GetMassMatches(masses1, charges1, massErrs1, target1, auxes1, masses2, charges2, massErrs2, target2, auxes2);
                // Fits the shift from side 1 to side 2 on a 400-step grid and keeps only the
                // matches that lie near the curve.
                int[][] relativeIndices = GetCalibrationCurve(match, target1, target2, out double[] tlCurve, out double[] deltaCurve, 400);
                if (doubleGridCalibration) {
                    // Widens the first curve's shift range by 10% on each side; for example,
                    // shifts from -0.5 to 1.5 give bounds of -0.7 to 1.7. The refit then starts
                    // from the unfiltered matches, using these bounds.
                    ArrayUtils.MinMax(deltaCurve, out double minDeltaT, out double maxDeltaT);
                    double deltaRange = maxDeltaT - minDeltaT;
                    minDeltaT -= deltaRange * 0.1;
                    maxDeltaT += deltaRange * 0.1;

                    relativeIndices = GetCalibrationCurve(match, target1, target2, out tlCurve, out deltaCurve, 4000, minDeltaT, maxDeltaT);
                }
                // From here on, only matches that agree with the curve count as matched; all other
                // features are carried over as unmatched.
                match = relativeIndices;
                int[] inds1 = match[0];
                int[] inds2 = match[1];
                int[] notMatchedInds1 = ArrayUtils.Complement(inds1, masses1.Length);
                int[] notMatchedInds2 = ArrayUtils.Complement(inds2, masses2.Length);

                // Every run under the left side is moved into the right side's target scale. The
                // pooled set built below is in that scale too, and later merges shift these runs
                // again.
                int[] children = GetChildren(clusterNodes, node.left);
                foreach (int child in children) {
                    elementA[child] = Apply(tlCurve, deltaCurve, elementA[child]);
                }
                int len = inds1.Length;
                double[] cMasses = new double[len];
                double[] cMassErrors = new double[len];
                double[] cTarget = new double[len];
                double[] cAux = new double[len];
                for (int j = 0; j < len; j++) {
                    int jj = inds1[j];
                    int kk = inds2[j];
                    // The weights are crossed: each mass is weighted by the other side's squared
                    // error, so the mass with the smaller error counts more. The pooled error
                    // value is the square root of the product of the two squared errors divided by their sum.
                    double ww = massErrs1[jj] * massErrs1[jj];
                    double www = massErrs2[kk] * massErrs2[kk];

                    // With errors 1 and 2, ww = 1 and www = 4, which gives a mass of (4 * m1 + m2)
                    // / 5 and a pooled error of sqrt(4 / 5) ≈ 0.89.
                    cMasses[j] = (masses1[jj] * www + masses2[kk] * ww) / (ww + www);
                    cMassErrors[j] = Math.Sqrt(ww * www / (ww + www));
                    // The side-1 target is moved by the curve before averaging, so both values are
                    // in the right side's scale; aux on the next line is a plain mean.
                    cTarget[j] = 0.5 * (Apply(tlCurve, deltaCurve, target1[jj]) + target2[kk]);
                    cAux[j] = 0.5 * (auxes1[jj] + auxes2[kk]);
                }

                // Matched pairs take side 1's charge, which equals side 2's because matching
                // requires equal charges. Unmatched features of side 1 and then side 2 follow, in
                // the same order used for every other array.
                int[] ch = ArrayUtils.Concat(ArrayUtils.SubArray(charges1, inds1), ArrayUtils.SubArray(charges1, notMatchedInds1), ArrayUtils.SubArray(charges2, notMatchedInds2));
                cMasses = ArrayUtils.Concat(cMasses, ArrayUtils.SubArray(masses1, notMatchedInds1), ArrayUtils.SubArray(masses2, notMatchedInds2));
                cMassErrors = ArrayUtils.Concat(cMassErrors, ArrayUtils.SubArray(massErrs1, notMatchedInds1), ArrayUtils.SubArray(massErrs2, notMatchedInds2));
                double[] cTarget1 = ArrayUtils.SubArray(target1, notMatchedInds1);
                for (int j = 0; j < cTarget1.Length; j++) {
                    // Unmatched side-1 targets are shifted as well, so the whole pooled set shares
                    // one scale.
                    cTarget1[j] = Apply(tlCurve, deltaCurve, cTarget1[j]);
                }
                cTarget = ArrayUtils.Concat(cTarget, cTarget1, ArrayUtils.SubArray(target2, notMatchedInds2));
                cAux = ArrayUtils.Concat(cAux, ArrayUtils.SubArray(auxes1, notMatchedInds1), ArrayUtils.SubArray(auxes2, notMatchedInds2));

                // Sorting again by mass keeps the ascending order that the mass window search in
                // GetMassMatches depends on.
                int[] newInds = ArrayUtils.Order(cMasses);
                cMasses = ArrayUtils.SubArray(cMasses, newInds);
                cMassErrors = ArrayUtils.SubArray(cMassErrors, newInds);
                cTarget = ArrayUtils.SubArray(cTarget, newInds);
                ch = ArrayUtils.SubArray(ch, newInds);
                cAux = ArrayUtils.SubArray(cAux, newInds);
                // EveryNth keeps one feature in every step, applied to all the parallel arrays
                // alike, which brings the set down to about curMaxCount.
                int step = (int)Math.Ceiling(cMasses.Length / curMaxCount);
                if (step > 1) {
                    cMasses = cMasses.EveryNth(step);
                    ch = ch.EveryNth(step);
                    cMassErrors = cMassErrors.EveryNth(step);
                    cTarget = cTarget.EveryNth(step);
                    cAux = cAux.EveryNth(step);
                }

                clusterMasses[i] = cMasses;
                clusterMassErrors[i] = cMassErrors;
                clusterTarget[i] = cTarget;
                clusterCharges[i] = ch;
                clusterAux[i] = cAux;
            }

            AlignmentResult[] results = new AlignmentResult[outLength];
            for (int i = 0; i < outLength; i++) {
                results[i] = new AlignmentResult(correctElements[i], elementA[i]);
            }
            return results;
        }

        /// <summary>
        /// A non-negative index is an input run; a negative index -k - 1 is merge k, so -1 maps to
        /// merge 0.
        /// </summary>
        private static double[] GetCorrect(IList<double[]> x, IList<double[]> clusterX, int index) {
            return index >= 0 ? x[index] : clusterX[-index - 1];
        }
        private static int[] GetCorrect(IList<int[]> x, IList<int[]> clusterX, int index) {
            return index >= 0 ? x[index] : clusterX[-index - 1];
        }

        /// <summary>
        /// Finds matches between two sets of masses 
        /// </summary>
        private int[][] GetMassMatches(double[] masses1, IList<int> charges1, IList<double> massErrs1, IList<double> target1, IList<double> auxes1, 
            IList<double> masses2, IList<int> charges2, IList<double> massErrs2, IList<double> target2, IList<double> auxes2) {
            // Returns two parallel index arrays, with side 1 first. Each side-2 feature gets at
            // most one partner, and each side-1 feature is used at most once.
            List<int> matchedFirst = new List<int>();
            List<int> matchedSecond = new List<int>();
            HashSet<int> added = new HashSet<int>();
            for (int i = 0; i < masses2.Count; i++) {
                double mass = masses2[i];
                int charge = charges2[i];
                double massErr = sigmas * massErrs2[i];
                double tgt = target2[i];
                double aux = auxes2[i];
                // masses1 must be sorted in ascending order. These searches limit the candidates
                // to those within maxError of mass, and an empty or missing range skips the
                // feature.
                int start0 = ArrayUtils.CeilIndex(masses1, mass - maxError);
                int end0 = ArrayUtils.FloorIndex(masses1, mass + maxError);

                if (start0 > end0 || start0 == -1 || end0 == -1) {
                    continue;
                }

                double minDist = double.MaxValue;
                int argMin = -1;
                for (int j = start0; j <= end0; j++) {
                    int charge1 = charges1[j];
                    if (charge != charge1) {
                        continue;
                    }

                    double mass10 = masses1[j];
                    double massErr1 = sigmas * massErrs1[j];
                    double tgt1 = target1[j];
                    double aux1 = auxes1[j];

                    // This is the squared mass difference divided by the sum of the squared
                    // three-sigma errors; a value up to 1 passes.
                    double massDist = (mass - mass10) * (mass - mass10) / (massErr * massErr + massErr1 * massErr1);
                    double distAux = Math.Abs(aux - aux1);
                    // A NaN aux on either side makes distAux NaN, which skips the aux test instead
                    // of failing it.
                    if (massDist <= 1 && Math.Abs(tgt - tgt1) <= deltaTarget && (double.IsNaN(distAux) || Math.Abs(aux - aux1) <= deltaAux)) {
                        if (massDist < minDist) {
                            minDist = massDist;
                            argMin = j;
                        }
                    }
                }

                // If the best candidate was already claimed by an earlier side-2 feature, this
                // feature stays unmatched; it does not fall back to its next-best candidate.
                if (argMin == -1 || added.Contains(argMin)) {
                    continue;
                }
                matchedFirst.Add(argMin);
                matchedSecond.Add(i);
                added.Add(argMin);
            }
            return new[] { matchedFirst.ToArray(), matchedSecond.ToArray() };
        }

        /// <summary>
        /// Matches are sorted by side-1 target. Shifts (target2 - target1) outside [minDeltaT,
        /// maxDeltaT] are dropped, and NaN shifts fail this test. The returned index pairs keep the
        /// target order.
        /// </summary>
        private int[][] GetCalibrationCurve(int[][] matchedInds, IList<double> target1, IList<double> target2, out double[] tlCurve, out double[] deltaCurve, int nDeltat, double minDeltaT = double.MinValue, double maxDeltaT = double.MaxValue) {
            int[] inds1 = matchedInds[0];
            int[] inds2 = matchedInds[1];
            double[] curTarget1 = ArrayUtils.SubArray(target1, inds1);
            int[] newInds = ArrayUtils.Order(curTarget1);
            curTarget1 = ArrayUtils.SubArray(curTarget1, newInds);
            inds1 = ArrayUtils.SubArray(inds1, newInds);
            inds2 = ArrayUtils.SubArray(inds2, newInds);
            double[] curTarget2 = ArrayUtils.SubArray(target2, inds2);

            double[] delta = new double[curTarget1.Length];
            List<int> indList = new List<int>();
            for (int i = 0; i < curTarget1.Length; i++) {
                double deltaTgt = curTarget2[i] - curTarget1[i];
                if (!(deltaTgt >= minDeltaT && deltaTgt <= maxDeltaT)) {
                    continue;
                }
                indList.Add(i);
                delta[i] = deltaTgt;
            }
            if (indList.Count != curTarget1.Length) {
                curTarget1 = ArrayUtils.SubArray(curTarget1, indList);
                delta = ArrayUtils.SubArray(delta, indList);
                inds1 = ArrayUtils.SubArray(inds1, indList);
                inds2 = ArrayUtils.SubArray(inds2, indList);
            }

            ArrayUtils.MinMax(delta, out double minDelta, out double maxDelta);
            ArrayUtils.MinMax(curTarget1, out double minTarget, out double maxTarget);

            // The curve has 100 points spread evenly over the side-1 target range; with targets
            // from 10 to 109, they sit at 10, 11, ..., 109.
            tlCurve = new double[100];
            deltaCurve = new double[100];
            for (int i = 0; i < 100; i++) {
                double tl = minTarget + (maxTarget - minTarget) / 99.0 * i;
                tlCurve[i] = tl;

                double maxV = double.MinValue;
                int argMaxV = -1;
                // Each candidate shift is scored by a Gaussian kernel sum over the matches near
                // (tl, shift). Terms more than five widths away on either axis (a squared scaled
                // distance over 25) are skipped. The highest-scoring shift becomes the curve
                // value.
                for (int j = 0; j < nDeltat; j++) {
                    double cDeltaT = minDelta + (maxDelta - minDelta) / (nDeltat - 1.0) * j;
                    double v = 0;
                    for (int k = 0; k < delta.Length; k++) {
                        double d1 = (tl - curTarget1[k]) * (tl - curTarget1[k]) / deltaTl / deltaTl;
                        if (d1 > 25) {
                            continue;
                        }
                        double delt = (cDeltaT - delta[k]) * (cDeltaT - delta[k]) / deltaDeltaT / deltaDeltaT;
                        if (delt > 25) {
                            continue;
                        }
                        v += Math.Exp(-0.5 * (d1 + delt));
                    }
                    if (v > maxV) {
                        maxV = v;
                        argMaxV = j;
                    }
                }
                deltaCurve[i] = minDelta + (maxDelta - minDelta) / (nDeltat - 1.0) * argMaxV;
            }

            // Smooths the curve to remove single-point spikes before the edges are checked for
            // jumps.
            deltaCurve = WindowMedian(deltaCurve);

            // Walks from the middle toward the start and cuts off everything before the first jump
            // between neighbours of at least 0.9 * (target range) / 100, which is 0.9 for a range
            // of 100. The next loop does the same toward the end, on the curve as already
            // shortened.
            int ms = -1;
            for (int i = deltaCurve.Length / 2; i >= 1; i--) {
                if (Math.Abs(deltaCurve[i] - deltaCurve[i - 1]) >= 0.9 * (maxTarget - minTarget) / 100) {
                    ms = i;
                    break;
                }
            }

            if (ms != -1) {
                int len = deltaCurve.Length;
                deltaCurve = ArrayUtils.SubArray(deltaCurve, ms, len);
                tlCurve = ArrayUtils.SubArray(tlCurve, ms, len);
            }

            int me = -1;
            for (int i = deltaCurve.Length / 2; i < deltaCurve.Length - 1; i++) {
                if (Math.Abs(deltaCurve[i] - deltaCurve[i + 1]) >= 0.9 * (maxTarget - minTarget) / 100) {
                    me = i + 1;
                    break;
                }
            }

            if (me != -1) {
                deltaCurve = ArrayUtils.SubArray(deltaCurve, 0, me);
                tlCurve = ArrayUtils.SubArray(tlCurve, 0, me);
            }

            // Keeps the matches whose shift lies within 2 * deltaDeltaT of the curve at the
            // nearest remaining grid point.
            List<int> whichIndsStayed = new List<int>();
            for (int i = 0; i < delta.Length; i++) {
                double cTarget1 = curTarget1[i];
                double del = delta[i];

                int j = ArrayUtils.ClosestIndex(tlCurve, cTarget1);
                if (Math.Abs(deltaCurve[j] - del) < 2 * deltaDeltaT) {
                    whichIndsStayed.Add(i);
                }
            }

            int[] finalIndsStayed = whichIndsStayed.ToArray();
            return new[] { inds1.SubArray(finalIndsStayed), inds2.SubArray(finalIndsStayed) };
        }

        /// <summary>
        /// Builds a new array by passing each old value through the curve.
        /// </summary>
        private static double[] Apply(double[] values, IList<double> deltat, IList<double> oldValues) {
            return ArrayUtils.FillArray(i => Apply(values, deltat, oldValues[i]), oldValues.Count);
        }

        /// <summary>
        /// Adds the shift of the nearest curve point, without interpolation. For example, with
        /// curve points at 10 and 11 and shifts of 0.2 and 0.4, the value 10.4 becomes 10.6. An
        /// index of -1 returns the value unchanged.
        /// </summary>
        private static double Apply(double[] values, IList<double> deltat, double oldValue) {
            int ind = ArrayUtils.ClosestIndex(values, oldValue);
            if (ind == -1) {
                return oldValue;
            }
            return oldValue + deltat[ind];
        }

        /// <summary>
        /// Collects the input-run indices under a node by following negative indices recursively
        /// down to the leaves.
        /// </summary>
        private static int[] GetChildren(IList<HierarchicalClusterNode> nodes, int top) {
            if (top >= 0) {
                return new[] { top };
            }

            int fakeIndex = -top - 1;
            var node = nodes[fakeIndex];
            return ArrayUtils.Concat(GetChildren(nodes, node.left), GetChildren(nodes, node.right));
        }

        /// <summary>
        /// Counts the side-2 features that have at least one side-1 partner with equal charge, mass
        /// within the combined error, and time and ion mobility within tolerance. A side-1 feature
        /// may serve several side-2 features, so swapping the two runs can change the count.
        /// </summary>
        private static int CountMassMatches(
            double[] masses1,
            IList<int> charges1,
            IList<double> massErrs1,
            IList<double> times1,
            IList<double> imsInds1,
            IList<double> masses2,
            IList<int> charges2,
            IList<double> massErrs2,
            IList<double> times2,
            IList<double> imsInds2,
            double maxError,
            double timeTol,
            double imsTol,
            double sigmas1) {

            int count = 0;
            for (int i = 0; i < masses2.Count; i++) {
                double mass = masses2[i];
                double massErr = sigmas1 * massErrs2[i];
                double time = times2[i];
                double imsInd = imsInds2[i];
                int charge = charges2[i];

                int start0 = ArrayUtils.CeilIndex(masses1, mass - maxError);
                int end0 = ArrayUtils.FloorIndex(masses1, mass + maxError);

                if (start0 > end0 || start0 == -1 || end0 == -1) {
                    continue;
                }

                for (int j = start0; j <= end0; j++) {
                    int charge1 = charges1[j];
                    if (charge != charge1) {
                        continue;
                    }
                    double mass10 = masses1[j];
                    double massErr1 = sigmas1 * massErrs1[j];
                    double time1 = times1[j];
                    double imsInd1 = imsInds1[j];

                    double massDist = (mass - mass10) * (mass - mass10) / (massErr * massErr + massErr1 * massErr1);
                    if (massDist <= 1 && Math.Abs(time - time1) <= timeTol && Math.Abs(imsInd - imsInd1) <= imsTol) {
                        count++;
                        break;
                    }
                }
            }
            return count;
        }

        internal static double[,] CalcDistanceMatrix(
            IList<double[]> masses,
            IList<int[]> charges,
            IList<double[]> massErrors,
            IList<double[]> times,
            double[][] imsInds,
            double maxError,
            double deltaRt,
            double deltaIms,
            int nThreads) {
            int nRuns = masses.Count;
            double[,] dist = new double[nRuns, nRuns];

            void ComputeDistance(int i, int j) =>
                dist[i, j] = CountMassMatches(
                    masses[i],
                    charges[i],
                    massErrors[i],
                    times[i],
                    imsInds[i],
                    masses[j],
                    charges[j],
                    massErrors[j],
                    times[j],
                    imsInds[j],
                    maxError,
                    deltaRt,
                    deltaIms,
                    sigmas
                );

            // Only the entries with j < i are read after the distributor finishes.
            ThreadDistributorTriangularMatrix distributor = new ThreadDistributorTriangularMatrix(nThreads, nRuns, ComputeDistance);
            distributor.Start();

            // Counts become distances through max + 1 - count. With counts of 50 and 20, the pairs
            // get distances of 1 and 31, so every distance is at least 1 and more shared features
            // mean closer runs.
            double max = 0;
            for (int i = 0; i < nRuns; i++) {
                for (int j = 0; j < i; j++) {
                    if (dist[i, j] > max) {
                        max = dist[i, j];
                    }
                }
            }

            for (int i = 0; i < nRuns; i++) {
                for (int j = 0; j < i; j++) {
                    dist[i, j] = max + 1 - dist[i, j];
                }
            }
            return dist;
        }

        /// <summary>
        /// Three-point median filter. The two ends lack a full window, so each takes the mean of
        /// itself and its single neighbour. Curves shorter than 2 are returned as given.
        /// </summary>
        private static double[] WindowMedian(double[] curve) {
            int n = curve.Length;
            if (n < 2) {
                return curve;
            }
            var output = new double[n];
            output[0] = 0.5 * (curve[0] + curve[1]);
            output[n - 1] = 0.5 * (curve[n - 2] + curve[n - 1]);
            for (int i = 1; i < n - 1; i++) {
                double x = curve[i - 1];
                double y = curve[i];
                double z = curve[i + 1];
                // The branches choose the middle value of x, y and z; for 1, 5, 2 that is 2.
                if (x <= y && y <= z)
                    output[i] = y;
                else if (x <= z && z <= y)
                    output[i] = z;
                else if (y <= z && z <= x)
                    output[i] = z;
                else if (y <= x && x <= z)
                    output[i] = x;
                else if (z <= x && x <= y)
                    output[i] = x;
                else if (z <= y && y <= x)
                    output[i] = y;
            }
            return output;
        }
    }

    /// <summary>
    /// Holds the feature data of one run. DataExtractor fills Masses, Charges, MassErrors, Times
    /// and IonMobilities as parallel arrays sorted by ascending mass, which the aligner's mass
    /// window searches require.
    /// </summary>
    public class ExtractedData {
        public double[] Ms1IonMobilities { get; set; }
        public double[] Ms1Times { get; set; }
        public double[] Masses { get; set; }
        public int[] Charges { get; set; }
        public double[] MassErrors { get; set; }
        public double[] Times { get; set; }
        public double[] IonMobilities { get; set; }
    }
}
