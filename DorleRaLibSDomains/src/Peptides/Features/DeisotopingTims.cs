/*
 * Groups the peaks of a 4D peak detection result (frame, mobility scan and m/z) into isotope
 * clusters and assigns each cluster a charge. FindIsotopeClusters runs the passes in order.
 * CalcClusterIndices scans the peaks in m/z order and links pairs that pass the spacing, overlap
 * and correlation tests, and Deisotoping writes the resulting clusters to a temporary file. The
 * clusters are read back, and ImproveIsotopeClusterIndices then splits clusters of unknown charge
 * until a pass changes nothing. Finally the clusters are filtered by isotope correlation. The
 * instance fields carry clusters, charges and scratch arrays between these passes, so one instance
 * should run only one FindIsotopeClusters at a time.
 */
using BaseLibS.Data;
using BaseLibS.Num;
using BaseLibS.Num.Vector;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Data.Pdetect;
using System;
using System.Collections.Generic;
using System.IO;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Features {
    public class DeisotopingTims {
        /// <summary>
        /// Capacity shared by the instance peak cache used during splitting and by the linear cache
        /// built in CalcClusterIndices.
        /// </summary>
        public const int cacheSize = 500000;
        private readonly byte minCharge;
        private readonly byte maxCharge;
        private readonly double correlationThreshold;
        private readonly double isotopeValleyFactor;
        private readonly string dataPath;
        private readonly double matchTol;
        private readonly bool matchTolInPpm;
        /// <summary>
        /// Parallel to clusterInd, so entry i is the charge of cluster i; 0 means the charge is not
        /// yet known and the cluster will be split again.
        /// </summary>
        private byte[] clusterCharges;
        private List<int[]> clusterInd;
        /// <summary>
        /// Lower-triangular correlation matrix for the cluster currently being split; it is rebuilt
        /// and released on each SplitIsotopeCluster call.
        /// </summary>
        private double[][] tmpCorr;
        private double[] tmpIntens;
        private double[] tmpMasses;
        private const double ccsConversionFactor = 18509.863216340458;
        private DeisotopingTimsPeak[] tmpPeaks;
        private int[][] tmpx;
        /// <summary>
        /// Keyed by the original peak index; it fills up during the split passes and is cleared
        /// once they finish.
        /// </summary>
        private Cache<int, DeisotopingTimsPeak> peakCache = new Cache<int, DeisotopingTimsPeak> {
            MaxEntries = cacheSize
        };
        /// <summary>
        /// Collects the output of one ImproveIsotopeClusterIndices pass; it is cleared at the start
        /// of each pass.
        /// </summary>
        private List<byte> resultClusterCharges = new List<byte>();
        private List<int[]> resultClusters = new List<int[]>();

        public DeisotopingTims(byte minCharge, byte maxCharge, double correlationThreshold,
            double isotopeValleyFactor, string dataPath, double matchTol, bool matchTolInPpm) {
            this.minCharge = minCharge;
            this.maxCharge = maxCharge;
            this.correlationThreshold = correlationThreshold;
            this.isotopeValleyFactor = isotopeValleyFactor;
            this.dataPath = dataPath;
            this.matchTol = matchTol;
            this.matchTolInPpm = matchTolInPpm;
        }

        /// <summary>
        /// Returns each cluster as an array of peak indices into peakList; clusterCh receives the
        /// charge of each cluster in the same order.
        /// </summary>
        public List<int[]> FindIsotopeClusters(out byte[] clusterCh, IPeakDetection4DResult peakList, double isoCorrThres, bool checkMassDeficit, 
            int minPeakLen, bool useShortcut) {
            var tmpClusterFile = dataPath + Suffix.tmpClusters + peakList.FileSuffix;
            var nl = CalcClusterIndices(peakList, minCharge, maxCharge, correlationThreshold, matchTol, matchTolInPpm,
                tmpClusterFile, checkMassDeficit, minPeakLen, useShortcut);
            // nl is the number of clusters CalcClusterIndices wrote, so the reader knows how many
            // to read back.
            clusterInd = Deisotoping.ReadTmpClusters(tmpClusterFile, nl);
            File.Delete(tmpClusterFile);
            // Every charge starts at 0, so the first pass tries to split every cluster.
            clusterCharges = new byte[clusterInd.Count];
            // The loop repeats until a pass neither drops nor splits a cluster. For example, pass
            // 1 cuts a cluster into a charge-2 part and a charge-0 remainder, pass 2 retries only
            // that remainder, and the loop stops once a pass makes no split.
            while (true) {
                var (nMismatch, nSplit) = ImproveIsotopeClusterIndices(peakList.CenterMz, peakList.Intensities, peakList, checkMassDeficit);
                if (nMismatch + nSplit <= 0) break;
            }
            peakCache.Clear();
            // Both lists are subset with the same kept indices so that clusters and charges stay
            // aligned.
            var filteredClusters = Deisotoping.FilterClusters(clusterInd, clusterCharges, peakList.CenterMz,
                peakList.Intensities, isoCorrThres);
            clusterInd = clusterInd.SubList(filteredClusters);
            clusterCharges = clusterCharges.SubArray(filteredClusters);
            clusterCh = clusterCharges;
            return clusterInd;
        }

        /// <summary>
        /// Runs one pass over all clusters and returns the number dropped because their known
        /// charge lies outside [minCharge, maxCharge] and the number split into more than one
        /// fragment.
        /// </summary>
        private (int, int) ImproveIsotopeClusterIndices(IList<double> centerMz, IList<double> intensities,
            IPeakDetection4DResult peakList, bool checkMassDeficit) {
            var nMismatchCharge = 0;
            var nSplit = 0;
            resultClusters.Clear();
            resultClusterCharges.Clear();
            for (var i = 0; i < clusterInd.Count; i++) {
                var charge = clusterCharges[i];
                if (charge > 0) { // known charge
                    if (charge < minCharge || charge > maxCharge) {
                        nMismatchCharge++;
                    } else {
                        resultClusters.Add(clusterInd[i]);
                        resultClusterCharges.Add(charge); // store the "adjusted" isotope clusters after splitting
                    }
                } else { // unknown charge
                    // Only clusters of unknown charge are split; clusters of known charge inside
                    // the range are carried over unchanged.
                    tmpx = SplitIsotopeCluster(clusterInd[i], out var c, centerMz, intensities, peakList,
                        checkMassDeficit);
                    if (tmpx.Length > 1) {
                        nSplit++;
                    }
                    for (var f = 0; f < tmpx.Length; f++) {
                        var mx = tmpx[f];
                        // Single-peak fragments are dropped; they cannot form an isotope pattern,
                        // and SplitIsotopeCluster throws on clusters shorter than 2.
                        if (mx.Length > 1) {
                            resultClusters.Add(mx);
                            // The first fragment is the best isotope match and takes its charge;
                            // the complement gets 0 so the next pass tries to split it again.
                            resultClusterCharges.Add(f == 0
                                ? c
                                : (byte) 0); // charge of the first fragment after splitting is retained
                        }

                        tmpx[f] = null;
                    }
                }

                clusterInd[i] = null;
            }

            for (var i = 0; i < clusterInd.Count; i++) {
                clusterInd[i] = null;
            }

            clusterInd.Clear();
            if (DorleRaConstants.explicitGcCalls) {
                GC.Collect();
            }

            clusterCharges = resultClusterCharges.ToArray();
            // The list is copied because resultClusters is cleared at the start of the next pass,
            // which would otherwise empty clusterInd as well.
            clusterInd = new List<int[]>(resultClusters);
            return (nMismatchCharge, nSplit);
        }

        /// <summary>
        /// m holds peak indices. The method returns either { m } unchanged or two arrays: the best
        /// matching subset and its complement, both as positions within m. resultCharge is the
        /// charge that produced the longest match.
        /// </summary>
        private int[][] SplitIsotopeCluster(int[] m, out byte resultCharge, IList<double> centerMz,
            IList<double> intensities, IPeakDetection4DResult peakList, bool checkMassDeficit) {
            var ml = m.Length;
            if (ml < 2) {
                throw new Exception("Cannot split cluster of length " + ml + ".");
            }

            var ml2 = new int[0];
            // Clusters with more than 120 peaks skip the correlation work and are halved by
            // position with charge 0. For example, 121 peaks give ml2 = 0..59 and fragments of 60
            // and 61 peaks.
            if (ml > 120) {
                resultCharge = 0;
                ml2 = new int[ml / 2];
                for (var i = 0; i < ml2.Length; i++) {
                    ml2[i] = i;
                }
            } else {
                tmpCorr = new double[ml][];
                tmpPeaks = new DeisotopingTimsPeak[ml];

                for (var i = 0; i < ml; i++) {
                    tmpPeaks[i] = GetPeak(m[i], peakCache, peakList);
                }

                // Only j < i is filled, so tmpCorr[0] is empty. The matrix holds ml·(ml−1)/2
                // correlations, for example 7140 for 120 peaks.
                for (var i = 0; i < ml; i++) {
                    tmpCorr[i] = new double[i];
                    for (var j = 0; j < i; j++) {
                        tmpCorr[i][j] = CalcCorrelation(tmpPeaks[i], tmpPeaks[j]);
                    }
                }

                // Masses and intensities are indexed by position within m, the same way tmpCorr
                // is.
                tmpMasses = centerMz.SubArray(m);
                tmpIntens = intensities.SubArray(m);

                var bestc = (byte) 0;
                // Charges are tried from highest to lowest, with every peak as a possible start.
                // The strict > keeps the first longest match, so a higher charge wins a tie in
                // length.
                for (var charge = maxCharge; charge >= minCharge; charge--) {
                    for (var ix = 0; ix < ml; ix++) {
                        var mx = Deisotoping.GetMatches(charge, ix, correlationThreshold, tmpCorr, tmpMasses, tmpIntens,
                            isotopeValleyFactor, matchTol, matchTolInPpm, MolUtil.isotopePatternDiff, checkMassDeficit);
                        if (mx.Length > ml2.Length) {
                            ml2 = mx;
                            bestc = charge;
                        }
                    }
                }

                resultCharge = bestc;
                for (var i = 0; i < ml; i++) {
                    tmpCorr[i] = null;
                }

                for (var i = 0; i < tmpPeaks.Length; i++) {
                    tmpPeaks[i] = null;
                }

                tmpCorr = null;
                tmpPeaks = null;

                tmpMasses = null;
                tmpIntens = null;
            }

            // Duplicates are removed before the length is compared with ml. If the match covers
            // every position, the cluster is returned whole.
            ml2 = ml2.UniqueValues();
            if (ml2.Length < ml) {
                return new[] {
                    m.SubArray(ml2),
                    m.SubArray(ml2.Complement(ml))
                };
            }

            return new[] {
                m
            };
        }

        /// <summary>
        /// Positions i and j index the m/z-sorted arrays. Each peak i is compared with the
        /// lower-m/z peaks j inside a window of 1.03 below its m/z, and pairs that pass every test
        /// go into neighbourList by their original indices. Every 10000 peaks, and once at the end
        /// with double.MaxValue, neighbourList is passed to Deisotoping.CalcClusters, which writes
        /// to clusterTmpFile and counts nClusters.
        /// </summary>
        private static unsafe int CalcClusterIndices(IPeakDetection4DResult peakList, byte minCharge, byte maxCharge,
            double correlationThreshold, double matchTol, bool matchTolInPpm, string clusterTmpFile,
            bool checkMassDeficit, int minPeakLen, bool useShortcut) {
            var centerMz = peakList.CenterMz;
            var minRtInds = peakList.MinRtInds;
            var maxRtInds = peakList.MaxRtInds;
            var minImsInds = peakList.MinImsInds;
            var maxImsInds = peakList.MaxImsInds;
            // ReSharper disable once ImplicitlyCapturedClosure
            IPeakDetection4DResult GetPeakList() => peakList;
            var sw = FileUtils.GetBinaryWriter(clusterTmpFile);

            var nClusters = 0;
            // order maps a sorted position to the original peak index; the ordered arrays let the
            // pointer loops walk m/z in ascending order.
            var order = centerMz.Order();
            var orderedCenterMz = centerMz.SubArray(order);
            var rtIndOrdered = minRtInds.SubArray(order);
            var maxRtIndOrdered = maxRtInds.SubArray(order);
            var minImsIndOrdered = minImsInds.SubArray(order);
            var maxImsIndOrdered = maxImsInds.SubArray(order);
            var peakCache = new LinearPeakCache<DeisotopingTimsPeak>(cacheSize);

            var neighbourList = new NeighbourList();
            var n = centerMz.Length;
            // Pinning keeps the raw pointers valid while the loops run.
            fixed (int* rtMinPtr = rtIndOrdered,
                rtMaxPtr = maxRtIndOrdered,
                imMinPtr = minImsIndOrdered,
                imMaxPtr = maxImsIndOrdered) {
                fixed (double* mzPtr = orderedCenterMz) {
                    for (var i = 0; i < n; i++) {
                        DeisotopingTimsPeak workingPeak = null;
                        var currentMz = *(mzPtr + i);
                        // A ppm tolerance scales with m/z; for example 10 ppm at m/z 800 gives
                        // 0.008 Da, squared 6.4e-5.
                        var matchTolinDalton = matchTolInPpm ? matchTol * currentMz * 1e-6 : matchTol;
                        var matchTolInDaltonSquared = matchTolinDalton * matchTolinDalton;
                        var rtMin_i = *(rtMinPtr + i);
                        var rtMax_i = *(rtMaxPtr + i);
                        var imsScanMin_i = *(imMinPtr + i);
                        var imsScanMax_i = *(imMaxPtr + i);
                        // Only positions from nextInd up to i − 1 are compared, which are the
                        // earlier peaks within the window below currentMz.
                        var nextInd = Deisotoping.CeilIndex(mzPtr, currentMz - 1.03, n);
                        for (var j = nextInd; j < i; j++) {
                            var rtMin_j = *(rtMinPtr + j);
                            var rtMax_j = *(rtMaxPtr + j);

                            // With the shortcut on, candidate peaks spanning too few frames are
                            // skipped; for example minPeakLen 3 requires rtMax − rtMin ≥ 2.
                            if (useShortcut
                                && rtMax_j - rtMin_j < minPeakLen - 1) {
                                continue;
                            }

                            // Because the arrays are sorted, this equals currentMz minus the m/z
                            // of peak j.
                            var massDiff = (float) Math.Abs(*(mzPtr + j) - currentMz);
                            var invalid = Invalid(massDiff, rtMin_j, rtMax_j, rtMin_i, rtMax_i, *(imMinPtr + j),
                                *(imMaxPtr + j), imsScanMin_i, imsScanMax_i, maxCharge);
                            if (invalid) {
                                continue;
                            }

                            if (!Deisotoping.FitsMassDifference(massDiff, matchTolInDaltonSquared,
                                minCharge, maxCharge, currentMz, checkMassDeficit)) {
                                continue;
                            }

                            var ordj = order[j];
                            var ordi = order[i];
                            // Peak i is converted only once a candidate has passed the cheap
                            // checks; peaks that never get a candidate are never loaded.
                            if (workingPeak == null) {
                                peakCache.CheckIfResizeNeeded(i, nextInd);
                                workingPeak = LoadPeak(i, ordi);
                            }

                            var peakOnTest = LoadPeak(j, ordj);
                            var correlation = CalcCorrelation(peakOnTest, workingPeak);
                            if (correlation < correlationThreshold) {
                                continue;
                            }

                            // The pair is stored by original indices so the cluster output refers
                            // to peakList directly.
                            neighbourList.Add(ordj, ordi);

                            // Caches by sorted position, which LinearPeakCache expects.
                            DeisotopingTimsPeak LoadPeak(int indexOrdered, int index) {
                                if (peakCache.TryGet(indexOrdered, out var cachedPeak)) {
                                    return cachedPeak;
                                }

                                // ReSharper disable once AccessToModifiedClosure
                                var peak = new DeisotopingTimsPeak(GetPeakList().GetPeak(index));
                                peakCache.Set(indexOrdered, peak);
                                return peak;
                            }
                        }

                        // Flushing happens at i = 10000, 20000 and so on.
                        if (i <= 0 || i % 10000 != 0) {
                            continue;
                        }

                        var nextInd2 = Deisotoping.CeilIndex(mzPtr, currentMz - 2.2, n);
                        // The sorted position is converted to an original index before it is
                        // handed to CalcClusters.
                        var nextInd3 = order[nextInd2];

                        Deisotoping.CalcClusters(neighbourList, sw, ref nClusters, currentMz - 2.2, nextInd3,
                            centerMz);
                        if (DorleRaConstants.explicitGcCalls) {
                            GC.Collect();
                        }
                    }
                }
            }

            Deisotoping.CalcClusters(neighbourList, sw, ref nClusters, double.MaxValue, n, centerMz);
            sw.Close();
            return nClusters;
        }
        
        /// <summary>
        /// Computes a cosine similarity of the smoothed intensities over the (frame, scan) points
        /// both peaks share. For non-negative intensities the result lies in 0..1, and it is 0 if
        /// either peak has zero total intensity. Points present in only one peak add to the
        /// denominators only.
        /// </summary>
        private static double CalcCorrelation(DeisotopingTimsPeak pI, DeisotopingTimsPeak pJ) {
            var rtMinTot = Math.Min(pI.minFrameInd, pJ.minFrameInd);
            var imsMinTot = Math.Min(pI.minTimsScanInd, pJ.minTimsScanInd);
            var dict = new Dictionary<int, float>();

            var denom1 = 0f;
            for (var i = 0; i < pI.frameInds.Length; i++) {
                var rt = pI.frameInds[i] - rtMinTot;
                var ims = pI.imsScanInds[i] - imsMinTot;
                var intens = pI.smIntens[i];
                // The key packs frame and scan offsets, for example frame offset 3 and scan offset
                // 15 give 60015. It is unique only while the scan offset stays below 20000, and a
                // repeated point in pI makes Dictionary.Add throw.
                dict.Add(rt * 20000 + ims, intens);
                denom1 += intens * intens;
            }

            var denom2 = 0f;
            var sum12 = 0f;
            for (var i = 0; i < pJ.frameInds.Length; i++) {
                var rt = pJ.frameInds[i] - rtMinTot;
                var ims = pJ.imsScanInds[i] - imsMinTot;
                var index = rt * 20000 + ims;
                var intens2 = pJ.smIntens[i];
                denom2 += intens2 * intens2;
                if (dict.ContainsKey(index)) {
                    sum12 += dict[index] * pJ.smIntens[i];
                }
            }

            var denomSum = denom1 * denom2;
            return denomSum > 0 ? sum12 / Math.Sqrt(denomSum) : 0;
        }

        /// <summary>
        /// The raw data point is disposed right after conversion; only the converted peak is
        /// cached.
        /// </summary>
        private static DeisotopingTimsPeak GetPeak(int i, ICache<int, DeisotopingTimsPeak> peakCache,
            IPeakDetection4DResult peakList) {
            if (peakCache.ContainsKey(i)) {
                return peakCache[i];
            }

            var simScoreDataPoint = peakList.GetPeak(i);
            var deisotopingPeak = new DeisotopingTimsPeak(simScoreDataPoint);
            simScoreDataPoint.Dispose();
            peakCache.Add(i, deisotopingPeak);
            return deisotopingPeak;
        }
        
        /// <summary>
        /// Returns true to reject a pair. The frame ranges must overlap (touching counts), and the
        /// mobility ranges must overlap strictly. The mass difference must pass InvalidMassDiff,
        /// and the frame widths must be within a factor of 4 of each other. Where one peak starts
        /// inside the other and ends after it, the overlap must be at least 80% of the narrower
        /// width in both frames and mobility scans. A range fully contained in the other skips that
        /// 80% test.
        /// </summary>
        private static bool Invalid(float massDiff, int timeMinI, int timeMaxI, int timeMinJ, int timeMaxJ,
            int imsIndMinI, int imsIndMaxI, int imsIndMinJ, int imsIndMaxJ, byte maxCharge) {
            if (timeMinI > timeMaxJ
                || timeMinJ > timeMaxI) return true;

            if (imsIndMinI >= imsIndMaxJ
                || imsIndMinJ >= imsIndMaxI) return true;

            if (Deisotoping.InvalidMassDiff(massDiff, maxCharge)) return true;

            var rtWidthI = timeMaxI - timeMinI;
            var rtWidthJ = timeMaxJ - timeMinJ;
            if (rtWidthI > 4 * rtWidthJ
                || 4 * rtWidthI < rtWidthJ) {
                return true;
            }

            if (timeMaxJ > timeMaxI
                && timeMaxI > timeMinJ
                && timeMinJ > timeMinI) {
                var minRtWidth = Math.Min(rtWidthI, rtWidthJ);
                var maxOverlapI = timeMaxI - timeMinJ;
                if (maxOverlapI < minRtWidth * 0.8f) {
                    return true;
                }
            }

            if (timeMaxI > timeMaxJ
                && timeMaxJ > timeMinI
                && timeMinI > timeMinJ) {
                var minRtWidth = Math.Min(rtWidthI, rtWidthJ);
                var maxOverlapJ = timeMaxJ - timeMinI;
                if (maxOverlapJ < minRtWidth * 0.8f) {
                    return true;
                }
            }

            var imsWidthI = imsIndMaxI - imsIndMinI;
            var imsWidthJ = imsIndMaxJ - imsIndMinJ;

            if (imsIndMaxJ > imsIndMaxI
                && imsIndMaxI > imsIndMinJ
                && imsIndMinJ > imsIndMinI) {
                var minImsWidth = Math.Min(imsWidthI, imsWidthJ);
                var maxOverlapI = imsIndMaxI - imsIndMinJ;
                if (maxOverlapI < minImsWidth * 0.8f) {
                    return true;
                }
            }

            if (imsIndMaxI > imsIndMaxJ
                && imsIndMaxJ > imsIndMinI
                && imsIndMinI > imsIndMinJ) {
                var minImsWidth = Math.Min(imsWidthI, imsWidthJ);
                var maxOverlapJ = imsIndMaxJ - imsIndMinI;
                if (maxOverlapJ < minImsWidth * 0.8f) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Bucket k holds the positions of clusters with charge minCharge + k. For example, with
        /// charges 1–4 a charge-3 cluster goes to bucket 2. A charge outside the range throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static int[][] SortIsotopeClusterIndicesByCharge(int minCharge, int maxCharge,
            IsotopeClusterTims[] isotopeClusters) {
            var maxCharge1 = maxCharge - minCharge + 1;
            var isotopeClusterIndices = new List<int>[maxCharge1];
            for (var j = 0; j < maxCharge1; j++) {
                isotopeClusterIndices[j] = new List<int>();
            }

            for (var i = 0; i < isotopeClusters.Length; i++) {
                var cluster = isotopeClusters[i];
                isotopeClusterIndices[cluster.Charge - minCharge].Add(i);
            }

            var isotopeClusterIndicesArr = new int[maxCharge1][];
            for (var j = 0; j < maxCharge1; j++) {
                isotopeClusterIndicesArr[j] = isotopeClusterIndices[j].ToArray();
            }

            return isotopeClusterIndicesArr;
        }

        /// <summary>
        /// Stores the best correlation against the theoretical pattern and the offset at which it
        /// was reached.
        /// </summary>
        internal static void FitIsotopeClusterDistribution(IsotopeCluster ic, double[] centerMz, double[] intensities) {
            FitIsotopeClusterDistribution(ic.Members, ic.Charge, centerMz, intensities, out var maxCorr,
                out var maxCorrInd);
            ic.IsotopeCorrelation = maxCorr;
            ic.IsotopePatternStart = maxCorrInd;
        }

        /// <summary>
        /// Row 0 of the observed pattern holds the masses and row 1 the intensities. The
        /// theoretical average pattern is built from the first mass, and NumUtils.Fit returns the
        /// offset with the best correlation.
        /// </summary>
        private static void FitIsotopeClusterDistribution(int[] members, int charge, double[] centerMz,
            double[] intensities, out double maxCorr, out int maxCorrInd) {
            var isotopePattern = Deisotoping.GetIsotopePattern(members, charge, centerMz, intensities);
            var isotopeIntensities = isotopePattern[1];
            var massOfFirst = isotopePattern[0][0];
            var theoreticalIsotopePattern = MolUtil.GetAverageIsotopePattern(massOfFirst, true);
            maxCorrInd = NumUtils.Fit(theoreticalIsotopePattern[1], isotopeIntensities, out maxCorr);
        }

        /// <summary>
        /// Afterwards the result lists and peakCache are null, so the instance cannot run
        /// FindIsotopeClusters again.
        /// </summary>
        public void Dispose() {
            if (resultClusterCharges != null) {
                resultClusterCharges.Clear();
                resultClusterCharges = null;
            }

            if (resultClusters != null) {
                resultClusters.Clear();
                resultClusters = null;
            }

            if (tmpCorr != null) {
                for (var i = 0; i < tmpCorr.Length; i++) {
                    tmpCorr[i] = null;
                }

                tmpCorr = null;
            }

            if (tmpx != null) {
                for (var i = 0; i < tmpx.Length; i++) {
                    tmpx[i] = null;
                }

                tmpx = null;
            }

            tmpIntens = null;
            tmpMasses = null;
            tmpPeaks = null;
            if (peakCache != null) {
                peakCache.Dispose();
                peakCache = null;
            }
        }

        // Convert reduced (inverse) ion mobility K0 [Vs/cm²] to CCS [Angström²] (Mason–Schamp)
        internal static double Transform(double oneOverK0, int charge, double mIon) {
            // Inverts 1/K0 to K0 and passes fixed values for the gas mass and the temperature.
            return K0ToCcs(1 / oneOverK0, charge, mIon, 28.0134, 305.0);
        }

        /// <summary>
        ///     Mason–Schamp conversion of a reduced ion mobility to a collision cross section.
        /// </summary>
        private static double K0ToCcs(double k0, int charge, double mIon, double mGas, double temp) {
            // This is the reduced mass of ion and gas; for example mIon 1000 and mGas 28 give
            // about 27.24.
            var mu = (mIon * mGas) / (mIon + mGas);
            return ccsConversionFactor * charge / (Math.Sqrt(mu * temp) * k0);
        }

        /// <summary>
        /// Charges 1, 2 and 3 have their own slopes; every other charge, including 0 or negative,
        /// uses the default.
        /// </summary>
        public static double GetSlope(int charge) {
            switch (charge) {
                case 1:
                    return 961.5384615384617;
                case 2:
                    return 1315.7894736842104;
                case 3:
                    return 1515.1515151515152;
                default:
                    return 1562.4999999999998;
            }
        }

        /// <summary>
        /// Computes alpha = atan((k0 − 0.5)·slope / mz). For example, k0 1.0 with charge 2 gives
        /// 657.89, so at mz 657.89 alpha is π/4.
        /// </summary>
        public static double AlphaFromK0(double k0, double mz, int charge) {
            var slope = GetSlope(charge);
            var tmpK0 = (k0 - 0.5) * slope;
            return Math.Atan(tmpK0 / mz);
        }


        /// <summary>
        /// Inverts AlphaFromK0 for positive mz, since atan returns values in (−π/2, π/2) where tan
        /// is its inverse.
        /// </summary>
        public static double K0FromAlpha(double alpha, double mz, int charge) {
            var slope = GetSlope(charge);
            var tmpK0 = Math.Tan(alpha) * mz;
            return tmpK0 / slope + 0.5;
        }
    }
}
