/*
 * Runs metabolite feature detection on raw files, plus several utilities that build molecule
 * libraries from that output. For each raw file, the folder named after the file is recreated. The
 * same pipeline then runs on the positive layer and afterwards on the negative layer: MS1 peak
 * detection, recalibration and recomputation of center m/z, annotation against a small-molecule
 * mass list, isotope cluster and label partner search, MS2-to-peak matching and a series of
 * writes. Several steps set arrays to null and force a collection, and later steps read those
 * arrays back from disk, so the write and read calls must keep their order. The remaining methods
 * compute cluster profiles, FWHM and intensities, and merge tab-separated libraries and peak
 * tables from many files into combined library and unmatched-m/z reports.
 */
using BaseLibS.Ms;
using DorleRaLibS.Base;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Num;
using DorleRaLibS.Masses;
using DorleRaLibS.Data;
using BaseLibS.Mol;
using MsLib.Raw;
using MsLib.Util;
using BaseLibS.Param;
using DorleRaLibS.Domains.Metabolites.Basic;
using DorleRaLibS.Domains.Metabolites.Data;
using BaseLibS.Util;
using BaseLibS.Parse;

namespace DorleRaLibS.Domains.Metabolites.Features
{
    /// <summary>
    /// Every member is static and works only on its arguments, files on disk and the console. The
    /// library-merging methods pass dictionaries keyed by base composition between them.
    /// </summary>
    public static class FeatureDetectionMUtil
    {
        /// <summary>
        /// Entry point for one file given by index. It loads the parameter file, picks that file's
        /// group parameters and path, and delegates to the overload that prepares the output
        /// folder.
        /// </summary>
        public static void DetectFeatures(string mqparFile, string combinedFolder, int fileIndex, string infoFolder)
        {
            DorleRaMParams param = DorleRaMParams.Read(mqparFile);
            GroupParamsM gparam = param.GetGroupParamsForFile(fileIndex);

            string filename = param.FilePaths[fileIndex];

            DetectFeatures(param, gparam, filename, combinedFolder, mqparFile, fileIndex, infoFolder);
        }

        /// <summary>
        /// Deletes and recreates the folder whose path is the raw file path without its extension,
        /// so output from an earlier run cannot mix with the new one. It then runs the pipeline for
        /// the positive layer first and the negative layer second, each on its own RunM.
        /// </summary>
        public static void DetectFeatures(DorleRaMParams mqpar, GroupParamsM param, string filename, string combinedFolder, string mqparFile, int fileIndex, string infoFolder)
        {
            string folder = Path.ChangeExtension(filename, null);
            FileUtils.Rmdir(folder);
            Directory.CreateDirectory(folder);

            DetectFeatures(mqpar, param, filename, combinedFolder, mqparFile, fileIndex, true, infoFolder);
            DetectFeatures(mqpar, param, filename, combinedFolder, mqparFile, fileIndex, false, infoFolder);
        }

        /// <summary>
        /// Hands the raw file's MS2 scan numbers and MS1 and MS2 retention times to the peak list,
        /// then writes the MS/MS match, scan info, scan number and m/z-retention-time outputs.
        /// DetectFeatures calls it after MatchMsmsToPeaks, so the match data it writes already
        /// exist.
        /// </summary>
        public static void Write1(PeakListLayerM peakList, BasicGroupParams param, RawFileLayer rawFile)
        {
            peakList.SetRawInfo(rawFile.Ms2ScanNumbers, rawFile.Ms1Rt, rawFile.Ms2Rt);
            peakList.WriteMsmsMatches();
            peakList.WriteMsmsMatchesMulti();
            peakList.WriteScanInfoMulti();
            peakList.WriteScanInfoIso();
            peakList.WriteScanInfoPeak();
            peakList.WriteScanNumber();
            peakList.WriteMzrtInfo();
        }

        /// <summary>
        /// Writes the multiplet, intensity correction and version outputs of the peak list.
        /// </summary>
        public static void Write2(PeakListLayerM peakList, BasicGroupParams param, RawFileLayer rawFile)
        {
            peakList.WriteMultiplets();
            peakList.WriteIntensityCorrection();
            peakList.WriteVersion();
        }

        /// <summary>
        /// Full feature pipeline for one polarity of one raw file; each step uses what the previous
        /// steps left on the peak list or on disk.
        /// </summary>
        public static void DetectFeatures(DorleRaMParams mqpar, GroupParamsM param, String filename, String combinedFolder, String mqparFile, int fileIndex, bool positiveMode, string infoFolder)
        {
            // The layer chosen by positiveMode supplies both the raw data and the base path and
            // folder where peak output goes.
            RunM r = new RunM(filename);
            RunLayerM rl = r.GetLayer(positiveMode);
            RawFileLayer rawFile = rl.RawFileLayer;

            // Peaks are detected over the full m/z range given in the parameters and written at
            // once, tagged with the short file name.
            PeakListLayerM peakList = DetectPeaks(rl, rawFile, rl.BasePath, rl.BaseFolder, param, mqpar.fullMinMz, mqpar.fullMaxMz, false);
            peakList.Write2(rawFile, Path.GetFileName(filename), param);

            // The peak list is taken again from the run layer instead of keeping the object
            // DetectPeaks returned; all later steps work on this object.
            peakList = r.GetLayer(positiveMode).PeakListLayer;
            // Runs before RecalcPeakCenterMz, which applies the peak list's calibration fields to
            // every center m/z.
            FeatureRecalibration.Recalibration(peakList, rawFile, positiveMode, 600);

            RecalcPeakCenterMz(peakList, rawFile);

            // Annotation matches the recalibrated center m/z values, so it must follow
            // RecalcPeakCenterMz.
            AnnotatePeaks(peakList, positiveMode);

            // Isotope clusters are searched within the group's time window and minimum peak
            // length. The cluster indices are written to disk and the in-memory arrays dropped.
            // MatchMsmsToPeaks reads the indices back and GetMatches re-reads center m/z and
            // times, so this write has to come first.
            peakList.FindIsotopeClusters(param, rawFile, param.minTime, param.maxTime, param.minPeakLen, positiveMode);
            peakList.WriteIsotopeClusterIndices();
            peakList.IsotopeClusterIndices = null;
            peakList.MinTimes = null;
            peakList.MaxTimes = null;

            // Label partners are found and multiplets written, then isotope patterns are released
            // and a collection forced to lower memory before MS2 matching.
            peakList.FindLabelPartners(param, rawFile);
            peakList.WriteMultiplets();
            peakList.IsotopePatterns = null;
            GC.Collect();

            // Assigns MS2 scans to peaks; the stored matches feed Write1 and the percentage fills
            // below.
            MatchMsmsToPeaks(rl.RawFileLayer, peakList, false, param.minPeakLen);

            peakList.Version = "1.0.0.0";

            Write1(peakList, param, rawFile);
            // Intensity percentages, remaining precursor percentages, precursor intensity and ion
            // count are filled last, after every write done in Write1.
            peakList.FillIntensityPercentage(rl.RawFileLayer);
            peakList.FillRemainPrecursorPercentage(rl.RawFileLayer);
            peakList.FillIntensityPercentageMs();

            peakList.FillPrecursorIntensity(rawFile, peakList);
            peakList.FillIonCount(rawFile, peakList);
        }

        /// <summary>
        /// Annotates each peak with the library entry whose mass is nearest to its center m/z. No
        /// tolerance cut is applied: a peak 50 ppm away still gets that entry, and the signed ppm
        /// error is stored with it. The mass, molecule and inchik arrays are parallel, so one index
        /// serves all three. The properties are written to disk at the end.
        /// </summary>
        private static void AnnotatePeaks(PeakListLayerM peakList, bool positiveMode)
        {
            double[] masses = SmallMolecules.GetData(positiveMode, out var comp, out var inchik, true);

            // Sized to the peak count so slot i belongs to peak i.
            PeakProperties properties = new PeakProperties(peakList.CenterMz.Length);
            for (int i = 0; i < peakList.CenterMz.Length; i++)
            {
                double cmz = peakList.CenterMz[i];
                int ind = ArrayUtils.ClosestIndex(masses, cmz);
                // A negative index means no closest entry was found; that peak's slot is left as
                // the PeakProperties constructor set it.
                if (ind < 0)
                {
                    continue;
                }

                // Signed error in ppm relative to the peak. A center of 200.0010 against a library
                // mass of 200.0000 gives 0.0010 / 200.0010 * 1e6, about 5.0 ppm; peaks above the
                // library mass come out positive.
                double deltaPpm = (cmz - masses[ind]) / cmz * 1e6;
                SmallMolecule mol = comp[ind];
                SmallMoleculeCluster c = mol.cluster;
                properties.SetAt(i, deltaPpm, masses[ind], c.FromChebi, mol.Composition, mol.isCompleted, inchik[ind]);
            }

            peakList.PeakProperties = properties;
            peakList.WritePeakProperties();
        }

