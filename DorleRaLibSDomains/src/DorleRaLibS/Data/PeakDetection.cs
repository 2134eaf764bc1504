using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Base;
using MsLib.Raw;
using MsLib.Util;

namespace DorleRaLibS.Data {
    /// <summary>
    /// Finds the peaks of a layer: the centroids of each spectrum are linked over consecutive
    /// scans into m/z traces, which are smoothed, split at valleys and kept when long enough.
    /// </summary>
    public static class PeakDetection {
        public static BinaryWriter InitializeWriter(string path) {
            return FileUtils.GetBinaryWriter(path);
        }

        /// <summary>
        /// Writes the peaks and empties the list. writeIsotopeCluster puts the m/z bounds of each
        /// peak into the index, as the NeuCode isotope clustering reads them.
        /// </summary>
        public static void Write(List<WritablePeak> peaks, BinaryWriter writer, BinaryWriter writerI,
            BinaryWriter writerT1, BinaryWriter writerT2, bool writeIsotopeCluster) {
            foreach (WritablePeak p in peaks) {
                p.WritePeak(writer, writerI, writerT1, writerT2, writeIsotopeCluster, 0, 0);
            }
            peaks.Clear();
        }

        /// <summary>
        /// Detects the peaks of every spectrum of the layer within the group's time range and
        /// writes them to path, their index to path + "i" (with m/z bounds if hasMassBounds) and,
        /// if writeProfiles, their profiles and centroids to path + "_t1" and path + "_t2".
        /// Traces are split at valleys if splitPeaks. DIA layers use the DIA minimum peak length,
        /// MS2 layers the MS2 intensity threshold.
        /// </summary>
        public static void Detect(BasicGroupParams param, RawLayer rawLayer, string path, bool writeProfiles,
            bool splitPeaks, bool hasMassBounds, bool isDia, bool isMs2) {
            BinaryWriter writer = InitializeWriter(path);
            BinaryWriter writerI = InitializeWriter(path + Suffix.I);
            BinaryWriter writerT1 = writeProfiles ? InitializeWriter(path + Suffix.t1) : null;
            BinaryWriter writerT2 = writeProfiles ? InitializeWriter(path + Suffix.t2) : null;
            writerI.Write(0);
            int count = 0;
            var buffer = new List<WritablePeak>();
            int minLen = Math.Max(1, isDia ? param.DiaMinPeakLen : param.MinPeakLen);
            double threshold = isMs2 ? param.IntensityThresholdMs2 : param.IntensityThresholdMs1;
            var tracer = new TraceBuilder(param.CentroidMatchTol, param.CentroidMatchTolInPpm, param.GapScans);
            void Emit(Trace t) {
                foreach (Peak p in ToPeaks(t, splitPeaks, param.ValleyFactor, param.AdvancedPeakSplitting, minLen,
                    param.IntensityDetermination1, rawLayer)) {
                    buffer.Add(new WritablePeak(p, rawLayer));
                    count++;
                }
                if (buffer.Count >= 10000) {
                    Write(buffer, writer, writerI, writerT1, writerT2, hasMassBounds);
                }
            }
            for (int s = 0; s < rawLayer.Count; s++) {
                double t = rawLayer.GetTime(s);
                if (!double.IsNaN(param.MinTime) && t < param.MinTime || !double.IsNaN(param.MaxTime) && t > param.MaxTime) {
                    continue;
                }
                bool readCentroids = param.UseMs1Centroids || !rawLayer.HasProfile(s);
                Spectrum spec = rawLayer.GetSpectrum(s, readCentroids);
                Ms1CentroidList centroids = DetectPeaks(spec, double.NaN, double.NaN,
                    readCentroids ? SignalType.Centroid : SignalType.Profile, readCentroids, threshold,
                    param.CentroidHalfWidth, param.CentroidHalfWidthInPpm, param.CentroidPosition1);
                foreach (Trace closed in tracer.AddScan(s, centroids)) {
                    Emit(closed);
                }
            }
            foreach (Trace closed in tracer.CloseAll()) {
                Emit(closed);
            }
            Write(buffer, writer, writerI, writerT1, writerT2, hasMassBounds);
            writerI.Seek(0, SeekOrigin.Begin);
            writerI.Write(count);
            writer.Close();
            writerI.Close();
            writerT1?.Close();
            writerT2?.Close();
        }

