using System;
using System.IO;
using System.Text;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Util;
using MsLib.Raw;

namespace DorleRaLibS.Data {
    public static class MsUtil {
        /// <summary>
        /// Reads a peak index file as WritablePeak.WritePeak writes it: the peak count, then per
        /// peak center m/z, record position, intensity, first and last time, first and last scan
        /// index and, with mass bounds, the lowest and highest m/z (else those arrays stay null).
        /// </summary>
        public static void ReadData(out double[] centerMz, out long[] filePos, out double[] intensities,
            out double[] minTimes, out double[] maxTimes, out int[] minRtInds, out int[] maxRtInds, string path,
            bool hasMassBounds, out double[] minMz, out double[] maxMz) {
            BinaryReader reader = FileUtils.GetBinaryReader(path);
            int n = reader.ReadInt32();
            centerMz = new double[n];
            filePos = new long[n];
            intensities = new double[n];
            minTimes = new double[n];
            maxTimes = new double[n];
            minRtInds = new int[n];
            maxRtInds = new int[n];
            minMz = hasMassBounds ? new double[n] : null;
            maxMz = hasMassBounds ? new double[n] : null;
            for (int i = 0; i < n; i++) {
                centerMz[i] = reader.ReadDouble();
                filePos[i] = reader.ReadInt64();
                intensities[i] = reader.ReadDouble();
                minTimes[i] = reader.ReadDouble();
                maxTimes[i] = reader.ReadDouble();
                minRtInds[i] = reader.ReadInt32();
                maxRtInds[i] = reader.ReadInt32();
                if (hasMassBounds) {
                    minMz[i] = reader.ReadDouble();
                    maxMz[i] = reader.ReadDouble();
                }
            }
            reader.Close();
        }

        /// <summary>
        /// The base path of the positive-mode files of a raw file:
        /// folder/name/p0/name, with name the file name without its extension.
        /// </summary>
        public static string CalcBasePathPos(string rawFilePath) {
            string name = Path.GetFileNameWithoutExtension(rawFilePath);
            return Path.Combine(Path.GetDirectoryName(rawFilePath) ?? "", name, "p0", name);
        }

        /// <summary>Characters that cannot stand in a file name become '_'.</summary>
        public static string ReplaceBadCharacters(string name) {
            var sb = new StringBuilder(name);
            foreach (char c in Path.GetInvalidFileNameChars()) {
                sb.Replace(c, '_');
            }
            foreach (char c in new[] {':', '*', '?', '"', '<', '>', '|', '/', '\\', ' '}) {
                sb.Replace(c, '_');
            }
            return sb.ToString();
        }

        /// <summary>
        /// The modified sequence "_(N-term mod)PEPM(Oxidation (M))K(C-term mod)_": each
        /// modification name in parentheses after its residue.
        /// </summary>
        public static string GetModifiedSequence(string sequence, PeptideModificationState mods) {
            var sb = new StringBuilder("_");
            if (mods != null && mods.NTermModification != PeptideModificationState.unmodifiedIndex) {
                sb.Append('(').Append(Tables.ModificationList[mods.NTermModification].Name).Append(')');
            }
            for (int i = 0; i < sequence.Length; i++) {
                sb.Append(sequence[i]);
                if (mods != null && i < mods.Length && mods.GetModificationAt(i) < Tables.ModificationList.Length) { // no name for the unmodified index, nor for the search's special (NeuCode) labels past the table
                    sb.Append('(').Append(Tables.ModificationList[mods.GetModificationAt(i)].Name).Append(')');
                }
            }
            if (mods != null && mods.CTermModification != PeptideModificationState.unmodifiedIndex) {
                sb.Append('(').Append(Tables.ModificationList[mods.CTermModification].Name).Append(')');
            }
            return sb.Append('_').ToString();
        }

        /// <summary>
        /// The scan index where each peak begins and its retention time (the middle of its time
        /// range), from a peak index file (with mass bounds if hasMassBounds); the metabolite
        /// de-isotoping weighs these times by intensity into each isotope pattern's time.
        /// </summary>
        public static void ReadTmpData(out int[] scanNumbers, out double[] times, string path, bool hasMassBounds) {
            ReadData(out _, out _, out _, out double[] minTimes, out double[] maxTimes, out scanNumbers, out _, path,
                hasMassBounds, out _, out _);
            times = new double[minTimes.Length];
            for (int i = 0; i < times.Length; i++) {
                times[i] = 0.5 * (minTimes[i] + maxTimes[i]);
            }
        }