        /// <summary>
        /// Clears and recreates the base folder, then runs MS1 peak detection on a buffered MS1
        /// view of the raw file, writing results under basePath. It then reads the index file at
        /// basePath plus Suffix.peaksI and stores its times, centroid m/z, m/z bounds and spectrum
        /// locations in a new peak list bound to basePath.
        /// </summary>
        public static PeakListLayerM DetectPeaks(RunLayerM run, RawFileLayer rawFile,
            string basePath, string baseFolder, BasicGroupParams param, double minMz, double maxMz, bool ionCountIntensities)
        {
            FileUtils.Rmdir(baseFolder);
            if (!Directory.Exists(baseFolder))
            {
                Directory.CreateDirectory(baseFolder);
            }

            PeakListLayerM peakList = new PeakListLayerM(basePath);

            BasicGroupParams bparam = param;
            RawLayerMs1 mzxml = new RawLayerMs1(rawFile);
            mzxml.Buffered = true;
            // Detection output goes to basePath plus Suffix.peaks; the index data read below comes
            // from the sibling file with Suffix.peaksI.
            PeakDetection.Detect(bparam, mzxml, basePath + Suffix.peaks, false, true, false, false, false);

            double[] indexTimes;
            long[] indexSpectrumLocations;
            double[] indexCentroidMz;
            double[] indexMzMin;
            double[] indexMzMax;
            int[] indexMassIndices;
            int[] indexMassArrayLengths;
            double[] indexIntensity;
            double[] indexRetTimeCalibration;

            MsUtil.ReadData(out indexTimes, out indexSpectrumLocations, out indexCentroidMz, out indexMzMin, out indexMzMax, 
                out indexMassIndices, out indexMassArrayLengths, basePath + Suffix.peaksI, false, out indexIntensity, out indexRetTimeCalibration);

            // ReadData gives center m/z, file position, intensity, min and max time in this order.
            peakList.SetIndexData(indexTimes, indexCentroidMz, indexMzMin, indexMzMax, indexSpectrumLocations);
            return peakList;
        }

        /// <summary>
        /// Replaces every center m/z with the calibrated value from its Peak, using the
        /// m/z-dependent, intensity-dependent and ppm recalibration held on the peak list plus the
        /// MS1 ion injection times. The loop writes into the existing CenterMz array, which must
        /// already hold PeakCount entries.
        /// </summary>
        private static void RecalcPeakCenterMz(PeakListLayerM peakList, RawFileLayer rawFile)
        {
            for (int i = 0; i < peakList.PeakCount; i++)
            {
                Peak peak = peakList.GetPeak(i);
                peakList.CenterMz[i] = peak.GetCenterMzCalibMetabolite(peakList.MzDependentCalibration, 
                    peakList.intensDependentCalibration, peakList.MassRecalibrationInPpm, rawFile.Ms1IonInjectionTimes);
            }

            // With no peaks, an empty array is set so WriteCenterMz is given an empty array rather
            // than whatever the field held before.
            if (peakList.PeakCount == 0)
            {
                peakList.CenterMz = new double[0];
            }
            peakList.WriteCenterMz();
        }

        /// <summary>
        /// Loads the isotope cluster indices from disk because the first matching passes skip peaks
        /// outside a cluster. It runs the matching and then drops the indices again to free memory.
        /// </summary>
        public static void MatchMsmsToPeaks(RawFileLayer rawFile, PeakListLayerM peakList, bool useOriginalPrecursorMz, int minPeakLen)
        {
            peakList.ReadIsotopeClusterIndices();

            MatchMsmsToPeaks2(rawFile, peakList);

            peakList.IsotopeClusterIndices = null;
        }

        /// <summary>
        /// Assigns MS2 scans to peaks in two stages. GetMatches first claims MS2 scans whose
        /// precursor lies within tight ppm windows of a peak and marks them taken. GetMs2ToPeakInd
        /// then lists, for each remaining MS2, every peak within ±0.49 m/z whose time range
        /// contains the scan, and each such MS2 goes to exactly one of those peaks. The per-peak
        /// arrays are stored with SetMsmsPeakMatches.
        /// </summary>
        public static void MatchMsmsToPeaks2(RawFileLayer rawFile, PeakListLayerM peakList)
        {
            int nMs2 = rawFile.Ms2Count;

            List<double> masses = new List<double>();
            List<int> inds = new List<int>();
            List<double> times = new List<double>();
            // Three parallel lists indexed by MS2 position. inds is the identity 0..nMs2-1, so
            // list position and MS2 index coincide. Only the first parent m/z (index 0) of each
            // scan is used.
            for (int i = 0; i < nMs2; i++)
            {
                double mz = rawFile.GetMs2ParentMz(i, 0);
                double timeMs2 = rawFile.GetMs2Time(i);
                masses.Add(mz);
                inds.Add(i);
                times.Add(timeMs2);
            }

            // takenMs2 receives every MS2 index claimed in this first stage; GetMs2ToPeakInd skips
            // those scans.
            int[][] matches = GetMatches(rawFile, peakList, out var takenMs2, masses, times, inds);


            // GetMatches sets CenterMz, MinTimes and MaxTimes to null before returning.
            // GetMs2ToPeakInd reads them back from disk, and GetBestPeakId below depends on that
            // reload.
            Dictionary<int, IList<int>> ms2ToPeakInd = GetMs2ToPeakInd(peakList, takenMs2, masses, times);

            foreach (int ms2Id in ms2ToPeakInd.Keys)
            {
                var peakIds = ms2ToPeakInd[ms2Id];

                if (peakIds.Count == 0)
                {
                    continue;
                }

                // A single candidate peak takes the MS2 directly. With several candidates, the
                // peak whose center m/z is closest to the precursor wins, so each remaining MS2
                // goes to at most one peak.
                if (peakIds.Count == 1)
                {
                    AddMatch(matches, peakIds[0], ms2Id);
                }
                else
                {
                    int bestId = GetBestPeakId(peakList, peakIds, masses[ms2Id]);
                    AddMatch(matches, bestId, ms2Id);
                }
            }

            peakList.SetMsmsPeakMatches(matches, rawFile);
            peakList.IsotopePatterns = null;
            GC.Collect();
        }

        /// <summary>
        /// Linear search for the candidate with the smallest absolute m/z distance. bestId holds a
        /// position in peakIds, not a peak index, and is translated on return. Ties keep the
        /// earlier candidate because the comparison is strict. Precursor 300.105 with candidate
        /// centers 300.10 and 300.20 gives distances 0.005 and 0.095, so the first wins. The list
        /// must be non-empty; the caller only passes two or more candidates.
        /// </summary>
        private static int GetBestPeakId(PeakListLayerM peakList, IList<int> peakIds, double mz)
        {
            int bestId = -1;
            double minDiff = Double.MaxValue;
            for (int i = 0; i < peakIds.Count; i++)
            {
                double diff = Math.Abs(mz - peakList.CenterMz[peakIds[i]]);
                if (diff < minDiff)
                {
                    minDiff = diff;
                    bestId = i;
                }
            }
            return peakIds[bestId];
        }



        /// <summary>
        /// Appends one MS2 index to a peak's match array, creating the array on first use. Unlike
        /// GetMatches and MatchInterval, it does not re-sort the array.
        /// </summary>
        private static void AddMatch(IList<int[]> matches, int index, int ms2Id)
        {
            matches[index] = matches[index] == null ? new int[] { ms2Id } : ArrayUtils.Concat(matches[index], ms2Id);
        }

