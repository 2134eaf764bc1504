using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Ms;
using BaseLibS.Num;
using MsLib.Raw;

namespace DorleRaLibS.Data {
    /// <summary>
    /// One m/z trace over consecutive scans: per point the scan index, the centroid m/z with the
    /// m/z bounds of its centroid, the measured and the smoothed intensity. Intensity is the value
    /// the intensity determination gave when the peak was built.
    /// </summary>
    public class Peak : GenericPeak {
        public double[] MzCentroid { get; private set; }
        public float[] MzMin { get; private set; }
        public float[] MzMax { get; private set; }
        public byte[] Charges { get; private set; }
        public bool[] HasMsms { get; private set; }
        public double Intensity { get; private set; }
        /// <summary>Index of the MS1 mass range the peak was measured in; picks the m/z calibration spline.</summary>
        public byte MassRangeIndex { get; set; }
        public bool Refined { get; set; }
        public bool Flagged { get; set; }
        /// <summary>Intensity-weighted standard deviation of the calibrated centroids in ppm, set by CorrectMassesM.</summary>
        public double Jitter { get; set; } = double.NaN;

        public Peak(double[] mzCentroid, float[] mzMin, float[] mzMax, float[] smoothIntensities, float[] origIntensities,
            int[] scanIndices, byte[] charges, bool[] hasMsms,
            IntensityDetermination intensityDetermination = IntensityDetermination.Maximum) {
            MzCentroid = mzCentroid;
            MzMin = mzMin;
            MzMax = mzMax;
            SmoothIntensities = smoothIntensities;
            OrigIntensityProfile = origIntensities;
            ScanIndices = scanIndices;
            Charges = charges;
            HasMsms = hasMsms;
            Intensity = CalcIntensity(intensityDetermination);
        }

        /// <summary>
        /// Joins several traces into one: points of the same scan are summed, their centroid m/z
        /// averaged with the measured intensities as weights and their bounds widened.
        /// </summary>
        public Peak(IList<Peak> peaks, IntensityDetermination intensityDetermination) {
            var scans = new SortedDictionary<int, List<(Peak p, int j)>>();
            foreach (Peak p in peaks) {
                for (int j = 0; j < p.Count; j++) {
                    if (!scans.TryGetValue(p.ScanIndices[j], out var list)) {
                        scans.Add(p.ScanIndices[j], list = new List<(Peak, int)>());
                    }
                    list.Add((p, j));
                }
            }
            int n = scans.Count;
            ScanIndices = new int[n];
            MzCentroid = new double[n];
            MzMin = new float[n];
            MzMax = new float[n];
            SmoothIntensities = new float[n];
            OrigIntensityProfile = new float[n];
            Charges = new byte[n];
            HasMsms = new bool[n];
            int i = 0;
            foreach (var scan in scans) {
                double sum = 0, weight = 0, sumMz = 0;
                float min = float.MaxValue, max = float.MinValue, smooth = 0;
                foreach ((Peak p, int j) in scan.Value) {
                    sum += p.OrigIntensityProfile[j];
                    smooth += p.SmoothIntensities[j];
                    double w = Math.Max(p.OrigIntensityProfile[j], 1e-6);
                    sumMz += w * p.MzCentroid[j];
                    weight += w;
                    min = Math.Min(min, p.MzMin[j]);
                    max = Math.Max(max, p.MzMax[j]);
                    Charges[i] = Math.Max(Charges[i], p.Charges[j]);
                    HasMsms[i] |= p.HasMsms[j];
                }
                ScanIndices[i] = scan.Key;
                MzCentroid[i] = sumMz / weight;
                MzMin[i] = min;
                MzMax[i] = max;
                SmoothIntensities[i] = smooth;
                OrigIntensityProfile[i] = (float) sum;
                i++;
            }
            MassRangeIndex = peaks.Count > 0 ? peaks[0].MassRangeIndex : (byte) 0;
            Intensity = CalcIntensity(intensityDetermination);
        }

