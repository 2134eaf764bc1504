/*
 * Computes per-file peak statistics from a run's raw data and peak list, and stores them back on
 * the peak list layer. For non-TIMS runs it derives, for each MS/MS scan, the share of MS1
 * intensity in the isolation window that belongs to the precursor isotope cluster, plus where the
 * precursor scan lies relative to the peak apex. Depending on the parameters it also derives a
 * per-cluster MS1 window fraction and a top-20 cumulative intensity profile per MS1 spectrum. The
 * per-MS/MS passes read peaks in batches into a dictionary cache, which is refilled whenever the
 * scan loop reaches the batch boundary.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Ms;
using BaseLibS.Num;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Data.RunTypes;
using DorleRaLibS.Domains.Peptides.Basic;

namespace DorleRaLibS.Domains.Peptides.Features
{
    public static class PeakProperties
    {
        public static void CalcPeakPropertiesTims(string mqparFile, int fileIndex)
        {
            var param = DorleRaParams.Read(mqparFile);
            var gp = param.GetGroupParamsForFile(fileIndex);
            var lcms = gp.lcmsRunType;
            if (!lcms.IsTims)
            {
                return;
            }
            if (lcms.IsDia)
            {
                return;
            }
        }

        /// <summary>
        /// Loads the parameter file and the group parameters for fileIndex, and returns at once for
        /// TIMS runs. The MS/MS intensity fractions run when calcPeakProperties is set or the run
        /// uses reporter quantification. Precursor properties always run. The MS1 fractions and
        /// top-x contributions run only when calcPeakProperties is set.
        /// </summary>
        public static void CalcPeakProperties(string mqparFile, int fileIndex)
        {
            DorleRaParams param = DorleRaParams.Read(mqparFile);
            GroupParams gp = param.GetGroupParamsForFile(fileIndex);
            LcmsRunType lcms = gp.lcmsRunType;
            if (lcms.IsTims) return;

            if (param.calcPeakProperties || gp.lcmsRunType.IsReporterQuant)
            {
                CalcIntensityPercentageMsms(param.FilePaths[fileIndex], gp.useMs1Centroids);
            }

            CalcPrecursorProperties(param.FilePaths[fileIndex]);
            if (param.calcPeakProperties)
            {
                CalcIntensityPercentageMs(param.FilePaths[fileIndex], gp.useMs1Centroids);
                CalcTopxContribution(param.FilePaths[fileIndex], gp.useMs1Centroids, gp);
            }

            // The pause is 20 ms times fileIndex mod 100, so it ranges from 0 to 1980 ms; for
            // example, fileIndex 205 gives 5 and waits 100 ms.
            System.Threading.Thread.Sleep(20 * (fileIndex % 100));
        }

        /// <summary>
        /// For each MS1 spectrum, detects centroid peaks and fills a 20-slot array with the
        /// cumulative fraction of total peak intensity held by the first 1 to 20 entries of the
        /// processed intensity array. For example, intensities 50, 30 and 20 (sum 100) give 0.5,
        /// 0.8 and 1.0, and slots 3 to 19 repeat 1.0.
        /// </summary>
        private static void CalcTopxContribution(string filename, bool useCentroids, GroupParams param)
        {
            Run run = new Run(filename);
            var pl = run.GetPosLayer();
            var file = pl.RawFileLayer;
            MsLib.Raw.RawLayer rl = new MsLib.Raw.RawLayerMs1(file);
            MsInstrument instr = param.msInstrument;
            CentroidPosition centroidPosition = instr.CentroidPosition;

            double centroidHalfWidth = param.centroidHalfWidth;
            bool centroidHalfWidthInPpm = param.centroidHalfWidthInPpm;

            for (int index = 0; index < rl.Count; index++)
            {
                Spectrum spec = rl.GetSpectrum(index, useCentroids);

                // A profile spectrum is flagged Profile and any other as Centroid; when centroids
                // are requested the type is forced to Centroid regardless.
                SignalType type = rl.HasProfile(index) ? SignalType.Profile : SignalType.Centroid;
                if (useCentroids) type = SignalType.Centroid;

                Ms1CentroidList peaks = PeakDetection.DetectPeaks(spec, double.NaN, double.NaN,
                    type, useCentroids, 0,
                    centroidHalfWidth, centroidHalfWidthInPpm, centroidPosition);

                float[] intens = peaks.PeakIntensity;
                // After peak detection only the peak intensities are used, so the spectrum is
                // disposed here.
                spec.Dispose();

                double sum = intens.Sum();
                Array.Sort(intens);
                intens.Revert();

                double[] topContrib = new double[20];
                // With fewer than 20 peaks, the second loop copies the last cumulative fraction
                // into the remaining slots. With no peaks, both sum and csum are 0, so every slot
                // is 0/0, which is NaN.
                int end = Math.Min(20, intens.Length);

                double csum = 0; // cumulative sum
                for (int i = 0; i < end; i++)
                {
                    csum += intens[i];
                    topContrib[i] = csum / sum;
                }
                for (int i = end; i < 20; i++)
                {
                    topContrib[i] = csum / sum;
                }
            }
        }

        /// <summary>
        /// For each isotope cluster, loads the MS1 spectrum closest to the cluster's retention time
        /// and centres a window, as wide as the median MS/MS isolation width, on the m/z of the
        /// first standard member. The result is the fraction of all spectrum intensity inside that
        /// window that falls within the members' m/z extents in that scan. A cluster gets NaN when
        /// its spectrum fails to load, it has no standard members, or the window finds no spectrum
        /// points.
        /// </summary>
        private static void CalcIntensityPercentageMs(string filename, bool useCentroids)
        {
            Run run = new Run(filename);
            var pl = run.GetPosLayer();
            var file = pl.RawFileLayer;
            PeakListLayerData p = pl.PeakListLayer;

            double[] mz = null;
            float[] intens = null;
            // Holds the MS1 index currently loaded into mz/intens, so that consecutive clusters
            // mapping to the same scan skip the reload; -1 forces the first load.
            int curMs1Idx = -1;

            double[] fracs = new double[p.IsotopeClusterCount];
            double isolWidth = GetIsolationWidth(file);
            for (int i = 0; i < p.IsotopeClusterCount; i++)
            {
                IsotopeCluster ic = p.GetIsotopeCluster(i);
                int msIdx = file.GetMs1IndexFromRt(ic.RetentionTime);
                if (msIdx != curMs1Idx)
                {
                    try
                    {
                        file.GetMs1SpectrumArray(msIdx, useCentroids, ref mz, ref intens);
                        // curMs1Idx is only updated after a successful load, so a scan that failed
                        // is tried again for the next cluster that maps to it.
                        curMs1Idx = msIdx;
                    }
                    catch (Exception)
                    {
                        fracs[i] = double.NaN;
                        continue;
                    }
                }

                int[] mems = ic.GetStandardMembers(p.CenterMz[ic.Members[0]]); // we only use those that belong to the main peak
                if (mems.Length == 0)
                {
                    fracs[i] = double.NaN;
                    continue;
                }
                int startMemIdx = mems[0];

                double startPeakMz = p.CenterMz[startMemIdx];
                // For example, a start peak at m/z 500.0 with an isolation width of 4 gives a
                // window from 498.0 to 502.0.
                double lower = startPeakMz - isolWidth / 2;
                double upper = startPeakMz + isolWidth / 2;

                int lowerInd = mz.CeilIndex(lower);
                int upperInd = mz.FloorIndex(upper);
                // A negative index from either lookup means the window has no usable bound in this
                // spectrum, so the cluster gets NaN instead of a sum.
                if (lowerInd < 0 || upperInd < 0)
                {
                    fracs[i] = double.NaN;
                    continue;
                }

                double indintensSum = 0;
                for (int j = lowerInd; j <= upperInd; j++)
                {
                    indintensSum += intens[j];
                }

                double interval = 0;

                foreach (int ind in ic.Members)
                {
                    var peak = p.GetPeak(ind);
                    // BinarySearch requires ScanIndices to be sorted ascending. A negative result
                    // means the member was not detected in this MS1 scan, so it adds nothing.
                    int scanIndPosition = Array.BinarySearch(peak.ScanIndices, msIdx);
                    if (scanIndPosition < 0) continue;

                    // The member's m/z extent in this scan is clipped to the window, so only
                    // points inside both ranges are summed.
                    double intervalMinMz = Math.Max(peak.GetMinMz(scanIndPosition), lower);
                    double intervalMaxMz = Math.Min(peak.GetMaxMz(scanIndPosition), upper);
                    int intervalMinInd = mz.CeilIndex(intervalMinMz);
                    int intervalMaxInd = mz.FloorIndex(intervalMaxMz);

                    for (int j = intervalMinInd; j <= intervalMaxInd; j++)
                    {
                        interval += intens[j];
                    }
                }

                // For example, 600 intensity from members out of 1000 in the whole window gives
                // 0.6.
                double frac = interval / indintensSum;
                fracs[i] = frac;
            }

            p.IntensityFractionsMs = fracs;
        }

        /// <summary>
        /// Returns the median of (max − min) isolation m/z over all MS/MS scans, for example 2 for
        /// widths 2, 2 and 3. When there are no MS/MS scans it returns a default width of 4.
        /// </summary>
        private static double GetIsolationWidth(RawFileLayer file)
        {
            if (file.Ms2Count == 0) return 4;

            double[] widths = new double[file.Ms2Count];
            for (int i = 0; i < widths.Length; i++)
            {
                widths[i] = file.GetMs2IsolationMax(i) - file.GetMs2IsolationMin(i);
            }

            return widths.Median();
        }

        /// <summary>
        /// For each MS/MS scan, finds the precursor peak and the MS1 scan at or before the MS/MS
        /// scan. It records that scan's number, the peak intensity there, that intensity as a
        /// fraction of the apex, and the offset from the apex in scans and retention time. Scans
        /// without a usable peak get NaN, -1 or 0 sentinels. All five arrays are sized to Ms2Count
        /// and written out together at the end.
        /// </summary>
        private static void CalcPrecursorProperties(string filename)
        {
            Run run = new Run(filename);
            var pl = run.GetPosLayer();
            var file = pl.RawFileLayer;
            PeakListLayerData p = pl.PeakListLayer;

            p.PrecursorFullScanNumbers = new int[file.Ms2Count];
            p.PrecursorIntensities = new double[file.Ms2Count];
            p.PrecursorApexFractions = new double[file.Ms2Count];
            p.PrecursorApexOffsets = new int[file.Ms2Count];
            p.PrecursorApexOffsetsTime = new double[file.Ms2Count];

            // The cache holds only the current batch of peaks. When i reaches iter,
            // GetNextPeakInds moves iter past the MS/MS scans whose peaks fit in up to 2,000,000
            // indices, and ReadPeaks refills the cleared cache, so each lookup below falls inside
            // its own batch.
            var cache = new Dictionary<int, Peak>();
            int iter = 0;
            for (int i = 0; i < file.Ms2Count; i++)
            {
                if (i == iter)
                {
                    cache.Clear();
                    int[] inds = GetNextPeakInds(ref iter, file.Ms2Count, 2000000, file, p);
                    p.ReadPeaks(cache, inds);
                }
                int scanNumber = file.Ms2ScanNumbers[i];
                int peakIndex = p.GetPeakIndexForMsmsScanNumber(scanNumber);
                if (peakIndex == -1)
                {
                    p.PrecursorIntensities[i] = double.NaN;
                    p.PrecursorFullScanNumbers[i] = -1;
                    p.PrecursorApexFractions[i] = double.NaN;
                    p.PrecursorApexOffsets[i] = 0;
                    p.PrecursorApexOffsetsTime[i] = double.NaN;
                }
                else
                {
                    Peak peak = cache[peakIndex];

                    int ms1Ind = file.GetClosestMs1IndForMs2Ind(i);
                    int ms1Num = file.Ms1ScanNumbers[ms1Ind];
                    // The closest MS1 scan may come after the MS/MS scan. In that case the
                    // previous MS1 scan is used, so that the precursor scan never follows the
                    // fragmentation scan. For example, for MS/MS scan 1005 with closest MS1 scan
                    // 1006, the MS1 scan before 1006 is taken.
                    if (ms1Num > scanNumber)
                    {
                        ms1Num = file.Ms1ScanNumbers[--ms1Ind];
                    }

                    // This is the position of the MS1 index within the peak's scan list. A result
                    // of -1 means the peak was not seen in that MS1 scan, so the sentinel values
                    // are stored.
                    int scanIndExact = peak.ScanIndices.IndexOf(ms1Ind);
                    if (scanIndExact == -1)
                    {
                        p.PrecursorIntensities[i] = double.NaN;
                        p.PrecursorFullScanNumbers[i] = -1;
                        p.PrecursorApexFractions[i] = double.NaN;
                        p.PrecursorApexOffsets[i] = 0;
                        p.PrecursorApexOffsetsTime[i] = double.NaN;
                        continue;
                    }
                    int apexInd = peak.OrigIntensityProfile.MaxInd();

                    p.PrecursorFullScanNumbers[i] = ms1Num;
                    p.PrecursorIntensities[i] = peak.GetOriginalIntensity(scanIndExact);
                    // For example, an intensity of 2e5 at the precursor scan against an apex of
                    // 8e5 gives 0.25. The offset is negative when the precursor scan lies before
                    // the apex, for example 3 − 5 = −2.
                    p.PrecursorApexFractions[i] = p.PrecursorIntensities[i] / peak.OrigIntensityProfile[apexInd];
                    p.PrecursorApexOffsets[i] = scanIndExact - apexInd;
                    // The scan offset is added to ms1Ind to get an MS1 index for the apex. If that
                    // index falls outside the retention time array, the time offset is NaN rather
                    // than an out-of-range read.
                    int apexRemapped = ms1Ind + (scanIndExact - apexInd);
                    if (apexRemapped >= file.Ms1Rt.Length || apexRemapped < 0)
                    {
                        p.PrecursorApexOffsetsTime[i] = double.NaN;
                    }
                    else
                    {
                        p.PrecursorApexOffsetsTime[i] = file.Ms1Rt[ms1Ind] - file.Ms1Rt[apexRemapped];
                    }

                }
            }

            p.WritePrecursorData();
        }

        /// <summary>
        /// Advances i through the MS/MS scans from its current value, collecting the peak index of
        /// each scan that has one. It stops once maxPeaks indices are collected or i reaches maxI.
        /// The result is sorted ascending, and a peak shared by several scans appears once per
        /// scan. Because i is passed by ref, the caller learns where the next batch starts.
        /// </summary>
        private static int[] GetNextPeakInds(ref int i, int maxI, int maxPeaks, RawFileLayer rawFile,
            GenericPeakListLayerData peakList)
        {
            List<int> inds = new List<int>();
            while (inds.Count < maxPeaks && i < maxI)
            {
                int msmsScanNum = rawFile.Ms2ScanNumbers[i];

                // The body runs once per scan; its continue only skips the Add when the scan has
                // no peak.
                for (byte rep = 0; rep < 1; rep++)
                {
                    int peakIndex = peakList.GetPeakIndexForMsmsScanNumber(msmsScanNum);
                    if (peakIndex == -1) continue;

                    inds.Add(peakIndex);
                }

                i++;
            }

            int[] array = inds.ToArray();
            Array.Sort(array);
            return array;
        }

        /// <summary>
        /// For each MS/MS scan, uses the closest MS1 spectrum to compute three ratios for the
        /// precursor isotope cluster. The window fraction is member intensity inside the isolation
        /// window divided by all intensity in the window. The total fraction is the same member
        /// intensity divided by the whole spectrum's sum. The base-peak fraction is the highest
        /// member point divided by the spectrum maximum. Each is NaN when its inputs are missing.
        /// </summary>
        private static void CalcIntensityPercentageMsms(string filename, bool useCentroids)
        {
            Run run = new Run(filename);
            var pl = run.GetPosLayer();
            var file = pl.RawFileLayer;
            PeakListLayerData p = pl.PeakListLayer;

            int curMs1Idx = -1;
            p.IntensityFractionsWindow = new double[file.Ms2Count];
            p.IntensityFractionsTotal = new double[file.Ms2Count];
            p.BasePeakFractions = new double[file.Ms2Count];

            var cache = new Dictionary<int, Peak>();
            int iter = 0;
            double[] mz = null;
            float[] intens = null;
            for (int i = 0; i < file.Ms2Count; i++)
            {
                if (i == iter)
                {
                    cache.Clear();
                    // GetNextPeakInds2 loads every member of each scan's isotope cluster, because
                    // the member loop below reads each member from the cache.
                    int[] inds = GetNextPeakInds2(ref iter, file.Ms2Count, 2000000, file, p);
                    p.ReadPeaks(cache, inds);
                }
                int scanNumber = file.Ms2ScanNumbers[i];
                int ms1Ind = file.GetClosestMs1IndForMs2Ind(i);
                if (ms1Ind != curMs1Idx)
                {
                    try
                    {
                        file.GetMs1SpectrumArray(ms1Ind, useCentroids, ref mz, ref intens);
                        curMs1Idx = ms1Ind;
                    }
                    catch (Exception)
                    {
                        p.IntensityFractionsWindow[i] = double.NaN;
                        p.IntensityFractionsTotal[i] = double.NaN;
                        p.BasePeakFractions[i] = double.NaN;
                        continue;
                    }
                }
                // Both the sum and the maximum are taken over the whole MS1 spectrum and are the
                // denominators of the total and base-peak fractions.
                double intensSum = intens.Sum();
                double intensMax = intens.Max();
                int isotopeIndex = p.GetIsotopeIndexForMsmsScanNumber(scanNumber);
                IsotopeCluster ic = p.GetIsotopeCluster(isotopeIndex);
                if (isotopeIndex == -1)
                {
                    p.IntensityFractionsWindow[i] = double.NaN;
                    p.IntensityFractionsTotal[i] = double.NaN;
                    p.BasePeakFractions[i] = double.NaN;
                    continue;
                }

                double lower = file.GetMs2IsolationMin(i);
                double upper = file.GetMs2IsolationMax(i);

                int lowerInd = mz.CeilIndex(lower);
                int upperInd = mz.FloorIndex(upper);

                double interval = 0;
                double localMax = 0;
                foreach (int ind in ic.Members)
                {
                    var peak = cache[ind];
                    int scanIndPosition = Array.BinarySearch(peak.ScanIndices, ms1Ind);
                    if (scanIndPosition < 0) continue;

                    double intervalMinMz = Math.Max(peak.GetMinMz(scanIndPosition), lower);
                    double intervalMaxMz = Math.Min(peak.GetMaxMz(scanIndPosition), upper);
                    int intervalMinInd = mz.CeilIndex(intervalMinMz);
                    int intervalMaxInd = mz.FloorIndex(intervalMaxMz);
                    // Only the part of each member's m/z extent inside the isolation window
                    // counts, and localMax tracks the highest single point over all members.
                    if (intervalMinInd < 0 || intervalMaxInd < 0) continue;

                    for (int j = intervalMinInd; j <= intervalMaxInd; j++)
                    {
                        interval += intens[j];
                        if (intens[j] > localMax) localMax = intens[j];
                    }
                }

                // Only the window fraction needs the window indices. When they are missing, the
                // total and base-peak fractions are still computed from the member sums.
                if (lowerInd < 0 || upperInd < 0)
                {
                    p.IntensityFractionsWindow[i] = double.NaN;
                }
                else
                {
                    double indintensSum = 0;
                    for (int j = lowerInd; j <= upperInd; j++)
                    {
                        indintensSum += intens[j];
                    }

                    double frac = interval / indintensSum;
                    p.IntensityFractionsWindow[i] = frac;
                }

                // For example, 300 member intensity against a spectrum sum of 3000 gives 0.1, and
                // a member maximum of 120 against a spectrum maximum of 600 gives 0.2.
                double total = interval / intensSum;
                double basePeak = localMax / intensMax;
                p.IntensityFractionsTotal[i] = total;
                p.BasePeakFractions[i] = basePeak;
            }

            p.WriteIntensityFractions();
        }

        /// <summary>
        /// Collects the member peak indices of the isotope clusters of the MS/MS scans from i
        /// onward, advancing i until at least maxPeaks indices are gathered or maxI is reached.
        /// Whole clusters are added, so a batch can exceed maxPeaks by up to one cluster's size.
        /// UniqueValues removes members shared by several scans.
        /// </summary>
        private static int[] GetNextPeakInds2(ref int i, int maxI, int maxPeaks, RawFileLayer rawFile, PeakListLayerData peakList)
        {
            List<int> inds = new List<int>();
            while (inds.Count < maxPeaks && i < maxI)
            {
                int msmsScanNum = rawFile.Ms2ScanNumbers[i];
                int isoInd = peakList.GetIsotopeIndexForMsmsScanNumber(msmsScanNum);
                if (isoInd != -1)
                {
                    IsotopeCluster ic = peakList.GetIsotopeCluster(isoInd);
                    inds.AddRange(ic.Members);
                }

                i++;
            }

            return inds.ToArray().UniqueValues();
        }
    }
}
