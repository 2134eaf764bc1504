/*
 * Runs the timsTOF feature-detection stages: per-mobility-slice peak detection, linking of peaks
 * between neighbouring slices, clustering of those links, merging each cluster into a 4D peak, and
 * deisotoping with MS/MS matching, plus writing of MS/MS spectra for the search engine. Each
 * public or internal entry point reads the parameter file, resolves its file and slice or window
 * indices from a task index, and returns at once for non-TIMS runs. The stages share no memory and
 * pass data only through files named from the run's base path: each stage reads files an earlier
 * stage wrote, and several delete their inputs after reading, so every stage must run once, in
 * pipeline order. For MS1 data, a window or cluster index of 0 (or a negative diaInd) is used,
 * while DIA windows are numbered from 1 at the task level and from 0 in file names.
 */
using Utils.Num.Test.Univariate;
using BaseLibS.Data;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Param;
using BaseLibS.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data.Pdetect;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.RunTypes;
using MsLib.Analyzer;
using MsLib.Fragment;
using MsLib.Instrument;
using MsLib.Raw;
using MsLib.Search;
using MsLib.Util;
using MsLib;

namespace DorleRaLibS.Domains.Peptides.Features {
    public static class FeatureDetectionTimsUtil {
        private const bool calcProfiles = false;
        /// <summary>
        /// Lowest overlap score, from CalcCorrelation, that MatchSlices accepts when linking a peak
        /// to a peak in the next mobility slice.
        /// </summary>
        private const double correlationThreshold = 0.75;
        /// <summary>
        /// Half-width, in ppm, of the m/z window MatchSlices uses between slices: for m/z 800 this
        /// is 800 × 5e-6 = 0.004 on each side.
        /// </summary>
        private const double matchTolPpm = 5;

        /// <summary>
        /// Entry point for writing the MS/MS peak list of one file. It does nothing for non-TIMS
        /// runs, TIMS DIA runs or a file index at or past FileCount, and throws for any remaining
        /// TIMS type other than timsDda.
        /// </summary>
        public static void PrepareMsmsMain(string mqparFile, int fileIndex) {
            var mqpar = DorleRaParams.Read(mqparFile);
            var group = mqpar.GetGroupParamsForFile(fileIndex);
            var runType = group.lcmsRunType;

            if (!runType.IsTims) {
                return;
            }

            if (runType.IsDia) {
                return;
            }

            var filename = mqpar.RawFilePath(fileIndex);
            if (fileIndex >= mqpar.FileCount) {
                return;
            }
            if (!runType.Equals(LcmsRunTypes.timsDda)) {
                throw new Exception("Wrong LC-MS run type.");
            }
            var run = new TimsRun(filename);

            PrepareMsmsTdfMainSearch(run, mqpar, group);
        }


        /// <summary>
        /// The positive layer's base path is the common stem for every input and output file used
        /// by the extraction below.
        /// </summary>
        private static void PrepareMsmsTdfMainSearch(TimsRun run, DorleRaParams mqpar, GroupParams param) {
            var runLayer = run.GetPosLayer();
            var basePath = runLayer.BasePath;

            ExtractMsmsMainSearchTdf(basePath, mqpar, run.RawFileName, param);
        }

        /// <summary>
        /// Reads the MS/MS spectra indexed in the .aplBin/.aplInd pair and writes each one as an
        /// APL block, in ascending precursor mass order, to the .apl file. It then writes the
        /// matching search-engine parameter file and an empty results file sized to the number of
        /// MS/MS scans.
        /// </summary>
        private static void ExtractMsmsMainSearchTdf(string basePath, DorleRaParams mqpar, String rawFileName, GroupParams param) {
            var analyzer = MsmsMassAnalyzer.tof;
            var analyzerKey = analyzer.Name;
            var fragmentation = FragmentationType.FromEnum(BaseLibS.Ms.FragmentationTypeEnum.Hcd);

            var fragmentationType = mqpar.GetFragmentationTypeSettings(fragmentation.Name);
            var ftd = mqpar.msmsParams[analyzerKey];

            var peakList = new PeakListLayerDataTims(basePath);

            var aplName = basePath + Suffix.apl;
            var pBuffer = new AplBuffer();
            var writer = new StreamWriter(aplName);

            var binName = basePath + Suffix.aplBin;
            var indName = basePath + Suffix.aplInd;
            var logData = new MsmsData(binName, indName);

            logData.ReadIndex();

            var scanNumbers = logData.ScanNumbers;
            var i = 0;

            // The precursor m/z is rebuilt from the multiplet's neutral mass and the cluster's
            // charge: mass 1000 at charge 2 gives 1000 / 2 + 1.00728 ≈ 501.007. Because of the
            // orderby, all scans are looked up before the first block is written.
            var indexedMassEnumerable = from scanNumber in scanNumbers
                let isotopeIndex = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumber)
                let precursor = peakList.GetMultiplet(isotopeIndex)
                let isotopeCluster = peakList.GetIsotopeCluster(isotopeIndex)
                let mass = precursor.Mass
                let charge = isotopeCluster.Charge
                let mz = mass / charge + Molecule.massProton
                orderby mass
                select new { ScanNumber = scanNumber, Mass = mass, Mz = mz, Charge = charge };

            foreach (var indexedMass in indexedMassEnumerable) {
                var scanNo = indexedMass.ScanNumber;
                var msmsSpectrum = logData.GetSpectrumFromScanNumber(scanNo);

                // The buffer collects blocks in memory, and the writer receives them only at each
                // flush.
                ProcessApl(msmsSpectrum, rawFileName, scanNo, pBuffer, indexedMass.Mz, indexedMass.Charge, BaseLibS.Ms.FragmentationTypeEnum.Hcd);

                // Flushes after spectra 101, 201 and so on (i = 100, 200, …), skipping i = 0. The
                // final partial batch is flushed after the loop.
                if (i % 100 == 0 & i > 0) {
                    FlushAplBuffers(writer, pBuffer);
                    if (DorleRaConstants.explicitGcCalls) { GC.Collect(); }
                }

                i++;
            }

            FlushAplBuffers(writer, pBuffer);
            writer.Close();

            // The group's search settings are cloned before WriteSearchEngineParams sets the
            // candidate count, analyzer and fragmentation fields on them.
            WriteSearchEngineParams(aplName, (AndromedaParams) param.GetSearchEngineParams(false, mqpar).Clone(), fragmentationType, ftd, mqpar.numberOfCandidatesMsms); 

            var resPath = peakList.basePath + Suffix.res;
            // The results file is created with one slot per MS/MS scan number read from the index.
            var results = new Results(resPath, scanNumbers.Length, 0, 0);
            results.Write();
        }
        /// <summary>
        /// Fixes the analyzer to TOF and applies the fragmentation settings. The parameter file
        /// name comes from removing the last four characters of the APL path and appending the
        /// parameter suffix, so the APL suffix is assumed to be four characters long.
        /// </summary>
        private static void WriteSearchEngineParams(string aplName, AndromedaParams sp, FragmentationTypeSettings fts, FragmentSpectrumSettings ftd, int numberOfCandidates) {
            sp.NumberOfCandidates = numberOfCandidates;
            sp.MassAnalyzer = MsmsMassAnalyzer.tof.Name;

            sp.SetFromFragmentationType(ftd, fts);

            sp.Write(aplName.Substring(0, aplName.Length - 4) + Suffix.apar);
        }


