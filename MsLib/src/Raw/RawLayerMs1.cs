/*
 * Exposes the MS1 scans of a RawFileLayer as a RawLayer, optionally restricted to a list of scan
 * indices, so that layer position j maps to raw scan indices[j]. Every per-scan query goes through
 * Raw before reaching the file. Spectra are read through the base class buffer. When a resolution
 * is set, Reduce merges neighbouring peaks into intensity-weighted centroids. A NaN resolution,
 * which the shorter constructors pass, turns the reduction off.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Ms;

namespace MsLib.Raw {
    /// <summary>
    /// The MS1 scans of a raw file, or a subset of them. With a resolution given, peaks closer
    /// than it are merged, which simulates a lower-resolution measurement (in mDa if inMda, else
    /// as m/z over resolving power).
    /// </summary>
    public class RawLayerMs1 : RawLayer {
        private readonly RawFileLayer rawFile;
        private readonly int[] indices;
        /// <summary>
        /// NaN means no merging; otherwise the value is a width in mDa when inMda is set, and a
        /// resolving power when it is not.
        /// </summary>
        private readonly double resolution;
        private readonly bool inMda;

        public RawLayerMs1(RawFileLayer rawFile) : this(rawFile, null, double.NaN, false) { }
        public RawLayerMs1(RawFileLayer rawFile, int[] indices) : this(rawFile, indices, double.NaN, false) { }
        public RawLayerMs1(RawFileLayer rawFile, double resolution, bool inMda) : this(rawFile, null, resolution, inMda) { }

        public RawLayerMs1(RawFileLayer rawFile, int[] indices, double resolution, bool inMda) {
            this.rawFile = rawFile;
            this.indices = indices;
            this.resolution = resolution;
            this.inMda = inMda;
        }

        public RawFileLayer RawFileLayer => rawFile;
        /// <summary>
        /// Maps a layer position to a raw MS1 index; this is the identity when indices is null.
        /// </summary>
        private int Raw(int j) => indices?[j] ?? j;
        public override int Count => indices?.Length ?? rawFile.Ms1Count;
        public override int MassRangeCount => rawFile.Ms1MassRangeCount;

        public override double[] GetMassRange(int i) {
            rawFile.GetMs1MassRange(Raw(i), out double min, out double max);
            return new[] { min, max };
        }

        public override Spectrum GetSpectrum(int j, bool readCentroids) {
            return GetBuffered(j, k => Reduce(rawFile.GetMs1Spectrum(Raw(k), readCentroids)));
        }

        /// <summary>
        /// Sums mass times intensity, and intensity, over a group of peaks while each next peak
        /// lies within width of the previous one. A group closes when the gap reaches width.
        /// Example with inMda and resolution 10 (width 0.01): peaks 500.000 (I 1), 500.005 (I 3)
        /// and 500.020 (I 2) give 500.00375 with I 4, and 500.020 with I 2.
        /// </summary>
        private Spectrum Reduce(Spectrum s) {
            // An empty spectrum is returned as it is, because the code below reads the first peak
            // unconditionally.
            if (double.IsNaN(resolution) || s.Count == 0) {
                return s;
            }
            var masses = new List<double>();
            var intensities = new List<float>();
            double sumMi = s.Masses[0] * s.Intensities[0];
            double sumI = s.Intensities[0];
            double last = s.Masses[0];
            // The loop runs one step past the last peak (i == Count) so that the group still open
            // at the end is emitted.
            for (int i = 1; i <= s.Count; i++) {
                // In resolving-power mode the width scales with the previous peak's mass; for
                // example, it is 0.01 at m/z 500 with resolution 50000.
                double width = inMda ? resolution * 1e-3 : last / resolution;
                if (i < s.Count && s.Masses[i] - last < width) {
                    sumMi += s.Masses[i] * s.Intensities[i];
                    sumI += s.Intensities[i];
                } else {
                    // With zero summed intensity the group is placed at the last peak's mass,
                    // which avoids dividing by zero.
                    masses.Add(sumI > 0 ? sumMi / sumI : last);
                    intensities.Add((float) sumI);
                    if (i < s.Count) {
                        sumMi = s.Masses[i] * s.Intensities[i];
                        sumI = s.Intensities[i];
                    }
                }
                if (i < s.Count) {
                    last = s.Masses[i];
                }
            }
            return new Spectrum(masses.ToArray(), intensities.ToArray());
        }

        public override bool HasProfile(int j) => rawFile.HasMs1Profile(Raw(j));
        public override byte GetMassRangeIndex(int i) => rawFile.GetMs1MassRangeIndex(Raw(i));
        public override double[] GetTimeSpan(int i) => rawFile.GetMs1TimeSpan(Raw(i));
        public override double GetTime(int i) => rawFile.GetMs1Time(Raw(i));

        public override int GetIndexFromRt(double time) {
            int ind = rawFile.GetMs1IndexFromRt(time);
            // The raw file's MS1 index is used as it is when there is no subset; otherwise it is
            // converted to a position in indices through ArrayUtils.ClosestIndex.
            return indices == null ? ind : BaseLibS.Num.ArrayUtils.ClosestIndex(indices, ind);
        }
    }
}
