using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Data;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Features {
    /// <summary>
    /// Groups the peaks of a layer into isotope clusters: peaks that co-elute, have correlated
    /// elution profiles and lie an isotope spacing of some charge apart are linked; the linked
    /// groups are split into isotope series of one charge each, the longest series first, and the
    /// series whose intensities fit the averagine isotope pattern are kept.
    /// </summary>
    public static class Deisotoping {
        /// <summary>Spread of the isotope spacing over peptide compositions, in Da at charge 1.</summary>
        private const double spacingSpread = 0.001;

        /// <summary>
        /// Finds the clusters of peakList and stores them in it: the clusters, each peak's cluster
        /// (-1 for none), the isotope pattern start, isotope correlation, retention time and
        /// intensity of every cluster and, if sortByCharge, the cluster indices by charge. The
        /// scan ranges of the peaks come from the peak list, else from the index file at
        /// indexPath. Clusters whose most intense peak spans fewer than minLen scans are left
        /// out. The mass deficit check does not apply to NeuCode data, whose labels shift it.
        /// </summary>
        public static void FindIsotopeClusters(byte minCharge, byte maxCharge, double correlationThreshold,
            double isoCorrThres, IDeisotopable3D peakList, string dataPath, double matchTol, bool matchTolInPpm,
            string indexPath, bool isNeucode, double isotopeValleyFactor, bool sortByCharge,
            bool checkMassDeficit = true, int minLen = 1, bool isDia = false) {
            checkMassDeficit &= !isNeucode;
            double[] centerMz = peakList.CenterMz;
            double[] intensities = peakList.Intensities;
            int[] minRtInds = peakList.MinRtIndsTmp;
            int[] maxRtInds = peakList.MaxRtIndsTmp;
            double[] minTimes = peakList.MinTimes;
            double[] maxTimes = peakList.MaxTimes;
            if (minRtInds == null || maxRtInds == null || minTimes == null || maxTimes == null) {
                MsUtil.ReadData(out _, out _, out _, out minTimes, out maxTimes, out minRtInds, out maxRtInds, indexPath,
                    isNeucode, out _, out _);
            }
            var peaks = new Dictionary<int, Peak>();
            Peak GetPeak(int i) {
                if (!peaks.TryGetValue(i, out Peak p)) {
                    peaks.Add(i, p = peakList.GetPeak(i));
                }
                return p;
            }
            string tmpClusterFile = dataPath + Suffix.tmpClusters;
            int nClusters = CalcClusterIndices(centerMz, minRtInds, maxRtInds, GetPeak, peaks, minCharge, maxCharge,
                correlationThreshold, matchTol, matchTolInPpm, tmpClusterFile, checkMassDeficit);
            List<int[]> clusterInd = ReadTmpClusters(tmpClusterFile, nClusters);
            File.Delete(tmpClusterFile);
            var clusterCharges = new List<byte>(new byte[clusterInd.Count]);
            // Clusters of unknown charge are split until a pass changes nothing; clusters of a
            // charge out of range are dropped.
            while (true) {
                var nextInd = new List<int[]>();
                var nextCharges = new List<byte>();
                int changes = 0;
                for (int i = 0; i < clusterInd.Count; i++) {
                    if (clusterCharges[i] > 0) {
                        nextInd.Add(clusterInd[i]);
                        nextCharges.Add(clusterCharges[i]);
                        continue;
                    }
                    int[][] parts = SplitIsotopeCluster(clusterInd[i], out byte charge, centerMz, intensities, GetPeak,
                        minCharge, maxCharge, correlationThreshold, isotopeValleyFactor, matchTol, matchTolInPpm,
                        checkMassDeficit);
                    changes++;
                    for (int f = 0; f < parts.Length; f++) {
                        if (parts[f].Length > 1 && (f > 0 || charge > 0)) {
                            nextInd.Add(parts[f]);
                            nextCharges.Add(f == 0 ? charge : (byte) 0);
                        }
                    }
                }
                clusterInd = nextInd;
                clusterCharges = nextCharges;
                if (changes == 0) {
                    break;
                }
            }
            int[] valid = FilterClusters(clusterInd, clusterCharges, centerMz, intensities, isoCorrThres);
            valid = valid.Where(i => ClusterLength(clusterInd[i], intensities, minRtInds, maxRtInds) >= minLen).ToArray();
            clusterInd = clusterInd.SubList(valid);
            clusterCharges = clusterCharges.SubList(valid);
            var cindices = new int[centerMz.Length];
            for (int i = 0; i < cindices.Length; i++) {
                cindices[i] = -1;
            }
            for (int i = 0; i < clusterInd.Count; i++) {
                foreach (int m in clusterInd[i]) {
                    cindices[m] = i;
                }
            }
            peakList.IsotopeClusterIndices = cindices;
            peakList.CreateIsotopeClusters(clusterInd, clusterCharges);
            LinearInterpolator scanToTime = GetScanToTime(minRtInds, maxRtInds, minTimes, maxTimes);
            for (int i = 0; i < clusterInd.Count; i++) {
                IsotopeCluster ic = peakList.GetIsotopeCluster(i);
                FitIsotopeClusterDistribution(ic, centerMz, intensities);
                SetRetentionTimes(ic, GetPeak, minTimes, maxTimes, scanToTime);
            }
            if (sortByCharge) {
                peakList.SetIsoClusterIdsByCharge(SortIsotopeClusterIndicesByCharge(minCharge, maxCharge, peakList));
            }
            peakList.PrecalcIntensities();
        }

        /// <summary>Scans spanned by the most intense peak of the cluster.</summary>
        private static int ClusterLength(int[] members, double[] intensities, int[] minRtInds, int[] maxRtInds) {
            int best = members[0];
            foreach (int m in members) {
                if (intensities[m] > intensities[best]) {
                    best = m;
                }
            }
            return maxRtInds[best] - minRtInds[best] + 1;
        }

        /// <summary>
        /// Time of each scan as the peaks' first and last scans and times give it, linear between
        /// the scans known.
        /// </summary>
        private static LinearInterpolator GetScanToTime(int[] minRtInds, int[] maxRtInds, double[] minTimes, double[] maxTimes) {
            var map = new SortedDictionary<int, double>();
            for (int i = 0; i < minRtInds.Length; i++) {
                map[minRtInds[i]] = minTimes[i];
                map[maxRtInds[i]] = maxTimes[i];
            }
            if (map.Count == 0) {
                return new LinearInterpolator(0);
            }
            return new LinearInterpolator(map.Keys.Select(k => (double) k).ToArray(), map.Values.ToArray());
        }

        /// <summary>
        /// Apex time of the summed smoothed profiles of the members, the time range of the members
        /// and the width at half maximum of the summed profile.
        /// </summary>
        private static void SetRetentionTimes(IsotopeCluster ic, Func<int, Peak> getPeak, double[] minTimes,
            double[] maxTimes, LinearInterpolator scanToTime) {
            var profile = new SortedDictionary<int, double>();
            double rtMin = double.MaxValue, rtMax = double.MinValue;
            foreach (int m in ic.Members) {
                Peak p = getPeak(m);
                for (int j = 0; j < p.Count; j++) {
                    profile.TryGetValue(p.ScanIndices[j], out double v);
                    profile[p.ScanIndices[j]] = v + p.SmoothIntensities[j];
                }
                rtMin = Math.Min(rtMin, minTimes[m]);
                rtMax = Math.Max(rtMax, maxTimes[m]);
            }
            double[] times = profile.Keys.Select(s => scanToTime.Get(s)).ToArray();
            double[] values = profile.Values.ToArray();
            ic.RetentionTime = times[values.MaxInd()];
            ic.RetentionTimeMin = rtMin;
            ic.RetentionTimeMax = rtMax;
            ic.RetentionTimeFwhm = LabelAssembly.CalcFwhm(times, values);
        }

        /// <summary>
        /// Links every peak to the lower peaks at most 1.03 below it that pass the scan-range,
        /// mass-difference and profile-correlation checks, and writes the connected groups to
        /// clusterTmpFile. Returns the number of groups written.
        /// </summary>
        private static unsafe int CalcClusterIndices(double[] centerMz, int[] minRtInds, int[] maxRtInds,
            Func<int, Peak> getPeak, Dictionary<int, Peak> peakCache, byte minCharge, byte maxCharge,
            double correlationThreshold, double matchTol, bool matchTolInPpm, string clusterTmpFile,
            bool checkMassDeficit) {
            int[] order = centerMz.Order();
            double[] orderedMz = centerMz.SubArray(order);
            int n = orderedMz.Length;
            var nl = new NeighbourList();
            BinaryWriter sw = FileUtils.GetBinaryWriter(clusterTmpFile);
            int nClusters = 0;
            fixed (double* mzPtr = orderedMz) {
                for (int i = 0; i < n; i++) {
                    double currentMz = mzPtr[i];
                    double tolDa = matchTolInPpm ? matchTol * currentMz * 1e-6 : matchTol;
                    int oi = order[i];
                    int nextInd = CeilIndex(mzPtr, currentMz - 1.03, n);
                    for (int j = nextInd; j < i; j++) {
                        int oj = order[j];
                        var massDiff = (float) (currentMz - mzPtr[j]);
                        if (InvalidMassDiff(massDiff, maxCharge) ||
                            InvalidRtRanges(minRtInds[oi], maxRtInds[oi], minRtInds[oj], maxRtInds[oj]) ||
                            !FitsMassDifference(massDiff, tolDa * tolDa, minCharge, maxCharge, currentMz, checkMassDeficit)) {
                            continue;
                        }
                        if (CalcCorrelation(getPeak(oi), getPeak(oj)) >= correlationThreshold) {
                            nl.Add(oj, oi);
                        }
                    }
                    // Peaks more than 1.1 below the current one take part in no later comparison.
                    if (i % 1000 == 999) {
                        foreach (int k in peakCache.Keys.Where(k => centerMz[k] < currentMz - 1.1).ToArray()) {
                            peakCache.Remove(k);
                        }
                        CalcClusters(nl, sw, ref nClusters, currentMz - 2.2, n, centerMz);
                    }
                }
            }
            CalcClusters(nl, sw, ref nClusters, double.MaxValue, n, centerMz);
            sw.Close();
            peakCache.Clear();
            return nClusters;
        }

        /// <summary>
        /// True rejects the pair: scan ranges that do not overlap, widths that differ more than
        /// fourfold, or staggered ranges overlapping by less than 80% of the narrower width.
        /// </summary>
        private static bool InvalidRtRanges(int minI, int maxI, int minJ, int maxJ) {
            if (minI > maxJ || minJ > maxI) {
                return true;
            }
            int widthI = maxI - minI, widthJ = maxJ - minJ;
            if (widthI > 4 * widthJ + 1 || widthJ > 4 * widthI + 1) {
                return true;
            }
            bool containing = minI <= minJ && maxI >= maxJ || minJ <= minI && maxJ >= maxI;
            int overlap = Math.Min(maxI, maxJ) - Math.Max(minI, minJ);
            return !containing && overlap < 0.8 * Math.Min(widthI, widthJ);
        }

        /// <summary>
        /// Cosine similarity of the smoothed profiles over the scans of both peaks, a scan missing
        /// in one counting as zero there.
        /// </summary>
        public static double CalcCorrelation(GenericPeak p1, GenericPeak p2) {
            double s11 = 0, s22 = 0, s12 = 0;
            int i = 0, j = 0;
            while (i < p1.Count || j < p2.Count) {
                int a = i < p1.Count ? p1.ScanIndices[i] : int.MaxValue;
                int b = j < p2.Count ? p2.ScanIndices[j] : int.MaxValue;
                double x = a <= b ? p1.SmoothIntensities[i] : 0;
                double y = b <= a ? p2.SmoothIntensities[j] : 0;
                s11 += x * x;
                s22 += y * y;
                s12 += x * y;
                if (a <= b) i++;
                if (b <= a) j++;
            }
            return s11 > 0 && s22 > 0 ? s12 / Math.Sqrt(s11 * s22) : 0;
        }

        /// <summary>First position whose value is at least value; n when there is none.</summary>
        public static unsafe int CeilIndex(double* x, double value, int n) {
            int lo = 0, hi = n;
            while (lo < hi) {
                int mid = (lo + hi) / 2;
                if (x[mid] < value) {
                    lo = mid + 1;
                } else {
                    hi = mid;
                }
            }
            return lo;
        }

        /// <summary>
        /// True when two peaks this far apart cannot be neighbours in an isotope pattern: more than
        /// 1.03 apart, or closer than a little below the spacing at the highest charge.
        /// </summary>
        public static bool InvalidMassDiff(float massDiff, byte maxCharge) {
            return massDiff > 1.03 || massDiff < 0.95 * MolUtil.isotopePatternDiff / maxCharge;
        }

        /// <summary>
        /// True when the difference is one isotope spacing at some charge of the range, within
        /// twice the match tolerance (given squared, in Da) plus the spread of the spacing; with
        /// checkMassDeficit the mass at that charge must also have a peptide-like mass deficit.
        /// </summary>
        public static bool FitsMassDifference(float massDiff, double matchTolInDaltonSquared, byte minCharge,
            byte maxCharge, double mz, bool checkMassDeficit) {
            for (int charge = minCharge; charge <= maxCharge; charge++) {
                double allowed = 2 * Math.Sqrt(matchTolInDaltonSquared) + spacingSpread / charge;
                if (Math.Abs(massDiff - MolUtil.isotopePatternDiff / charge) > allowed) {
                    continue;
                }
                if (!checkMassDeficit || FitsMassDeficit((mz - Molecule.massProton) * charge)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A peptide's mass lies close to the line of average peptide masses: within 0.2 Da plus
        /// 0.1 mDa per Da of it.
        /// </summary>
        public static bool FitsMassDeficit(double mass) {
            return Math.Abs(MolUtil.GetMassDeficit(mass)) <= 0.2 + 1e-4 * mass;
        }

        /// <summary>
        /// Writes the groups of the neighbour list whose members all lie below maxMz, each as an
        /// int array, and takes them out of the list. maxIndex bounds the peak indices of the
        /// groups written.
        /// </summary>
        public static void CalcClusters(NeighbourList nl, BinaryWriter sw, ref int nClusters, double maxMz,
            int maxIndex, double[] centerMz) {
            foreach (int k in nl.Keys) {
                if (!nl.Contains(k) || centerMz[k] >= maxMz || k >= maxIndex) {
                    continue;
                }
                int[] cluster = nl.RemoveCluster(k);
                if (cluster.Any(c => centerMz[c] >= maxMz || c >= maxIndex)) {
                    foreach (int[] pair in Chain(cluster)) {
                        nl.Add(pair[0], pair[1]);
                    }
                    continue;
                }
                FileUtils.Write(cluster, sw);
                nClusters++;
            }
        }

        /// <summary>Links that keep the members connected when a group has to go back into the list.</summary>
        private static IEnumerable<int[]> Chain(int[] members) {
            for (int i = 1; i < members.Length; i++) {
                yield return new[] {members[i - 1], members[i]};
            }
        }

        public static List<int[]> ReadTmpClusters(string tmpClusterFile, int nClusters) {
            var result = new List<int[]>(nClusters);
            BinaryReader reader = FileUtils.GetBinaryReader(tmpClusterFile);
            for (int i = 0; i < nClusters; i++) {
                result.Add(FileUtils.ReadInt32Array(reader));
            }
            reader.Close();
            return result;
        }

        /// <summary>
        /// Splits a group into its longest isotope series and the rest; the charge of the series
        /// goes to resultCharge. Ties go to the higher charge and the earlier start.
        /// </summary>
        private static int[][] SplitIsotopeCluster(int[] m, out byte resultCharge, double[] centerMz,
            double[] intensities, Func<int, Peak> getPeak, byte minCharge, byte maxCharge, double correlationThreshold,
            double isotopeValleyFactor, double matchTol, bool matchTolInPpm, bool checkMassDeficit) {
            int ml = m.Length;
            var corr = new double[ml][];
            for (int i = 0; i < ml; i++) {
                corr[i] = new double[i];
                for (int j = 0; j < i; j++) {
                    corr[i][j] = CalcCorrelation(getPeak(m[i]), getPeak(m[j]));
                }
            }
            double[] masses = centerMz.SubArray(m);
            double[] intens = intensities.SubArray(m);
            int[] best = new int[0];
            resultCharge = 0;
            for (byte charge = maxCharge; charge >= minCharge && charge > 0; charge--) {
                for (int ix = 0; ix < ml; ix++) {
                    int[] mx = GetMatches(charge, ix, correlationThreshold, corr, masses, intens, isotopeValleyFactor,
                        matchTol, matchTolInPpm, MolUtil.isotopePatternDiff, checkMassDeficit);
                    if (mx.Length > best.Length) {
                        best = mx;
                        resultCharge = charge;
                    }
                }
            }
            if (best.Length < 2) {
                resultCharge = 0;
                return new int[0][];
            }
            best = best.UniqueValues();
            return best.Length < ml ? new[] {m.SubArray(best), m.SubArray(best.Complement(ml))} : new[] {m};
        }

        /// <summary>
        /// The positions of the isotope series of the given charge through position ix: from ix
        /// up and down, each step takes the peak one spacing further that correlates with the
        /// last one taken. A step stops at a valley: where intensities had been falling and the
        /// next peak rises above isotopeValleyFactor times the last. With checkMassDeficit the
        /// series is only ix unless its lowest mass has a peptide-like mass deficit.
        /// </summary>
        public static int[] GetMatches(byte charge, int ix, double correlationThreshold, double[][] corr,
            double[] masses, double[] intens, double isotopeValleyFactor, double matchTol, bool matchTolInPpm,
            double isotopePatternDiff, bool checkMassDeficit) {
            var result = new List<int> {ix};
            foreach (int direction in new[] {1, -1}) {
                int cur = ix;
                bool falling = false;
                while (true) {
                    double target = masses[cur] + direction * isotopePatternDiff / charge;
                    double tol = 2 * (matchTolInPpm ? matchTol * target * 1e-6 : matchTol) + spacingSpread / charge;
                    int next = -1;
                    for (int k = 0; k < masses.Length; k++) {
                        if (k == cur || result.Contains(k) || Math.Abs(masses[k] - target) > tol) {
                            continue;
                        }
                        double c = k > cur ? corr[k][cur] : corr[cur][k];
                        if (c >= correlationThreshold && (next < 0 || Math.Abs(masses[k] - target) < Math.Abs(masses[next] - target))) {
                            next = k;
                        }
                    }
                    if (next < 0 || falling && intens[next] > isotopeValleyFactor * intens[cur]) {
                        break;
                    }
                    falling |= intens[next] < intens[cur];
                    result.Add(next);
                    cur = next;
                }
            }
            result.Sort((a, b) => masses[a].CompareTo(masses[b]));
            if (checkMassDeficit && !FitsMassDeficit((masses[result[0]] - Molecule.massProton) * charge)) {
                return new[] {ix};
            }
            return result.ToArray();
        }

        /// <summary>
        /// Indices of the clusters whose isotope intensities correlate with the averagine pattern
        /// of their mass at least isoCorrThres.
        /// </summary>
        public static int[] FilterClusters(IList<int[]> clusterInd, IList<byte> clusterCharges, double[] centerMz,
            double[] intensities, double isoCorrThres) {
            var result = new List<int>();
            for (int i = 0; i < clusterInd.Count; i++) {
                double[][] pattern = GetIsotopePattern(clusterInd[i], clusterCharges[i], centerMz, intensities);
                double[] theor = MolUtil.GetAverageIsotopePattern(pattern[0][0], true)[1];
                NumUtils.Fit(theor, pattern[1], out double corr);
                if (corr >= isoCorrThres) {
                    result.Add(i);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// The members in ascending m/z: [0] their neutral masses at the charge, [1] their
        /// intensities.
        /// </summary>
        public static double[][] GetIsotopePattern(int[] members, int charge, double[] centerMz, double[] intensities) {
            int[] o = centerMz.SubArray(members).Order();
            int[] sorted = members.SubArray(o);
            return new[] {
                sorted.Select(m => (centerMz[m] - Molecule.massProton) * charge).ToArray(),
                sorted.Select(m => intensities[m]).ToArray()
            };
        }

        /// <summary>
        /// Sets the isotope pattern start and the isotope correlation of the cluster from the fit
        /// of its intensities to the averagine pattern of its first member's mass.
        /// </summary>
        public static void FitIsotopeClusterDistribution(IsotopeCluster ic, double[] centerMz, double[] intensities) {
            double[][] pattern = GetIsotopePattern(ic.Members, ic.Charge, centerMz, intensities);
            double[] theor = MolUtil.GetAverageIsotopePattern(pattern[0][0], true)[1];
            ic.IsotopePatternStart = NumUtils.Fit(theor, pattern[1], out double corr);
            ic.IsotopeCorrelation = corr;
        }

        /// <summary>
        /// The intensity of the whole isotope pattern of a peptide of the given mass, estimated
        /// from the intensities seen at the given isotope indices: their sum over the share of the
        /// averagine pattern they cover.
        /// </summary>
        public static double CalcIntensity(double mass, IList<double> intensities, IList<int> isotopeIndices) {
            double[] theor = MolUtil.GetAverageIsotopePattern(mass, true)[1];
            double seen = 0, share = 0;
            for (int i = 0; i < intensities.Count; i++) {
                int iso = isotopeIndices[i];
                if (iso < 0 || iso >= theor.Length) {
                    continue;
                }
                seen += intensities[i];
                share += theor[iso];
            }
            return share > 0 ? seen / share : intensities.Sum();
        }

        /// <summary>
        /// Row j holds the indices of the clusters of charge minCharge + j; clusters of other
        /// charges are left out.
        /// </summary>
        public static int[][] SortIsotopeClusterIndicesByCharge(int minCharge, int maxCharge, IDeisotopable3D peakList) {
            var rows = new List<int>[maxCharge - minCharge + 1];
            for (int j = 0; j < rows.Length; j++) {
                rows[j] = new List<int>();
            }
            for (int i = 0; i < peakList.IsotopeClusterCount; i++) {
                int charge = peakList.GetIsotopeCluster(i).Charge;
                if (charge >= minCharge && charge <= maxCharge) {
                    rows[charge - minCharge].Add(i);
                }
            }
            return rows.Select(r => r.ToArray()).ToArray();
        }

        /// <summary>
        /// Sets the intensity of every cluster to the summed intensity of its members, read from
        /// intensities or, where these are missing, from the peaks.
        /// </summary>
        public static void PrecalcIntensities(int count, Func<int, IsotopeCluster> getIsotopeCluster,
            double[] intensities, Func<HashSet<int>, Dictionary<int, GenericPeak>> getPeaks) {
            Dictionary<int, GenericPeak> peaks = null;
            if (intensities == null) {
                var all = new HashSet<int>();
                for (int i = 0; i < count; i++) {
                    all.UnionWith(getIsotopeCluster(i).Members);
                }
                peaks = getPeaks(all);
            }
            for (int i = 0; i < count; i++) {
                IsotopeCluster ic = getIsotopeCluster(i);
                double sum = 0;
                foreach (int m in ic.Members) {
                    sum += intensities?[m] ?? ((peaks[m] as Peak)?.Intensity ?? 0);
                }
                ic.Intensity = sum;
            }
        }
    }
}
