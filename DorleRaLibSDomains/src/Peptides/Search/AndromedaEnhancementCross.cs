/*
 * Calibrates the posterior error probabilities (PEPs) stored on the crosslink identifications of
 * each raw file, then removes identifications whose PEP lies above a false discovery rate
 * threshold. The public entry points read the run settings and note which files are recalibrated.
 * For each group of file indices in the name mapping, they collect score data per spectrum key,
 * fit one BayesianInversion2D per key, write the PEPs back, adjust them by modification and
 * cleavage counts, and rescale every query set to a common limit PEP. FdrThresholdingCross also
 * calibrates PEPs globally and saves limit and covariance values to files in the combined folder.
 * FdrThresholdingSpCross reads the dipeptide file back, so it must run afterwards. The steps share
 * state only through the identifications on disk, which each step reads and rewrites, so their
 * order decides which PEPs each step sees.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Ms;
using BaseLibS.Ms.Search;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Cross;
using DorleRaLibS.Domains.Peptides.Data;
using MsLib.Search;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Search
{
    /// <summary>
    /// Holds only static members and constants. The parallel passes write into per-file array slots
    /// or per-file dictionaries allocated beforehand, and these are merged afterwards on the
    /// calling thread.
    /// </summary>
    public class AndromedaEnhancementCross
    {

        private const bool perFileThresholding = false;
        /// <summary>
        /// Both names are joined to the combined folder. Each file holds six lines in this order:
        /// the limit PEP, the data count, then the covariance entries [0,0], [0,1], [1,0] and
        /// [1,1]. FdrThresholdingSpCross reads the dipeptide file in exactly this order, so writer
        /// and reader must change together.
        /// </summary>
        private const String pepLimitDipeptideFileName = "pepLimitCross";
        private const String pepLimitMonopeptidesFileName = "pepLimitMono";

        public const bool doesIncludeOnlyMultiType = false;

        /// <summary>
        /// Order matters here. CountPepDataNormal fills cc with the covariance data that
        /// PepCalcNormal needs for each key's identification class. The global calibration must
        /// read the PEPs that PepCalcNormal has just written. Filtering runs last so that it
        /// thresholds the final, calibrated PEPs.
        /// </summary>
        public static void FdrThresholdingCross(string mqparFile, int nthreads, string combinedFolder)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            // Each run is opened only to read whether its peak list is recalibrated, and its layer
            // is disposed at once. The flag later splits every file group into recalibrated and
            // other files, which are fitted and thresholded separately.
            bool[] isRecal = new bool[mqpar.FilePaths.Length];
            for (int i = 0; i < mqpar.FilePaths.Length; i++)
            {
                RunLayer runLayer = new Run(mqpar.FilePaths[i]).GetPosLayer();
                isRecal[i] = runLayer.PeakListLayer.IsRecalibrated;
                runLayer.Dispose();
            }
            CovarianceCollectorCross cc = new CovarianceCollectorCross();
            // Besides returning the median data count, this call fills cc with the score pairs of
            // every counted identification, grouped by identification class. Before this call cc
            // holds no data.
            int ndata = CountPepDataNormal(mqpar, isRecal, cc, nthreads);
            // The returned value is the limit PEP of the first file group; PepCalcNormal has
            // already rescaled the other groups' PEPs so that their limits match it.
            double factor = PepCalcNormal(mqpar, nthreads, isRecal, ndata,
                cc,
                null, false);
            // GlobalPepCalibration rescales the stored PEPs in place and returns its factor, so
            // the limit is multiplied by the same factor to stay on the new scale. Example: a
            // limit of 0.04 with a calibration factor of 0.5 is saved as 0.02.
            double globalPepCalib = GlobalPepCalibration(mqpar, factor, nthreads);
            factor *= globalPepCalib;
            // Key 1 selects the data written to the dipeptide limit file and key 0 the data
            // written to the monopeptide file. A class with no collected data writes no file, and
            // FdrThresholdingSpCross then finds no dipeptide file to read.
            if (cc.covMatrix != null && cc.covMatrix.ContainsKey((byte) 1))
            {
                WritePepLimitsDiPeptides(cc, factor, ndata, combinedFolder);
            }
            if (cc.covMatrix != null && cc.covMatrix.ContainsKey((byte) 0))
            {
                WritePepLimitsMonoPeptides(cc, factor, ndata, combinedFolder);
            }
            // Thresholding comes after calibration so that it filters on PEPs already scaled by
            // both the per-group and the global factors.
            FdrThresholdingNormal(mqpar, isRecal, nthreads);
        }

        /// <summary>
        /// Second stage for the identifications read through GetIdentificationsSpCross. It refits
        /// their PEPs with the covariance saved by FdrThresholdingCross instead of collecting one,
        /// rescales them so their limit matches the saved limit, and thresholds them at the
        /// crosslink PSM FDR.
        /// </summary>
        public static void FdrThresholdingSpCross(string mqparFile, int nthreads, string combinedFolder)        
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            bool[] isRecal = new bool[mqpar.FilePaths.Length];
            for (int i = 0; i < mqpar.FilePaths.Length; i++)
            {
                RunLayer runLayer = new Run(mqpar.FilePaths[i]).GetPosLayer();
                isRecal[i] = runLayer.PeakListLayer.IsRecalibrated;
                runLayer.Dispose();
            }
            string spCrossFilePath = combinedFolder + Path.DirectorySeparatorChar + pepLimitDipeptideFileName;
            // Reads the six values in the order WritePepLimitsDiPeptides wrote them. A missing
            // file makes the StreamReader constructor throw, and int.Parse throws if the count
            // line is absent or not an integer.
            StreamReader sr = new StreamReader(spCrossFilePath);
            double p0Max = Parser.Double(sr.ReadLine());
            int ndata = int.Parse(sr.ReadLine());
            var cov = new double[2, 2];
            cov[0, 0] = Parser.Double(sr.ReadLine());
            cov[0, 1] = Parser.Double(sr.ReadLine());
            cov[1, 0] = Parser.Double(sr.ReadLine());
            cov[1, 1] = Parser.Double(sr.ReadLine());
            sr.Close();
            // With doesSpCrossSearch set, cc is not consulted and every key is fitted with this
            // one saved covariance. The saved count serves as ndata in place of one counted from
            // these identifications.
            double factor = PepCalcNormal(mqpar, nthreads, isRecal, ndata, null, cov, true);
            // Rescales all files so that the new limit equals the saved one. Example: a saved
            // limit of 0.02 and a new limit of 0.04 give a factor of 0.5, which halves every PEP
            // read through GetIdentificationsSpCross.
            CorrectPepSpCross(mqpar, ArrayUtils.ConsecutiveInts(mqpar.FilePaths.Length), p0Max / factor, nthreads);
            FdrThresholdingSpCross(mqpar, isRecal, nthreads);
        }

        /// <summary>
        /// Writes the class 1 covariance from cc together with the calibrated limit and the median
        /// data count. StreamWriter overwrites any existing file at this path.
        /// </summary>
        private static void WritePepLimitsDiPeptides(CovarianceCollectorCross cc, double pep, int count, String combinedFolder)
        {
            double[,] cov = cc.GetCovariance(1);
            string filePath = combinedFolder + Path.DirectorySeparatorChar + pepLimitDipeptideFileName;
            StreamWriter sr = new StreamWriter(filePath);
            sr.WriteLine(Parser.ToString(pep));
            sr.WriteLine(Parser.ToString(count));
            sr.WriteLine(Parser.ToString(cov[0, 0]));
            sr.WriteLine(Parser.ToString(cov[0, 1]));
            sr.WriteLine(Parser.ToString(cov[1, 0]));
            sr.WriteLine(Parser.ToString(cov[1, 1]));
            sr.Close();
        }

        /// <summary>
        /// Same six-line format as the dipeptide file, but with the class 0 covariance, written
        /// under the monopeptide file name.
        /// </summary>
        private static void WritePepLimitsMonoPeptides(CovarianceCollectorCross cc, double pep, int count, String combinedFolder)
        {
            double[,] cov = cc.GetCovariance(0);
            string filePath = combinedFolder + Path.DirectorySeparatorChar + pepLimitMonopeptidesFileName;
            StreamWriter sr = new StreamWriter(filePath);
            sr.WriteLine(Parser.ToString(pep));
            sr.WriteLine(Parser.ToString(count));
            sr.WriteLine(Parser.ToString(cov[0, 0]));
            sr.WriteLine(Parser.ToString(cov[0, 1]));
            sr.WriteLine(Parser.ToString(cov[1, 0]));
            sr.WriteLine(Parser.ToString(cov[1, 1]));
            sr.Close();
        }

        /// <summary>
        /// Sums and counts the PEPs at or below pepLimit across all files and all query types of
        /// the crosslink group. It derives a factor from their mean, applies it to every file, and
        /// returns it so the caller can move its limit onto the same scale.
        /// </summary>
        private static double GlobalPepCalibration(DorleRaParams mqpar, double pepLimit, int nthreads)
        {
            double sumPep = 0;
            double count = 0;
            CountPepNormal(mqpar, ref sumPep, ref count, pepLimit, nthreads);
            // When count is 0, sumPep is also 0 and this gives NaN, which the next line replaces
            // with a factor of 1.
            var p0 = sumPep / count;
            // Scales PEPs so that the mean PEP of identifications at or below the limit becomes
            // 0.01. Example: a mean of 0.02 gives a factor of 0.5, which halves every stored PEP.
            // Without any identification at or below the limit, the PEPs stay as they are.
            var globalPepCalibration = count > 0 ? 0.01 / p0 : 1;
            // Covers every file index from 0 to FilePaths.Length - 1, not only one name group.
            CorrectPepNormal(mqpar, ArrayUtils.ConsecutiveInts(mqpar.FilePaths.Length), globalPepCalibration, nthreads);
            return globalPepCalibration;
        }
        /// <summary>
        /// Multiplies the PEPs of exactly the query sets that CountPepNormal counts, so counting
        /// and scaling cover the same identifications. The crosslinker settings come from the first
        /// crosslink group and apply to all files.
        /// </summary>
        private static void CorrectPepNormal(DorleRaParams mqpar, IList<int> fileInds, double factor, int nthreads)
        {
            CorrectPep(mqpar, fileInds, QueryType.Multiplet, factor, nthreads, false);
            GroupParams[] gps = mqpar.groups;
            GroupParams gp = gps[CrosslinkUtils.GetCrosslinkGroupFirstIndex(gps)];
            CrossLinkingType crossLinkingType = gp.crossLinkingType;
            if (crossLinkingType.Equals(CrossLinkingType.MS3cleavable))
            {
                CorrectPep(mqpar, fileInds, QueryType.Multiplet, factor, nthreads, true);
                CorrectPep(mqpar, fileInds, QueryType.Peak, factor, nthreads, true);
            }
            CorrectPep(mqpar, fileInds, QueryType.Isotope, factor, nthreads, false);
            CorrectPep(mqpar, fileInds, QueryType.Peak, factor, nthreads, false);
        }

        /// <summary>
        /// Accumulates into the caller's sumPep and count rather than resetting them. The totals
        /// therefore span the MS2 Multiplet set, the MS3 sets when the crosslinker is MS3
        /// cleavable, and the Isotope and Peak sets.
        /// </summary>
        private static void CountPepNormal(DorleRaParams mqpar, ref double sumPep, ref double count, double pepLimit, int nthreads)
        {
            CountPep(mqpar, QueryType.Multiplet, ref sumPep, ref count, pepLimit, nthreads, false);
            GroupParams[] gps = mqpar.groups;
            GroupParams gp = gps[CrosslinkUtils.GetCrosslinkGroupFirstIndex(gps)];
            CrossLinkingType crossLinkingType = gp.crossLinkingType;
            if (crossLinkingType.Equals(CrossLinkingType.MS3cleavable))
            {
                CountPep(mqpar, QueryType.Multiplet, ref sumPep, ref count, pepLimit, nthreads, true);
                CountPep(mqpar, QueryType.Peak, ref sumPep, ref count, pepLimit, nthreads, true);
            }
            CountPep(mqpar, QueryType.Isotope, ref sumPep, ref count, pepLimit, nthreads, false);
            CountPep(mqpar, QueryType.Peak, ref sumPep, ref count, pepLimit, nthreads, false);
        }

        /// <summary>
        /// Splits the given files by recalibration flag, keeping their order. It sends them either
        /// to the fixed-covariance path (CalcPepSp) or to the collected-covariance path
        /// (CalcPepNormal), and returns that path's reference limit PEP.
        /// </summary>
        private static double CalcPep2Normal(DorleRaParams mqpar, IEnumerable<int> fileInds, int nthreads, IList<bool> isRecal, int ndata, CovarianceCollectorCross cc, double[,] cov, bool doesSpCrosslink)
        {
            var recalFiles = new List<int>();
            var nonRecalFiles = new List<int>();
            foreach (int fileInd in fileInds)
            {
                if (isRecal[fileInd])
                {
                    recalFiles.Add(fileInd);
                }
                else
                {
                    nonRecalFiles.Add(fileInd);
                }
            }
            if (doesSpCrosslink)
            {
                return CalcPepSp(mqpar, recalFiles, nonRecalFiles, nthreads, ndata, cov);
            }
            else
            {
                return CalcPepNormal(mqpar, recalFiles, nonRecalFiles, nthreads, ndata, cc);
            }
        }

        /// <summary>
        /// Same recalibration split as CalcPep2Normal, feeding the counting pass. cc collects data
        /// from every call, so its covariance pools all groups.
        /// </summary>
        private static int CountPepData2Normal(DorleRaParams mqpar, IEnumerable<int> fileInds, bool[] isRecal, CovarianceCollectorCross cc, int nthreads)
        {
            var recalFiles = new List<int>();
            var nonRecalFiles = new List<int>();
            foreach (int fileInd in fileInds)
            {
                if (isRecal[fileInd])
                {
                    recalFiles.Add(fileInd);
                }
                else
                {
                    nonRecalFiles.Add(fileInd);
                }
            }
            return CountPepDataNormal(mqpar, recalFiles, nonRecalFiles, cc, nthreads);
        }

        /// <summary>
        /// Runs thresholding once per value of the name mapping; each value is an array of file
        /// indices treated as one group.
        /// </summary>
        private static void FdrThresholdingNormal(DorleRaParams mqpar, IList<bool> isRecal, int nthreads)
        {
            Dictionary<string, int[]> nameToFileInds = MsmsFileWriting.GetNameMapping(mqpar);
            int[][] fileIndArray = nameToFileInds.Values.ToArray();
            foreach (int[] fileInds in fileIndArray)
            {
                FdrThresholding2Normal(mqpar, fileInds, isRecal, nthreads);
            }
        }

        /// <summary>
        /// Takes the median over the groups that produced data. Example: group counts of 120, 80
        /// and 95 give 95. A group whose inner count is int.MinValue or 0 is left out, and with no
        /// group left the result is 0.
        /// </summary>
        private static int CountPepDataNormal(DorleRaParams mqpar, bool[] isRecal, CovarianceCollectorCross cc, int nthreads)
        {
            Dictionary<string, int[]> nameToFileInds = MsmsFileWriting.GetNameMapping(mqpar);
            int[][] fileIndArray = nameToFileInds.Values.ToArray();
            var ndataList = new List<int>();
            foreach (int[] fileInds in fileIndArray)
            {
                int ndata = CountPepData2Normal(mqpar, fileInds, isRecal, cc, nthreads);
                if (ndata > 0)
                {
                    ndataList.Add(ndata);
                }
            }
            if (ndataList.Count == 0)
            {
                return 0;
            }
            return (int)Math.Round(ArrayUtils.Median(ndataList));
        }

        /// <summary>
        /// Fits each name group in turn, then rescales groups 1 onward so that each group's limit
        /// PEP equals that of group 0. Example: limits of 0.03 for group 0 and 0.06 for group 1
        /// multiply group 1's PEPs by 0.5. With no groups the result is NaN.
        /// </summary>
        private static double PepCalcNormal(DorleRaParams mqpar, int nthreads, IList<bool> isRecal, int ndata, CovarianceCollectorCross cc,
            double[,] cov, bool doesSpCrossSearch)
        {
            Dictionary<string, int[]> nameToFileInds = MsmsFileWriting.GetNameMapping(mqpar);
            int[][] fileIndArray = nameToFileInds.Values.ToArray();
            var pepLimits = new double[fileIndArray.Length];
            for (int set = 0; set < fileIndArray.Length; set++)
            {
                pepLimits[set] = CalcPep2Normal(mqpar, fileIndArray[set], nthreads, isRecal, ndata, cc, cov,
                    doesSpCrossSearch);
            }
            // Group 0 stays unscaled as the reference. Each group is scaled through the same path
            // it was fitted with, so identifications from GetIdentificationsSpCross are scaled by
            // CorrectPepSpCross.
            for (int set = 1; set < fileIndArray.Length; set++)
            {
                if (!doesSpCrossSearch)
                {
                    CorrectPepNormal(mqpar, fileIndArray[set], pepLimits[0] / pepLimits[set], nthreads);
                }
                else
                {
                    CorrectPepSpCross(mqpar, fileIndArray[set], pepLimits[0] / pepLimits[set], nthreads);
                }
            }
            return pepLimits.Length == 0 ? double.NaN : pepLimits[0];
        }

        /// <summary>
        /// Thresholds one name group with the pooled threshold, since perFileThreshold is passed as
        /// false.
        /// </summary>
        private static void FdrThresholding2Normal(DorleRaParams mqpar, IEnumerable<int> fileInds, IList<bool> isRecal, int nthreads)
        {
            var recalFiles = new List<int>();
            var nonRecalFiles = new List<int>();
            foreach (int fileInd in fileInds)
            {
                if (isRecal[fileInd])
                {
                    recalFiles.Add(fileInd);
                }
                else
                {
                    nonRecalFiles.Add(fileInd);
                }
            }
            FdrThresholdingNormal(mqpar, recalFiles, nonRecalFiles, false, nthreads);
        }

        /// <summary>
        /// For each identification, finds the fitted model of its spectrum key and replaces the top
        /// peptide's PEP with the model's value at (score or delta score, second dimension).
        /// Identifications whose scan yields no key keep their old PEP. The changed set is written
        /// back once, after the loop.
        /// </summary>
        private static void SetPep(RawFileLayer rfl, IdentificationsCross identifications,
            IDictionary<Ms2KeyCross, BayesianInversion2D> inversions, bool useDeltaScore, bool isTims, bool isMs3Identification)
        {
            for (int i = 0; i < identifications.Count; i++)
            {
                AndromedaPeptide pp = identifications.GetPeptidesAt(i)[0];
                int scanNum = identifications.ScanNumbers[i];
                // The key must match one built during collection, because the dictionary indexer
                // below throws for a key that no collection step added.
                Ms2KeyCross key = GetMs2KeyCross(rfl, identifications, isTims, isMs3Identification, scanNum, i);
                if (key == null)
                {
                    continue;
                }
                pp.Pep = inversions[key].GetValue(useDeltaScore
                    ? identifications.GetDeltaScore(i)
                    : pp.Score, pp.GetSecondDimension());
            }
            identifications.Write();
        }

        /// <summary>
        /// Builds the model key for one identification. With TIMS data every spectrum shares one
        /// fixed analyzer, fragmentation and signal type; otherwise these three come from the raw
        /// file's metadata for the spectrum. The crosslink identification type is part of the key
        /// in both branches, so each type gets its own model. Returns null when the scan cannot be
        /// located.
        /// </summary>
        private static Ms2KeyCross GetMs2KeyCross(RawFileLayer rfl, IdentificationsCross identifications, bool isTims,
            bool isMs3Identification, int scanNum, int index)
        {
            if (isTims)
            {
                return new Ms2KeyCross(MassAnalyzerEnum.FTMS, FragmentationTypeEnum.Hcd, SignalType.Profile,
                    identifications.GetCrosslinkIdentificationType(index));
            }
            // For MS3 identifications the index is a position within the identifications' own scan
            // number array, not a raw-file index, and it is passed to the Ms3 accessors unchanged.
            int ms2Ind = GetMs2Ind(rfl, identifications,
                isMs3Identification, scanNum);
            if (ms2Ind < 0)
            {
                return null;
            }

            MassAnalyzerEnum massAnalyzer = isMs3Identification
                ? rfl.GetMs3MassAnalyzer(ms2Ind)
                : rfl.GetMs2MassAnalyzer(ms2Ind);
            FragmentationTypeEnum fragmentationType = isMs3Identification
                ? rfl.GetMs3FragmentationType(ms2Ind)
                : rfl.GetMs2FragmentationType(ms2Ind);
            bool hasProfile = isMs3Identification ? rfl.HasMs3Profile(ms2Ind) : rfl.HasMs2Profile(ms2Ind);
            Ms2KeyCross
                key = new Ms2KeyCross(massAnalyzer, fragmentationType,
                    hasProfile
                        ? SignalType.Profile
                        : SignalType.Centroid, identifications.GetCrosslinkIdentificationType(index));
            return key;
        }

        /// <summary>
        /// Overload for the identifications read through GetIdentificationsSpCross. Unlike the
        /// other overload, it looks the scan up with GetMs2IndexFromScanNumber whatever
        /// isMs3Identification says.
        /// </summary>
        private static Ms2KeyCross GetMs2KeyCross(RawFileLayer rfl, IdentificationsSpCross identifications, bool isTims, bool isMs3Identification, int scanNum,
            int index)
        {
            if (isTims)
            {
                return new Ms2KeyCross(MassAnalyzerEnum.FTMS, FragmentationTypeEnum.Hcd, SignalType.Profile,
                    identifications.GetCrosslinkIdentificationType(index));
            }
            int ms2Ind = rfl.GetMs2IndexFromScanNumber(scanNum);
            if (ms2Ind < 0)
            {
                return null;
            }

            MassAnalyzerEnum massAnalyzer = isMs3Identification
                ? rfl.GetMs3MassAnalyzer(ms2Ind)
                : rfl.GetMs2MassAnalyzer(ms2Ind);
            FragmentationTypeEnum fragmentationType = isMs3Identification
                ? rfl.GetMs3FragmentationType(ms2Ind)
                : rfl.GetMs2FragmentationType(ms2Ind);
            bool hasProfile = isMs3Identification ? rfl.HasMs3Profile(ms2Ind) : rfl.HasMs2Profile(ms2Ind);
            Ms2KeyCross
                key = new Ms2KeyCross(massAnalyzer, fragmentationType,
                    hasProfile
                        ? SignalType.Profile
                        : SignalType.Centroid, identifications.GetCrosslinkIdentificationType(index));
            return key;
        }

        /// <summary>
        /// Maps a scan number to the index used by the raw-file accessors. For MS3 it
        /// binary-searches the identifications' scan numbers, which must therefore be sorted
        /// ascending; a miss yields a negative value that becomes -1. Example: scan numbers {10,
        /// 20, 30} give 1 for scan 20 and -1 for scan 25.
        /// </summary>
        public static int GetMs2Ind(RawFileLayer rfl, IdentificationsCross identifications,
            bool isMs3Identification, int scanNum)
        {
            int ms2Ind = -1;
            if (isMs3Identification)
            {
                int ms2ind = Array.BinarySearch(identifications.ScanNumbers, scanNum);
                ms2Ind = ms2ind < 0 ? -1 : ms2ind;
            }
            else
            {
                ms2Ind = rfl.GetMs2IndexFromScanNumber(scanNum);
            }
            return ms2Ind;
        }

        /// <summary>
        /// Same PEP assignment as SetPep, for the identifications read through
        /// GetIdentificationsSpCross.
        /// </summary>
        private static void SetPepSpCross(RawFileLayer rfl, IdentificationsSpCross identifications,
            IDictionary<Ms2KeyCross, BayesianInversion2D> inversions, bool useDeltaScore, bool isTims, bool isMs3Identification)
        {
            for (int i = 0; i < identifications.Count; i++)
            {
                AndromedaPeptide pp = identifications.GetPeptidesAt(i)[0];
                int scanNum = identifications.ScanNumbers[i];
                Ms2KeyCross key = GetMs2KeyCross(rfl, identifications, isTims, isMs3Identification, scanNum, i);
                if (key == null)
                {
                    continue;
                }
                pp.Pep = inversions[key].GetValue(useDeltaScore
                    ? identifications.GetDeltaScore(i)
                    : pp.Score, pp.GetSecondDimension());
            }
            identifications.Write();
        }

        /// <summary>
        /// Keeps the identifications whose top peptide PEP is strictly below the threshold and
        /// writes the reduced set back. Example: with a threshold of 0.02, a PEP of 0.02 is removed
        /// and 0.019 is kept. Double.MaxValue keeps every finite PEP, and 0 removes every
        /// non-negative PEP.
        /// </summary>
        private static void ApplyReverseHitThreshold(IdentificationsCross identifications, double pepThreshold)
        {
            int n = identifications.Count;
            var validInds = new List<int>();
            for (int i = 0; i < n; i++)
            {
                AndromedaPeptide pp = identifications.GetPeptidesAt(i)[0];
                if (pp.Pep < pepThreshold)
                {
                    validInds.Add(i);
                }
            }
            identifications.Extract(validInds.ToArray());
            identifications.Write();
        }

        /// <summary>
        /// Same strict filter for the identifications read through GetIdentificationsSpCross.
        /// </summary>
        private static void ApplyReverseHitThresholdSpCross(IdentificationsSpCross identifications, double pepThreshold)
        {
            int n = identifications.Count;
            var validInds = new List<int>();
            for (int i = 0; i < n; i++)
            {
                AndromedaPeptide pp = identifications.GetPeptidesAt(i)[0];
                if (pp.Pep < pepThreshold)
                {
                    validInds.Add(i);
                }
            }
            identifications.Extract(validInds.ToArray());
            identifications.Write();
        }

        /// <summary>
        /// Makes two parallel passes over the files. The first reads each file's PEPs and target
        /// flags into its own slot; from these it derives one threshold on the pooled data and one
        /// threshold per file. The second pass applies either the per-file or the pooled threshold.
        /// An FDR of 1 or more skips the first pass and sets every threshold to Double.MaxValue, so
        /// no identification with a finite PEP is removed.
        /// </summary>
        private static void FdrThresholdingNormal(DorleRaParams mqpar, IList<int> fileInds, QueryType type,
            bool perFileThreshold, int nthreads, bool isMs3Identification)
        {
            double peptideFdr = mqpar.psmFdrCrosslink;
            string[] rawFiles = ArrayUtils.SubArray(mqpar.FilePaths, fileInds);
            var pepVals = new double[rawFiles.Length][];
            var pepThreshVals = new double[rawFiles.Length];
            var correct = new bool[rawFiles.Length][];
            double pepThreshVal;
            if (peptideFdr < 1)
            {
                // Each task writes only pepVals[i] and correct[i], so tasks never share a slot;
                // the pooled threshold concatenates all slots in file order.
                var td = new ThreadDistributor(nthreads, rawFiles.Length, i => GetPepVals(i, type, pepVals, correct, rawFiles[i], isMs3Identification));
                td.Start();
                pepThreshVal = GetPepThreshVal(ArrayUtils.Concat(pepVals), ArrayUtils.Concat(correct), peptideFdr);
                for (int i = 0; i < pepThreshVals.Length; i++)
                {
                    // Per-file thresholds come from the same per-file arrays and take effect only
                    // when perFileThreshold is set.
                    pepThreshVals[i] = GetPepThreshVal(pepVals[i], correct[i], peptideFdr);
                }
            }
            else
            {
                for (int i = 0; i < rawFiles.Length; i++)
                {
                    pepThreshVals[i] = Double.MaxValue;
                }
                pepThreshVal = Double.MaxValue;
            }

            // For file i, FdrThresholdingNormal2 chooses between its per-file value and the pooled
            // value.
            var td2 = new ThreadDistributor(nthreads, rawFiles.Length, i => FdrThresholdingNormal2(type,
                pepThreshVals[i], perFileThreshold,
                pepThreshVal, rawFiles[i], isMs3Identification));
            td2.Start();
        }

        /// <summary>
        /// Thresholds the identifications read through GetIdentificationsSpCross in the given
        /// files. Per-file thresholds come from FindReverseHitThresholdValueSpCross and are
        /// combined into one group value. An FDR of 1 or more disables filtering, as in the other
        /// overload.
        /// </summary>
        private static void FdrThresholdingSpCross(DorleRaParams mqpar, IList<int> fileInds,
            bool perFileThreshold, int nthreads)
        {
            double peptideFdr = mqpar.psmFdrCrosslink;
            string[] rawFiles = ArrayUtils.SubArray(mqpar.FilePaths, fileInds);
            var pepThreshVals = new double[rawFiles.Length];
            double pepThreshVal;
            if (peptideFdr < 1)
            {
                var td = new ThreadDistributor(nthreads, rawFiles.Length, i => FdrThresholdingSpCross1(
                    i, mqpar,
                    pepThreshVals, rawFiles));
                td.Start();
                // Here the pooled threshold is the median of the per-file thresholds, not one
                // derived from the pooled PEPs. Example: per-file thresholds of 0.01, 0.03 and
                // 0.02 give 0.02.
                pepThreshVal = ArrayUtils.Median(pepThreshVals);
            }
            else
            {
                for (int i = 0; i < rawFiles.Length; i++)
                {
                    pepThreshVals[i] = Double.MaxValue;
                }
                pepThreshVal = Double.MaxValue;
            }

            var td2 = new ThreadDistributor(nthreads, rawFiles.Length, i => FdrThresholdingSpCross2(
                pepThreshVals[i], perFileThreshold,
                pepThreshVal, rawFiles[i]));
            td2.Start();
        }

        /// <summary>
        /// Recalibrated files and other files get separate thresholds. An empty list is skipped, so
        /// a group with only one kind of file is thresholded once.
        /// </summary>
        private static void FdrThresholdingSpCross(DorleRaParams mqpar, IList<int> recalFiles,
            IList<int> nonRecalFiles, bool perFileThreshold, int nthreads)
        {
            if (recalFiles.Count > 0)
            {
                FdrThresholdingSpCross(mqpar, recalFiles, perFileThreshold, nthreads);
            }
            if (nonRecalFiles.Count > 0)
            {
                FdrThresholdingSpCross(mqpar, nonRecalFiles, perFileThreshold, nthreads);
            }
        }

        /// <summary>
        /// Splits one name group by recalibration flag before thresholding, with perFileThreshold
        /// false.
        /// </summary>
        private static void FdrThresholding2SpCross(DorleRaParams mqpar, IEnumerable<int> fileInds, IList<bool> isRecal, int nthreads)
        {
            var recalFiles = new List<int>();
            var nonRecalFiles = new List<int>();
            foreach (int fileInd in fileInds)
            {
                if (isRecal[fileInd])
                {
                    recalFiles.Add(fileInd);
                }
                else
                {
                    nonRecalFiles.Add(fileInd);
                }
            }
            FdrThresholdingSpCross(mqpar, recalFiles, nonRecalFiles, false, nthreads);
        }


        /// <summary>
        /// Loops over the name groups, as FdrThresholdingNormal does for the other identifications.
        /// </summary>
        private static void FdrThresholdingSpCross(DorleRaParams mqpar, IList<bool> isRecal, int nthreads)
        {
            Dictionary<string, int[]> nameToFileInds = MsmsFileWriting.GetNameMapping(mqpar);
            int[][] fileIndArray = nameToFileInds.Values.ToArray();
            foreach (int[] fileInds in fileIndArray)
            {
                FdrThresholding2SpCross(mqpar, fileInds, isRecal, nthreads);
            }
        }


        /// <summary>
        /// Sorts by ascending PEP and walks the list, counting entries flagged correct and treating
        /// the rest as false, so the FDR at position i is (i + 1 - correct) / correct. It returns
        /// the largest PEP at any position where that FDR is within peptideFdr, not only within an
        /// unbroken leading run. Example: PEPs 0.001, 0.002, 0.01 and 0.02 flagged correct,
        /// correct, false, correct with peptideFdr 0.4 give FDRs 0, 0, 0.5 and 0.33, so 0.02 is
        /// returned.
        /// </summary>
        private static double GetPepThreshVal(double[] peps, bool[] correct, double peptideFdr)
        {
            int n = peps.Length;
            int[] inds = ArrayUtils.Order(peps);
            double nCorrect = 0;
            var usedPeps = new List<double>();
            for (int i = 0; i < n; i++)
            {
                int ind = inds[i];
                if (correct[ind])
                {
                    nCorrect++;
                }
                double nFalse = i + 1 - nCorrect;
                // Before the first correct entry nCorrect is 0 while nFalse is at least 1, so the
                // ratio is positive infinity and fails the test.
                double fdr = nFalse / nCorrect;
                if (fdr <= peptideFdr)
                {
                    usedPeps.Add(peps[ind]);
                }
            }
            // With no passing position, including empty input, the threshold is 0, and
            // ApplyReverseHitThreshold then removes every identification with a non-negative PEP.
            return usedPeps.Count > 0 ? ArrayUtils.Max(usedPeps.ToArray()) : 0;
        }

        /// <summary>
        /// Fills slot i of pepVals and correct for one file, reading either the MS3 or the MS2
        /// identifications of the query type.
        /// </summary>
        private static void GetPepVals(int i, QueryType type, double[][] pepVals, bool[][] correct,
            string filename, bool isMs3Identification)
        {
            RunLayer runLayer = new Run(filename).GetPosLayer();

            if (isMs3Identification)
            {
                pepVals[i] = FindReverseHitThresholdValue(runLayer.GetIdentificationsCrossMs3(type),
                    out correct[i]);
            }
            else
            {
                pepVals[i] = FindReverseHitThresholdValue(runLayer.GetIdentificationsCross(type),
                    out correct[i]);
            }
            
            runLayer.Dispose();
        }

        /// <summary>
        /// Computes one file's threshold into slot i, using the crosslink PSM FDR from the
        /// settings.
        /// </summary>
        private static void FdrThresholdingSpCross1(int i,
            DorleRaParams mqpar, IList<double> pepThreshVals, IList<string> rawFiles)
        {
            RunLayer runLayer = new Run(rawFiles[i]).GetPosLayer();
            pepThreshVals[i] = FindReverseHitThresholdValueSpCross(
                runLayer.GetIdentificationsSpCross(),
                mqpar.psmFdrCrosslink);
            runLayer.Dispose();
        }

        /// <summary>
        /// Same walk as GetPepThreshVal, applied directly to one file's identifications. An empty
        /// file returns 1 rather than 0, so it enters the median in FdrThresholdingSpCross as 1.
        /// Example: if the first-ranked entry is false and the second is correct, the FDRs are
        /// infinity and then 1, so with peptideFdr 0.01 neither PEP counts.
        /// </summary>
        private static double FindReverseHitThresholdValueSpCross(IdentificationsSpCross identifications, double peptideFdr)
        {
            int n = identifications.Count;
            if (n == 0)
            {
                return 1;
            }
            var peps = new double[n];
            var correct = new bool[n];
            for (int i = 0; i < n; i++)
            {
                peps[i] = identifications.GetPeptidesAt(i)[0].Pep;
                correct[i] = identifications.IsHighestScoringCorrect(i);
            }
            int[] inds = ArrayUtils.Order(peps);
            double nCorrect = 0;
            var usedPeps = new List<double>();
            for (int i = 0; i < n; i++)
            {
                int ind = inds[i];
                if (correct[ind])
                {
                    nCorrect++;
                }
                double nFalse = i + 1 - nCorrect;
                double fdr = nFalse / nCorrect;
                if (fdr <= peptideFdr)
                {
                    usedPeps.Add(peps[ind]);
                }
            }
            return usedPeps.Count > 0 ? ArrayUtils.Max(usedPeps.ToArray()) : 0;
        }

        /// <summary>
        /// Returns the top peptide's PEP for each identification, with the matching target flag at
        /// the same index of correct. The threshold itself is derived later by GetPepThreshVal.
        /// </summary>
        private static double[] FindReverseHitThresholdValue(IdentificationsCross identifications, out bool[] correct)
        {
            int n = identifications.Count;
            var peps = new double[n];
            correct = new bool[n];
            for (int i = 0; i < n; i++)
            {
                peps[i] = identifications.GetPeptidesAt(i)[0].Pep;
                correct[i] = identifications.IsHighestScoringCorrect(i);
            }
            return peps;
        }

        /// <summary>
        /// pepThreshVals is the threshold of this file alone and pepThreshVal the pooled one;
        /// perFileThreshold picks which one is applied.
        /// </summary>
        private static void FdrThresholdingNormal2(QueryType type, double pepThreshVals,
            bool perFileThreshold, double pepThreshVal, string filename, bool isMs3Identification)
        {
            RunLayer runLayer = new Run(filename).GetPosLayer();
            if (isMs3Identification)
            {
                ApplyReverseHitThreshold(runLayer.GetIdentificationsCrossMs3(type),
                    perFileThreshold ? pepThreshVals : pepThreshVal);
            }
            else
            {
                ApplyReverseHitThreshold(runLayer.GetIdentificationsCross(type),
                    perFileThreshold ? pepThreshVals : pepThreshVal);
            }
            runLayer.Dispose();
        }

        /// <summary>
        /// Same per-file or pooled choice for the identifications read through
        /// GetIdentificationsSpCross.
        /// </summary>
        private static void FdrThresholdingSpCross2(double pepThreshVals,
            bool perFileThreshold, double pepThreshVal, string filename)
        {
            RunLayer runLayer = new Run(filename).GetPosLayer();
            ApplyReverseHitThresholdSpCross(runLayer.GetIdentificationsSpCross(), perFileThreshold ? pepThreshVals : pepThreshVal);
           
            runLayer.Dispose();
        }

        /// <summary>
        /// Collects score pairs per spectrum key for one query type from every file in parallel,
        /// then merges them and adds the per-file covariance collectors into cc. It returns the
        /// positive per-key counts from DataCollector.GetCounts. When the crosslinker is MS3
        /// cleavable and the type is not Isotope, a second pass adds the MS3 identifications into
        /// the same per-file dictionaries and collectors, so MS2 and MS3 data share keys here.
        /// </summary>
        private static IEnumerable<int> CountPepDataNormal(DorleRaParams mqpar, IList<int> fileInds, QueryType type,
            CovarianceCollectorCross cc, int nthreads)
        {
            bool useDeltaScore = mqpar.useDeltaScore;
            int n = fileInds.Count;
            var dicts = new Dictionary<Ms2KeyCross, DataCollector>[n];
            var ccs = new CovarianceCollectorCross[n];
            for (int i = 0; i < n; i++)
            {
                dicts[i] = new Dictionary<Ms2KeyCross, DataCollector>();
                ccs[i] = new CovarianceCollectorCross();
            }
            // Uses half the threads, at least one: 1 or 2 threads give 1, and 7 give 3.
            var td = new ThreadDistributor(Math.Max(nthreads / 2, 1), fileInds.Count,
                i => CountPepDataNormal1(type, useDeltaScore, dicts[i], ccs[i], mqpar.FilePaths[fileInds[i]],
                    mqpar.HasTims, false))
            { DelayMs = 5 };
            td.Start();
            // The MS3 pass is skipped for Isotope, in line with the fitting and thresholding code,
            // which have no MS3 Isotope set.
            if (!type.Equals(QueryType.Isotope))
            {
                GroupParams[] gps = mqpar.groups;
                GroupParams gp = gps[CrosslinkUtils.GetCrosslinkGroupFirstIndex(gps)];
                CrossLinkingType crossLinkingType = gp.crossLinkingType;
                if (crossLinkingType.Equals(CrossLinkingType.MS3cleavable))
                {
                    td = new ThreadDistributor(Math.Max(nthreads / 2, 1), fileInds.Count,
                        i => CountPepDataNormal1(type, useDeltaScore, dicts[i], ccs[i],
                                mqpar.FilePaths[fileInds[i]],
                                mqpar.HasTims, true))
                        { DelayMs = 5 };
                    td.Start();
                }
            }
            // For each key, the DataCollector from the first dictionary holding that key becomes
            // the merge target. The collectors for that key from later dictionaries are passed to
            // its Add.
            var dict = new Dictionary<Ms2KeyCross, DataCollector>();
            foreach (Dictionary<Ms2KeyCross, DataCollector> d in dicts)
            {
                foreach (KeyValuePair<Ms2KeyCross, DataCollector> pair in d)
                {
                    if (!dict.ContainsKey(pair.Key))
                    {
                        dict.Add(pair.Key, pair.Value);
                    }
                    else
                    {
                        dict[pair.Key].Add(pair.Value);
                    }
                }
            }
            // cc is passed in by the caller and receives every file's collector, so its covariance
            // pools every query type and group counted with it.
            foreach (CovarianceCollectorCross c in ccs)
            {
                cc.Add(c);
            }
            var counts = new List<int>();
            int total = 0, count = 0;
            foreach (Ms2KeyCross key in dict.Keys)
            {
                // Only the second output of GetCounts is used; keys where it is 0 add no entry.
                dict[key].GetCounts(out total, out count);
                if (count > 0)
                {
                    counts.Add(count);
                }
            }
            return counts;
        }

        /// <summary>
        /// Reads one file's MS2 or MS3 identifications of the query type. For each one with a
        /// finite score, it adds (target flag, score, second dimension) to the collector of its key
        /// and (score, second dimension) to cc under the key's identification class. The score is
        /// the delta score when useDeltaScore is set.
        /// </summary>
        private static void CountPepDataNormal1(QueryType type, bool useDeltaScore,
            IDictionary<Ms2KeyCross, DataCollector> dict, CovarianceCollectorCross cc, string filename,
            bool hasTims, bool isMs3Identification)
        {
            RunLayer runLayer = new Run(filename).GetPosLayer();
            IdentificationsCross identifications = isMs3Identification
                ? runLayer.GetIdentificationsCrossMs3(type)
                : runLayer.GetIdentificationsCross(type);
            // A run without a raw file layer throws here, before any identification is counted.
            RawFileLayer rfl = new Run(filename).GetPosLayer().RawFileLayer ?? throw new ArgumentNullException("new Run(filename).GetPosLayer().RawFileLayer");
            // A missing identification set adds nothing, but both layers are still disposed.
            if (identifications != null)
            {
                int n = identifications.Count;
                for (int i = 0; i < n; i++)
                {
                    bool isCorrect = identifications.IsHighestScoringCorrect(i);
                    double score = useDeltaScore
                        ? identifications.GetDeltaScore(i)
                        : identifications.GetHighestScore(i);
                    double score2 = identifications.GetSecondDimension(i);
                    // NaN or infinite scores are skipped before the key is built, so they reach
                    // neither the key collector nor cc.
                    if (Double.IsNaN(score) || Double.IsInfinity(score))
                    {
                        continue;
                    }
                    int scanNum = identifications.ScanNumbers[i];
                    Ms2KeyCross key = GetMs2KeyCross(rfl, identifications, hasTims,
                        isMs3Identification, scanNum,
                        i);
                    if (key == null)
                    {
                        continue;
                    }
                    if (!dict.ContainsKey(key))
                    {
                        dict.Add(key, new DataCollector());
                    }
                    dict[key].Add(isCorrect, score, score2);
                    // cc is filled alongside the key collector but groups score pairs by
                    // identification class rather than by key.
                    cc.Add(score, score2, key.IdentificationClass);
                }
            }
            rfl.Dispose();
            runLayer.Dispose();
        }

        /// <summary>
        /// Fits PEPs for one query type over the given files. It collects score data per key in
        /// parallel, merges it, fits one BayesianInversion2D per key, writes the new PEPs, adjusts
        /// them by modification and cleavage counts, and returns the resulting limit PEP from
        /// GetLimitPep.
        /// </summary>
        private static double CalcPepNormal(DorleRaParams mqpar, IList<int> fileInds, QueryType type,
            int nthreads, int ndata,
            CovarianceCollectorCross cc, bool doesSpCrosslinkSearch, double[,] cov, bool isMs3Identification)
        {
            bool useDeltaScore = mqpar.useDeltaScore;
            var dict = new Dictionary<Ms2KeyCross, DataCollector>();
            var dicts = new Dictionary<Ms2KeyCross, DataCollector>[fileInds.Count];
            for (int i = 0; i < fileInds.Count; i++)
            {
                dicts[i] = new Dictionary<Ms2KeyCross, DataCollector>();
            }
            ThreadDistributor td;
            if (!doesSpCrosslinkSearch)
            {
                td = new ThreadDistributor(nthreads, fileInds.Count,
                    i => PepCalc(type, useDeltaScore, dicts[i],
                        mqpar.FilePaths[fileInds[i]], mqpar.HasTims, isMs3Identification));
                td.Start();
            }
            else
            {
                td = new ThreadDistributor(nthreads, fileInds.Count,
                    i => PepCalcSpCross1(useDeltaScore, dicts[i], mqpar.FilePaths[fileInds[i]],
                        mqpar.HasTims));
                td.Start();
            }

            foreach (Dictionary<Ms2KeyCross, DataCollector> d in dicts)
            {
                foreach (KeyValuePair<Ms2KeyCross, DataCollector> pair in d)
                {
                    if (!dict.ContainsKey(pair.Key))
                    {
                        dict.Add(pair.Key, pair.Value);
                    }
                    else
                    {
                        dict[pair.Key].Add(pair.Value);
                    }
                }
            }
            // With nothing collected there is no model to apply; the stored PEPs are left as they
            // are and 1 is returned as the limit.
            if (dict.Count == 0)
            {
                return 1;
            }
            var inversions = new Dictionary<Ms2KeyCross, BayesianInversion2D>();
            foreach (Ms2KeyCross key in dict.Keys)
            {
                // On the collected-covariance path, cov is replaced by cc's covariance for the
                // key's identification class, so keys of different classes use different
                // covariances. On the other path the passed cov serves every key.
                if (!doesSpCrosslinkSearch)
                {
                    cov = cc.GetCovariance(key.IdentificationClass);
                }
                inversions.Add(key, dict[key].GetResult(nthreads, ndata, cov, Utils.BuildType.debug));
            }

            // PEPs are written only after every key's model is fitted, since one file can hold
            // identifications of several keys.
            td = new ThreadDistributor(nthreads, fileInds.Count,
                j => SetPep1(mqpar.useDeltaScore, type, inversions, mqpar.FilePaths[fileInds[j]],
                    mqpar.HasTims, doesSpCrosslinkSearch, isMs3Identification));
            td.Start();

            // The PEPs written by SetPep1 must be on disk before CorrectNmodsNcleave reads them,
            // and GetLimitPep must read the corrected values, so these steps keep this order.
            CorrectNmodsNcleave(mqpar, fileInds, type, nthreads, doesSpCrosslinkSearch, isMs3Identification);
            return GetLimitPep(mqpar, fileInds, type, nthreads, doesSpCrosslinkSearch, isMs3Identification);
        }

        /// <summary>
        /// Opens the run twice, once for the identifications and once for the raw file metadata. It
        /// sets the PEPs of one file and disposes both layers. The GetIdentificationsSpCross path
        /// passes false as the MS3 flag.
        /// </summary>
        private static void SetPep1(bool useDeltaScore, QueryType type, IDictionary<Ms2KeyCross, BayesianInversion2D> inversions,
            string filename, bool hasTims, bool doesSpCrosslinkSearch, bool isMs3Identification)
        {
            RunLayer runLayer = new Run(filename).GetPosLayer();
            RawFileLayer rfl = new Run(filename).GetPosLayer().RawFileLayer;
            if (doesSpCrosslinkSearch)
            {
                IdentificationsSpCross identifications = runLayer.GetIdentificationsSpCross();
                SetPepSpCross(rfl, identifications, inversions, useDeltaScore, hasTims, false);
            }
            else
            {
                IdentificationsCross identifications = isMs3Identification
                    ? runLayer.GetIdentificationsCrossMs3(type)
                    : runLayer.GetIdentificationsCross(type);
                SetPep(rfl, identifications, inversions, useDeltaScore, hasTims, isMs3Identification);
            }
            rfl.Dispose();
            runLayer.Dispose();
        }

        /// <summary>
        /// Same collection as CountPepDataNormal1, without the covariance step, used when fitting
        /// PEPs.
        /// </summary>
        private static void PepCalc(QueryType type, bool useDeltaScore,
            IDictionary<Ms2KeyCross, DataCollector> dict,
            string filename, bool hasTims, bool isMs3Identification)
        {
            RunLayer runLayer = new Run(filename).GetPosLayer();
            IdentificationsCross identifications = isMs3Identification ? runLayer.GetIdentificationsCrossMs3(type) : runLayer.GetIdentificationsCross(type);
            RawFileLayer rfl = new Run(filename).GetPosLayer().RawFileLayer;
            for (int i = 0; i < identifications.Count; i++)
            {
                bool isCorrect = identifications.IsHighestScoringCorrect(i);
                double score = useDeltaScore
                    ? identifications.GetDeltaScore(i)
                    : identifications.GetHighestScore(i);
                double score2 = identifications.GetSecondDimension(i);
                if (Double.IsNaN(score) || Double.IsInfinity(score))
                {
                    continue;
                }
                int scanNum = identifications.ScanNumbers[i];
                Ms2KeyCross key = GetMs2KeyCross(rfl, identifications, hasTims,
                    isMs3Identification, scanNum,
                    i);
                if (key == null)
                {
                    continue;
                }
                if (!dict.ContainsKey(key))
                {
                    dict.Add(key, new DataCollector());
                }
                dict[key].Add(isCorrect, score, score2);
            }

            runLayer.Dispose();
            rfl.Dispose();
        }

        /// <summary>
        /// Collection for the identifications read through GetIdentificationsSpCross. It builds the
        /// key inline from MS2 metadata only, with the same fixed key for TIMS data.
        /// </summary>
        private static void PepCalcSpCross1(bool useDeltaScore,
            IDictionary<Ms2KeyCross, DataCollector> dict,
            string filename, bool hasTims)
        {
            RunLayer runLayer = new Run(filename).GetPosLayer();
            IdentificationsSpCross identifications = runLayer.GetIdentificationsSpCross();
            RawFileLayer rfl = new Run(filename).GetPosLayer().RawFileLayer;
            for (int i = 0; i < identifications.Count; i++)
            {
                bool isCorrect = identifications.IsHighestScoringCorrect(i);
                double score = useDeltaScore
                    ? identifications.GetDeltaScore(i)
                    : identifications.GetHighestScore(i);
                double score2 = identifications.GetSecondDimension(i);
                if (Double.IsNaN(score) || Double.IsInfinity(score))
                {
                    continue;
                }
                int scanNum = identifications.ScanNumbers[i];
                Ms2KeyCross key;
                if (hasTims)
                {
                    key = new Ms2KeyCross(MassAnalyzerEnum.FTMS, FragmentationTypeEnum.Hcd, SignalType.Profile,
                        identifications.GetCrosslinkIdentificationType(i));
                }
                else
                {
                    int ms2Ind = rfl.GetMs2IndexFromScanNumber(scanNum);
                    if (ms2Ind < 0)
                    {
                        continue;
                    }
                    key = new Ms2KeyCross(rfl.GetMs2MassAnalyzer(ms2Ind),
                        rfl.GetMs2FragmentationType(ms2Ind),
                        rfl.HasMs2Profile(ms2Ind)
                            ? SignalType.Profile
                            : SignalType.Centroid, identifications.GetCrosslinkIdentificationType(i));
                }
                if (!dict.ContainsKey(key))
                {
                    dict.Add(key, new DataCollector());
                }
                dict[key].Add(isCorrect, score, score2);
            }

            runLayer.Dispose();
            rfl.Dispose();
        }

        /// <summary>
        /// Corrects PEPs by modification and cleavage category in two parallel passes over the
        /// files. The first pass gathers each identification's PEP, target flag and category tuple.
        /// These are concatenated in file order and fed to one PepCorrectionCombined. The second
        /// pass rereads each file and replaces every PEP with the combined model's value for its
        /// tuple. The model needs all files before any PEP changes, hence the split.
        /// </summary>
        private static void CorrectNmodsNcleave(DorleRaParams mqpar, IList<int> fileInds,
            QueryType type, int nthreads, bool doesSearchSpCrosslink, bool isMs3Identification)
        {
            int n = fileInds.Count;
            var corrects = new List<bool>[n];
            var peps = new List<double>[n];
            var nmodsNCleaves = new List<Tuple<ModificationKey, short, short, byte, bool>>[n];
            for (int i = 0; i < n; i++)
            {
                corrects[i] = new List<bool>();
                peps[i] = new List<double>();
                nmodsNCleaves[i] = new List<Tuple<ModificationKey, short, short, byte, bool>>();
            }
            if (!doesSearchSpCrosslink)
            {
                var td = new ThreadDistributor(nthreads, n, j => Correct1(type, corrects[j], peps[j], nmodsNCleaves[j], mqpar.GetGroupParamsForFile(fileInds[j]), mqpar.independentEnzymes, mqpar.FilePaths[fileInds[j]], mqpar.mutatedPeptidesSeparately, mqpar.proteogenomicPeptidesSeparately, isMs3Identification));
                td.Start();
            }
            else
            {
                var td = new ThreadDistributor(nthreads, n, j => CorrectSpCross1(corrects[j], peps[j], nmodsNCleaves[j], mqpar.GetGroupParamsForFile(fileInds[j]), mqpar.independentEnzymes, mqpar.FilePaths[fileInds[j]], mqpar.mutatedPeptidesSeparately, mqpar.proteogenomicPeptidesSeparately));
                td.Start();
            }

            var correct = new List<bool>();
            var pep = new List<double>();
            var nmodsNCleave = new List<Tuple<ModificationKey, short, short, byte, bool>>();
            foreach (List<bool> c in corrects)
            {
                correct.AddRange(c);
            }
            foreach (List<double> q in peps)
            {
                pep.AddRange(q);
            }
            foreach (List<Tuple<ModificationKey, short, short, byte, bool>> c in nmodsNCleaves)
            {
                nmodsNCleave.AddRange(c);
            }
            // The three pooled lists stay index-aligned, because each is concatenated from its
            // per-file lists in the same file order.
            var pc = new PepCorrectionCombined(pep, correct, nmodsNCleave);
            if (!doesSearchSpCrosslink)
            {
                var td = new ThreadDistributor(nthreads, n, j => Correct2(type, pc, mqpar.GetGroupParamsForFile(fileInds[j]), mqpar.independentEnzymes, mqpar.FilePaths[fileInds[j]], mqpar.mutatedPeptidesSeparately, mqpar.proteogenomicPeptidesSeparately, isMs3Identification));
                td.Start();
            }
            else
            {
                var td = new ThreadDistributor(nthreads, n, j => CorrectSpCross2(pc, mqpar.GetGroupParamsForFile(fileInds[j]), mqpar.independentEnzymes, mqpar.FilePaths[fileInds[j]], mqpar.mutatedPeptidesSeparately, mqpar.proteogenomicPeptidesSeparately));
                td.Start();
            }
        }

        /// <summary>
        /// Gathers the PEP, target flag and category tuple of each identification in one file. The
        /// tuple holds the modification key, the cleavage count, the charge, the mutation flag (0
        /// unless mutated peptides are separated) and the proteogenomic flag (false unless
        /// proteogenomic peptides are separated).
        /// </summary>
        private static void Correct1(QueryType type, ICollection<bool> correcty, ICollection<double> peps,
            ICollection<Tuple<ModificationKey, short, short, byte, bool>> nmodsNCleaves, GroupParams gp,
            bool independentEnzymes, string filename, bool mutatedPeptidesSeparately,
            bool proteogenomicPeptidesSeparately, bool isMs3Identification)
        {
            RunLayer runLayer = new Run(filename).GetPosLayer();

            IdentificationsCross identifications = isMs3Identification
                ? runLayer.GetIdentificationsCrossMs3(type)
                : runLayer.GetIdentificationsCross(type);

            int n = identifications.Count;
            EnzymeMode enzymeMode = gp.enzymeMode;
            Enzyme[] enzymes = Tables.ToEnzymes(gp.enzymes);
            for (int i = 0; i < n; i++)
            {
                AndromedaPeptide pp = identifications.GetPeptidesAt(i)[0];
                short ncleave;
                // With a specific enzyme, the cleavage count is the sum of GetNcleave over both
                // linked peptides. Example: counts of 1 for the first peptide and 2 for the second
                // give 3. A single peptide uses its own count, and any other enzyme mode gives 0.
                if (enzymeMode == EnzymeMode.Specific)
                {
                    bool pseudo = false;
                    ncleave = (short)DigestionUtil.GetNcleave(enzymes, independentEnzymes,
                        pp.Peptide1.Sequence,
                        out pseudo);
                    if (pp.Peptide2 != null)
                    {
                        ncleave += (short)DigestionUtil.GetNcleave(enzymes, independentEnzymes,
                            pp.Peptide2.Sequence,
                            out pseudo);
                    }
                }
                else
                {
                    ncleave = 0;
                }
                double pep = pp.Pep;
                peps.Add(pep);
                ModificationKey key = identifications.GetMods(i);
                nmodsNCleaves.Add(
                    new Tuple<ModificationKey, short, short, byte, bool>(
                        key, ncleave,
                        (short)pp.Charge,
                        mutatedPeptidesSeparately ? pp.IsAlwaysMutated : (byte)0,
                        proteogenomicPeptidesSeparately && pp.Proteogenomic
                    ));
                bool isCorrect = identifications.IsHighestScoringCorrect(i);
                correcty.Add(isCorrect);
            }
            runLayer.Dispose();
        }

        /// <summary>
        /// Same gathering for the identifications read through GetIdentificationsSpCross.
        /// </summary>
        private static void CorrectSpCross1(ICollection<bool> correcty, ICollection<double> peps,
            ICollection<Tuple<ModificationKey, short, short, byte, bool>> nmodsNCleaves, GroupParams gp,
            bool independentEnzymes, string filename, bool mutatedPeptidesSeparately, bool proteogenomicPeptidesSeparately)
        {
            RunLayer runLayer = new Run(filename).GetPosLayer();

            IdentificationsSpCross identifications = runLayer.GetIdentificationsSpCross();

            int n = identifications.Count;
            EnzymeMode enzymeMode = gp.enzymeMode;
            Enzyme[] enzymes = Tables.ToEnzymes(gp.enzymes);
            for (int i = 0; i < n; i++)
            {
                AndromedaPeptide pp = identifications.GetPeptidesAt(i)[0];
                short ncleave;
                if (enzymeMode == EnzymeMode.Specific)
                {
                    bool pseudo = false;
                    ncleave = (short)DigestionUtil.GetNcleave(enzymes, independentEnzymes,
                        pp.Peptide1.Sequence,
                        out pseudo);
                    if (pp.Peptide2 != null)
                    {
                        ncleave += (short)DigestionUtil.GetNcleave(enzymes, independentEnzymes,
                            pp.Peptide2.Sequence,
                            out pseudo);
                    }
                }
                else
                {
                    ncleave = 0;
                }
                double pep = pp.Pep;
                peps.Add(pep);
                ModificationKey key = identifications.GetMods(i);
                nmodsNCleaves.Add(
                    new Tuple<ModificationKey, short, short, byte, bool>(
                        key, ncleave,
                        (short)pp.Charge,
                        mutatedPeptidesSeparately ? pp.IsAlwaysMutated : (byte)0,
                        proteogenomicPeptidesSeparately && pp.Proteogenomic
                    ));
                bool isCorrect = identifications.IsHighestScoringCorrect(i);
                correcty.Add(isCorrect);
            }
            runLayer.Dispose();
        }

        /// <summary>
        /// Applies the combined correction to one file. The tuple is built exactly as in Correct1,
        /// so each identification falls in the category it was counted in. When the enzyme mode is
        /// not specific, the file is neither changed nor written.
        /// </summary>
        private static void Correct2(QueryType type, PepCorrectionCombined pc, GroupParams gp, bool independentEnzymes,
            string filename, bool mutatedPeptidesSeparately, bool proteogenomicPeptidesSeparately, bool isMs3Identification)
        {
            RunLayer runLayer = new Run(filename).GetPosLayer();

            IdentificationsCross identifications = isMs3Identification
                ? runLayer.GetIdentificationsCrossMs3(type)
                : runLayer.GetIdentificationsCross(type);

            EnzymeMode enzymeMode = gp.enzymeMode;
            if (enzymeMode != EnzymeMode.Specific)
            {
                runLayer.Dispose();
                return;
            }
            Enzyme[] enzymes = Tables.ToEnzymes(gp.enzymes);
            for (int i = 0; i < identifications.Count; i++)
            {
                AndromedaPeptide pp = identifications.GetPeptidesAt(i)[0];
                double pep = pp.Pep;
                short ncleave;
                if (enzymeMode == EnzymeMode.Specific)
                {
                    bool pseudo = false;
                    ncleave = (short)DigestionUtil.GetNcleave(enzymes, independentEnzymes,
                        pp.Peptide1.Sequence,
                        out pseudo);
                    if (pp.Peptide2 != null)
                    {
                        ncleave += (short)DigestionUtil.GetNcleave(enzymes, independentEnzymes,
                            pp.Peptide2.Sequence,
                            out pseudo);
                    }
                }
                else
                {
                    ncleave = 0;
                }
                ModificationKey key = identifications.GetMods(i);
                pp.Pep = pc.CorrectPep(pep, new Tuple<ModificationKey, short, short, byte, bool>(key, ncleave,
                    (short)pp.Charge, mutatedPeptidesSeparately ? pp.IsAlwaysMutated : (byte)0, proteogenomicPeptidesSeparately && pp.Proteogenomic));
            }
            identifications.Write();
            runLayer.Dispose();
        }

        /// <summary>
        /// Same correction for the identifications read through GetIdentificationsSpCross, with the
        /// same early return for non-specific enzyme modes.
        /// </summary>
        private static void CorrectSpCross2(PepCorrectionCombined pc, GroupParams gp, bool independentEnzymes,
            string filename, bool mutatedPeptidesSeparately, bool proteogenomicPeptidesSeparately)
        {
            RunLayer runLayer = new Run(filename).GetPosLayer();

            IdentificationsSpCross identifications = runLayer.GetIdentificationsSpCross();

            EnzymeMode enzymeMode = gp.enzymeMode;
            if (enzymeMode != EnzymeMode.Specific)
            {
                runLayer.Dispose();
                return;
            }
            Enzyme[] enzymes = Tables.ToEnzymes(gp.enzymes);
            for (int i = 0; i < identifications.Count; i++)
            {
                AndromedaPeptide pp = identifications.GetPeptidesAt(i)[0];
                double pep = pp.Pep;
                short ncleave;
                if (enzymeMode == EnzymeMode.Specific)
                {
                    bool pseudo = false;
                    ncleave = (short)DigestionUtil.GetNcleave(enzymes, independentEnzymes,
                        pp.Peptide1.Sequence,
                        out pseudo);
                    if (pp.Peptide2 != null)
                    {
                        ncleave += (short)DigestionUtil.GetNcleave(enzymes, independentEnzymes,
                            pp.Peptide2.Sequence,
                            out pseudo);
                    }
                }
                else
                {
                    ncleave = 0;
                }
                ModificationKey key = identifications.GetMods(i);
                pp.Pep = pc.CorrectPep(pep, new Tuple<ModificationKey, short, short, byte, bool>(key, ncleave,
                    (short)pp.Charge, mutatedPeptidesSeparately ? pp.IsAlwaysMutated : (byte)0, proteogenomicPeptidesSeparately && pp.Proteogenomic));
            }
            identifications.Write();
            runLayer.Dispose();
        }

        /// <summary>
        /// Pools PEPs and target flags over the given files and sorts them by ascending PEP. It
        /// returns the PEP at which entries not flagged correct first reach 1% of the correct ones.
        /// The test applies only where the next PEP is larger or at the end, so tied PEPs are never
        /// split. Returns 1 when there is no identification.
        /// </summary>
        public static double GetLimitPep(BasicParams mqpar, IList<int> fileInds,
            QueryType type, int nthreads, bool doesSpCrossSearch, bool isMs3Identification)
        {
            int n = fileInds.Count;
            var corrects = new List<bool>[n];
            var peps = new List<double>[n];
            for (int i = 0; i < n; i++)
            {
                corrects[i] = new List<bool>();
                peps[i] = new List<double>();
            }
            if (!doesSpCrossSearch)
            {
                var td = new ThreadDistributor(nthreads, n, j => GetLimitPep1(type, corrects[j], peps[j], mqpar.FilePaths[fileInds[j]], isMs3Identification));
                td.Start();
            }
            else
            {
                var td = new ThreadDistributor(nthreads, fileInds.Count, j => GetLimitPepSp1(corrects[j], peps[j], mqpar.FilePaths[fileInds[j]]));
                td.Start();
            }
            var correct = new List<bool>();
            var pep = new List<double>();
            foreach (List<bool> b in corrects)
            {
                correct.AddRange(b);
            }
            foreach (List<double> d in peps)
            {
                pep.AddRange(d);
            }
            if (correct.Count == 0)
            {
                return 1;
            }

            int[] inds = ArrayUtils.Order(pep);
            double nPos = 0;
            double nNeg = 0;
            double pepThresh = double.NaN;
            for (int i = 0; i < inds.Length; i++)
            {
                int ind = inds[i];
                // indNext is -1 at the last position, which lets the tie test pass there.
                int indNext = i < inds.Length - 1 ? inds[i + 1] : -1;
                if (correct[ind])
                {
                    nPos++;
                }
                else
                {
                    nNeg++;
                }
                // Example: 150 correct entries followed by entries not flagged correct need nNeg
                // of at least 1.5. The second such entry therefore stops the walk, and its PEP is
                // returned if the next PEP differs. An entry not flagged correct at the very start
                // meets the test at once, since 0.01 × 0 is 0.
                if ((indNext < 0 || pep[indNext] - pep[ind] > 0) && nNeg >= 0.01 * nPos)
                {
                    return pep[ind];
                }
            }
            // Reached only when the test never held, as when every entry is correct; the largest
            // PEP is then the limit.
            if (double.IsNaN(pepThresh))
            {
                pepThresh = pep[inds[inds.Length - 1]];
            }
            return pepThresh;
        }

        /// <summary>
        /// Collects one file's PEPs and target flags into the lists for its slot.
        /// </summary>
        private static void GetLimitPep1(QueryType type, ICollection<bool> correcty,
            ICollection<double> peps, string filename, bool isMs3Identification)
        {
            RunLayer runLayer = new Run(filename).GetPosLayer();

            IdentificationsCross identifications = isMs3Identification ? runLayer.GetIdentificationsCrossMs3(type) : runLayer.GetIdentificationsCross(type);

            int n = identifications.Count;
            for (int i = 0; i < n; i++)
            {
                AndromedaPeptide pp = identifications.GetPeptidesAt(i)[0];
                bool isCorrect = identifications.IsHighestScoringCorrect(i);
                double pep = pp.Pep;
                peps.Add(pep);
                correcty.Add(isCorrect);
            }
            runLayer.Dispose();
        }

        /// <summary>
        /// Same collection for the identifications read through GetIdentificationsSpCross.
        /// </summary>
        private static void GetLimitPepSp1(ICollection<bool> correcty,
            ICollection<double> peps, string filename)
        {
            RunLayer runLayer = new Run(filename).GetPosLayer();

            IdentificationsSpCross identifications = runLayer.GetIdentificationsSpCross();

            int n = identifications.Count;
            for (int i = 0; i < n; i++)
            {
                AndromedaPeptide pp = identifications.GetPeptidesAt(i)[0];
                bool isCorrect = identifications.IsHighestScoringCorrect(i);
                double pep = pp.Pep;
                peps.Add(pep);
                correcty.Add(isCorrect);
            }
            runLayer.Dispose();
        }

        /// <summary>
        /// Fits every query set in a fixed order, each tuple holding (limit PEP, files, query type,
        /// MS3 flag). It scales every set after the first so that its limit equals the first set's
        /// limit, and returns that first limit. The first set is the recalibrated MS2 Multiplet set
        /// when recalibrated files exist, otherwise the other files' MS2 Multiplet set. Each fit
        /// runs as its tuple is built, so fitting follows the list order.
        /// </summary>
        private static double CalcPepNormal(DorleRaParams mqpar, IList<int> recalFiles, IList<int> nonRecalFiles, int nthreads,
            int ndata, CovarianceCollectorCross cc)
        {
            GroupParams[] gps = mqpar.groups;
            GroupParams gp = gps[CrosslinkUtils.GetCrosslinkGroupFirstIndex(gps)];
            CrossLinkingType crossLinkingType = gp.crossLinkingType;
            var actions = new List<Tuple<double, IList<int>, QueryType, bool>>();
            if (recalFiles.Count > 0)
            {
                actions.Add(new Tuple<double, IList<int>, QueryType, bool>(
                    CalcPepNormal(mqpar, recalFiles, QueryType.Multiplet, nthreads, ndata, cc, false, null,
                        false), recalFiles, QueryType.Multiplet, false));
                if (crossLinkingType == CrossLinkingType.MS3cleavable) {
                        actions.Add(new Tuple<double, IList<int>, QueryType, bool>(
                            CalcPepNormal(mqpar, recalFiles, QueryType.Multiplet, nthreads, ndata, cc, false, null,
                                true), recalFiles, QueryType.Multiplet, true));
                    }
                actions.Add(new Tuple<double, IList<int>, QueryType, bool>(
                    CalcPepNormal(mqpar, recalFiles , QueryType.Isotope, nthreads, ndata, cc, false, null,
                        false), recalFiles, QueryType.Isotope, false));
            }
            if (nonRecalFiles.Count > 0)
            {
                actions.Add(new Tuple<double, IList<int>, QueryType, bool>(CalcPepNormal(mqpar, nonRecalFiles,
                    QueryType.Multiplet, nthreads, ndata, cc, false, null, false), nonRecalFiles, QueryType.Multiplet, false));
                if (crossLinkingType == CrossLinkingType.MS3cleavable) {
                    actions.Add(new Tuple<double, IList<int>, QueryType, bool>(
                        CalcPepNormal(mqpar, nonRecalFiles, QueryType.Multiplet, nthreads, ndata, cc, false, null,
                            true), nonRecalFiles, QueryType.Multiplet, true));
                }
                actions.Add(new Tuple<double, IList<int>, QueryType, bool>(CalcPepNormal(mqpar, nonRecalFiles,
                    QueryType.Isotope, nthreads, ndata, cc, false, null, false), nonRecalFiles, QueryType.Isotope, false));
            }
            // The Peak sets are fitted over every file of the parameters, not only over this
            // group's two lists.
            IList<int> totalInds = ArrayUtils.ConsecutiveInts(mqpar.FilePaths.Length);
            actions.Add(new Tuple<double, IList<int>, QueryType, bool>(CalcPepNormal(mqpar, totalInds,
                QueryType.Peak, nthreads, ndata, cc, false, null, false), totalInds, QueryType.Peak, false));
            if (crossLinkingType == CrossLinkingType.MS3cleavable)
            {
                actions.Add(new Tuple<double, IList<int>, QueryType, bool>(CalcPepNormal(mqpar, totalInds,
                    QueryType.Peak, nthreads, ndata, cc, false, null, true), totalInds, QueryType.Peak, true));
            }
            // Example: a reference limit of 0.02 and an Isotope limit of 0.04 multiply that set's
            // PEPs by 0.5. A set whose fit found no data has limit 1, so its factor equals the
            // reference limit.
            for (int i = 1; i < actions.Count; i++)
            {
                CorrectPep(mqpar, actions[i].Item2, actions[i].Item3, actions[0].Item1 / actions[i].Item1, nthreads,
                    actions[i].Item4);
            }
            return actions[0].Item1;
        }

        /// <summary>
        /// Fits only the Multiplet set for the identifications read through
        /// GetIdentificationsSpCross, using the fixed covariance and taking recalibrated files
        /// first. It scales the other list so that its limit matches the first.
        /// </summary>
        private static double CalcPepSp(DorleRaParams mqpar, IList<int> recalFiles, IList<int> nonRecalFiles, int nthreads,
            int ndata, double[,] cov)
        {
            var actions = new List<Tuple<double, IList<int>>>();
            if (recalFiles.Count > 0)
            {
                actions.Add(new Tuple<double, IList<int>>(CalcPepNormal(mqpar, recalFiles, QueryType.Multiplet, nthreads, ndata, null, true, cov, false),recalFiles));
            }
            if (nonRecalFiles.Count > 0)
            {
                actions.Add(new Tuple<double, IList<int>>(CalcPepNormal(mqpar, nonRecalFiles, QueryType.Multiplet, nthreads, ndata, null, true, cov, false), nonRecalFiles));
            }
            for (int i = 1; i < actions.Count; i++)
            {
                CorrectPepSpCross(mqpar, actions[i].Item2, actions[0].Item1 / actions[i].Item1, nthreads);
            }
            return actions[0].Item1;
        }

        /// <summary>
        /// Counts data per key for the Multiplet and Isotope sets of each list, and for the Peak
        /// set over every file of the parameters. It returns the median of all positive per-key
        /// counts. With no counts it returns int.MinValue, which the caller's positive filter
        /// drops.
        /// </summary>
        private static int CountPepDataNormal(DorleRaParams mqpar, IList<int> recalFiles, IList<int> nonRecalFiles,
            CovarianceCollectorCross cc, int nthreads)
        {
            var ndataList = new List<int>();
            if (recalFiles.Count > 0)
            {
                ndataList.AddRange(CountPepDataNormal(mqpar, recalFiles, QueryType.Multiplet, cc, nthreads));
                ndataList.AddRange(CountPepDataNormal(mqpar, recalFiles, QueryType.Isotope, cc, nthreads));
            }
            IList<int> totalInds = ArrayUtils.ConsecutiveInts(mqpar.FilePaths.Length);
            ndataList.AddRange(CountPepDataNormal(mqpar, totalInds, QueryType.Peak, cc,
                nthreads));
            if (nonRecalFiles.Count > 0)
            {
                ndataList.AddRange(CountPepDataNormal(mqpar, nonRecalFiles, QueryType.Multiplet, cc, nthreads));
                ndataList.AddRange(CountPepDataNormal(mqpar, nonRecalFiles, QueryType.Isotope, cc, nthreads));
            }
            if (ndataList.Count == 0)
            {
                return int.MinValue;
            }
            return (int)Math.Round(ArrayUtils.Median(ndataList));
        }

        /// <summary>
        /// Scales the PEPs of one query set in every given file by factor, one file per task.
        /// </summary>
        private static void CorrectPep(DorleRaParams mqpar, IList<int> fileInds, QueryType type, double factor, int nthreads, bool isMs3Identification)
        {
            var td = new ThreadDistributor(nthreads, fileInds.Count,
                j => CorrectPep1(type, factor, mqpar.FilePaths[fileInds[j]], isMs3Identification));
            td.Start();
        }

        private static void CorrectPepSpCross(DorleRaParams mqpar, IList<int> fileInds, double factor, int nthreads)
        {
            var td = new ThreadDistributor(nthreads, fileInds.Count,
                j => CorrectPepSpCross1(factor, mqpar.FilePaths[fileInds[j]]));
            td.Start();
        }

        /// <summary>
        /// Multiplies each top peptide's PEP by factor and writes the set back. The product is not
        /// capped, so 0.8 scaled by 2 becomes 1.6.
        /// </summary>
        private static void CorrectPep1(QueryType type, double factor, string filename, bool isMs3Identification)
        {
            RunLayer runLayer = new Run(filename).GetPosLayer();

            IdentificationsCross identifications = isMs3Identification ? runLayer.GetIdentificationsCrossMs3(type) : runLayer.GetIdentificationsCross(type);

            int n = identifications.Count;
            for (int i = 0; i < n; i++)
            {
                AndromedaPeptide pp = identifications.GetPeptidesAt(i)[0];
                double pep = pp.Pep;
                pp.Pep = pep * factor;
            }
            identifications.Write();
            runLayer.Dispose();
        }

        /// <summary>
        /// Same scaling for the identifications read through GetIdentificationsSpCross.
        /// </summary>
        private static void CorrectPepSpCross1(double factor, string filename)
        {
            RunLayer runLayer = new Run(filename).GetPosLayer();

            IdentificationsSpCross identifications = runLayer.GetIdentificationsSpCross();

            int n = identifications.Count;
            for (int i = 0; i < n; i++)
            {
                AndromedaPeptide pp = identifications.GetPeptidesAt(i)[0];
                double pep = pp.Pep;
                pp.Pep = pep * factor;
            }
            identifications.Write();
            runLayer.Dispose();
        }

        /// <summary>
        /// Counts over every file of the parameters, with each task writing only its own slots,
        /// then adds the sums to the caller's totals.
        /// </summary>
        private static void CountPep(DorleRaParams mqpar, QueryType type, ref double sumPep, ref double count, double pepLimit, int nthreads, bool isMs3Identification)
        {
            int n = mqpar.FilePaths.Length;
            var sumPeps = new double[n];
            var counts = new double[n];
            var td = new ThreadDistributor(nthreads, n,
                j => CountPep1(type, out sumPeps[j], out counts[j], pepLimit, mqpar.FilePaths[j], isMs3Identification));
            td.Start();
            sumPep += ArrayUtils.Sum(sumPeps);
            count += ArrayUtils.Sum(counts);
        }

        /// <summary>
        /// The comparison includes the limit itself: with a limit of 0.05, a PEP of exactly 0.05 is
        /// summed and counted.
        /// </summary>
        private static void CountPep1(QueryType type, out double sumPep, out double count, double pepLimit,
            string filename, bool isMs3Identification)
        {
            RunLayer runLayer = new Run(filename).GetPosLayer();

            IdentificationsCross identifications = isMs3Identification
                ? runLayer.GetIdentificationsCrossMs3(type)
                : runLayer.GetIdentificationsCross(type);

            int n = identifications.Count;
            sumPep = 0;
            count = 0;
            for (int i = 0; i < n; i++)
            {
                AndromedaPeptide pp = identifications.GetPeptidesAt(i)[0];
                double pep = pp.Pep;
                if (pep <= pepLimit)
                {
                    sumPep += pep;
                    count += 1;
                }
            }
            runLayer.Dispose();
        }

        /// <summary>
        /// Thresholds the Multiplet and Isotope sets of each list separately, then the Peak set
        /// over both lists together. MS3 Multiplet and Peak sets are added for MS3 cleavable
        /// crosslinkers. The query sets match those fitted in CalcPepNormal, but the Peak set here
        /// covers only this group's files.
        /// </summary>
        private static void FdrThresholdingNormal(DorleRaParams mqpar, IList<int> recalFiles, IList<int> nonRecalFiles,
            bool perFileThreshold, int nthreads)
        {
            GroupParams[] gps = mqpar.groups;
            GroupParams gp = gps[CrosslinkUtils.GetCrosslinkGroupFirstIndex(gps)];
            CrossLinkingType crossLinkingType = gp.crossLinkingType;
            if (recalFiles.Count > 0)
            {
                FdrThresholdingNormal(mqpar, recalFiles, QueryType.Multiplet, perFileThreshold, nthreads, false);
                if (crossLinkingType.Equals(CrossLinkingType.MS3cleavable))
                {
                    FdrThresholdingNormal(mqpar, recalFiles, QueryType.Multiplet, perFileThreshold, nthreads, true);
                }
                FdrThresholdingNormal(mqpar, recalFiles, QueryType.Isotope, perFileThreshold, nthreads, false);
            }
            if (nonRecalFiles.Count > 0)
            {
                FdrThresholdingNormal(mqpar, nonRecalFiles, QueryType.Multiplet, perFileThreshold, nthreads, false);
                if (crossLinkingType.Equals(CrossLinkingType.MS3cleavable))
                {
                    FdrThresholdingNormal(mqpar, nonRecalFiles, QueryType.Multiplet, perFileThreshold, nthreads, true);
                }
                FdrThresholdingNormal(mqpar, nonRecalFiles, QueryType.Isotope, perFileThreshold, nthreads, false);
            }
            int[] totalInds = ArrayUtils.Concat(recalFiles, nonRecalFiles);
            FdrThresholdingNormal(mqpar, totalInds, QueryType.Peak, perFileThreshold, nthreads, false);
            if (crossLinkingType.Equals(CrossLinkingType.MS3cleavable))
            {
                FdrThresholdingNormal(mqpar, totalInds, QueryType.Peak, perFileThreshold, nthreads, true);
            }
        }
        
        /// <summary>
        /// Sorts an identification into one crosslink class by ordered checks, and the first match
        /// wins. Two checks give ProteinCrosslinkedPeptide: the link-pattern marker together with
        /// IsDipeptide2, then IsDipeptide2 without the dipeptide, monolink or looplink flags. A
        /// dipeptide with inter-links other than "-" is intra-protein when its two peptides share a
        /// protein index and inter-protein otherwise. Monolinked peptides come next, becoming
        /// MonoAndLooplinked when also looplinked, and everything else is SinglePeptide.
        /// </summary>
        public static CrosslinkIdentificationType GetCrosslinkIdentificationType(AndromedaPeptide andromedaPeptide)
        {
            CrosslinkIdentificationType crosslinkIdentificationType;
            if (andromedaPeptide.LinkPatternData?.InterLinks != null && andromedaPeptide.LinkPatternData.InterLinks.Contains(":-") && andromedaPeptide.IsDipeptide2)
            {
                crosslinkIdentificationType = CrosslinkIdentificationType.ProteinCrosslinkedPeptide;
            }
            else if (andromedaPeptide.IsDipeptide2 && !andromedaPeptide.IsDipeptide &&! andromedaPeptide.IsMonolinkedPeptide && !andromedaPeptide.IsLooplinkedPeptide)
            {
                crosslinkIdentificationType = CrosslinkIdentificationType.ProteinCrosslinkedPeptide;
            }
            else if (andromedaPeptide.IsDipeptide && andromedaPeptide.LinkPatternData?.InterLinks != null && !andromedaPeptide.LinkPatternData.InterLinks.Equals("-"))
            {
                crosslinkIdentificationType = CrosslinkIdentificationType.InterProteinCrosslinkedPeptide;
                int[] proteinInds1 = andromedaPeptide.Peptide1.ProteinIndices;
                int[] proteinInds2 = andromedaPeptide.Peptide2.ProteinIndices;
                // Example: protein indices {3, 7} and {7, 9} share 7 and give
                // IntraProteinCrosslinkedPeptide, while {3} and {9} share none and keep
                // InterProteinCrosslinkedPeptide.
                foreach (int proteinIndex in proteinInds1)
                {
                    foreach (int proteinIndex2 in proteinInds2)
                    {
                        if (proteinIndex == proteinIndex2)
                        {
                            crosslinkIdentificationType = CrosslinkIdentificationType.IntraProteinCrosslinkedPeptide;
                            return crosslinkIdentificationType;
                        }
                    }
                }
            }
            else
            {
                if (andromedaPeptide.IsMonolinkedPeptide)
                {
                    crosslinkIdentificationType = CrosslinkIdentificationType.MonolinkedPeptide;
                    if (andromedaPeptide.IsLooplinkedPeptide)
                    {
                        crosslinkIdentificationType = CrosslinkIdentificationType.MonoAndLooplinkedPeptide;
                    }
                }
                else
                {
                    crosslinkIdentificationType = CrosslinkIdentificationType.SinglePeptide;
                }
            }
            return crosslinkIdentificationType;
        }
    }
}
