using System;
using BaseLibS.Num;

namespace DorleRaLibS.Data {
    /// <summary>
    /// A feature traced over consecutive scans: the scan index of every point, its measured
    /// intensity and its smoothed intensity. Peak holds one m/z trace, TimsPeak one trace per
    /// ion-mobility slice.
    /// </summary>
    public abstract class GenericPeak : IDisposable {
        public int[] ScanIndices { get; set; }
        public float[] OrigIntensityProfile { get; set; }
        public float[] SmoothIntensities { get; set; }

        public abstract int Count { get; }
        public abstract int FirstScanIndex { get; }
        public abstract int LastScanIndex { get; }

        /// <summary>
        /// Intensity-weighted m/z after the m/z-dependent (per mass range), intensity-dependent and,
        /// for ion mobility data, mobility-dependent corrections. intensity is the intensity the
        /// intensity-dependent correction is looked up at; NaN takes the peak's own.
        /// </summary>
        public abstract double CalcAverageMz(CubicSpline[] mzCalibrationPar, LinearInterpolator intensDepCal,
            LinearInterpolator mobilityDepCal = null, bool massRecalibrationInPpm = false, double intensity = double.NaN);

        public abstract double CalcAverageMzUncalibrated();

        /// <summary>
        /// The measured intensity at a scan index and the m/z there; NaN for both when the peak has
        /// no point in that scan.
        /// </summary>
        public abstract double GetIntensityAtScanIndex(int scanInd, out double mz);

        public float GetOriginalIntensity(int i) {
            return OrigIntensityProfile[i];
        }

        public float GetSmoothIntensity(int i) {
            return SmoothIntensities[i];
        }

        public int GetScanIndex(int i) {
            return ScanIndices[i];
        }

        public virtual void Dispose() {
            ScanIndices = null;
            OrigIntensityProfile = null;
            SmoothIntensities = null;
        }
    }
}