        /// <summary>
        /// Builds, for every MS2 not yet taken, the list of peaks it could belong to. The precursor
        /// must lie within ±0.49 of the peak's center m/z; this is an absolute window, not ppm, so
        /// center 300.10 gives 299.61 to 300.59. The MS2 time must lie within the peak's min to max
        /// time. Precursor masses are sorted once, so each peak scans only the slice between the
        /// two index lookups. The same MS2 can be listed under several peaks, and a key exists only
        /// for an MS2 with at least one candidate.
        /// </summary>
        private static Dictionary<int, IList<int>> GetMs2ToPeakInd(PeakListLayerM peakList, ICollection<int> takenMs2, IList<double> ms2Masses, IList<double> ms2Times)
        {
            int[] order = ArrayUtils.Order(ms2Masses);
            double[] sortedMasses = ArrayUtils.SubArray(ms2Masses, order);

            Dictionary<int, IList<int>> ms2ToPeakInd = new Dictionary<int, IList<int>>();
            // Reloaded from disk because GetMatches released these arrays.
            peakList.ReadCenterMz();
            peakList.ReadMinTimes();
            peakList.ReadMaxTimes();
            for (int i = 0; i < peakList.PeakCount; i++)
            {
                double cm = peakList.CenterMz[i];
                double cmMin = cm - 0.49;
                double cmMax = cm + 0.49;

                double cmTimeMin = peakList.MinTimes[i];
                double cmTimeMax = peakList.MaxTimes[i];

                int fci = ArrayUtils.CeilIndex(sortedMasses, cmMin);
                int fli = ArrayUtils.FloorIndex(sortedMasses, cmMax);
                // Either lookup returning -1 means no sorted mass falls on that side of the
                // window, so the peak gets no candidates.
                if (fci == -1 || fli == -1)
                {
                    continue;
                }
                for (int j = fci; j <= fli; j++)
                {
                    // order maps a sorted position back to the original MS2 index, which is what
                    // takenMs2 and ms2Times use.
                    int id = order[j];
                    if (takenMs2.Contains(id))
                    {
                        continue;
                    }

                    // Bounds are inclusive: an MS2 exactly at the peak's min or max time is kept.
                    double timeMs2 = ms2Times[id];
                    if (timeMs2 > cmTimeMax || timeMs2 < cmTimeMin)
                    {
                        continue; // time out of bounds
                    }

                    if (!ms2ToPeakInd.ContainsKey(id))
                    {
                        ms2ToPeakInd.Add(id, new List<int>());
                    }

                    ms2ToPeakInd[id].Add(i);
                }
            }
            return ms2ToPeakInd;
        }

        /// <summary>
        /// First-stage MS2 matching. For each peak in index order, MS2 scans within ±100 ppm of the
        /// center m/z (center 500 gives 499.95 to 500.05) and within the peak's time range are
        /// tested against the peak's own data at the preceding MS1 scan. Passing scans not yet
        /// taken are claimed. A claim is final, so a lower-index peak wins a shared MS2. Twenty
        /// MatchInterval passes then widen the window from 10 to 100 ppm. takenInd returns every
        /// claimed MS2 index.
        /// </summary>
        private static int[][] GetMatches(RawFileLayer rawFile, PeakListLayerM peakList, out HashSet<int> takenInd, IList<double> ms2Mz, IList<double> ms2Times, IList<int> msmsInd)
        {
            int[][] matches = new int[peakList.PeakCount][];
            int[] order = ArrayUtils.Order(ms2Mz);
            double[] sortedMs2Mz = ArrayUtils.SubArray(ms2Mz, order);
            takenInd = new HashSet<int>();
            peakList.ReadCenterMz();
            peakList.ReadMinTimes();
            peakList.ReadMaxTimes();
            for (int i = 0; i < peakList.PeakCount; i++)
            {
                List<int> matchInd = new List<int>();
                double cm = peakList.CenterMz[i] * 0.9999;
                double cmMax = peakList.CenterMz[i] * 1.0001;
                double cmTimeMin = peakList.MinTimes[i];
                double cmTimeMax = peakList.MaxTimes[i];
                // The Peak object is fetched lazily, only once a candidate passes the time test,
                // since it is needed only for Contains.
                Peak peak = null;

                int fci = ArrayUtils.CeilIndex(sortedMs2Mz, cm);
                int fli = ArrayUtils.FloorIndex(sortedMs2Mz, cmMax);
                if (fci == -1 || fli == -1)
                {
                    continue;
                }
                for (int j = fci; j <= fli; j++)
                {
                    int id = order[j];
                    double ms2M = ms2Mz[id];

                    double timeMs2 = ms2Times[id];
                    if (timeMs2 > cmTimeMax || timeMs2 < cmTimeMin)
                    {
                        continue; // time out of bounds
                    }

                    if (peak == null)
                    {
                        peak = peakList.GetPeak(i);
                    }

                    int rind = msmsInd[id];
                    // msmsInd maps the list position to the raw MS2 index. The preceding MS1 scan
                    // index tells Peak.Contains which data point of the peak to test.
                    int ms1MaxInd = rawFile.GetPreviousMs1IndForMs2Ind(rind);

                    // Besides the ppm window, the precursor must fall within the peak's m/z data
                    // at that MS1 scan.
                    if (Contains(peak, ms2M, timeMs2, cmTimeMin, cmTimeMax, ms1MaxInd))
                    {
                        if (!takenInd.Contains(id))
                        {
                            matchInd.Add(id);
                            takenInd.Add(id);
                        }
                    }
                }
                if (matchInd.Count > 0)
                {
                    matches[i] = matchInd.ToArray();
                    // Match arrays are kept sorted by MS2 index.
                    Array.Sort(matches[i]);
                }
            }

            // A tolerance of 1e-5 * i gives 10, 20, … 100 ppm. Tighter passes run first, so an MS2
            // goes to the peak it fits most closely. All ten isotope-cluster passes finish before
            // any pass over all peaks, so cluster members claim everything within 100 ppm first.
            for (int i = 1; i <= 10; i++)
            {

                MatchInterval(peakList, matches, order, sortedMs2Mz, ms2Mz, ms2Times, takenInd, 1e-5 * i, true);
            }
            for (int i = 1; i <= 10; i++)
            {
                MatchInterval(peakList, matches, order, sortedMs2Mz, ms2Mz, ms2Times, takenInd, 1e-5 * i, false);

            }


            // Released here; callers that still need these arrays read them again from disk.
            peakList.CenterMz = null;
            peakList.MinTimes = null;
            peakList.MaxTimes = null;
            GC.Collect();

            return matches;
        }

        /// <summary>
        /// One widening pass. It claims untaken MS2 scans whose precursor lies within center m/z ×
        /// (1 ± interval) and whose time lies within the peak's time range, without the per-scan
        /// check that Contains makes. An interval of 3e-5 with center 400 gives 399.988 to 400.012.
        /// With onlyIso, peaks with a negative isotope cluster index are skipped, so
        /// IsotopeClusterIndices must be loaded. New matches are appended to earlier ones and the
        /// array is re-sorted.
        /// </summary>
        private static void MatchInterval(PeakListLayerM peakList, IList<int[]> matches, IList<int> order, double[] sortedMs2Mz, IList<double> ms2Mz, IList<double> ms2Times, HashSet<int> takenInd, double interval, bool onlyIso)
        {
            for (int i = 0; i < peakList.PeakCount; i++)
            {
                if (onlyIso && peakList.IsotopeClusterIndices[i] < 0)
                {
                    continue;
                }

                List<int> matchInd = new List<int>();
                double cm = peakList.CenterMz[i] * (1 - interval);
                double cmMax = peakList.CenterMz[i] * (1 + interval);

                double cmTimeMin = peakList.MinTimes[i];
                double cmTimeMax = peakList.MaxTimes[i];

                int fci = ArrayUtils.CeilIndex(sortedMs2Mz, cm);
                int fli = ArrayUtils.FloorIndex(sortedMs2Mz, cmMax);
                if (fci == -1 || fli == -1)
                {
                    continue;
                }
                for (int j = fci; j <= fli; j++)
                {
                    int id = order[j];
                    double ms2M = ms2Mz[id];

                    double ms2T = ms2Times[id];
                    if (ms2T > cmTimeMax || ms2T < cmTimeMin)
                    {
                        continue; // time out of bounds
                    }

                    if (ms2M > cmMax || ms2M < cm)
                    {
                        continue; // mass out of bounds
                    }

                    if (!takenInd.Contains(id))
                    {
                        matchInd.Add(id);
                        takenInd.Add(id);
                    }
                }
                if (matchInd.Count > 0)
                {
                    // Earlier matches of this peak are kept, and the new ones from this pass are
                    // appended to them.
                    matches[i] = matches[i] == null ? matchInd.ToArray() : ArrayUtils.Concat(matches[i], matchInd.ToArray());
                    Array.Sort(matches[i]);
                }
            }
        }

