/*
 * Presents the ion-mobility scans of a single MS1 frame as a layer indexed by mobility scan. The
 * frame is resolved once from a retention-time value, and each spectrum read takes one mobility
 * scan of that frame with the stored resolution and m/z limits. Scan indices double as times.
 */
using System;
using BaseLibS.Ms;

namespace MsLib.Raw {
    public class RawLayerMs1Im : RawLayer {
        private readonly RawFileLayer rawFile;
        private readonly int rtIndex;
        private readonly double resolution;
        private readonly double minMz;
        private readonly double maxMz;

        public RawLayerMs1Im(RawFileLayer layer, double frameIndMin, double resolution, double minMz, double maxMz) {
            rawFile = layer;
            // The frame index is fixed here, and every member below reads that same frame.
            rtIndex = rawFile.GetMs1IndexFromRt(frameIndMin);
            this.resolution = resolution;
            this.minMz = minMz;
            this.maxMz = maxMz;
        }

        public override int Count => rawFile.Ms1MaxNumIms;
        public override int MassRangeCount => rawFile.Ms1MassRangeCount;
        public override double[] GetMassRange(int i) {
            var bounds = new double[2];
           rawFile.GetMs1MassRange(rtIndex, out bounds[0], out bounds[1]);
            return bounds;
        }

        public override Spectrum GetSpectrum(int j, bool readCentroids) {
            if (!Buffered)
            {
                return rawFile.GetMs1Spectrum(rtIndex, rtIndex, j, j, readCentroids, resolution, minMz, maxMz);
            }

            // On a miss the buffer is cleared and refilled forward from j. For example, j=450 and
            // Count=500 loads 450 to 499, so a later request for 449 reloads.
            if (!map.ContainsKey(j))
            {
                map.Clear();
                for (int i = j, jEnd = Math.Min(j + Capacity, Count); i < jEnd; i++)
                {
                    map.Add(i, rawFile.GetMs1Spectrum(rtIndex, rtIndex, i, i, readCentroids, resolution, minMz, maxMz));
                }
            }
            return map[j];
        }

        public override bool HasProfile(int j) => rawFile.HasMs1Profile(rtIndex);
        public override byte GetMassRangeIndex(int i) => rawFile.GetMs1MassRangeIndex(rtIndex);

        public override double[] GetTimeSpan(int i) {
            // Scan 3 spans 2.5 to 3.5, which agrees with GetIndexFromRt rounding.
            return new[] { i - 0.5, i + 0.5 };
        }

        public override double GetTime(int ind) => ind;

        public override int GetIndexFromRt(double time) => (int) Math.Round(time);

        public override int Capacity => 200;
    }
}