        /// <summary>
        /// Reads one record in the layout Write gives it: the point count, then per point scan
        /// index, centroid, bounds, smoothed and measured intensity, charge and MS/MS flag, then
        /// intensity, mass range and the two flags.
        /// </summary>
        public Peak(BinaryReader reader) {
            int n = reader.ReadInt32();
            ScanIndices = new int[n];
            MzCentroid = new double[n];
            MzMin = new float[n];
            MzMax = new float[n];
            SmoothIntensities = new float[n];
            OrigIntensityProfile = new float[n];
            Charges = new byte[n];
            HasMsms = new bool[n];
            for (int i = 0; i < n; i++) {
                ScanIndices[i] = reader.ReadInt32();
                MzCentroid[i] = reader.ReadDouble();
                MzMin[i] = reader.ReadSingle();
                MzMax[i] = reader.ReadSingle();
                SmoothIntensities[i] = reader.ReadSingle();
                OrigIntensityProfile[i] = reader.ReadSingle();
                Charges[i] = reader.ReadByte();
                HasMsms[i] = reader.ReadBoolean();
            }
            Intensity = reader.ReadDouble();
            MassRangeIndex = reader.ReadByte();
            Refined = reader.ReadBoolean();
            Flagged = reader.ReadBoolean();
        }

        public void Write(BinaryWriter writer) {
            writer.Write(Count);
            for (int i = 0; i < Count; i++) {
                writer.Write(ScanIndices[i]);
                writer.Write(MzCentroid[i]);
                writer.Write(MzMin[i]);
                writer.Write(MzMax[i]);
                writer.Write(SmoothIntensities[i]);
                writer.Write(OrigIntensityProfile[i]);
                writer.Write(Charges[i]);
                writer.Write(HasMsms[i]);
            }
            writer.Write(Intensity);
            writer.Write(MassRangeIndex);
            writer.Write(Refined);
            writer.Write(Flagged);
        }

        public override int Count => ScanIndices.Length;
        public override int FirstScanIndex => ScanIndices[0];
        public override int LastScanIndex => ScanIndices[ScanIndices.Length - 1];

        /// <summary>Intensity-weighted mean of the centroids.</summary>
        public double MzCentroidAvg {
            get {
                double sum = 0, weight = 0;
                for (int i = 0; i < Count; i++) {
                    sum += MzCentroid[i] * OrigIntensityProfile[i];
                    weight += OrigIntensityProfile[i];
                }
                return weight > 0 ? sum / weight : MzCentroid.Average();
            }
        }

        public double MzMinMin => MzMin.Min();
        public double MzMaxMax => MzMax.Max();

        public double GetCenterMz(int i) {
            return MzCentroid[i];
        }

        /// <summary>The centroids are stored after CorrectMasses applied the scan-dependent correction.</summary>
        public double GetCalibCenterMz(int i) {
            return MzCentroid[i];
        }

        public double GetMinMz(int i) {
            return MzMin[i];
        }

        public double GetMaxMz(int i) {
            return MzMax[i];
        }

        /// <summary>The measured intensity times the ion injection time of its scan: the ion count.</summary>
        public double GetOriginalIntensity(int i, double[] ionInjectionTimes) {
            return OrigIntensityProfile[i] * ionInjectionTimes[ScanIndices[i]];
        }

        public double GetCenterMzCalib(int i, CubicSpline[] mzCalibrationPar, bool isPpm) {
            return Calibrate(MzCentroid[i], mzCalibrationPar, null, isPpm, double.NaN);
        }

        public double GetMinMzCalib(int i, CubicSpline[] mzCalibrationPar, bool isPpm) {
            return Calibrate(MzMin[i], mzCalibrationPar, null, isPpm, double.NaN);
        }

        public double GetMaxMzCalib(int i, CubicSpline[] mzCalibrationPar, bool isPpm) {
            return Calibrate(MzMax[i], mzCalibrationPar, null, isPpm, double.NaN);
        }