        /// <summary>
        /// Makes the cheap rejections first: a time outside the given range, or a precursor outside
        /// the peak's overall m/z extent (MzMinMin to MzMaxMax), returns false. Only then does
        /// Peak.Contains check the m/z at the given MS1 scan.
        /// </summary>
        private static bool Contains(Peak p, double ms2M, double ms2T, double minTime, double maxTime, int ms1Ind)
        {
            if (ms2T > maxTime || ms2T < minTime)
            {
                return false;
            }
            if (ms2M > p.MzMaxMax || ms2M < p.MzMinMin)
            {
                return false;
            }
            return p.Contains(ms2M, ms1Ind);
        }

        /// <summary>
        /// Full width at half maximum of the cluster's summed unsmoothed profile, in the raw
        /// layer's time units. The profile's first slot corresponds to scan minInd, so slot i is
        /// paired with the time of scan minInd + i.
        /// </summary>
        internal static double CalcFwhm(IsotopePatternM cl, PeakListLayerM peakList, RawLayer rawFile)
        {
            int minInd;
            double[] multipletProfiles = CalcMultipletProfileNoSmooth(cl, out minInd, peakList);
            double[] scanTimes = new double[multipletProfiles.Length];
            for (int i = 0; i < scanTimes.Length; i++)
            {
                scanTimes[i] = rawFile.GetTime(minInd + i);
            }
            return FeatureDetectionMUtil.CalcFwhm(scanTimes, multipletProfiles);

        }

        public static double[] CalcMultipletProfileNoSmooth(IsotopePatternM cl, out int minIndex, PeakListLayerM peakList)
        {
            return CalcIsotopeClusterProfile(cl, out minIndex, peakList, false);
        }

        /// <summary>
        /// Finds the width at half height by stepping outward from the apex while values stay at or
        /// above half the maximum. Each walk stops on the first sample below half, or at the array
        /// end, so the width reaches one sample past the half-height region on each side. Times
        /// {0,1,2,3,4} with values {1,4,10,6,2}: half is 5, the walks stop at indices 1 and 4,
        /// giving 4 - 1 = 3. Fewer than two points give 0; exactly two give their time difference.
        /// </summary>
        public static double CalcFwhm(IList<double> times, IList<double> ints)
        {
            if (times.Count < 2)
            {
                return 0;
            }
            if (times.Count == 2)
            {
                return times[1] - times[0];
            }
            int ind = ArrayUtils.MaxInd(ints);
            double halfMax = ints[ind] / 2;
            int min = ind;
            int max = ind;
            while (min > 0 && ints[min] >= halfMax)
            {
                --min;
            }
            while (max < ints.Count - 1 && ints[max] >= halfMax)
            {
                ++max;
            }
            return times[max] - times[min];
        }

        /// <summary>
        /// Converts each member peak's m/z to a neutral mass via charge × (m/z − proton mass) and
        /// pairs it with that peak's intensity. Row 0 holds masses and row 1 intensities, both in
        /// member order. Charge 2 at m/z 251.007 gives about 500.0.
        /// </summary>
        public static double[][] GetIsotopePattern(int[] members, int charge, double[] centerMz, double[] intensities)
        {
            double[][] pattern = new double[2][];
            pattern[0] = new double[members.Length];
            pattern[1] = new double[members.Length];
            for (int i = 0; i < members.Length; i++)
            {
                pattern[0][i] = charge * (centerMz[members[i]] - Molecule.massProton);
                pattern[1][i] = intensities[members[i]];
            }
            return pattern;
        }


        /// <summary>
        /// Picks the member with the highest intensity in the given array and takes the scan index
        /// where that peak is most intense. It reads every member's intensity at that one scan
        /// through GetProfiles and returns the first intensity, which belongs to the lowest-mass
        /// member with a value there, because GetProfiles sorts by mass.
        /// </summary>
        public static double GetIsotopeClusterIntensity(IsotopePatternM ic, double[] intensities, PeakListLayerM layer)
        {
            int[] members = ic.GetMembers();
            double[] intens = ArrayUtils.SubArray(intensities, members);
            int peakIndex = members[ArrayUtils.MaxInd(intens)];
            Peak peak = layer.GetPeak(peakIndex);
            int massInd = peak.GetMaxIntensityScanIndex();
            GetProfiles(members, layer, massInd, ic.Charge, 0, out double[] masses, out double[] ints, out int[] pattern);
            return ints[0];
        }

        /// <summary>
        /// Extrapolates a full isotope-pattern intensity from the observed members. It sums the
        /// observed intensities whose pattern position falls inside the averaged pattern for
        /// masses[0], sums the pattern fractions at those positions, and scales. Pattern {0.6, 0.3,
        /// 0.1} with positions {0, 1} and intensities {60, 30} gives 90 observed and 0.9 covered,
        /// so the result is 1.0 / 0.9 × 90 = 100. Positions outside the pattern are skipped; if
        /// none lies inside, patSum stays 0 and the division gives a non-finite value.
        /// </summary>
        public static double CalcIntensity(IList<double> masses, IList<double> intensities, IList<int> patternInd)
        {
            var ip = MolUtil.GetAverageIsotopePattern(masses[0], true);
            double[] pat = ip[1];
            double sum = 0;
            double patSum = 0;
            for (int i = 0; i < patternInd.Count; i++)
            {
                int ind = patternInd[i];
                if (ind < 0 || ind >= pat.Length)
                {
                    continue;
                }
                sum += intensities[i];
                patSum += pat[(patternInd[i])];
            }
            return ArrayUtils.Sum(pat) / patSum * sum;
        }

        /// <summary>
        /// Reads each member peak at one scan index. It converts the value returned in the out
        /// parameter time to a neutral mass as (time − proton mass) × charge, and collects it with
        /// the intensity and a pattern position (the member's position plus isoPaternStart).
        /// Members with NaN intensity at that scan are dropped. Masses and intensities are then
        /// reordered together by ascending mass.
        /// </summary>
        public static void GetProfiles(IList<int> members, PeakListLayerM layer, int scanInd, int charge, int isoPaternStart, out double[] massesx, out double[] intensx, out int[] patternInd)
        {
            List<double> masses = new List<double>();
            List<double> intens = new List<double>();
            List<int> pattern = new List<int>();
            for (int i = 0; i < members.Count; i++)
            {
                int peakInd = members[i];

                Peak peak = layer.GetPeak(peakInd);
                double intensityAtScanIndex = peak.GetIntensityAtScanIndex(scanInd, out double time);
                if (double.IsNaN(intensityAtScanIndex))
                {
                    continue;
                }

                masses.Add((time - Molecule.massProton) * charge);
                intens.Add(intensityAtScanIndex);
                pattern.Add(i + isoPaternStart);
            }

            massesx = masses.ToArray();
            intensx = intens.ToArray();
            int[] order = ArrayUtils.Order(massesx);
            massesx = ArrayUtils.SubArray(massesx, order);
            intensx = ArrayUtils.SubArray(intensx, order);
            patternInd = pattern.ToArray();
        }