        private static void FlushAplBuffers(StreamWriter writer, AplBuffer buffer) {
            buffer.Flush(writer);
        }
        /// <summary>
        /// Each block's title carries the raw file name, the scan number, a fixed precursor index
        /// of 0 and the marker " _multi_".
        /// </summary>
        private static void ProcessApl(MsmsSpectrum spectrum, String filename, int scanNumber, AplBuffer writer, double mz, int charge, FragmentationTypeEnum fragmentation) {
            var precursorIndex = 0;
            var title = "RawFile: " + filename + " Index: " + scanNumber + " Precursor: " + precursorIndex;

            AplParser.WriteBlock(writer, mz, fragmentation, charge, title + " _multi_", spectrum.masses, spectrum.intensities);
        }


        /// <summary>
        /// Task entry for clustering linked slice peaks. Cluster index 0 is MS1 and becomes diaInd
        /// −1, while index k &gt; 0 is DIA window k − 1.
        /// </summary>
        public static void ClusterFeatures(string mqparFile, int taskIndex) {
            var mqpar = DorleRaParams.Read(mqparFile);
            var ri = WorkflowModel.ReadRunInfo(mqpar);
            var (fileIndex, clusterIndex) = ri.GetIndicesClusterFeatures(taskIndex);
            var group = mqpar.GetGroupParamsForFile(fileIndex);
            if (!group.lcmsRunType.IsTims) {
                return;
            }
            var tdfFile = mqpar.RawFilePath(fileIndex);
            var run = new TimsRun(tdfFile);
            var runLayer = run.GetLayer(true);
            var imsStep = group.timsStep;
            var basePath = runLayer.BasePath;
            var rawFile = runLayer.RawFileLayer;
            // The slice count for clustering is derived from the largest number of MS1 mobility
            // scans and the TIMS step.
            var numIms = rawFile.Ms1MaxNumIms;
            ClusterFeaturesImpl(imsStep, numIms, basePath, clusterIndex - 1);
        }

        /// <summary>
        /// Task entry that builds the 4D peaks of one MS1 run or DIA window and stores their count
        /// in a separate small file. The count file uses Suffix.count for MS1 and Suffix.countDia
        /// followed by the window number for DIA.
        /// </summary>
        public static void Create4DPeaks(string mqparFile, int taskIndex) {
            var mqpar = DorleRaParams.Read(mqparFile);
            var ri = WorkflowModel.ReadRunInfo(mqpar);
            var (fileIndex, clusterIndex) = ri.GetIndicesClusterFeatures(taskIndex);
            var group = mqpar.GetGroupParamsForFile(fileIndex);
            if (!group.lcmsRunType.IsTims) {
                return;
            }
            var tdfFile = mqpar.RawFilePath(fileIndex);
            var run = new TimsRun(tdfFile);
            var runLayer = run.GetLayer(true);
            var imsStep = group.timsStep;
            var basePath = runLayer.BasePath;
            var rawFile = runLayer.RawFileLayer;
            var numIms = rawFile.Ms1MaxNumIms;
            var peakCount = Create4DPeaksImpl(rawFile, basePath, numIms, imsStep, clusterIndex - 1);
            var path = clusterIndex == 0
                ? basePath + ".peaks" + Suffix.count
                : basePath + ".peaks" + Suffix.countDia + (clusterIndex - 1);
            var writer = FileUtils.GetBinaryWriter(path);
            writer.Write(peakCount);
            writer.Close();
        }
        /// <summary>
        /// Looks up the retention-time axis that WritePeak indexes with scan positions, then builds
        /// and writes the peaks.
        /// </summary>
        private static int Create4DPeaksImpl(RawFileLayer rawFile, string basePath, int numIms, int imsStep, int diaInd) {
            var rts = GetRts(rawFile, diaInd);
            return Create4DPeaks(basePath, numIms, imsStep, rts, diaInd);
        }

        /// <summary>
        /// For MS1 (negative diaInd), the retention times come from the summed-frame preparation of
        /// the MS1 scans. For a DIA window, they are the MS2 retention times at that window's frame
        /// indices.
        /// </summary>
        private static double[] GetRts(RawFileLayer rawFile, int diaInd) {
            if (diaInd < 0) {
                RawLayerMs1TimsWindowSummedFrames.Prepare(rawFile.Ms1ScanNumbers, rawFile.Ms1Rt, out _, out _, out var rts);
                return rts;
            }
            var ms2Indices = rawFile.GetDiaMs2IndicesTims();
            return ArrayUtils.SubArray(rawFile.Ms2Rt, ms2Indices[diaInd]);
        }


        /// <summary>
        /// Task entry for deisotoping. Cluster index 0 processes MS1 peaks and, unless the run is
        /// DIA, then matches PASEF MS/MS events to them. Any other index processes DIA window
        /// clusterIndex − 1 on its MS2 retention times.
        /// </summary>
        public static void FindIsotopeClusters(string mqparFile, int taskIndex) {
            var mqpar = DorleRaParams.Read(mqparFile);
            var ri = WorkflowModel.ReadRunInfo(mqpar);
            var (fileIndex, clusterIndex) = ri.GetIndicesClusterFeatures(taskIndex);

            var filename = mqpar.RawFilePath(fileIndex);
            var param = mqpar.GetGroupParamsForFile(fileIndex);
            var runType = param.lcmsRunType;

            if (!runType.IsTims) {
                return;
            }

            var run = new Run(filename);
            var runLayer = run.GetLayer(true);
            var basePath = runLayer.BasePath;

            var rawFile = runLayer.RawFileLayer;
            var ms1Rt = GetMs1Rts(rawFile, param.timsResolution);

            if (clusterIndex == 0) {
                var peakList = new PeakListLayerDataTims(basePath);
                FindIsotopeClustersImpl(rawFile, new PeakDetection4DResultMs1(peakList), mqpar, param, basePath, ms1Rt);
                if (!runType.IsDia) {
                    MatchMsmsToPeaks(rawFile, peakList, param.timsStep);
                }

            } else {
                var ms2Indices = rawFile.GetDiaMs2IndicesTims();
                var peakList = new PeakListLayerDataTims(basePath, false);
                var times = ArrayUtils.SubArray(rawFile.Ms2Rt, ms2Indices[clusterIndex - 1]);
                FindIsotopeClustersImpl(rawFile, new PeakDetection4DResultMs2Dia(peakList, clusterIndex - 1), mqpar, param, basePath, times);
            }
        }