        /// <summary>
        /// Calibration for metabolites: the intensity-dependent correction is looked up at the ion
        /// count of the point rather than at the peak intensity.
        /// </summary>
        public double GetCenterMzCalibMetaboliteAt(int i, CubicSpline[] mzCalibrationPar, LinearInterpolator intensDepCal,
            bool isPpm, double[] ionInjectionTimes) {
            return Calibrate(MzCentroid[i], mzCalibrationPar, intensDepCal, isPpm, GetOriginalIntensity(i, ionInjectionTimes));
        }

        public double GetMinMzCalibMetaboliteAt(int i, CubicSpline[] mzCalibrationPar, LinearInterpolator intensDepCal,
            bool isPpm, double[] ionInjectionTimes) {
            return Calibrate(MzMin[i], mzCalibrationPar, intensDepCal, isPpm, GetOriginalIntensity(i, ionInjectionTimes));
        }

        public double GetMaxMzCalibMetaboliteAt(int i, CubicSpline[] mzCalibrationPar, LinearInterpolator intensDepCal,
            bool isPpm, double[] ionInjectionTimes) {
            return Calibrate(MzMax[i], mzCalibrationPar, intensDepCal, isPpm, GetOriginalIntensity(i, ionInjectionTimes));
        }

        /// <summary>Ion-count-weighted mean of the calibrated centroids.</summary>
        public double GetCenterMzCalibMetabolite(CubicSpline[] mzCalibrationPar, LinearInterpolator intensDepCal, bool isPpm,
            double[] ionInjectionTimes) {
            double sum = 0, weight = 0;
            for (int i = 0; i < Count; i++) {
                double w = GetOriginalIntensity(i, ionInjectionTimes);
                sum += w * GetCenterMzCalibMetaboliteAt(i, mzCalibrationPar, intensDepCal, isPpm, ionInjectionTimes);
                weight += w;
            }
            return sum / weight;
        }

        /// <summary>
        /// Applies the m/z-dependent spline of the peak's mass range as a relative correction, then
        /// the intensity-dependent correction looked up at 1 / ln(intensity).
        /// </summary>
        public double Calibrate(double mz, CubicSpline[] mzCalibrationPar, LinearInterpolator intensDepCal, bool isPpm,
            double intensity) {
            if (mzCalibrationPar != null && mzCalibrationPar.Length > 0) {
                CubicSpline cs = mzCalibrationPar[Math.Min(MassRangeIndex, mzCalibrationPar.Length - 1)];
                if (cs != null && cs.Length > 0) {
                    double v = cs.Interpolate(mz);
                    mz *= 1 + (isPpm ? 1e-6 * v : v / mz);
                }
            }
            if (intensDepCal != null && intensity > 1) {
                double d = intensDepCal.Get(1 / Math.Log(intensity));
                if (!double.IsNaN(d)) {
                    mz *= 1 - (isPpm ? 1e-6 * d : d / mz);
                }
            }
            return mz;
        }

        public override double CalcAverageMz(CubicSpline[] mzCalibrationPar, LinearInterpolator intensDepCal,
            LinearInterpolator mobilityDepCal = null, bool massRecalibrationInPpm = false, double intensity = double.NaN) {
            double intens = double.IsNaN(intensity) ? Intensity : intensity;
            return Calibrate(MzCentroidAvg, mzCalibrationPar, intensDepCal, massRecalibrationInPpm, intens);
        }

        public override double CalcAverageMzUncalibrated() {
            return MzCentroidAvg;
        }

        /// <summary>
        /// Applies the scan-dependent (time-dependent) correction to every centroid and its bounds
        /// and determines the intensity anew.
        /// </summary>
        public void CorrectMasses(double[] scanDependentCal, bool isPpm, IntensityDetermination intensityDetermination) {
            for (int i = 0; i < Count; i++) {
                double c = scanDependentCal[ScanIndices[i]];
                MzCentroid[i] = Correct(MzCentroid[i], c, isPpm);
                MzMin[i] = (float) Correct(MzMin[i], c, isPpm);
                MzMax[i] = (float) Correct(MzMax[i], c, isPpm);
            }
            Intensity = CalcIntensity(intensityDetermination);
        }