        /// <summary>
        /// Sums the member peaks' intensity traces, smoothed or original, onto a common scan axis
        /// running from the earliest to the latest scan of any member. The array has one zero slot
        /// padded at each end, and minIndex is decremented to match, so slot k corresponds to scan
        /// minIndex + k. For example, members spanning scans 10 to 12 give a 5-slot array for scans
        /// 9 to 13. There must be at least one member, each with at least one scan.
        /// </summary>
        public static double[] CalcIsotopeClusterProfile(IsotopePatternM c, out int minIndex, PeakListLayerM peakList, bool smooth)
        {
            int[] peakIndices = c.GetMembers();
            int count = peakIndices.Length;
            System.Diagnostics.Debug.Assert(count > 0);
            Peak[] peaks = new Peak[count];
            int[][] peakScans = new int[count][];
            int[] minScans = new int[count];
            int[] maxScans = new int[count];
            for (int i = 0; i < count; i++)
            {
                peaks[i] = peakList.GetPeak(peakIndices[i]);
                peakScans[i] = peaks[i].ScanIndices;
                minScans[i] = peakScans[i][0];
                maxScans[i] = peakScans[i][peakScans[i].Length - 1];
            }
            minIndex = ArrayUtils.Min(minScans);
            int maxIndex = ArrayUtils.Max(maxScans);
            int length = maxIndex - minIndex + 1;
            double[] sumProfile = new double[length + 2];

            for (int i = 0; i < count; i++)
            {
                int[] scanIndices = peakScans[i];
                double[] sint = new double[scanIndices.Length];
                for (int j = 0; j < sint.Length; j++)
                {
                    sint[j] = smooth ? peaks[i].GetSmoothIntensity(j) : peaks[i].GetOriginalIntensity(j);
                }
                // Interpolation replaces scanIndices and sint with gap-free arrays, so every scan
                // between a peak's first and last scan contributes a value.
                Interpolate(ref scanIndices, ref sint);

                for (int j = 0; j < scanIndices.Length; j++)
                {
                    sumProfile[scanIndices[j] - minIndex + 1] += sint[j];
                }
            }
            minIndex--;
            return sumProfile;
        }

        /// <summary>
        /// Expands sparse, increasing scan indices into a contiguous run from the first index to
        /// the last. Missing positions are filled by straight-line interpolation between the
        /// neighbouring known values. Indices {3, 5, 6} with values {2, 6, 4} become {3, 4, 5, 6}
        /// with {2, 4, 6, 4}. Both arrays are replaced through ref, and both must be non-empty.
        /// </summary>
        public static void Interpolate(ref int[] indices, ref double[] values)
        {
            int count = indices[indices.Length - 1] - indices[0] + 1;
            int[] ind = new int[count];
            double[] val = new double[count];

            for (int i = 0; i < count; i++)
            {
                ind[i] = indices[0] + i;
            }

            for (int i = 0; i < indices.Length; i++)
            {
                int rat = indices[i] - indices[0];
                val[rat] = values[i];
                if (i == indices.Length - 1)
                {
                    break;
                }
                int nextRat = indices[i + 1] - indices[0];
                double nextVal = values[i + 1];
                double startVal = values[i];

                double slope = (nextVal - startVal) / (nextRat - rat);
                for (int j = rat + 1; j < nextRat; j++)
                {
                    val[j] = slope * (j - rat) + startVal;
                }
            }

            indices = ind;
            values = val;
        }

        /// <summary>
        /// Combines every library file in a folder into one output library, keeping molecules found
        /// in at least a fifth of the files.
        /// </summary>
        public static void CombineLibraries(String path, String outFilePath)
        {
            string[] files = Directory.GetFiles(path);

            CombineLibrariesPercentage(files, outFilePath);
        }

        /// <summary>
        /// Writes separate positive and negative reports of m/z values that miss the library by
        /// more than 10 ppm and recur across the peak tables in the folder.
        /// </summary>
        public static void CombineNonmatchingPeaks(String path, String outFilePathPos, String outFilePathNeg)
        {
            string[] files = Directory.GetFiles(path);

            CombineNonmatchingPeaks(files, outFilePathPos, true);
            CombineNonmatchingPeaks(files, outFilePathNeg, false);
        }

        /// <summary>
        /// For each file, reads this polarity's unmatched m/z values and collapses near-identical
        /// ones. It then groups values greedily across files: each value of file i picks up the
        /// closest value in every later file when within 0.2 ppm, and picked values are removed
        /// from those later files. Groups are sorted by how many files they span, most first, and
        /// only those seen in more than four files are written. A file that fails to read
        /// contributes empty arrays.
        /// </summary>
        private static void CombineNonmatchingPeaks(String[] files, String outFilePath, bool positive)
        {
            int len = files.Length;
            double[][] detectedMzSorted = new double[len][];
            string[][] rawFileSorted = new string[len][];
            int[][] numberSorted = new int[len][];

            for (int i = 0; i < len; i++)
            {
                Console.WriteLine((i + 1) + "/" + len);
                // Any exception while reading or collapsing leaves that file empty instead of
                // stopping the run. This includes a file with no qualifying rows, for which
                // CollapseData tries to create an array of length -1.
                try
                {
                    string[] rawFilesUn;
                    double[] mzOut = ReadData(files[i], 10, positive, out rawFilesUn);
                    detectedMzSorted[i] = CollapseData(mzOut, rawFilesUn, 2, out rawFileSorted[i], out numberSorted[i]);
                }
                catch (Exception)
                {
                    detectedMzSorted[i] = new double[0];
                    rawFileSorted[i] = new string[0];
                    numberSorted[i] = new int[0];
                }
            }
            List<double> mzsOut = new List<double>();
            List<int> numsOut = new List<int>();
            List<int[]> fileOut = new List<int[]>();
            List<int[]> countsOut = new List<int[]>();
            List<string[]> rawOut = new List<string[]>();

            for (int i = 0; i < len; i++)
            {
                Console.WriteLine("Search " + (i + 1) + "/" + len);
                // One removal list per later file, stored at offset m - i - 1.
                List<int>[] removeInds = new List<int>[len - i - 1];
                for (int rind = 0; rind < removeInds.Length; rind++)
                {
                    removeInds[rind] = new List<int>();
                }

                for (int j = 0; j < detectedMzSorted[i].Length; j++)
                {
                    double mz = detectedMzSorted[i][j];
                    List<double> mzMatched = new List<double>() { mz };
                    List<int> fileMatched = new List<int>() { i };
                    List<int> countMatched = new List<int>() { numberSorted[i][j] };
                    List<string> rawMatched = new List<string>() { rawFileSorted[i][j] };

                    for (int m = i + 1; m < len; m++)
                    {
                        int ind = ArrayUtils.ClosestIndex(detectedMzSorted[m], mz);
                        if (ind < 0)
                        {
                            continue;
                        }
                        // The relative difference is scaled by 1e7, so the threshold 2 means 2e-7,
                        // i.e. 0.2 ppm. For example, 500.0 and 500.00008 give 1.6 and match.
                        double diff = (detectedMzSorted[m][ind] - mz) / mz * 1e7;
                        if (Math.Abs(diff) < 2)
                        {
                            mzMatched.Add(detectedMzSorted[m][ind]);
                            fileMatched.Add(m);
                            countMatched.Add(numberSorted[m][ind]);
                            rawMatched.Add(rawFileSorted[m][ind]);
                            removeInds[m - i - 1].Add(ind);
                        }
                    }

                    // Each group stores the median m/z, the matched file indices, the group size
                    // (at most one entry per file), per-file raw file counts and one raw file name
                    // per file.
                    mzsOut.Add(ArrayUtils.Median(mzMatched));
                    fileOut.Add(fileMatched.ToArray());
                    numsOut.Add(mzMatched.Count);
                    countsOut.Add(countMatched.ToArray());
                    rawOut.Add(rawMatched.ToArray());
                }
                for (int m = i + 1; m < len; m++)
                {
                    // Matched positions are removed from later files only after every value of
                    // file i has been processed, so two values of file i can still match the same
                    // later value.
                    int[] notRemove = ArrayUtils.Complement(removeInds[m - i - 1], detectedMzSorted[m].Length);
                    detectedMzSorted[m] = ArrayUtils.SubArray(detectedMzSorted[m], notRemove);
                    numberSorted[m] = ArrayUtils.SubArray(numberSorted[m], notRemove);
                    rawFileSorted[m] = ArrayUtils.SubArray(rawFileSorted[m], notRemove);
                }
            }

            // Sorting ascending and then reversing puts the groups with the most files first.
            int[] inds = ArrayUtils.Order(numsOut);
            Array.Reverse(inds);
            mzsOut = ArrayUtils.SubList(mzsOut, inds);
            numsOut = ArrayUtils.SubList(numsOut, inds);
            fileOut = ArrayUtils.SubList(fileOut, inds);
            countsOut = ArrayUtils.SubList(countsOut, inds);
            rawOut = ArrayUtils.SubList(rawOut, inds);


            StreamWriter writer = new StreamWriter(outFilePath);
            writer.WriteLine("m/z\tNumber of projects\tProjects\tRaw file count\tRaw files");
            for (int i = 0; i < mzsOut.Count; i++)
            {
                // Only groups spanning at least five files are written.
                if (numsOut[i] > 4)
                {
                    writer.WriteLine(mzsOut[i] + "\t" + numsOut[i] + "\t" + StringUtils.Concat(";", GetFileNames(ArrayUtils.SubArray(files, fileOut[i]))) + "\t" + StringUtils.Concat(";", countsOut[i]) + "\t" + StringUtils.Concat(";", rawOut[i]));
                }
            }
            writer.Close();
        }

