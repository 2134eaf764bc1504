/*
 * Represents a feature across frames and ion-mobility slices as a list of per-slice Peak objects,
 * each paired with the slice index at the same position in SliceInds. Add grows both lists and
 * widens the frame and slice bounds. The query methods either walk all peaks (sums, maxima,
 * intensity-weighted m/z averages) or look up one point by binary search. A private BinaryReader
 * constructor and Write define a byte layout, which GetBytes and FromBytes wrap into compressed
 * form for WriteCompressed and ReadCompressed. Count, GetMz and GetIntensity cache their results
 * in private fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Util;

namespace DorleRaLibS.Data {
    public class TimsPeak : GenericPeak {
        public int imsStep; //number of ms-1 scans averaged together rather than these scans being stitched as in classical top-down pipeline

        //three-dimensional feature composed of a list of Peak objects and then per-Peak ion mobility information
        public List<Peak> Peaks { get; set; }
        /// <summary>
        /// Slice index of each entry in Peaks, in the same order; the binary search in
        /// GetIntensityAtIndex needs it ascending, which holds when Add is called in increasing
        /// slice order.
        /// </summary>
        public List<int> SliceInds { get; set; }

        //accessors
        public int MinFrameInd { get; private set; }
        public int MaxFrameInd { get; private set; }
        public int MinTimsScanInd { get; private set; }
        public int MaxTimsScanInd { get; private set; }
        /// <summary>
        /// -1 marks Count as not computed yet; mz and intensity below use NaN the same way.
        /// </summary>
        private int count = -1;
        private double mz = Double.NaN;
        private double intensity = Double.NaN;

        //constructors
        public TimsPeak(int imsStep) {
            this.imsStep = imsStep;
            Peaks = new List<Peak>();
            SliceInds = new List<int>();
            // The bounds start at the opposite extremes, so the first Add sets all four to that
            // peak's values.
            MinFrameInd = Int32.MaxValue;
            MaxFrameInd = Int32.MinValue;
            MinTimsScanInd = Int32.MaxValue;
            MaxTimsScanInd = Int32.MinValue;
        }

        private TimsPeak(BinaryReader reader) {
            Peaks = new List<Peak>();
            SliceInds = new List<int>();
            // Field order must match Write exactly: peak count, then each Peak followed by its
            // slice index, then the three profile arrays, the four bounds and imsStep.
            int n = reader.ReadInt32();
            for (int i = 0; i < n; i++) {
                Peaks.Add(new Peak(reader));
                SliceInds.Add(reader.ReadInt32());
            }
            ScanIndices = FileUtils.ReadInt32Array(reader);
            OrigIntensityProfile = FileUtils.ReadFloatArray(reader);
            SmoothIntensities = FileUtils.ReadFloatArray(reader);
            MinFrameInd = reader.ReadInt32();
            MaxFrameInd = reader.ReadInt32();
            MinTimsScanInd = reader.ReadInt32();
            MaxTimsScanInd = reader.ReadInt32();
            imsStep = reader.ReadInt32();
        }

        //IO
        private void Write(BinaryWriter writer) {
            writer.Write(Peaks.Count);
            for (int i = 0; i < Peaks.Count; i++) {
                Peaks[i].Write(writer);
                writer.Write(SliceInds[i]);
            }
            FileUtils.Write(ScanIndices, writer);
            FileUtils.Write(OrigIntensityProfile, writer);
            FileUtils.Write(SmoothIntensities, writer);
            writer.Write(MinFrameInd);
            writer.Write(MaxFrameInd);
            writer.Write(MinTimsScanInd);
            writer.Write(MaxTimsScanInd);
            writer.Write(imsStep);
        }

        /// <summary>
        /// Reads an Int32 byte count and then that many raw bytes.
        /// </summary>
        private static byte[] ReadByteArray1(BinaryReader reader) {
            int n = reader.ReadInt32();
            return reader.ReadBytes(n);
        }

        /// <summary>
        /// Decompresses the length-prefixed block and parses it with the private reader
        /// constructor, so it expects bytes in the Write layout.
        /// </summary>
        public static TimsPeak ReadCompressed(BinaryReader reader) {
            return FromBytes(ReadByteArray1(reader).Decompress());
        }

        public void WriteCompressed(BinaryWriter writer) {
            FileUtils.Write(GetBytes().Compress(), writer);
        }

        private static TimsPeak FromBytes(byte[] bytes) {
            using (MemoryStream ms = new MemoryStream(bytes)) {
                using (BinaryReader reader = new BinaryReader(ms)) {
                    return new TimsPeak(reader);
                }
            }
        }

        /// <summary>
        /// Serializes into a memory stream; the writer is flushed first so all bytes are in the
        /// stream before ToArray copies them out.
        /// </summary>
        private byte[] GetBytes() {
            using (MemoryStream ms = new MemoryStream()) {
                using (BinaryWriter writer = new BinaryWriter(ms)) {
                    Write(writer);
                    writer.Flush();
                    ms.Flush();
                    byte[] ret = ms.ToArray();
                    ms.Close();
                    return ret;
                }
            }
        }

        //accessors
        public override int Count {
            get {
                if (count < 0) {
                    count = 0;
                    foreach (Peak p in Peaks) count += p.Count;
                }
                return count;
            }
        }

        public override int FirstScanIndex {
            get {
                int ret = Int32.MaxValue;
                // With no peaks this returns Int32.MaxValue, and LastScanIndex returns
                // Int32.MinValue.
                foreach (Peak p in Peaks) ret = Math.Min(ret, p.FirstScanIndex);
                return ret;
            }
        }

        public override int LastScanIndex {
            get {
                int ret = Int32.MinValue;
                foreach (Peak p in Peaks) ret = Math.Max(ret, p.LastScanIndex);
                return ret;
            }
        }

        //methods
        public void Add(Peak peak, int slice) {
            Peaks.Add(peak);
            SliceInds.Add(slice);
            // Takes the peak's first and last scan index as its frame range, which relies on
            // ScanIndices being ascending.
            MinFrameInd = Math.Min(MinFrameInd, peak.ScanIndices[0]);
            MaxFrameInd = Math.Max(MaxFrameInd, peak.ScanIndices[peak.Count - 1]);
            MinTimsScanInd = Math.Min(MinTimsScanInd, slice);
            MaxTimsScanInd = Math.Max(MaxTimsScanInd, slice);
        }

        public double[] GetImsIntensityProfile() {
            double[] prof = new double[Peaks.Count];
            for (int i = 0; i < prof.Length; i++) prof[i] = Peaks[i].Intensity;
            return prof;
        }

        /// <summary>
        /// Flattens all points into three parallel arrays, peak by peak; for example, peaks with 3
        /// and 2 points give length 5, and the first three entries carry SliceInds[0].
        /// </summary>
        public void GetProfile(out int[] frameInds, out int[] imsScanInds, out float[] smintens) {
            List<int> fInds = new List<int>();
            List<int> tInds = new List<int>();
            List<float> intens = new List<float>();
            for (int i = 0; i < Peaks.Count; i++) {
                Peak p = Peaks[i];
                for (int j = 0; j < p.Count; j++) {
                    tInds.Add(SliceInds[i]);
                    fInds.Add(p.ScanIndices[j]);
                    intens.Add(p.SmoothIntensities[j]);
                }
            }
            frameInds = fInds.ToArray();
            imsScanInds = tInds.ToArray();
            smintens = intens.ToArray();
        }

        public int GetMaxIntensityScanIndex(out int sliceIndex) {
            int[] fInds = new int[Peaks.Count];
            double[] ints = new double[Peaks.Count];
            // For each slice, finds its highest original intensity and the frame where it occurs,
            // then picks the slice whose maximum is largest.
            for (int i = 0; i < Peaks.Count; i++) {
                Peak p = Peaks[i];
                int j = p.OrigIntensityProfile.MaxInd();
                ints[i] = p.OrigIntensityProfile[j];
                fInds[i] = p.ScanIndices[j];
            }
            int mInd = ints.MaxInd();
            sliceIndex = SliceInds[mInd];
            return fInds[mInd];
        }

        public double GetIntensityAtIndex(int scanInd, int sliceInd, out double mz1) {
            // A negative result from either search means the slice or frame is absent, and both
            // the return value and mz1 become NaN.
            int tInd = SliceInds.BinarySearch(sliceInd);
            if (tInd < 0 || tInd >= SliceInds.Count) {
                mz1 = Double.NaN;
                return Double.NaN;
            }
            Peak p = Peaks[tInd];
            int fInd = Array.BinarySearch(p.ScanIndices, scanInd);
            if (fInd < 0 || fInd >= p.OrigIntensityProfile.Length) {
                mz1 = Double.NaN;
                return Double.NaN;
            }
            mz1 = p.GetCalibCenterMz(fInd);
            return p.OrigIntensityProfile[fInd];
        }

        public void CorrectMasses(double[] dmx, bool isPpm, IntensityDetermination intensityDetermination) {
            foreach (Peak peak in Peaks) peak.CorrectMasses(dmx, isPpm, intensityDetermination);
        }

        public override double CalcAverageMz(CubicSpline[] mzCalibrationPar, LinearInterpolator intensDepCal, LinearInterpolator mobilityDepCal, bool isPpm, double intensity1) {
            //three-dimensional weighted average of center masses
            double sum = 0, cum = 0;
            for (int i = 0; i < Peaks.Count; i++) {
                Peak peak = Peaks[i];
                double mz = peak.CalcAverageMz(mzCalibrationPar, intensDepCal, mobilityDepCal, isPpm, intensity1);
                double mmz;
                if (mzCalibrationPar == null) mmz = mz;
                else mmz = mz * (1 + (isPpm ? 1e-6 * mobilityDepCal.Get(SliceInds[i] * imsStep) : mobilityDepCal.Get(SliceInds[i] * imsStep) / mz));
                sum += mmz * peak.Intensity;
                cum += peak.Intensity;
            }
            // Intensity-weighted mean over slices; if every peak has zero intensity, the result is
            // NaN.
            return sum / cum;
        }

        public override double CalcAverageMzUncalibrated() {
            double sum = 0, cum = 0;
            foreach (Peak peak in Peaks) {
                sum += peak.CalcAverageMzUncalibrated() * peak.Intensity;
                cum += peak.Intensity;
            }
            return sum / cum;
        }

        public override double GetIntensityAtScanIndex(int scanInd, out double mz1) {
            //Intensity at scan index in the particular frame
            int ind = Array.BinarySearch(ScanIndices, scanInd);
            if (ind < 0) {
                mz1 = Double.NaN;
                return Double.NaN;
            }
            // Unlike GetIntensityAtIndex, the m/z returned here is the feature-wide value from
            // GetMz, not one for this scan.
            mz1 = GetMz();
            return OrigIntensityProfile[ind];
        }

        //Max intensity over the whole feature
        public double GetIntensity() {
            if (Double.IsNaN(intensity)) {
                intensity = OrigIntensityProfile.Max();
            }
            return intensity;
        }

        public double GetMz() {
            // NaN means not yet computed; if the weighted mean is itself NaN because all
            // intensities are zero, it is recomputed on every call.
            if (Double.IsNaN(mz)) {
                double sum = 0, cum = 0;
                foreach (Peak peak in Peaks) {
                    sum += peak.MzCentroidAvg * peak.Intensity;
                    cum += peak.Intensity;
                }
                mz = sum / cum;
            }
            return mz;
        }

        public double GetIntensityForFrame(int frameInd) {
            double ret = 0;
            foreach (Peak p in Peaks) {
                double intens = p.GetIntensityAtScanIndex(frameInd, out _);
                // NaN results are skipped, so the sum covers only the slices that report a value
                // and is 0 if none do.
                if (!Double.IsNaN(intens)) ret += intens;
            }
            return ret;
        }

        //dispose

        public override void Dispose() {
            base.Dispose();
            if (SliceInds != null) {
                SliceInds.Clear();
                SliceInds = null;
            }
            if (Peaks != null) {
                // The feature owns its peaks and disposes each one; peaks shared with a sub-peak
                // from GetSubPeak are disposed for both.
                foreach (Peak p in Peaks) p.Dispose();
                Peaks.Clear();
                Peaks = null;
            }
        }

        /// <summary>
        /// Takes entries from start up to end (exclusive) by reference through Add, so the bounds
        /// are recomputed, but the profile arrays and cached values of this feature are not carried
        /// over.
        /// </summary>
        public TimsPeak GetSubPeak(int start, int end) {
            TimsPeak ret = new TimsPeak(imsStep);
            for (int i = start; i < end; i++) {
                ret.Add(Peaks[i], SliceInds[i]);
            }
            return ret;
        }
    }
}
