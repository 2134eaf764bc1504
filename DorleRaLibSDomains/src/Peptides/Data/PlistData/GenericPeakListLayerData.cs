/*
 * Keeps one raw file's peak-list layer: per-peak arrays in standard, NeuCode and index-keyed DIA
 * variants, plus side files for calibration, MS/MS matches, scan maps, multiplets, charge pairs
 * and intensity corrections. Most getters check a cached field, call a Read... method that usually
 * returns quietly when its file is absent, and return the field, so null or -1 afterwards means no
 * data. Write... methods must keep the byte order their Read... partners expect. Cluster members
 * become intensity-weighted neutral masses, which are averaged into multiplet masses. Retention
 * time and ion mobility map through sorted tables with clamping and interpolation. Subclasses
 * supply cluster and peak access through the abstract members.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data.RunTypes;
using DorleRaLibS.Domains.Peptides.Features;
using DorleRaLibS.Domains.Peptides.Search;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Data.PlistData {
    /// <summary>
    /// Holds one raw file's peak-list data. Most sets live in separate files next to basePath and
    /// are loaded lazily on first access. After a read, null means the file did not exist.
    /// </summary>
    public abstract class GenericPeakListLayerData : IRecalibrationData {
        /// <summary>
        /// Prefix of every side-file path. The constructor hands it to the non-DIA PersistentArrays
        /// through PrependPath, and the DIA wrappers receive it when they are first created for an
        /// index.
        /// </summary>
        internal string basePath;
        /// <summary>
        /// Per-scan mass correction. It is filled by ReadCalibration or
        /// SetTimeDependentMassCorrection and written by WriteCalibration. Dispose sets it back to
        /// null, so the ScanDependentCalibration getter then reads the file again.
        /// </summary>
        internal double[] scanDependentCalibration;
        /// <summary>
        /// Intensity-dependent mass correction, stored in the calibration file after the scan
        /// corrections. Recalibrate3 replaces it, and Dispose disposes and clears it.
        /// </summary>
        internal LinearInterpolator intensDependentCalibration;
        /// <summary>
        /// Loaded on demand by the CompositionInfo getter. It stays null when the composition file
        /// is missing.
        /// </summary>
        internal CompositionInfo compositionInfo;

        /// <summary>
        /// Subclasses use this path for the isotope cluster file. Dispose sets it to null.
        /// </summary>
        protected string isotopeClusterPath;
        /// <summary>
        /// Each PersistentArray pairs one per-peak array with a file-name suffix. The public
        /// properties below only read or assign its Data, and all of them are indexed by peak
        /// index.
        /// </summary>
        private readonly PersistentArray<double> minTimes = new PersistentArray<double>(Suffix.peaksMinT);
        private readonly PersistentArray<int> minRtIndsTmp = new PersistentArray<int>(Suffix.peaksMinTind);
        private readonly PersistentArray<double> minTimesNeucode = new PersistentArray<double>(Suffix.peaksMinTNeucode);
        private readonly PersistentArray<int> minRtIndsNeucode = new PersistentArray<int>(Suffix.peaksMinTindNeucode);
        /// <summary>
        /// The DIA variants are dictionaries keyed by DIA index. A wrapper is created the first
        /// time its index is read or set, with the file name formed from the base suffix plus
        /// ".dia" and the index.
        /// </summary>
        private readonly Dictionary<int, PersistentArray<double>> minTimesDia = new Dictionary<int, PersistentArray<double>>();
        private readonly Dictionary<int, PersistentArray<int>> minRtIndsDia = new Dictionary<int, PersistentArray<int>>();
        private readonly PersistentArray<double> maxMz = new PersistentArray<double>(Suffix.peaksMaxM);
        private readonly PersistentArray<double> minMz = new PersistentArray<double>(Suffix.peaksMinM);
        private readonly PersistentArray<double> minMzNeucode = new PersistentArray<double>(Suffix.peaksMinMNeucode);
        private readonly PersistentArray<double> maxMzNeucode = new PersistentArray<double>(Suffix.peaksMaxMNeucode);
        private readonly PersistentArray<double> maxTimes = new PersistentArray<double>(Suffix.peaksMaxT);
        private readonly PersistentArray<int> maxRtIndsTmp = new PersistentArray<int>(Suffix.peaksMaxTind);
        private readonly PersistentArray<double> maxTimesNeucode = new PersistentArray<double>(Suffix.peaksMaxTNeucode);
        private readonly PersistentArray<int> maxRtIndsNeucode = new PersistentArray<int>(Suffix.peaksMaxTindNeucode);
        private readonly Dictionary<int, PersistentArray<double>> maxTimesDia = new Dictionary<int, PersistentArray<double>>();
        private readonly Dictionary<int, PersistentArray<int>> maxRtIndsDia = new Dictionary<int, PersistentArray<int>>();
        private readonly PersistentArray<double> centerMz = new PersistentArray<double>(Suffix.peaksCmz);
        private readonly PersistentArray<double> centerMzNeucode = new PersistentArray<double>(Suffix.peaksCmzNeucode);
        private readonly Dictionary<int, PersistentArray<double>> centerMzDia = new Dictionary<int, PersistentArray<double>>();
        private readonly PersistentArray<double> intensities = new PersistentArray<double>(Suffix.peaksInt);
        private readonly PersistentArray<double> intensitiesNeucode = new PersistentArray<double>(Suffix.peaksIntNeucode);
        private readonly Dictionary<int, PersistentArray<double>> intensitiesDia = new Dictionary<int, PersistentArray<double>>();
        private readonly PersistentArray<long> filePos = new PersistentArray<long>(Suffix.peaksFilePos);
        private readonly Dictionary<int, PersistentArray<long>> filePosDia = new Dictionary<int, PersistentArray<long>>();
        private readonly PersistentArray<long> filePosNeucode = new PersistentArray<long>(Suffix.peaksFilePosNeucode);
        /// <summary>
        /// NeuCode cluster membership as arrays of peak indices, with NeucodePeakToCluster holding
        /// the reverse map per peak.
        /// </summary>
        private readonly PersistentArray<int[]> neucodeClusters = new PersistentArray<int[]>(Suffix.neucodeClusters);
        private readonly PersistentArray<int> neucodePeakToCluster = new PersistentArray<int>(Suffix.neucodePeakToCluster);
        /// <summary>
        /// Maps an MS2 index to its scan number. IsIdentified uses it to turn MS/MS match indices
        /// into scan numbers before looking up identifications.
        /// </summary>
        private readonly PersistentArray<int> ms2ScanNumbers =
            new PersistentArray<int>(Suffix.peaks + Suffix.scanNum);
        private readonly PersistentArray<int> evidenceIndices =
            new PersistentArray<int>(Suffix.peaks + Suffix.evidenceInd);
        private readonly PersistentArray<double> intensityFractionsMs =
            new PersistentArray<double>(Suffix.ifm);

        /// <summary>
        /// Path of the main peaks file. InitReader opens it, GetDataPathDia derives DIA paths from
        /// it, and Dispose clears it.
        /// </summary>
        protected string dataPath;
        private string dataPathNeucode;
        private readonly string calibrationPath;
        private readonly string compositionInfoPath;

        /// <summary>
        /// Per-peak isotope cluster index. AssembleScanNumToIsotopeIndex skips peaks whose entry is
        /// negative.
        /// </summary>
        private readonly PersistentArray<int> isotopeClusterIndices =
            new PersistentArray<int>(Suffix.peaksIcl);
        private readonly Dictionary<int, PersistentArray<int>> isotopeClusterIndicesDia =
            new Dictionary<int, PersistentArray<int>>();
        protected readonly string multipletPath;
        private readonly string massErrorNormPath;
        /// <summary>
        /// Loaded lazily from massErrorNormPath by the MassErrorNormalization getter.
        /// WriteMassErrorNorm writes a default when it is null.
        /// </summary>
        private AutocorrFitfunc massErrorNormalization;
        private readonly string chargePairsPath;
        /// <summary>
        /// Pairs of multiplet indices found by FindChargePairs. The first element is the multiplet
        /// that ranks higher or equal by uncalibrated mass, and the second is a lighter or equal
        /// partner of another charge.
        /// </summary>
        protected int[][] chargePairs;
        private readonly string intensityCorrectionsPath;
        protected LinearInterpolator intensityCorrectionMz;
        protected LinearInterpolator intensityCorrectionRt;
        private string quartilePath;
        private readonly string countPath;
        private readonly string countPathNeucode;
        protected readonly string countPathDia;
        /// <summary>
        /// Peak counts per DIA index, read lazily from the countPathDia + index files. It is null
        /// until GetPeakCountDia or SetIndexDataDia first runs.
        /// </summary>
        protected Dictionary<int, int> peakCountDia;
        private readonly string msmsMatchesPath;
        private readonly string msmsMatchesMultiPath;
        private readonly string versionPath;

        /// <summary>
        /// Reader over the main peaks file, opened by InitReader. DisposeDataReaders and Dispose
        /// close it and set it to null.
        /// </summary>
        protected BinaryReader dataReader;
        protected Dictionary<int, BinaryReader> dataReaderDia = new Dictionary<int, BinaryReader>();
        protected BinaryReader dataReaderNeucode;

        private string version;
        private readonly string mzrtInfoPath;
        /// <summary>
        /// Raw MS1 retention times, indexed by MS1 scan. The binary searches in
        /// GetCalibratedRtFromRt need it sorted ascending, and ms1RtCorrected holds the calibrated
        /// time for the same index.
        /// </summary>
        protected double[] ms1Rt;
        private double[] ms1RtCorrected;
        /// <summary>
        /// Raw MS2 retention times. ms2RtCorrected is derived from them by shifting each with the
        /// delta of the nearest MS1 scan.
        /// </summary>
        private double[] ms2Rt;
        private double[] ms2RtCorrected;
        private readonly string mzIonMobInfoPath;
        /// <summary>
        /// Uncalibrated ion mobilities in ascending order, paired index by index with
        /// ionMobilitiesCalibrated for the interpolation in GetCalibratedIonMobFromIonMob.
        /// </summary>
        protected double[] ionMobilitiesUncalibrated;
        private double[] ionMobilitiesCalibrated;
        private readonly string intensityFractionPath;
        private readonly string precursorDataPath;
        private readonly string scanInfoPathMulti;
        /// <summary>
        /// Scan number to a three-element array of multiplet index, cluster slot and isotope
        /// number, as built by AssembleScanNumToMultipletIndex.
        /// </summary>
        protected Dictionary<int, int[]> msmsScanNumberToMultipletInfo;
        private readonly string scanInfoPathIso;
        /// <summary>
        /// Scan number to isotope cluster index. It is built by AssembleScanNumToIsotopeIndex or
        /// read from scanInfoPathIso.
        /// </summary>
        protected Dictionary<int, int> msmsScanNumberToIsotopeIndex;
        private readonly string scanInfoPathPeak;
        /// <summary>
        /// Scan number to peak index. PeakIndexToMsmsScanNumber inverts this map.
        /// </summary>
        protected Dictionary<int, int> msmsScanNumberToPeakIndex;
        /// <summary>
        /// Loaded lazily by the Multiplets getter and filled with computed masses by PrecalcMasses.
        /// </summary>
        private Multiplet[] multiplets;
        /// <summary>
        /// -1 means the count has not been loaded. It is set by PeakCount, ReadMsmsMatches and
        /// SetIndexData.
        /// </summary>
        private int peakCount = -1;
        private int peakCountNeucode = -1;
        /// <summary>
        /// Per DIA index, the isotope cluster ids grouped by charge. The getter below throws for an
        /// index that was never set.
        /// </summary>
        internal readonly Dictionary<int, int[][]> isotopeClusterIdsByChargeDia = new Dictionary<int, int[][]>();
        /// <summary>
        /// Multiplets per DIA index, loaded by ReadMultipletsDia or set directly with
        /// SetMultipletsDia.
        /// </summary>
        internal Dictionary<int, Multiplet[]> multipletsDia = new Dictionary<int, Multiplet[]>();

        /// <summary>
        /// Only builds file paths from basePath. Nothing is read until a member first needs it.
        /// </summary>
        protected GenericPeakListLayerData(string basePath) {
            this.basePath = basePath;
            // All non-DIA per-peak arrays receive the base path here. DIA wrappers get it later,
            // in the methods that create them.
            minTimes.PrependPath(basePath);
            minRtIndsTmp.PrependPath(basePath);
            minTimesNeucode.PrependPath(basePath);
            minRtIndsNeucode.PrependPath(basePath);
            maxTimes.PrependPath(basePath);
            maxRtIndsTmp.PrependPath(basePath);
            maxTimesNeucode.PrependPath(basePath);
            maxRtIndsNeucode.PrependPath(basePath);
            centerMz.PrependPath(basePath);
            centerMzNeucode.PrependPath(basePath);
            intensities.PrependPath(basePath);
            intensitiesNeucode.PrependPath(basePath);
            filePos.PrependPath(basePath);
            filePosNeucode.PrependPath(basePath);
            neucodeClusters.PrependPath(basePath);
            neucodePeakToCluster.PrependPath(basePath);
            ms2ScanNumbers.PrependPath(basePath);
            evidenceIndices.PrependPath(basePath);
            intensityFractionsMs.PrependPath(basePath);
            isotopeClusterIndices.PrependPath(basePath);
            minMz.PrependPath(basePath);
            maxMz.PrependPath(basePath);
            minMzNeucode.PrependPath(basePath);
            maxMzNeucode.PrependPath(basePath);
            // The side files below are opened directly with BinaryReader and BinaryWriter, so only
            // their full paths are kept.
            isotopeClusterPath = basePath + Suffix.iso;
            multipletPath = basePath + Suffix.sil;
            massErrorNormPath = basePath + Suffix.errNorm;
            chargePairsPath = basePath + Suffix.cPairs;
            intensityCorrectionsPath = basePath + Suffix.intCor;
            quartilePath = basePath + Suffix.quart;
            msmsMatchesPath = basePath + Suffix.msmsMat;
            msmsMatchesMultiPath = basePath + Suffix.msmsMatSil;
            versionPath = basePath + Suffix.dotVer;
            calibrationPath = basePath + Suffix.cal;
            compositionInfoPath = basePath + Suffix.compred;
            intensityFractionPath = basePath + Suffix.If;
            precursorDataPath = basePath + Suffix.pd;
            // The count, scan-info and retention-time files extend the peaks path instead of
            // basePath. Their names therefore all share the peaks suffix.
            string peaksPath = basePath + Suffix.peaks;
            dataPath = peaksPath;
            dataPathNeucode = peaksPath + Suffix.neucode;
            countPath = peaksPath + Suffix.count;
            countPathDia = peaksPath + Suffix.countDia;
            countPathNeucode = peaksPath + Suffix.countNeucode;
            scanInfoPathMulti = peaksPath + Suffix.scanInfoS;
            scanInfoPathIso = peaksPath + Suffix.scanInfoI;
            scanInfoPathPeak = peaksPath + Suffix.scanInfoP;
            mzrtInfoPath = peaksPath + Suffix.mzRtInfo;
            mzIonMobInfoPath = basePath + Suffix.peaks + Suffix.mzImsInfo;
        }

        /// <summary>
        /// These abstract members carry the format-specific work. The shared code here calls
        /// GetIsotopeClusterMembers, GetIsotopeClusterCharge, GetGenericIsotopeCluster and the
        /// per-cluster mass estimates.
        /// </summary>
        public abstract int IsotopeClusterCount { get; }
        public abstract int GetIsotopeClusterCountDia(int index);
        public abstract int[] GetIsotopeClusterMembers(int index);
        public abstract void CorrectMasses(double[] scanDependentCali, bool isPpm, IntensityDetermination intensityDetermination);
        public abstract int GetIsotopeClusterCharge(int index);
        public abstract int GetIsotopeClusterChargeDia(int i, int diaInd);
        public abstract double GetIsotopeClusterIntensity(int ind, Func<int, GenericPeak> getPeak);
        public abstract double GetIsotopeClusterIntensityDia(int ind, Func<int, GenericPeak> getPeak, int diaIndex);
        public abstract double GetMz(int peakIndex, out int npoints, out int firstScanInd, out int lastScanInd, double intensity);
        public abstract double GetMzUncalibrated(int peakIndex, out int npoints, out int firstScanInd, out int lastScanInd, double intensity);
        public abstract double GetMzDia(int peakIndex, out int npoints, out int firstScanInd, out int lastScanInd, double intensity, int diaInd);
        /// <summary>
        /// Per-cluster mass estimate with intensity and scan range. The list-based private
        /// overloads further down average its results over the clusters of a multiplet.
        /// </summary>
        public abstract double GetFullIsotopePatternMassEstimateNoBootstrap(int isotopeClusterIndex, int isotopePatternStart,
            out double intensity, out int npoints, out int firstScanInd, out int lastScanInd, out int niso);
        public abstract double GetFullIsotopePatternMassEstimateNoBootstrapUncalibrated(int isotopeClusterIndex, int isotopePatternStart,
            out double intensity, out int npoints, out int firstScanInd, out int lastScanInd, out int niso);
        public abstract double GetFullIsotopePatternMassEstimateNoBootstrapDia(int isotopeClusterIndex, int isotopePatternStart,
            out double intensity, out int npoints, int diaInd);
        public abstract double GetRt(int scanNumber, out int charge, out double intens, out double ionMobilityInd);
        public abstract double GetMzNodispose(GenericPeak p, out int npoints, out int firstScanInd, out int lastScanInd, double intensity);
        public abstract IsotopeCluster GetGenericIsotopeCluster(int index);
        /// <summary>
        /// Fills the cache for the given peak indices. PrecalcMasses calls it once per batch built
        /// by GetNextPeakInds.
        /// </summary>
        public abstract void ReadPeaks(Cache<int, GenericPeak> cache, int[] peakInds);
        public abstract void FindChargePairs(BasicGroupParams par);
        /// <summary>
        /// GetCenterMzDia, GetIntensitiesDia and GetFilePos call this the first time they see a DIA
        /// index.
        /// </summary>
        public abstract void InitDia(int diaInd);
        public abstract void CalcIntensityCorrection(BasicGroupParams par, RawFileLayer rawFile);
        public abstract IsotopeCluster GetIsotopeClusterGeneric(int index);
        public abstract void WriteIsotopeClusters();
        public abstract void ReadIsotopeClusters();

        /// <summary>
        /// One cubic spline per m/z range. While it is null, several mass methods call
        /// ReadCalibration first.
        /// </summary>
        public CubicSpline[] MzDependentCalibration { get; set; }

        public LinearInterpolator IntensDependentCalibration => intensDependentCalibration;

        public bool MassRecalibrationInPpm { get; set; }

        /// <summary>
        /// For example, index 2 gives dataPath + ".dia2". The multiplet path below adds "dia"
        /// without a dot.
        /// </summary>
        protected string GetDataPathDia(int index)
        {
            return dataPath + ".dia" + index;
        }

        protected string GetMultipletPathDia(int index)
        {
            return multipletPath + "dia" + index;
        }

        /// <summary>
        /// The three quartile curve sets, keyed by an integer position. ReadQuartiles loads them
        /// together, and WriteQuartiles writes them in the order 10, 20, 21.
        /// </summary>
        public Dictionary<int, LinearInterpolator> Medians10 { get; set; }
        public Dictionary<int, LinearInterpolator> Medians20 { get; set; }
        public Dictionary<int, LinearInterpolator> Medians21 { get; set; }
        /// <summary>
        /// Indexed by peak. Each entry lists the MS2 indices matched to that peak, or is null when
        /// there are none.
        /// </summary>
        internal int[][] MsmsMatches { get; set; }
        /// <summary>
        /// Indexed by multiplet. Each entry lists the MS2 indices of all member peaks, as assembled
        /// by AssembleScanNumToMultipletIndex.
        /// </summary>
        internal int[][] MsmsMatchesMultiplet { get; set; }

        /// <summary>
        /// These three arrays are indexed by MS2 index and are sized to the MS2 count by
        /// FillIntensityPercentage. ReadIntensityFractions loads them together.
        /// </summary>
        public double[] IntensityFractionsWindow { get; set; }
        public double[] IntensityFractionsTotal { get; set; }
        public double[] BasePeakFractions { get; set; }

        /// <summary>
        /// The five precursor arrays share MS2 indexing. FillPrecursorIntensity creates them at the
        /// same length, and ReadPrecursorData loads them together.
        /// </summary>
        public int[] PrecursorFullScanNumbers { get; set; }
        public double[] PrecursorIntensities { get; set; }
        public double[] PrecursorApexFractions { get; set; }
        public int[] PrecursorApexOffsets { get; set; }

        public double[] PrecursorApexOffsetsTime { get; set; }

        public int[][] IsoClusterIdsByCharge { get; set; }

        /// <summary>
        /// No default exists here. An index that was never set throws KeyNotFoundException.
        /// </summary>
        public int[][] GetIsotopeClusterIdsByChargeDia(int index)
        {
            return isotopeClusterIdsByChargeDia[index];
        }

        public void SetIsotopeClusterIdsByChargeDia(int index, int[][] value)
        {
            isotopeClusterIdsByChargeDia[index] = value;
        }

        /// <summary>
        /// Goes through the Multiplet overload, so the charge is that of the multiplet's first
        /// isotope cluster.
        /// </summary>
        public int GetMultipletCharge(int index)
        {
            return GetMultipletCharge(GetMultiplet(index));
        }

        /// <summary>
        /// Per-peak start time. GetPeaksInRectangle maps it through GetCalibratedRtFromRt, so it is
        /// on the raw MS1 time scale.
        /// </summary>
        public double[] MinTimes
        {
            get { return minTimes.Data; }
            set { minTimes.Data = value; }
        }

        public int[] MinRtIndsTmp
        {
            get { return minRtIndsTmp.Data; }
            set { minRtIndsTmp.Data = value; }
        }

        public double[] GetMinTimesDia(int index)
        {
            if (!minTimesDia.ContainsKey(index))
            {
                // Each DIA index has its own stored array, named by the base suffix plus ".dia"
                // and the index. It is created on first use.
                minTimesDia[index] = new PersistentArray<double>(Suffix.peaksMinT + ".dia" + index);
                minTimesDia[index].PrependPath(basePath);
            }
            return minTimesDia[index].Data;
        }

        /// <summary>
        /// Uses the same create-on-first-use pattern as GetMinTimesDia. Unlike the centre m/z,
        /// intensity and file position getters, it does not call InitDia.
        /// </summary>
        public int[] GetMinRtIndsDia(int index)
        {
            if (!minRtIndsDia.ContainsKey(index))
            {
                minRtIndsDia[index] = new PersistentArray<int>(Suffix.peaksMinTind + ".dia" + index);
                minRtIndsDia[index].PrependPath(basePath);
            }
            return minRtIndsDia[index].Data;
        }

        /// <summary>
        /// Creating the wrapper before assigning lets a set come before any get for this index. A
        /// later get then returns the same wrapper and its data.
        /// </summary>
        public void SetMinTimesDia(int index, double[] value) {
            if (!minTimesDia.ContainsKey(index))
            {
                minTimesDia[index] = new PersistentArray<double>(Suffix.peaksMinT + ".dia" + index);
                minTimesDia[index].PrependPath(basePath);
            }
            minTimesDia[index].Data = value;
        }

        public void SetMinRtIndsDia(int index, int[] value)
        {
            if (!minRtIndsDia.ContainsKey(index))
            {
                minRtIndsDia[index] = new PersistentArray<int>(Suffix.peaksMinTind + ".dia" + index);
                minRtIndsDia[index].PrependPath(basePath);
            }
            minRtIndsDia[index].Data = value;
        }

        public double[] MinTimesNeucode
        {
            get { return minTimesNeucode.Data; }
            set { minTimesNeucode.Data = value; }
        }

        public int[] MinRtIndsNeucode
        {
            get { return minRtIndsNeucode.Data; }
            set { minRtIndsNeucode.Data = value; }
        }

        public double[] MinMzNeucode
        {
            get { return minMzNeucode.Data; }
            set { minMzNeucode.Data = value; }
        }

        /// <summary>
        /// SetIndexData replaces this and MinMz only when it is called with hasMassBounds set to
        /// true.
        /// </summary>
        public double[] MaxMz
        {
            get { return maxMz.Data; }
            set { maxMz.Data = value; }
        }

        public double[] MinMz
        {
            get { return minMz.Data; }
            set { minMz.Data = value; }
        }

        public double[] MaxMzNeucode
        {
            get { return maxMzNeucode.Data; }
            set { maxMzNeucode.Data = value; }
        }

        public double[] MaxTimes
        {
            get { return maxTimes.Data; }
            set { maxTimes.Data = value; }
        }

        public int[] MaxRtIndsTmp
        {
            get { return maxRtIndsTmp.Data; }
            set { maxRtIndsTmp.Data = value; }
        }

        public double[] MaxTimesNeucode
        {
            get { return maxTimesNeucode.Data; }
            set { maxTimesNeucode.Data = value; }
        }

        public int[] MaxRtIndsNeucode
        {
            get { return maxRtIndsNeucode.Data; }
            set { maxRtIndsNeucode.Data = value; }
        }

        /// <summary>
        /// Uses the same lazy wrapper pattern as GetMinTimesDia, without InitDia.
        /// </summary>
        public double[] GetMaxTimesDia(int index)
        {
            if (!maxTimesDia.ContainsKey(index))
            {
                maxTimesDia[index] = new PersistentArray<double>(Suffix.peaksMaxT + ".dia" + index);
                maxTimesDia[index].PrependPath(basePath);
            }
            return maxTimesDia[index].Data;
        }

        public int[] GetMaxRtIndsDia(int index)
        {
            if (!maxRtIndsDia.ContainsKey(index))
            {
                maxRtIndsDia[index] = new PersistentArray<int>(Suffix.peaksMaxTind + ".dia" + index);
                maxRtIndsDia[index].PrependPath(basePath);
            }
            return maxRtIndsDia[index].Data;
        }

        public void SetMaxTimesDia(int index, double[] value) {
            if (!maxTimesDia.ContainsKey(index))
            {
                maxTimesDia[index] = new PersistentArray<double>(Suffix.peaksMaxT + ".dia" + index);
                maxTimesDia[index].PrependPath(basePath);
            }
            maxTimesDia[index].Data = value;
        }

        public void SetMaxRtIndsDia(int index, int[] value)
        {
            if (!maxRtIndsDia.ContainsKey(index))
            {
                maxRtIndsDia[index] = new PersistentArray<int>(Suffix.peaksMaxTind + ".dia" + index);
                maxRtIndsDia[index].PrependPath(basePath);
            }
            maxRtIndsDia[index].Data = value;
        }

        /// <summary>
        /// Its length is the peak count. WriteCount writes CenterMz.Length, and SetIndexData sets
        /// peakCount to the same length.
        /// </summary>
        public double[] CenterMz
        {
            get { return centerMz.Data; }
            set { centerMz.Data = value; }
        }

        public double[] GetCenterMzDia(int index)
        {
            // The first request for a DIA index calls InitDia before the stored array is opened.
            if (!centerMzDia.ContainsKey(index))
            {
                InitDia(index);
                centerMzDia[index] = new PersistentArray<double>(Suffix.peaksCmz + ".dia" + index);
                centerMzDia[index].PrependPath(basePath);
            }
            return centerMzDia[index].Data;
        }

        /// <summary>
        /// This setter does not call InitDia. If it runs before GetCenterMzDia for the same index,
        /// the getter finds the key and does not call InitDia either.
        /// </summary>
        public void SetCenterMzDia(int index, double[] value)
        {
            if (!centerMzDia.ContainsKey(index))
            {
                centerMzDia[index] = new PersistentArray<double>(Suffix.peaksCmz + ".dia" + index);
                centerMzDia[index].PrependPath(basePath);
            }
            centerMzDia[index].Data = value;
        }

        public double[] CenterMzNeucode
        {
            get { return centerMzNeucode.Data; }
            set { centerMzNeucode.Data = value; }
        }

        public double[] Intensities
        {
            get { return intensities.Data; }
            set { intensities.Data = value; }
        }

        /// <summary>
        /// Like GetCenterMzDia, the first call for an index runs InitDia before the wrapper is
        /// created.
        /// </summary>
        public double[] GetIntensitiesDia(int index)
        {
            if (!intensitiesDia.ContainsKey(index))
            {
                InitDia(index);
                intensitiesDia[index] = new PersistentArray<double>(Suffix.peaksInt + ".dia" + index);
                intensitiesDia[index].PrependPath(basePath);
            }
            return intensitiesDia[index].Data;
        }

        public void SetIntensitiesDia(int index, double[] value)
        {
            if (!intensitiesDia.ContainsKey(index))
            {
                intensitiesDia.Add(index, new PersistentArray<double>(Suffix.peaksInt + ".dia" + index));
                intensitiesDia[index].PrependPath(basePath);
            }
            intensitiesDia[index].Data = value;
        }

        public double[] IntensitiesNeucode
        {
            get { return intensitiesNeucode.Data; }
            set { intensitiesNeucode.Data = value; }
        }

        /// <summary>
        /// Per-peak position in the peaks file. WriteCounts sets it to null once the count has been
        /// written.
        /// </summary>
        public long[] FilePos
        {
            get { return filePos.Data; }
            set { filePos.Data = value; }
        }

        public long[] GetFilePos(int diaIndex)
        {
            // A negative index selects the non-DIA peak positions.
            if (diaIndex < 0)
            {
                return filePos.Data;
            }
            if (!filePosDia.ContainsKey(diaIndex))
            {
                InitDia(diaIndex);
                filePosDia[diaIndex] = new PersistentArray<long>(Suffix.peaksFilePos + ".dia" + diaIndex);
                filePosDia[diaIndex].PrependPath(basePath);
            }
            return filePosDia[diaIndex].Data;
        }

        public long[] FilePosNeucode
        {
            get { return filePosNeucode.Data; }
            set { filePosNeucode.Data = value; }
        }

        public int[][] NeucodeClusters
        {
            get { return neucodeClusters.Data; }
            set { neucodeClusters.Data = value; }
        }

        public int[] NeucodePeakToCluster
        {
            get { return neucodePeakToCluster.Data; }
            set { neucodePeakToCluster.Data = value; }
        }

        /// <summary>
        /// Set by SetRawInfo and cleared by Dispose.
        /// </summary>
        public int[] Ms2ScanNumbers
        {
            get { return ms2ScanNumbers.Data; }
            set { ms2ScanNumbers.Data = value; }
        }

        public int[] EvidenceIndices
        {
            get { return evidenceIndices.Data; }
            set { evidenceIndices.Data = value; }
        }

        public double[] IntensityFractionsMs
        {
            get { return intensityFractionsMs.Data; }
            set { intensityFractionsMs.Data = value; }
        }

        /// <summary>
        /// SetIndexData does not fill this array. AssembleScanNumToIsotopeIndex reads it per peak.
        /// </summary>
        public int[] IsotopeClusterIndices
        {
            get { return isotopeClusterIndices.Data; }
            set { isotopeClusterIndices.Data = value; }
        }

        /// <summary>
        /// Does not call InitDia. It only creates the wrapper over peaksIcl + ".dia" + index.
        /// </summary>
        public int[] GetIsotopeClusterIndicesDia(int index)
        {
            if (!isotopeClusterIndicesDia.ContainsKey(index))
            {
                isotopeClusterIndicesDia[index] = new PersistentArray<int>(Suffix.peaksIcl + ".dia" + index);
                isotopeClusterIndicesDia[index].PrependPath(basePath);
            }
            return isotopeClusterIndicesDia[index].Data;
        }

        public void SetIsotopeClusterIndicesDia(int index, int[] value)
        {
            if (!isotopeClusterIndicesDia.ContainsKey(index))
            {
                isotopeClusterIndicesDia[index] = new PersistentArray<int>(Suffix.peaksIcl + ".dia" + index);
                isotopeClusterIndicesDia[index].PrependPath(basePath);
            }
            isotopeClusterIndicesDia[index].Data = value;
        }

        /// <summary>
        /// When the calibration file is missing, ReadCalibration returns early and this stays null.
        /// Every later access then checks for the file again.
        /// </summary>
        public double[] ScanDependentCalibration {
            get {
                if (scanDependentCalibration == null) {
                    ReadCalibration();
                }
                return scanDependentCalibration;
            }
        }

        /// <summary>
        /// Lazy like ScanDependentCalibration. A missing composition file leaves null, and the
        /// setter can supply a value instead.
        /// </summary>
        public CompositionInfo CompositionInfo {
            get {
                if (compositionInfo == null) {
                    ReadCompositionInfo();
                }
                return compositionInfo;
            }
            set { compositionInfo = value; }
        }

        public int PeakCount {
            get {
                // -1 means not yet loaded. It stays -1 when the count file does not exist.
                if (peakCount == -1 && File.Exists(countPath)) {
                    BinaryReader reader = FileUtils.GetBinaryReader(countPath);
                    peakCount = reader.ReadInt32();
                    reader.Close();
                }
                return peakCount;
            }
            // The setter replaces the cached count directly. ReadMsmsMatches and SetIndexData also
            // overwrite the same field.
            set { peakCount = value; }
        }

        public int GetPeakCountDia(int index)
        {
            if (peakCountDia == null)
            {
                peakCountDia = new Dictionary<int, int>();
            }
            // If the count file is missing, the key stays absent and the lookup below throws
            // KeyNotFoundException.
            if (!peakCountDia.ContainsKey(index) && File.Exists(countPathDia + index))
            {
                BinaryReader reader = FileUtils.GetBinaryReader(countPathDia + index);
                peakCountDia.Add(index, reader.ReadInt32());
                reader.Close();
            }
            return peakCountDia[index];
        }

        /// <summary>
        /// There is no setter. SetIndexDataNeucode writes the field directly.
        /// </summary>
        public int PeakCountNeucode {
            get {
                // Same lazy pattern as PeakCount. -1 means not yet loaded.
                if (peakCountNeucode == -1 && File.Exists(countPathNeucode)) {
                    var reader = FileUtils.GetBinaryReader(countPathNeucode);
                    peakCountNeucode = reader.ReadInt32();
                    reader.Close();
                }
                return peakCountNeucode;
            }
        }

        /// <summary>
        /// Writes the count as a single Int32, which PeakCount reads back. CenterMz must therefore
        /// be loaded or set first.
        /// </summary>
        public void WriteCount()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(countPath);
            writer.Write(CenterMz.Length);
            writer.Close();
        }

        /// <summary>
        /// The NeuCode counterpart of WriteCount, read back by PeakCountNeucode.
        /// </summary>
        public void WriteCountNeucode() {
            var writer = FileUtils.GetBinaryWriter(countPathNeucode);
            writer.Write(CenterMzNeucode.Length);
            writer.Close();
        }

        /// <summary>
        /// This inverts the scan-to-peak map into peak-to-scans. Peaks marked -1 are left out, and
        /// a peak can collect several scans.
        /// </summary>
        private Dictionary<int, List<int>> PeakIndexToMsmsScanNumber
        {
            get
            {
                // Only the scan-to-peak map is cached. The inverted dictionary is rebuilt on every
                // access, so callers that use it repeatedly should keep the result.
                if (msmsScanNumberToPeakIndex == null) {
                    ReadScanInfoPeak();
                }
                var result = new Dictionary<int, List<int>>();
                if (msmsScanNumberToPeakIndex == null) {
                    return result;
                }
                // For example, scans 101 and 105 both mapped to peak 7 give an entry 7 holding
                // both scans. A scan mapped to -1 is dropped.
                foreach (int scanNumber in msmsScanNumberToPeakIndex.Keys)
                {
                    int peakIndex = msmsScanNumberToPeakIndex[scanNumber];
                    if (peakIndex != -1 && !result.ContainsKey(peakIndex))
                    {
                        result.Add(peakIndex, new List<int>());
                    }
                    if (peakIndex != -1)
                    {
                        result[peakIndex].Add(scanNumber);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Returns NaN both when the fractions file is missing and when ind lies outside the array,
        /// so the two cases look the same to the caller.
        /// </summary>
        public double GetMs2ParentIntensityFractionWindow(int ind) {
            if (IntensityFractionsWindow == null) {
                ReadIntensityFractions();
            }
            if (IntensityFractionsWindow == null) {
                return double.NaN;
            }
            if (ind < 0 || ind >= IntensityFractionsWindow.Length) {
                return double.NaN;
            }
            return IntensityFractionsWindow[ind];
        }

        /// <summary>
        /// Same lazy load and NaN rules as the window fraction, on the total fraction array.
        /// </summary>
        public double GetMs2ParentIntensityFractionTotal(int ind) {
            if (IntensityFractionsTotal == null) {
                ReadIntensityFractions();
            }
            if (IntensityFractionsTotal == null) {
                return double.NaN;
            }
            if (ind < 0 || ind >= IntensityFractionsTotal.Length) {
                return double.NaN;
            }
            return IntensityFractionsTotal[ind];
        }

        /// <summary>
        /// Same lazy load and NaN rules, on the base peak fraction array.
        /// </summary>
        public double GetMs2ParentBasePeakFraction(int ind) {
            if (BasePeakFractions == null) {
                ReadIntensityFractions();
            }
            if (BasePeakFractions == null) {
                return double.NaN;
            }
            if (ind < 0 || ind >= BasePeakFractions.Length) {
                return double.NaN;
            }
            return BasePeakFractions[ind];
        }

        internal Dictionary<int, List<int>> IsotopeClusterIndexToMsmsScanNumbers
        {
            get
            {
                // Clusters must exist before IsotopeClusterCount and GetIsotopeClusterMembers can
                // be used below.
                EnsureIsotopeClusters();
                Dictionary<int, List<int>> peakIndexToMsmsScanNumber = PeakIndexToMsmsScanNumber;
                var result = new Dictionary<int, List<int>>();
                // Only clusters with at least one matched scan get an entry.
                for (int index=0; index<IsotopeClusterCount; index++)
                {
                    int[] peakIndices = GetIsotopeClusterMembers(index);
                    var scanNumbers = new List<int>();
                    // Scans of all member peaks are concatenated in member order. For example,
                    // members 3 and 4 with scans 50 and 52 give the list 50, 52.
                    foreach (int peakIndex in peakIndices)
                    {
                        if (peakIndexToMsmsScanNumber.ContainsKey(peakIndex))
                        {
                            List<int> list = peakIndexToMsmsScanNumber[peakIndex];
                            scanNumbers.AddRange(list);
                        }
                    }
                    if (scanNumbers.Count > 0)
                    {
                        result.Add(index, scanNumbers);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Returns an empty array, not null, when the matches file is missing. Duplicate MS2
        /// indices from different members are kept.
        /// </summary>
        public int[] GetMsmsMatchesForIsotopeCluster(int i)
        {
            if (MsmsMatches == null) {
                ReadMsmsMatches();
            }
            if (MsmsMatches == null) {
                return new int[0];
            }
            int[] peaks = GetIsotopeClusterMembers(i);
            var result = new List<int>();
            foreach (int p in peaks)
            {
                // MsmsMatches is indexed by peak, so every member index must be below its length.
                int[] m = MsmsMatches[p];
                if (m != null)
                {
                    result.AddRange(m);
                }
            }
            // Matches are sorted so that the scan indices of all cluster members come out in a
            // single order.
            result.Sort();
            return result.ToArray();
        }

        /// <summary>
        /// A missing file leaves this null. GetMultipletMassError then passes null on to
        /// Multiplet.GetMassError.
        /// </summary>
        public AutocorrFitfunc MassErrorNormalization {
            get {
                if (massErrorNormalization == null) {
                    ReadMassErrorNorm();
                }
                return massErrorNormalization;
            }
            set { massErrorNormalization = value; }
        }

        public bool IsRecalibrated
        {
            get
            {
                // The data counts as recalibrated when at least one m/z spline has points.
                if (MzDependentCalibration == null) {
                    ReadCalibration();
                }
                if (MzDependentCalibration == null) {
                    return false;
                }
                // For example, Recalibrate2 with a spline that GetSpline built from two points
                // stores only empty splines, so this returns false.
                foreach (CubicSpline cs in MzDependentCalibration)
                {
                    if (cs.Length > 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// A missing version file leaves null, and every access then checks for the file again.
        /// </summary>
        public string Version {
            get {
                if (version == null) {
                    ReadVersion();
                }
                return version;
            }
            set { version = value; }
        }

        public int[][] ChargePairs {
            get {
                if (chargePairs == null) {
                    ReadChargePairs();
                }
                // A missing file gives an empty array, which is cached so the read is not retried.
                return chargePairs ?? (chargePairs = new int[0][]);
            }
        }

        /// <summary>
        /// Both interpolators come from one file. Reading it for either property fills both fields.
        /// </summary>
        public LinearInterpolator IntensityCorrectionMz {
            get {
                if (intensityCorrectionMz == null) {
                    ReadIntensityCorrection();
                }
                return intensityCorrectionMz;
            }
        }

        public LinearInterpolator IntensityCorrectionRt {
            get {
                if (intensityCorrectionRt == null) {
                    ReadIntensityCorrection();
                }
                return intensityCorrectionRt;
            }
        }

        /// <summary>
        /// The singular-named properties are lazy wrappers over the plural auto-properties above.
        /// One read fills all three fraction arrays.
        /// </summary>
        public double[] IntensityFractionWindow {
            get {
                if (IntensityFractionsWindow == null) {
                    ReadIntensityFractions();
                }
                return IntensityFractionsWindow;
            }
        }

        public double[] IntensityFractionTotal {
            get {
                if (IntensityFractionsTotal == null) {
                    ReadIntensityFractions();
                }
                return IntensityFractionsTotal;
            }
        }

        public double[] BasePeakFraction {
            get {
                if (BasePeakFractions == null) {
                    ReadIntensityFractions();
                }
                return BasePeakFractions;
            }
        }

        /// <summary>
        /// One ReadPrecursorData call fills all five precursor arrays. The getters below therefore
        /// only trigger it while their own array is null.
        /// </summary>
        public int[] PrecursorFullScanNumber {
            get {
                if (PrecursorFullScanNumbers == null) {
                    ReadPrecursorData();
                }
                return PrecursorFullScanNumbers;
            }
        }

        public double[] PrecursorIntensity {
            get {
                if (PrecursorIntensities == null) {
                    ReadPrecursorData();
                }
                return PrecursorIntensities;
            }
        }

        public double[] PrecursorApexFraction {
            get {
                if (PrecursorApexFractions == null) {
                    ReadPrecursorData();
                }
                return PrecursorApexFractions;
            }
        }

        public int[] PrecursorApexOffset {
            get {
                if (PrecursorApexOffsets == null) {
                    ReadPrecursorData();
                }
                return PrecursorApexOffsets;
            }
        }

        public double[] PrecursorApexOffsetTime {
            get {
                if (PrecursorApexOffsetsTime == null) {
                    ReadPrecursorData();
                }
                return PrecursorApexOffsetsTime;
            }
        }

        /// <summary>Calibrated m/z of a peak, the intensity-dependent correction taken at the peak's own intensity.</summary>
        public double GetMz(int peakIndex) {
            return GetMz(peakIndex, double.NaN);
        }

        /// <summary>
        /// Makes sure the calibration file has been read before the abstract overload applies it.
        /// The point count and scan range outputs are discarded.
        /// </summary>
        public double GetMz(int peakIndex, double intensity) {
            if (MzDependentCalibration == null) {
                ReadCalibration();
            }
            int npoints, firstScanInd, lastScanInd;
            return GetMz(peakIndex, out npoints, out firstScanInd, out lastScanInd, intensity);
        }

        /// <summary>
        /// All outputs get defaults first, so they are defined when the file is missing or ind is
        /// out of range. A fullScanNumber of -1 then signals that no data exists.
        /// </summary>
        public void GetMs2PrecursorData(int ind, out int fullScanNumber, out double intensity,
            out double apexFraction, out int apexOffset, out double apexOffsetTime) {
            fullScanNumber = -1;
            intensity = double.NaN;
            apexFraction = double.NaN;
            apexOffset = 0;
            apexOffsetTime = double.NaN;
            if (PrecursorIntensities == null) {
                ReadPrecursorData();
            }
            if (PrecursorIntensities == null) {
                return;
            }
            if (ind < 0 || ind >= PrecursorIntensities.Length) {
                return;
            }
            // Only the PrecursorIntensities length is checked. The other four arrays are read with
            // the same ind, so all five must have at least that length.
            fullScanNumber = PrecursorFullScanNumbers[ind];
            intensity = PrecursorIntensities[ind];
            apexFraction = PrecursorApexFractions[ind];
            apexOffset = PrecursorApexOffsets[ind];
            apexOffsetTime = PrecursorApexOffsetsTime[ind];
        }

        /// <summary>
        /// Returns NaN for a missing file or an out-of-range index, the same as the fraction
        /// getters.
        /// </summary>
        public double GetMs2PrecursorIntensity(int ind) {
            if (PrecursorIntensities == null) {
                ReadPrecursorData();
            }
            if (PrecursorIntensities == null) {
                return double.NaN;
            }
            if (ind < 0 || ind >= PrecursorIntensities.Length) {
                return double.NaN;
            }
            return PrecursorIntensities[ind];
        }

        /// <summary>
        /// Opens the main peaks file for the subclasses' peak reads.
        /// </summary>
        protected void InitReader() {
            dataReader = FileUtils.GetBinaryReader(dataPath);
        }
        
        /// <summary>
        /// Uses Dictionary.Add, so opening the same DIA index twice throws ArgumentException.
        /// </summary>
        protected void InitReaderDia(int index) {
            dataReaderDia.Add(index, FileUtils.GetBinaryReader(GetDataPathDia(index)));
        }

        protected void InitReaderNeucode() {
            dataReaderNeucode = FileUtils.GetBinaryReader(dataPathNeucode);
        }

        private void ReadVersion() {
            if (!File.Exists(versionPath)) {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(versionPath);
            // ReadString expects the length-prefixed string that BinaryWriter.Write(string)
            // produces in WriteVersion.
            version = reader.ReadString();
            reader.Close();
        }

        internal void ReadMsmsMatches() {
            if (!File.Exists(msmsMatchesPath)) {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(msmsMatchesPath);
            // The leading count overwrites peakCount. A count of zero or less leaves the slot
            // null, so readers must treat null as "no matches".
            peakCount = reader.ReadInt32();
            MsmsMatches = new int[peakCount][];
            // Each peak entry is a count followed by that many Int32 MS2 indices, matching the
            // layout written by WriteMsmsMatches.
            for (int i = 0; i < peakCount; i++) {
                int matches = reader.ReadInt32();
                if (matches <= 0) {
                    continue;
                }
                var buffer = new int[matches];
                for (int m = 0; m < matches; m++) {
                    buffer[m] = reader.ReadInt32();
                }
                MsmsMatches[i] = buffer;
            }

            reader.Close();
        }

        internal void ReadMsmsMatchesMulti() {
            if (!File.Exists(msmsMatchesMultiPath)) {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(msmsMatchesMultiPath);
            // The entries are indexed by multiplet, so the leading count leaves peakCount alone.
            int multipletCount = reader.ReadInt32();
            MsmsMatchesMultiplet = new int[multipletCount][];
            for (int i = 0; i < multipletCount; i++) {
                int matches = reader.ReadInt32();
                if (matches <= 0) {
                    continue;
                }
                var buffer = new int[matches];
                for (int m = 0; m < matches; m++) {
                    buffer[m] = reader.ReadInt32();
                }
                MsmsMatchesMultiplet[i] = buffer;
            }
            reader.Close();
        }

        /// <summary>
        /// MsmsMatchesMultiplet must be set first, for example by AssembleScanNumToMultipletIndex.
        /// </summary>
        public void WriteMsmsMatchesMulti() {
            BinaryWriter writer = FileUtils.GetBinaryWriter(msmsMatchesMultiPath);
            writer.Write(MsmsMatchesMultiplet.Length);
            foreach (int[] matches in MsmsMatchesMultiplet) {
                // Null and empty entries are both written as count 0, and ReadMsmsMatchesMulti
                // returns them as null.
                if (matches == null || matches.Length == 0) {
                    writer.Write(0);
                }
                else {
                    writer.Write(matches.Length);
                    foreach (int i in matches) {
                        writer.Write(i);
                    }
                }
            }
            writer.Close();
        }

        /// <summary>
        /// A missing file leaves the map null, and GetMultipletInfoForMsmsScanNumber then returns
        /// null.
        /// </summary>
        public void ReadScanInfoMulti() {
            if (!File.Exists(scanInfoPathMulti)) {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(scanInfoPathMulti);
            msmsScanNumberToMultipletInfo = new Dictionary<int, int[]>();
            // The layout is an entry count, then per entry a scan number and an Int32 array in
            // FileUtils' array format. Add would throw on a repeated scan number, which cannot
            // come from WriteScanInfoMulti because it writes dictionary keys.
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++) {
                int scanNumber = reader.ReadInt32();
                int[] value = FileUtils.ReadInt32Array(reader);
                msmsScanNumberToMultipletInfo.Add(scanNumber, value);
            }
            reader.Close();
        }

        /// <summary>
        /// The map must be non-null, for example after AssembleScanNumToMultipletIndex. Entries are
        /// written in dictionary enumeration order, and the reader does not depend on that order.
        /// </summary>
        public void WriteScanInfoMulti() {
            BinaryWriter writer = FileUtils.GetBinaryWriter(scanInfoPathMulti);
            writer.Write(msmsScanNumberToMultipletInfo.Count);
            int[] indices = msmsScanNumberToMultipletInfo.Keys.ToArray();
            foreach (int index in indices) {
                writer.Write(index);
                FileUtils.Write(msmsScanNumberToMultipletInfo[index], writer);
            }
            writer.Close();
        }

        /// <summary>
        /// Same layout as the multiplet scan info, but each value is a single Int32 isotope cluster
        /// index.
        /// </summary>
        protected void ReadScanInfoIso() {
            if (!File.Exists(scanInfoPathIso)) {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(scanInfoPathIso);
            msmsScanNumberToIsotopeIndex = new Dictionary<int, int>();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++) {
                int scanNumber = reader.ReadInt32();
                int value = reader.ReadInt32();
                msmsScanNumberToIsotopeIndex.Add(scanNumber, value);
            }
            reader.Close();
        }

        /// <summary>
        /// Writes the count, then scan number and isotope cluster index pairs, as ReadScanInfoIso
        /// reads them.
        /// </summary>
        public void WriteScanInfoIso() {
            BinaryWriter writer = FileUtils.GetBinaryWriter(scanInfoPathIso);
            writer.Write(msmsScanNumberToIsotopeIndex.Count);
            int[] indices = msmsScanNumberToIsotopeIndex.Keys.ToArray();
            foreach (int index in indices) {
                writer.Write(index);
                int value = msmsScanNumberToIsotopeIndex[index];
                writer.Write(value);
            }
            writer.Close();
        }

        /// <summary>
        /// Read on demand by PeakIndexToMsmsScanNumber and GetPeakIndexForMsmsScanNumber. A missing
        /// file leaves the map null.
        /// </summary>
        private void ReadScanInfoPeak() {
            if (!File.Exists(scanInfoPathPeak)) {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(scanInfoPathPeak);
            msmsScanNumberToPeakIndex = new Dictionary<int, int>();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++) {
                int scanNumber = reader.ReadInt32();
                int value = reader.ReadInt32();
                msmsScanNumberToPeakIndex.Add(scanNumber, value);
            }
            reader.Close();
        }

        /// <summary>
        /// Writes the same count and pair layout that ReadScanInfoPeak reads. The map must be built
        /// first by AssembleScanNumToPeakIndex.
        /// </summary>
        public void WriteScanInfoPeak() {
            BinaryWriter writer = FileUtils.GetBinaryWriter(scanInfoPathPeak);
            writer.Write(msmsScanNumberToPeakIndex.Count);
            int[] indices = msmsScanNumberToPeakIndex.Keys.ToArray();
            foreach (int index in indices) {
                writer.Write(index);
                int value = msmsScanNumberToPeakIndex[index];
                writer.Write(value);
            }
            writer.Close();
        }

        /// <summary>
        /// A missing file leaves ms1Rt null. The retention-time methods then return early or leave
        /// times unchanged.
        /// </summary>
        private void ReadMzrtInfo() {
            if (!File.Exists(mzrtInfoPath)) {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(mzrtInfoPath);
            // The file layout is four length-prefixed double arrays in the order ms1Rt, ms2Rt,
            // ms1RtCorrected, ms2RtCorrected. It must match WriteMzrtInfo.
            int n = reader.ReadInt32();
            ms1Rt = new double[n];
            for (int i = 0; i < ms1Rt.Length; i++) {
                ms1Rt[i] = reader.ReadDouble();
            }
            n = reader.ReadInt32();
            ms2Rt = new double[n];
            for (int i = 0; i < ms2Rt.Length; i++) {
                ms2Rt[i] = reader.ReadDouble();
            }
            n = reader.ReadInt32();
            ms1RtCorrected = new double[n];
            for (int i = 0; i < ms1RtCorrected.Length; i++) {
                ms1RtCorrected[i] = reader.ReadDouble();
            }
            n = reader.ReadInt32();
            ms2RtCorrected = new double[n];
            for (int i = 0; i < ms2RtCorrected.Length; i++) {
                ms2RtCorrected[i] = reader.ReadDouble();
            }
            reader.Close();
        }

        /// <summary>
        /// This loads the peak index file and replaces the in-memory peak arrays and the peak
        /// count.
        /// </summary>
        public void SetIndexData(bool hasMassBounds) {
            // MsUtil.ReadData loads the peak index file at basePath + peaksI and returns every
            // per-peak array through out parameters.
            double[] cmz;
            long[] filePos;
            double[] ma;
            double[] mi;
            double[] ti;
            int[] tm;
            int[] tim;
            double[] minm;
            double[] maxm;
            MsUtil.ReadData(out cmz, out filePos, out ma, out mi, out ti, out tm, out tim,
                basePath + Suffix.peaksI, hasMassBounds, out minm, out maxm);
            // The peak count is taken from the number of centres read.
            peakCount = cmz.Length;
            // Assigning through the properties stores each array in its PersistentArray wrapper.
            CenterMz = cmz;
            Intensities = ma;
            MinTimes = mi;
            MaxTimes = ti;
            MinRtIndsTmp = tm;
            MaxRtIndsTmp = tim;
            FilePos = filePos;
            // Without mass bounds the existing MinMz and MaxMz are left as they were.
            if (hasMassBounds) {
                MinMz = minm;
                MaxMz = maxm;
            }
        }

        /// <summary>
        /// Unlike SetIndexData, this keeps nothing in memory and never reads mass bounds. It writes
        /// the arrays and the count to the DIA files, and it neither adds a peakCountDia entry nor
        /// replaces wrappers already cached for this index.
        /// </summary>
        public void SetIndexDataDia(int index)
        {
            double[] cmz;
            long[] filePos;
            double[] ma;
            double[] mi;
            double[] ti;
            int[] tm;
            int[] tim;
            double[] minm;
            double[] maxm;
            // The DIA index file name is basePath + peaks + ".dia" + index + "i".
            MsUtil.ReadData(out cmz, out filePos, out ma, out mi, out ti, out tm, out tim,
                basePath + Suffix.peaks + ".dia" + index + "i", false, out minm, out maxm);
            if (peakCountDia == null)
            {
                peakCountDia = new Dictionary<int, int>();
            }
            // The DIA peak count is written to its own file. It is read back later by
            // GetPeakCountDia.
            BinaryWriter writer = FileUtils.GetBinaryWriter(countPathDia + index);
            writer.Write(cmz.Length);
            writer.Close();

            // Each array is written to disk and the wrapper is disposed at once. The Get...Dia
            // accessors later create new wrappers over the same file names.
            PersistentArray<double> cm = new PersistentArray<double>(Suffix.peaksCmz + ".dia" + index);
            cm.PrependPath(basePath);
            cm.Data = cmz;
            cm.Dispose();

            PersistentArray<double> inti = new PersistentArray<double>(Suffix.peaksInt + ".dia" + index);
            inti.PrependPath(basePath);
            inti.Data = ma;
            inti.Dispose();

            PersistentArray<double> mint = new PersistentArray<double>(Suffix.peaksMinT + ".dia" + index);
            mint.PrependPath(basePath);
            mint.Data = mi;
            mint.Dispose();

            PersistentArray<double> maxt = new PersistentArray<double>(Suffix.peaksMaxT + ".dia" + index);
            maxt.PrependPath(basePath);
            maxt.Data = ti;
            maxt.Dispose();

            PersistentArray<int> mintind = new PersistentArray<int>(Suffix.peaksMinTind + ".dia" + index);
            mintind.PrependPath(basePath);
            mintind.Data = tm;
            mintind.Dispose();

            PersistentArray<int> maxtind = new PersistentArray<int>(Suffix.peaksMaxTind + ".dia" + index);
            maxtind.PrependPath(basePath);
            maxtind.Data = tim;
            maxtind.Dispose();

            PersistentArray<long> fp = new PersistentArray<long>(Suffix.peaksFilePos + ".dia" + index);
            fp.PrependPath(basePath);
            fp.Data = filePos;
            fp.Dispose();
        }

        public void SetFilePosDia(int index, long[] filePosArray)
        {
            // This replaces any existing wrapper for this index without disposing it.
            filePosDia[index] = new PersistentArray<long>(Suffix.peaksFilePos + ".dia" + index);
            filePosDia[index].PrependPath(basePath);
            filePosDia[index].Data = filePosArray;
        }

        /// <summary>
        /// NeuCode peaks always carry m/z bounds.
        /// </summary>
        public void SetIndexDataNeucode() {
            double[] cmz;
            long[] filePos;
            double[] ma;
            double[] mi;
            double[] ti;
            int[] tm;
            int[] tim;
            double[] minm;
            double[] maxm;
            MsUtil.ReadData(out cmz, out filePos, out ma, out mi, out ti, out tm, out tim,
                basePath + Suffix.peaksNeucodeI, true, out minm, out maxm);
            // The field is set directly because PeakCountNeucode has no setter.
            peakCountNeucode = cmz.Length;
            CenterMzNeucode = cmz;
            IntensitiesNeucode = ma;
            MinTimesNeucode = mi;
            MaxTimesNeucode = ti;
            // The retention-time index arrays fill the MinRtIndsNeucode and MaxRtIndsNeucode
            // properties.
            MinRtIndsNeucode = tm;
            MaxRtIndsNeucode = tim;
            FilePosNeucode = filePos;
            MinMzNeucode = minm;
            MaxMzNeucode = maxm;
        }

        /// <summary>
        /// Writes a fixed version string, which ReadVersion later returns through the Version
        /// property.
        /// </summary>
        public void WriteVersion() {
            BinaryWriter writer = FileUtils.GetBinaryWriter(versionPath);
            writer.Write("1.0.0.0");
            writer.Close();
        }

        /// <summary>
        /// The layout is the array length, then per peak a count and that many Int32 values.
        /// ReadMsmsMatches reads the leading length back into peakCount.
        /// </summary>
        public void WriteMsmsMatches() {
            BinaryWriter writer = FileUtils.GetBinaryWriter(msmsMatchesPath);
            writer.Write(MsmsMatches.Length);
            foreach (int[] matches in MsmsMatches) {
                // A null entry is written as count 0. It reads back as null, not as an empty
                // array.
                if (matches == null) {
                    writer.Write(0);
                }
                else {
                    writer.Write(matches.Length);
                    foreach (int i in matches) {
                        writer.Write(i);
                    }
                }
            }
            writer.Close();
        }

        /// <summary>
        /// The three arrays are written in the order window, total, base peak, which
        /// ReadIntensityFractions reads back.
        /// </summary>
        public void WriteIntensityFractions() {
            BinaryWriter writer = FileUtils.GetBinaryWriter(intensityFractionPath);
            FileUtils.Write(IntensityFractionsWindow, writer);
            FileUtils.Write(IntensityFractionsTotal, writer);
            FileUtils.Write(BasePeakFractions, writer);
            writer.Close();
        }

        /// <summary>
        /// FillPrecursorIntensity calls this right after creating the default arrays.
        /// </summary>
        public void WritePrecursorData() {
            BinaryWriter writer = FileUtils.GetBinaryWriter(precursorDataPath);
            FileUtils.Write(PrecursorFullScanNumbers, writer);
            FileUtils.Write(PrecursorIntensities, writer);
            FileUtils.Write(PrecursorApexFractions, writer);
            FileUtils.Write(PrecursorApexOffsets, writer);
            FileUtils.Write(PrecursorApexOffsetsTime, writer);
            writer.Close();
        }

        /// <summary>
        /// All three dictionaries must be set, since their Count is read without a null check.
        /// </summary>
        public void WriteQuartiles() {
            BinaryWriter writer = FileUtils.GetBinaryWriter(quartilePath);
            writer.Write(Medians10.Count);
            foreach (var v in Medians10) {
                writer.Write(v.Key);
                v.Value.Write(writer);
            }
            writer.Write(Medians20.Count);
            foreach (var v in Medians20) {
                writer.Write(v.Key);
                v.Value.Write(writer);
            }
            writer.Write(Medians21.Count);
            foreach (var v in Medians21) {
                writer.Write(v.Key);
                v.Value.Write(writer);
            }
            writer.Close();
        }

        /// <summary>
        /// Unlike most readers here, there is no File.Exists check before opening the file.
        /// </summary>
        private void ReadQuartiles() {
            BinaryReader reader = FileUtils.GetBinaryReader(quartilePath);
            // There are three blocks, Medians10, Medians20 and Medians21, each a count followed by
            // key and interpolator pairs. The order must match WriteQuartiles.
            int len = reader.ReadInt32();
            Medians10 = new Dictionary<int, LinearInterpolator>();
            for (int i = 0; i < len; i++) {
                int pos = reader.ReadInt32();
                var linearInterpolatorMedians10 = new LinearInterpolator(reader);
                Medians10.Add(pos, linearInterpolatorMedians10);
            }
            len = reader.ReadInt32();
            Medians20 = new Dictionary<int, LinearInterpolator>();
            for (int i = 0; i < len; i++) {
                int pos = reader.ReadInt32();
                var linearInterpolatorMedians20 = new LinearInterpolator(reader);
                Medians20.Add(pos, linearInterpolatorMedians20);
            }
            len = reader.ReadInt32();
            Medians21 = new Dictionary<int, LinearInterpolator>();
            for (int i = 0; i < len; i++) {
                int pos = reader.ReadInt32();
                var linearInterpolatorMedians21 = new LinearInterpolator(reader);
                Medians21.Add(pos, linearInterpolatorMedians21);
            }
            reader.Close();
        }

        /// <summary>
        /// A missing file leaves all three arrays null, so the fraction getters return NaN.
        /// </summary>
        internal void ReadIntensityFractions() {
            if (!File.Exists(intensityFractionPath)) {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(intensityFractionPath);
            IntensityFractionsWindow = FileUtils.ReadDoubleArray(reader);
            IntensityFractionsTotal = FileUtils.ReadDoubleArray(reader);
            BasePeakFractions = FileUtils.ReadDoubleArray(reader);
            reader.Close();
        }

        /// <summary>
        /// A missing file leaves all five arrays null, so the precursor getters return NaN or the
        /// -1 default.
        /// </summary>
        internal void ReadPrecursorData() {
            if (!File.Exists(precursorDataPath)) {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(precursorDataPath);
            // Five length-prefixed arrays, read in the same order WritePrecursorData writes them.
            PrecursorFullScanNumbers = FileUtils.ReadInt32Array(reader);
            PrecursorIntensities = FileUtils.ReadDoubleArray(reader);
            PrecursorApexFractions = FileUtils.ReadDoubleArray(reader);
            PrecursorApexOffsets = FileUtils.ReadInt32Array(reader);
            PrecursorApexOffsetsTime = FileUtils.ReadDoubleArray(reader);
            reader.Close();
        }

        /// <summary>
        /// The arrays are written in the same order ReadMzrtInfo reads them. All four must be
        /// non-null.
        /// </summary>
        public void WriteMzrtInfo() {
            BinaryWriter writer = FileUtils.GetBinaryWriter(mzrtInfoPath);
            writer.Write(ms1Rt.Length);
            foreach (double v in ms1Rt) {
                writer.Write(v);
            }
            writer.Write(ms2Rt.Length);
            foreach (double v in ms2Rt) {
                writer.Write(v);
            }
            writer.Write(ms1RtCorrected.Length);
            foreach (double v in ms1RtCorrected) {
                writer.Write(v);
            }
            writer.Write(ms2RtCorrected.Length);
            foreach (double v in ms2RtCorrected) {
                writer.Write(v);
            }
            writer.Close();
        }

        public int[] GetPeaksInRectangle(double mzRangeMin, double mzRangeMax, double rtRangeMin, double rtRangeMax,
            bool recalTimes) {
            var result = new List<int>();
            // Every peak is tested in turn. PeakCount is evaluated on each iteration but is cached
            // after the first read.
            for (int i = 0; i < PeakCount; i++) {
                double minTime = MinTimes[i];
                // When recalTimes is set, each peak's raw start and end times are mapped through
                // the retention-time calibration before the comparison.
                if (recalTimes) {
                    minTime = GetCalibratedRtFromRt(minTime);
                }
                double maxTime = MaxTimes[i];
                if (recalTimes) {
                    maxTime = GetCalibratedRtFromRt(maxTime);
                }
                // A peak is kept when its time range and its widened m/z range both overlap the
                // rectangle. The bounds are exclusive.
                if (minTime >= rtRangeMax) {
                    continue;
                }
                if (maxTime <= rtRangeMin) {
                    continue;
                }
                // ±50 ppm slack around the peak centre is used for the m/z overlap test. For
                // example, a peak at 1000 is tested over the range 999.95 to 1000.05.
                if (CenterMz[i]*0.99995 >= mzRangeMax) {
                    continue;
                }
                if (CenterMz[i]*1.00005 <= mzRangeMin) {
                    continue;
                }
                result.Add(i);
            }
            return result.ToArray();
        }

        public int[] GetPeaksInRectangleNeucode(double mzRangeMin, double mzRangeMax, double rtRangeMin, double rtRangeMax,
            bool recalTimes) {
            var result = new List<int>();
            // Same tests as GetPeaksInRectangle on the NeuCode arrays. PeakCountNeucode stays -1
            // without a count file, so the loop then runs zero times.
            for (int i = 0; i < PeakCountNeucode; i++) {
                double minTime = MinTimesNeucode[i];
                if (recalTimes) {
                    minTime = GetCalibratedRtFromRt(minTime);
                }
                double maxTime = MaxTimesNeucode[i];
                if (recalTimes) {
                    maxTime = GetCalibratedRtFromRt(maxTime);
                }
                if (minTime >= rtRangeMax) {
                    continue;
                }
                if (maxTime <= rtRangeMin) {
                    continue;
                }
                if (CenterMzNeucode[i] * 0.99995 >= mzRangeMax) {
                    continue;
                }
                if (CenterMzNeucode[i] * 1.00005 <= mzRangeMin) {
                    continue;
                }
                result.Add(i);
            }
            return result.ToArray();
        }

        public int[] GetPeaksInRectangleDia(double xMin, double xMax, double yMin, double yMax, bool recalTimes, int diaInd)
        {
            var result = new List<int>();
            // Same overlap tests for one DIA index, where x is m/z and y is time. The count and
            // the DIA getters are looked up on each iteration, but they reuse cached wrappers.
            for (int i = 0; i < GetPeakCountDia(diaInd); i++)
            {
                double minTime = GetMinTimesDia(diaInd)[i];
                if (recalTimes)
                {
                    minTime = GetCalibratedRtFromRt(minTime);
                }
                double maxTime = GetMaxTimesDia(diaInd)[i];
                if (recalTimes)
                {
                    maxTime = GetCalibratedRtFromRt(maxTime);
                }
                if (minTime >= yMax)
                {
                    continue;
                }
                if (maxTime <= yMin)
                {
                    continue;
                }
                if (GetCenterMzDia(diaInd)[i] * 0.99995 >= xMax)
                {
                    continue;
                }
                if (GetCenterMzDia(diaInd)[i] * 1.00005 <= xMin)
                {
                    continue;
                }
                result.Add(i);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Subclasses load or build the isotope clusters. The members that walk all clusters call
        /// it first.
        /// </summary>
        public abstract void EnsureIsotopeClusters();
        public abstract void EnsureIsotopeClustersDia(int index);

        /// <summary>
        /// Closes only the main peaks reader. The DIA and NeuCode readers are not touched here.
        /// </summary>
        public void DisposeDataReaders()
        {
            if (dataReader != null)
            {
                dataReader.Close();
                dataReader = null;
            }
        }

        internal void WriteMassErrorNorm() {
            BinaryWriter writer = FileUtils.GetBinaryWriter(massErrorNormPath);
            if (massErrorNormalization == null) {
                // With no normalisation set, a default AutocorrFitfunc(5.0) is written so that
                // readers always find one.
                new AutocorrFitfunc(5.0).Write(writer);
            }
            else {
                massErrorNormalization.Write(writer);
            }
            writer.Close();
        }

        /// <summary>
        /// chargePairs must be set, and every entry needs at least two elements.
        /// </summary>
        public void WriteChargePairs() {
            BinaryWriter writer = FileUtils.GetBinaryWriter(chargePairsPath);
            // Each pair is written as two ints. ReadChargePairs restores them as two-element
            // arrays.
            writer.Write(chargePairs.Length);
            foreach (int[] pair in chargePairs) {
                writer.Write(pair[0]);
                writer.Write(pair[1]);
            }
            writer.Close();
        }

        /// <summary>
        /// Writes the m/z curve and then the retention-time curve, as ReadIntensityCorrection reads
        /// them. Both must be set, for example by CalcIntensityCorrection.
        /// </summary>
        public void WriteIntensityCorrection() {
            BinaryWriter writer = FileUtils.GetBinaryWriter(intensityCorrectionsPath);
            intensityCorrectionMz.Write(writer);
            intensityCorrectionRt.Write(writer);
            writer.Close();
        }

        /// <summary>
        /// compositionInfo must be set, either through the setter or by an earlier read.
        /// </summary>
        public void WriteCompositionInfo() {
            BinaryWriter writer = FileUtils.GetBinaryWriter(compositionInfoPath);
            compositionInfo.Write(writer);
            writer.Close();
        }

        /// <summary>
        /// All three calibration parts must be set before writing, or a null is dereferenced.
        /// </summary>
        public virtual void WriteCalibration() {
            BinaryWriter writer = FileUtils.GetBinaryWriter(calibrationPath);
            writer.Write(MzDependentCalibration.Length);
            // For a one-dimensional array GetLength(0) equals Length, so this writes as many
            // splines as the count above.
            for (int i=0; i<MzDependentCalibration.GetLength(0); i++)
            {
                MzDependentCalibration[i].Write(writer);
            }
            writer.Write(scanDependentCalibration.Length);
            foreach (double d in scanDependentCalibration) {
                writer.Write(d);
            }
            intensDependentCalibration.Write(writer);
            writer.Write(MassRecalibrationInPpm);
            writer.Close();
        }

        public virtual void ReadCalibration() {
            if (!File.Exists(calibrationPath)) {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(calibrationPath);
            // The file layout is the spline count and splines, the scan-correction count and
            // values, the intensity interpolator, and then the ppm flag. It must stay in step with
            // WriteCalibration.
            int len = reader.ReadInt32();
            MzDependentCalibration = new CubicSpline[len];
            for (int i=0; i< MzDependentCalibration.Length; i++)
            {
                MzDependentCalibration[i] = new CubicSpline(reader);
            }
            len = reader.ReadInt32();
            scanDependentCalibration = new double[len];
            for (int i = 0; i < len; i++) {
                scanDependentCalibration[i] = reader.ReadDouble();
            }
            intensDependentCalibration = new LinearInterpolator(reader);
            MassRecalibrationInPpm = reader.ReadBoolean();
            reader.Close();
        }

        public void ReadCompositionInfo() {
            if (!File.Exists(compositionInfoPath)) {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(compositionInfoPath);
            compositionInfo = new CompositionInfo(reader);
            reader.Close();
        }

        /// <summary>
        /// A missing file leaves the field null, and WriteMassErrorNorm would then write the
        /// default.
        /// </summary>
        internal void ReadMassErrorNorm() {
            if (!File.Exists(massErrorNormPath)) {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(massErrorNormPath);
            massErrorNormalization = new AutocorrFitfunc(reader);
            reader.Close();
        }

        /// <summary>
        /// Each pair is rebuilt as a two-element array holding the two Int32 values in file order.
        /// </summary>
        internal void ReadChargePairs() {
            if (!File.Exists(chargePairsPath)) {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(chargePairsPath);
            int cpl = reader.ReadInt32();
            chargePairs = new int[cpl][];
            for (int i = 0; i < chargePairs.Length; i++) {
                chargePairs[i] = new int[2];
                chargePairs[i][0] = reader.ReadInt32();
                chargePairs[i][1] = reader.ReadInt32();
            }
            reader.Close();
        }

        /// <summary>
        /// A missing file leaves both interpolators null.
        /// </summary>
        internal void ReadIntensityCorrection() {
            if (!File.Exists(intensityCorrectionsPath)) {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(intensityCorrectionsPath);
            intensityCorrectionMz = new LinearInterpolator(reader);
            intensityCorrectionRt = new LinearInterpolator(reader);
            reader.Close();
        }

        /// <summary>
        /// Discards the point, scan and isotope counts of the full overload.
        /// </summary>
        public double GetIsotopeClusterMassEstimate(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts) {
            int n, m, k;
            return GetIsotopeClusterMassEstimate(isoClusterIndices, isoPatternStart, massShifts, out n, out m, out k);
        }

        /// <summary>
        /// Discards the point count of the DIA overload.
        /// </summary>
        public double GetMassEstimateDia(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts, int diaInd)
        {
            int n;
            return GetMassEstimateDia(isoClusterIndices, isoPatternStart, massShifts, out n, diaInd);
        }

        public abstract double GetIsotopeClusterMassEstimate(int isotopeIndex);

        /// <summary>
        /// Loads the calibration before the private list overload, which calls the abstract
        /// calibrated estimate once per cluster.
        /// </summary>
        public double GetIsotopeClusterMassEstimate(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts,
            out int npoints, out int nscans, out int niso) {
            if (MzDependentCalibration == null) {
                ReadCalibration();
            }
            return GetFullIsotopePatternMassEstimateNoBootstrap(
                isoClusterIndices, isoPatternStart, massShifts, out npoints, out nscans, out niso);
        }

        /// <summary>
        /// Loads the calibration before averaging the DIA cluster estimates.
        /// </summary>
        internal double GetMassEstimateDia(int[] isoClusterIndices, int[] isoPatternStart, double[] massShifts,
            out int npoints, int diaInd) {
            if (MzDependentCalibration == null) {
                ReadCalibration();
            }
            return GetFullIsotopePatternMassEstimateNoBootstrapDia(
                isoClusterIndices, isoPatternStart, massShifts, out npoints, diaInd);
        }

        private double GetFullIsotopePatternMassEstimateNoBootstrap(IList<int> isoClusterIndices,
            IList<int> isotopePatternStart, IList<double> massShifts, out int npoints, out int nscans, out int niso) {
            npoints = 0;
            niso = 0;
            double massmean = 0;
            double intensitysum = 0;
            int minind = int.MaxValue;
            int maxind = int.MinValue;
            for (int i = 0; i < isoClusterIndices.Count; i++) {
                if (isoClusterIndices[i] < 0) {
                    continue;
                }
                double myintens;
                int n1, n2, n3;
                int n4;
                double myMass = GetFullIsotopePatternMassEstimateNoBootstrap(isoClusterIndices[i],
                    isotopePatternStart[i], out myintens, out n1, out n2, out n3, out n4);
                // minind and maxind track the earliest first scan and the latest last scan over
                // the clusters used.
                minind = Math.Min(minind, n2);
                maxind = Math.Max(maxind, n3);
                // massShifts moves each cluster onto a common mass before averaging. Clusters with
                // a negative index mark absent channels and are skipped. If every entry is
                // skipped, intensitysum is 0 and the result is NaN.
                massmean += (myMass - massShifts[i])*myintens;
                intensitysum += myintens;
                npoints += n1;
                niso += n4;
            }
            // This gives the scan span across all clusters, inclusive. For example, first scan 10
            // and last scan 14 give 5.
            nscans = maxind - minind + 1;
            // For example, clusters with masses 1000.0 and 1004.0, shifts 0 and 4.0, and
            // intensities 3 and 1 give (1000×3 + 1000×1)/4 = 1000.0.
            return massmean/intensitysum;
        }

        /// <summary>
        /// Same averaging as the calibrated version, but with the abstract uncalibrated per-cluster
        /// estimate.
        /// </summary>
        private double GetFullIsotopePatternMassEstimateNoBootstrapUncalibrated(IList<int> isoClusterIndices,
            IList<int> isotopePatternStart, IList<double> massShifts, out int npoints, out int nscans, out int niso) {
            npoints = 0;
            niso = 0;
            double massmean = 0;
            double intensitysum = 0;
            int minind = int.MaxValue;
            int maxind = int.MinValue;
            for (int i = 0; i < isoClusterIndices.Count; i++) {
                if (isoClusterIndices[i] < 0) {
                    continue;
                }
                double myintens;
                int n1, n2, n3;
                int n4;
                double myMass = GetFullIsotopePatternMassEstimateNoBootstrapUncalibrated(
                    isoClusterIndices[i], isotopePatternStart[i], out myintens, out n1, out n2, out n3, out n4);
                minind = Math.Min(minind, n2);
                maxind = Math.Max(maxind, n3);
                massmean += (myMass - massShifts[i])*myintens;
                intensitysum += myintens;
                npoints += n1;
                niso += n4;
            }
            nscans = maxind - minind + 1;
            return massmean/intensitysum;
        }

        /// <summary>
        /// Same intensity-weighted averaging for one DIA index. No scan or isotope counts are
        /// produced.
        /// </summary>
        private double GetFullIsotopePatternMassEstimateNoBootstrapDia(IList<int> isoClusterIndices,
            IList<int> isotopePatternStart, IList<double> massShifts, out int npoints, int diaInd) {
            npoints = 0;
            double massmean = 0;
            double intensitysum = 0;
            for (int i = 0; i < isoClusterIndices.Count; i++) {
                if (isoClusterIndices[i] < 0) {
                    continue;
                }
                double myintens;
                int n1;
                double myMass = GetFullIsotopePatternMassEstimateNoBootstrapDia(
                    isoClusterIndices[i], isotopePatternStart[i], out myintens, out n1, diaInd);
                massmean += (myMass - massShifts[i])*myintens;
                intensitysum += myintens;
                npoints += n1;
            }
            return massmean/intensitysum;
        }

        /// <summary>
        /// The charge comes from the first isotope cluster slot, so that slot must hold a valid
        /// index.
        /// </summary>
        internal int GetMultipletCharge(Multiplet sc) {
            return GetIsotopeClusterCharge(sc.IsotopeClusterIndices[0]);
        }

        internal int GetMultipletChargeDia(Multiplet sc, int diaInd) {
            return GetIsotopeClusterChargeDia(sc.IsotopeClusterIndices[0], diaInd);
        }

        /// <summary>
        /// Maps each multiplet index in a pair to the first pair that contains it. For example,
        /// pairs [5,2] and [7,5] give 5→0, 2→0 and 7→1.
        /// </summary>
        public Dictionary<int, int> GetMultipletCluster2ChargePair() {
            if (chargePairs == null) {
                ReadChargePairs();
            }
            var result = new Dictionary<int, int>();
            // The ChargePairs getter in the loop condition replaces a missing file with an empty
            // array, so chargePairs is set by the time it is indexed.
            for (int i = 0; i < ChargePairs.Length; i++) {
                int[] pair = chargePairs[i];
                if (!result.ContainsKey(pair[0])) {
                    result.Add(pair[0], i);
                }
                if (!result.ContainsKey(pair[1])) {
                    result.Add(pair[1], i);
                }
            }
            return result;
        }

        /// <summary>
        /// Does not load the calibration itself. The public int overload does that before calling
        /// here.
        /// </summary>
        internal double GetCalibratedMultipletMass(Multiplet sc) {
            int npoints, nscans, niso;
            return GetFullIsotopePatternMassEstimateNoBootstrap(
                sc.IsotopeClusterIndices, sc.IsotopePatternStarts, sc.MassDiffs, out npoints, out nscans, out niso);
        }

        internal double GetUncalibratedMultipletMass(Multiplet sc) {
            int npoints, nscans, niso;
            return GetFullIsotopePatternMassEstimateNoBootstrapUncalibrated(
                sc.IsotopeClusterIndices, sc.IsotopePatternStarts, sc.MassDiffs, out npoints, out nscans, out niso);
        }

        internal double GetCalibratedMultipletMassDia(Multiplet sc, int diaInd)
        {
            int npoints;
            return GetFullIsotopePatternMassEstimateNoBootstrapDia(
                sc.IsotopeClusterIndices, sc.IsotopePatternStarts, sc.MassDiffs, out npoints, diaInd);
        }

        /// <summary>
        /// A null slot gives an empty array. multipletId must be within the count stored in the
        /// multiplet matches file.
        /// </summary>
        public int[] GetMsmsIdsForMultiplet(int multipletId) {
            if (MsmsMatchesMultiplet == null) {
                ReadMsmsMatchesMulti();
            }
			if (MsmsMatchesMultiplet != null) {
	            return MsmsMatchesMultiplet[multipletId] ?? new int[0];
			}
			else {
				return new int[0];
			}
        }

        public int[] GetMultipletInfoForMsmsScanNumber(int scanNumber)
        {
            if (msmsScanNumberToMultipletInfo == null)
            {
                ReadScanInfoMulti();
            }
            if (msmsScanNumberToMultipletInfo == null)
            {
                return null;
            }
            if (!msmsScanNumberToMultipletInfo.ContainsKey(scanNumber))
            {
                return null;
            }
            int[] result = msmsScanNumberToMultipletInfo[scanNumber];
            // An empty stored entry is reported as null, the same as a missing scan.
            return result.Length == 0 ? null : result;
        }

        /// <summary>
        /// -1 stands for both a missing file and a scan with no entry.
        /// </summary>
        public int GetIsotopeIndexForMsmsScanNumber(int scanNumber)
        {
            if (msmsScanNumberToIsotopeIndex == null)
            {
                ReadScanInfoIso();
            }
            if (msmsScanNumberToIsotopeIndex == null)
            {
                return -1;
            }
            return !msmsScanNumberToIsotopeIndex.ContainsKey(scanNumber) ? -1 : msmsScanNumberToIsotopeIndex[scanNumber];
        }

        /// <summary>
        /// -1 stands for both a missing file and a scan with no entry. A stored value of -1 is
        /// returned unchanged as well.
        /// </summary>
        public int GetPeakIndexForMsmsScanNumber(int scanNumber)
        {
            if (msmsScanNumberToPeakIndex == null)
            {
                ReadScanInfoPeak();
            }
            if (msmsScanNumberToPeakIndex == null)
            {
                return -1;
            }
            if (!msmsScanNumberToPeakIndex.ContainsKey(scanNumber))
            {
                return -1;
            }
            int index = msmsScanNumberToPeakIndex[scanNumber];
            return index;
        }

        public void SetRawInfo(int[] ms2ScanNumbersIn, double[] ms1RtIn, double[] ms2RtIn) {
            // These are set in memory only. WriteMzrtInfo stores them on disk.
            Ms2ScanNumbers = ms2ScanNumbersIn;
            ms1Rt = ms1RtIn;
            // The corrected arrays start as copies of the raw times, so later corrections never
            // alter the raw times.
            ms1RtCorrected = (double[]) ms1Rt.Clone();
            ms2Rt = ms2RtIn;
            ms2RtCorrected = (double[]) ms2Rt.Clone();
        }

        /// <summary>
        /// Passing null resets the calibration: newRt becomes ms1Rt, every delta is 0, MS2 times
        /// return to their raw values, and ms1RtCorrected then refers to the same array as ms1Rt.
        /// </summary>
        public void SetCalibratedRt(double[] newRt) {
            if (ms1Rt == null) {
                ReadMzrtInfo();
            }
            if (newRt == null) {
                newRt = ms1Rt;
            }
            // Without an mzrt file and without SetRawInfo, ms1Rt is null and nothing changes.
            if (newRt == null || ms1Rt == null) {
                return;
            }
            // delta is indexed per MS1 scan. newRt must not be longer than ms1Rt, and each MS2
            // time is then shifted by the delta of the MS1 scan nearest to it.
            var delta = new double[newRt.Length];
            for (int i = 0; i < delta.Length; i++) {
                delta[i] = newRt[i] - ms1Rt[i];
            }
            // MS2 times have no calibration of their own. They inherit the shift of the closest
            // MS1 scan time.
            ms2RtCorrected = Apply(ms1Rt, delta, ms2Rt);
            ms1RtCorrected = newRt;
        }

        public void UpdateCalibratedRt(double[] newRt) {
            if (ms1Rt == null) {
                ReadMzrtInfo();
            }
            if (newRt == null) {
                newRt = ms1Rt;
            }
            if (newRt == null || ms1Rt == null) {
                return;
            }
            var delta = new double[newRt.Length];
            for (int i = 0; i < delta.Length; i++) {
                // This shift is relative to the current corrected times, not the raw ones, so
                // repeated calls compose. SetCalibratedRt instead starts again from the raw ms1Rt.
                delta[i] = newRt[i] - ms1RtCorrected[i];
            }
            // For example, if an MS1 scan currently corrected to 20.0 is moved to 20.3, every MS2
            // time nearest to 20.0 moves by +0.3.
            ms2RtCorrected = Apply(ms1RtCorrected, delta, ms2RtCorrected);
            ms1RtCorrected = newRt;
        }

        /// <summary>
        /// Returns the old time shifted by the delta of the nearest reference time. If that index
        /// falls outside deltat, the time is left unchanged.
        /// </summary>
        private static double Apply(double[] t, IList<double> deltat, double oldTime) {
            // t and deltat share indexing. For example, t = [10, 12], deltat = [0.5, 0.1] and
            // oldTime 11.8 pick index 1 and give 11.9.
            int ind = ArrayUtils.ClosestIndex(t, oldTime);
            if (ind >= 0 && ind < deltat.Count) {
                return oldTime + deltat[ind];
            }
            return oldTime;
        }

        /// <summary>
        /// Builds a new array, so the oldTimes input is not modified.
        /// </summary>
        private static double[] Apply(double[] t, IList<double> deltat, IList<double> oldTimes) {
            var result = new double[oldTimes.Count];
            for (int i = 0; i < oldTimes.Count; i++) {
                result[i] = Apply(t, deltat, oldTimes[i]);
            }
            return result;
        }

        /// <summary>
        /// Returns null when no mzrt file exists and SetRawInfo was not called.
        /// </summary>
        public double[] CalibratedRt {
            get {
                if (ms1Rt == null) {
                    ReadMzrtInfo();
                }
                return ms1RtCorrected;
            }
        }

        /// <summary>
        /// deltaRt[i] is the corrected time minus the raw time for MS1 scan i. For example, raw 10
        /// corrected to 10.5 gives 0.5.
        /// </summary>
        public void GetRtCalibrationFunction(out double[] rt, out double[] deltaRt) {
            // The file is read again also when either array is empty, not only when it is null.
            if (ms1Rt == null || ms1Rt.Length == 0 || ms1RtCorrected == null || ms1RtCorrected.Length == 0) {
                ReadMzrtInfo();
            }
            rt = ms1Rt;
            if (rt == null) {
                deltaRt = null;
                return;
            }
            deltaRt = new double[rt.Length];
            for (int i = 0; i < rt.Length; i++) {
                deltaRt[i] = ms1RtCorrected[i] - ms1Rt[i];
            }
        }

        public double GetCalibratedRtFromRt(double time) {
            if (ms1Rt == null || ms1Rt.Length == 0 || ms1RtCorrected == null || ms1RtCorrected.Length == 0) {
                ReadMzrtInfo();
            }
            // This method needs ms1Rt and ms1RtCorrected to be non-null and the same length,
            // sorted ascending by raw time. It returns the input unchanged only when the corrected
            // array is empty.
            if (ms1RtCorrected.Length == 0) {
                return time;
            }
            // Times outside the measured range are clamped to the first or last corrected time
            // rather than extrapolated.
            if (time <= ms1Rt[0]) {
                return ms1RtCorrected[0];
            }
            if (time >= ms1Rt[ms1Rt.Length-1]) {
                return ms1RtCorrected[ms1Rt.Length-1];
            }
            int ind = Array.BinarySearch(ms1Rt, time);
            if (ind >= 0) {
                return ms1RtCorrected[ind];
            }
            // Array.BinarySearch returns the bitwise complement of the insertion point when the
            // time is not found, so -ind-1 is the first index with a larger time and -ind-2 is the
            // one just before it. Both ends were already handled above, so in practice both
            // neighbours lie inside the array.
            int i1 = -ind-2;
            int i2 = -ind-1;
            // These guards cover insertion points outside the array. Since both ends return
            // earlier, interpolation normally happens below.
            if ((i1 < 0 || i1 >= ms1Rt.Length) && (i2 < 0 || i2 >= ms1Rt.Length)) {
                return ms1RtCorrected.Length > 0 ? ms1RtCorrected.Last() : double.NaN;
            }
            if (i1 < 0 || i1 >= ms1Rt.Length) {
                return ms1Rt[i2];
            }
            if (i2 < 0 || i2 >= ms1Rt.Length) {
                return ms1Rt[i2];
            }
            double t1 = ms1Rt[i1];
            double t2 = ms1Rt[i2];
            // This is linear interpolation between the two neighbouring corrected times. For
            // example, with ms1Rt 10 and 12, corrected 10.5 and 12.1, and a time of 11, the result
            // is (1*12.1 + 1*10.5)/2 = 11.3.
            return ((time - t1)*ms1RtCorrected[i2] + (t2 - time)*ms1RtCorrected[i1])/(t2 - t1);
        }

        public double GetDecalibratedRt(double time) {
            if (ms1Rt == null) {
                ReadMzrtInfo();
            }
            // Returns the time unchanged when no corrected times are available.
            if (ms1RtCorrected == null) {
                return time;
            }
            // Corrected times outside the range are clamped to the raw end times.
            if (time <= ms1RtCorrected[0]) {
                return ms1Rt[0];
            }
            if (time >= ms1RtCorrected[ms1RtCorrected.Length-1]) {
                return ms1Rt[ms1Rt.Length-1];
            }
            int ind = Array.BinarySearch(ms1RtCorrected, time);
            if (ind >= 0) {
                return ms1Rt[ind];
            }
            // The same complement decoding as in GetCalibratedRtFromRt, but the search runs over
            // the corrected times. ms1RtCorrected must therefore be ascending for the inverse
            // mapping to hold.
            int i1 = -ind-2;
            int i2 = -ind-1;
            double t1 = ms1RtCorrected[i1];
            if (i2 >= ms1RtCorrected.Length) {
                return ms1Rt[i1];
            }
            double t2 = ms1RtCorrected[i2];
            // This is interpolation in the other direction, from corrected time back to raw time.
            return ((time - t1)*ms1Rt[i2] + (t2 - time)*ms1Rt[i1])/(t2 - t1);
        }

        /// <summary>
        /// Quartile curves are loaded on first use. GetRatioNorm receives maxLabeledAa + 1 as its
        /// count.
        /// </summary>
        public void GetRatioNorm10(double r, double intens, out double rnorm, int[] counts, int maxLabeledAa) {
            if (Medians10 == null) {
                ReadQuartiles();
            }
            // Medians10 holds the curves that ReQuantification uses for this ratio.
            ReQuantification.GetRatioNorm(r, intens, out rnorm, Medians10, counts, maxLabeledAa + 1);
        }

        public void GetRatioNorm20(double r, double intens, out double rnorm, int[] counts, int maxLabeledAa) {
            // The load is keyed on Medians10 in all three methods, because ReadQuartiles loads all
            // three sets together.
            if (Medians10 == null) {
                ReadQuartiles();
            }
            ReQuantification.GetRatioNorm(r, intens, out rnorm, Medians20, counts, maxLabeledAa + 1);
        }

        public void GetRatioNorm21(double r, double intens, out double rnorm, int[] counts, int maxLabeledAa) {
            if (Medians10 == null) {
                ReadQuartiles();
            }
            ReQuantification.GetRatioNorm(r, intens, out rnorm, Medians21, counts, maxLabeledAa + 1);
        }

        /// <summary>
        /// The getter reads the multiplet file on first access. Unlike MultipletCount, it does not
        /// catch a missing file.
        /// </summary>
        public Multiplet[] Multiplets {
            get {
                if (multiplets == null) {
                    ReadMultiplets();
                }
                return multiplets;
            }
            set { multiplets = value; }
        }

        /// <summary>
        /// The layout is a count, then each multiplet in the format Multiplet(reader) reads, which
        /// WriteMultiplets writes. There is no File.Exists check.
        /// </summary>
        public void ReadMultiplets() {
            BinaryReader reader = FileUtils.GetBinaryReader(multipletPath);
            int scount = reader.ReadInt32();
            multiplets = new Multiplet[scount];
            for (int i = 0; i < scount; i++) {
                multiplets[i] = new Multiplet(reader);
            }
            reader.Close();
        }

        public int MultipletCount {
            get {
                if (multiplets == null) {
                    try {
                        ReadMultiplets();
                    }
                    catch (FileNotFoundException) {
                        // A missing multiplet file counts as zero multiplets and is cached as an
                        // empty array.
                        multiplets = new Multiplet[0];
                        return 0;
                    }
                }
                return multiplets.Length;
            }
        }

        public int IsotopeClusterCountChargeGreaterOne
        {
            get
            {
                // Nothing is cached. Every call walks all clusters and builds each one through
                // GetGenericIsotopeCluster.
                EnsureIsotopeClusters();
                int result = 0;
                for (int i=0; i<IsotopeClusterCount; i++)
                {
                    if (GetGenericIsotopeCluster(i).Charge > 1)
                    {
                        result++;
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// This releases cached arrays and closes readers. Afterwards lazy getters reload from disk
        /// only where a path is still set, and dataPath and quartilePath are cleared.
        /// </summary>
        public virtual void Dispose() {
            // Only minTimes, maxTimes and centerMz are disposed here. Intensities, FilePos,
            // FilePosNeucode, IsotopeClusterIndices and Ms2ScanNumbers are set to null further
            // down, and the other per-peak arrays, including every DIA wrapper, are left as they
            // are.
            minTimes.Dispose();
            maxTimes.Dispose();
            centerMz.Dispose();
            if (MsmsMatches != null) {
                for (int i = 0; i < MsmsMatches.Length; i++) {
                    MsmsMatches[i] = null;
                }
                MsmsMatches = null;
            }
            if (MsmsMatchesMultiplet != null) {
                for (int i = 0; i < MsmsMatchesMultiplet.Length; i++) {
                    MsmsMatchesMultiplet[i] = null;
                }
                MsmsMatchesMultiplet = null;
            }
            if (chargePairs != null) {
                for (int i = 0; i < chargePairs.Length; i++) {
                    chargePairs[i] = null;
                }
                chargePairs = null;
            }
            if (intensityCorrectionMz != null) {
                intensityCorrectionMz.Dispose();
                intensityCorrectionMz = null;
            }
            if (intensityCorrectionRt != null) {
                intensityCorrectionRt.Dispose();
                intensityCorrectionRt = null;
            }
            if (IsoClusterIdsByCharge != null) {
                for (int i = 0; i < IsoClusterIdsByCharge.Length; i++) {
                    IsoClusterIdsByCharge[i] = null;
                }
                IsoClusterIdsByCharge = null;
            }
            if (dataReader != null) {
                dataReader.Close();
                dataReader = null;
            }
            if (msmsScanNumberToMultipletInfo != null) {
                foreach (int key in msmsScanNumberToMultipletInfo.Keys.ToArray()) {
                    msmsScanNumberToMultipletInfo[key] = null;
                }
                msmsScanNumberToMultipletInfo.Clear();
                msmsScanNumberToMultipletInfo = null;
            }
            if (msmsScanNumberToPeakIndex != null) {
                msmsScanNumberToPeakIndex.Clear();
                msmsScanNumberToPeakIndex = null;
            }
            if (msmsScanNumberToIsotopeIndex != null) {
                msmsScanNumberToIsotopeIndex.Clear();
                msmsScanNumberToIsotopeIndex = null;
            }
            if (multiplets != null) {
                for (int i = 0; i < multiplets.Length; i++) {
                    if (multiplets[i] != null) {
                        multiplets[i].Dispose();
                        multiplets[i] = null;
                    }
                }
                multiplets = null;
            }
            version = null;
            Intensities = null;
            FilePos = null;
            FilePosNeucode = null;
            isotopeClusterPath = null;
            dataPath = null;
            dataPathNeucode = null;
            quartilePath = null;
            IsotopeClusterIndices = null;
            MsmsMatches = null;
            chargePairs = null;
            MzDependentCalibration = null;
            if (intensDependentCalibration != null) {
                intensDependentCalibration.Dispose();
                intensDependentCalibration = null;
            }
            Ms2ScanNumbers = null;
            // mzrtInfoPath is kept, so the next retention-time call reads the mzrt file again.
            ms1Rt = null;
            ms2Rt = null;
            ms1RtCorrected = null;
            ms2RtCorrected = null;
            IsoClusterIdsByCharge = null;
            scanDependentCalibration = null;
            if (Medians10 != null) {
                // Disposes each interpolator, then clears the dictionary.
                foreach (int key in Medians10.Keys.Where(key => Medians10[key] != null)) {
                    Medians10[key].Dispose();
                    Medians10[key] = null;
                }
                Medians10.Clear();
                Medians10 = null;
            }
            if (Medians20 != null) {
                foreach (int key in Medians20.Keys.Where(key => Medians20[key] != null)) {
                    Medians20[key].Dispose();
                    Medians20[key] = null;
                }
                Medians20.Clear();
                Medians20 = null;
            }
            if (Medians21 != null) {
                foreach (int key in Medians21.Keys.Where(key => Medians21[key] != null)) {
                    Medians21[key].Dispose();
                    Medians21[key] = null;
                }
                Medians21.Clear();
                Medians21 = null;
            }
        }

        /// <summary>
        /// Counts peaks with at least one MS/MS match. multi receives the count of those with more
        /// than one.
        /// </summary>
        public int CountSequencedPeaks(out int multi) {
            if (MsmsMatches == null) {
                ReadMsmsMatches();
            }
            if (MsmsMatches == null) {
                multi = 0;
                return 0;
            }
            int count = 0;
            multi = 0;
            // After ReadMsmsMatches, PeakCount equals MsmsMatches.Length, because that read
            // overwrites peakCount with the file's count.
            for (int i = 0; i < PeakCount; i++) {
                // Peaks without matches have null entries and are skipped.
                int[] matches = MsmsMatches[i];
                if (matches == null) {
                    continue;
                }
                if (matches.Length != 0) {
                    count++;
                }
                if (matches.Length > 1) {
                    multi++;
                }
            }
            return count;
        }

        /// <summary>
        /// Counts multiplets with matches, those with more than one, and those with at least one
        /// identified scan.
        /// </summary>
        public int CountSequencedSils(Identifications silIden, out int multi, out int identified) {
            // The peak matches only decide whether counting happens at all. The counts use the
            // per-multiplet matches from GetMsmsIdsForMultiplet, which reads their own file.
            if (MsmsMatches == null) {
                ReadMsmsMatches();
            }
            if (MsmsMatches == null) {
                multi = 0;
                identified = 0;
                return 0;
            }
            int count = 0;
            multi = 0;
            identified = 0;
            for (int i = 0; i < MultipletCount; i++) {
                int[] matches = GetMsmsIdsForMultiplet(i);
                if (matches.Length != 0) {
                    count++;
                }
                if (matches.Length > 1) {
                    multi++;
                }
                // A multiplet counts as identified when any of its MS2 indices maps to a scan
                // found in silIden.
                if (IsIdentified(matches, silIden)) {
                    identified++;
                }
            }
            return count;
        }

        private bool IsIdentified(IEnumerable<int> msmsIds, Identifications silIden) {
            foreach (int i in msmsIds) {
                // msmsIds are MS2 indices into Ms2ScanNumbers. Identifications are looked up by
                // scan number, and any hit counts.
                int scanNum = Ms2ScanNumbers[i];
                int index = silIden.GetIndexByScanNumber(scanNum);
                if (index >= 0) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sets both values in memory. WriteCalibration stores them together with the splines and
        /// the intensity curve.
        /// </summary>
        public void SetTimeDependentMassCorrection(double[] corr, bool isPpm) {
            scanDependentCalibration = corr;
            MassRecalibrationInPpm = isPpm;
        }

        public static int Convert(int[] ms2IndToMs1Ind, int ms2Ind) {
            if (ms2Ind < 0) {
                return ms2Ind;
            }
            // MS2 indices past the end map to one more than the last MS1 index. Negative indices
            // pass through unchanged.
            if (ms2Ind >= ms2IndToMs1Ind.Length) {
                return ms2IndToMs1Ind[ms2IndToMs1Ind.Length - 1] + 1;
            }
            // For example, the map [0, 0, 3] gives 4 for ms2Ind 5, which lies past the end, and 0
            // for ms2Ind 1.
            return ms2IndToMs1Ind[ms2Ind];
        }

        public void FillIntensityPercentage(int fileMs2Count) {
            // Writes zero-filled fractions for every MS2 scan so that later reads find a file of
            // the right length.
            IntensityFractionsWindow = new double[fileMs2Count];
            IntensityFractionsTotal = new double[fileMs2Count];
            BasePeakFractions = new double[fileMs2Count];
            WriteIntensityFractions();
        }

        public void FillPrecursorIntensity(int rawFileMs2Count) {
            // All five arrays are sized to the MS2 count, so GetMs2PrecursorData can index any MS2
            // scan.
            PrecursorFullScanNumbers = new int[rawFileMs2Count];
            PrecursorIntensities = new double[rawFileMs2Count];
            PrecursorApexFractions = new double[rawFileMs2Count];
            PrecursorApexOffsets = new int[rawFileMs2Count];
            PrecursorApexOffsetsTime = new double[rawFileMs2Count];
            // A value of -1 marks "no precursor full scan". The other arrays are left at zero.
            for (int i = 0; i < rawFileMs2Count; i++) {
                PrecursorFullScanNumbers[i] = -1;
            }
            WritePrecursorData();
        }

        /// <summary>
        /// Sets the intensity-dependent calibration that IntensDependentCalibration exposes and
        /// WriteCalibration stores.
        /// </summary>
        public void Recalibrate3(LinearInterpolator li) {
            intensDependentCalibration = li;
        }

        public void Recalibrate2(int nranges, CubicSpline cs) {
            // The same spline instance is shared by every range.
            MzDependentCalibration = new CubicSpline[nranges];
            for (int i = 0; i < nranges; i++) {
                MzDependentCalibration[i] = cs;
            }
        }
        
        public static CubicSpline GetSpline(double[] mz, double[] dmmz) {
            CubicSpline cs;
            // Fewer than three points are too few for a spline, so an empty spline with length 0
            // is returned. IsRecalibrated treats that as "not recalibrated".
            if (mz.Length < 3) {
                cs = new CubicSpline(0);
                return cs;
            } else {

                cs = new CubicSpline(mz, dmmz, 0, 0);
                cs.CalcSpline();
                return cs;
            }
        }

        public static void CalcComplexityData(int fileIndex, string mqparFile) {
            // Rebuilds complexity data from scratch. It reads the parameter file, picks the raw
            // file by fileIndex, opens it as a TIMS or standard run depending on CheckHasTims, and
            // writes ComplexityData built from the layer that GetPosLayerGeneric returns.
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            string rawFile = mqpar.FilePaths[fileIndex];
            GenericRunLayer runLayer;
            if (DorleRaTasks.CheckHasTims(mqpar))
            {
                var timsRun = new TimsRun(rawFile, false);
                runLayer = timsRun.GetPosLayerGeneric();
            }
            else
            {
                var run = new Run(mqpar.FilePaths[fileIndex]);
                runLayer = run.GetPosLayerGeneric();
            }
            var cd = new ComplexityData(runLayer);
            cd.Write();
        }

        public ComplexityData GetComplexityData() {
            // Reads the complexity data that CalcComplexityData wrote, from basePath + compl.
            var path = basePath + Suffix.compl;
            var cd = new ComplexityData(path);
            cd.Read();
            return cd;
        }

        public void WriteCounts(LcmsRunType lcmsRunType, RawFileLayer rawFile) {
            WriteCount();
            // Per-peak positions are released once counts are written, to free memory.
            FilePos = null;
            // NeuCode counts are written only when the raw file has more than one MS1 resolution.
            if (Equals(lcmsRunType, LcmsRunTypes.neuCode) && rawFile.Ms1ResolutionValues.Length > 1) {
                WriteCountNeucode();
                FilePosNeucode = null;
            }
        }

        /// <summary>
        /// Discards the first and last scan indices of the full overload.
        /// </summary>
        public double GetMzNodispose(GenericPeak p, out int npoints, double intensity) {
            int fs, ls;
            return GetMzNodispose(p, out npoints,out fs,out ls,intensity);
        }

        public double GetFullIsotopePatternMassEstimateNoBootstrapBoth(int isotopeClusterIndex, int isotopePatternStart, out double intensity, out double uncalibrated, out int npoints, out int niso, out int firstScanInd, out int lastScanInd, Func<int,GenericPeak> peakCache, out double highestIntensMz) {
            // Returns the calibrated monoisotopic neutral mass as an intensity-weighted mean over
            // the members. It also outputs the same estimate from the uncalibrated CenterMz
            // values, the scan range and the m/z of the most intense member.
            if (MzDependentCalibration == null) {
                ReadCalibration();
            }
            IsotopeCluster icl = GetGenericIsotopeCluster(isotopeClusterIndex);
            double massTotal = 0;
            uncalibrated = 0;
            intensity = 0;
            npoints = 0;
            niso = 0;
            int charge = icl.Charge;
            double maxNow = 0;
            highestIntensMz = double.NaN;
            firstScanInd = int.MaxValue;
            lastScanInd = int.MinValue;
            for (int isoInd = 0; isoInd < icl.Members.Length; isoInd++) {
                // Members that would come before the monoisotopic peak, where a pattern start is
                // negative, do not contribute.
                if (isoInd + isotopePatternStart < 0) {
                    continue;
                }
                int mi = icl.Members[isoInd];
                int n,f,l;
                // Calibrated m/z comes from the cached peak. The cluster's total intensity, not
                // the member's own, is passed for the intensity-dependent correction.
                double mzi = GetMzNodispose(peakCache.Invoke(mi), out n,out f,out l, icl.Intensity);
                firstScanInd = Math.Min(f, firstScanInd);
                lastScanInd = Math.Max(l, lastScanInd);
                // The uncalibrated m/z is the stored peak centre, so both estimates share the same
                // weights and isotope offsets.
                double mzi_uncal = CenterMz[mi];
                // This converts m/z to neutral mass, (m/z − proton mass) × charge. For example,
                // 500.5 at charge 2 gives about 998.99.
                double massi = (mzi - Molecule.massProton)*charge;
                double massi_uncal = (mzi_uncal - Molecule.massProton)*charge;
                // This subtracts the mass offset of the isotope at position isoInd +
                // isotopePatternStart from the monoisotope. Each member then contributes an
                // estimate of the monoisotopic mass, weighted by its intensity.
                double massPart = MolUtil.GetAverageDifferenceToMonoisotope(
                    massi, isoInd + isotopePatternStart);
                double intensi = Intensities[mi];
                // highestIntensMz is the calibrated m/z of the most intense member. It stays NaN
                // when no member has a positive intensity.
                if (intensi > maxNow) {
                    maxNow = intensi;
                    highestIntensMz = mzi;
                }
                massTotal += intensi*(massi - massPart);
                uncalibrated += intensi*(massi_uncal - massPart);
                intensity += intensi;
                npoints += n;
                // niso counts only the members that were used, not the skipped ones before the
                // monoisotope.
                niso++;
            }

            // This fallback runs when every member was skipped or all intensities sum to zero. It
            // re-walks all members using one averaged isotope spacing times the isotope number. If
            // the intensities are still zero, the division below yields NaN.
            if (Math.Abs(intensity) < double.Epsilon) {
                for (int isoInd = 0; isoInd < icl.Members.Length; isoInd++) {
                    int mi = icl.Members[isoInd];
                    int n;
                    double mzi = GetMzNodispose(peakCache.Invoke(mi), out n, icl.Intensity);
                    double mzi_uncal = CenterMz[mi];
                    double massi = (mzi - Molecule.massProton) * charge;
                    double massi_uncal = (mzi_uncal - Molecule.massProton) * charge;
                    // The offset for isotope 1 serves as a unit spacing, multiplied by the isotope
                    // number in the sums below. npoints, niso and the scan range are not updated
                    // in this pass.
                    double massPart = MolUtil.GetAverageDifferenceToMonoisotope(
                        massi, 1);
                    double intensi = Intensities[mi];
                    if (intensi > maxNow) {
                        maxNow = intensi;
                        highestIntensMz = mzi;
                    }
                    massTotal += intensi * (massi - (isoInd + isotopePatternStart) * massPart);
                    uncalibrated += intensi * (massi_uncal - (isoInd + isotopePatternStart) * massPart);
                    intensity += intensi;
                }
            }


            // Both results are intensity-weighted means over the members used.
            uncalibrated /= intensity;
            return massTotal/intensity;
        }

        public double GetFullIsotopePatternMassEstimateNoBootstrapBoth(int[] isoClusterIndices,
           int[] isotopePatternStart, double[] massShifts, out double uncalibrated, out int npoints, out int niso, out int nscans, Func<int, GenericPeak> peakCache, out double[] monoIsoMzs, out double[] highestPeakMzs) {
            if (MzDependentCalibration == null) {
                ReadCalibration();
            }
            double massmean = 0;
            uncalibrated = 0;
            double intensitysum = 0;
            npoints = 0;
            // Both output arrays are sized to all slots. Skipped slots with a negative index keep
            // 0.
            monoIsoMzs = new double[isoClusterIndices.Length];
            highestPeakMzs = new double[isoClusterIndices.Length];
            niso = 0;
            int minind = int.MaxValue;
            int maxind = int.MinValue;
            for (int i = 0; i < isoClusterIndices.Length; i++) {
                if (isoClusterIndices[i] < 0) {
                    continue;
                }
                double myintens, myuncal;
                int n1, n2, e1, e2;
                double myMass = GetFullIsotopePatternMassEstimateNoBootstrapBoth(
                    isoClusterIndices[i], isotopePatternStart[i], out myintens, out myuncal, out n1, out n2, out e1, out e2, peakCache, out highestPeakMzs[i]);
                minind = Math.Min(e1, minind);
                maxind = Math.Max(e2, maxind);
                // Receives the cluster's calibrated neutral-mass estimate before the shift is
                // subtracted.
                monoIsoMzs[i] = myMass;
                massmean += (myMass - massShifts[i])*myintens;
                uncalibrated += (myuncal - massShifts[i])*myintens;
                intensitysum += myintens;
                npoints += n1;
                niso += n2;
            }
            // Both results are intensity-weighted over the clusters used, with massShifts
            // subtracted from the calibrated and uncalibrated masses alike.
            uncalibrated /= intensitysum;
            nscans = maxind - minind + 1;
            return massmean/intensitysum;
        }

        public double GetCalibratedAndUncalibratedMultipletMass(int mInd, out double uncalibratedMass, out int npoints, out int niso, out int nscans, Func<int, GenericPeak> peakCache, out double[] monoIsoMzs, out double[] highestPeakMzs) {
            // The multiplet's own cluster indices and pattern starts are used, and its MassDiffs
            // serve as the shifts.
            Multiplet multip = GetMultiplet(mInd);
            return GetFullIsotopePatternMassEstimateNoBootstrapBoth(multip.IsotopeClusterIndices, multip.IsotopePatternStarts,
                multip.MassDiffs,out uncalibratedMass, out npoints, out niso,out nscans, peakCache, out monoIsoMzs, out highestPeakMzs);
        }

        internal int[] GetNextPeakInds(ref int cacheEnd, int maxPeaks) {
            var peaksTotal = new List<int>();
            // Whole multiplets are added while their peaks still fit within maxPeaks, so no
            // multiplet is split across cache loads. cacheEnd advances to the first multiplet not
            // included.
            while (peaksTotal.Count < maxPeaks && cacheEnd < MultipletCount ) {
                // If the next multiplet alone has more than maxPeaks peaks, nothing is added for
                // it and cacheEnd does not move.
                int[] peaks = GetPeakIndis(cacheEnd);
                if (peaks.Length + peaksTotal.Count <= maxPeaks) {
                    peaksTotal.AddRange(peaks);
                    cacheEnd++;
                }
                else {
                    break;
                }
            }
            // The batch is returned in ascending peak index order.
            peaksTotal.Sort();
            return peaksTotal.ToArray();
        }

        private int[] GetPeakIndis(int ind) {
            var indis = new List<int>();
            Multiplet mu = GetMultiplet(ind);
            // -1 marks an empty label channel, which has no peaks.
            foreach (IsotopeCluster iCl in mu.IsotopeClusterIndices.Where(i => i != -1).Select(GetGenericIsotopeCluster)) {
                indis.AddRange(iCl.Members);
            }
            return indis.ToArray();
        }

        public void PrecalcMasses(int maxPeaks, bool isTims) {
            // Computes and stores calibrated and uncalibrated masses, counts and highest-peak m/z
            // values on every multiplet. Peaks are read in batches, and the cache capacity equals
            // the batch limit so a whole batch fits.
            var peakCache = new Cache<int, GenericPeak> { MaxEntries = maxPeaks };
            int cacheEnd = 0;
            for (int i = 0; i < MultipletCount; i++) {
                // When the loop reaches the first multiplet not yet loaded, the cache is cleared
                // and refilled with the next batch. Every peak lookup for multiplet i then hits
                // the cache.
                if (i == cacheEnd) {
                    peakCache.Clear();
                    int[] peakinds = GetNextPeakInds(ref cacheEnd, maxPeaks);
                    ReadPeaks(peakCache, peakinds);
                }
                Multiplet multip = GetMultiplet(i);
                double[] mzArr;
                double uncalibrated;
                int npoints, niso, nscans;
                double[] highestPeakMzs;
                double calibratedMass = GetCalibratedAndUncalibratedMultipletMass(i, out uncalibrated, out npoints, out niso,
                    out nscans, key => peakCache[key], out mzArr, out highestPeakMzs);
                // Results are stored on the Multiplet objects in memory. WriteMultiplets persists
                // them.
                multip.SetMass(calibratedMass);
                multip.UncalibratedMass = uncalibrated;
                multip.Npoints = npoints;
                multip.Niso = niso;
                multip.Nscans = nscans;
                multip.HighestPeakMzs = highestPeakMzs;
                if (isTims)
                {
                    // This looks up the isotope cluster with the multiplet's own index i.
                    var iclT = GetGenericIsotopeCluster(i) as IsotopeClusterTims;
                    // CCS is derived from the calibrated neutral mass, converted back to the ion
                    // mass by adding charge × proton mass.
                    iclT.CcsMean = DeisotopingTims.Transform(iclT.K0InvMean, iclT.Charge,  calibratedMass + iclT.Charge * Molecule.massProton);
                    iclT.CcsMin = DeisotopingTims.Transform(iclT.K0InvMin, iclT.Charge, calibratedMass + iclT.Charge * Molecule.massProton);
                    iclT.CcsMax = DeisotopingTims.Transform(iclT.K0InvMax, iclT.Charge, calibratedMass + iclT.Charge * Molecule.massProton);
                }
            }
        }

        public void WriteMultiplets() {
            // Multiplets not yet in memory are read before the writer truncates their file. This
            // read can throw if the file is missing. A null result is replaced by an empty array,
            // which writes a count of 0.
            if (Multiplets == null) {
                multiplets = new Multiplet[0];
            }
            BinaryWriter writer = FileUtils.GetBinaryWriter(multipletPath);
            writer.Write(multiplets.Length);
            foreach (Multiplet p in multiplets) {
                p.Write(writer);
            }
            writer.Close();
        }

        public int[] GetMultipletCountByCharge(int maxCharge)
        {
            if (multiplets == null) {
                ReadMultiplets();
            }
            // The result array is indexed by charge. Every multiplet's charge must be at most
            // maxCharge.
            var result = new int[maxCharge + 1];
            // For example, maxCharge 4 gives a five-slot array, where slot 0 would count
            // multiplets of charge 0.
            for (int i = 0; i < Multiplets.Length; i++)
            {
                result[GetMultipletCharge(i)]++;
            }
            return result;
        }
        
        public Multiplet GetMultiplet(int index) {
            if (Multiplets == null) {
                ReadMultiplets();
            }
            // Out-of-range indices give null, so callers that use the result directly fail.
            return index < 0 || index >= Multiplets.Length ? null : Multiplets[index];
        }

        public double GetMultipletMassError(int id) {
            // Uses the lazily read normalisation, which is null when its file is missing.
            return GetMultiplet(id).GetMassError(MassErrorNormalization);
        }

        internal double GetMultipletMassError(int id, double mass)
        {
            return GetMultiplet(id).GetMassError(MassErrorNormalization, mass);
        }

        public double GetMultipletMass(int id, int index) {
            // Adds the slot's MassDiffs entry back to the shifted mean mass. For example, a mean
            // of 1000.0 and MassDiffs [0, 4.0] give 1004.0 for index 1.
            return GetCalibratedMultipletMass(id) + GetMultiplet(id).MassDiffs[index];
        }

        public double GetMultipletMassUncalibrated(int id, int index)
        {
            // Same as GetMultipletMass, but based on the uncalibrated multiplet mass.
            return GetUncalibratedMultipletMass(id) + GetMultiplet(id).MassDiffs[index];
        }

        public double GetMultipletClusterIntensity(int ind, Func<int,GenericPeak> getPeak) {
            Multiplet mo = GetMultiplet(ind);
            int[] indices = mo.IsotopeClusterIndices;
            double ints = 0;
            foreach (int i in indices) {
                // A value of -1 marks an empty channel and contributes no intensity.
                if (i == -1) {
                    continue;
                }
                double isoInt = GetIsotopeClusterIntensity(i,getPeak);
                ints += isoInt;
            }
            return ints;
        }

        /// <summary>
        /// Loads the calibration before the Multiplet overload, which does not do so itself.
        /// </summary>
        public double GetCalibratedMultipletMass(int multipletInd) {
            if (MzDependentCalibration == null) {
                ReadCalibration();
            }
            Multiplet sc = GetMultiplet(multipletInd);
            return GetCalibratedMultipletMass(sc);
        }

        public double GetUncalibratedMultipletMass(int multipletInd)
        {
            if (MzDependentCalibration == null)
            {
                ReadCalibration();
            }
            Multiplet sc = GetMultiplet(multipletInd);
            return GetUncalibratedMultipletMass(sc);
        }

        public static double[] CalcMultipletProfile(Multiplet cl,out int minIndex,Func<int,IsotopeCluster> getIsotopeCluster,Func<int,GenericPeak> getPeak,double[] intensities) {
            var indices = cl.IsotopeClusterIndices;
            int nIsos = indices.Length;
            // A single-cluster multiplet returns its own profile with no weighting.
            if (nIsos == 1) {
                return LabelAssembly.CalcIsotopeClusterProfile(getIsotopeCluster.Invoke(indices[0]), out minIndex,getPeak, true);
            } else {
                var profiles = new double[nIsos][];
                int[] index = new int[nIsos];
                int[] mimax = new int[nIsos];
                var intens = new double[nIsos];
                for (int i = 0; i < nIsos; i++) {
                    if (indices[i] == -1) {
                        continue;
                    }
                    IsotopeCluster isoClu = getIsotopeCluster.Invoke(indices[i]);
                    profiles[i] = LabelAssembly.CalcIsotopeClusterProfile(isoClu, out index[i], getPeak,true);
                    intens[i] = LabelAssembly.GetIsotopeClusterIntensity(isoClu, intensities,getPeak);
                    mimax[i] = index[i] + profiles[i].Length;
                }
                // Skipped slots keep 0 in index and mimax, and those zeros take part in the Min
                // and Max.
                minIndex = ArrayUtils.Min(index);
                int maxIndex = ArrayUtils.Max(mimax);
                // For example, starts 10 and 12 with profile lengths 5 and 4 give minIndex 10,
                // maxIndex 16 and a combined length of 6.
                int len = maxIndex - minIndex;
                var combProf = new double[len];
                double totInt = 0;
                for (int i = 0; i < nIsos; i++) {
                    if (indices[i] == -1) {
                        continue;
                    }
                    totInt += intens[i];
                    for (int j = 0; j < profiles[i].Length; j++) {
                        // Each cluster profile is placed on a common scan axis starting at
                        // minIndex and weighted by its intensity. Dividing by the total intensity
                        // below then gives an intensity-weighted mean profile.
                        combProf[j + index[i] - minIndex] += profiles[i][j]*intens[i];
                    }
                }
                // When totInt is 0, the division gives NaN for every entry.
                for (int i = 0; i < len; i++) {
                    combProf[i] /= totInt;
                }
                return combProf;
            }
        }

        internal static int[][] FindChargePairs(double matchTol, bool matchInPpm, double timeCorrelation, 
            Multiplet[] multiplets, Func<int, IsotopeCluster> getIsotopeCluster, Func<int, GenericPeak> getPeak, 
            double[] intensities, double[] centerMz) {
            // The uncalibrated mass is computed once per multiplet from the shared centre m/z and
            // intensity arrays.
            var sumassesUnc = new double[multiplets.Length];
            for (int i = 0; i < sumassesUnc.Length; i++) {
                Multiplet sc = multiplets[i];
                sumassesUnc[i] = FeatureDetectionUtil.GetUncalibratedMultipletMass(sc, getIsotopeCluster, centerMz, intensities);
            }
            // Multiplets are sorted by uncalibrated mass, so each one only needs to look back over
            // lower-mass neighbours within the tolerance window. ranks maps each sorted position
            // back to its original index.
            int[] ranks = ArrayUtils.Order(sumassesUnc);
            sumassesUnc = ArrayUtils.SubArray(sumassesUnc, ranks);
            var results = new List<int[]>();
            for (int i = 0; i < sumassesUnc.Length; i++) {
                Multiplet sc1 = multiplets[ranks[i]];
                // The charge of a multiplet is taken from its first isotope cluster.
                int charge1 = getIsotopeCluster.Invoke(sc1.IsotopeClusterIndices[0]).Charge;
                double massi = sumassesUnc[i];
                // A ppm tolerance scales with mass. For example, 4.5 ppm at 2000 Da is 0.009 Da.
                double tol = matchInPpm ? matchTol * 1e-6 * massi : matchTol;
                // This is the lower edge of the search window, 0.6 of the tolerance below this
                // mass. Only lighter or equal masses before position i are scanned, so each pair
                // is found once, from its heavier member.
                int iBot = ArrayUtils.CeilIndex(sumassesUnc, massi - 0.6 * tol);
                var indices = new List<int>();
                // For example, massi 2000 with a tolerance of 0.009 scans sorted positions from
                // mass 1999.9946 up to the current one.
                for (int j = iBot; j < i; j++) {
                    Multiplet sc2 = multiplets[ranks[j]];
                    int charge2 = getIsotopeCluster.Invoke(sc2.IsotopeClusterIndices[0]).Charge;
                    if (charge1 == charge2) {
                        continue;
                    }
                    // Candidates must have a different charge and overlapping retention-time
                    // ranges.
                    if (sc2.RetentionTimeMin > sc1.RetentionTimeMax) {
                        continue;
                    }
                    if (sc2.RetentionTimeMax < sc1.RetentionTimeMin) {
                        continue;
                    }
                    indices.Add(ranks[j]);
                }
                if (indices.Count > 0) {
                    int index1;
                    // The profile of the heavier multiplet is built once and reused against each
                    // candidate.
                    var profile1 = CalcMultipletProfile(sc1, out index1, getIsotopeCluster, getPeak, intensities);
                    foreach (int k in indices) {
                        Multiplet sc2 = multiplets[k];
                        int charge2 = getIsotopeCluster.Invoke(sc2.IsotopeClusterIndices[0]).Charge;
                        if (charge1 == charge2) {
                            // This repeats the earlier charge test, so every candidate reaching
                            // here already has a different charge.
                            continue;
                        }
                        int index2;
                        var profile2 = CalcMultipletProfile(sc2, out index2, getIsotopeCluster, getPeak, intensities);
                        double profilesCorr = LabelAssembly.Correlate(profile1, index1, profile2, index2);
                        // Only the first candidate whose elution profile correlates above the
                        // threshold is paired, so each multiplet yields at most one pair.
                        if (profilesCorr > timeCorrelation) {
                            results.Add(new[] { ranks[i], k });
                            break;
                        }
                    }
                }
            }
            return results.ToArray();
        }

        public void FindChargePairs(BasicGroupParams par, Func<int, IsotopeCluster> getIsotopeCluster, Func<int, GenericPeak> getPeak) {
            EnsureIsotopeClusters();
            // The fixed 0.55 is the minimum elution-profile correlation for a charge pair.
            chargePairs = FindChargePairs(
                par.MsInstrument1.GetCentroidMatchTolDefault(MsDataType.Raw), par.MsInstrument1.CentroidMatchTolInPpmDefault, 0.55,
                Multiplets, getIsotopeCluster, getPeak, Intensities, CenterMz);
        }

        /// <summary>
        /// Calculates intensity corrections of the multiplets depending on m/z and on retention time
        /// </summary>
        /// <param name="multiplets">multiplets</param>
        /// <param name="intensities">intensities</param>
        /// <param name="centerMz">center of mz</param>
        /// <param name="linRt">retention time dependent intensity correction</param>
        /// <param name="getIsotopeCluster">function returning the isotope cluster for an index</param>
        /// <returns>m/z dependent intensity correction</returns>
        internal static LinearInterpolator CalcIntensityCorrection(
            IList<Multiplet> multiplets, IList<double> intensities, IList<double> centerMz, out LinearInterpolator linRt, 
            Func<int, IsotopeCluster> getIsotopeCluster) {
            // Works in two passes. First a curve of log intensity against m/z sets each
            // multiplet's IntensityCorrection, then a curve against retention time multiplies it
            // further.
            var unmasss = new double[multiplets.Count];
            var intenss = new double[multiplets.Count];
            for (int i = 0; i < multiplets.Count; i++) {
                Multiplet m = multiplets[i];
                double mass = FeatureDetectionUtil.GetUncalibratedMultipletMass(m, getIsotopeCluster, centerMz, intensities);
                int charge = getIsotopeCluster.Invoke(m.IsotopeClusterIndices[0]).Charge;
                double tintens = ArrayUtils.Sum(m.Intensities);
                // Intensity is summed over the multiplet and divided by charge, then logged so the
                // medians describe multiplicative trends.
                intenss[i] = Math.Log(tintens / charge);
                // m/z is rebuilt from the uncalibrated neutral mass as (mass + proton)/charge.
                unmasss[i] = (mass + Molecule.massProton)/charge;
            }

            // Both arrays are reordered by m/z, so each bin covers a contiguous m/z range.
            var ord = ArrayUtils.Order(unmasss);
            unmasss = ArrayUtils.SubArray(unmasss, ord);
            intenss = ArrayUtils.SubArray(intenss, ord);
            // About one bin per 1000 multiplets, at most 30. With fewer than about 1500 multiplets
            // no curve is fitted and a constant-zero correction is used.
            int nBins = Math.Min(30, (int) Math.Round(unmasss.Length/1000.0));
            LinearInterpolator intensCorr;
            if (nBins > 1) {
                var xp = new double[nBins];
                var yp = new double[nBins];
                for (int i = 0; i < nBins; i++) {
                    // Each bin takes the median log intensity over roughly half a bin-width on
                    // either side of its centre index. Index bounds are clamped to the array, and
                    // SubArray's end is treated as exclusive.
                    int z1 = (int) Math.Round((i - 0.5)/(nBins - 1.0)*(unmasss.Length - 1.0));
                    int imed = (int) Math.Round((i)/(nBins - 1.0)*(unmasss.Length - 1.0));
                    int z2 = (int) Math.Round((i + 0.5)/(nBins - 1.0)*(unmasss.Length - 1.0));
                    z1 = Math.Max(z1, 0);
                    z2 = Math.Min(z2, unmasss.Length);
                    imed = Math.Max(imed, 0);
                    imed = Math.Min(imed, unmasss.Length);
                    // For example, 3 bins over 3001 multiplets span the index ranges 0–750,
                    // 750–2250 and 2250–3001, centred at 0, 1500 and 3000.
                    xp[i] = unmasss[imed];
                    yp[i] = ArrayUtils.Median(ArrayUtils.SubArray(intenss, z1, z2));
                }
                // Centring on the mean makes the correction relative. The average factor exp(0) =
                // 1 leaves the overall intensity scale roughly unchanged.
                double yMean = ArrayUtils.Mean(yp);
                for (int i = 0; i < nBins; i++) {
                    yp[i] -= yMean;
                }
                intensCorr = new LinearInterpolator(xp, yp);
            } else {
                // A constant zero curve gives exp(0) = 1, so only the 1/charge factor remains
                // below.
                intensCorr =  new LinearInterpolator(0.0);
            }

            foreach (Multiplet m in multiplets) {
                // Mass and charge are recomputed here because unmasss has been reordered and no
                // longer lines up with the multiplet list.
                int charge = getIsotopeCluster.Invoke(m.IsotopeClusterIndices[0]).Charge;
                double mass = FeatureDetectionUtil.GetUncalibratedMultipletMass(m, getIsotopeCluster, centerMz, intensities);
                double mznow = (mass + Molecule.massProton)/charge;
                // The fitted curve is in log space, so dividing by exp(curve) removes the m/z
                // trend. The extra 1/charge matches the per-charge intensity used for the fit.
                double corr = 1/Math.Exp(intensCorr.Get(mznow));
                // For example, a curve value of 0.2 at charge 2 gives 1/exp(0.2)/2 ≈ 0.409.
                m.IntensityCorrection = corr/charge;
            }

            var reten = new double[multiplets.Count];
            intenss = new double[multiplets.Count];
            for (int i = 0; i < multiplets.Count; i++) {
                Multiplet m = multiplets[i];
                var sumCorrInt1 =  ArrayUtils.Sum(m.Intensities);
                // The retention-time fit runs on intensities that already carry the m/z
                // correction. The two factors are therefore applied in sequence and multiply.
                intenss[i] =Math.Log(sumCorrInt1 * m.IntensityCorrection);
                reten[i] = m.RetentionTime;
            }

            ord = ArrayUtils.Order(reten);
            reten = ArrayUtils.SubArray(reten, ord);
            intenss = ArrayUtils.SubArray(intenss, ord);

            // This uses the same binning rule as for m/z, capped at 40 bins.
            nBins = Math.Min(40, (int) Math.Round(reten.Length/1000.0));
            if (nBins > 1) {
                var xp = new double[nBins];
                var yp = new double[nBins];
                for (int i = 0; i < nBins; i++) {
                    int z1 = (int) Math.Round((i - 0.5)/(nBins - 1.0)*(reten.Length - 1.0));
                    int imed = (int) Math.Round((i)/(nBins - 1.0)*(reten.Length - 1.0));
                    int z2 = (int) Math.Round((i + 0.5)/(nBins - 1.0)*(reten.Length - 1.0));
                    z1 = Math.Max(z1, 0);
                    z2 = Math.Min(z2, reten.Length);
                    imed = Math.Max(imed, 0);
                    imed = Math.Min(imed, reten.Length);
                    xp[i] = reten[imed];
                    yp[i] = ArrayUtils.Median(ArrayUtils.SubArray(intenss, z1, z2));
                }
                double yMean = ArrayUtils.Mean(yp);
                for (int i = 0; i < nBins; i++) {
                    yp[i] -= yMean;
                }
                linRt = new LinearInterpolator(xp, yp);
            } else {
                linRt = new LinearInterpolator(0.0);
            }

            foreach (Multiplet m in multiplets) {
                double mznow = m.RetentionTime;
                // For example, a curve value of -0.1 multiplies the factor by exp(0.1) ≈ 1.105.
                double corr = 1/Math.Exp(linRt.Get(mznow));
                m.IntensityCorrection *= corr;
            }
            // Returns the m/z curve. The retention-time curve leaves through linRt, and the
            // per-multiplet factors are already set.
            return intensCorr;

        }

        public void CalcIntensityCorrection(BasicGroupParams par, RawFileLayer rawFile, Func<int, IsotopeCluster> getIsotopeCluster) {
            // Stores both curves in the fields that WriteIntensityCorrection writes. The
            // multiplets' IntensityCorrection values change as a side effect.
            EnsureIsotopeClusters();
            intensityCorrectionMz = CalcIntensityCorrection(
                    Multiplets, Intensities, CenterMz, out intensityCorrectionRt,
                    getIsotopeCluster);
        }

        public void AssembleScanNumToMultipletIndex(RawFileLayer rawFile) {
            // MsmsMatches must already be loaded. Its entries are indexed by peak and hold MS2
            // indices, which are converted here to scan numbers.
            MsmsMatchesMultiplet = new int[MultipletCount][];
            msmsScanNumberToMultipletInfo = new Dictionary<int, int[]>();
            for (int i = 0; i < MultipletCount; i++) {
                Multiplet m = GetMultiplet(i);
                int[] il = m.IsotopeClusterIndices;
                var matchesList = new List<int>();
                for (int j = 0; j < il.Length; j++) {
                    int il1 = il[j];
                    if (il1 == -1) {
                        continue;
                    }
                    int pattStart;
                    if (j == 0) {
                        pattStart = m.IsotopePatternStarts[0];
                    } else {
                        // A cluster in position 2 or higher uses IsotopePatternStarts[2], so at
                        // most three distinct starts are read.
                        pattStart = (j == 1) ? m.IsotopePatternStarts[1] : m.IsotopePatternStarts[2];
                    }
                    int[] isoMembers = GetIsotopeClusterMembers(il1);
                    for (int k = 0; k < isoMembers.Length; k++) {
                        int imem = isoMembers[k];
                        int[] matches = MsmsMatches[imem];
                        if (matches == null) {
                            continue;
                        }
                        foreach (int t in matches) {
                            int scanNum = rawFile.GetScanNumberFromMs2Index(t);
                            // isoIndex is the cluster's slot j in the multiplet. For example, slot
                            // 1 with pattern start -1 and member 2 stores [i, 1, 1].
                            int isoIndex = j;
                            // This is the isotope number of the member within the pattern: the
                            // pattern start plus the member's position.
                            int iso = pattStart + k;
                            // When a scan matches several peaks, the first multiplet visited keeps
                            // the entry. Later ones are ignored.
                            if (!msmsScanNumberToMultipletInfo.ContainsKey(scanNum)) {
                                msmsScanNumberToMultipletInfo.Add(scanNum, new[] { i, isoIndex, iso });
                            }
                        }
                        // matchesList keeps MS2 indices, not scan numbers, and repeats an index
                        // when several members matched the same MS2 scan.
                        matchesList.AddRange(matches);
                    }
                }
                // WriteMsmsMatchesMulti and GetMsmsIdsForMultiplet read this per-multiplet list.
                MsmsMatchesMultiplet[i] = matchesList.ToArray();
            }
        }

        public void AssembleScanNumToPeakIndex(RawFileLayer rawFile) {
            msmsScanNumberToPeakIndex = new Dictionary<int, int>();
            // MsmsMatches must be loaded. Peaks are walked in ascending index, so each scan maps
            // to the lowest peak index that matched it.
            for (int i = 0; i < MsmsMatches.Length; i++) {
                int[] matches = MsmsMatches[i];
                if (matches == null) {
                    continue;
                }
                foreach (int t in matches) {
                    int scanNum = rawFile.GetScanNumberFromMs2Index(t);
                    // The first peak found for a scan number wins.
                    if (!msmsScanNumberToPeakIndex.ContainsKey(scanNum)) {
                        msmsScanNumberToPeakIndex.Add(scanNum, i);
                    }
                }
            }
        }

        public void AssembleScanNumToIsotopeIndex(RawFileLayer rawFile) {
            msmsScanNumberToIsotopeIndex = new Dictionary<int, int>();
            // MsmsMatches must be loaded, and IsotopeClusterIndices must be at least as long. The
            // lowest matching peak again decides the cluster index for a scan.
            for (int i = 0; i < MsmsMatches.Length; i++) {
                // Peaks with a negative isotope-cluster index belong to no cluster and are not
                // mapped.
                if (IsotopeClusterIndices[i] < 0) {
                    continue;
                }
                int[] matches = MsmsMatches[i];
                if (matches == null) {
                    continue;
                }
                foreach (int t in matches) {
                    int scanNum = rawFile.GetScanNumberFromMs2Index(t);
                    if (!msmsScanNumberToIsotopeIndex.ContainsKey(scanNum)) {
                        msmsScanNumberToIsotopeIndex.Add(scanNum, IsotopeClusterIndices[i]);
                    }
                }
            }
        }

        public void SetIonMobilityCalibration(double[] uncalibratedIonMobility, double[] calibratedIonMobility)
        {
            // If either array is null, the existing calibration is kept.
            if (calibratedIonMobility == null || uncalibratedIonMobility == null)
            {
                return;
            }
            ionMobilitiesUncalibrated = uncalibratedIonMobility;
            ionMobilitiesCalibrated = calibratedIonMobility;
        }

        public double GetCalibratedIonMobFromIonMob(double ionMob)
        {
            // Calibration data is loaded lazily from disk.
            if (ionMobilitiesUncalibrated == null || ionMobilitiesUncalibrated.Length == 0)
            {
                // The read is retried whenever the uncalibrated array is null or empty.
                ReadMzIonMobilityCalibration();
            }
            if (ionMobilitiesCalibrated == null || ionMobilitiesCalibrated.Length == 0)
            {
                return ionMob;
            }
            // Mobilities outside the calibrated range are clamped to the end values.
            if (ionMob <= ionMobilitiesUncalibrated[0])
            {
                return ionMobilitiesCalibrated[0];
            }
            if (ionMob >= ionMobilitiesUncalibrated[ionMobilitiesUncalibrated.Length - 1])
            {
                return ionMobilitiesCalibrated[ionMobilitiesCalibrated.Length - 1];
            }
            int ind = Array.BinarySearch(ionMobilitiesUncalibrated, ionMob);
            if (ind >= 0)
            {
                return ionMobilitiesCalibrated[ind];
            }
            // -ind-2 and -ind-1 are the neighbours below and above the insertion point. The
            // mobility is then linearly interpolated between their calibrated values, the same way
            // retention time is. ionMobilitiesUncalibrated must be ascending.
            int i1 = -ind - 2;
            int i2 = -ind - 1;
            if ((i1 < 0 || i1 >= ionMobilitiesUncalibrated.Length) && (i2 < 0 || i2 >= ionMobilitiesUncalibrated.Length))
            {
                return ionMobilitiesCalibrated.Length > 0 ? ionMobilitiesCalibrated.Last() : double.NaN;
            }
            if (i1 < 0 || i1 >= ionMobilitiesUncalibrated.Length)
            {
                return ionMobilitiesUncalibrated[i2];
            }
            if (i2 < 0 || i2 >= ionMobilitiesUncalibrated.Length)
            {
                return ionMobilitiesUncalibrated[i2];
            }
            double t1 = ionMobilitiesUncalibrated[i1];
            double t2 = ionMobilitiesUncalibrated[i2];
            // For example, uncalibrated 0.8 and 1.0 calibrated to 0.82 and 1.01 turn an input of
            // 0.9 into (0.1×1.01 + 0.1×0.82)/0.2 = 0.915.
            return ((ionMob - t1) * ionMobilitiesCalibrated[i2] + (t2 - ionMob) * ionMobilitiesCalibrated[i1]) / (t2 - t1);
        }

        private void ReadMzIonMobilityCalibration()
        {
            if (!File.Exists(mzIonMobInfoPath))
            {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(mzIonMobInfoPath);
            // The layout is the uncalibrated array and then the calibrated array, each with a
            // leading Int32 length.
            int n = reader.ReadInt32();
            ionMobilitiesUncalibrated = new double[n];
            for (int i = 0; i < ionMobilitiesUncalibrated.Length; i++)
            {
                ionMobilitiesUncalibrated[i] = reader.ReadDouble();
            }
            n = reader.ReadInt32();
            ionMobilitiesCalibrated = new double[n];
            for (int i = 0; i < ionMobilitiesCalibrated.Length; i++)
            {
                ionMobilitiesCalibrated[i] = reader.ReadDouble();
            }
            reader.Close();
        }

        public void WriteMzIonMobilityCalibration()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(mzIonMobInfoPath);
            // Both arrays must be set. They are written as two length-prefixed blocks in the order
            // ReadMzIonMobilityCalibration expects.
            writer.Write(ionMobilitiesUncalibrated.Length);
            foreach (double v in ionMobilitiesUncalibrated)
            {
                writer.Write(v);
            }
            writer.Write(ionMobilitiesCalibrated.Length);
            foreach (double v in ionMobilitiesCalibrated)
            {
                writer.Write(v);
            }
            writer.Close();
        }

        /// <summary>
        /// Collects the MS/MS matches of every member peak of the cluster. Duplicates are kept.
        /// </summary>
        public IList<int> GetMsmsIdsForIsotopeCluster(int isotopeId) {
            if (MsmsMatches == null) {
                ReadMsmsMatches();
            }
            if (MsmsMatches == null) {
                return new int[0];
            }
            var result = new List<int>();
            // Unlike GetMsmsMatchesForIsotopeCluster, the result is not sorted, and the members
            // come from GetIsotopeClusterGeneric.
            IsotopeCluster icl = GetIsotopeClusterGeneric(isotopeId);
            int[] members = icl.Members;
            foreach (int peakIndex in members) {
                int[] matches = MsmsMatches[peakIndex];
                if (matches != null) {
                    foreach (int match in matches)
                    {
                        result.Add(match);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Counts clusters with matches, those with more than one, and matched clusters with charge
        /// above 1.
        /// </summary>
        public int CountSequencedIsos(out int multi,out int chargeGreaterOne) {
            if (MsmsMatches == null) {
                ReadMsmsMatches();
            }
            if (MsmsMatches == null) {
                multi = 0;
                chargeGreaterOne = 0;
                return 0;
            }
            int count = 0;
            multi = 0;
            chargeGreaterOne = 0;
            // EnsureIsotopeClusters is not called here, so the clusters must already be available.
            for (int i = 0; i < IsotopeClusterCount; i++) {
                IList<int> matches = GetMsmsIdsForIsotopeCluster(i);
                if (matches.Count > 0) {
                    count++;
                    IsotopeCluster icl = GetIsotopeClusterGeneric(i);
                    if (icl.Charge > 1) {
                        chargeGreaterOne++;
                    }
                }
                if (matches.Count > 1) {
                    multi++;
                }
            }
            return count;
        }

        public void WriteMultipletsDia(int diaInd)
        {
            // Does nothing for a DIA index that was never loaded or set.
            if (!multipletsDia.ContainsKey(diaInd))
            {
                return;
            }
            BinaryWriter writer = FileUtils.GetBinaryWriter(GetMultipletPathDia(diaInd));
            writer.Write(multipletsDia[diaInd].Length);
            foreach (Multiplet m in multipletsDia[diaInd])
            {
                m.Write(writer);
            }
            writer.Close();
        }

        protected void ReadMultipletsDia(int index)
        {
            // There is no existence check. Of the callers, only GetMultipletCountDia catches
            // FileNotFoundException.
            BinaryReader reader = FileUtils.GetBinaryReader(GetMultipletPathDia(index));
            int n = reader.ReadInt32();
            multipletsDia[index] = new Multiplet[n];
            for (int i = 0; i < n; i++)
            {
                multipletsDia[index][i] = new Multiplet(reader);
            }
            reader.Close();
        }

        public Multiplet GetMultipletDia(int index, int diaIndex)
        {
            if (!multipletsDia.ContainsKey(diaIndex))
            {
                ReadMultipletsDia(diaIndex);
            }
            // Only a negative index gives null. Indices past the end throw.
            return index < 0 ? null : multipletsDia[diaIndex][index];
        }

        internal int GetMultipletCountDia(int index)
        {
            if (!multipletsDia.ContainsKey(index))
            {
                try
                {
                    ReadMultipletsDia(index);
                }
                catch (FileNotFoundException)
                {
                    // A missing DIA multiplet file is cached as an empty array, so that index is
                    // not read again.
                    multipletsDia[index] = new Multiplet[0];
                    return 0;
                }
            }
            return multipletsDia[index].Length;
        }

        public Multiplet[] GetMultipletsDia(int diaIndex)
        {
            // Reads the DIA multiplet file on first access. A missing file is not caught here.
            if (!multipletsDia.ContainsKey(diaIndex))
            {
                ReadMultipletsDia(diaIndex);
            }
            return multipletsDia[diaIndex];
        }

        public void SetMultipletsDia(int diaIndex, Multiplet[] multiplets1) {
            // Replaces any cached array for the index. WriteMultipletsDia writes it to disk.
            multipletsDia[diaIndex] = multiplets1;
        }
    }
}
