// Stands in for BaseLibS's RawFileLayer: the MS1, MS2 and MS3 scans of one polarity of a raw file, indexed by level.
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Ms {
    public class RawFileLayer : IDisposable {
        private readonly RawFile rawFile;
        private readonly ScanInfo[] ms1, ms2, ms3;
        public readonly int[] Ms1ScanNumbers, Ms2ScanNumbers, Ms3ScanNumbers;
        public readonly double[] Ms1Rt, Ms2Rt, Ms3Rt, Ms1Tic, Ms2Tic, Ms3Tic, Ms1BasepeakIntensities, Ms2BasepeakIntensities;
        public readonly double[] Ms1IonInjectionTimes, Ms2IonInjectionTimes, Ms3IonInjectionTimes, Ms1ElapsedTimes, Ms2ElapsedTimes;
        public readonly double[] Ms2Mz, Ms2MonoisotopicMz, Ms3Mz2, Ms3MonoisotopicMz, Ms1ResolutionValues, Ms2Energies;
        public readonly FragmentationTypeEnum[] ms2FragmentationTypes, ms3FragmentationTypes;
        public readonly int[] Ms2FragTypes, Ms2MassAnalyzers, Ms2ScanEventNumbers, Ms3PrevMs2Index, Ms2Summations;
        /// <summary>For each MS2 scan, the MS3 scans whose precursor it is.</summary>
        public readonly int[][] Ms2DependentMs3Inds;
        private readonly int[] ms2PrevMs1;
        private readonly (double min, double max)[] ms1MassRanges;

        /// <summary>scanNumbers and infos are the layer's scans in acquisition order.</summary>
        internal RawFileLayer(RawFile rawFile, int[] scanNumbers, ScanInfo[] infos) {
            this.rawFile = rawFile;
            int[] Inds(MsLevel level) => Enumerable.Range(0, infos.Length).Where(i => infos[i].msLevel == level).ToArray();
            int[] i1 = Inds(MsLevel.MS1), i2 = Inds(MsLevel.MS2), i3 = Inds(MsLevel.MS3);
            ms1 = i1.Select(i => infos[i]).ToArray();
            ms2 = i2.Select(i => infos[i]).ToArray();
            ms3 = i3.Select(i => infos[i]).ToArray();
            Ms1ScanNumbers = i1.Select(i => scanNumbers[i]).ToArray();
            Ms2ScanNumbers = i2.Select(i => scanNumbers[i]).ToArray();
            Ms3ScanNumbers = i3.Select(i => scanNumbers[i]).ToArray();
            Ms1Rt = ms1.Select(s => s.rt).ToArray();
            Ms2Rt = ms2.Select(s => s.rt).ToArray();
            Ms3Rt = ms3.Select(s => s.rt).ToArray();
            Ms1Tic = ms1.Select(s => (double)s.tic).ToArray();
            Ms2Tic = ms2.Select(s => (double)s.tic).ToArray();
            Ms3Tic = ms3.Select(s => (double)s.tic).ToArray();
            Ms1BasepeakIntensities = ms1.Select(s => (double)s.basepeakIntensity).ToArray();
            Ms2BasepeakIntensities = ms2.Select(s => (double)s.basepeakIntensity).ToArray();
            Ms1IonInjectionTimes = ms1.Select(s => (double)s.ionInjectionTime).ToArray();
            Ms2IonInjectionTimes = ms2.Select(s => (double)s.ionInjectionTime).ToArray();
            Ms3IonInjectionTimes = ms3.Select(s => (double)s.ionInjectionTime).ToArray();
            Ms1ElapsedTimes = ms1.Select(s => (double)s.elapsedTime).ToArray();
            Ms2ElapsedTimes = ms2.Select(s => (double)s.elapsedTime).ToArray();
            Ms2Mz = ms2.Select(s => s.ms2ParentMz).ToArray();
            Ms2MonoisotopicMz = ms2.Select(s => s.ms2MonoMz).ToArray();
            Ms3Mz2 = ms3.Select(s => s.ms3ParentMz).ToArray();
            Ms3MonoisotopicMz = ms3.Select(s => s.ms2MonoMz).ToArray();
            Ms2Energies = ms2.Select(s => s.energy).ToArray();
            Ms2Summations = ms2.Select(s => s.summations).ToArray();
            Ms1ResolutionValues = ms1.Select(s => s.resolution).Distinct().OrderBy(r => r).ToArray();
            ms2FragmentationTypes = ms2.Select(s => s.ms2FragType).ToArray();
            ms3FragmentationTypes = ms3.Select(s => s.ms2FragType).ToArray();
            Ms2FragTypes = ms2FragmentationTypes.Select(f => (int)f).ToArray();
            Ms2MassAnalyzers = ms2.Select(s => (int)s.analyzer).ToArray();
            ms1MassRanges = ms1.Select(s => (s.min, s.max)).Distinct().ToArray();
            // An MS2 scan follows the MS1 scan before it; an MS3 scan the MS2 scan before it. Scan events count the
            // MS2 scans since that MS1 scan, from 1.
            ms2PrevMs1 = i2.Select(i => Array.BinarySearch(i1, i)).Select(p => ~p - 1).ToArray();
            Ms2ScanEventNumbers = new int[i2.Length];
            for (int k = 0; k < i2.Length; k++) {
                Ms2ScanEventNumbers[k] = k > 0 && ms2PrevMs1[k] == ms2PrevMs1[k - 1] ? Ms2ScanEventNumbers[k - 1] + 1 : 1;
            }
            Ms3PrevMs2Index = i3.Select(i => ~Array.BinarySearch(i2, i) - 1).ToArray();
            ILookup<int, int> dependent = Enumerable.Range(0, i3.Length).ToLookup(j => Ms3PrevMs2Index[j]);
            Ms2DependentMs3Inds = Enumerable.Range(0, i2.Length).Select(k => dependent[k].ToArray()).ToArray();
        }

        public int Ms1Count => ms1.Length;
        public int Ms2Count => ms2.Length;
        public int Ms3Count => ms3.Length;
        public int Ms1MaxNumIms => ms1.Length == 0 ? 0 : ms1.Max(s => s.nImsScans);
        public int Ms1MassRangeCount => ms1MassRanges.Length;
        public double Ms1MassMin => ms1.Min(s => s.min);
        public double Ms1MassMax => ms1.Max(s => s.max);
        public double Ms2MassMin => ms2.Min(s => s.min);
        public double Ms2MassMax => ms2.Max(s => s.max);
        public int PasefMsmsCount => rawFile.PasefMsmsCount;

        public PasefFrameMsMsInfo GetPasefMsmsInfo(int index) => rawFile.GetPasefMsmsInfo(index);
        public PasefPrecursorInfo GetPasefPrecursorInfo(int id) => rawFile.GetPasefPrecursorInfo(id);
        public Dictionary<int, DiaWindowGroup> GetDiaWindowGroups() => rawFile.GetDiaWindowGroups();

        public double GetMs1Time(int ind) => Ms1Rt[ind];
        public double GetMs2Time(int ind) => Ms2Rt[ind];
        public double[] GetMs1TimeSpan(int ind) => TimeSpan(Ms1Rt, ind);
        public double[] GetMs2TimeSpan(int ind) => TimeSpan(Ms2Rt, ind);

        /// <summary>A scan lasts from halfway after the scan before to halfway to the next; the ends mirror the inner half.</summary>
        private static double[] TimeSpan(double[] rt, int i) {
            double before = i > 0 ? (rt[i] - rt[i - 1]) / 2 : i + 1 < rt.Length ? (rt[i + 1] - rt[i]) / 2 : 0;
            double after = i + 1 < rt.Length ? (rt[i + 1] - rt[i]) / 2 : before;
            return new[] { rt[i] - before, rt[i] + after };
        }

        /// <summary>The scan nearest in time.</summary>
        public int GetMs1IndexFromRt(double rt) => NearestIndex(Ms1Rt, rt);
        public int GetMs2IndexFromRt(double rt) => NearestIndex(Ms2Rt, rt);

        private static int NearestIndex(double[] rt, double t) {
            int i = Array.BinarySearch(rt, t);
            if (i >= 0 || rt.Length == 0) return i >= 0 ? i : -1;
            i = ~i;
            return i == rt.Length || (i > 0 && t - rt[i - 1] <= rt[i] - t) ? i - 1 : i;
        }

        /// <summary>Negative when the layer has no MS2 scan of that number.</summary>
        public int GetMs2IndexFromScanNumber(int scanNumber) => Array.BinarySearch(Ms2ScanNumbers, scanNumber);
        public int GetScanNumberFromMs2Index(int ind) => Ms2ScanNumbers[ind];
        public int GetPreviousMs1IndForMs2Ind(int ind) => ms2PrevMs1[ind];
        public int GetMasterMs1Index(int ind) => ms2PrevMs1[ind];
        public MassAnalyzerEnum GetMasterMassAnalyzer(int ind) => ms2PrevMs1[ind] < 0 ? MassAnalyzerEnum.Unknown : ms1[ms2PrevMs1[ind]].analyzer;
        public int GetScanEventNumberForMs2Ind(int ind) => Ms2ScanEventNumbers[ind];

        public double GetMs2ParentMz(int ind, double precursorShift) => Ms2Mz[ind] + precursorShift;
        public double GetMs2IsolationMin(int ind) => ms2[ind].ms2IsolationMin;
        public double GetMs2IsolationMax(int ind) => ms2[ind].ms2IsolationMax;
        public double GetMs3ParentMz1(int ind) => ms3[ind].ms2ParentMz;
        public double GetMs3ParentMz2(int ind) => ms3[ind].ms3ParentMz;
        public FragmentationTypeEnum GetMs2FragmentationType(int ind) => ms2[ind].ms2FragType;
        public FragmentationTypeEnum GetMs3FragmentationType(int ind) => ms3[ind].ms2FragType;
        public MassAnalyzerEnum GetMs2MassAnalyzer(int ind) => ms2[ind].analyzer;
        public MassAnalyzerEnum GetMs3MassAnalyzer(int ind) => ms3[ind].analyzer;
        public bool HasMs1Profile(int ind) => ms1[ind].hasProfile;
        public bool HasMs2Profile(int ind) => ms2[ind].hasProfile;
        public bool HasMs3Profile(int ind) => ms3[ind].hasProfile;

        public void GetMs1MassRange(int ind, out double min, out double max) {
            min = ms1[ind].min;
            max = ms1[ind].max;
        }

        public void GetMs2MassRange(int ind, out double min, out double max) {
            min = ms2[ind].min;
            max = ms2[ind].max;
        }

        public byte GetMs1MassRangeIndex(int ind) => (byte)Array.IndexOf(ms1MassRanges, (ms1[ind].min, ms1[ind].max));

        /// <summary>MS1 indices of the scans taken at the ind-th of Ms1ResolutionValues.</summary>
        public int[] GetMs1IndsForResolution(int ind) => Enumerable.Range(0, ms1.Length).Where(i => ms1[i].resolution.Equals(Ms1ResolutionValues[ind])).ToArray();

        public void GetMs1DiagnosticData(int ind, out double intenseCompFactor, out double emIntenseComp, out double rawOvFtT, out double agcFill) {
            intenseCompFactor = ms1[ind].intenseCompFactor;
            emIntenseComp = ms1[ind].emIntenseComp;
            rawOvFtT = ms1[ind].rawOvFtT;
            agcFill = ms1[ind].agcFill;
        }

        public void GetMs2DiagnosticData(int ind, out double intenseCompFactor, out double emIntenseComp, out double rawOvFtT, out double agcFill) {
            intenseCompFactor = ms2[ind].intenseCompFactor;
            emIntenseComp = ms2[ind].emIntenseComp;
            rawOvFtT = ms2[ind].rawOvFtT;
            agcFill = ms2[ind].agcFill;
        }

        public double GetMaxMs2IsolationWidth() => ms2.Length == 0 ? 0 : ms2.Max(s => s.ms2IsolationMax - s.ms2IsolationMin);

        /// <summary>MS2 indices whose shifted precursor m/z and retention time lie in the given closed ranges.</summary>
        public int[] GetMs2InRectangle(double mzMin, double mzMax, double rtMin, double rtMax, double precursorShift) {
            return Enumerable.Range(0, ms2.Length).Where(i => Ms2Rt[i] >= rtMin && Ms2Rt[i] <= rtMax &&
                GetMs2ParentMz(i, precursorShift) >= mzMin && GetMs2ParentMz(i, precursorShift) <= mzMax).ToArray();
        }

        /// <summary>The runs of consecutive SIM scans among the MS1 scans (BoxCar segments), as MS1 indices.</summary>
        public int[][] GetConsecutiveSimScans() {
            var runs = new List<int[]>();
            for (int i = 0; i < ms1.Length; i++) {
                int j = i;
                while (j < ms1.Length && ms1[j].isSim) j++;
                if (j > i) runs.Add(Enumerable.Range(i, j - i).ToArray());
                i = j;
            }
            return runs.ToArray();
        }

        /// <summary>Sums MS1 scans indMin..indMax over mobility scans imsMin..imsMax.</summary>
        public Spectrum GetMs1Spectrum(int indMin, int indMax, int imsMin, int imsMax, bool readCentroids, double resolution, double mzMin, double mzMax) {
            return rawFile.ReadSpectrum(Ms1ScanNumbers[indMin], Ms1ScanNumbers[indMax], imsMin, imsMax, readCentroids, resolution, mzMin, mzMax, true);
        }

        public Spectrum GetMs1Spectrum(int ind, bool readCentroids) {
            return GetMs1Spectrum(ind, ind, 0, ms1[ind].nImsScans - 1, readCentroids, ms1[ind].resolution, ms1[ind].min, ms1[ind].max);
        }

        public Spectrum GetMs2Spectrum(int indMin, int indMax, int imsMin, int imsMax, bool readCentroids, double resolution, double mzMin, double mzMax) {
            return rawFile.ReadSpectrum(Ms2ScanNumbers[indMin], Ms2ScanNumbers[indMax], imsMin, imsMax, readCentroids, resolution, mzMin, mzMax, false);
        }

        public Spectrum GetMs2Spectrum(int ind, bool readCentroids) {
            return GetMs2Spectrum(ind, ind, 0, ms2[ind].nImsScans - 1, readCentroids, ms2[ind].resolution, ms2[ind].min, ms2[ind].max);
        }

        public void GetMs2SpectrumArray(int ind, bool readCentroids, ref double[] masses, ref float[] intensities) {
            Spectrum s = GetMs2Spectrum(ind, ind, 0, ms2[ind].nImsScans - 1, readCentroids, ms2[ind].resolution, ms2[ind].min, ms2[ind].max);
            masses = s.Masses;
            intensities = s.Intensities;
        }

        public void GetMs1SpectrumArray(int ind, bool readCentroids, ref double[] masses, ref float[] intensities) {
            Spectrum s = GetMs1Spectrum(ind, readCentroids);
            masses = s.Masses;
            intensities = s.Intensities;
        }

        /// <summary>The MS1 scan nearest in time to the MS2 scan at ind.</summary>
        public int GetClosestMs1IndForMs2Ind(int ind) => GetMs1IndexFromRt(Ms2Rt[ind]);

        public void GetMs3SpectrumArray(int ind, bool readCentroids, out double[] masses, out float[] intensities) {
            Spectrum s = rawFile.ReadSpectrum(Ms3ScanNumbers[ind], Ms3ScanNumbers[ind], 0, ms3[ind].nImsScans - 1, readCentroids,
                ms3[ind].resolution, ms3[ind].min, ms3[ind].max, false);
            masses = s.Masses;
            intensities = s.Intensities;
        }

        /// <summary>K0 of mobility indices in the frame of the MS1 scan at ms1Ind.</summary>
        public double[] Index2K0Ms1(int ms1Ind, double[] imsInds) => rawFile.ReadK0(Ms1ScanNumbers[ms1Ind], imsInds);

        /// <summary>Distinct MS2 isolation windows, ordered by their lower bound.</summary>
        public void GetDiaRanges(out double[] mins, out double[] maxs) {
            var windows = ms2.Select(s => (s.ms2IsolationMin, s.ms2IsolationMax)).Distinct().OrderBy(w => w).ToArray();
            mins = windows.Select(w => w.ms2IsolationMin).ToArray();
            maxs = windows.Select(w => w.ms2IsolationMax).ToArray();
        }

        /// <summary>Data-independent when MS2 scans repeat their isolation windows.</summary>
        public bool CheckIfDia() {
            GetDiaRanges(out double[] mins, out _);
            return mins.Length > 0 && mins.Length < ms2.Length;
        }

        /// <summary>The MS2 indices of each window of GetDiaRanges.</summary>
        public int[][] GetDiaMs2Indices() {
            GetDiaRanges(out double[] mins, out double[] maxs);
            return mins.Select((m, w) => Enumerable.Range(0, ms2.Length)
                .Where(i => ms2[i].ms2IsolationMin == m && ms2[i].ms2IsolationMax == maxs[w]).ToArray()).ToArray();
        }

        /// <summary>The MS2 frame indices of each DIA window group, group k at position k - 1.</summary>
        public int[][] GetDiaMs2IndicesTims() {
            int n = ms2.Length == 0 ? 0 : ms2.Max(s => s.windowGroup);
            return Enumerable.Range(1, Math.Max(n, 0)).Select(g => Enumerable.Range(0, ms2.Length).Where(i => ms2[i].windowGroup == g).ToArray()).ToArray();
        }

        /// <summary>Closes the raw file; it reopens on the next read.</summary>
        public void Dispose() => rawFile.Dispose();

        /// <summary>
        /// Lowest and highest y of the points (x, y) in each of bins equal bins from min to max:
        /// element 0 holds the minima, element 1 the maxima; NaN where a bin has no point.
        /// </summary>
        public static double[][] CalcBinMinMaxInSpectrum(double min, double max, int bins, double[] x, double[] y) {
            var lo = Enumerable.Repeat(double.NaN, bins).ToArray();
            var hi = Enumerable.Repeat(double.NaN, bins).ToArray();
            double step = (max - min) / bins;
            for (int i = 0; i < x.Length; i++) {
                int b = (int) Math.Floor((x[i] - min) / step);
                if (b < 0 || b >= bins) continue;
                lo[b] = double.IsNaN(lo[b]) ? y[i] : Math.Min(lo[b], y[i]);
                hi[b] = double.IsNaN(hi[b]) ? y[i] : Math.Max(hi[b], y[i]);
            }
            return new[] { lo, hi };
        }
    }
}
