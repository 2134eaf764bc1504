/*
 * Runs the per-file stages of LC-MS feature processing, plus two cross-file steps: a mass-error
 * normalization fit and a run-info summary. The per-file stages are peak detection on an MS1 or
 * DIA MS2 layer, isotope clustering with MS/MS-to-peak matching, MS/MS file preparation and
 * multiplet mass precalculation. Most entry points read DorleRaParams from a parameter file, pick
 * a file (and, where needed, a DIA index), return early for TIMS runs, and open that run's layer.
 * Stages hand data on through the shared PeakListLayerData and through files under each run's base
 * path. GetMatches nulls the peak list's center m/z and time arrays once matching is done.
 * AssembleRunInfo must write each file's runInfo before FinishRunInfo combines them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Data.RunTypes;
using DorleRaLibS.Domains.Peptides.Neucode;
using DorleRaLibS.Domains.Peptides.Search;
using DorleRaLibS.Util;
using MsLib.Raw;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Features
{
    /// <summary>
    /// Stateless helpers: each entry point builds its own Run, layers and parameters from the file
    /// path it is given.
    /// </summary>
    public static class FeatureDetectionUtil
    {
        /// <summary>
        /// diaIndex 0 processes the MS1 layer; a diaIndex n &gt; 0 processes DIA MS2 window n - 1
        /// from GetDiaMs2Indices.
        /// </summary>
        private static void DetectPeaks(LcmsRunType lcmsRunType, BaseLibS.Ms.RawFileLayer rawFile, RunLayer runLayer, string basePath,
            GroupParams param, BoxCarMode mode, bool positiveMode, int diaIndex, bool needsBackgroundSubtraction)
        {
            PeakListLayerData peakList = new PeakListLayerData(basePath);
            // MS1 branch: choose a raw layer, detect peaks, optionally refine them, add a NeuCode
            // pass where needed, then store raw scan info and counts.
            if (diaIndex == 0)
            {
                bool neucode = Equals(lcmsRunType, LcmsRunTypes.neuCode);
                bool boxCar = lcmsRunType.IsBoxcar;
                // For NeuCode with several MS1 resolutions, in-silico low resolution means
                // resampling the scans of resolution index 1 to neucodeResolution; otherwise the
                // scans of resolution index 0 are used. For NeuCode with one resolution, all MS1
                // scans are resampled. BoxCar uses consecutive SIM scans under the given mode.
                // Every other run type uses plain MS1.
                RawLayer rawLayer = neucode
                    ? rawFile.Ms1ResolutionValues.Length > 1
                        ? param.neucodeInSilicoLowRes
                            ? new RawLayerMs1(rawFile, rawFile.GetMs1IndsForResolution(1), param.neucodeResolution,
                                param.neucodeResolutionInMda)
                            {
                                Buffered = true
                            }
                            : new RawLayerMs1(rawFile, rawFile.GetMs1IndsForResolution(0)) {Buffered = true}
                        : new RawLayerMs1(rawFile, param.neucodeResolution, param.neucodeResolutionInMda) {Buffered = true}
                    : boxCar
                        ? (RawLayer) new RawLayerMs1BoxCarScans(rawFile, rawFile.GetConsecutiveSimScans(), mode) {Buffered = true}
                        : new RawLayerMs1(rawFile) {Buffered = true};

                // Output goes to basePath + Suffix.peaks; the neucode and IsDia flags are passed
                // through to detection.
                PeakDetection.Detect(param, rawLayer, basePath + Suffix.peaks, true, true, neucode, lcmsRunType.IsDia, false);
                // Index data is rebuilt after detection and again after refinement, because
                // refinement rewrites the peak list it was built from.
                peakList.SetIndexData(neucode);
                if (param.peakRefinement)
                {
                    PeakRefinement.RefinePeaks(peakList, 1, param.maxCharge, param.intensityDetermination, rawLayer);
                    peakList.SetIndexData(neucode);
                }
                // NeuCode runs get a second detection on the resolution-1 scans, or on all MS1
                // scans if only one resolution exists. It writes a separate peaksNeucode file with
                // its own index.
                if (neucode)
                {
                    var rawLayerNeucode = rawFile.Ms1ResolutionValues.Length <= 1
                        ? new RawLayerMs1(rawFile) { Buffered = true }
                        : new RawLayerMs1(rawFile, rawFile.GetMs1IndsForResolution(1)) { Buffered = true };
                    PeakDetection.Detect(param, rawLayerNeucode, basePath + Suffix.peaksNeucode, true, true, true, false, false);
                    peakList.SetIndexDataNeucode();
                }

                peakList.SetRawInfo(rawFile.Ms2ScanNumbers, rawFile.Ms1Rt, rawFile.Ms2Rt);
                peakList.WriteCounts(lcmsRunType, rawFile);
                // This flag is true only for NeuCode runs, so peak rewiring happens only for
                // NeuCode data processed in positive mode.
                bool positive = Equals(lcmsRunType, LcmsRunTypes.neuCode);
                if (positive & positiveMode)
                {
                    NeucodeCluster.RewirePeaks(runLayer, peakList, rawFile, param);
                }
            }
            else
            {
                // DIA branch: diaIndex 3, for example, selects window 2 and writes ".peaks.dia2".
                int[][] diaInds = rawFile.GetDiaMs2Indices();
                int diaIndex2 = diaIndex - 1;
                RawLayer rawLayer;
                // The background file holds two double arrays that must be read in this order: m/z
                // values first, then intensities. Both feed RawLayerMs2Bg together with the
                // subtraction factor.
                if (needsBackgroundSubtraction)
                {
                    var path = basePath + ".bg.dia" + diaIndex2;
                    var reader = FileUtils.GetBinaryReader(path);
                    var bgMzs = FileUtils.ReadDoubleArray(reader);
                    var bgIntensities = FileUtils.ReadDoubleArray(reader);
                    reader.Close();
                    rawLayer = new RawLayerMs2Bg(rawFile, diaInds[diaIndex2], bgMzs, bgIntensities,
                        param.diaBackgroundSubtractionFactor) { Buffered = true };
                }
                else
                {
                    rawLayer = new RawLayerMs2(rawFile, diaInds[diaIndex2]) { Buffered = true };
                }

                // Each DIA window gets its own peaks file and its own index, so windows can be
                // processed as independent tasks.
                PeakDetection.Detect(param, rawLayer, basePath + ".peaks.dia" + diaIndex2, true, true, false, true, true);
                peakList.SetIndexDataDia(diaIndex2);
            }
        }

        /// <summary>
        /// Performs detection of 'peaks' in the RawMS data.
        /// Peaks correspond to runs of signal in profile mode data.
        /// </summary>
        internal static void DetectFeatures(string mqparFile, int taskIndex, bool positiveMode)
        {
            // The task index is mapped through the workflow run info to a file index and a DIA
            // index. One task handles one MS1 layer or one DIA window.
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            (int fileIndex, int diaInd) = WorkflowModel.ReadRunInfo(mqpar).GetIndicesClusterFeatures(taskIndex);
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            LcmsRunType lcmsRunType = param.lcmsRunType;
            // TIMS runs do no work here.
            if (lcmsRunType.IsTims)
            {
                return;
            }
            var run = new Run(mqpar.RawFilePath(fileIndex));
            var runLayer = run.GetLayer(positiveMode);
            var rawFile = runLayer.RawFileLayer;
            // NeedsBackgroundSubtraction comes from the run's raw file. It only matters when
            // diaInd is above zero.
            DetectPeaks(lcmsRunType, rawFile, runLayer, runLayer.BasePath, param, mqpar.BoxCarMode, positiveMode, diaInd,
                run.RawFile.NeedsBackgroundSubtraction);
        }

        internal static void Deisotoping(string mqparFile, int taskIndex, bool positiveMode)
        {
            // Set up like DetectFeatures: the same task-to-(file, DIA index) mapping and the same
            // early return for TIMS.
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            (int fileIndex, int diaInd) = WorkflowModel.ReadRunInfo(mqpar).GetIndicesClusterFeatures(taskIndex);
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            LcmsRunType lcmsRunType = param.lcmsRunType;
            if (lcmsRunType.IsTims)
            {
                return;
            }
            var run = new Run(mqpar.RawFilePath(fileIndex));
            var runLayer = run.GetLayer(positiveMode);
            var rawFile = runLayer.RawFileLayer;
            DeIsotoping(mqpar, param, lcmsRunType.IsDia, runLayer,
                rawFile, lcmsRunType, diaInd);
        }

        /// <summary>
        /// Prepares data for MSMS search (deisotoping, writing msms.txt and alike)
        /// </summary>
        internal static void MsmsPreparation(string mqparFile, int fileIndex, bool positiveMode)
        {
			// Takes a file index directly rather than a task index, so this runs once per file.
			DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            LcmsRunType lcmsRunType = param.lcmsRunType;
            if (lcmsRunType.IsTims)
            {
                return;
            }
            var run = new Run(mqpar.RawFilePath(fileIndex));
            var runLayer = run.GetLayer(positiveMode);
            var rawFile = runLayer.RawFileLayer;
            ProcessMsms(mqpar, param, runLayer, rawFile);
        }

        /// <summary>
        /// Clusters isotopes and matches MS/MS for one layer. Everything after that is written only
        /// when diaIndex is 0, that is, for the MS1 layer.
        /// </summary>
        private static void DeIsotoping(DorleRaParams mqpar, GroupParams param, bool isDia, RunLayer runLayer, BaseLibS.Ms.RawFileLayer rawFile,
            LcmsRunType lcmsRunType, int diaIndex)
        {
            PeakListLayerData peakList = runLayer.PeakListLayer;
            bool isNeucode = Equals(lcmsRunType, LcmsRunTypes.neuCode);
            var basePath = runLayer.BasePath;
            // Clustering and matching must come first; the writes below read the clusters and
            // matches they store on peakList.
            DeisotopeAndMatchMsms(isDia, isNeucode, rawFile, peakList, mqpar, param, diaIndex);
            
            // write stuff
            if (diaIndex == 0)
            {
                // These arrays are released before label-partner search. Only the clusters and
                // multiplets are still needed.
                peakList.IsotopeClusterIndices = null;
                peakList.MinTimes = null;
                peakList.MaxTimes = null;
                // Allowed isotope offset between label partners grows with the number of MS1 mass
                // ranges: 1 range gives 1, 3 ranges give 5.
                int maxIsotopeDiff = (rawFile.Ms1MassRangeCount - 1) * 2 + 1;
                peakList.FindLabelPartners(lcmsRunType, mqpar, param, maxIsotopeDiff, rawFile, basePath);
                // Clusters are written and then dropped to free memory before multiplets are
                // written.
                peakList.WriteIsotopeClusters();
                peakList.IsotopeClusters = null;
                peakList.WriteMultiplets();
                // Scan-number-to-isotope and scan-number-to-multiplet lookups exist only for
                // non-DIA runs.
                if (!isDia)
                {
                    peakList.AssembleScanNumToIsotopeIndex(rawFile);
                    peakList.AssembleScanNumToMultipletIndex(rawFile);
                }
                peakList.Multiplets = null;
                // Non-DIA only: first writes, then charge pairs and intensity correction (both
                // computed before Write2 saves them), then MS2-based fills.
                if (!isDia)
                {
                    peakList.IsotopeClusterIndices = null;
                    Write1(lcmsRunType, peakList, rawFile);
                    peakList.FindChargePairs(param);
                    peakList.CalcIntensityCorrection(param, rawFile);
                    Write2(peakList);
                    // Holds the MS2 scan count, which is passed to both fill methods.
                    var matchedMass = runLayer.RawFileLayer.Ms2Count;
                    peakList.FillIntensityPercentage(matchedMass);
                    peakList.FillPrecursorIntensity(matchedMass);
                }
            }
        }

        /// <summary>
        /// Actual deisotoping, followed by matching of MS/MS spectra to peaks.
        /// </summary>
        private static void DeisotopeAndMatchMsms(bool isDia, bool isNeucode, BaseLibS.Ms.RawFileLayer rawFile, PeakListLayerData peakList,
            DorleRaParams mqpar, GroupParams param, int diaIndex)
        {
            // With the flag false, isotope clusters are found before matching, and matching is
            // told deisotoping is done so it can favour clustered peaks.
            bool fragpipeIsotopeDetection = false;
            if (!fragpipeIsotopeDetection)
            {
                peakList.FindIsotopeClusters(param, isNeucode, fragpipeIsotopeDetection, diaIndex);
            }

            // MS/MS matching and the scan-to-peak map apply only to non-DIA MS1 layers.
            if (!isDia && diaIndex == 0)
            {
                MatchMsmsToPeaks(rawFile, peakList, mqpar.ms2PrecursorShift, !fragpipeIsotopeDetection);
                peakList.AssembleScanNumToPeakIndex(rawFile);
            }

            if (fragpipeIsotopeDetection)
            {
                peakList.FindIsotopeClusters(param, isNeucode, fragpipeIsotopeDetection, diaIndex);
            }
        }

        /// <summary>
        /// Prepares for MSMS search
        /// </summary>
        private static void ProcessMsms(DorleRaParams mqpar, GroupParams param, RunLayer run,
            BaseLibS.Ms.RawFileLayer rawFile)
        {
            PeakListLayerData peakList = run.PeakListLayer;
            // DIA runs skip MS/MS and MS3 preparation entirely.
            if (!param.lcmsRunType.IsDia)
            {
                MsmsFileWriting.PrepareMsms(run, rawFile, peakList, param, true, mqpar);
                MsmsFileWriting.PrepareMs3(run, rawFile, peakList, param, mqpar);
            }
        }

        internal static void Write1(LcmsRunType lcmsRunType, GenericPeakListLayerData peakList, BaseLibS.Ms.RawFileLayer rawFile)
        {
            // Raw scan info is attached first so that the writes below can resolve scan numbers
            // and retention times.
            peakList.SetRawInfo(rawFile.Ms2ScanNumbers, rawFile.Ms1Rt, rawFile.Ms2Rt);
            peakList.WriteMsmsMatches();
            peakList.WriteMsmsMatchesMulti();
            peakList.WriteScanInfoMulti();
            peakList.WriteScanInfoIso();
            peakList.WriteScanInfoPeak();
            peakList.WriteMzrtInfo();
        }

        internal static void Write2(GenericPeakListLayerData peakList)
        {
            // Writes multiplets, charge pairs, intensity correction and version after
            // FindChargePairs and CalcIntensityCorrection have filled them.
            peakList.WriteMultiplets();
            peakList.WriteChargePairs();
            peakList.WriteIntensityCorrection();
            peakList.WriteVersion();
        }

        /// <summary>
        /// Matches the precursors of all MS/MS scans to MS1 peaks
        /// </summary>
        private static void MatchMsmsToPeaks(BaseLibS.Ms.RawFileLayer rawFile, PeakListLayerData peakList, double ms2PrecShift, bool deisotopingDone)
        {
            // Every MS2 scan is a candidate, with its precursor m/z corrected by ms2PrecShift.
            // msmsInd here is the identity 0..count-1.
            var count = rawFile.Ms2Count;
            var ms2Mz = new List<double>();
            var msmsInd = new List<int>();
            var ms2Times = new List<double>();
            for (var i = 0; i < count; i++)
            {
                var mz = rawFile.GetMs2ParentMz(i, ms2PrecShift);
                var time = rawFile.GetMs2Time(i);
                ms2Mz.Add(mz);
                msmsInd.Add(i);
                ms2Times.Add(time);
            }
            // Strict matching comes first; it fills takenInd with the scans it assigned.
            var matches = GetMatches(rawFile, peakList, out var takenInd, ms2Mz.ToArray(), ms2Times.ToArray(), msmsInd, deisotopingDone);
            // Scans still unassigned are then offered to peaks within ±0.49 m/z and inside the
            // peak's time range.
            var ms2ToPeakInd = GetMs2ToPeakInd(peakList, takenInd, ms2Mz, ms2Times);
            // A scan with a single candidate peak goes to it; with several, it goes to the peak
            // whose center m/z is closest.
            foreach (var ms2M in ms2ToPeakInd.Keys)
            {
                var peakInds = ms2ToPeakInd[ms2M];
                if (peakInds.Count == 0) continue;
                if (peakInds.Count == 1)
                {
                    AddMatch(matches, peakInds[0], ms2M);
                    continue;
                }
                var bestInd = GetBestPeakId(peakList, peakInds, ms2Mz[ms2M]);
                AddMatch(matches, bestInd, ms2M);
            }

            // Rewrites local scan positions to MS2 indices through msmsInd, then stores the
            // per-peak arrays.
            ConvertMatches(matches, msmsInd);
            peakList.MsmsMatches = matches;
        }

        /// <summary>
        /// Maps in place every entry of every non-null match array through msmsInd. Peaks without
        /// matches stay null.
        /// </summary>
        public static void ConvertMatches(IList<int[]> matches, IList<int> msmsInd)
        {
            foreach (var match in matches)
            {
                if (match == null) continue;
                for (var j = 0; j < match.Length; j++)
                {
                    match[j] = msmsInd[match[j]];
                }
            }
        }

        /// <summary>
        /// Returns the candidate with the smallest absolute m/z distance; ties keep the earlier
        /// candidate because the comparison is strict. For mz 500.0 with centers 499.8 and 500.1,
        /// the second wins (0.1 &lt; 0.2). peakIds must not be empty.
        /// </summary>
        public static int GetBestPeakId(GenericPeakListLayerData peakList, IList<int> peakIds, double mz)
        {
            int bestInd = -1;
            double bestDist = double.MaxValue;
            for (int i = 0; i < peakIds.Count; i++)
            {
                double dist = Math.Abs(mz - peakList.CenterMz[peakIds[i]]);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestInd = i;
                }
            }
            return peakIds[bestInd];
        }

        public static void AddMatch(IList<int[]> matches, int index, int ms2Id)
        {
            // Creates a one-element array on first use; later scans are appended.
            matches[index] = matches[index] == null ? new int[] { ms2Id } : ArrayUtils.Concat(matches[index], ms2Id);
        }

        /// <summary>
        /// Builds a map from each MS2 scan to every peak that could hold it. Peaks are scanned in
        /// index order, so each list is ascending.
        /// </summary>
        public static Dictionary<int, IList<int>> GetMs2ToPeakInd (GenericPeakListLayerData peakList,
            ICollection<int> takenMs2, IList<double> ms2Masses, IList<double> ms2Times)
        {
            // Sorting masses once allows a binary-search window per peak; indicesForSort maps
            // sorted positions back to scan indices.
            var indicesForSort = ArrayUtils.Order(ms2Masses);
            var ms2MassesSorted = ArrayUtils.SubArray(ms2Masses, indicesForSort);
            var ms2ToPeak = new Dictionary<int, IList<int>>();
            int ind = 0;
            while (ind < peakList.PeakCount)
            {
                var mass = peakList.CenterMz[ind];
                // Fixed ±0.49 m/z window: a center of 600.30 covers 599.81 to 600.79.
                var low = mass - 0.49;
                var high = mass + 0.49;
                var minTimes = peakList.MinTimes[ind];
                var maxTimes = peakList.MaxTimes[ind];
                int ms2Low = ArrayUtils.CeilIndex(ms2MassesSorted, low);
                int ms2High = ArrayUtils.FloorIndex(ms2MassesSorted, high);
                // A -1 from either bound lookup means no usable range, so the peak is skipped.
                if (ms2Low == -1 || ms2High == -1)
                {
                    ind++;
                    continue;
                }
                for (int ms2Sorted = ms2Low; ms2Sorted <= ms2High; ms2Sorted++)
                {
                    var ms2 = indicesForSort[ms2Sorted];
                    // Scans already taken by strict matching are not offered again.
                    if (takenMs2.Contains(ms2)) continue;
                    var ms2Time = ms2Times[ms2];
                    if (ms2Time > maxTimes ||ms2Time < minTimes) 
                        continue;
                    if (!ms2ToPeak.ContainsKey(ms2)) ms2ToPeak.Add(ms2, new List<int>());
                    ms2ToPeak[ms2].Add(ind);
                }
                ind++;
            }
            return ms2ToPeak;
        }

        /// <summary>
        /// Assigns each MS2 scan to at most one peak, in three rounds. The first round uses a ±100
        /// ppm window plus a shape check against the peak. The next two use widening ppm windows
        /// without the shape check, first for clustered peaks only, then for all peaks. When peaks
        /// compete in one round, the lower peak index wins.
        /// </summary>
        public static unsafe int[][] GetMatches(BaseLibS.Ms.RawFileLayer rawFile, PeakListLayerData peakList,
            out HashSet<int> takenInd, double[] ms2Mz, double[] ms2Times, IList<int> msmsInd, bool deisotopingDone)
        {
            var matches = new int[peakList.PeakCount][];
            var indicesForSort = ArrayUtils.Order(ms2Mz);
            var ms2MzSorted = ArrayUtils.SubArray(ms2Mz, indicesForSort);
            takenInd = new HashSet<int>();
            for (int i = 0; i < peakList.PeakCount; i++)
            {
                var found = new List<int>();
                // ±100 ppm window: a center of 500.0 covers 499.95 to 500.05.
                var low = peakList.CenterMz[i] * 0.9999;
                var high = peakList.CenterMz[i] * 1.0001;
                var minTimes = peakList.MinTimes[i];
                var maxTimes = peakList.MaxTimes[i];
                Peak peak = null;
                var ms2Low = ArrayUtils.CeilIndex(ms2MzSorted, low);
                var ms2High = ArrayUtils.FloorIndex(ms2MzSorted, high);

                if (ms2Low == -1 || ms2High == -1) continue;
                for (var int2 = ms2Low; int2 <= ms2High; int2++)
                {
                    var ind2 = indicesForSort[int2];
                    var curMz = ms2Mz[ind2];
                    var curTime = ms2Times[ind2];
                    if (curTime > maxTimes ||curTime < minTimes) 
                        continue;
                    // The full peak is loaded lazily, only when some scan passes the time filter.
                    if (peak == null) peak = peakList.GetPeak(i);
                    var ind = msmsInd[ind2];
                    // The MS1 scan just before the MS2 scan is the one checked against the peak's
                    // extent.
                    var ms1Ind = rawFile.GetPreviousMs1IndForMs2Ind(ind);
                    if (!Contains(peak, curMz, curTime, minTimes, maxTimes, ms1Ind)) continue;
                    // A scan already claimed by an earlier peak is skipped. The first peak in
                    // index order keeps it.
                    if (takenInd.Contains(ind2)) continue;
                    found.Add(ind2);
                    takenInd.Add(ind2);
                }
                if (found.Count > 0)
                {
                    matches[i] = found.ToArray();
                    Array.Sort(matches[i]);
                }
            }
            var count = peakList.PeakCount;
            // Arrays are pinned so the interval passes can take raw pointers.
            fixed (double* cMz = peakList.CenterMz)
            fixed (double* cMin = peakList.MinTimes)
            fixed (double* cMax = peakList.MaxTimes)
            fixed (int* cInd = peakList.IsotopeClusterIndices)
            {
                if (deisotopingDone)
                {
                    const int maxNMz = 10;
                    // Tolerances step from 0.00001 to 0.0001 (10 to 100 ppm). Narrow windows go
                    // first, so a scan goes to the closest peak in relative terms.
                    for (int interval = 1; interval <= maxNMz; interval++)
                        MatchInterval(count, cMz, cMin, cMax, cInd, matches, indicesForSort, ms2MzSorted, ms2Mz, ms2Times, takenInd, 0.00001 * interval,
                            true);
                }
                for (int interval = 1; interval <= 10; interval++)
                    MatchInterval(count, cMz, cMin, cMax, cInd, matches, indicesForSort, ms2MzSorted, ms2Mz, ms2Times, takenInd, 0.00001 * interval,
                        false);
            }
            // The arrays are released once matching is done; later code must not expect them on
            // peakList.
            peakList.CenterMz = null;
            peakList.MinTimes = null;
            peakList.MaxTimes = null;
            return matches;
        }

        /// <summary>
        /// Runs one tolerance round: for each peak, collects the untaken scans within the relative
        /// m/z window and the peak's time range, and appends them. With onlyIso set, peaks with a
        /// negative cluster index are skipped.
        /// </summary>
        private static unsafe void MatchInterval(int count, double* cMz, double* minTimes, double* maxTimes, int* cInd,
            int[][] matches, int[] mzOrder, double[] ms2MzSorted, double[] ms2Mz, double[] ms2Times,
            HashSet<int> takenInd, double interval, bool onlyIso)
        {
            for (int i = 0; i < count; i++)
            {
                if (onlyIso && cInd[i] < 0) continue;
                var low = cMz[i] * (1 - interval);
                var high = cMz[i] * (1 + interval);
                var time1 = minTimes[i];
                var time2 = maxTimes[i];
                var found = new List<int>();
                var ms2Low = ArrayUtils.CeilIndex(ms2MzSorted, low);
                var ms2High = ArrayUtils.FloorIndex(ms2MzSorted, high);
                if (ms2Low == -1 || ms2High == -1) continue;
                for (var int2 = ms2Low; int2 <= ms2High; int2++)
                {
                    var ind2 = mzOrder[int2];
                    var curMz = ms2Mz[ind2];
                    var curTime = ms2Times[ind2];
                    if (curTime > time2 || curTime < time1) 
                        continue;
                    // Each scan's own m/z is checked again against the window before it is
                    // accepted.
                    if (curMz > high || curMz < low) continue;
                    if (takenInd.Contains(ind2)) continue;
                    found.Add(ind2);
                    takenInd.Add(ind2);
                }
                if (found.Count > 0)
                {
                    // New scans join any earlier matches, and the array is re-sorted so every
                    // peak's list stays ascending.
                    matches[i] = matches[i] == null ? found.ToArray() : ArrayUtils.Concat(matches[i], found.ToArray());
                    Array.Sort(matches[i]);
                }
            }
        }

       /// <summary>
       /// Three checks in order: time inside the peak's range, m/z inside the peak's outer bounds,
       /// then the peak's own test at the given MS1 index.
       /// </summary>
       private static bool Contains (Peak p, double ms2M, double ms2T, double minTime, double maxTime, int ms1Ind)
       {
           if (ms2T > maxTime || ms2T < minTime )
               return false;
           if (ms2M > p.MzMaxMax || ms2M < p.MzMinMin)
               return false;
           return p.Contains(ms2M, ms1Ind);
       }

        /// <summary>
        /// Precalculates masses of multiplets
        /// </summary>
        public static void PrecalcMasses(string mqparFile, int fileIndex)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            bool isTims = param.lcmsRunType.IsTims;
            // The step size given to PrecalcMasses depends on the run type: 100000 for TIMS,
            // 2000000 otherwise. TIMS is not skipped here, since CreateRunLayer takes the run
            // type.
            int step = isTims ? 100000 : 2000000;
            var run = RunUtil.CreateRunLayer(param.lcmsRunType, mqpar.FilePaths[fileIndex]);
            var peakList = run.GenericPeakListLayer;
            peakList.PrecalcMasses(step, isTims);
            peakList.WriteMultiplets();
            peakList.WriteIsotopeClusters();
            // The run is disposed after the multiplets and isotope clusters have been written.
            run.Dispose();
        }

        /// <summary>
        /// Gets estimate of uncertainty of measured mass as the standard error of the mean
        /// </summary>
        public static double GetMassErrorEstimate(int[] isoClusterIndices, int[] isotopePatternStart, double[] massShifts,
            Func<int, IsotopeCluster> getIsotopeCluster, Dictionary<int, SlimPeak2> peaks)
        {
            // Takes 150 bootstrap mass estimates and returns their spread. The variance divides by
            // rep, not rep - 1, and its square root is returned as the error estimate.
            const int rep = 150;
            var masses = new double[rep];
            for (int i = 0; i < rep; i++)
            {
                masses[i] = GetFullIsotopePatternMassEstimateBootstrap(isoClusterIndices, isotopePatternStart, massShifts,
                    getIsotopeCluster, peaks);
            }
            double sum = 0;
            for (int i = 0; i < rep; i++)
            {
                sum += masses[i];
            }
            double mean = sum / rep;
            double var = 0;
            for (int i = 0; i < rep; i++)
            {
                var += (mean - masses[i])*(mean - masses[i]);
            }
            var /= rep;
            var = Math.Sqrt(var);
            return var;
        }

        /// <summary>
        /// Converts each centroid of each member peak to a neutral mass: (mz - proton) * charge.
        /// For charge 2 at m/z 500.5 that is about 998.99. It then subtracts the average offset of
        /// isotope index j + start and the cluster's mass shift. The intensity-weighted mean of one
        /// bootstrap resample of these values is returned.
        /// </summary>
        internal static double GetFullIsotopePatternMassEstimateBootstrap(IList<int> isoClusterIndices,
            IList<int> isotopePatternStart,IList<double> massShifts,
            Func<int, IsotopeCluster> getIsotopeCluster, IDictionary<int, SlimPeak2> peaks)
        {
            var masses = new List<double>();
            var intensities = new List<double>();
            for (int i = 0; i < isoClusterIndices.Count; i++)
            {
                // A negative entry means the multiplet has no cluster in that slot.
                if (isoClusterIndices[i] < 0) continue;
                var cluster = getIsotopeCluster(isoClusterIndices[i]);
                var charge = cluster.Charge;
                for (int j = 0; j < cluster.Members.Length; j++)
                {
                    // Members whose isotope index would be negative are left out of the first
                    // pass.
                    if (j + isotopePatternStart[i] < 0) continue;
                    var peakInd = cluster.Members[j];
                    SlimPeak2 peak = peaks[peakInd];
                    for (int k = 0; k < peak.Count; k++)
                    {
                        intensities.Add(peak.GetIntensity(k));
                        var mz = peak.GetMz(k);
                        var mass = (mz - Molecule.massProton) * charge;
                        masses.Add(
                            mass - MolUtil.GetAverageDifferenceToMonoisotope(mass, j + isotopePatternStart[i]) - massShifts[i]);
                    }
                }
            }
            // If any member contributed, the first pass is enough.
            if (masses.Count > 0)
            {
                return BootstrapWeightedMean(masses, intensities);
            }
            // Fallback when every member was skipped: all members are used, with offsets of (j +
            // start) times the one-isotope difference. This allows negative isotope indices.
            for (int i = 0; i < isoClusterIndices.Count; i++)
            {
                if (isoClusterIndices[i] < 0) continue;
                var cluster = getIsotopeCluster(isoClusterIndices[i]);
                var charge = cluster.Charge;
                for (int j = 0; j < cluster.Members.Length; j++)
                {
                    var peakInd = cluster.Members[j];
                    SlimPeak2 peak = peaks[peakInd];
                    for (int k = 0; k < peak.Count; k++)
                    {
                        intensities.Add(peak.GetIntensity(k));
                        var mz = peak.GetMz(k);
                        var mass = (mz - Molecule.massProton)*charge;
                        masses.Add(
                            mass - (j + isotopePatternStart[i])*MolUtil.GetAverageDifferenceToMonoisotope(mass, 1) - massShifts[i]);
                    }
                }
            }
            return BootstrapWeightedMean(masses, intensities);
        }

        internal static double BootstrapWeightedMean(IList<double> x, IList<double> weights)
        {
            // The same bootstrap indices select both masses and weights, so each mass keeps its
            // own intensity.
            var indices = Bootstrap.GetBootstrapIndices(x.Count);
            return WeightedMean(x.SubArray(indices), weights.SubArray(indices));
        }

        /// <summary>
        /// Returns sum(x*w)/sum(w). With no items or zero total weight the division gives NaN or
        /// infinity.
        /// </summary>
        private static double WeightedMean(IList<double> x, IList<double> weights)
        {
            double sum = 0, wsum = 0;
            for (int i = 0; i < x.Count; i++)
            {
                sum += x[i]*weights[i];
                wsum += weights[i];
            }
            return sum/wsum;
        }

        public static void CalcErrorCorrection(string mqparFile, int nthreads)
        {
            // Fits one mass-error normalization per group of files that share the ppm setting,
            // first MS1 resolution and NeuCode flag. NeuCode groups are skipped.
            var mqpar = DorleRaParams.Read(mqparFile);
            var rawFiles = mqpar.FilePaths;
            var res2Raw = GetRes2Raw(rawFiles, mqpar);
            foreach (var pair in res2Raw)
            {
                if (pair.Key.Item3)
                    continue;
                CalcErrorCorrection(pair.Value.ToArray(), nthreads, pair.Key.Item1);
            }
        }

        private static Dictionary<Tuple<bool, double, bool>, List<string>> GetRes2Raw (IList<string> rawFiles, DorleRaParams mqpar)
        {
            var res2Raw = new Dictionary<Tuple<bool, double, bool>, List<string>>();
            for (var index = 0; index < rawFiles.Count; index++)
            {
                var rawFile = rawFiles[index];
                var groupParams = mqpar.GetGroupParamsForFile(index);
                var runLayer = new Run(rawFile).GetPosLayer();
                var rawFileLayer = runLayer.RawFileLayer;
                var resolutionValues = rawFileLayer.Ms1ResolutionValues;
                // Files that report no MS1 resolution get int.MaxValue, so they all fall into one
                // group.
                var resolution = resolutionValues != null && resolutionValues.Length > 0
                    ? resolutionValues[0]
                    : int.MaxValue;
                var inPpm = groupParams.recalibrationInPpm;
                var neucode = Equals(groupParams.lcmsRunType, LcmsRunTypes.neuCode);

                var key = new Tuple<bool, double, bool>(inPpm, resolution, neucode);
                if (!res2Raw.ContainsKey(key)) res2Raw.Add(key, new List<string>());
                res2Raw[key].Add(rawFile);
                runLayer.Dispose();
            }
            return res2Raw;
        }

        /// <summary>
        /// Pools charge-pair mass errors and masses across all files of a group, then fits the
        /// normalization in ppm or Da.
        /// </summary>
        private static void CalcErrorCorrection(string[] rawFiles, int nthreads, bool inPpm)
        {
            var errs1 = new List<double>();
            var errs2 = new List<double>();
            var ms1 = new List<double>();
            var ms2 = new List<double>();
            var counter = 0;
            // The pooled pairs are capped at 2^27 - 1 (134,217,727).
            var max = (1 << 27) - 1;
            foreach (var rawFile in rawFiles)
            {
                var runLayer = new Run(rawFile).GetPosLayer();
                var peakList = runLayer.GenericPeakListLayer;
                // Calibration must be read before the charge pairs and multiplet errors are used.
                peakList.ReadCalibration();
                var charges = peakList.ChargePairs;
                var doBreak = false;
                foreach (var pair in charges)
                {
                    var index = pair[0];
                    var index2 = pair[1];
                    var mult1 = peakList.GetMultiplet(index);
                    var mult2 = peakList.GetMultiplet(index2);
                    var err1 = mult1.MassError;
                    var err2 = mult2.MassError;
                    var mass1 = mult1.Mass;
                    var mass2 = mult2.Mass;
                    errs1.Add(err1);
                    errs2.Add(err2);
                    ms1.Add(mass1);
                    ms2.Add(mass2);
                    counter++;
                    // Reaching the cap ends both loops; the current run layer is still disposed
                    // before the outer break.
                    if (counter >= max)
                    {
                        doBreak = true;
                        break;
                    }
                }
                runLayer.Dispose();
                if (doBreak) break;
            }
            if (inPpm)
                CalcErrorCorrectionPpm(rawFiles, nthreads, errs1, errs2, ms1, ms2, 0.00005, 1000);
            else
                CalcErrorCorrectionDa(rawFiles, nthreads, errs1, errs2, ms1, ms2, 0.00005, 1000);
        }

        /// <summary>
        /// Ranks pairs by combined squared error and splits them into equal-count bins. It fits a
        /// correction curve so that, in every bin, the median normalized deviation between the two
        /// masses is near 1. The result is written to every file in the group.
        /// </summary>
        private static void CalcErrorCorrectionDa(IEnumerable<string> rawFiles, int nthreads, IList<double> errs1,
            IList<double> errs2, IList<double> ms1, IList<double> ms2, double epsilon, int binsize)
        {
            var sum = new double[errs1.Count];
            for (var i = 0; i < sum.Length; i++)
            {
                sum[i] = errs1[i] * errs1[i] + errs2[i] * errs2[i];
            }
            var ind1 = ArrayUtils.Order(sum);
            // Bin count is count/1000, clamped to 1..40: 500 pairs give 1 bin, 25,000 give 25,
            // 100,000 give 40.
            var nbins = Math.Min(Math.Max((int) (ind1.Length/(double) binsize), 1), 40);
            var binind = new int[ind1.Length];
            for (var i = 0; i < ind1.Length; i++)
            {
                // Rank i goes to bin i*nbins/count; with 25 bins and 25,000 pairs, ranks 0–999
                // form bin 0.
                binind[ind1[i]] = i*nbins/ind1.Length;
            }
            var bininds = SplitInds(binind, nbins);
            // Curve knots are quantiles of all errors, limited to nbins/3 + 1 of them (9 for 25
            // bins).
            var errsX = GetXPositionsDa(errs1, errs2, (int) (nbins/3.0) + 1);
            var x = new double[nbins];
            var y1 = new double[nbins];
            var y2 = new double[nbins];
            for (int i = 0; i < nbins; i++)
            {
                x[i] = i;
                // Every bin has target value 1 in both y arrays.
                y1[i] = 1;
                y2[i] = 1;
            }
            // Every curve parameter starts at 0.1.
            var start = new double[errsX.Length];
            for (int i = 0; i < errsX.Length; i++)
            {
                start[i] = 0.1;
            }
            double fit;

            AutocorrFitfunc errorCorr;
            // With no pairs there are no knots, and the fixed fallback correction is used.
            if (x.Length != 0 && errsX.Length != 0)
            {
                try
                {
                NumUtils.FitNonlin(x, y1, y2, start, null, null, out fit,
                    (a, b) =>
                    {
                        // The fitted x is a bin number. Each error is scaled by the curve at that
                        // error, and the bin's median of squared mass difference over summed
                        // squared scaled errors is taken. Its square root is the value fitted
                        // against 1.
                        var xi = (int) Math.Round(a);
                        var latestErrorCorr = new AutocorrFitfunc(errsX, b);
                        var newspecmdvalues = new List<double>();
                        foreach (var ii in bininds[xi])
                        {
                            var err1 = errs1[ii]*latestErrorCorr.Interpolate(errs1[ii]);
                            var err2 = errs2[ii]*latestErrorCorr.Interpolate(errs2[ii]);
                            var errsum = err1 * err1 + err2 * err2;
                            newspecmdvalues.Add((ms1[ii] - ms2[ii]) * (ms1[ii] - ms2[ii]) / (errsum));
                        }
                        return Math.Sqrt(ArrayUtils.Median(newspecmdvalues));
                    }, epsilon, nthreads);
                // The correction is built from the knots and the start array after the fit.
                errorCorr = new AutocorrFitfunc(errsX, start);
                }
                catch (Exception)
                {
                    // Any failure during the fit also falls back to AutocorrFitfunc(10).
                    errorCorr = new AutocorrFitfunc(10);
                }
            }
            else
            {
                errorCorr = new AutocorrFitfunc(10);
            }
            foreach (var rawFile in rawFiles)
            {
                var runLayer = new Run(rawFile).GetPosLayer();
                var peakList = runLayer.GenericPeakListLayer;
                peakList.MassErrorNormalization = errorCorr;
                peakList.WriteMassErrorNorm();
                runLayer.Dispose();
            }
        }

        /// <summary>
        /// Same procedure as the Da version, but in relative terms. Ranking uses error/mass, and
        /// the curve is read at the error in ppm (error/mass * 1e6).
        /// </summary>
        private static void CalcErrorCorrectionPpm(IEnumerable<string> rawFiles, int nthreads, IList<double> errs1,
            IList<double> errs2, IList<double> ms1, IList<double> ms2, double epsilon, int binsize)
        {
            var sum = new double[errs1.Count];
            for (var i = 0; i < sum.Length; i++)
            {
                // Omitting the 1e6 factor here does not change the order of the ranking.
                sum[i] = (errs1[i] / ms1[i]) * (errs1[i] / ms1[i]) + (errs2[i] / ms2[i]) * (errs2[i] / ms2[i]);
            }
            var ind1 = ArrayUtils.Order(sum);
            var nbins = Math.Min(Math.Max((int) (ind1.Length/(double) binsize), 1), 40);
            var binind = new int[ind1.Length];
            for (var i = 0; i < ind1.Length; i++)
            {
                binind[ind1[i]] = i*nbins/ind1.Length;
            }
            var bininds = SplitInds(binind, nbins);
            var errsX = GetXPositionsPpm(errs1, errs2, ms1, ms2, (int) (nbins/3.0) + 1);
            var x = new double[nbins];
            var y1 = new double[nbins];
            var y2 = new double[nbins];
            for (int i = 0; i < nbins; i++)
            {
                x[i] = i;
                y1[i] = 1;
                y2[i] = 1;
            }
            var start = new double[errsX.Length];
            for (int i = 0; i < errsX.Length; i++)
            {
                start[i] = 0.1;
            }
            double fit;

            AutocorrFitfunc errorCorr;
            if (x.Length != 0 && errsX.Length != 0)
            {
                try
                {
                NumUtils.FitNonlin(x, y1, y2, start, null, null, out fit,
                    (a, b) =>
                    {
                        var xi = (int) Math.Round(a);
                        var latestErrorCorr = new AutocorrFitfunc(errsX, b);
                        var newspecmdvalues = new List<double>();
                        foreach (var ii in bininds[xi])
                        {
                            var err1 = errs1[ii]*latestErrorCorr.Interpolate(errs1[ii]/ms1[ii]*1e6);
                            var err2 = errs2[ii]*latestErrorCorr.Interpolate(errs2[ii]/ms2[ii]*1e6);
                            var errsum = err1 * err1 + err2 * err2;
                            newspecmdvalues.Add((ms1[ii] - ms2[ii]) * (ms1[ii] - ms2[ii]) / (errsum));
                        }
                        return Math.Sqrt(ArrayUtils.Median(newspecmdvalues));
                    }, epsilon, nthreads);
                errorCorr = new AutocorrFitfunc(errsX, start);
                }
                catch (Exception)
                {
                    errorCorr = new AutocorrFitfunc(10);
                }
            }
            else
            {
                errorCorr = new AutocorrFitfunc(10);
            }
            foreach (var rawFile in rawFiles)
            {
                var runLayer = new Run(rawFile).GetPosLayer();
                var peakList = runLayer.GenericPeakListLayer;
                peakList.MassErrorNormalization = errorCorr;
                peakList.WriteMassErrorNorm();
                runLayer.Dispose();
            }
        }

        /// <summary>
        /// Turns a per-item bin number into per-bin lists of item indices, each ascending. Every
        /// bin number must lie in 0..nbins-1.
        /// </summary>
        private static int[][] SplitInds(IList<int> binind, int nbins)
        {
            var indsB = new List<int>[nbins];
            for (int i = 0; i < nbins; i++)
            {
                indsB[i] = new List<int>();
            }
            for (int i = 0; i < binind.Count; i++)
            {
                indsB[binind[i]].Add(i);
            }
            var arrayB = new int[indsB.Length][];
            for (var i = 0; i < arrayB.Length; i++)
            {
                arrayB[i] = indsB[i].ToArray();
            }
            return arrayB;
        }

        /// <summary>
        /// Pools both error lists as ppm, sorts them, and picks evenly spaced quantiles as knots.
        /// The count is max(n/1200, 2), capped at maxBins. For n = 6000 with maxBins 9 that gives 5
        /// knots at sorted positions 0, 1500, 3000, 4499 and 5999.
        /// </summary>
        private static double[] GetXPositionsPpm(IList<double> errs1, IList<double> errs2, IList<double> ms1, IList<double> ms2, int maxBins)
        {
            var total = new double[errs1.Count + errs2.Count];
            if (total.Length == 0) return new double[0];
            for (int i = 0; i < errs1.Count; i++)
            {
                total[i] = errs1[i]/ms1[i]*1e6;
            }
            for (int i = 0; i < errs2.Count; i++)
            {
                total[errs1.Count + i] = errs2[i]/ms2[i]*1e6;
            }
            Array.Sort(total);
            int bins = Math.Max((int) (total.Length/1200.0), 2);
            bins = Math.Min(bins, maxBins);
            var values = new double[bins];
            // A single knot occurs only when maxBins is 1, which happens when nbins is 1 or 2; the
            // smallest error is used.
            if (bins == 1)
            {
                values[0] = total[0];
            }
            else
            {
                for (int i = 0; i < values.Length; i++)
                {
                    var ind = (int) Math.Round((i/(values.Length - 1.0))*(total.Length - 1));
                    values[i] = total[ind];
                }
            }
            return values;
        }

        
        /// <summary>
        /// Same quantile knot selection as the ppm version, applied to absolute errors.
        /// </summary>
        private static double[] GetXPositionsDa(IList<double> errs1, IList<double> errs2, int maxBins)
        {
            var total = new double[errs1.Count + errs2.Count];
            if (total.Length == 0) return new double[0];
            for (int i = 0; i < errs1.Count; i++)
            {
                total[i] = errs1[i];
            }
            for (int i = 0; i < errs2.Count; i++)
            {
                total[errs1.Count + i] = errs2[i];
            }
            Array.Sort(total);
            int bins = Math.Max((int) (total.Length/1200.0), 2);
            bins = Math.Min(bins, maxBins);
            var values = new double[bins];
            if (bins == 1)
            {
                values[0] = total[0];
            }
            else
            {
                for (int i = 0; i < values.Length; i++)
                {
                    var ind = (int) Math.Round((i/(values.Length - 1.0))*(total.Length - 1));
                    values[i] = total[ind];
                }
            }
            return values;
        }

        public static double GetUncalibratedMultipletMass(Multiplet m, Func<int, IsotopeCluster> getIsotopeCluster, IList<double> centerMz, IList<double> intensities)
        {
            // Uses the multiplet's cluster indices, isotope pattern starts and mass differences as
            // inputs to the full-pattern estimate.
            return GetUncalibratedFullIsotopePatternMassEstimate(m.IsotopeClusterIndices, m.IsotopePatternStarts, m.MassDiffs, getIsotopeCluster, centerMz, intensities);
        }

        /// <summary>
        /// Intensity-weighted mean over the multiplet's clusters of each cluster's mass estimate
        /// minus its shift. If no cluster is present the result is 0/0.
        /// </summary>
        private static double GetUncalibratedFullIsotopePatternMassEstimate(IList<int> isoClusterIndices, IList<int> isotopePatternStart, IList<double> massShifts,
            Func<int, IsotopeCluster> getIsotopeCluster, IList<double> centerMz, IList<double> intensities)
        {
            double sum = 0, intensitySum = 0;
            for (int i = 0; i < isoClusterIndices.Count; i++)
            {
                if (isoClusterIndices[i] < 0)
                {
                    continue;
                }
                double intensity;
                var massEstimate = GetUncalibratedFullIsotopePatternMassEstimate(getIsotopeCluster(isoClusterIndices[i]), isotopePatternStart[i],
                    out intensity, centerMz, intensities);
                sum += (massEstimate - massShifts[i])*intensity;
                intensitySum += intensity;
            }
            return sum/intensitySum;
        }

        /// <summary>
        /// Weights each member's neutral mass, shifted to the monoisotopic mass by its isotope
        /// index, by that peak's intensity. The total intensity is returned through the out
        /// parameter.
        /// </summary>
        private static double GetUncalibratedFullIsotopePatternMassEstimate(IsotopeCluster ic, int isotopePatternStart, out double intensity,
            IList<double> centerMz, IList<double> intensities)
        {
            double sum = 0;
            intensity = 0;
            var charge = ic.Charge;
            for (int i = 0; i < ic.Count; i++)
            {
                if (i + isotopePatternStart < 0) continue;
                var mins = ic.Members[i];
                var mz = centerMz[mins];
                var mass = (mz - Molecule.massProton)*charge;
                sum += intensities[mins]*
                       (mass - MolUtil.GetAverageDifferenceToMonoisotope(mass, i + isotopePatternStart));
                intensity += intensities[mins];
            }
            // If every member was skipped or had zero intensity, all members are used with a
            // linear isotope offset.
            if (intensity == 0)
            {
                for (int i = 0; i < ic.Count; i++)
                {
                    var mins = ic.Members[i];
                    var mz = centerMz[mins];
                    var mass = (mz - Molecule.massProton)*charge;
                    sum += intensities[mins]*
                           (mass - (i + isotopePatternStart)*MolUtil.GetAverageDifferenceToMonoisotope(mass, 1));
                    intensity += intensities[mins];
                }
            }
            return sum/intensity;
        }

        /// <summary>
        /// Reorders each cluster's peak indices by ascending center m/z before building the
        /// IsotopeCluster with its charge.
        /// </summary>
        public static IsotopeCluster[] CreateIsotopeClusters(IList<int[]> clusterInd, IList<byte> clusterCharges, double[] centerMz)
        {
            var indices = new IsotopeCluster[clusterInd.Count];
            for (int i = 0; i < clusterInd.Count; i++)
            {
                var charge = clusterCharges[i];
                var clust = clusterInd[i];
                var mz = new double[clust.Length];
                for (int j = 0; j < clust.Length; j++)
                {
                    mz[j] = centerMz[clust[j]];
                }
                var order = ArrayUtils.Order(mz);
                clust = clust.SubArray(order);
                indices[i] = new IsotopeCluster(clust, charge);
            }
            return indices;
        }

        /// <summary>
        /// Counts the tasks one file needs and writes them to a "runInfo" file beside the run's
        /// base path.
        /// </summary>
        internal static void AssembleRunInfo(string mqparFile, int fileIndex)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            LcmsRunType lcmsRunType = param.lcmsRunType;
            string rawFile = mqpar.RawFilePath(fileIndex);
            int numSlices = 1;
            int numDia = 1;

            string basePath, folder;
            if (lcmsRunType.IsTims)
            {
                var runLayer = new TimsRun(rawFile).GetLayer(true);
                var rawFileLayer = runLayer.RawFileLayer;
                int imMax = rawFileLayer.Ms1MaxNumIms;
                int step = param.timsStep;
                // Ceiling division: an ion mobility maximum of 918 with step 100 gives 10 slices.
                numSlices = (imMax + step - 1) / step;
                basePath = runLayer.BasePath;
                if (lcmsRunType.IsDia)
                {
                    int[][] diaInds = rawFileLayer.GetDiaMs2IndicesTims();
                    // One extra DIA slot covers the MS1 layer, matching DetectPeaks where index 0
                    // is MS1 and 1..n are windows.
                    numDia = diaInds.Length + 1;
                }
            }
            else
            {
                var run = new Run(rawFile);
                var runLayer = run.GetLayer(true);
                var rawFileLayer = runLayer.RawFileLayer;
                basePath = runLayer.BasePath;
                if (lcmsRunType.IsDia)
                {
                    int[][] diaInds = rawFileLayer.GetDiaMs2Indices();
                    numDia = diaInds.Length + 1;
                }
            }

            folder = Path.GetDirectoryName(basePath);
            var runInfo = new RunInfo(numDia, numSlices);
            var writer = FileUtils.GetBinaryWriter(Path.Combine(folder, "runInfo"));
            runInfo.Write(writer);
            writer.Close();
        }

        /// <summary>
        /// Reads each file's runInfo, so AssembleRunInfo must already have run for every file. The
        /// derived task counts go into one combinedRunInfo file.
        /// </summary>
        internal static void FinishRunInfo(string mqparFile)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            int fileCount = mqpar.FileCount;

            int[] numSlices = new int[fileCount], numDia = new int[fileCount];
            int[] numFeatureTasks = new int[fileCount], numSlicesMatchSlices = new int[fileCount],
                numTotalClusterFeatures = new int[fileCount], numTotalMatchSlices = new int[fileCount],
                numDiaIndsRtPrediction = new int[fileCount];
            for (int i = 0; i < fileCount; i++)
            {
                string rawFile = mqpar.RawFilePath(i);
                var run = new Run(rawFile);
                var runLayer = run.GetLayer(true);
                string basePath = runLayer.BasePath;
                string folder = Path.GetDirectoryName(basePath);
                var reader = FileUtils.GetBinaryReader(Path.Combine(folder, "runInfo"));
                var runInfo = new RunInfo(reader);
                reader.Close();
                numSlices[i] = runInfo.numSlices;
                numDia[i] = runInfo.numDia;
                // Worked example: numDia 5 and numSlices 10 give 4 RT-prediction DIA indices, 50
                // feature tasks, 9 match slices, 45 total match slices and 5 cluster-feature
                // tasks.
                numDiaIndsRtPrediction[i] = runInfo.numDia - 1;
                numFeatureTasks[i] = runInfo.numDia * runInfo.numSlices;
                numSlicesMatchSlices[i] = runInfo.numSlices - 1;
                numTotalMatchSlices[i] = runInfo.numDia * (runInfo.numSlices - 1);
                numTotalClusterFeatures[i] = runInfo.numDia;
            }

            var combinedInfo = new CombinedRunInfo(numSlices, numDia, numFeatureTasks, numSlicesMatchSlices, numTotalMatchSlices, numTotalClusterFeatures, numDiaIndsRtPrediction);
            var writer = FileUtils.GetBinaryWriter(Path.Combine(mqpar.CombinedFolder, "combinedRunInfo"));
            combinedInfo.Write(writer);
            writer.Close();
        }
    }
}