        private static string[] GetFileNames(string[] paths)
        {
            string[] names = new string[paths.Length];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = Path.GetFileName(paths[i]);
            }
            return names;
        }

        /// <summary>
        /// Merges runs of sorted m/z values whose consecutive relative gaps are below collapsePpm
        /// on a 1e7 scale, so 2 means 0.2 ppm. Each run becomes one median value, the first of its
        /// distinct raw file names, and the number of distinct raw files. Values {100.0,
        /// 100.000001, 100.01} collapse to two entries: the first gap scores 0.1 and merges, the
        /// second about 1000 and does not. The input must be sorted and non-empty.
        /// </summary>
        private static double[] CollapseData(double[] mz, string[] rawFiles, double collapsePpm, out string[] files, out int[] fileCounts)
        {
            bool[] close = new bool[mz.Length - 1];
            for (int i = 0; i < mz.Length - 1; i++)
            {
                double diff = (mz[i + 1] - mz[i]) / mz[i] * 1e7;
                if (diff < collapsePpm)
                {
                    close[i] = true;
                }
            }

            List<int> fromO = new List<int>();
            List<int> toO = new List<int>();
            List<int> buffO = new List<int> { 0 };
            // buffO holds the current run. A break closes it as the half-open range from its
            // minimum to its maximum plus one.
            for (int i = 0; i < close.Length; i++)
            {
                if (close[i])
                {
                    buffO.Add(i + 1);
                }
                else
                {
                    int min, max;
                    ArrayUtils.MinMax(buffO, out min, out max);
                    fromO.Add(min);
                    toO.Add(max + 1);
                    buffO.Clear();
                    buffO.Add(i + 1);
                }
            }
            // The last run is still open after the loop and is closed here.
            if (buffO.Count > 0)
            {
                int min, max;
                ArrayUtils.MinMax(buffO, out min, out max);
                fromO.Add(min);
                toO.Add(max + 1);
            }
            double[] output = new double[fromO.Count];
            files = new string[fromO.Count];
            fileCounts = new int[fromO.Count];
            for (int i = 0; i < output.Length; i++)
            {
                output[i] = ArrayUtils.Median(ArrayUtils.SubArray(mz, fromO[i], toO[i]));
                string[] filesLoc = ArrayUtils.SubArray(rawFiles, fromO[i], toO[i]);
                filesLoc = ArrayUtils.UniqueValues(filesLoc);
                files[i] = filesLoc[0];
                fileCounts[i] = filesLoc.Length;
            }
            return output;
        }

        /// <summary>
        /// Reads one peak table and keeps rows of the requested polarity whose absolute Delta [ppm]
        /// exceeds tolPpm, i.e. peaks not close to any library mass. Ion mode must be exactly "+"
        /// to count as positive; any other value counts as negative. Results are returned sorted by
        /// m/z, with raw file names in the same order, as CollapseData requires.
        /// </summary>
        private static double[] ReadData(String file, double tolPpm, bool positive, out string[] rawFilesOut)
        {
            double[][] data = TabSep.GetDoubleColumns(new string[] { "m/z", "Delta [ppm]" }, file, '\t');
            string[] rawFiles = TabSep.GetColumn("Raw file", file, '\t');
            double[] mz = data[0];
            double[] delta = data[1];
            string[] mode = TabSep.GetColumn("Ion mode", file, '\t');
            List<double> outMzList = new List<double>();
            List<string> rawFilesList = new List<string>();
            for (int i = 0; i < mz.Length; i++)
            {
                bool isPositive = mode[i].Equals("+");
                if ((isPositive && positive) || (!isPositive && !positive))
                {
                    if (Math.Abs(delta[i]) > tolPpm)
                    {
                        outMzList.Add(mz[i]);
                        rawFilesList.Add(rawFiles[i]);
                    }
                }
            }

            int[] order = ArrayUtils.Order(outMzList);

            rawFilesOut = ArrayUtils.SubArray(rawFilesList, order);
            return ArrayUtils.SubArray(outMzList, order);
        }

        /// <summary>
        /// Counts in how many files each molecule appears in a cluster carrying charge +1 and,
        /// separately, -1. The per-file seen sets make a molecule count only once per file even if
        /// it sits in several clusters. Molecules present in at least 20% of the files keep their
        /// base molecule; 12 files need 2.4, so a count of 3. The libraries are then merged keeping
        /// only those bases, and a histogram of file counts per polarity is printed.
        /// </summary>
        private static void CombineLibrariesPercentage(String[] files, String outFilePath)
        {
            Dictionary<SmallMolecule, int> keepCounterPos = new Dictionary<SmallMolecule, int>();
            Dictionary<SmallMolecule, int> keepCounterNeg = new Dictionary<SmallMolecule, int>();

            for (int i = 0; i < files.Length; i++)
            {
                HashSet<SmallMolecule> alreadySeenPositive = new HashSet<SmallMolecule>();
                HashSet<SmallMolecule> alreadySeenNegative = new HashSet<SmallMolecule>();
                Console.WriteLine((i + 1) + "/" + files.Length);
                String file = files[i];
                Dictionary<String, SmallMoleculeCluster> library = ToDict(
                    MoleculeListParser.Parse(false, false, file));
                foreach (SmallMoleculeCluster cluster in library.Values)
                {
                    int[] charges = cluster.GetCharges();
                    bool positive = charges.Contains(1);
                    bool negative = charges.Contains(-1);
                    foreach (SmallMolecule molecule in cluster.SmallMolecules)
                    {
                        if (positive && !alreadySeenPositive.Contains(molecule))
                        {
                            if (!keepCounterPos.ContainsKey(molecule))
                            {
                                keepCounterPos.Add(molecule, 0);
                            }
                            ++keepCounterPos[molecule];
                            alreadySeenPositive.Add(molecule);
                        }
                        if (negative && !alreadySeenNegative.Contains(molecule))
                        {
                            if (!keepCounterNeg.ContainsKey(molecule))
                            {
                                keepCounterNeg.Add(molecule, 0);
                            }
                            ++keepCounterNeg[molecule];
                            alreadySeenNegative.Add(molecule);
                        }
                    }
                }
            }
            HashSet<SmallMolecule> keepPos = new HashSet<SmallMolecule>();
            foreach (KeyValuePair<SmallMolecule, int> pair in keepCounterPos)
            {
                // Compared as a double, so the threshold is never rounded: with 7 files, 1.4 means
                // a count of 2 is needed.
                if (pair.Value >= 0.2 * files.Length)
                {
                    keepPos.Add(pair.Key.GetBaseMolecule());
                }
            }
            HashSet<SmallMolecule> keepNeg = new HashSet<SmallMolecule>();
            foreach (KeyValuePair<SmallMolecule, int> pair in keepCounterNeg)
            {
                if (pair.Value >= 0.2 * files.Length)
                {
                    keepNeg.Add(pair.Key.GetBaseMolecule());
                }
            }

            CombineLibrariesPartial(files, outFilePath, keepPos, keepNeg);

            // print occurrence statistics
            int[] countsPos = new int[files.Length + 1];
            // A count ranges from 1 to files.Length, so an array of files.Length + 1 slots indexed
            // by count suffices; slot 0 stays 0.
            foreach (int count in keepCounterPos.Values)
            {
                ++countsPos[count];
            }

            int[] countsNeg = new int[files.Length + 1];
            foreach (int count in keepCounterNeg.Values)
            {
                ++countsNeg[count];
            }

            for (int i = 0; i < countsPos.Length; i++)
            {
                Console.WriteLine(i + "\t" + countsPos[i] + "\t" + countsNeg[i]);
            }
        }