        /// <summary>
        /// Groups peaks into isotope clusters and records, for each peak, the cluster it belongs
        /// to. Back extension is switched on only when the retention-time axis spans more than 37:
        /// an axis from 0 to 60 gives a span of 60 and enables it, while an empty axis gives a span
        /// of 0.
        /// </summary>
        private static void FindIsotopeClustersImpl(RawFileLayer rawFile, IPeakDetection4DResult peakList, DorleRaParams mqpar, GroupParams param, string basePath, double[] rt) {
            var maxCharge = (byte)param.maxCharge;
            var theoreticalCorrelation = param.theorIsotopeCorrelation;
            var isoMatchTol = param.isotopeMatchTol;
            var isoMatchTolInPpm = param.isotopeMatchTolInPpm;

            var path = basePath + Suffix.peaks;

            var minPeakLen = param.lcmsRunType.IsDia ? param.diaMinPeakLen : param.minPeakLen;

            var deisotoping = new DeisotopingTims(1, maxCharge, param.isotopeTimeCorrelation, param.isotopeValleyFactor, path, isoMatchTol, isoMatchTolInPpm);

            var nEl = rt.Length;
            var span = nEl == 0 ? 0 : rt[nEl - 1] - rt[0];
            var doBackExtension = span > 37;

            var clusterIndices = deisotoping.FindIsotopeClusters(out var clusterCharges, peakList, theoreticalCorrelation, param.checkMassDeficit, minPeakLen, doBackExtension);
            // The deisotoping object is disposed once the cluster indices and charges have been
            // obtained, before the clusters are filled.
            deisotoping.Dispose();

            // Peaks that end up in no cluster keep −1. If a peak index appeared in several
            // clusters, the last cluster written would win.
            var cindices = new int[peakList.Count];
            for (var i = 0; i < peakList.Count; i++) {
                cindices[i] = -1;
            }
            for (var i = 0; i < clusterIndices.Count; i++) {
                for (var j = 0; j < clusterIndices[i].Length; j++) {
                    cindices[clusterIndices[i][j]] = i;
                }
            }
            peakList.IsotopeClusterIndices = cindices;
            FillIsotopeClusters(rawFile, peakList, mqpar, param, rt, clusterIndices, clusterCharges, minCharge: 1, maxCharge: maxCharge);
        }

        /// <summary>
        /// Builds the isotope clusters, with one multiplet per cluster sharing its index. It fills
        /// each multiplet through a fixed chain of steps: the fitted distribution and intensity are
        /// computed before the cluster and multiplet properties, retention times, profiles and
        /// isotope pattern that follow. It then writes quartiles, clusters and multiplets.
        /// </summary>
        private static void FillIsotopeClusters(RawFileLayer rawFile, IPeakDetection4DResult peakList, DorleRaParams mqpar, GroupParams param, double[] rt, List<int[]> clusterInd, byte[] clusterCharges, byte minCharge, byte maxCharge) {
            var isoClusters = CreateIsotopeClusters(peakList, clusterInd, clusterCharges);
            peakList.IsotopeClusters = isoClusters;
            peakList.Multiplets = new Multiplet[isoClusters.Length];
            for (var i = 0; i < isoClusters.Length; i++) {
                peakList.Multiplets[i] = new Multiplet(i);
            }

            peakList.IsoClusterIdsByCharge = DeisotopingTims.SortIsotopeClusterIndicesByCharge(minCharge, maxCharge, peakList.IsotopeClusters);

            var layer = peakList.GetRawLayer(rawFile);

            foreach (var multIndexED in DeisotopingTimsUtil.IterateMultipletData(peakList)) {
                var isoClusterData = multIndexED.IsotopeClusterDatas[0];
                DeisotopingTimsUtil.FitIsotopeClusterDistribution(peakList, isoClusterData);
                DeisotopingTimsUtil.CalcIntensity(peakList, isoClusterData);
                DeisotopingTimsUtil.FillIsotopeCluster(param, rt, rawFile, isoClusterData);
                DeisotopingTimsUtil.FillMultipletTims(peakList, multIndexED);
                DeisotopingTimsUtil.CalcMultipletProperties(multIndexED);
                DeisotopingTimsUtil.CalcMultipletRetentionTimes(layer, mqpar.CalcPeakProperties, multIndexED);
                DeisotopingTimsUtil.CalcMultipletSingleProfiles(1, false, multIndexED);
                DeisotopingTimsUtil.CalcIsotopePattern(peakList, 1, false, multIndexED);
            }

            // The median interpolator maps are reset to empty before the quartiles are written.
            peakList.Medians10 = new Dictionary<int, LinearInterpolator>();
            peakList.Medians20 = new Dictionary<int, LinearInterpolator>();
            peakList.Medians21 = new Dictionary<int, LinearInterpolator>();
            peakList.WriteQuartiles();
            peakList.WriteIsotopeClusters();
            // Isotope clusters are written and released before the multiplets are written, so the
            // multiplet write cannot rely on them.
            peakList.IsotopeClusters = null;
            peakList.WriteMultiplets();
        }

        /// <summary>
        /// Orders each cluster's peak indices by ascending centre m/z. For example, indices [7, 3]
        /// with m/z [501.3, 500.8] become [3, 7]. Charges stay aligned with cluster positions.
        /// </summary>
        private static IsotopeClusterTims[] CreateIsotopeClusters(IPeakDetection4DResult peakList, List<int[]> clusterInd, byte[] clusterCharges) {
            var arr = new IsotopeClusterTims[clusterInd.Count];
            var cmz = peakList.CenterMz;

            for (var i = 0; i < clusterInd.Count; i++) {
                var indexes = clusterInd[i];
                var ms = new double[indexes.Length];
                for (var j = 0; j < indexes.Length; j++) {
                    ms[j] = cmz[indexes[j]];
                }
                var ind = ArrayUtils.Order(ms);
                indexes = ArrayUtils.SubArray(indexes, ind);
                arr[i] = new IsotopeClusterTims(indexes, clusterCharges[i]);
            }
            return arr;
        }


        /// <summary>
        /// Builds an MS1 summed-frame layer only to read its retention-time axis. The mobility
        /// bounds 0 and 1 do not affect that axis here.
        /// </summary>
        private static double[] GetMs1Rts(RawFileLayer rawFile, double imsResolution) {
            var layer = new RawLayerMs1TimsWindowSummedFrames(rawFile, 0, 1, imsResolution);
            return layer.rts;
        }


        /// <summary>
        /// Gathers, for every PASEF MS/MS event, its monoisotopic precursor m/z, trigger m/z, frame
        /// retention time and mobility scan range. List position equals the PASEF index, which is
        /// the value stored in the match lists.
        /// </summary>
        private static void MatchMsmsToPeaks(RawFileLayer rawFile1, PeakListLayerDataTims peakList, int timsStep) {
            var n = rawFile1.PasefMsmsCount;
            var ms2MonoMz = new List<double>();
            var ms2TriggerMz = new List<double>();
            var ms2Times = new List<double>();
            var ms2ImsIndMin = new List<int>();
            var ms2ImsIndMax = new List<int>();

            for (var ms2Ind = 0; ms2Ind < n; ms2Ind++) {
                var pasefInfo = rawFile1.GetPasefMsmsInfo(ms2Ind);
                var precursorInfo = rawFile1.GetPasefPrecursorInfo(pasefInfo.Precursor);
                var monoisotopicMz = precursorInfo.MonoisotopicMz;
                var triggerMz = pasefInfo.TriggerMass;
                var frameInd = rawFile1.GetMs2IndexFromScanNumber(pasefInfo.Frame);
                var rt = rawFile1.GetMs2Time(frameInd);

                ms2ImsIndMin.Add(pasefInfo.ScanNumBegin);
                ms2ImsIndMax.Add(pasefInfo.ScanNumEnd);
                ms2MonoMz.Add(monoisotopicMz);
                ms2TriggerMz.Add(triggerMz);
                ms2Times.Add(rt);
            }

            var matches = GetMatches(peakList, ms2MonoMz, ms2TriggerMz, ms2Times, ms2ImsIndMin, ms2ImsIndMax, timsStep);
            peakList.MsmsMatches = matches;
            peakList.WriteMsmsMatches();

            GC.Collect();
        }