        /// <summary>
        /// The spectrum intensity summed on a grid: row i is the scan at time minRt + (i + 0.5)
        /// rtStep (a time of the alignment if recalTimes), column j the m/z range from minMass + j
        /// massStep on (calibrated m/z if recalMasses); each value is spread over the blur columns
        /// on either side.
        /// </summary>
        public static double[,] GetValuesOnGrid(RawLayer rawLayer, IRecalibrationData peakList, double minRt, double rtStep,
            int rtCount, double minMass, double massStep, int massCount, int blur, bool recalMasses, bool recalTimes,
            bool readCentroids) {
            var result = new double[rtCount, massCount];
            if (rawLayer.Count == 0) return result;
            if (recalMasses && peakList.MzDependentCalibration == null) peakList.ReadCalibration();
            for (int i = 0; i < rtCount; i++) {
                Spectrum s = SpectrumAt(rawLayer, peakList, minRt + (i + 0.5) * rtStep, recalTimes, readCentroids, out int ind);
                for (int k = 0; k < s.Count; k++) {
                    double mz = recalMasses ? Calibrate(s.Masses[k], peakList, rawLayer.GetMassRangeIndex(ind)) : s.Masses[k];
                    int j = (int) Math.Floor((mz - minMass) / massStep);
                    for (int b = Math.Max(0, j - blur); b <= Math.Min(massCount - 1, j + blur); b++) {
                        result[i, b] += s.Intensities[k];
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The traces of the given m/z over time: row i is the scan at time minRt + (i + 0.5)
        /// rtStep, column k the highest intensity within 10 ppm of masses[k] there, averaged over
        /// the blur rows on either side.
        /// </summary>
        public static double[,] GetMassTraces(RawLayer rawLayer, IRecalibrationData peakList, double minRt, double rtStep,
            int rtCount, double[] masses, int blur, VisibleData visibleData, bool recalTimes, bool readCentroids) {
            var raw = new double[rtCount, masses.Length];
            if (rawLayer.Count == 0) return raw;
            for (int i = 0; i < rtCount; i++) {
                Spectrum s = SpectrumAt(rawLayer, peakList, minRt + (i + 0.5) * rtStep, recalTimes, readCentroids, out _);
                for (int k = 0; k < masses.Length; k++) {
                    double tol = masses[k] * 1e-5;
                    int lo = s.Masses.CeilIndex(masses[k] - tol);
                    for (int q = Math.Max(0, lo); q >= 0 && q < s.Count && s.Masses[q] <= masses[k] + tol; q++) {
                        raw[i, k] = Math.Max(raw[i, k], s.Intensities[q]);
                    }
                }
            }
            var result = new double[rtCount, masses.Length];
            for (int i = 0; i < rtCount; i++) {
                for (int k = 0; k < masses.Length; k++) {
                    int from = Math.Max(0, i - blur), to = Math.Min(rtCount - 1, i + blur);
                    for (int r = from; r <= to; r++) result[i, k] += raw[r, k];
                    result[i, k] /= to - from + 1;
                }
            }
            return result;
        }

        private static Spectrum SpectrumAt(RawLayer rawLayer, IRecalibrationData peakList, double time, bool recalTimes,
            bool readCentroids, out int ind) {
            double t = recalTimes ? peakList.GetDecalibratedRt(time) : time;
            ind = Math.Max(0, Math.Min(rawLayer.Count - 1, rawLayer.GetIndexFromRt(t)));
            return rawLayer.GetSpectrum(ind, readCentroids);
        }

        /// <summary>The m/z corrected by the calibration spline of its mass range.</summary>
        private static double Calibrate(double mz, IRecalibrationData peakList, int massRangeIndex) {
            CubicSpline[] cal = peakList.MzDependentCalibration;
            if (cal == null || cal.Length == 0) return mz;
            CubicSpline cs = cal[Math.Min(massRangeIndex, cal.Length - 1)];
            if (cs == null || cs.Length == 0) return mz;
            double v = cs.Interpolate(mz);
            return mz * (1 + (peakList.MassRecalibrationInPpm ? 1e-6 * v : v / mz));
        }
    }
}