        /// <summary>
        /// Parses, filters and folds each library file into one dictionary from left to right, then
        /// writes it. At least one file is needed, since files[0] is read unconditionally.
        /// </summary>
        private static void CombineLibrariesPartial(String[] files, String outFilePath,
            HashSet<SmallMolecule> keepPos, HashSet<SmallMolecule> keepNeg)
        {

            Dictionary<String, SmallMoleculeCluster> library1 = Cleanup(ToDict(
                MoleculeListParser.Parse(false, false, files[0])), keepPos, keepNeg);
            for (int i = 1; i < files.Length; i++)
            {
                Console.WriteLine("combine " + (i + 1) + "/" + files.Length);
                Dictionary<String, SmallMoleculeCluster> library2 = Cleanup(ToDict(
                    MoleculeListParser.Parse(false, false, files[i])), keepPos, keepNeg);
                library1 = Merge(library1, library2);
            }
            WriteLibrary(library1, outFilePath);
        }



        /// <summary>
        /// Keeps a cluster only if the base of its first molecule is in either keep set. It sets
        /// the cluster's PositiveCharges and NegativeCharges to either the one-element array {1} or
        /// an empty array, according to which sets contain that base. Clusters are changed in place
        /// and put into the new dictionary under their old key.
        /// </summary>
        private static Dictionary<String, SmallMoleculeCluster> Cleanup(Dictionary<String, SmallMoleculeCluster> library, HashSet<SmallMolecule> keepPos, HashSet<SmallMolecule> keepNeg)
        {
            Dictionary<String, SmallMoleculeCluster> output = new Dictionary<String, SmallMoleculeCluster>();
            foreach (KeyValuePair<String, SmallMoleculeCluster> pair in library)
            {
                SmallMoleculeCluster cluster = pair.Value;
                SmallMolecule baseMolecule = cluster.SmallMolecules[0].GetBaseMolecule();
                bool positive = keepPos.Contains(baseMolecule);
                bool negative = keepNeg.Contains(baseMolecule);
                if (!positive && !negative)
                {
                    continue;
                }
                if (positive && negative)
                {
                    cluster.PositiveCharges = new int[] { 1 };
                    cluster.NegativeCharges = new int[] { 1 };
                    output.Add(pair.Key, cluster);
                    continue;
                }

                if (positive)
                {
                    cluster.PositiveCharges = new int[] { 1 };
                    cluster.NegativeCharges = new int[0];
                    output.Add(pair.Key, cluster);
                    continue;
                }

                cluster.PositiveCharges = new int[0];
                cluster.NegativeCharges = new int[] { 1 };
                output.Add(pair.Key, cluster);
            }
            return output;
        }

        /// <summary>
        /// Merges all library files without any occurrence filter and writes the result; at least
        /// one file is needed.
        /// </summary>
        private static void CombineLibrariesComplete(String[] files, String outFilePath)
        {
            Dictionary<String, SmallMoleculeCluster> library1 = ToDict(
                MoleculeListParser.Parse(false, false, files[0]));
            for (int i = 1; i < files.Length; i++)
            {
                Dictionary<String, SmallMoleculeCluster> library2 = ToDict(
                    MoleculeListParser.Parse(false, false, files[i]));
                library1 = Merge(library1, library2);
            }
            WriteLibrary(library1, outFilePath);
        }

        /// <summary>
        /// Key-wise union of two libraries. Keys present in both are merged cluster by cluster,
        /// except keys containing "-", where library1's cluster is kept as it is. Keys present in
        /// only one library are copied. The cluster objects are shared with the inputs, not cloned.
        /// </summary>
        private static Dictionary<String, SmallMoleculeCluster> Merge(
            Dictionary<String, SmallMoleculeCluster> library1, Dictionary<String, SmallMoleculeCluster> library2)
        {
            Dictionary<String, SmallMoleculeCluster> output = new Dictionary<String, SmallMoleculeCluster>();
            String[] keys = ArrayUtils.UniqueValues(ArrayUtils.Concat(library1.Keys.ToArray(), library2.Keys.ToArray()));
            foreach (String key in keys)
            {
                if (library1.ContainsKey(key) && library2.ContainsKey(key))
                {
                    output.Add(key, key.Contains("-") ? library1[key] : Merge(library1[key], library2[key]));
                    continue;
                }
                if (library1.ContainsKey(key))
                {
                    output.Add(key, library1[key]);
                }
                else
                {
                    output.Add(key, library2[key]);
                }
            }
            return output;
        }

        /// <summary>
        /// Builds a new library from the library parsed without a file argument plus compositions
        /// observed in a peak table within matchPpm. Every base composition from either source
        /// becomes one cluster via Join, and the result is written sorted by mass.
        /// </summary>
        public static void MergeLibraryAndData(double matchPpm, string peaksFilePath, string outFilePath)
        {
            Dictionary<String, SmallMoleculeCluster> oldLibrary = ToDict(MoleculeListParser.Parse(false, false));
            Dictionary<string, Tuple<HashSet<String>, HashSet<int>>> matchesFromFile = ReadFromFile(peaksFilePath, matchPpm);
            var baseComps = GetAllBaseCompositions(oldLibrary, matchesFromFile);

            Dictionary<string, SmallMoleculeCluster> result = new Dictionary<string, SmallMoleculeCluster>();

            foreach (var baseComp in baseComps)
            {
                result.Add(baseComp, Join(oldLibrary.ContainsKey(baseComp) ? oldLibrary[baseComp] : null,
                    matchesFromFile.ContainsKey(baseComp) ? matchesFromFile[baseComp] : null));
            }
            WriteLibrary(result, outFilePath);
        }

        /// <summary>
        /// Unions the compositions and charges of the old cluster and the observed matches; either
        /// may be null. Each composition string is replaced by SmallMolecule's Composition before
        /// it enters the set. Compositions are then ordered by neutral mass and charges ascending,
        /// so {1, -1} becomes {-1, 1}.
        /// </summary>
        private static SmallMoleculeCluster Join(SmallMoleculeCluster old, Tuple<HashSet<string>, HashSet<int>> match)
        {
            HashSet<String> comps = new HashSet<string>();
            HashSet<int> charges = new HashSet<int>();

            if (old != null)
            {
                foreach (String comp in old.GetCompositions())
                {
                    comps.Add(new SmallMolecule(comp).Composition);
                }
                foreach (int charge in old.GetCharges())
                {
                    charges.Add(charge);
                }
            }

            if (match != null)
            {
                foreach (String comp in match.Item1)
                {
                    comps.Add(new SmallMolecule(comp).Composition);
                }
                foreach (int charge in match.Item2)
                {
                    charges.Add(charge);
                }
            }

            int[] charges2 = charges.ToArray();
            Array.Sort(charges2);


            String[] comps2 = comps.ToArray();

            double[] masses = new double[comps2.Length];
            for (int i = 0; i < masses.Length; i++)
            {
                masses[i] = new SmallMolecule(comps2[i]).GetNeutralMass();
            }

            int[] order = ArrayUtils.Order(masses);
            String[] result = new String[masses.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = comps2[order[i]];
            }

            return new SmallMoleculeCluster(result, charges2, false, false);
        }

