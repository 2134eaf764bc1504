/*
 * Stores one raw file's detected peak list as a set of binary side files named from basePath plus
 * suffixes, and loads each piece lazily. Most getters call a Read method when their backing field
 * is null and otherwise return the cached value, and most Read methods return silently when their
 * file is missing. Peak records live in one data file read through a single shared BinaryReader:
 * GetPeak positions it via FilePos, and the bulk readers rewind it to the start. On top of this
 * sit isotope patterns, MS/MS match tables keyed by scan number, mass and intensity calibrations,
 * and a piecewise-linear mapping between raw and corrected MS1 retention times. Each Write method
 * must lay data out in the order its Read counterpart expects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Ms;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Metabolites.Features;
using MsLib.Raw;
using MsLib.Util;

namespace DorleRaLibS.Domains.Metabolites.Data
{
    public class PeakListLayerM : IRecalibrationData
    {
        /// <summary>
        /// Array of splines read and written as a block with the rest of the calibration file. A
        /// null value means no calibration has been loaded or set, and IsRecalibrated and
        /// GetMz(int, double) use that as the cue to read the file. Recalibrate2 can fill every
        /// slot with one shared spline.
        /// </summary>
        public BaseLibS.Num.CubicSpline[] MzDependentCalibration { get; set; }

        /// <summary>
        /// Unit flag passed to every peak mass computation alongside the calibration curves. It is
        /// stored as the last item of the calibration file, so ReadCalibration overwrites whatever
        /// was set here.
        /// </summary>
        public bool MassRecalibrationInPpm { get; set; }

        readonly string centerMzPath;

        readonly string intensityPath;

        readonly string minTimesPath;

        readonly string maxTimesPath;

        readonly string isotopeClusterIndicesPath;

        readonly string filePosPath;

        readonly string countPath;

        /// <summary>
        /// Path of the peak record file. Unlike the other paths it is not readonly, because Dispose
        /// clears it. CorrectMasses swaps a temp file into this path.
        /// </summary>
        string dataPath;

        readonly string calibrationPath;

        readonly string multipletPath;

        /// <summary>
        /// Prefix from which every side-file path is built; FindIsotopeClusters also reads a temp
        /// file named from it.
        /// </summary>
        internal string basePath;

        /// <summary>
        /// Per peak index, the MS2 indices matched to that peak, or null when there are none.
        /// ReadMsmsMatches stores null for zero-length entries, so consumers test for null rather
        /// than for Length.
        /// </summary>
        internal int[][] MsmsMatches { get; private set; }

        /// <summary>
        /// Per isotope pattern index, the concatenated MS2 indices of all member peaks, built by
        /// SetMsmsPeakMatches or read from the multiplet match file.
        /// </summary>
        internal int[][] MsmsMatchesMultiplet { get; private set; }

        readonly string mzrtInfoPath;

        /// <summary>
        /// Three scan-number lookup files: multiplet info, isotope pattern index and peak index,
        /// each keyed by MS2 scan number.
        /// </summary>
        readonly string scanInfoPathIso;
        readonly string scanInfoPathPeak;
        readonly string scanInfoPathMulti;
        readonly string scanNumberPath;
        readonly string msmsMatchesPath;
        readonly string msmsMatchesMultiPath;
        readonly string intensityFractionPath;
        readonly string remainPrecursorFractionPath;
        readonly string intensityFractionMsPath;
        readonly string precursorDataPath;
        readonly string ionCountDataPath;
        readonly string intensityCorrectionsPath;
        readonly string versionPath;
        readonly string massTracePath;
        readonly string peakPropertiesPath;

        /// <summary>
        /// Per peak index, the isotope pattern the peak belongs to. Negative values mark peaks
        /// outside any pattern, and SetMsmsPeakMatches skips them when mapping scan numbers to
        /// pattern indices.
        /// </summary>
        public int[] IsotopeClusterIndices { get; set; }

        /// <summary>
        /// Byte offset of each peak record in the data file. GetPeak seeks to it, while the bulk
        /// readers use only its length as the record count.
        /// </summary>
        public long[] FilePos { get; set; }

        public int[][] IsoClusterIdsByCharge { get; set; }

        public double[] CenterMz { get; internal set; }

        public double[] Intensities { get; internal set; }

        public double[] MinTimes { get; set; }

        public double[] MaxTimes { get; set; }

        /// <summary>
        /// Indexed by MS2 index, since FillIntensityPercentage sizes this and the next two arrays
        /// by rawFile.Ms2Count. All three share one file and are read and written in window, total,
        /// base peak order.
        /// </summary>
        public double[] IntensityFractionsWindow { get; set; }

        public double[] IntensityFractionsTotal { get; set; }

        public double[] BasePeakFractions { get; set; }

        /// <summary>
        /// Indexed by isotope pattern index: FillIntensityPercentageMs sizes it by
        /// IsotopePatternCount and fills it with NaN.
        /// </summary>
        public double[] IntensityFractionsMs { get; set; }

        /// <summary>
        /// First of five parallel arrays indexed by MS2 index and stored in one file in declaration
        /// order. GetMs2PrecursorData reads one slot from each.
        /// </summary>
        public int[] PrecursorFullScanNumbers { get; set; }

        public double[] PrecursorIntensities { get; set; }

        public double[] PrecursorApexFractions { get; set; }

        public int[] PrecursorApexOffsets { get; set; }
        public double[] PrecursorApexOffsetsTime { get; set; }

        /// <summary>
        /// Three arrays indexed by MS2 index that share one file. The file order is peak-below,
        /// intensity-below, remain, which differs from the declaration order here.
        /// </summary>
        public double[] FractionsIntensityBelowPrecursor { get; set; }

        public double[] FractionsPeakBelowPrecursor { get; set; }

        public double[] FractionsIntensityRemainPrecursor { get; set; }

        /// <summary>
        /// Indexed by peak index; FillIonCount sizes it by PeakCount and sets every value to NaN.
        /// </summary>
        public double[] IonCountFullScans { get; set; }

        /// <summary>
        /// Single reader shared by every peak-reading method and opened on demand by InitReader.
        /// Because all of them share its stream position, each method seeks before reading.
        /// CorrectMasses, CalcCalibrationMatrix and Dispose close it and set it to null, so the
        /// next use reopens the file.
        /// </summary>
        BinaryReader dataReader;

        /// <summary>
        /// Correction curves over m/z and retention time, fitted by CalcIntensityCorrection and
        /// stored together in the intensity correction file, m/z first.
        /// </summary>
        BaseLibS.Num.LinearInterpolator intensityCorrectionMz;

        BaseLibS.Num.LinearInterpolator intensityCorrectionRt;

        /// <summary>
        /// Cached patterns behind IsotopePatterns; null means they have not yet been loaded from
        /// the multiplet file.
        /// </summary>
        IsotopePatternM[] isotopePatterns;

        /// <summary>
        /// Raw MS1 and MS2 retention times with their corrected counterparts. All four are stored
        /// together in the mz/rt info file, and a null ms1Rt is the trigger for loading that file.
        /// </summary>
        double[] ms1Rt;

        double[] ms1RtCorrected;

        double[] ms2Rt;

        double[] ms2RtCorrected;

        /// <summary>
        /// Maps an MS2 index to its scan number; loaded lazily by GetScanNumberFromMs2Index and
        /// persisted by WriteScanNumber.
        /// </summary>
        int[] ms2ScanNumbers;

        /// <summary>
        /// These three lookup tables are keyed by MS2 scan number. SetMsmsPeakMatches builds them,
        /// the Write methods persist them, and the Get...ForMsmsScanNumber methods load them on
        /// first use.
        /// </summary>
        Dictionary<int, int> msmsScanNumberToIsotopeIndex;

        Dictionary<int, int> msmsScanNumberToPeakIndex;

        /// <summary>
        /// When built by SetMsmsPeakMatches, each value is {isotope pattern index, 0, position of
        /// the matched peak among the pattern's members}.
        /// </summary>
        Dictionary<int, int[]> msmsScanNumberToMultipletInfo;

        /// <summary>
        /// Per-scan calibration values, stored in the calibration file between the splines and the
        /// intensity interpolator and passed to Peak.CorrectMassesM.
        /// </summary>
        internal double[] scanDependentCalibration;

        /// <summary>
        /// Intensity-dependent calibration passed together with the m/z splines into every average
        /// m/z computation and mass correction.
        /// </summary>
        internal LinearInterpolator intensDependentCalibration;

        string version;

        /// <summary>
        /// Loaded lazily like massTrace below; both are written by their own Write methods and read
        /// without a file existence check.
        /// </summary>
        PeakProperties peakProperties;

        double[] massTrace;

        public double[] tmpTimesSim;

        /// <summary>
        /// The value -1 means the count has not been loaded, and PeakCount then reads the count
        /// file. SetIndexData also sets it, and so does ReadMsmsMatches from its own file header.
        /// </summary>
        private int peakCount = -1;
        
        /// <summary>
        /// Only derives the file paths; nothing is read here. Each accessor later discovers on its
        /// own whether its file exists.
        /// </summary>
        internal PeakListLayerM(string basePath)
        {
            this.basePath = basePath;
            minTimesPath = basePath + Suffix.peaksMinT;
            maxTimesPath = basePath + Suffix.peaksMaxT;
            centerMzPath = basePath + Suffix.peaksCmz;
            intensityPath = basePath + Suffix.peaksInt;
            filePosPath = basePath + Suffix.peaksFilePos;
            isotopeClusterIndicesPath = basePath + Suffix.peaksIcl;
            // The data file name is basePath plus Suffix.peaks. The count, scan info, scan number
            // and mz/rt info paths extend this name, while every other path extends basePath
            // directly.
            string fileName = basePath + Suffix.peaks;
            dataPath = fileName;
            countPath = fileName + Suffix.count;
            scanInfoPathMulti = fileName + Suffix.scanInfoS;
            scanInfoPathIso = fileName + Suffix.scanInfoI;
            scanInfoPathPeak = fileName + Suffix.scanInfoP;
            scanNumberPath = fileName + Suffix.scanNum;
            mzrtInfoPath = fileName + Suffix.mzRtInfo;
            multipletPath = basePath + Suffix.sil;
            intensityCorrectionsPath = basePath + Suffix.intCor;
            msmsMatchesPath = basePath + Suffix.msmsMat;
            msmsMatchesMultiPath = basePath + Suffix.msmsMatSil;
            versionPath = basePath + Suffix.dotVer;
            calibrationPath = basePath + Suffix.cal;
            intensityFractionPath = basePath + Suffix.If;
            intensityFractionMsPath = basePath + Suffix.ifm;
            precursorDataPath = basePath + Suffix.pd;
            ionCountDataPath = basePath + Suffix.ionCounts;
            remainPrecursorFractionPath = basePath + Suffix.rMsms;
            massTracePath = basePath + Suffix.mt;
            peakPropertiesPath = basePath + Suffix.peakProp;
        }

        /// <summary>
        /// Loads the multiplet file on first get. Unlike most readers here, ReadMultiplets opens
        /// the file without a File.Exists check.
        /// </summary>
        public IsotopePatternM[] IsotopePatterns
        {
            get
            {
                if (isotopePatterns == null)
                {
                    ReadMultiplets();
                }
                return isotopePatterns;
            }
            set { isotopePatterns = value; }
        }

        /// <summary>
        /// Each of the four GetMs2Parent accessors tries to load its file when its array is null.
        /// It returns NaN both when the file is absent and when ind lies outside the array, so
        /// callers can pass any MS2 index without a range check. A missing file is checked again on
        /// every call, because the array stays null.
        /// </summary>
        public double GetMs2ParentIntensityFractionWindow(int ind)
        {
            if (IntensityFractionsWindow == null)
            {
                ReadIntensityFractions();
            }
            // This second check is needed because ReadIntensityFractions returns without assigning
            // anything when its file is missing.
            if (IntensityFractionsWindow == null)
            {
                return double.NaN;
            }
            if (ind < 0 || ind >= IntensityFractionsWindow.Length)
            {
                return double.NaN;
            }
            return IntensityFractionsWindow[ind];
        }

        public double GetMs2ParentIntensityFractionTotal(int ind)
        {
            if (IntensityFractionsTotal == null)
            {
                ReadIntensityFractions();
            }
            if (IntensityFractionsTotal == null)
            {
                return double.NaN;
            }
            if (ind < 0 || ind >= IntensityFractionsTotal.Length)
            {
                return double.NaN;
            }
            return IntensityFractionsTotal[ind];
        }

        public double GetMs2ParentBasePeakFraction(int ind)
        {
            if (BasePeakFractions == null)
            {
                ReadIntensityFractions();
            }
            if (BasePeakFractions == null)
            {
                return double.NaN;
            }
            if (ind < 0 || ind >= BasePeakFractions.Length)
            {
                return double.NaN;
            }
            return BasePeakFractions[ind];
        }

        public double GetMs2ParentIntensityFractionMs(int ind)
        {
            if (IntensityFractionsMs == null)
            {
                ReadIntensityFractionsMs();
            }
            if (IntensityFractionsMs == null)
            {
                return double.NaN;
            }
            if (ind < 0 || ind >= IntensityFractionsMs.Length)
            {
                return double.NaN;
            }
            return IntensityFractionsMs?[ind] ?? double.NaN;
        }
        
        /// <summary>
        /// Counts patterns whose charge is above 1. It goes through IsotopePatterns, so the
        /// multiplet file is loaded on first use.
        /// </summary>
        internal int IsotopeClusterCountChargeGreaterOne
        {
            get
            {
                int num = 0;
                foreach (IsotopePatternM ic in IsotopePatterns)
                {
                    if (ic.Charge > 1)
                    {
                        num++;
                    }
                }
                return num;
            }
        }

        public int IsotopePatternCount
        {
            get 
            {
                if (isotopePatterns == null)
                {
                    ReadMultiplets();
                }
                return isotopePatterns.Length;
            }
        }
        
        /// <summary>
        /// Returns -1 when the count file is missing, and loops bounded by PeakCount then run zero
        /// times. The file is checked again on every call while the value remains -1.
        /// </summary>
        public int PeakCount
        {
            get
            {
                if (peakCount == -1)
                {
                    ReadPeakCount();
                }

                return peakCount;
            }
        }

        /// <summary>
        /// True once any calibration splines are present, whether loaded from file or assigned.
        /// Reading the file also loads the scan and intensity calibrations and the ppm flag.
        /// </summary>
        internal bool IsRecalibrated
        {
            get
            {
                if (MzDependentCalibration == null)
                {
                    ReadCalibration();
                }
                return MzDependentCalibration != null;
            }
        }

        public string Version
        {
            get
            {
                if (version == null)
                {
                    ReadVersion();
                }
                return version;
            }
            set { version = value; }
        }

        /// <summary>
        /// Loads the whole calibration file when this array is null. That also replaces
        /// MzDependentCalibration and MassRecalibrationInPpm with the stored values, discarding any
        /// assigned ones.
        /// </summary>
        public double[] ScanDependentCalibration
        {
            get
            {
                if (scanDependentCalibration == null)
                {
                    ReadCalibration();
                }
                return scanDependentCalibration;
            }
        }

        /// <summary>
        /// Both interpolators come from one file, so either getter loads both. They stay null when
        /// the file is missing.
        /// </summary>
        public LinearInterpolator IntensityCorrectionMz
        {
            get
            {
                if (intensityCorrectionMz == null)
                {
                    ReadIntensityCorrection();
                }
                return intensityCorrectionMz;
            }
        }

        public LinearInterpolator IntensityCorrectionRt
        {
            get
            {
                if (intensityCorrectionRt == null)
                {
                    ReadIntensityCorrection();
                }
                return intensityCorrectionRt;
            }
        }

        /// <summary>
        /// These getters expose the same cached arrays as the GetMs2Parent methods, but they return
        /// null instead of NaN when the file is missing.
        /// </summary>
        public double[] IntensityFractionWindow
        {
            get
            {
                if (IntensityFractionsWindow == null)
                {
                    ReadIntensityFractions();
                }
                return IntensityFractionsWindow;
            }
        }
        public double[] IntensityFractionTotal
        {
            get
            {
                if (IntensityFractionsTotal == null)
                {
                    ReadIntensityFractions();
                }
                return IntensityFractionsTotal;
            }
        }
        public double[] BasePeakFraction
        {
            get
            {
                if (BasePeakFractions == null)
                {
                    ReadIntensityFractions();
                }
                return BasePeakFractions;
            }
        }

        /// <summary>
        /// All three fraction arrays come from the remain-precursor file, so the first access to
        /// any one of them loads all three.
        /// </summary>
        public double[] FractionIntensityBelowPrecursor
        {
            get
            {
                if (FractionsIntensityBelowPrecursor == null)
                {
                    ReadRemainPrecursorFractions();
                }
                return FractionsIntensityBelowPrecursor;
            }
        }

        public double[] FractionPeakBelowPrecursor
        {
            get
            {
                if (FractionsPeakBelowPrecursor == null)
                {
                    ReadRemainPrecursorFractions();
                }
                return FractionsPeakBelowPrecursor;
            }
        }
        public double[] FractionIntensityRemainPrecursor
        {
            get
            {
                if (FractionsIntensityRemainPrecursor == null)
                {
                    ReadRemainPrecursorFractions();
                }
                return FractionsIntensityRemainPrecursor;
            }
        }

        public double[] IntensityFractionMs
        {
            get
            {
                if (IntensityFractionsMs == null)
                {
                    ReadIntensityFractionsMs();
                }
                return IntensityFractionsMs;
            }
        }

        /// <summary>
        /// Each of the five precursor getters loads all five arrays together from the precursor
        /// data file.
        /// </summary>
        public int[] PrecursorFullScanNumber
        {
            get
            {
                if (PrecursorFullScanNumbers == null)
                {
                    ReadPrecursorData();
                }
                return PrecursorFullScanNumbers;
            }
        }

        public double[] PrecursorIntensity
        {
            get
            {
                if (PrecursorIntensities == null)
                {
                    ReadPrecursorData();
                }
                return PrecursorIntensities;
            }
        }

        public double[] PrecursorApexFraction
        {
            get
            {
                if (PrecursorApexFractions == null)
                {
                    ReadPrecursorData();
                }
                return PrecursorApexFractions;
            }
        }
        public int[] PrecursorApexOffset
        {
            get
            {
                if (PrecursorApexOffsets == null)
                {
                    ReadPrecursorData();
                }
                return PrecursorApexOffsets;
            }
        }
        public double[] PrecursorApexOffsetTime
        {
            get
            {
                if (PrecursorApexOffsetsTime == null)
                {
                    ReadPrecursorData();
                }
                return PrecursorApexOffsetsTime;
            }
        }

        public double[] IonCountFullScan
        {
            get
            {
                if (IonCountFullScans == null)
                {
                    ReadIonCountData();
                }
                return IonCountFullScans;
            }
        }

        /// <summary>
        /// Loads file offsets and opens the reader on first use, then seeks to the record's offset
        /// and parses one record, so a peak can be read without reading the ones before it. The
        /// returned Peak is the caller's to dispose. An index outside FilePos throws
        /// IndexOutOfRangeException.
        /// </summary>
        public Peak GetPeak(int index)
        {
            if (FilePos == null)
            {
                ReadFilePos();
            }
            if (dataReader == null)
            {
                InitReader();
            }
            dataReader.BaseStream.Seek(FilePos[index], SeekOrigin.Begin);
            return new Peak(dataReader);
        }

        /// <summary>
        /// Selects peaks whose center m/z is strictly below mz and fetches them in one sequential
        /// pass through GetPeaks. The result's keys are peak indices.
        /// </summary>
        public Dictionary<int, Peak> GetPeaksBelowMz(double mz)
        {
            if (CenterMz == null)
            {
                ReadCenterMz();
            }
            HashSet<int> indices = new HashSet<int>();
            for (int i = 0; i < CenterMz.Length; i++)
            {
                if (CenterMz[i] < mz)
                {
                    indices.Add(i);
                }
            }
            return GetPeaks(indices);
        }

        /// <summary>
        /// Rewinds to the start and parses the records in order, FilePos.Length of them, instead of
        /// seeking per peak; records are read as stored back to back in index order. Every record
        /// is parsed even when it is not kept, because the next record begins where the previous
        /// one ends. A null set returns all peaks.
        /// </summary>
        public Dictionary<int, Peak> GetPeaks(HashSet<int> indices)
        {
            if (FilePos == null)
            {
                ReadFilePos();
            }
            if (dataReader == null)
            {
                InitReader();
            }
            // Rewinding is required because GetPeak or another reader may have left the shared
            // stream anywhere.
            dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            Dictionary<int, Peak> result = new Dictionary<int, Peak>();
            for (int i = 0; i < FilePos.Length; i++)
            {
                Peak peak = new Peak(dataReader);
                if (indices == null || indices.Contains(i))
                {
                    result.Add(i, peak);
                }
            }

            return result;
        }

        /// <summary>
        /// Uses the same sequential scan as GetPeaks but keeps every record, in an array indexed by
        /// peak index.
        /// </summary>
        public Peak[] GetAllPeaks()
        {
            if (FilePos == null)
            {
                ReadFilePos();
            }
            if (dataReader == null)
            {
                InitReader();
            }
            dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            Peak[] result = new Peak[FilePos.Length];
            for (int i = 0; i < FilePos.Length; i++)
            {
                Peak peak = new Peak(dataReader);
                result[i] = peak;
            }

            return result;
        }

        /// <summary>
        /// Overload that drops the scan-range outputs. Like the other Nodispose form, it leaves p
        /// alive for the caller to dispose.
        /// </summary>
        public double GetMzNodispose(Peak p, out int npoints, double intensity)
        {
            int firstScanInd, lastScanInd;
            return GetMzNodispose(p, out npoints, out firstScanInd, out lastScanInd, intensity);
        }

        /// <summary>
        /// Reads the peak by index, records its point count and scan range, computes its average
        /// m/z with the current calibration state, and then disposes it. It does not load
        /// calibration itself; the two-argument overload does that first.
        /// </summary>
        public double GetMz(int peakIndex, out int npoints, out int firstScanInd, out int lastScanInd, double intensity)
        {
            Peak peak = GetPeak(peakIndex);
            npoints = peak.Count;
            firstScanInd = peak.FirstScanIndex;
            lastScanInd = peak.LastScanIndex;
            double mz = peak.CalcAverageMz(MzDependentCalibration, intensDependentCalibration, null, MassRecalibrationInPpm, intensity);
            peak.Dispose();
            return mz;
        }

        /// <summary>
        /// Loads the calibration file first when no splines are present, so the result reflects the
        /// stored calibration. If the file is missing, the average is computed with null splines.
        /// </summary>
        internal double GetMz(int peakIndex, double intensity)
        {
            if (MzDependentCalibration == null)
            {
                ReadCalibration();
            }
            int a, b, c;
            return GetMz(peakIndex, out a, out b, out c, intensity);
        }

        /// <summary>
        /// Disposes p after computing, so the caller must not use p afterwards; GetMzNodispose is
        /// the variant that keeps it alive.
        /// </summary>
        public double GetMz(Peak p, out int npoints, double intensity)
        {
            npoints = p.Count;
            double mz = p.CalcAverageMz(MzDependentCalibration, intensDependentCalibration, null, MassRecalibrationInPpm, intensity);
            p.Dispose();
            return mz;
        }

        public double GetMzNodispose(Peak p, out int npoints, out int firstScanInd, out int lastScanInd, double intensity)
        {
            npoints = p.Count;
            firstScanInd = p.FirstScanIndex;
            lastScanInd = p.LastScanIndex;
            return p.CalcAverageMz(MzDependentCalibration, intensDependentCalibration, null, MassRecalibrationInPpm, intensity);
        }

        /// <summary>
        /// The outputs start as sentinels (-1, NaN, 0, NaN, NaN) and keep them when the precursor
        /// file is missing or ind is outside the arrays. Only PrecursorIntensities is
        /// range-checked, so arrays assigned directly must all share its length.
        /// </summary>
        public void GetMs2PrecursorData(int ind, out int fullScanNumber, out double intensity, out double apexFraction, out int apexOffset, out double apexOffsetTime)
        {
            fullScanNumber = -1;
            intensity = double.NaN;
            apexFraction = double.NaN;
            apexOffset = 0;
            apexOffsetTime = double.NaN;
            if (PrecursorIntensities == null)
            {
                ReadPrecursorData();
            }
            if (PrecursorIntensities == null)
            {
                return;
            }
            if (ind < 0 || ind >= PrecursorIntensities.Length)
            {
                return;
            }
            fullScanNumber = PrecursorFullScanNumbers[ind];
            intensity = PrecursorIntensities[ind];
            apexFraction = PrecursorApexFractions[ind];
            apexOffset = PrecursorApexOffsets[ind];
            apexOffsetTime = PrecursorApexOffsetsTime[ind];
        }

        /// <summary>
        /// Tallies patterns by charge into result[charge]. Every charge must lie between 0 and
        /// maxCharge, or the increment throws IndexOutOfRangeException. Example: charges 1, 1, 2
        /// with maxCharge 3 give [0, 2, 1, 0].
        /// </summary>
        internal int[] GetMultipletCountByCharge(int maxCharge)
        {
            if (isotopePatterns == null)
            {
                ReadMultiplets();
            }
            
            int[] result = new int[maxCharge + 1];
            for (int i = 0; i < IsotopePatterns.Length; i++)
            {
                result[GetMultipletCharge(i)]++;
            }

            return result;
        }

        /// <summary>
        /// Returns null for an out-of-range index instead of throwing. GetMultipletCharge, however,
        /// dereferences the result directly.
        /// </summary>
        public IsotopePatternM GetIsotopePattern(int index)
        {
            if (IsotopePatterns == null)
            {
                ReadMultiplets();
            }
            if (index < 0 || index >= IsotopePatterns.Length)
            {
                return null;
            }
            return IsotopePatterns[index];
        }

        /// <summary>
        /// Opens the data file at its start; callers that reuse an existing reader seek on their
        /// own.
        /// </summary>
        void InitReader()
        {
            dataReader = FileUtils.GetBinaryReader(dataPath);
        }

        /// <summary>
        /// Reads a single Int32. When the file is missing, peakCount keeps its current value.
        /// </summary>
        void ReadPeakCount()
        {
            if (!File.Exists(countPath))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(countPath);
            peakCount = r.ReadInt32();
            r.Close();
        }

        void ReadVersion()
        {
            if (!File.Exists(versionPath))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(versionPath);
            version = r.ReadString();
            r.Close();
        }

        /// <summary>
        /// Layout: an Int32 peak count, then for each peak an Int32 length followed by that many
        /// Int32 MS2 indices. Entries of length 0 remain null.
        /// </summary>
        internal void ReadMsmsMatches()
        {
            if (!File.Exists(msmsMatchesPath))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(msmsMatchesPath);
            // The header replaces peakCount, so afterwards PeakCount reflects this file rather
            // than the count file.
            peakCount = r.ReadInt32();
            MsmsMatches = new int[peakCount][];
            for (int i = 0; i < peakCount; i++)
            {
                int numMatches = r.ReadInt32();
                if (numMatches > 0)
                {
                    int[] entry = new int[numMatches];
                    for (int j = 0; j < numMatches; j++)
                    {
                        entry[j] = r.ReadInt32();
                    }
                    MsmsMatches[i] = entry;
                }
            }
            r.Close();
        }

        /// <summary>
        /// This uses the same layout and the same null-for-empty rule as ReadMsmsMatches, but its
        /// count is the multiplet count and leaves peakCount alone.
        /// </summary>
        internal void ReadMsmsMatchesMulti()
        {
            if (!File.Exists(msmsMatchesMultiPath))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(msmsMatchesMultiPath);
            int multipletCount = r.ReadInt32();
            MsmsMatchesMultiplet = new int[multipletCount][];
            for (int i = 0; i < multipletCount; i++)
            {
                int numMatches = r.ReadInt32();
                if (numMatches > 0)
                {
                    int[] entry = new int[numMatches];
                    for (int j = 0; j < numMatches; j++)
                    {
                        entry[j] = r.ReadInt32();
                    }
                    MsmsMatchesMultiplet[i] = entry;
                }
            }
            r.Close();
        }

        /// <summary>
        /// Writes 0 for both null and empty entries, and ReadMsmsMatchesMulti turns both back into
        /// null. A null MsmsMatchesMultiplet throws at Length.
        /// </summary>
        public void WriteMsmsMatchesMulti()
        {
            BinaryWriter r = FileUtils.GetBinaryWriter(msmsMatchesMultiPath);
            r.Write(MsmsMatchesMultiplet.Length);
            foreach (int[] entry in MsmsMatchesMultiplet)
            {
                if (entry == null || entry.Length == 0)
                {
                    r.Write(0);
                    continue;
                }
                r.Write(entry.Length);
                foreach (int s in entry)
                {
                    r.Write(s);
                }
            }
            r.Close();
        }

        /// <summary>
        /// Layout: an Int32 entry count, then per entry an Int32 scan number followed by an Int32
        /// array in FileUtils.ReadInt32Array's format. A repeated scan number makes Dictionary.Add
        /// throw ArgumentException.
        /// </summary>
        internal void ReadScanInfoMulti()
        {
            if (!File.Exists(scanInfoPathMulti))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(scanInfoPathMulti);
            msmsScanNumberToMultipletInfo = new Dictionary<int, int[]>();
            int l = r.ReadInt32();
            for (int i = 0; i < l; i++)
            {
                int scanNumber = r.ReadInt32();
                int[] ints = FileUtils.ReadInt32Array(r);
                msmsScanNumberToMultipletInfo.Add(scanNumber, ints);
            }
            r.Close();
        }

        /// <summary>
        /// The keys are copied to an array before the loop. Entries are written in the dictionary's
        /// enumeration order, which carries no meaning because the reader rebuilds a dictionary.
        /// </summary>
        public void WriteScanInfoMulti()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(scanInfoPathMulti);
            w.Write(msmsScanNumberToMultipletInfo.Count);
            int[] numbers = msmsScanNumberToMultipletInfo.Keys.ToArray();
            foreach (int num in numbers)
            {
                w.Write(num);
                FileUtils.Write(msmsScanNumberToMultipletInfo[num], w);
            }
            w.Close();
        }

        /// <summary>
        /// Layout: an Int32 count, then pairs of Int32 scan number and Int32 isotope pattern index.
        /// The peak-index file read below uses the same layout with peak indices.
        /// </summary>
        void ReadScanInfoIso()
        {
            if (!File.Exists(scanInfoPathIso))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(scanInfoPathIso);
            msmsScanNumberToIsotopeIndex = new Dictionary<int, int>();
            int l = r.ReadInt32();
            for (int i = 0; i < l; i++)
            {
                int scanNumber = r.ReadInt32();
                int an = r.ReadInt32();
                msmsScanNumberToIsotopeIndex.Add(scanNumber, an);
            }
            r.Close();
        }

        public void WriteScanInfoIso()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(scanInfoPathIso);
            w.Write(msmsScanNumberToIsotopeIndex.Count);
            int[] numbers = msmsScanNumberToIsotopeIndex.Keys.ToArray();
            foreach (int num in numbers)
            {
                w.Write(num);
                int an = msmsScanNumberToIsotopeIndex[num];
                w.Write(an);
            }
            w.Close();
        }

        void ReadScanInfoPeak()
        {
            if (!File.Exists(scanInfoPathPeak))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(scanInfoPathPeak);
            msmsScanNumberToPeakIndex = new Dictionary<int, int>();
            int l = r.ReadInt32();
            for (int i = 0; i < l; i++)
            {
                int scanNumber = r.ReadInt32();
                int an = r.ReadInt32();
                msmsScanNumberToPeakIndex.Add(scanNumber, an);
            }
            r.Close();
        }

        public void WriteScanInfoPeak()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(scanInfoPathPeak);
            w.Write(msmsScanNumberToPeakIndex.Count);
            int[] numbers = msmsScanNumberToPeakIndex.Keys.ToArray();
            foreach (int num in numbers)
            {
                w.Write(num);
                int an = msmsScanNumberToPeakIndex[num];
                w.Write(an);
            }
            w.Close();
        }

        /// <summary>
        /// An Int32 count followed by that many Int32 scan numbers, where position i is MS2 index
        /// i.
        /// </summary>
        void ReadScanNumber()
        {
            if (!File.Exists(scanNumberPath))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(scanNumberPath);
            int l = r.ReadInt32();
            ms2ScanNumbers = new int[l];
            for (int i = 0; i < ms2ScanNumbers.Length; i++)
            {
                ms2ScanNumbers[i] = r.ReadInt32();
            }
            r.Close();
        }

        /// <summary>
        /// Four length-prefixed double arrays in the order raw MS1, raw MS2, corrected MS1,
        /// corrected MS2. WriteMzrtInfo must keep this order.
        /// </summary>
        void ReadMzrtInfo()
        {
            if (!File.Exists(mzrtInfoPath))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(mzrtInfoPath);
            int l = r.ReadInt32();
            ms1Rt = new double[l];
            for (int i = 0; i < ms1Rt.Length; i++)
            {
                ms1Rt[i] = r.ReadDouble();
            }
            l = r.ReadInt32();
            ms2Rt = new double[l];
            for (int i = 0; i < ms2Rt.Length; i++)
            {
                ms2Rt[i] = r.ReadDouble();
            }
            l = r.ReadInt32();
            ms1RtCorrected = new double[l];
            for (int i = 0; i < ms1RtCorrected.Length; i++)
            {
                ms1RtCorrected[i] = r.ReadDouble();
            }
            l = r.ReadInt32();
            ms2RtCorrected = new double[l];
            for (int i = 0; i < ms2RtCorrected.Length; i++)
            {
                ms2RtCorrected[i] = r.ReadDouble();
            }
            r.Close();
        }

        /// <summary>
        /// Loads scan numbers on first use. If the file is missing, ms2ScanNumbers stays null and
        /// the indexing throws NullReferenceException.
        /// </summary>
        internal int GetScanNumberFromMs2Index(int ms2Index)
        {
            if (ms2ScanNumbers == null)
            {
                ReadScanNumber();
            }
            return ms2ScanNumbers[ms2Index];
        }

        /// <summary>
        /// Installs arrays built in memory and takes peakCount from the center m/z array. The other
        /// arrays are indexed up to PeakCount elsewhere, so each needs one element per peak.
        /// </summary>
        internal void SetIndexData(double[] centerMz1, double[] intensities1, double[] minTimes1, double[] maxTimes1, long[] filePos1)
        {
            peakCount = centerMz1.Length;
            CenterMz = centerMz1;
            Intensities = intensities1;
            MinTimes = minTimes1;
            MaxTimes = maxTimes1;
            FilePos = filePos1;
        }

        /// <summary>
        /// Each single-array reader here keeps its existing value when the file is missing.
        /// Otherwise it replaces the value with the array read in FileUtils' format.
        /// </summary>
        internal void ReadCenterMz()
        {
            if (!File.Exists(centerMzPath))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(centerMzPath);
            CenterMz = FileUtils.ReadDoubleArray(r);
            r.Close();
        }

        internal void ReadIntensities()
        {
            if (!File.Exists(intensityPath))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(intensityPath);
            Intensities = FileUtils.ReadDoubleArray(r);
            r.Close();
        }

        internal void ReadMinTimes()
        {
            if (!File.Exists(minTimesPath))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(minTimesPath);
            MinTimes = FileUtils.ReadDoubleArray(r);
            r.Close();
        }

        internal void ReadMaxTimes()
        {
            if (!File.Exists(maxTimesPath))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(maxTimesPath);
            MaxTimes = FileUtils.ReadDoubleArray(r);
            r.Close();
        }

        public void ReadIsotopeClusterIndices()
        {
            if (!File.Exists(isotopeClusterIndicesPath))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(isotopeClusterIndicesPath);
            IsotopeClusterIndices = FileUtils.ReadInt32Array(r);
            r.Close();
        }

        internal void ReadFilePos()
        {
            if (!File.Exists(filePosPath))
            {
                return;
            } 
            BinaryReader r = FileUtils.GetBinaryReader(filePosPath);
            // Int64 offsets, one per peak record, in peak index order.
            FilePos = FileUtils.ReadInt64Array(r);
            r.Close();
        }
        
        /// <summary>
        /// Each single-array writer creates its file and writes the current value. None of them
        /// checks for null first.
        /// </summary>
        public void WriteCenterMz()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(centerMzPath);
            FileUtils.Write(CenterMz, w);
            w.Close();
        }

        /// <summary>
        /// Stores CenterMz.Length, not peakCount, so CenterMz must be set before this runs.
        /// </summary>
        public void WriteCount()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(countPath);
            w.Write(CenterMz.Length);
            w.Close();
        }

        public void WriteIntensities()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(intensityPath);
            FileUtils.Write(Intensities, w);
            w.Close();
        }

        public void WriteMinTimes()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(minTimesPath);
            FileUtils.Write(MinTimes, w);
            w.Close();
        }

        public void WriteMaxTimes()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(maxTimesPath);
            FileUtils.Write(MaxTimes, w);
            w.Close();
        }

        public void WriteIsotopeClusterIndices()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(isotopeClusterIndicesPath);
            FileUtils.Write(IsotopeClusterIndices, w);
            w.Close();
        }

        public void WriteFilePos()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(filePosPath);
            FileUtils.Write(FilePos, w);
            w.Close();
        }

        public void WriteVersion()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(versionPath);
            w.Write(version);
            w.Close();
        }

        /// <summary>
        /// Uses the same layout as ReadMsmsMatches. A null entry is written as length 0, and an
        /// empty entry also ends up as length 0.
        /// </summary>
        public void WriteMsmsMatches()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(msmsMatchesPath);
            w.Write(MsmsMatches.Length);
            foreach (int[] entry in MsmsMatches)
            {
                if (entry == null)
                {
                    w.Write(0);
                    continue;
                }
                w.Write(entry.Length);
                foreach (int s in entry)
                {
                    w.Write(s);
                }
            }
            w.Close();
        }

        /// <summary>
        /// The write order window, total, base peak must match ReadIntensityFractions.
        /// </summary>
        public void WriteIntensityFractions()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(intensityFractionPath);
            FileUtils.Write(IntensityFractionsWindow, w);
            FileUtils.Write(IntensityFractionsTotal, w);
            FileUtils.Write(BasePeakFractions, w);
            w.Close();
        }

        /// <summary>
        /// Writes peak-below, intensity-below, remain, which is the order
        /// ReadRemainPrecursorFractions reads back, not the order the properties are declared in.
        /// </summary>
        public void WriteRemainPrecursorPercentage()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(remainPrecursorFractionPath);
            FileUtils.Write(FractionsPeakBelowPrecursor, w);
            FileUtils.Write(FractionsIntensityBelowPrecursor, w);
            FileUtils.Write(FractionsIntensityRemainPrecursor, w);
            w.Close();
        }

        public void WritePrecursorData()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(precursorDataPath);
            FileUtils.Write(PrecursorFullScanNumbers, w);
            FileUtils.Write(PrecursorIntensities, w);
            FileUtils.Write(PrecursorApexFractions, w);
            FileUtils.Write(PrecursorApexOffsets, w);
            FileUtils.Write(PrecursorApexOffsetsTime, w);
            w.Close();
        }

        /// <summary>
        /// Goes through the IonCountFullScan getter, which loads the existing file when the array
        /// is null, before the file is created anew.
        /// </summary>
        public void WriteIonCountData()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(ionCountDataPath);
            FileUtils.Write(IonCountFullScan, w);
            w.Close();
        }

        /// <summary>
        /// Writes an Int32 length and then raw doubles, the layout ReadIntensityFractionsMs reads
        /// element by element.
        /// </summary>
        public void WriteIntensityFractionsMs()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(intensityFractionMsPath);
            w.Write(IntensityFractionsMs.Length);
            foreach (double il in IntensityFractionsMs)
            {
                w.Write(il);
            }
            w.Close();
        }

        public void WriteMassTrace()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(massTracePath);
            FileUtils.Write(massTrace, w);
            w.Close();
        }

        public void WritePeakProperties()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(peakPropertiesPath);
            peakProperties.Write(w);
            w.Close();
        }

        /// <summary>
        /// Unlike most readers here, this one and ReadPeakProperties open their files without a
        /// File.Exists check. MassTrace and PeakProperties call them on first access.
        /// </summary>
        public void ReadMassTrace()
        {
            BinaryReader r = FileUtils.GetBinaryReader(massTracePath);
            massTrace = FileUtils.ReadDoubleArray(r);
            r.Close();
        }

        public void ReadPeakProperties()
        {
            BinaryReader r = FileUtils.GetBinaryReader(peakPropertiesPath);
            peakProperties = new PeakProperties(r);
            r.Close();
        }

        /// <summary>
        /// Reads three consecutive arrays. All three are replaced together, or none of them when
        /// the file is missing.
        /// </summary>
        internal void ReadIntensityFractions()
        {
            if (!File.Exists(intensityFractionPath))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(intensityFractionPath);
            IntensityFractionsWindow = FileUtils.ReadDoubleArray(r);
            IntensityFractionsTotal = FileUtils.ReadDoubleArray(r);
            BasePeakFractions = FileUtils.ReadDoubleArray(r);
            r.Close();
        }

        internal void ReadRemainPrecursorFractions()
        {
            if (!File.Exists(remainPrecursorFractionPath))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(remainPrecursorFractionPath);
            FractionsPeakBelowPrecursor = FileUtils.ReadDoubleArray(r);
            FractionsIntensityBelowPrecursor = FileUtils.ReadDoubleArray(r);
            FractionsIntensityRemainPrecursor = FileUtils.ReadDoubleArray(r);
            r.Close();
        }
        
        internal void ReadIntensityFractionsMs()
        {
            if (!File.Exists(intensityFractionMsPath))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(intensityFractionMsPath);
            int l = r.ReadInt32();
            IntensityFractionsMs = new double[l];
            for (int i = 0; i < IntensityFractionsMs.Length; i++)
            {
                IntensityFractionsMs[i] = r.ReadDouble();
            }
            r.Close();
        }

        /// <summary>
        /// Reads the five precursor arrays in the order WritePrecursorData writes them: scan
        /// numbers and offsets as Int32 arrays, the rest as doubles.
        /// </summary>
        internal void ReadPrecursorData()
        {
            if (!File.Exists(precursorDataPath))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(precursorDataPath);
            PrecursorFullScanNumbers = FileUtils.ReadInt32Array(r);
            PrecursorIntensities = FileUtils.ReadDoubleArray(r);
            PrecursorApexFractions = FileUtils.ReadDoubleArray(r);
            PrecursorApexOffsets = FileUtils.ReadInt32Array(r);
            PrecursorApexOffsetsTime = FileUtils.ReadDoubleArray(r);
            r.Close();
        }

        internal void ReadIonCountData()
        {
            if (!File.Exists(ionCountDataPath))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(ionCountDataPath);
            IonCountFullScans = FileUtils.ReadDoubleArray(r);
            r.Close();
        }

        /// <summary>
        /// Writes an Int32 count and then the scan numbers, the layout ReadScanNumber expects. It
        /// throws when SetRawInfo has not supplied ms2ScanNumbers.
        /// </summary>
        public void WriteScanNumber()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(scanNumberPath);
            w.Write(ms2ScanNumbers.Length);
            foreach (int i in ms2ScanNumbers)
            {
                w.Write(i);
            }
            w.Close();
        }

        public void WriteMzrtInfo()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(mzrtInfoPath);
            w.Write(ms1Rt.Length);
            foreach (double d in ms1Rt)
            {
                w.Write(d);
            }
            w.Write(ms2Rt.Length);
            foreach (double d in ms2Rt)
            {
                w.Write(d);
            }
            w.Write(ms1RtCorrected.Length);
            foreach (double d in ms1RtCorrected)
            {
                w.Write(d);
            }
            w.Write(ms2RtCorrected.Length);
            foreach (double d in ms2RtCorrected)
            {
                w.Write(d);
            }
            w.Close();
        }

        /// <summary>
        /// Returns indices of peaks whose retention span overlaps (yMin, yMax) and whose center
        /// m/z, widened by 50 ppm each way, overlaps (xMin, xMax). With recalTimes set, each peak's
        /// min and max times are first mapped through GetCalibratedRtFromRt.
        /// </summary>
        public int[] GetPeaksInRectangle(double xMin, double xMax, double yMin, double yMax, bool recalTimes)
        {
            if (MinTimes == null)
            {
                ReadMinTimes();
            }
            if (MaxTimes == null)
            {
                ReadMaxTimes();
            }
            if (CenterMz == null)
            {
                ReadCenterMz();
            }
            List<int> rand = new List<int>();
            // The loop is bounded by PeakCount, so MinTimes, MaxTimes and CenterMz must each hold
            // at least that many entries.
            for (int i = 0; i < PeakCount; i++)
            {
                double minT = MinTimes[i];
                if (recalTimes)
                {
                    minT = GetCalibratedRtFromRt(minT);
                }
                double maxT = MaxTimes[i];
                if (recalTimes)
                {
                    maxT = GetCalibratedRtFromRt(maxT);
                }
                // Both comparisons are strict, so a peak ending exactly at yMin is excluded.
                if (minT < yMax && maxT > yMin)
                {
                    // Example: a center of 500.0 spans 499.975 to 500.025. It is kept for an x
                    // range of 500.02 to 501, because 499.975 < 501 and 500.025 > 500.02.
                    if (CenterMz[i] * 0.99995 < xMax && CenterMz[i] * 1.00005 > xMin)
                    {
                        rand.Add(i);
                    }
                }
            }
            return rand.ToArray();
        }

        /// <summary>
        /// Reads scan numbers and m/z values from the basePath + Suffix.peaksI temp file. It hands
        /// them to DeIsotopingM.FindIsotopeClusters together with instrument defaults and the
        /// charge range 1 to MaxCharge. dataReader is passed by ref, so that call may open, move or
        /// replace the shared reader.
        /// </summary>
        public void FindIsotopeClusters(BasicGroupParams param1, RawFileLayer rawFile, double minTime, double maxTime, int minPeakLen, bool positiveMode)
        {
            if (CenterMz == null)
            {
                ReadCenterMz();
            }
            MsInstrument instrument = param1.MsInstrument1;
            MsUtil.ReadTmpData(out  int[] scanNrs, out  double[] mzs, basePath + Suffix.peaksI, false);
            DeIsotopingM.FindIsotopeClusters(1, (byte)param1.MaxCharge, instrument.IsotopeTimeCorrelationDefault, this, dataPath, ref dataReader, scanNrs, mzs, instrument.GetIsotopeMatchTolDefault(MsDataType.PeakList), instrument.IsotopeMatchTolInPpmDefault, minTime, maxTime, instrument.TheorIsotopeCorrelationDefault, positiveMode);
        }

        /// <summary>
        /// When no patterns exist, writes an empty list and replaces the null field with an empty
        /// array, so later reads on this instance see zero patterns instead of reloading.
        /// </summary>
        public void WriteMultiplets()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(multipletPath);
            if (isotopePatterns == null)
            {
                isotopePatterns = new IsotopePatternM[0];
            }
            w.Write(isotopePatterns.Length);
            foreach (IsotopePatternM ic in isotopePatterns)
            {
                ic.Write(w);
            }
            w.Close();
        }

        /// <summary>
        /// Needs both interpolators to be set, as CalcIntensityCorrection leaves them. It writes
        /// m/z first and then retention time, the order ReadIntensityCorrection expects.
        /// </summary>
        public void WriteIntensityCorrection()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(intensityCorrectionsPath);
            intensityCorrectionMz.Write(w);
            intensityCorrectionRt.Write(w);
            w.Close();
        }

        /// <summary>
        /// Layout: an Int32 spline count and each spline, an Int32 count and the scan-dependent
        /// doubles, the intensity interpolator, then the ppm flag. All four calibration members
        /// must be non-null.
        /// </summary>
        public void WriteCalibration()
        {
            BinaryWriter w = FileUtils.GetBinaryWriter(calibrationPath);
            w.Write(MzDependentCalibration.Length);
            for (int i = 0; i < MzDependentCalibration.GetLength(0); i++)
            {
                MzDependentCalibration[i].Write(w);
            }
            w.Write(scanDependentCalibration.Length);
            foreach (double d in scanDependentCalibration)
            {
                w.Write(d);
            }
            intensDependentCalibration.Write(w);
            w.Write(MassRecalibrationInPpm);
            w.Close();
        }

        /// <summary>
        /// Replaces every calibration member at once from the file. When the file is missing, all
        /// of them keep their current values.
        /// </summary>
        public void ReadCalibration()
        {
            if (!File.Exists(calibrationPath))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(calibrationPath);
            int calibrationRangeCount = r.ReadInt32();
            MzDependentCalibration = new BaseLibS.Num.CubicSpline[calibrationRangeCount];
            for (int i = 0; i < calibrationRangeCount; i++)
            {
                MzDependentCalibration[i] = new CubicSpline(r);
            }
            int numPoints = r.ReadInt32();
            scanDependentCalibration = new double[numPoints];
            for (int i = 0; i < scanDependentCalibration.Length; i++)
            {
                scanDependentCalibration[i] = r.ReadDouble();
            }
            intensDependentCalibration = new LinearInterpolator(r);
            MassRecalibrationInPpm = r.ReadBoolean();
            r.Close();
        }

        /// <summary>
        /// An Int32 count followed by that many serialized patterns; the array is replaced as a
        /// whole.
        /// </summary>
        internal void ReadMultiplets()
        {
            BinaryReader r = FileUtils.GetBinaryReader(multipletPath);
            int length = r.ReadInt32();
            isotopePatterns = new IsotopePatternM[length];
            for (int i = 0; i < length; i++)
            {
                isotopePatterns[i] = new IsotopePatternM(r);
            }
            r.Close();
        }

        internal void ReadIntensityCorrection()
        {
            if (!File.Exists(intensityCorrectionsPath))
            {
                return;
            }
            BinaryReader r = FileUtils.GetBinaryReader(intensityCorrectionsPath);
            intensityCorrectionMz = new LinearInterpolator(r);
            intensityCorrectionRt = new LinearInterpolator(r);
            r.Close();
        }

        internal void FindLabelPartners(BasicGroupParams param, RawFileLayer rawFile)
        {
            FindLabelPartners(new RawLayerMs1(rawFile), this);
        }

        /// <summary>
        /// Reloads center m/z values unconditionally. It then stores a retention-time FWHM on every
        /// isotope pattern via FeatureDetectionMUtil.CalcFwhm, which receives this layer and the
        /// MS1 raw layer.
        /// </summary>
        static void FindLabelPartners(RawLayer rawFile, PeakListLayerM peakList)
        {
            peakList.ReadCenterMz();
            for (int i = 0; i < peakList.IsotopePatternCount; i++)
            {
                IsotopePatternM ic = peakList.GetIsotopePattern(i);
                ic.RetentionTimeFwhm = FeatureDetectionMUtil.CalcFwhm(ic, peakList, rawFile);
            }
        }

        public double[] MassTrace
        {
            get
            {
                if (massTrace == null)
                {
                    ReadMassTrace();
                }
                return massTrace;
            }
        }

        public PeakProperties PeakProperties
        {
            get
            {
                if (peakProperties == null)
                {
                    ReadPeakProperties();
                }
                return peakProperties;
            }
            set { peakProperties = value; }
        }

        /// <summary>
        /// Takes per-peak MS2 matches and derives per-pattern match lists plus three scan-number
        /// lookups. In each lookup the first entry claimed for a scan number wins, so pattern order
        /// and peak order decide ties. MS2 indices are turned into scan numbers through rawFile,
        /// not through this layer's stored scan numbers.
        /// </summary>
        internal void SetMsmsPeakMatches(int[][] matches, RawFileLayer rawFile)
        {
            if (IsotopeClusterIndices == null)
            {
                ReadIsotopeClusterIndices();
            }
            MsmsMatches = matches;
            // Sized by IsotopePatternCount, which loads the multiplet file if needed. Every slot
            // receives an array, possibly an empty one.
            MsmsMatchesMultiplet = new int[IsotopePatternCount][];
            // Starts a fresh map, discarding any table previously read from file.
            msmsScanNumberToMultipletInfo = new Dictionary<int, int[]>();
            for (int i = 0; i < IsotopePatternCount; i++)
            {
                int index1 = i;
                List<int> list = new List<int>();
                int baseCluster = index1;
                if (baseCluster == -1)
                {
                    continue;
                }
                IsotopePatternM ic = GetIsotopePattern(baseCluster);
                // Members are peak indices into MsmsMatches. Each member's matches are appended in
                // member order, so a pattern's list can contain one MS2 index twice if two members
                // share it.
                int[] members = ic.GetMembers();
                for (int im = 0; im < members.Length; im++)
                {
                    int index = members[im];
                    int[] matchs = MsmsMatches[index];
                    if (matchs != null)
                    {
                        foreach (int ind in matchs)
                        {
                            int scanNumber = rawFile.GetScanNumberFromMs2Index(ind);
                            // Example: pattern 3 has members [10, 11], and peak 11 matches MS2
                            // index 5, which maps to scan 812. Scan 812 then stores {3, 0, 1},
                            // where 1 is the member position.
                            int offset = im;
                            if (!msmsScanNumberToMultipletInfo.ContainsKey(scanNumber))
                            {
                                msmsScanNumberToMultipletInfo[scanNumber] = new[] { i, 0, offset};
                            }
                        }
                        list.AddRange(matchs);
                    }
                }
                MsmsMatchesMultiplet[i] = list.ToArray();
            }
            msmsScanNumberToPeakIndex = new Dictionary<int, int>();
            // Peak lookup: each scan number maps to the lowest peak index whose matches contain
            // it.
            for (int i = 0; i < MsmsMatches.Length; i++)
            {
                int[] matchs = MsmsMatches[i];
                if (matchs != null)
                {
                    foreach (int ind in matchs)
                    {
                        int scanNumber = rawFile.GetScanNumberFromMs2Index(ind);
                        if (msmsScanNumberToPeakIndex.ContainsKey(scanNumber))
                        {
                            continue;
                        }

                        msmsScanNumberToPeakIndex[scanNumber] = i;
                    }
                }
            }
            msmsScanNumberToIsotopeIndex = new Dictionary<int, int>();
            // Isotope lookup: the same walk, skipping peaks with a negative pattern index.
            // IsotopeClusterIndices must cover every index of MsmsMatches.
            for (int i = 0; i < MsmsMatches.Length; i++)
            {
                if (IsotopeClusterIndices[i] < 0)
                {
                    continue;
                }
                int[] matchs = MsmsMatches[i];
                if (matchs != null)
                {
                    foreach (int ind in matchs)
                    {
                        int scanNumber = rawFile.GetScanNumberFromMs2Index(ind);
                        if (msmsScanNumberToIsotopeIndex.ContainsKey(scanNumber))
                        {
                            continue;
                        }

                        msmsScanNumberToIsotopeIndex[scanNumber] = IsotopeClusterIndices[i];
                    }
                }
            }
        }

        public int GetMultipletCharge(int index)
        {
            return GetIsotopePattern(index).Charge;
        }
        
        /// <summary>
        /// Loads peak intensities if needed and lets FeatureDetectionMUtil compute the pattern's
        /// intensity from them; layer is passed through unchanged.
        /// </summary>
        internal double GetIsotopeClusterIntensity(IsotopePatternM ic, PeakListLayerM layer)
        {
            if (Intensities == null)
            {
                ReadIntensities();
            }
            return FeatureDetectionMUtil.GetIsotopeClusterIntensity(ic, Intensities, layer);
        }

        public double GetIsotopeClusterIntensity(int ind, PeakListLayerM layer)
        {
            return GetIsotopeClusterIntensity(GetIsotopePattern(ind), layer);
        }

        /// <summary>
        /// Loads intensities and center m/z, then fits the m/z and retention-time correction curves
        /// over all isotope patterns. The static overload also stores a per-pattern
        /// IntensityCorrection factor.
        /// </summary>
        public void CalcIntensityCorrection(BasicGroupParams par, RawFileLayer rawFile)
        {
            if (Intensities == null)
            {
                ReadIntensities();
            }
            if (CenterMz == null)
            {
                ReadCenterMz();
            }
            intensityCorrectionMz = CalcIntensityCorrection(IsotopePatterns, out intensityCorrectionRt);
        }

        /// <summary>
        /// Fits two log-intensity trends: first against m/z, then against retention time on the
        /// m/z-corrected intensities. For each trend, values are sorted along the x axis and
        /// medians are taken in npoints windows centered on evenly spaced positions. The medians
        /// are then shifted to mean zero, and a linear interpolator is built through them. The m/z
        /// curve is returned, and the time curve goes out through linRt.
        /// </summary>
        static LinearInterpolator CalcIntensityCorrection(IList<IsotopePatternM> multiplets,
            out BaseLibS.Num.LinearInterpolator linRt)
        {
            double[] mass2 = new double[multiplets.Count];
            double[] cor2 = new double[multiplets.Count];
            for (int i = 0; i < multiplets.Count; i++)
            {
                IsotopePatternM ic = multiplets[i];
                double mass = ic.Mass;
                int z = ic.Charge;
                double inte = ic.Intensity;
                // Log of intensity per charge, so the first curve describes log signal as a
                // function of m/z.
                cor2[i] = Math.Log(inte / z);
                // m/z is computed as (mass + proton mass) / charge; for example, mass 998 with
                // charge 2 gives about 499.504.
                double mz = (mass + Molecule.massProton) / z;
                mass2[i] = mz;
            }
            int[] indices = ArrayUtils.Order(mass2);
            mass2 = ArrayUtils.SubArray(mass2, indices);
            cor2 = ArrayUtils.SubArray(cor2, indices);
            // One sample point per thousand patterns, capped at 30. Below 1500 patterns Math.Round
            // gives at most 1 and no fit is made. Example: 5000 patterns give 5 points.
            int npoints = Math.Min(30, (int)Math.Round(mass2.Length / 1000.0));
            BaseLibS.Num.LinearInterpolator lin;
            if (npoints > 1)
            {
                double[] masses1000 = new double[npoints];
                double[] cor1000 = new double[npoints];
                for (int ip = 0; ip < npoints; ip++)
                {
                    // The window for point ip spans half a step on each side of its center. With
                    // 5000 values and 5 points, ip 0 gives start -625 clamped to 0, center 0 and
                    // end 625. ip 4 gives start 4374, center 4999 and end 5624 clamped to 5000.
                    int start = (int)Math.Round(((ip - 0.5) / (npoints - 1.0)) * (mass2.Length - 1));
                    int ind = (int)Math.Round((ip / (npoints - 1.0)) * (mass2.Length - 1));
                    int end = (int)Math.Round(((ip + 0.5) / (npoints - 1.0)) * (mass2.Length - 1));
                    start = Math.Max(start, 0);
                    end = Math.Min(end, mass2.Length);
                    ind = Math.Max(ind, 0);
                    ind = Math.Min(ind, mass2.Length);
                    masses1000[ip] = mass2[ind];
                    cor1000[ip] = ArrayUtils.Median(ArrayUtils.SubArray(cor2, start, end));
                }
                // Centering on zero makes the factor exp(-trend) equal 1 wherever the curve's
                // median log intensity equals the mean of all the medians.
                double corMean = ArrayUtils.Mean(cor1000);
                for (int i = 0; i < npoints; i++)
                {
                    cor1000[i] -= corMean;
                }
                lin = new LinearInterpolator(masses1000, cor1000);
            }
            else
            {
                // With one or no sample points, the curve is LinearInterpolator(0) instead of a
                // fit.
                lin = new LinearInterpolator(0);
            }
            foreach (IsotopePatternM ic in multiplets)
            {
                int z = ic.Charge;
                double mass = ic.Mass;
                double mz = (mass + Molecule.massProton) / z;
                // Example: a trend of 0.2 at this m/z with charge 2 gives 1 / e^0.2 / 2, about
                // 0.409.
                double cor = 1.0 / Math.Exp(lin.Get(mz)) / z;
                ic.IntensityCorrection = cor;
            }
            double[] rt2 = new double[multiplets.Count];
            cor2 = new double[multiplets.Count];
            for (int i = 0; i < multiplets.Count; i++)
            {
                IsotopePatternM ic = multiplets[i];
                double inte = ic.Intensity;
                // The second fit works on the log of intensity times the m/z factor, so the time
                // trend is measured after the m/z trend and charge have been divided out.
                cor2[i] = Math.Log(inte * ic.IntensityCorrection);
                rt2[i] = ic.RetentionTime;
            }
            indices = ArrayUtils.Order(rt2);
            rt2 = ArrayUtils.SubArray(rt2, indices);
            cor2 = ArrayUtils.SubArray(cor2, indices);
            // Same sampling scheme as the m/z fit, but capped at 40 points.
            npoints = Math.Min(40, (int)Math.Round(rt2.Length / 1000.0));
            if (npoints > 1)
            {
                double[] masses1000 = new double[npoints];
                double[] cor1000 = new double[npoints];
                for (int ip = 0; ip < npoints; ip++)
                {
                    int start = (int)Math.Round(((ip - 0.5) / (npoints - 1.0)) * (rt2.Length - 1));
                    int ind = (int)Math.Round((ip / (npoints - 1.0)) * (rt2.Length - 1));
                    int end = (int)Math.Round(((ip + 0.5) / (npoints - 1.0)) * (rt2.Length - 1));
                    start = Math.Max(start, 0);
                    end = Math.Min(end, rt2.Length);
                    ind = Math.Max(ind, 0);
                    ind = Math.Min(ind, rt2.Length);
                    masses1000[ip] = rt2[ind];
                    cor1000[ip] = ArrayUtils.Median(ArrayUtils.SubArray(cor2, start, end));
                }
                double corMean = ArrayUtils.Mean(cor1000);
                for (int i = 0; i < npoints; i++)
                {
                    cor1000[i] -= corMean;
                }
                linRt = new LinearInterpolator(masses1000, cor1000);
            }
            else
            {
                linRt = new LinearInterpolator(0);
            }
            foreach (IsotopePatternM ic in multiplets)
            {
                double rt = ic.RetentionTime;
                double cor = 1.0 / Math.Exp(linRt.Get(rt));
                // Multiplies onto the m/z factor, so the final IntensityCorrection combines both
                // curves and the charge.
                ic.IntensityCorrection *= cor;
            }
            return lin;
        }

        /// <summary>
        /// Returns an empty array when the multiplet match file is missing or the pattern has no
        /// matches. A multipletId outside the array throws.
        /// </summary>
        internal int[] GetMsmsIdsForMultiplet(int multipletId)
        {
            if (MsmsMatchesMultiplet == null)
            {
                ReadMsmsMatchesMulti();
            }
            return MsmsMatchesMultiplet == null ? new int[0] : MsmsMatchesMultiplet[multipletId] ?? new int[0];
        }

        /// <summary>
        /// Returns null when no table can be loaded, the scan number is absent, or its entry is
        /// empty.
        /// </summary>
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
            int[] ind = msmsScanNumberToMultipletInfo[scanNumber];
            return (ind.Length == 0) ? null : ind;
        }

        /// <summary>
        /// Returns -1 when the table can't be loaded or the scan number is unknown.
        /// GetPeakIndexForMsmsScanNumber below behaves the same way.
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
            return msmsScanNumberToPeakIndex[scanNumber];
        }

        /// <summary>
        /// Stores the raw scan numbers and retention times and starts each corrected array as a
        /// clone of the raw one. Later changes to the corrected arrays therefore leave the raw ones
        /// untouched.
        /// </summary>
        public void SetRawInfo(int[] ms2ScanNumbersIn, double[] ms1RtIn, double[] ms2RtIn)
        {
            ms2ScanNumbers = ms2ScanNumbersIn;
            ms1Rt = ms1RtIn;
            ms1RtCorrected = (double[])ms1Rt.Clone();
            ms2Rt = ms2RtIn;
            ms2RtCorrected = (double[])ms2Rt.Clone();
        }

        /// <summary>
        /// Takes new corrected MS1 times, computes per-scan shifts against the raw MS1 times, and
        /// moves each MS2 time by the shift of its closest MS1 scan. Shifts past the end of the
        /// shorter array stay 0. newRt itself becomes the corrected MS1 array, without copying.
        /// </summary>
        internal void SetCalibratedRt(double[] newRt)
        {
            if (ms1Rt == null)
            {
                ReadMzrtInfo();
            }
            double[] deltaT = new double[newRt.Length];
            for (int i = 0; i < Math.Min(deltaT.Length, ms1Rt.Length); i++)
            {
                deltaT[i] = newRt[i] - ms1Rt[i];
            }
            ms2RtCorrected = Apply(ms1Rt, deltaT, ms2Rt);
            ms1RtCorrected = newRt;
        }

        /// <summary>
        /// Adds the shift at the MS1 index that ArrayUtils.ClosestIndex picks for oldTime; an index
        /// outside deltat leaves the time unchanged. Example: t = [1, 2, 3] and deltat = [0.1, 0.2,
        /// 0.3] turn 2.1 into 2.3 when index 1 is closest.
        /// </summary>
        static double Apply(double[] t, IList<double> deltat, double oldTime)
        {
            int ind = ArrayUtils.ClosestIndex(t, oldTime);
            if (ind >= 0 && ind < deltat.Count)
            {
                return oldTime + deltat[ind];
            }
            return oldTime;
        }

        static double[] Apply(double[] t, IList<double> deltat, IList<double> oldTimes)
        {
            double[] result = new double[oldTimes.Count];
            for (int i = 0; i < oldTimes.Count; i++)
            {
                result[i] = Apply(t, deltat, oldTimes[i]);
            }
            return result;
        }

        /// <summary>
        /// Returns the corrected MS1 times, loading the mz/rt info file first when the raw times
        /// aren't in memory. The result is null if that file is missing.
        /// </summary>
        public double[] CalibratedRt
        {
            get
            {
                if (ms1Rt == null)
                {
                    ReadMzrtInfo();
                }
                return ms1RtCorrected;
            }
        }

        /// <summary>
        /// Produces the shift, corrected minus raw, for each raw MS1 time. Both arrays must be
        /// loaded, and the corrected one must be at least as long as the raw one.
        /// </summary>
        public void GetRtCalibrationFunction(out double[] rt, out double[] deltaRt)
        {
            if (ms1Rt==null ||ms1Rt.Length == 0 || ms1RtCorrected == null || ms1RtCorrected.Length == 0)
            {
                ReadMzrtInfo();
            }
            rt = ms1Rt;
            deltaRt = new double[rt.Length];
            for (int i = 0; i < rt.Length; i++)
            {
                deltaRt[i] = ms1RtCorrected[i] - ms1Rt[i];
            }
        }

        /// <summary>
        /// Maps a raw retention time to a calibrated one by linear interpolation between
        /// neighboring MS1 scans, clamping to the first or last corrected time outside the raw
        /// range. ms1Rt must be sorted ascending for Array.BinarySearch. If either array is null or
        /// empty, the mz/rt info file is reloaded first.
        /// </summary>
        public double GetCalibratedRtFromRt(double time)
        {
            if (ms1Rt==null ||ms1Rt.Length == 0 || ms1RtCorrected == null || ms1RtCorrected.Length == 0)
            {
                ReadMzrtInfo();
            }
            // An empty corrected array leaves the time as it is.
            if (ms1RtCorrected.Length == 0)
            {
                return time;
            }

            if (time <= ms1Rt[0])
            {
                return ms1RtCorrected[0];
            }
            if (time >= ms1Rt[ms1Rt.Length - 1])
            {
                return ms1RtCorrected[ms1RtCorrected.Length - 1];
            }

            // A negative result is the bitwise complement of the insertion point, so -ind - 1 is
            // the first larger time and -ind - 2 the last smaller one. Example: raw [1, 2, 3],
            // corrected [1.1, 2.3, 3.2] and time 2.5 give BinarySearch -3, ind1 1, ind2 2, and
            // result (0.5 * 3.2 + 0.5 * 2.3) / 1 = 2.75.
            int ind = Array.BinarySearch(ms1Rt, time);
            if (ind >= 0)
            {
                return ms1RtCorrected[ind];
            }
            int ind1 = -ind - 2;
            int ind2 = -ind - 1;
            if ((ind1 < 0 || ind1 >= ms1Rt.Length) && (ind2 < 0 || ind2 >= ms1Rt.Length))
            {
                return ms1RtCorrected.Length != 0 ? ms1RtCorrected.Last() : double.NaN;
            }
            if (ind1 < 0 || ind1 >= ms1Rt.Length)
            {
                return ms1Rt[ind2];
            }
            if (ind2 < 0 || ind2 >= ms1Rt.Length)
            {
                return ms1Rt[ind2];
            }
            double t1 = ms1Rt[ind1];
            double t2 = ms1Rt[ind2];
            // Handles a corrected array shorter than the raw one by using the lower neighbor's
            // corrected time.
            if (ind2 >= ms1RtCorrected.Length)
            {
                return ms1RtCorrected[ind1];
            }
            return ((time - t1) * ms1RtCorrected[ind2] + (t2 - time) * ms1RtCorrected[ind1]) / (t2 - t1);
        }

        /// <summary>
        /// Inverse of GetCalibratedRtFromRt: it searches the corrected MS1 times, which must be
        /// sorted ascending, and interpolates between the raw times. Outside the corrected range it
        /// clamps to the first or last raw time, and it returns time unchanged when no corrected
        /// times exist.
        /// </summary>
        public double GetDecalibratedRt(double time)
        {
            if (ms1Rt == null)
            {
                ReadMzrtInfo();
            }
            if (ms1RtCorrected == null)
            {
                return time;
            }
            if (time <= ms1RtCorrected[0])
            {
                return ms1Rt[0];
            }
            if (time >= ms1RtCorrected[ms1RtCorrected.Length - 1])
            {
                return ms1Rt[ms1Rt.Length - 1];
            }
            int ind = Array.BinarySearch(ms1RtCorrected, time);
            if (ind >= 0)
            {
                return ms1Rt[ind];
            }
            // Uses the same complement arithmetic as GetCalibratedRtFromRt, with the roles of raw
            // and corrected times swapped.
            int ind1 = -ind - 2;
            int ind2 = -ind - 1;
            double t1 = ms1RtCorrected[ind1];
            double t2 = ms1RtCorrected[ind2];
            return ((time - t1) * ms1Rt[ind2] + (t2 - time) * ms1Rt[ind1]) / (t2 - t1);
        }        

        /// <summary>
        /// Rewinds the shared reader and parses all PeakCount records, adding to cache only those
        /// whose index is in peakInds. peakInds must be sorted ascending for Array.BinarySearch,
        /// and a peak index already in the dictionary makes Add throw.
        /// </summary>
        internal void ReadPeaks(Dictionary<int, Peak> cache, int[] peakInds)
        {
            if (dataReader == null)
            {
                InitReader();
            }
            else
            {
                dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            }
            for (int i = 0; i < PeakCount; i++)
            {
                Peak peak = new Peak(dataReader);
                int ind = Array.BinarySearch(peakInds, i);
                if (ind < 0)
                {
                    continue;
                }
                cache.Add(i, peak);
            }
        }

        /// <summary>
        /// Performs the same scan as the Dictionary overload but adds into a Cache instead.
        /// </summary>
        internal void ReadPeaks(Cache<int, Peak> cache, int[] peakInds)
        {
            if (dataReader == null)
            {
                InitReader();
            }
            else
            {
                dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            }

            for (int i = 0; i < PeakCount; i++)
            {
                Peak peak = new Peak(dataReader);
                int ind = Array.BinarySearch(peakInds, i);
                if (ind < 0)
                {
                    continue;
                }
                cache.Add(i, peak);
            }
        }

        /// <summary>
        /// Closes the shared reader, disposes both intensity interpolators, and drops the cached
        /// tables, arrays and the data path, nulling the entries of nested arrays before the arrays
        /// themselves. Members not cleared here, such as the precursor and fraction arrays,
        /// peakCount and the intensity-dependent calibration, keep their values.
        /// </summary>
        public void Dispose()
        {
            if (MsmsMatches != null)
            {
                for (int i = 0; i < MsmsMatches.Length; i++)
                {
                    MsmsMatches[i] = null;
                }
                MsmsMatches = null;
            }
            if (MsmsMatchesMultiplet != null)
            {
                for (int i = 0; i < MsmsMatchesMultiplet.Length; i++)
                {
                    MsmsMatchesMultiplet[i] = null;
                }
                MsmsMatchesMultiplet = null;
            }
            if (intensityCorrectionMz != null)
            {
                intensityCorrectionMz.Dispose();
                intensityCorrectionMz = null;
            }
            if (intensityCorrectionRt != null)
            {
                intensityCorrectionRt.Dispose();
                intensityCorrectionRt = null;
            }
            if (isotopePatterns != null)
            {
                for (int i = 0; i < isotopePatterns.Length; i++)
                {
                    isotopePatterns[i] = null;
                }
                isotopePatterns = null;
            }
            if (IsoClusterIdsByCharge != null)
            {
                for (int i = 0; i < IsoClusterIdsByCharge.Length; i++)
                {
                    IsoClusterIdsByCharge[i] = null;
                }
                IsoClusterIdsByCharge = null;
            }
            if (dataReader != null)
            {
                dataReader.Close();
                dataReader = null;
            }
            if (msmsScanNumberToMultipletInfo != null)
            {
                foreach (int key in msmsScanNumberToMultipletInfo.Keys)
                {
                    msmsScanNumberToMultipletInfo[key] = null;
                }
                msmsScanNumberToMultipletInfo.Clear();
                msmsScanNumberToMultipletInfo = null;
            }
            if (msmsScanNumberToPeakIndex != null)
            {
                msmsScanNumberToPeakIndex.Clear();
                msmsScanNumberToPeakIndex = null;
            }
            if (msmsScanNumberToIsotopeIndex != null)
            {
                msmsScanNumberToIsotopeIndex.Clear();
                msmsScanNumberToIsotopeIndex = null;
            }
            version = null;
            CenterMz = null;
            Intensities = null;
            MinTimes = null;
            MaxTimes = null;
            FilePos = null;
            dataPath = null;
            IsotopeClusterIndices = null;
            MsmsMatches = null;
            IsotopePatterns = null;
            MzDependentCalibration = null;
            ms2ScanNumbers = null;
            ms1Rt = null;
            ms2Rt = null;
            ms1RtCorrected = null;
            ms2RtCorrected = null;
            IsoClusterIdsByCharge = null;
            scanDependentCalibration = null;
        }

        /// <summary>
        /// Counts peaks with at least one MS/MS match and, in multi, those with more than one. When
        /// the matches come from file, loading them also sets peakCount from the same header, so
        /// the loop bound matches the array length.
        /// </summary>
        internal int CountSequencedPeaks(out int multi)
        {
            if (MsmsMatches == null)
            {
                ReadMsmsMatches();
            }
            if (MsmsMatches == null)
            {
                multi = 0;
                return 0;
            }
            int counter = 0;
            multi = 0;
            for (int i = 0; i < PeakCount; i++)
            {
                int[] match = MsmsMatches[i];
                if (match == null)
                {
                    continue;
                }
                if (match.Length != 0)
                {
                    counter++;
                }
                if (match.Length > 1)
                {
                    multi++;
                }
            }
            return counter;
        }

        /// <summary>
        /// Counts isotope patterns with at least one MS/MS match and, in multi, those with more
        /// than one, using the per-pattern lists. It returns zeros when the peak-level match file
        /// can't be loaded.
        /// </summary>
        internal int CountSequencedSils(out int multi, out int identified)
        {
            if (MsmsMatches == null)
            {
                ReadMsmsMatches();
            }
            if (MsmsMatches == null)
            {
                multi = 0;
                identified = 0;
                return 0;
            }
            int counter = 0;
            multi = 0;
            identified = 0;
            for (int i = 0; i < IsotopePatternCount; i++)
            {
                int[] matches = GetMsmsIdsForMultiplet(i);
                if (matches.Length != 0)
                {
                    counter++;
                }
                if (matches.Length > 1)
                {
                    multi++;
                }

            }
            return counter;
        }

        /// <summary>
        /// Rewrites the peak data file in two passes through a temp file. The first pass applies
        /// the mass calibration to each peak and gathers log jitters. The second divides each
        /// jitter by exp of the most frequent log jitter and flags peaks whose scaled jitter
        /// exceeds 3. Example: a most frequent log jitter of ln 2 gives factor 2, so jitter 8
        /// becomes 4 and is flagged.
        /// </summary>
        internal void CorrectMasses(BaseLibS.Ms.IntensityDetermination intensityDetermination, double[] iit)
        {
            string tmpFileName = dataPath + Suffix.tmp1;
            BinaryWriter w = FileUtils.GetBinaryWriter(tmpFileName);

            if (dataReader == null)
            {
                InitReader();
            }
            else
            {
                dataReader.BaseStream.Position = 0;
            }
            List<double> logJitters = new List<double>();
            for (int i = 0; i < PeakCount; i++)
            {
                Peak peak = new Peak(dataReader);
                peak.CorrectMassesM(scanDependentCalibration, MassRecalibrationInPpm, 
                intensityDetermination, MzDependentCalibration, intensDependentCalibration, iit);
                double v = Math.Log(peak.Jitter);
                // A zero or negative jitter gives -Infinity or NaN here. Such peaks are left out
                // of the estimate but are still written.
                if (!double.IsInfinity(v) && !double.IsNaN(v))
                {
                    logJitters.Add(v);
                }
                peak.Write(w);
            }
            w.Close();
            // The reader holds the data file open, so it is closed before the file is deleted and
            // replaced by the temp file. The second pass then reopens the new file.
            if (dataReader != null)
            {
                dataReader.Close();
                dataReader = null;
            }
            File.Delete(dataPath);
            File.Move(tmpFileName, dataPath);
            double correctFac = Math.Exp(ArrayUtils.MostFrequentValue(logJitters));
            w = FileUtils.GetBinaryWriter(tmpFileName);
            if (dataReader == null)
            {
                InitReader();
            }
            else
            {
                dataReader.BaseStream.Position = 0;
            }
            for (int i = 0; i < PeakCount; i++)
            {
                Peak peak = new Peak(dataReader);
                peak.Jitter /= (float)(correctFac);
                peak.Flagged = peak.Jitter > 3;
                peak.Write(w);
            }
            w.Close();
            if (dataReader != null)
            {
                dataReader.Close();
                dataReader = null;
            }
            File.Delete(dataPath);
            File.Move(tmpFileName, dataPath);
        }

        /// <summary>
        /// Maps an MS2 index to an MS1 index through the lookup array. Negative inputs are returned
        /// unchanged, and inputs past the end map to one beyond the last entry. Example: with [0,
        /// 0, 1, 3], index 2 gives 1 and index 7 gives 4. An empty array throws for any
        /// non-negative input.
        /// </summary>
        public static int Convert(int[] ms2IndToMs1Ind, int ms2Ind)
        {
            if (ms2Ind < 0)
            {
                return ms2Ind;
            }
            if (ms2Ind >= ms2IndToMs1Ind.Length)
            {
                return ms2IndToMs1Ind[ms2IndToMs1Ind.Length - 1] + 1;
            }
            return ms2IndToMs1Ind[ms2Ind];
        }

        /// <summary>
        /// Creates zero-filled window, total and base peak arrays with one slot per MS2 scan and
        /// writes them, overwriting any stored fractions.
        /// </summary>
        public void FillIntensityPercentage(RawFileLayer rawFile)
        {
            IntensityFractionsWindow = new double[rawFile.Ms2Count];
            IntensityFractionsTotal = new double[rawFile.Ms2Count];
            BasePeakFractions = new double[rawFile.Ms2Count];
            WriteIntensityFractions();
        }

        public void FillRemainPrecursorPercentage(RawFileLayer rawFile)
        {
            FractionsPeakBelowPrecursor = new double[rawFile.Ms2Count];
            FractionsIntensityBelowPrecursor = new double[rawFile.Ms2Count];
            FractionsIntensityRemainPrecursor = new double[rawFile.Ms2Count];
            WriteRemainPrecursorPercentage();
        }

        /// <summary>
        /// Writes one NaN per isotope pattern at once, so GetMs2ParentIntensityFractionMs returns
        /// NaN for every pattern until real values are stored.
        /// </summary>
        public void FillIntensityPercentageMs()
        {
            IntensityFractionsMs = new double[IsotopePatternCount];
            for (int i = 0; i < IntensityFractionsMs.Length; i++)
            {
                IntensityFractionsMs[i] = double.NaN;
            }
            WriteIntensityFractionsMs();
        }

        /// <summary>
        /// Fills and writes the arrays of peakList, which can be a different layer. All five arrays
        /// get one zeroed slot per MS2 scan.
        /// </summary>
        public void FillPrecursorIntensity(RawFileLayer rawFile, PeakListLayerM peakList)
        {
            peakList.PrecursorFullScanNumbers = new int[rawFile.Ms2Count];
            peakList.PrecursorIntensities = new double[rawFile.Ms2Count];
            peakList.PrecursorApexFractions = new double[rawFile.Ms2Count];
            peakList.PrecursorApexOffsets = new int[rawFile.Ms2Count];
            peakList.PrecursorApexOffsetsTime = new double[rawFile.Ms2Count];
            peakList.WritePrecursorData();
        }

        /// <summary>
        /// The loop bound and the write go through this layer while the array is assigned to
        /// peakList, so peakList must be this layer.
        /// </summary>
        public void FillIonCount(RawFileLayer rawFile, PeakListLayerM peakList)
        {
            peakList.IonCountFullScans = new double[PeakCount];
            for (int i = 0; i < IonCountFullScans.Length; i++)
            {
                peakList.IonCountFullScans[i] = double.NaN;
            }
            WriteIonCountData();
        }

        /// <summary>
        /// Fills nranges slots with the same spline instance, so a change to one slot's spline
        /// shows in all of them.
        /// </summary>
        public void Recalibrate2(int nranges, CubicSpline cs)
        {
            MzDependentCalibration = new BaseLibS.Num.CubicSpline[nranges];
            for (int i = 0; i < nranges; i++)
            {
                MzDependentCalibration[i] = cs;
            }
        }

        /// <summary>
        /// With fewer than three points the spline is CubicSpline(0). Otherwise it is built through
        /// the (mz, dmmz) pairs with both extra arguments 0 and is computed before it is returned.
        /// </summary>
        public static CubicSpline GetSpline(double[] mz, double[] dmmz)
        {
            CubicSpline cs;
            if (mz.Length < 3)
            {
                cs = new CubicSpline(0);
            }
            else
            {
                cs = new CubicSpline(mz, dmmz, 0, 0);
                cs.CalcSpline();
            }
            return cs;
        }

        /// <summary>
        /// Stores the trace and writes it immediately, so the file matches the last value set.
        /// </summary>
        public void SetMassTrace(double[] trace)
        {
            massTrace = trace;
            WriteMassTrace();
        }

        /// <summary>
        /// Captures the raw file's scan numbers and retention times and writes the index arrays and
        /// the count. It then drops FilePos, so the next peak access reloads the offsets from the
        /// file just written. The mz/rt and scan number files are written by their own methods.
        /// </summary>
        public void Write2(RawFileLayer rawFile, string name, BasicGroupParams param)
        {
            SetRawInfo(rawFile.Ms2ScanNumbers, rawFile.Ms1Rt, rawFile.Ms2Rt);
            WriteMinTimes();
            WriteMaxTimes();
            WriteFilePos();
            WriteCenterMz();
            WriteIntensities();
            WriteCount();
            FilePos = null;
        }

        /// <summary>
        /// Reads PeakCount records from the start of the data file. The reader is closed
        /// afterwards, so the next access reopens the file.
        /// </summary>
        internal void CalcCalibrationMatrix(double[,] matrix, double[] values, bool[] valid)
        {
            if (dataReader == null)
            {
                InitReader();
            }
            else
            {
                dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            }
            for (int i = 0; i < PeakCount; i++)
            {
                Peak peak = new Peak(dataReader);
                // Every peak receives the same matrix, values and valid arrays.
                peak.CalcCalibrationMatrix(matrix, values, valid);
            }
            if (dataReader != null)
            {
                dataReader.Close();
                dataReader = null;
            }
        }

        /// <summary>
        /// Discards the folder output of CalcLayerPath.
        /// </summary>
        public static string GetLayerPath(string basePath, bool positive)
        {
            string layerFolder;
            return CalcLayerPath(basePath, positive, out layerFolder);
        }

        /// <summary>
        /// Inserts a polarity folder, p0 or n0, between the parent directory and the last path
        /// component. Example with / as separator: /data/run1 with positive true gives layerFolder
        /// /data/p0 and returns /data/p0/run1. basePath needs at least one separator, or
        /// Substring(0, -1) throws ArgumentOutOfRangeException.
        /// </summary>
        public static string CalcLayerPath(string basePath, bool positive, out string layerFolder)
        {
            int ind = basePath.LastIndexOf(Path.DirectorySeparatorChar);
            string path = basePath.Substring(0, ind);
            string rawFileName = basePath.Substring(ind + 1);
            layerFolder = path + Path.DirectorySeparatorChar + (positive ? "p0" : "n0");
            return layerFolder + Path.DirectorySeparatorChar + rawFileName;
        }
    }
}