        /// <summary>
        /// The centroids of a spectrum with intensity above intensityThreshold, within minMz and
        /// maxMz where these are not NaN. Profile data is centroided (unless readCentroids): every
        /// local maximum becomes a centroid spanning the points down to the minima on either side,
        /// at the m/z the centroid position asks for. Points of centroided data are taken as they
        /// are, spanning the centroid half width.
        /// </summary>
        public static Ms1CentroidList DetectPeaks(Spectrum spec, double minMz, double maxMz, SignalType type,
            bool readCentroids, double intensityThreshold, double centroidHalfWidth, bool centroidHalfWidthInPpm,
            CentroidPosition centroidPosition) {
            double[] m = spec.Masses;
            float[] y = spec.Intensities;
            var mz = new List<double>();
            var lo = new List<double>();
            var hi = new List<double>();
            var intens = new List<float>();
            bool profile = type == SignalType.Profile && !readCentroids;
            for (int i = 0; i < m.Length; i++) {
                int left = i, right = i, apex = i;
                if (profile) {
                    if (y[i] <= 0 || i > 0 && y[i - 1] > y[i] || i + 1 < m.Length && y[i + 1] >= y[i]) {
                        continue;
                    }
                    while (left > 0 && y[left - 1] > 0 && y[left - 1] < y[left]) left--;
                    while (right + 1 < m.Length && y[right + 1] > 0 && y[right + 1] < y[right]) right++;
                }
                double c = profile ? CenterMz(m, y, left, apex, right, centroidPosition) : m[i];
                if (y[apex] <= intensityThreshold || !double.IsNaN(minMz) && c < minMz || !double.IsNaN(maxMz) && c > maxMz) {
                    continue;
                }
                double hw = centroidHalfWidthInPpm ? c * centroidHalfWidth * 1e-6 : centroidHalfWidth;
                mz.Add(c);
                lo.Add(profile ? m[left] : c - hw);
                hi.Add(profile ? m[right] : c + hw);
                intens.Add(y[apex]);
            }
            return new Ms1CentroidList(mz.ToArray(), lo.ToArray(), hi.ToArray(), intens.ToArray());
        }

        /// <summary>Every local maximum of a profile spectrum, at its Gaussian apex.</summary>
        public static Ms1CentroidList DetectPeaksSimple(Spectrum spec) {
            return DetectPeaks(spec, double.NaN, double.NaN, SignalType.Profile, false, 0, 0, false, CentroidPosition.Center);
        }

        /// <summary>
        /// Mode: the m/z of the highest point. Weight: intensity-weighted mean of the points of the
        /// centroid. Center and the rest: apex of the Gaussian through the highest point and its
        /// neighbours (the highest point when a neighbour is missing).
        /// </summary>
        private static double CenterMz(double[] m, float[] y, int left, int apex, int right, CentroidPosition position) {
            switch (position) {
                case CentroidPosition.Mode:
                    return m[apex];
                case CentroidPosition.Weight: {
                    double sum = 0, w = 0;
                    for (int i = left; i <= right; i++) {
                        sum += m[i] * y[i];
                        w += y[i];
                    }
                    return sum / w;
                }
                default: {
                    if (apex == left || apex == right) {
                        return m[apex];
                    }
                    double l1 = Math.Log(y[apex - 1]), l2 = Math.Log(y[apex]), l3 = Math.Log(y[apex + 1]);
                    double x1 = m[apex - 1], x2 = m[apex], x3 = m[apex + 1];
                    double d = (x2 - x1) * (l2 - l3) - (x2 - x3) * (l2 - l1);
                    if (d == 0) {
                        return x2;
                    }
                    double v = x2 - 0.5 * ((x2 - x1) * (x2 - x1) * (l2 - l3) - (x2 - x3) * (x2 - x3) * (l2 - l1)) / d;
                    return v >= x1 && v <= x3 ? v : x2;
                }
            }
        }

        /// <summary>
        /// Splits a trace at its valleys and makes the peaks of the parts that are at least minLen
        /// scans long. The smoothed profile is a moving mean over three points.
        /// </summary>
        internal static List<Peak> ToPeaks(Trace t, bool splitPeaks, double valleyFactor, bool advancedSplitting, int minLen,
            IntensityDetermination intensityDetermination, RawLayer rawLayer) {
            var result = new List<Peak>();
            float[] smooth = ArrayUtils.SmoothMean(t.Intensities.ToArray(), 1);
            float[] orig = t.Intensities.ToArray();
            var parts = splitPeaks ? SplitAtValleys(advancedSplitting ? smooth : orig, valleyFactor) : new List<(int, int)> {(0, orig.Length)};
            foreach ((int start, int end) in parts) {
                if (end - start < minLen) {
                    continue;
                }
                var peak = new Peak(t.Mz.GetRange(start, end - start).ToArray(), t.Min.GetRange(start, end - start).Select(x => (float) x).ToArray(),
                    t.Max.GetRange(start, end - start).Select(x => (float) x).ToArray(), smooth.SubArray(start, end),
                    orig.SubArray(start, end), t.Scans.GetRange(start, end - start).ToArray(), new byte[end - start],
                    new bool[end - start], intensityDetermination) {
                    MassRangeIndex = rawLayer.GetMassRangeIndex(t.Scans[start])
                };
                result.Add(peak);
            }
            return result;
        }