        /// <summary>
        /// Assigns MS/MS events to peaks in two passes. The first uses monoisotopic m/z and the
        /// second uses trigger m/z. Both passes share one set, so each event goes to at most one
        /// peak: the lowest-index peak that matches in the first pass, or else in the second. Each
        /// peak's list is sorted, and peaks with no match stay null.
        /// </summary>
        private static int[][] GetMatches(PeakListLayerDataTims peakList, IList<double> ms2MonoMz, IList<double> ms2TriggerMz, IList<double> ms2Times, IList<int> ms2ImsIndMin, IList<int> ms2ImsIndMax, int timsStep) {
            var matches = new int[peakList.PeakCount][];

            var order = ArrayUtils.Order(ms2MonoMz);
            var sortedMs2Mz = ArrayUtils.SubArray(ms2MonoMz, order);
            var set = new HashSet<int>();
            for (var i = 0; i < peakList.PeakCount; i++) {
                List<int> matchedInd = new();
                var min = peakList.CenterMz[i];
                var max = peakList.CenterMz[i];
                var minTime = peakList.MinTimes[i];
                var maxTime = peakList.MaxTimes[i];
                TimsPeak curPeak = null;
                // The monoisotopic window is ±100 ppm of the peak centre: a centre of 500 accepts
                // 499.95 to 500.05. A −1 from either index lookup skips the peak.
                var minInd = ArrayUtils.CeilIndex(sortedMs2Mz, min * 0.9999);
                var maxInd = ArrayUtils.FloorIndex(sortedMs2Mz, max * 1.0001);
                if (minInd == -1 || maxInd == -1) {
                    continue;
                }
                if (maxInd >= minInd) {
                    for (var j = minInd; j <= maxInd; j++) {
                        var ind = order[j];
                        var mm = ms2MonoMz[ind];
                        var mt = ms2Times[ind];
                        // Only events whose retention time falls inside the peak's time range are
                        // kept. The peak is loaded lazily, on the first event that passes this
                        // test.
                        if (mt > maxTime || mt < minTime) {
                            continue;
                        }
                        curPeak ??= peakList.GetPeak(i);
                        var mmin = ms2ImsIndMin[ind];
                        var mmax = ms2ImsIndMax[ind];
                        // The peak's slice range is multiplied by timsStep to compare it with the
                        // event's mobility scan numbers. For example, slices 3–5 with step 4 give
                        // 12–20, which overlaps scans 18–30.
                        if (!Overlaps(curPeak.MinTimsScanInd * timsStep, curPeak.MaxTimsScanInd * timsStep, mmin, mmax)) {
                            continue;
                        }
                        if (!Contains(curPeak, mm, mt, minTime, maxTime)) {
                            continue;
                        }
                        if (!set.Contains(ind)) {
                            matchedInd.Add(ind);
                            set.Add(ind);
                        }
                    }
                    if (matchedInd.Count > 0) {
                        matches[i] = matchedInd.ToArray();
                        Array.Sort(matches[i]);
                    }
                }
            }

            order = ArrayUtils.Order(ms2TriggerMz);
            var sortedTriggerMz = ArrayUtils.SubArray(ms2TriggerMz, order);
            for (var i = 0; i < peakList.PeakCount; i++) {
                List<int> matchedInd = new();
                // The trigger pass uses a fixed ±0.51 m/z window around the centre, with no ppm
                // scaling.
                var min = peakList.CenterMz[i] - 0.51;
                var max = peakList.CenterMz[i] + 0.51;
                var minTime = peakList.MinTimes[i];
                var maxTime = peakList.MaxTimes[i];
                TimsPeak curPeak = null;
                var minInd = ArrayUtils.CeilIndex(sortedTriggerMz, min);
                var maxInd = ArrayUtils.FloorIndex(sortedTriggerMz, max);
                if (minInd == -1 || maxInd == -1) {
                    continue;
                }
                if (maxInd >= minInd) {
                    for (var j = minInd; j <= maxInd; j++) {
                        var ind = order[j];
                        var mass = ms2TriggerMz[ind];
                        var mt = ms2Times[ind];
                        if (mt > maxTime || mt < minTime) {
                            continue;
                        }
                        curPeak ??= peakList.GetPeak(i);
                        var mmin = ms2ImsIndMin[ind];
                        var mmax = ms2ImsIndMax[ind];
                        if (!Overlaps(curPeak.MinTimsScanInd * timsStep, curPeak.MaxTimsScanInd * timsStep, mmin, mmax)) {
                            continue;
                        }
                        if (!Contains(curPeak, mass, mt, minTime, maxTime)) {
                            continue;
                        }
                        if (!set.Contains(ind)) {
                            matchedInd.Add(ind);
                            set.Add(ind);
                        }
                    }
                    if (matchedInd.Count > 0) {
                        // Trigger matches are appended to any monoisotopic matches, and the
                        // combined list is re-sorted.
                        if (matches[i] == null || matches[i].Length == 0) {
                            matches[i] = matchedInd.ToArray();
                        } else {
                            matches[i] = ArrayUtils.Concat(matches[i], matchedInd.ToArray());
                        }
                        Array.Sort(matches[i]);
                    }
                }
            }
            // The centre m/z and time arrays are released here, so no later code may read them
            // from this peak list.
            peakList.CenterMz = null;
            peakList.MinTimes = null;
            peakList.MaxTimes = null;
            GC.Collect();
            return matches;
        }

