/*
 * Answers metabolite heat-map view queries over a list of runs, each split into per-polarity
 * layers that hold raw-file and peak-list data. Grid and chromatogram requests build a background
 * work object, abort any earlier job under the same key, start the new one, block on its values,
 * and return null if anything throws. Raw-file, layer and retention-time lookups resolve through
 * GetRun and the layer for the chosen polarity, so runs must be added with AddRun first.
 * Parameters are read once from a combined folder next to the first file, while LoadCombinedFolder
 * separately sets CombinedData, which backs the table row and count accessors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Data;
using BaseLibS.Graph;
using BaseLibS.Ms;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Metabolites.Data;
using DorleRaLibS.Domains.Metabolites.Work;
using DorleRaLibS.Graph;
using MsLib.Data.Protein;
using QueueingSystem;

namespace DorleRaLibS.Domains.Metabolites.Basic
{
    public class MetabolicHeatMapData : HeatMapData, IMetabolicHeatMapData
    {
        /// <summary>
        /// Set at most once, by InitCombinedData while still null; HasParams and BasicParams expose
        /// it, and GetImsStep dereferences it, so GetImsStep throws a NullReferenceException before
        /// initialisation.
        /// </summary>
        private DorleRaMParams dorleRaParams;

        public CombinedDataM CombinedData { get; set; }

        /// <summary>
        /// Runs one grid job per run index, tracked in gridValuesMulti, so a new request for the
        /// same run cancels the pending one.
        /// </summary>
        public override double[,] GetValuesAt(int width, int height, double zoomXMin, double zoomXMax, double zoomYMin, double zoomYMax,
            int blur, bool recalMasses, bool recalTimes, bool readCentroids, int runIndex, bool positive, int iresolution, VisibleData visibleData, double imsIndMin,
            double imsIndMax, double resolution, bool dotNetCore, int diaIndex)
        {
            // Aborting and removing the earlier job first keeps the Dictionary.Add below from
            // throwing on a duplicate key.
            if (gridValuesMulti.ContainsKey(runIndex))
            {
                gridValuesMulti[runIndex].Abort();
                gridValuesMulti.Remove(runIndex);
            }
            // The Y range (start, step, count) precedes the X range; each step is the span divided
            // by the pixel count, e.g. zoomXMin 100, zoomXMax 500, width 400 gives 1.0 per column.
            // The run lookup sits outside the try, so a missing run is not turned into null.
            GridValuesM work = new GridValuesM(GetRun(runIndex).RawFilePath, zoomYMin, (zoomYMax - zoomYMin) / height, height,
                    zoomXMin, (zoomXMax - zoomXMin) / width, width, blur, visibleData, positive, recalMasses, recalTimes,
                    readCentroids, random, runIndex, imsIndMin, imsIndMax, resolution, dotNetCore);
            // Any exception from starting or collecting the job, including one raised after an
            // abort, yields null, so callers must accept a null grid.
            try
            {
                gridValuesMulti.Add(runIndex, work);
                work.Start();
                return work.GetValues();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Same computation as GetValuesAt, but keyed by calcInd in gridValues while the file comes
        /// from selectedFileIndex, so several computations on one file can coexist under different
        /// keys.
        /// </summary>
        public override double[,] GetValues(int width, int height, double zoomXMin, double zoomXMax, double zoomYMin, double zoomYMax, int blur,
            bool recalMasses, bool recalTimes, bool readCentroids, int calcInd, int selectedFileIndex, bool positive, int iresolution, VisibleData visibleData,
            double imsIndMin, double imsIndMax, double resolution, bool dotNetCore, int diaIndex)
        {
            if (gridValues.ContainsKey(calcInd))
            {
                gridValues[calcInd].Abort();
                gridValues.Remove(calcInd);
            }
            GridValuesM work =
                new GridValuesM(GetRun(selectedFileIndex).RawFilePath, zoomYMin, (zoomYMax - zoomYMin) / height, height,
                    zoomXMin, (zoomXMax - zoomXMin) / width, width, blur, visibleData, positive, recalMasses, recalTimes,
                    readCentroids, random, calcInd, imsIndMin, imsIndMax, resolution, dotNetCore);
            try
            {
                gridValues.Add(calcInd, work);
                work.Start();
                return work.GetValues();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Only one mass-trace job is held at a time, so any new request aborts the previous one
        /// whatever file it used. The time step is (maxTime - minTime) / bins, e.g. 0 to 30 with
        /// 300 bins gives 0.1 per bin.
        /// </summary>
        public override double[,] GetChromatogramValues(int blur, bool recalTimes, bool readCentroids,
            double minTime, double maxTime, int bins, int selectedFileIndex, bool positive, VisibleData visibleData, double imsIndMin,
            double imsIndMax, double resolution, int diaWindowIndex, bool dotNetCore)
        {
            // Clearing the field before the new job is created means a failure in the constructor
            // leaves no stale job behind.
            if (massTraceValues != null)
            {
                massTraceValues.Abort();
                massTraceValues = null;
            }
            MassTraceValuesM work = new MassTraceValuesM(GetRawFilePath(selectedFileIndex), minTime, (maxTime - minTime) / bins, bins,
                    GetMassTraces(visibleData).ToArray(), blur, visibleData, positive, recalTimes, readCentroids,
                    random, imsIndMin, imsIndMax, resolution, dotNetCore);
            try
            {
                massTraceValues = work;
                work.Start();
                return work.GetValues();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public override LabelFreeQuantResult[] LabelFreeResult { get; }

        /// <summary>
        /// Reads the IMS step from the group parameters that belong to this file.
        /// </summary>
        public override int GetImsStep(int index)
        {
            return dorleRaParams.GetGroupParamsForFile(index).imsStep;
        }

        /// <summary>
        /// Indexes runs directly, so any out-of-range index throws, including on an empty list
        /// where GetRun would return null.
        /// </summary>
        public override BaseLibS.Ms.RawFile GetRawFile(int fileIndex)
        {
            return runs[fileIndex].RawFile;
        }


        public override SpectrumInfo ProvideMs2Data(int fileIndex, bool positive, int selected)
        {
            return null;
        }

        /// <summary>
        /// The selection is bounded by the MS2 count of the chosen layer, so that layer must exist
        /// for the file and polarity.
        /// </summary>
        public bool Select(List<int> indexPrecursorPairs, bool add, bool toggle, int selectedFileIndex, bool positive)
        {
            return Ms2Selection.Select(indexPrecursorPairs, add, toggle, GetRawFileLayer(selectedFileIndex, positive).Ms2Count);
        }

        /// <summary>
        /// The order of AddRun calls defines the file index used by every index-based lookup in
        /// this class.
        /// </summary>
        public readonly List<RunM> runs = new List<RunM>();

        /// <summary>
        /// Returns null when parameters are already loaded or no file names are given; only the
        /// first name is used. For example "C:\data\a.raw" becomes the prefix "C:\data\combined".
        /// Only the parameters are kept, not the CombinedDataM built here.
        /// </summary>
        public override string InitCombinedData(IList<string> fileNames)
        {
            string prefix = null;
            if (dorleRaParams == null)
            {
                if (fileNames.Any())
                {
                    var fileName = fileNames.First();
                    // Tricky: need this if combined folder exists in C:\File.raw\combined
                    prefix = fileName.Substring(0, fileName.LastIndexOf(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                        + Path.DirectorySeparatorChar + "combined";
                    var combinedData = new CombinedDataM(prefix);
                    dorleRaParams = combinedData.GetMqParams();
                }
            }
            return prefix;
        }

        /// <summary>
        /// True once a run has been added; on an empty list GetRun returns null instead of
        /// throwing.
        /// </summary>
        public override bool IsInitialized()
        {
            return GetRun(0) != null;
        }

        public override void AddRun(string path)
        {
            var run = new RunM(path);
            runs.Add(run);
        }

        /// <summary>
        /// Matches RawFileName with string.Equals, which is ordinal and case-sensitive; when no run
        /// matches, the null result makes the property access throw.
        /// </summary>
        public override BaseLibS.Ms.RawFile GetRawFile(string filename)
        {
            return GetRun(filename).RawFile;
        }

        public override RawFileLayer GetRawFileLayer(int fileIndex, bool positive)
        {
            RunM run = GetRun(fileIndex);
            RunLayerM runLayer = run?.GetLayer(positive);
            return runLayer?.RawFileLayer;
        }

        /// <summary>
        /// Returns the calibration function as start and end time arrays from the peak-list layer,
        /// which must exist for the file and polarity.
        /// </summary>
        public override Tuple<double[], double[]> GetRtCalibrationFunction(int i, bool positive)
        {
            var peakList = GetPeakListLayer(i, positive);
            double[] timeOriginalStart, timeOriginalEnd;
            peakList.GetRtCalibrationFunction(out timeOriginalStart, out timeOriginalEnd);
            return new Tuple<double[], double[]>(timeOriginalStart, timeOriginalEnd);
        }

        public override string GetRawFileName(int index)
        {
            return GetRun(index).RawFileName;
        }

        public override string GetRawFilePath(int index)
        {
            return GetRun(index).RawFilePath;
        }

        public override bool MsmsFound(int fileIndex, int scanNumber)
        {
            return false;
        }

        /// <summary>
        /// A file counts as processed for a polarity when its run has a layer for that polarity.
        /// </summary>
        public override bool IsProcessed1(int fileIndex, bool positive)
        {
            return GetRunLayer(fileIndex, positive) != null;
        }

        /// <summary>
        /// Maps a raw retention time to the calibrated scale; GetDecalibratedRt below maps in the
        /// opposite direction through the same peak list.
        /// </summary>
        public override double GetCalibratedRtFromRt(double time, int fileIndex, bool positive)
        {
            return GetPeakListLayer(fileIndex, positive).GetCalibratedRtFromRt(time);
        }

        public override double GetDecalibratedRt(double time, int fileIndex, bool positive)
        {
            return GetPeakListLayer(fileIndex, positive).GetDecalibratedRt(time);
        }

        private PeakListLayerM GetPeakListLayer(int fileIndex, bool positive)
        {
            RunM run = GetRun(fileIndex);
            RunLayerM runLayer = run?.GetLayer(positive);
            return runLayer?.PeakListLayer;
        }

        /// <summary>
        /// Only an empty list yields null; any other out-of-range index throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private RunM GetRun(int index)
        {
            return runs.Count == 0 ? null : runs[index];
        }

        private RunM GetRun(string filename)
        {
            return runs.FirstOrDefault(run => run.RawFileName.Equals(filename));
        }

        public override bool HasParams => dorleRaParams != null;
        public override BasicParams BasicParams => dorleRaParams;

        public override bool HasTims { get; }

        public override bool HasGeneNames { get; }

        public override bool HasProteinNames { get; }

        public override byte MaxMultiplicity { get; }

        public override int TotalMaxCharge { get; }

        public override EquatableArray<string>[] AllEnzymes { get; }

        public override char[] AllAas { get; }

        public override string[] AllVarMods { get; }

        public override bool HasMsms { get; }

        public override bool IsCustomQuantification { get; }

        /// <summary>
        /// Outlines every peak in the zoom rectangle after filtering by the show mode, and colours
        /// it by the colour mode. Calibration and isotope-cluster indices are loaded lazily and
        /// kept on the peak list, so later paints reuse them.
        /// </summary>
        private void PaintPeaks(Bitmap2 b, int width, int height, double zoomXMin, double zoomXMax, double zoomYMin, double zoomYMax,
            bool recalTimes, bool recalMasses, int fileIndex, int lineWidth, bool positive, VisibleData visibleData, int imsIndMin, int imsIndMax, double resolution)
        {
            if (GetShowPeakMode(visibleData) == ShowPeakMode.None)
                return;
            PeakListLayerM peakList = GetPeakListLayer(fileIndex, positive);
            if (peakList == null)
                return;
            // Loaded before any peak is drawn, because PaintPeak uses calibrated m/z only when
            // this calibration is present.
            if (peakList.MzDependentCalibration == null)
                peakList.ReadCalibration();
            RawFileLayer rawFileLayer = GetRawFileLayer(fileIndex, positive);
            int[] indices = peakList.GetPeaksInRectangle(zoomXMin, zoomXMax, zoomYMin, zoomYMax, recalTimes);
            if (indices.Length == 0)
                return;
            // Cluster indices are read only once at least one peak is visible, which avoids the
            // read for empty views.
            if (peakList.IsotopeClusterIndices == null)
                peakList.ReadIsotopeClusterIndices();
            foreach (int peakIndex in indices)
            {
                Peak peak = peakList.GetPeak(peakIndex);
                int isotopePatternIndex = peakList.IsotopeClusterIndices[peakIndex];
                // The multiplet index is a copy of the isotope cluster index, so the Multiplet and
                // Isotope filters skip the same peaks, and ByMultiplet colours match
                // ByIsotopeCluster.
                int multipletIndex = -1;
                if (isotopePatternIndex != -1)
                {
                    multipletIndex = isotopePatternIndex;
                }
                if (GetShowPeakMode(visibleData) == ShowPeakMode.Multiplet && multipletIndex == -1)
                    continue;
                if (GetShowPeakMode(visibleData) == ShowPeakMode.Isotope && isotopePatternIndex == -1)
                    continue;
                // In ChargePair mode every peak is skipped, so nothing is drawn.
                if (GetShowPeakMode(visibleData) == ShowPeakMode.ChargePair)
                {
                    continue;
                }
                Color2 color;
                switch (GetPeakColorMode(visibleData))
                {
                    case PeakColorMode.ByIsotopeCluster:
                        // Clustered peaks get a palette colour keyed by their cluster index, so
                        // all peaks in one cluster match; unclustered peaks are grey.
                        color = (isotopePatternIndex == -1 ? Color2.LightGray : GraphUtil.GetPredefinedColor(isotopePatternIndex));
                        break;
                    case PeakColorMode.ByMultiplet:
                        color = (multipletIndex == -1 ? Color2.LightGray : GraphUtil.GetPredefinedColor(multipletIndex));
                        break;
                    case PeakColorMode.ByPeak:
                        color = (peak.Flagged ? Color2.LightGray : GraphUtil.GetPredefinedColor(peakIndex));
                        break;
                    case PeakColorMode.ByRefined:
                        color = (peak.Refined ? Color2.Magenta : Color2.LightGray);
                        break;
                    case PeakColorMode.ByCharge:
                        // Colours by the charge of the cluster, so all clusters with the same
                        // charge share a colour.
                        color = (isotopePatternIndex == -1 ? Color2.LightGray : GraphUtil.GetPredefinedColor(peakList.GetIsotopePattern(isotopePatternIndex).Charge));
                        break;
                    case PeakColorMode.ByChargePair:
                        color = Color2.LightGray;
                        break;
                    default:
                        // Any colour mode not listed here raises an exception instead of drawing
                        // with an undefined colour.
                        throw new Exception("Unknown case.");
                }
                PaintPeak(b, peak, color, peakList, rawFileLayer, recalTimes, recalMasses, width, height,
                                peakList, zoomXMin, zoomXMax, zoomYMin, zoomYMax, lineWidth);
            }
        }

        /// <summary>
        /// Draws one peak as a chain of boxes, one per trace: a centre line and min/max m/z edges
        /// spanning that scan's start-to-end time. Consecutive drawn traces are joined from the
        /// previous end row to the current start row, and the first and last traces get horizontal
        /// caps. A value of -1 in lastX means no trace has been drawn yet.
        /// </summary>
        private static void PaintPeak(Bitmap2 b, Peak peak, Color2 color, PeakListLayerM peakList, RawFileLayer rawFile, bool calibratedRt, bool calibratedMz, int width, int height,
            PeakListLayerM pl, double zoomXMin, double zoomXMax, double zoomYMin, double zoomYMax, int peakLineWidth)
        {
            int lastY = -1;
            int lastX = -1, lastMinX = -1, lastMaxX = -1;

            var iit = rawFile.Ms1IonInjectionTimes;
            for (int trace = 0; trace < peak.Count; trace++)
            {
                double centerMz, minMz, maxMz;
                // Calibrated m/z is used only when it is requested and calibration is loaded;
                // otherwise raw trace m/z values are used.
                if (calibratedMz && pl.MzDependentCalibration != null)
                {
                    centerMz = peak.GetCenterMzCalibMetaboliteAt(trace, pl.MzDependentCalibration, pl.intensDependentCalibration, pl.MassRecalibrationInPpm,
                        iit);
                    minMz = peak.GetMinMzCalibMetaboliteAt(trace, pl.MzDependentCalibration, pl.intensDependentCalibration, pl.MassRecalibrationInPpm,
                        iit);
                    maxMz = peak.GetMaxMzCalibMetaboliteAt(trace, pl.MzDependentCalibration, pl.intensDependentCalibration, pl.MassRecalibrationInPpm,
                        iit);
                }
                else
                {
                    centerMz = peak.GetCenterMz(trace);
                    minMz = peak.GetMinMz(trace);
                    maxMz = peak.GetMaxMz(trace);
                }
                int centerX = ModelToViewX(centerMz, width, zoomXMin, zoomXMax);
                int minX = ModelToViewX(minMz, width, zoomXMin, zoomXMax);
                int maxX = ModelToViewX(maxMz, width, zoomXMin, zoomXMax);
                int scanIndex = peak.GetScanIndex(trace);
                // The span holds the scan start at index 0 and the end at index 1; both move to
                // the calibrated scale below when calibrated RT is requested.
                double[] scanTimesInSec = rawFile.GetMs1TimeSpan(scanIndex);
                double scanStart = scanTimesInSec[0];
                double scanEnd = scanTimesInSec[1];
                if (calibratedRt)
                {
                    scanStart = peakList.GetCalibratedRtFromRt(scanStart);
                    scanEnd = peakList.GetCalibratedRtFromRt(scanEnd);
                }
                // Traces wholly outside the vertical zoom are skipped, e.g. with zoomYMin 10 and
                // zoomYMax 20 a scan from 8 to 10 is dropped because its end is not above 10.
                // Skipped traces leave the last* values unchanged, so the next visible trace joins
                // the last visible one, and a skipped first or last trace loses its cap.
                if (scanEnd <= zoomYMin || scanStart >= zoomYMax)
                    continue;
                int startY = ModelToViewY(scanStart, height, zoomYMin, zoomYMax);
                int endY = ModelToViewY(scanEnd, height, zoomYMin, zoomYMax);
                if (trace == 0)
                {
                    b.DrawLine(color, minX, startY, maxX, startY, false, peakLineWidth); // start horizontal line
                }
                if (trace == peak.Count - 1)
                {
                    b.DrawLine(color, minX, endY, maxX, endY, false, peakLineWidth); // end horizontal line
                }
                // Joins the centre line and both edges to the previous drawn trace, so the outline
                // stays continuous across scans.
                if (lastX != -1)
                {
                    // join with previous point
                    b.DrawLine(color, lastX, lastY, centerX, startY, true, peakLineWidth); // vertical line
                    b.DrawLine(color, lastMinX, lastY, minX, startY, false, peakLineWidth); // minX horizontal line
                    b.DrawLine(color, lastMaxX, lastY, maxX, startY, false, peakLineWidth); // maxX horizontal line
                }
                b.DrawLine(color, centerX, startY, centerX, endY, true, peakLineWidth); // vertical line
                b.DrawLine(color, minX, startY, minX, endY, false, peakLineWidth);
                b.DrawLine(color, maxX, startY, maxX, endY, false, peakLineWidth);
                lastY = endY;
                lastX = centerX;
                lastMinX = minX;
                lastMaxX = maxX;
            }
        }


        /// <summary>
        /// Null when no run exists or the run has no layer for this polarity.
        /// </summary>
        private RunLayerM GetRunLayer(int index, bool positive)
        {
            RunM run = GetRun(index);
            return run?.GetLayer(positive);
        }

        public override bool IsBoxCar(int index)
        {
            return false;
        }

        public override bool NeucodeInSilicoLowRes(int index)
        {
            return false;
        }

        public override double NeucodeResolution(int index)
        {
            return 30000;
        }

        public override bool NeucodeResolutionInMda(int index)
        {
            return false;
        }

        /// <summary>
        /// No-op when no combined folder has been loaded.
        /// </summary>
        public override void ClearTables()
        {
            CombinedData?.ClearRowReaders();
        }


        /// <summary>
        /// Replaces any earlier combined data; every table accessor below dereferences
        /// CombinedData, so this must run first.
        /// </summary>
        public override void LoadCombinedFolder(string combinedFolder)
        {
            CombinedData = new CombinedDataM(combinedFolder);
        }

        /// <summary>
        /// The table accessors below forward rows and counts to CombinedData, using long row
        /// indices to match its counts.
        /// </summary>
        public object[] GetPeaksTableRow(long row)
        {
            return CombinedData.GetPeaksTableRow(row);
        }

        public long GetPeaksTableCount()
        {
            return CombinedData.GetPeaksTableCount();
        }

        public object[] GetIsotopePatternTableRow(long row)
        {
            return CombinedData.GetIsotopePatternTableRow(row);
        }

        public long GetIsotopePatternTableCount()
        {
            return CombinedData.GetIsotopePatternTableCount();
        }

        public object[] GetIdentifiedFeaturesTableRow(long row)
        {
            return CombinedData.GetIdentifiedFeaturesTableRow(row);
        }

        public long GetIdentifiedFeaturesTableCount()
        {
            return CombinedData.GetIdentifiedFeaturesTableCount();
        }

        public object[] GetMsScansTableRow(long row)
        {
            return CombinedData.GetMsScansTableRow(row);
        }

        public long GetMsScansTableCount()
        {
            return CombinedData.GetMsScansTableCount();
        }

        public object[] GetMatchedFeaturesTableRow(long row)
        {
            return CombinedData.GetMatchedFeaturesTableRow(row);
        }

        public long GetMatchedFeaturesTableCount()
        {
            return CombinedData.GetMatchedFeaturesTableCount();
        }

        public object[] GetMsmsScansTableRow(long row)
        {
            return CombinedData.GetMsmsScansTableRow(row);
        }

        public long GetMsmsScansTableCount()
        {
            return CombinedData.GetMsmsScansTableCount();
        }
    }
}
