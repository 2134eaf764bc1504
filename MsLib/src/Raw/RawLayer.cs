using System.Collections.Generic;
using BaseLibS.Ms;

namespace MsLib.Raw {
    /// <summary>
    /// A sequence of spectra of one raw file (MS1 scans, one DIA window, summed frames...) with
    /// their times and mass ranges. When Buffered, subclasses keep up to Capacity spectra from
    /// the last read position on in map.
    /// </summary>
    public abstract class RawLayer {
        protected readonly Dictionary<int, Spectrum> map = new Dictionary<int, Spectrum>();
        public bool Buffered { get; set; }
        public abstract int Count { get; }
        public abstract int MassRangeCount { get; }
        public abstract double[] GetMassRange(int i);
        public abstract Spectrum GetSpectrum(int j, bool readCentroids);
        public abstract bool HasProfile(int j);
        public abstract byte GetMassRangeIndex(int i);
        public abstract double[] GetTimeSpan(int i);
        public abstract double GetTime(int i);
        public abstract int GetIndexFromRt(double time);
        public virtual int Capacity => 200;

        /// <summary>Spectrum j through the buffer if Buffered, else read directly.</summary>
        protected Spectrum GetBuffered(int j, System.Func<int, Spectrum> read) {
            if (!Buffered) {
                return read(j);
            }
            if (!map.ContainsKey(j)) {
                map.Clear();
                int count = System.Math.Min(j + Capacity, Count);
                for (int k = j; k < count; k++) {
                    map.Add(k, read(k));
                }
            }
            return map[j];
        }
    }
}