        /// <summary>
        /// The parts [start, end) of a profile between its valleys. A local minimum is a valley
        /// when the lower of the highest points on its two sides is more than valleyFactor times
        /// it; the profile is cut after the minimum, and each part is split again.
        /// </summary>
        public static List<(int, int)> SplitAtValleys(IList<float> profile, double valleyFactor) {
            var result = new List<(int, int)>();
            var todo = new Stack<(int, int)>();
            todo.Push((0, profile.Count));
            while (todo.Count > 0) {
                (int start, int end) = todo.Pop();
                int cut = -1;
                double best = double.MaxValue;
                for (int i = start + 1; i < end - 1; i++) {
                    if (profile[i] > profile[i - 1] || profile[i] > profile[i + 1]) {
                        continue;
                    }
                    double leftMax = 0, rightMax = 0;
                    for (int j = start; j < i; j++) leftMax = Math.Max(leftMax, profile[j]);
                    for (int j = i + 1; j < end; j++) rightMax = Math.Max(rightMax, profile[j]);
                    double ratio = profile[i] / Math.Min(leftMax, rightMax);
                    if (Math.Min(leftMax, rightMax) > valleyFactor * profile[i] && ratio < best) {
                        best = ratio;
                        cut = i;
                    }
                }
                if (cut < 0) {
                    result.Add((start, end));
                } else {
                    todo.Push((cut + 1, end));
                    todo.Push((start, cut + 1));
                }
            }
            result.Sort();
            return result;
        }

        /// <summary>A growing m/z trace: the centroids taken so far, one per scan.</summary>
        internal class Trace {
            public readonly List<int> Scans = new List<int>();
            public readonly List<double> Mz = new List<double>();
            public readonly List<double> Min = new List<double>();
            public readonly List<double> Max = new List<double>();
            public readonly List<float> Intensities = new List<float>();
            public double LastMz => Mz[Mz.Count - 1];
            public int LastScan => Scans[Scans.Count - 1];

            public void Add(int scan, Ms1CentroidList c, int i) {
                Scans.Add(scan);
                Mz.Add(c.mzCentroid[i]);
                Min.Add(c.mzMin[i]);
                Max.Add(c.mzMax[i]);
                Intensities.Add(c.PeakIntensity[i]);
            }
        }

        /// <summary>
        /// Links centroids over scans: a centroid continues the open trace nearest in m/z within the
        /// match tolerance whose last scan is at most gapScans scans back, else it starts a trace.
        /// Each trace takes at most one centroid per scan.
        /// </summary>
        internal class TraceBuilder {
            private readonly double matchTol;
            private readonly bool matchTolInPpm;
            private readonly int gapScans;
            private List<Trace> open = new List<Trace>();

            public TraceBuilder(double matchTol, bool matchTolInPpm, int gapScans) {
                this.matchTol = matchTol;
                this.matchTolInPpm = matchTolInPpm;
                this.gapScans = Math.Max(0, gapScans);
            }

            public List<Trace> AddScan(int scan, Ms1CentroidList centroids) {
                var closed = open.Where(t => scan - t.LastScan > gapScans + 1).ToList();
                open = open.Where(t => scan - t.LastScan <= gapScans + 1).OrderBy(t => t.LastMz).ToList();
                double[] lastMz = open.Select(t => t.LastMz).ToArray();
                var taken = new Dictionary<int, int>();
                for (int i = 0; i < centroids.Count; i++) {
                    double mz = centroids.mzCentroid[i];
                    double tol = matchTolInPpm ? mz * matchTol * 1e-6 : matchTol;
                    int k = lastMz.Length == 0 ? -1 : lastMz.ClosestIndex(mz);
                    if (k < 0 || Math.Abs(lastMz[k] - mz) > tol) {
                        continue;
                    }
                    if (!taken.TryGetValue(k, out int prev) ||
                        Math.Abs(centroids.mzCentroid[prev] - lastMz[k]) > Math.Abs(mz - lastMz[k])) {
                        taken[k] = i;
                    }
                }
                var used = new HashSet<int>(taken.Values);
                foreach (var pair in taken) {
                    open[pair.Key].Add(scan, centroids, pair.Value);
                }
                for (int i = 0; i < centroids.Count; i++) {
                    if (!used.Contains(i)) {
                        var t = new Trace();
                        t.Add(scan, centroids, i);
                        open.Add(t);
                    }
                }
                return closed;
            }

            public List<Trace> CloseAll() {
                List<Trace> result = open;
                open = new List<Trace>();
                return result;
            }
        }
    }
}