        /// <summary>
        /// CorrectMasses, followed by the metabolite calibration of each point, and the spread of
        /// the calibrated centroids as Jitter.
        /// </summary>
        public void CorrectMassesM(double[] scanDependentCal, bool isPpm, IntensityDetermination intensityDetermination,
            CubicSpline[] mzCalibrationPar, LinearInterpolator intensDepCal, double[] ionInjectionTimes) {
            CorrectMasses(scanDependentCal, isPpm, intensityDetermination);
            double[] mz = new double[Count];
            double sum = 0, weight = 0;
            for (int i = 0; i < Count; i++) {
                mz[i] = GetCenterMzCalibMetaboliteAt(i, mzCalibrationPar, intensDepCal, isPpm, ionInjectionTimes);
                sum += OrigIntensityProfile[i] * mz[i];
                weight += OrigIntensityProfile[i];
            }
            double mean = sum / weight;
            double var = 0;
            for (int i = 0; i < Count; i++) {
                double d = (mz[i] - mean) / mean * 1e6;
                var += OrigIntensityProfile[i] * d * d;
            }
            Jitter = Math.Sqrt(var / weight);
        }

        private static double Correct(double mz, double c, bool isPpm) {
            return isPpm ? mz - mz * c * 1e-6 : mz - c;
        }

        /// <summary>
        /// Adds the peak's scan-wise deviations from its mean m/z (ppm) to the normal equations of
        /// a per-scan offset: A[s, s] collects the weights and b[s] the weighted deviations of scan
        /// s, which becomes valid.
        /// </summary>
        public void CalcCalibrationMatrix(double[,] A, double[] b, bool[] valid) {
            double mean = MzCentroidAvg;
            for (int i = 0; i < Count; i++) {
                int s = ScanIndices[i];
                if (s < 0 || s >= b.Length) {
                    continue;
                }
                double w = OrigIntensityProfile[i];
                A[s, s] += w;
                b[s] += w * (MzCentroid[i] - mean) / mean * 1e6;
                valid[s] = true;
            }
        }

        /// <summary>True when the point of the peak in scan ms1Ind spans mz.</summary>
        public bool Contains(double mz, int ms1Ind) {
            int i = Array.BinarySearch(ScanIndices, ms1Ind);
            return i >= 0 && mz >= MzMin[i] && mz <= MzMax[i];
        }

        /// <summary>
        /// The outline of the peak in the m/z-time plane: up the lower m/z bounds, then down the
        /// upper ones, one vertex per point at the time of its scan.
        /// </summary>
        public void GetPolygon(RawLayer rawLayer, out double[] x, out double[] y) {
            int n = Count;
            x = new double[2 * n];
            y = new double[2 * n];
            for (int i = 0; i < n; i++) {
                double t = rawLayer.GetTime(ScanIndices[i]);
                x[i] = MzMin[i];
                y[i] = t;
                x[2 * n - 1 - i] = MzMax[i];
                y[2 * n - 1 - i] = t;
            }
        }

        public int GetMaxIntensityScanIndex() {
            return ScanIndices[OrigIntensityProfile.MaxInd()];
        }

        public override double GetIntensityAtScanIndex(int scanInd, out double mz) {
            int i = Array.BinarySearch(ScanIndices, scanInd);
            if (i < 0) {
                mz = double.NaN;
                return double.NaN;
            }
            mz = MzCentroid[i];
            return OrigIntensityProfile[i];
        }

        /// <summary>
        /// Sum: the summed measured intensities. Maximum: the highest smoothed intensity.
        /// MaximumNonCentroided and the rest: the highest measured intensity.
        /// </summary>
        private double CalcIntensity(IntensityDetermination intensityDetermination) {
            if (Count == 0) {
                return 0;
            }
            switch (intensityDetermination) {
                case IntensityDetermination.Sum:
                    return OrigIntensityProfile.Sum(f => (double) f);
                case IntensityDetermination.Maximum:
                    return SmoothIntensities.Max();
                default:
                    return OrigIntensityProfile.Max();
            }
        }

        public override void Dispose() {
            base.Dispose();
            MzCentroid = null;
            MzMin = null;
            MzMax = null;
            Charges = null;
            HasMsms = null;
        }
    }
}