        /// <summary>
        /// Returns false when the event range ends before the peak range starts, or starts at or
        /// after the peak range's end. For example, peak 12–20 against event 20–25 gives false.
        /// </summary>
        private static bool Overlaps(int minTimsScanInd, int maxTimsScanInd, int indMin, int indMax) {
            if (indMax < minTimsScanInd) {
                return false;
            }
            if (indMin >= maxTimsScanInd) {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Accepts only when ms2T lies within minTime to maxTime inclusive.
        /// </summary>
        private static bool Contains(TimsPeak p, double ms2M, double ms2T, double minTime, double maxTime) {
            if (ms2T > maxTime || ms2T < minTime) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Walks the mobility slices in order. For each slice that has cluster members, it adds
        /// that slice's peaks to their clusters' growing TimsPeak objects. It then writes every
        /// cluster whose last slice is this one, and deletes the slice's peak files. The slice
        /// count is ceil(numIms / imsStep), so 710 scans with step 10 give 71 slices.
        /// </summary>
        private static int Create4DPeaks(string basePath, int numIms, int imsStep, double[] rt, int diaInd) {
            var ext = (diaInd < 0 ? false : true);
            var clusterList = new ClusterList();
            var clusterPath = basePath + ".clusters" + (diaInd < 0 ? "" : ".dia" + diaInd);
            var clusterIndPath = basePath + ".clusterInd" + (diaInd < 0 ? "" : ".dia" + diaInd);
            clusterList.ReadIndex(clusterIndPath);
            var end2Clusters = clusterList.ReadEndSlice2ClusterIndex(clusterPath);
            var peakWriter = FileUtils.GetBinaryWriter(basePath + ".peaks" + (!ext ? "" : ".dia" + diaInd));
            var indexWriter = FileUtils.GetBinaryWriter(basePath + ".peaksi" + (!ext ? "" : ".dia" + diaInd));
            var peakCount = 0;
            // A placeholder count of 0 starts the index file. It is overwritten with the real
            // count after seeking back to the start at the end.
            indexWriter.Write(peakCount);

            var currentPeaks = new Dictionary<int, TimsPeak>();
            var numberOfSlices = (int)Math.Ceiling(numIms / (double)imsStep);
            for (var k = 0; k < numberOfSlices; k++) {
                if (!clusterList.slice2Index2Cluster.ContainsKey(k)) {
                    continue;
                }
                // Slice k corresponds to mobility index k × imsStep + 1, the same numbering
                // DetectFeatures uses to name slice files.
                var imsInd = k * imsStep + 1;
                var ext2 = diaInd < 0 ? "": ".dia" + diaInd;
                var path = basePath + "_" + (imsInd) + "_.peaks" + ext2;
                ProcessCurrentPeaks(clusterList.slice2Index2Cluster[k], currentPeaks, path, k, imsStep);
                // Removing the slice's map entry keeps memory bounded while the walk proceeds.
                clusterList.slice2Index2Cluster.Remove(k);
                if (end2Clusters.ContainsKey(k)) {
                    WritePeaks(end2Clusters[k], currentPeaks, ref peakCount, peakWriter, indexWriter, rt);
                    end2Clusters.Remove(k);
                }
                File.Delete(path);
                File.Delete(path+"i");
            }
            // The cluster files from ClusterFeaturesImpl are deleted once consumed, so this stage
            // cannot be rerun without clustering again.
            File.Delete(clusterPath);
            File.Delete(clusterIndPath);
            
            peakWriter.Close();
            indexWriter.BaseStream.Seek(0, SeekOrigin.Begin);
            indexWriter.Write(peakCount);
            indexWriter.Close();
            var pl = new PeakListLayerDataTims(basePath);
            // Only the MS1 peak list gets its index data set after writing.
            if (diaInd < 0) {
                pl.SetIndexData();
            }

            return peakCount;
        }

        /// <summary>
        /// Writes every cluster that ends at the current slice, taking each one out of the shared
        /// map first. Without advanced splitting, each cluster becomes exactly one peak. With
        /// advanced splitting, a dip test on the mobility profile decides whether a peak with
        /// several maxima is cut at a valley into two sub-peaks. Empty sub-peaks are dropped, and
        /// peakCount counts only written peaks.
        /// </summary>
        private static void WritePeaks(List<int> clusterIndex, Dictionary<int, TimsPeak> currentPeaks, ref int peakCount, BinaryWriter peakWriter, BinaryWriter indexWriter, double[] rt) {
            foreach (var ind in clusterIndex) {
                var p = currentPeaks[ind];
                currentPeaks.Remove(ind); //remove global map entry
                ProcessPeak(p);
                if (!DorleRaConstants.advancedImsSplitting) {
                    WritePeak(p, peakWriter, indexWriter, rt);
                    peakCount++;
                    continue;
                }

                var profile = p.GetImsIntensityProfile();
                var (dip, mean) = HartigansDipTest.CalcDipFromDensity(profile);
                if (dip >= DorleRaConstants.dipLimit) {
                    var maxPos = DeisotopingTimsUtil.GetMaxPos(profile);
                    if (maxPos.Length <= 1) {
                        WritePeak(p, peakWriter, indexWriter, rt);
                        peakCount++;
                        continue;
                    }

                    var split = GetSplitPos(profile, maxPos, mean);

                    var pp = p.GetSubPeak(0, split);
                    if (pp.Peaks.Count > 0) {
                        ProcessPeak(pp);
                        WritePeak(pp, peakWriter, indexWriter, rt);
                        peakCount++;
                    }
                    pp = p.GetSubPeak(split, profile.Length);
                    if (pp.Peaks.Count > 0) {
                        ProcessPeak(pp);
                        WritePeak(pp, peakWriter, indexWriter, rt);
                        peakCount++;
                    }
                }
            }
        }

        /// <summary>
        /// For each neighbouring pair of maxima, finds the lowest profile point between them,
        /// keeping the first on ties. It returns the valley closest to the mean from the dip test.
        /// For example, maxima [2, 8, 15] with valleys at 5 and 11 and a mean of 10 give squared
        /// distances 25 and 1, so the split is at 11.
        /// </summary>
        private static int GetSplitPos(double[] profile, int[] maxPos, int mean) {
            var split = 0;

            var min = double.MaxValue;
            for (var i = 0; i < maxPos.Length - 1; i++) {
                var minDist = double.MaxValue;
                var minInd = -1;
                for (var j = maxPos[i]; j <= maxPos[i + 1]; j++) {
                    if (profile[j] < minDist) {
                        minDist = profile[j];
                        minInd = j;
                    }
                }
                var dist = (minInd - mean);
                var distD = dist * dist;
                if (distD < min) {
                    min = distD;
                    split = minInd;
                }
            }
            return split;
        }

        /// <summary>
        /// Reads a slice's peak file sequentially. NextPeak is called for every index, before the
        /// membership test, so the reader position stays aligned with peakIndex even for peaks that
        /// belong to no cluster. A TimsPeak is created the first time a cluster is seen.
        /// </summary>
        private static void ProcessCurrentPeaks(Dictionary<int, int> index2Cluster, Dictionary<int, TimsPeak> currentPeaks, string filePath, int sliceInd, int imsStep) {
            var pl = new PeakListLayerTimsSlice(filePath);
            pl.InitReader();
            for (var peakIndex = 0; peakIndex < pl.FilePos.Length; peakIndex++) {
                var p = pl.NextPeak();
                if (!index2Cluster.ContainsKey(peakIndex)) {
                    continue;
                }
                var clusterIndex = index2Cluster[peakIndex];
                if (!currentPeaks.ContainsKey(clusterIndex)) {
                    currentPeaks.Add(clusterIndex, new TimsPeak(imsStep));
                }
                currentPeaks[clusterIndex].Add(p, sliceInd);
            }
            pl.DisposeReader();
        }

        /// <summary>
        /// Needs at least one peak. After sorting by slice, it keeps the most intense peak per
        /// slice, the first on ties. For example, slices [1, 1, 2] with intensities [5, 9, 4] keep
        /// positions 1 and 2. It then builds the summed scan profile and its smoothed form.
        /// </summary>
        private static void ProcessPeak(TimsPeak p) {
            //Make data consistent
            //sort peaks by slice index
            var order = ArrayUtils.Order(p.SliceInds);
            p.SliceInds = ArrayUtils.SubList(p.SliceInds, order);
            p.Peaks = ArrayUtils.SubList(p.Peaks, order);

            //peaks of the 2D peak list belonging to the same 1D slice: take the largest one
            var maxIntensityInd = 0;
            var curMaxIntens = p.Peaks[0].Intensity;
            List<int> maxInds = new();
            for (var i = 1; i < p.SliceInds.Count; i++) {
                var peakIntens = p.Peaks[i].Intensity;
                if (p.SliceInds[i] != p.SliceInds[i - 1]) {
                    maxInds.Add(maxIntensityInd);
                    maxIntensityInd = i;
                    curMaxIntens = peakIntens;
                    continue;
                }
                if (!(curMaxIntens < peakIntens)) {
                    continue;
                }
                // SliceInds[i] == SliceInds[i-1] && curMaxIntens<peakInts
                curMaxIntens = peakIntens;
                maxIntensityInd = i;
            }
            maxInds.Add(maxIntensityInd);

            order = maxInds.ToArray();
            p.SliceInds = ArrayUtils.SubList(p.SliceInds, order);
            p.Peaks = ArrayUtils.SubList(p.Peaks, order);


            //finally: set SinglePeak properties
            p.ScanIndices = SumPeaks(p.Peaks, out var origIntensityProfile);
            p.OrigIntensityProfile = origIntensityProfile;
            p.SmoothIntensities = MsInstruments.brukerTof.SmoothIntensityProfile(origIntensityProfile);
        }


        /// <summary>
        /// Writes one fixed-layout index record, followed by the compressed peak body. The record
        /// holds the intensity-weighted m/z, total intensity, first and last scan, their retention
        /// times, first and last slice, and the body's byte offset. For example, m/z 500.0 at
        /// intensity 1 and 500.2 at intensity 3 give 500.15.
        /// </summary>
        private static void WritePeak(TimsPeak p, BinaryWriter peakWriter, BinaryWriter indexWriter, double[] ms1Rt) {
            int minInd = int.MaxValue, maxInd = int.MinValue;
            double mzCentroid = 0;
            double intensity = 0;
            foreach (var peak in p.Peaks) {
                var mz = peak.MzCentroidAvg;
                var ps = peak.Intensity;
                mzCentroid += mz * ps;
                intensity += ps;
                minInd = Math.Min(peak.FirstScanIndex, minInd);
                maxInd = Math.Max(peak.LastScanIndex, maxInd);
            }
            mzCentroid /= intensity;

            indexWriter.Write(mzCentroid);
            indexWriter.Write(intensity);
            indexWriter.Write(minInd);
            indexWriter.Write(maxInd);
            indexWriter.Write(ms1Rt[minInd]);
            indexWriter.Write(ms1Rt[maxInd]);
            indexWriter.Write(p.SliceInds[0]);
            indexWriter.Write(p.SliceInds[p.SliceInds.Count - 1]);
            indexWriter.Write(peakWriter.BaseStream.Position);
            p.WriteCompressed(peakWriter);
        }

        /// <summary>
        /// Builds the sorted union of all scan indices and adds each peak's original intensities at
        /// their positions. For example, scans [3, 4] with [1, 2] and scans [4, 5] with [5, 1] give
        /// scans [3, 4, 5] and profile [1, 7, 1].
        /// </summary>
        private static int[] SumPeaks(IEnumerable<Peak> peaks, out float[] origIntensityProfile) {
            //collect all scan indices used by peaks
            var scanIndSet = new HashSet<int>();
            foreach (var p in peaks) {
                foreach (var ind in p.ScanIndices) {
                    scanIndSet.Add(ind);
                }
            }
            //sort indices
            var scanIndices = scanIndSet.ToArray();
            Array.Sort(scanIndices);

            //sum intensities by adding old intensity values on positions defined by scan indices
            origIntensityProfile = new float[scanIndices.Length];
            foreach (var p in peaks) {
                for (var i = 0; i < p.ScanIndices.Length; i++) {
                    var scanInd = p.ScanIndices[i];
                    var pos = Array.BinarySearch(scanIndices, scanInd);
                    origIntensityProfile[pos] += p.OrigIntensityProfile[i];
                }
            }
            return scanIndices;
        }


        /// <summary>
        /// Builds clusters from the slice-to-slice links. The slice 0→1 links come first, from the
        /// file at mobility index 1. Then, for slices i = 1 to numberOfSlices − 2, the i→i+1 links
        /// are applied. After each step, clusters whose last slice is below i can no longer grow,
        /// so they are written and dropped. The header count starts as 0 and is patched at the end.
        /// </summary>
        private static void ClusterFeaturesImpl(int imsStep, int numIms, string basePath, int diaInd) {
            var clusterWriter = FileUtils.GetBinaryWriter(basePath + ".clusters" + (diaInd < 0 ? "" : ".dia" + diaInd));
            clusterWriter.Write(0);
            var numberOfSlices = (int)Math.Ceiling(numIms / (double)imsStep);
            var clusterList = new ClusterList();
            var (p1Ind1, p1Ind2) = ReadConnections(basePath, 1, diaInd);
            CreateInitialClusters(p1Ind1, p1Ind2, clusterList);
            var nCluster = 0;
            for (var i = 1; i < numberOfSlices - 1; i++) {
                var sliceInd2 = i + 1;
                clusterList.slice2Index2Cluster.Add(sliceInd2, new Dictionary<int, int>());
                var (p2Ind1, p2Ind2) = ReadConnections(basePath, i * imsStep + 1, diaInd);
                for (var j = 0; j < p2Ind1.Length; j++) {
                    ApplyConnection(clusterList, i, sliceInd2, p2Ind1[j], p2Ind2[j]);
                }
                var removed = new HashSet<int>();
                foreach (var kv in clusterList.clusters) {
                    var maxInd = kv.Value.GetMaxSlice();
                    if (maxInd >= i) {
                        continue;
                    }

                    WriteCluster(kv.Key, kv.Value, clusterWriter);
                    removed.Add(kv.Key);
                    kv.Value.Clear();
                    nCluster++;
                }
                foreach (var d in removed) {
                    clusterList.clusters.Remove(d);
                }
            }
            foreach (var kv in clusterList.clusters) {
                WriteCluster(kv.Key, kv.Value, clusterWriter);
                nCluster++;
            }

            clusterWriter.BaseStream.Seek(0, SeekOrigin.Begin);
            clusterWriter.Write(nCluster);
            clusterWriter.Close();

            //e.g. important for extraction of peaks: at last slice clusters should end!
            var indexPath = basePath + ".clusterInd";
            if (diaInd >= 0) {
                indexPath += ".dia" + diaInd;
            }
            clusterList.WriteIndex(indexPath);
            clusterList.clusters.Clear();
            clusterList.slice2Index2Cluster.Clear();
            GC.Collect();
        }

        /// <summary>
        /// Merges one link into the clusters. If neither peak belongs to a cluster, a new cluster
        /// is created. If only one does, the other peak joins that cluster. If both do and the
        /// clusters differ, cluster c2 is folded into c1, its members are relabelled to c1, and c2
        /// is removed.
        /// </summary>
        private static void ApplyConnection(ClusterList clist, int sliceInd1, int sliceInd2, int item1, int item2) {
            var c1 = -1;
            if (clist.slice2Index2Cluster[sliceInd1].ContainsKey(item1)) {
                c1 = clist.slice2Index2Cluster[sliceInd1][item1];
            }

            var c2 = -1;
            if (clist.slice2Index2Cluster[sliceInd2].ContainsKey(item2)) {
                c2 = clist.slice2Index2Cluster[sliceInd2][item2];
            }

            if (c1 == -1 && c2 == -1) {
                var fc = new TimsFeatureCluster();
                fc.AddMember(sliceInd1, item1);
                fc.AddMember(sliceInd2, item2);
                clist.slice2Index2Cluster[sliceInd1].Add(item1, clist.nextClusterInd);
                clist.slice2Index2Cluster[sliceInd2].Add(item2, clist.nextClusterInd);
                clist.clusters.Add(clist.nextClusterInd, fc);
                clist.nextClusterInd++;
                return;
            }

            if (c2 == -1) {
                var fc = clist.clusters[c1];
                fc.AddMember(sliceInd2, item2);
                clist.slice2Index2Cluster[sliceInd2].Add(item2, c1);
                return;
            }

            if (c1 == -1) {
                var fc = clist.clusters[c2];
                fc.AddMember(sliceInd1, item1);
                clist.slice2Index2Cluster[sliceInd1].Add(item1, c2);
                return;
            }

            if (c1 == c2) {
                return;
            }

            var fc1 = clist.clusters[c1];
            var fc2 = clist.clusters[c2];
            clist.clusters.Remove(c2);
            fc1.AddCluster(fc2);
            fc2.SetClusterIndex(clist, c1);
        }

        /// <summary>
        /// Each record is the cluster id followed by the cluster's own serialized data.
        /// </summary>
        internal static void WriteCluster(int id, TimsFeatureCluster cluster, BinaryWriter writer) {
            writer.Write(id);
            cluster.Write(writer);
        }

        /// <summary>
        /// Groups the slice 0→1 links into connected components. Links sharing a slice-0 peak start
        /// in one group, and each slice-1 group merges every group it shares a link with. For
        /// example, links 0:a→x, 1:b→x and 2:b→y give the groups {0} and {1, 2}, which x joins into
        /// one cluster.
        /// </summary>
        private static void CreateInitialClusters(int[] ind1, int[] ind2, ClusterList clist) {
            clist.slice2Index2Cluster.Add(0, new Dictionary<int, int>());
            clist.slice2Index2Cluster.Add(1, new Dictionary<int, int>());
            var dict1 = new Dictionary<int, HashSet<int>>();
            var dict2 = new Dictionary<int, HashSet<int>>();
            for (var index = 0; index < ind1.Length; index++) {
                var i1 = ind1[index];
                var i2 = ind2[index];
                if(!dict1.ContainsKey(i1)) {
                    dict1.Add(i1, new HashSet<int>());
                }
                dict1[i1].Add(index);
                if (!dict2.ContainsKey(i2)) {
                    dict2.Add(i2, new HashSet<int>());
                }
                dict2[i2].Add(index);
            }
            var clusters = new List<HashSet<int>>();
            foreach (var set in dict1.Values) {
                clusters.Add(set);
            }
            foreach (var set in dict2.Values) {
                var inds = GetIndices(set, clusters);
                if (inds.Length == 0) {
                    clusters.Add(set);
                } else if (inds.Length == 1) {
                    foreach (var i in set) {
                        clusters[inds[0]].Add(i);
                    }
                } else {
                    var sub = ArrayUtils.SubArray(clusters, inds);
                    clusters = new List<HashSet<int>>(ArrayUtils.Remove(clusters, inds));

                    var hs = new HashSet<int>();
                    foreach (var i in set) {
                        hs.Add(i);
                    }
                    foreach (var s in sub) {
                        foreach (var i in s) {
                            hs.Add(i);
                        }
                    }
                    clusters.Add(hs);
                }
            }

            foreach (var cluster in clusters) {
                // The component's link indices select the peak pairs. Each peak is mapped only the
                // first time it is seen, to the cluster number being built.
                var fIntsA = ArrayUtils.SubArray(ind1, cluster.ToArray());
                var fIntsB = ArrayUtils.SubArray(ind2, cluster.ToArray());
                var fres = new TimsFeatureCluster();
                for (var fi = 0; fi < fIntsA.Length; fi++) {
                    var fi1 = fIntsA[fi];
                    var fi2 = fIntsB[fi];
                    fres.AddMember(0, fi1);
                    fres.AddMember(1, fi2);
                    if(! clist.slice2Index2Cluster[0].ContainsKey(fi1)) {
                        clist.slice2Index2Cluster[0].Add(fi1, clist.nextClusterInd);
                    }
                    if (!clist.slice2Index2Cluster[1].ContainsKey(fi2)) {
                        clist.slice2Index2Cluster[1].Add(fi2, clist.nextClusterInd);
                    }
                }
                clist.clusters.Add(clist.nextClusterInd, fres);
                clist.nextClusterInd++;
            }
        }

        /// <summary>
        /// Returns the positions of the clusters that share at least one element with x.
        /// </summary>
        private static int[] GetIndices(ICollection<int> x, List<HashSet<int>> clusters) {
            var res = new List<int>();
            for (var i = 0; i < clusters.Count; i++) {
                if (Contains(x, clusters[i])) {
                    res.Add(i);
                }
            }
            return res.ToArray();
        }
        private static bool Contains(ICollection<int> hashSet, IEnumerable<int> ints) {
            foreach (var i in ints) {
                if (hashSet.Contains(i)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads a links file: an int32 count, then that many pairs of first-slice and second-slice
        /// peak indices. The file is deleted after reading, so each file can be consumed only once.
        /// </summary>
        private static (int[] p1Ind1, int[] p1Ind2) ReadConnections(string basePath, int i, int diaInd) {
            string ext;
            if (diaInd >= 0) {
                ext = basePath + "_" + i + "_.peaks" + ".dia" + diaInd + ".connect";
            } else {
                ext = basePath + "_" + i + "_.peaks" + ".connect";
            }
            var reader = FileUtils.GetBinaryReader(ext);
            var n = reader.ReadInt32();
            var p1Ind1 = new int[n];
            var p1Ind2 = new int[n];
            for (var j = 0; j < n; j++) {
                p1Ind1[j] = reader.ReadInt32();
                p1Ind2[j] = reader.ReadInt32();
            }
            reader.Close();
            File.Delete(ext);
            return (p1Ind1, p1Ind2);
        }


        /// <summary>
        /// Task entry that links the slice at mobility index sliceIndex × imsStep + 1 to the slice
        /// one step above. diaInd 0 selects MS1 files, and any other value selects DIA window
        /// diaInd − 1.
        /// </summary>
        internal static void MatchSlices(string mqparFile, int taskIndex) {
            var mqpar = DorleRaParams.Read(mqparFile);
            var ri = WorkflowModel.ReadRunInfo(mqpar);
            var (fileIndex, sliceIndex, diaInd) = ri.GetIndicesMatchSlices(taskIndex);
            var group = mqpar.GetGroupParamsForFile(fileIndex);
            if (!group.lcmsRunType.IsTims) {
                return;
            }
            var tdfFile = mqpar.RawFilePath(fileIndex);
            var imsStep = group.timsStep;
            var curImsIndex = sliceIndex * imsStep + 1;
            
            var run = new Run(tdfFile);
            var runLayer = run.GetLayer(true);
            var basePath = runLayer.BasePath;
            if (diaInd==0) { 
                MatchSlices(basePath + "_"+ curImsIndex + "_.peaks", basePath + "_" + (curImsIndex+imsStep) + "_.peaks");
            } else {
                var ext = ".dia" + (diaInd - 1);
                MatchSlices(basePath + "_" + curImsIndex + "_.peaks" + ext, basePath + "_" + (curImsIndex + imsStep) + "_.peaks" + ext);
            }
        }

        /// <summary>
        /// Links each first-slice peak to second-slice peaks that meet every test. The centre m/z
        /// must be within ±5 ppm, and the time ranges must overlap. The width ratio must lie
        /// between 0.25 and 4. A staggered overlap must cover at least 80% of the narrower width,
        /// and the overlap score must reach the threshold. Pairs are saved in a .connect file next
        /// to the first slice.
        /// </summary>
        private static void MatchSlices(string path, string pathP1) {
            var pl1 = new PeakListLayerTimsSlice(path);
            var pl2 = new PeakListLayerTimsSlice(pathP1);

            var inds = pl2.CenterMz.Order();
            var sortedMz = pl2.CenterMz.SubArray(inds);
            var mins = pl2.MinTimes.SubArray(inds);
            // The time bounds are reordered along with the m/z, so position j in all three arrays
            // refers to the same second-slice peak, and inds[j] gives its original index.
            var maxs = pl2.MaxTimes.SubArray(inds);

            var res = new List<Tuple<int, int>>();
            // The same second-slice peak can be a candidate for many first-slice peaks, so decoded
            // peaks are cached, up to 500000 entries.
            var peakCache = new Cache<int, Peak>() { MaxEntries = 500000 };

            for (var i = 0; i < pl1.CenterMz.Length; i++) {
                Peak curPeak = null;
                var m = pl1.CenterMz[i];
                var ppm = matchTolPpm * m * 1e-6;
                var minInd = sortedMz.CeilIndex(m - ppm);
                var maxInd = sortedMz.FloorIndex(m + ppm);
                if (minInd < 0 || maxInd < 0 || minInd > maxInd) {
                    continue;
                }
                var minT = pl1.MinTimes[i];
                var maxT = pl1.MaxTimes[i];
                for (var j = minInd; j <= maxInd; j++) {
                    var curMinT = mins[j];
                    var curMaxT = maxs[j];
                    if (curMaxT < minT || curMinT > maxT) {
                        continue;
                    }
                    var w1 = maxT - minT;
                    var w2 = curMaxT - curMinT;
                    var temp = w1 / w2;
                    // For example, widths of 10 and 3 give a ratio of 3.33 and pass, while 10 and
                    // 2 give 5 and are rejected.
                    if (temp > 4 || temp < 0.25) {
                        continue;
                    }
                    // For example, a first peak at 10–20 and a second at 15–30 give an overlap of
                    // 5, which is less than 0.8 × 10, so the pair is rejected. Ranges nested
                    // inside one another skip both overlap checks.
                    if (curMaxT > maxT && maxT > curMinT && curMinT > minT) {
                        var min = Math.Min(w1, w2);
                        var over = maxT - curMinT;
                        if (over < min * 0.8) {
                            continue;
                        }
                    }
                    if (maxT > curMaxT && curMaxT > minT && minT > curMinT) {
                        var min = Math.Min(w1, w2);
                        var over = curMaxT - minT;
                        if (over < min * 0.8) {
                            continue;
                        }
                    }

                    curPeak ??= pl1.GetPeak(i);
                    var pJ = GetPeak(inds[j], peakCache,pl2);
                    var corr = CalcCorrelation(pJ, curPeak);
                    if (corr < correlationThreshold) {
                        continue;
                    }

                    // The second index is the peak's original position in the second slice, not
                    // its sorted position.
                    res.Add(new Tuple<int,int>(i, inds[j]));
                }
            }

            var connectPath = path + ".connect";
            var writer = FileUtils.GetBinaryWriter(connectPath);
            writer.Write(res.Count);
            foreach (var x in res) {
                writer.Write(x.Item1);
                writer.Write(x.Item2);
            }
            writer.Close();
        }

        /// <summary>
        /// Returns the cached peak if present. Otherwise it reads the peak from the second slice
        /// and adds it to the cache.
        /// </summary>
        private static Peak GetPeak(int ind, ICache<int,Peak> peakCache, PeakListLayerTimsSlice pl2) {
            if (peakCache.ContainsKey(ind)) {
                return peakCache[ind];
            }
            var p = pl2.GetPeak(ind);
            peakCache.Add(ind,p);
            return p;
        }

        /// <summary>
        /// Computes the dot product of the two smoothed profiles over shared scan indices. The
        /// first profile is laid into a zero array offset by the earliest scan, padded by one cell
        /// on each side. For example, scans [4, 5] with [1, 2] against scans [5, 6] with [3, 1]
        /// give 2 × 3 = 6.
        /// </summary>
        private static double CalcCorrelation(GenericPeak pI, GenericPeak pJ) {
            var si1 = pI.ScanIndices;
            var si2 = pJ.ScanIndices;
            var vals1 = pI.SmoothIntensities;
            var vals2 = pJ.SmoothIntensities;
            
            var st = Math.Min(si1[0], si2[0]);
            var end = Math.Max(si1[si1.Length-1], si2[si2.Length - 1]);
            var n = end - st + 1;

            var vals = new double[n+2];
            for (var i = 0; i < si1.Length; i++) {
                vals[si1[i] - st + 1] = vals1[i];
            }

            var res = 0d;
            for (var i = 0; i < si2.Length; i++) {
                var ind = si2[i] - st + 1;
                res +=vals[ind] * vals2[i];
            }
            return res;
        }

        /// <summary>
        /// Task entry that detects peaks in one mobility slice. Frames are summed over a window of
        /// ±timsHalfWidth around the slice's mobility index, clipped to 1 through numIms. For
        /// example, half width 5 at index 1 gives 1–6. The peaks are written to the slice file that
        /// MatchSlices and Create4DPeaks later read.
        /// </summary>
        internal static void DetectFeatures(string mqparFile, int taskIndex) {
            var mqpar = DorleRaParams.Read(mqparFile);
            var ri = WorkflowModel.ReadRunInfo(mqpar);
            var (fileIndex, sliceIndex, diaInd) = ri.GetIndicesFeatureDetectionTims(taskIndex);
            var group = mqpar.GetGroupParamsForFile(fileIndex);
            if (!group.lcmsRunType.IsTims) {
                return;
            }
            var tdfFile = mqpar.RawFilePath(fileIndex);
            var imsHalfWidth = group.timsHalfWidth;
            var imsResolution = group.timsResolution;
            var imsStep = group.timsStep;
            var curImsIndex = sliceIndex * imsStep + 1;
            var run = new Run(tdfFile);
            var runLayer = run.GetLayer(true);
            var basePath = runLayer.BasePath;
            var rawFile = runLayer.RawFileLayer;
            var numIms = rawFile.Ms1MaxNumIms;
            
            var imsLowerBound = Math.Max(curImsIndex - imsHalfWidth, 1);
            var imsUpperBound = Math.Min(curImsIndex + imsHalfWidth, numIms);

            if (diaInd == 0) {
                var layer = new RawLayerMs1TimsWindowSummedFrames(rawFile, imsLowerBound, imsUpperBound, imsResolution) {
                    Buffered = true
                };
                PeakDetection.Detect(group, layer, basePath + "_" + (curImsIndex) + "_.peaks", false, false, false, group.lcmsRunType.IsDia, false); 
            } else {
                // For DIA, the MS2 frames of window diaInd − 1 are summed over the same mobility
                // window, with no m/z restriction.
                var ms2Layer = rawFile.GetDiaMs2IndicesTims();
                var index = diaInd - 1;
                var layer = new RawLayerMs2TimsWindowSummedFrames(rawFile, ms2Layer[index], imsLowerBound, imsUpperBound, imsResolution, double.MinValue, double.MaxValue) {
                    Buffered = true
                };
                PeakDetection.Detect(group, layer, basePath + "_" + (curImsIndex) + "_.peaks" + ".dia" + index, false, false, false, group.lcmsRunType.IsDia, true);
            }
        }
    }
}
