/*
 * Presents the MS1 frames of a TIMS raw file as a RawLayer. Its spectra are summed over a fixed
 * ion-mobility index range and optionally limited to an m/z window. The constructor calls Prepare
 * once to fill, per frame, the first and last frame to read and the retention time. GetSpectrum
 * passes these, together with the mobility range, resolution and m/z limits, to the raw file
 * reader through a 50-spectrum buffer. Count and GetTime come from the prepared data, while
 * profile, time span and RT lookup go straight to the raw file.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Ms;

namespace MsLib.Raw {
    /// <summary>
    /// MS1 frames of a TIMS file, each summed over an ion-mobility window.
    /// </summary>
    public class RawLayerMs1TimsWindowSummedFrames : RawLayer {
        private readonly RawFileLayer rawFile;
        private readonly int imsIndexMin;
        private readonly int imsIndexMax;
        private readonly double resolution;
        private readonly double minMz;
        private readonly double maxMz;
        private readonly int[] minRtInds;
        private readonly int[] maxRtInds;
        /// <summary>Retention time of each summed frame.</summary>
        public readonly double[] rts;

        public RawLayerMs1TimsWindowSummedFrames(RawFileLayer rawFile, int imsIndexMin, int imsIndexMax, double resolution)
            : this(rawFile, imsIndexMin, imsIndexMax, resolution, double.MinValue, double.MaxValue) { }

        public RawLayerMs1TimsWindowSummedFrames(RawFileLayer rawFile, int imsIndexMin, int imsIndexMax, double resolution,
            double minMz, double maxMz) {
            this.rawFile = rawFile;
            this.imsIndexMin = imsIndexMin;
            this.imsIndexMax = imsIndexMax;
            this.resolution = resolution;
            this.minMz = minMz;
            this.maxMz = maxMz;
            Prepare(rawFile.Ms1ScanNumbers, rawFile.Ms1Rt, out minRtInds, out maxRtInds, out rts);
        }

        /// <summary>
        /// For each MS1 frame, the first and last frame read for it (itself: the reader takes the
        /// spectrum of the first frame of a range) and its retention time.
        /// </summary>
        public static void Prepare(IList<int> ms1ScanNumbers, IList<double> ms1Rts, out int[] minRtInds,
            out int[] maxRtInds, out double[] rts) {
            int n = ms1ScanNumbers.Count;
            minRtInds = new int[n];
            maxRtInds = new int[n];
            rts = new double[n];
            // Each frame maps to a range made up of only itself. ms1ScanNumbers sets the count n,
            // and ms1Rts must have at least n entries.
            for (int i = 0; i < n; i++) {
                minRtInds[i] = i;
                maxRtInds[i] = i;
                rts[i] = ms1Rts[i];
            }
        }

        public override int Count => rts.Length;
        public override int MassRangeCount => 1;
        /// <summary>
        /// The range is the overlap of the requested m/z limits and the file's MS1 range; for
        /// example, limits 400 to 1200 on a file covering 100 to 1700 give 400 to 1200.
        /// </summary>
        public override double[] GetMassRange(int i) => new[] { Math.Max(minMz, rawFile.Ms1MassMin), Math.Min(maxMz, rawFile.Ms1MassMax) };

        public override Spectrum GetSpectrum(int j, bool readCentroids) {
            return GetBuffered(j, k => rawFile.GetMs1Spectrum(minRtInds[k], maxRtInds[k], imsIndexMin, imsIndexMax,
                readCentroids, resolution, minMz, maxMz));
        }

        public override bool HasProfile(int j) => rawFile.HasMs1Profile(j);
        public override byte GetMassRangeIndex(int i) => 0;
        public override double[] GetTimeSpan(int i) => rawFile.GetMs1TimeSpan(i);
        public override double GetTime(int i) => rts[i];
        public override int GetIndexFromRt(double time) => rawFile.GetMs1IndexFromRt(time);
        public override int Capacity => 50;
    }
}