        /// <summary>
        /// Flattens the parser's grouped clusters into a dictionary keyed by the base composition
        /// of each cluster's first molecule. Clusters that share a key are merged with the
        /// cluster-level Merge.
        /// </summary>
        private static Dictionary<String, SmallMoleculeCluster> ToDict(
            Dictionary<int, List<SmallMoleculeCluster>> x)
        {

            Dictionary<String, SmallMoleculeCluster> output = new Dictionary<String, SmallMoleculeCluster>();
            foreach (List<SmallMoleculeCluster> clusters in x.Values)
            {
                foreach (SmallMoleculeCluster cluster in clusters)
                {
                    String comp = cluster.SmallMolecules[0].GetBaseMolecule().Composition;
                    if (output.ContainsKey(comp))
                    {
                        output[comp] = Merge(output[comp], cluster);
                        continue;
                    }
                    output.Add(comp, cluster);
                }
            }
            return output;
        }

        /// <summary>
        /// Unions the compositions and charges of two clusters. Compositions are turned into
        /// Molecule objects, so the set decides duplicates by Molecule equality. The result is
        /// ordered by monoisotopic mass and written out as empirical formulas, with charges
        /// ascending.
        /// </summary>
        private static SmallMoleculeCluster Merge(SmallMoleculeCluster c1, SmallMoleculeCluster c2)
        {
            HashSet<Molecule> baseMolecules = new HashSet<Molecule>();
            HashSet<int> charges = new HashSet<int>();

            foreach (String comp in c1.GetCompositions())
            {
                baseMolecules.Add(new Molecule(comp));
            }
            foreach (int charge in c1.GetCharges())
            {
                charges.Add(charge);
            }

            foreach (String comp in c2.GetCompositions())
            {
                baseMolecules.Add(new Molecule(comp));
            }
            foreach (int charge in c2.GetCharges())
            {
                charges.Add(charge);
            }

            int[] charges2 = charges.ToArray();
            Array.Sort(charges2);


            Molecule[] comps2 = baseMolecules.ToArray();

            double[] masses = new double[comps2.Length];
            for (int i = 0; i < masses.Length; i++)
            {
                masses[i] = comps2[i].MonoIsotopicMass;
            }

            int[] order = ArrayUtils.Order(masses);
            String[] result = new String[masses.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = comps2[order[i]].GetEmpiricalFormula();
            }
            return new SmallMoleculeCluster(result, charges2, false, false);
        }

        /// <summary>
        /// Union of base compositions from both sources, returned sorted by neutral mass. Each old
        /// library cluster contributes the base of its first molecule.
        /// </summary>
        private static String[] GetAllBaseCompositions(Dictionary<String, SmallMoleculeCluster> oldLibrary, Dictionary<string, Tuple<HashSet<string>, HashSet<int>>> matchesFromFile)
        {
            HashSet<String> all = new HashSet<string>();
            foreach (var smc in oldLibrary.Values)
            {
                all.Add(smc.SmallMolecules[0].GetBaseMolecule().Composition);
            }
            foreach (String key in matchesFromFile.Keys)
            {
                all.Add(key);
            }
            String[] comps = all.ToArray();

            double[] masses = new double[comps.Length];

            for (int i = 0; i < masses.Length; i++)
            {
                masses[i] = new SmallMolecule(comps[i]).GetNeutralMass();
            }

            int[] order = ArrayUtils.Order(masses);
            return ArrayUtils.SubArray(comps, order);
        }

        /// <summary>
        /// Reads a peak table and groups rows with absolute Delta [ppm] below matchPpm by base
        /// composition. For each row it collects the composition and a charge of +1 for a trimmed
        /// ion mode of "+", or -1 otherwise. If the Delta column cannot be read, an empty result is
        /// returned. Groups whose compositions are all isotopic labels are removed.
        /// </summary>
        private static Dictionary<String, Tuple<HashSet<String>, HashSet<int>>> ReadFromFile(String peaksFilePath, double matchPpm)
        {
            // read file
            double[] delta;
            try
            {
                delta = TabSep.GetDoubleColumn("Delta [ppm]", peaksFilePath, '\t');
            }
            catch (Exception)
            {
                return new Dictionary<string, Tuple<HashSet<string>, HashSet<int>>>();
            }
            string[] polarity = TabSep.GetColumn("Ion mode", peaksFilePath, '\t');
            String[] comps = TabSep.GetColumn("Composition", peaksFilePath, '\t');
            List<int> inds = new List<int>();

            // find entries that match
            for (int i = 0; i < delta.Length; i++)
            {
                // Strictly below matchPpm keeps the row, which is the opposite test to ReadData's
                // unmatched filter.
                bool keep = Math.Abs(delta[i]) < matchPpm;
                if (keep)
                {
                    inds.Add(i);
                }
            }

            Dictionary<String, Tuple<HashSet<String>, HashSet<int>>> result = new Dictionary<string, Tuple<HashSet<String>, HashSet<int>>>();
            // collect all comps and charges per base comp
            foreach (int ind in inds)
            {
                bool isPositive = polarity[ind].Trim().Equals("+");
                String comp = comps[ind];
                SmallMolecule molecule = new SmallMolecule(comp);
                SmallMolecule baseMolecule = molecule.GetBaseMolecule();
                String baseComp = baseMolecule.Composition;

                if (!result.ContainsKey(baseComp))
                {
                    result.Add(baseComp, new Tuple<HashSet<string>, HashSet<int>>(new HashSet<String>(), new HashSet<int>()));
                }

                result[baseComp].Item1.Add(comp);
                if (isPositive)
                {
                    result[baseComp].Item2.Add(1);
                }
                else
                {
                    result[baseComp].Item2.Add(-1);
                }
            }

            // remove entries where all comps are labeled

            HashSet<String> remove = new HashSet<string>();
            // Keys are gathered first and removed in a second loop because a Dictionary cannot be
            // changed while it is being enumerated.
            foreach (var pair in result)
            {
                if (!HasUnlabeled(pair.Value.Item1.ToArray()))
                {
                    remove.Add(pair.Key);
                }
            }
            foreach (var comp in remove)
            {
                result.Remove(comp);
            }

            return result;
        }

        /// <summary>
        /// Writes a tab-separated library with the header Nominal mass, Compositions, Charges. Rows
        /// are sorted by the neutral mass of the key composition, and each row's nominal mass comes
        /// from that key.
        /// </summary>
        private static void WriteLibrary(Dictionary<String, SmallMoleculeCluster> result, String outFilePath)
        {
            StreamWriter writer = new StreamWriter(outFilePath);
            writer.WriteLine("Nominal mass\tCompositions\tCharges");
            String[] comps = result.Keys.ToArray();
            comps = SortByMass(comps);
            foreach (String comp in comps)
            {
                WriteLibrary(writer,
                    new SmallMolecule(comp).NominalMass,
                    result[comp]);
            }
            writer.Close();
        }

        /// <summary>
        /// One row: nominal mass, the cluster's comma-joined compositions and its comma-joined
        /// charges.
        /// </summary>
        private static void WriteLibrary(StreamWriter writer, int nomMass, SmallMoleculeCluster cluster)
        {
            writer.Write(nomMass + "\t");
            writer.Write(StringUtils.Concat(",", cluster.GetCompositions()));
            writer.WriteLine("\t" + StringUtils.Concat(",", cluster.GetCharges()));
        }

        /// <summary>
        /// Orders compositions by neutral mass; zero or one entry is returned unchanged without
        /// building any molecule.
        /// </summary>
        private static String[] SortByMass(String[] comps)
        {
            if (comps.Length < 2)
            {
                return comps;
            }
            double[] masses = new double[comps.Length];
            for (int i = 0; i < masses.Length; i++)
            {
                masses[i] = new SmallMolecule(comps[i]).GetNeutralMass();
            }
            int[] order = ArrayUtils.Order(masses);
            return ArrayUtils.SubArray(comps, order);
        }
        /// <summary>
        /// Returns true as soon as one composition is not an isotopic label, and false for an empty
        /// array.
        /// </summary>
        private static bool HasUnlabeled(String[] comp)
        {
            foreach (String comp2 in comp)
            {
                SmallMolecule mol = new SmallMolecule(comp2);
                if (!mol.IsIsotopicLabel)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
