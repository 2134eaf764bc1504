/*
 * Builds the line segments that outline detected peaks on a heat map with m/z on the x axis and
 * retention time on the y axis. GetPeaks chooses a peak-detection result and a matching raw layer
 * according to the visible data: whole-file MS1, MS1 summed over an ion-mobility window, MS1
 * against ion mobility, or one DIA MS2 window. It keeps the peaks inside the zoom rectangle,
 * filters them by the show-peak mode and colours them by the colour mode. PaintPeak turns each
 * kept peak into line segments, scan by scan. The file also declares the interface the 3D view
 * reads its grid from.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Graph;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Num.Vector;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.Pdetect;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Work;
using DorleRaLibS.Graph;
using static DorleRaLibS.Graph.HeatMapData;
using MsLib.Raw;

namespace DorleRaLibS.Domains.Peptides.Basic {
    /// <summary>
    /// Viewer data for shotgun runs; the per-file settings, peak lists and raw layers it reads come
    /// from the ViewerData base and its mqpar parameters.
    /// </summary>
    public class ShotgunViewerData : ViewerData {
        /// <summary>
        /// Returns an empty object without loading anything when the show-peak mode is None, and
        /// returns an empty object when the peak list is null or no peak falls in the zoom
        /// rectangle. The zoom bounds are m/z for x and retention time for y.
        /// </summary>
        public override HeatmapPaintObjects GetPeaks(double zoomXMin, double zoomXMax, double zoomYMin, double zoomYMax,
            bool recalTimes, bool recalMasses, int fileIndex, int lineWidth, bool positive, int iresolution,
            VisibleData visibleData, int imsIndMin, int imsIndMax, double resolution, int diaInd) {
            HeatmapPaintObjects ret = new HeatmapPaintObjects();
            
            int imsStep = GetImsStep(fileIndex);
            bool boxCar = IsBoxCar(fileIndex);
            bool neucodeInSilicoLowRes = NeucodeInSilicoLowRes(fileIndex);
            double neuCodeRes = NeucodeResolution(fileIndex);
            bool neuCodeResInMda = NeucodeResolutionInMda(fileIndex);

            if (GetShowPeakMode(visibleData) == ShowPeakMode.None) {
                return ret;
            }

            IRecalibrationData pl;
            IPeakDetection3DResult peaks;
            RawLayer rawFile;

            RawFileLayer fullRawFileLayer = this.GetRawFileLayer(fileIndex, positive);
            // The count of MS1 resolution values; GridValues uses it with iresolution to pick
            // which raw layer to read.
            int maxresInd = fullRawFileLayer.Ms1ResolutionValues.Length;

            switch (visibleData) {
                case VisibleData.MsRt: {
                    // Both mobility bounds negative means no mobility window is selected, so the
                    // whole-file peak list is used. Otherwise the timsTOF peak list is read from
                    // the run layer's base path, and frames are summed over the window.
                    if (imsIndMin < 0 && imsIndMax < 0) {
                        PeakListLayerData plTims = GetPeakListLayer(fileIndex, positive);
                        pl = plTims;
                        if (plTims == null) {
                            return ret;
                        }

                        // Calibration is loaded only if missing; PaintPeak needs
                        // MzDependentCalibration when masses are drawn recalibrated.
                        if (plTims.MzDependentCalibration == null) {
                            plTims.ReadCalibration();
                        }

                        IPeakDetection3DResult peaksTmp;
                        // A non-positive iresolution uses the plain MS1 result. A positive one
                        // uses the NeuCode result, and GridValues then selects the matching
                        // resolution layer.
                        peaksTmp = iresolution <= 0 ? new PeakDetection3DResultMs1(plTims, false) : new PeakDetection3DResultMs1Neucode(plTims);

                        peaks = peaksTmp;
                        rawFile = GridValues.GetRawFileLayer(fullRawFileLayer, iresolution, maxresInd, boxCar, neucodeInSilicoLowRes, neuCodeRes, neuCodeResInMda);
                    } else {
                        // Resolves the raw file path to a run, takes the layer of the requested
                        // polarity, and reads the peak list from that layer's base path.
                        string rawFilePath = mqpar.RawFilePath(fileIndex);
                        DorleRaLibS.Domains.Peptides.Data.Run run = new DorleRaLibS.Domains.Peptides.Data.Run(rawFilePath);
                        RunLayer layer = run.GetLayer(positive);
                        string basePath = layer.BasePath;

                        PeakListLayerDataTims plm = new PeakListLayerDataTims(basePath);
                        pl = plm;
                        if (plm.MzDependentCalibration == null) {
                            plm.ReadCalibration();
                        }

                        // The raw layer and the peak result are both restricted to the mobility
                        // window and the x zoom range, so scan indices from the peaks match this
                        // summed layer.
                        rawFile = new RawLayerMs1TimsWindowSummedFrames(fullRawFileLayer, imsIndMin, imsIndMax, resolution, zoomXMin, zoomXMax);
                        peaks = new PeakDetection3DResultMs1TimsWindowSummedFrames(plm, imsIndMin, imsIndMax, imsStep, resolution, zoomXMin, zoomXMax, zoomYMin, zoomYMax, fullRawFileLayer.Ms1Rt, fullRawFileLayer.Ms1ScanNumbers);
                    }
                    break;
                }
                case VisibleData.MsIm: {
                    string rawFilePath = mqpar.RawFilePath(fileIndex);
                    DorleRaLibS.Domains.Peptides.Data.Run run = new DorleRaLibS.Domains.Peptides.Data.Run(rawFilePath);
                    RunLayer layer = run.GetLayer(positive);
                    string basePath = layer.BasePath;

                    PeakListLayerDataTims plm = new PeakListLayerDataTims(basePath);
                    pl = plm;
                    if (plm.MzDependentCalibration == null) {
                        plm.ReadCalibration();
                    }

                    // The group parameters of this file supply the tims step passed to the
                    // mobility peak result.
                    GroupParams gp = mqpar.GetGroupParamsForFile(fileIndex);
                    // The raw layer takes only imsIndMin, while the peak result takes both
                    // mobility bounds.
                    rawFile = new RawLayerMs1Im(fullRawFileLayer, imsIndMin, resolution, zoomXMin, zoomXMax);
                    peaks = new PeakDetection3DResultMs1Im(plm, imsIndMin, imsIndMax, resolution, zoomXMin, zoomXMax, zoomYMin, zoomYMax, fullRawFileLayer.Ms1Rt, fullRawFileLayer.Ms1ScanNumbers, gp.timsStep);
                break;
                }
                case VisibleData.MsmsDia: {
                    PeakListLayerData pllMsmsDia = GetPeakListLayer(fileIndex, positive);
                    pl = pllMsmsDia;
                    if (pllMsmsDia == null) {
                        return ret;
                    }
                    if (pllMsmsDia.MzDependentCalibration == null) {
                        pllMsmsDia.ReadCalibration();
                    }

                    // One array of raw scan indices per DIA window; diaInd picks both the window
                    // for the peak result and its scans here, so it must be a valid window index.
                    int[][] rawScanIndices = fullRawFileLayer.GetDiaMs2Indices();

                    peaks = new PeakDetection3DResultMs2Dia(pllMsmsDia, diaInd);
                    rawFile = new RawLayerMs2(fullRawFileLayer, rawScanIndices[diaInd]);

                break;
                }
                default: {
                    // Any other visible-data value is rejected with an exception.
                    throw new Exception("Never get here.");
                }
            }

            // With recalTimes set, the rectangle is matched against calibrated retention times.
            int[] idxMatched = peaks.GetPeaksInRectangle(zoomXMin, zoomXMax, zoomYMin, zoomYMax, recalTimes);
            if (idxMatched.Length == 0) {
                return ret;
            }

            // Fetched once before the loop; it maps a multiplet index to a charge-pair index.
            Dictionary<int, int> multiplet2ChargePair = peaks.GetMultiplet2ChargePair();
            foreach (int peakIndex in idxMatched) {
                Peak peak = peaks.GetPeak(peakIndex);
                if (peak != null) {
                    int isotopeClusterIndex = peaks.GetIsotopeClusterIndex(peakIndex);
                    int peakColorIndex = peaks.GetCustomPeakColorIndex(peakIndex);
                    // Minus one means the peak has no isotope cluster, no multiplet or no charge
                    // pair. A peak outside any isotope cluster therefore also has no multiplet and
                    // no charge pair.
                    int multipletIndex = -1;
                    int chargePairIdx = -1;
                    if (isotopeClusterIndex != -1) {
                        IsotopeCluster isotopeCluster = peaks.GetIsotopeCluster(isotopeClusterIndex);
                        multipletIndex = isotopeCluster.MultipletIndex;
                    }
                    if (multipletIndex != -1) {
                        if (multiplet2ChargePair.ContainsKey(multipletIndex)) {
                            chargePairIdx = multiplet2ChargePair[multipletIndex];
                        }
                    }

                    // In the Multiplet, Isotope and ChargePair show modes, a peak lacking that
                    // grouping is left out entirely and not drawn grey.
                    if (GetShowPeakMode(visibleData) == ShowPeakMode.Multiplet && multipletIndex == -1) {
                        continue;
                    }
                    if (GetShowPeakMode(visibleData) == ShowPeakMode.Isotope && isotopeClusterIndex == -1) {
                        continue;
                    }
                    if (GetShowPeakMode(visibleData) == ShowPeakMode.ChargePair && chargePairIdx == -1) {
                        continue;
                    }

                    Color2 color;
                    // Grouped modes colour by the group's index, so every peak of isotope cluster
                    // 7 gets predefined colour 7, and ungrouped peaks are light grey.
                    switch (GetPeakColorMode(visibleData)) {
                        case PeakColorMode.ByIsotopeCluster:
                            color = isotopeClusterIndex == -1 ? Color2.LightGray : GraphUtil.GetPredefinedColor(isotopeClusterIndex);
                            break;

                        case PeakColorMode.ByMultiplet:
                            color = multipletIndex == -1 ? Color2.LightGray : GraphUtil.GetPredefinedColor(multipletIndex);
                            break;

                        case PeakColorMode.ByPeak:
                            // A non-negative custom colour index wins. For example, peak 12 with
                            // custom index -1 is drawn in colour 12.
                            color = GraphUtil.GetPredefinedColor(peakColorIndex < 0 ? peakIndex : peakColorIndex);
                            break;

                        case PeakColorMode.ByRefined:
                            color = peak.Refined ? Color2.Magenta : Color2.LightGray;
                            break;
                        case PeakColorMode.ByCharge:
                            // Peaks are coloured by the charge of their isotope cluster, so all
                            // peaks with charge 2 share one colour.
                            color = isotopeClusterIndex == -1 ? Color2.LightGray : GraphUtil.GetPredefinedColor(peaks.GetIsotopeCluster(isotopeClusterIndex).Charge);
                            break;

                        case PeakColorMode.ByChargePair:
                            color = chargePairIdx == -1 ? Color2.LightGray : GraphUtil.GetPredefinedColor(chargePairIdx);
                            break;

                        default:
                            throw new Exception("Unknown case.");
                    }

                    // Each kept peak is painted separately and its segments are appended to the
                    // result.
                    ret.AddPaintObjects(PaintPeak(peak, color, peaks, rawFile, recalTimes, recalMasses, pl, zoomXMin, zoomXMax, zoomYMin, zoomYMax, lineWidth));
                }
            }
            return ret;
        }

        /// <summary>
        /// For every scan of the peak, PaintPeak draws three segments from scan start to scan end
        /// at the centre, minimum and maximum m/z. It joins each drawn scan to the previous drawn
        /// scan with three more segments, and caps the first scan at its start time and the last
        /// scan at its end time. With two scans spanning 10.0–10.1 and 10.1–10.2, it draws a cap at
        /// 10.0, three segments per scan, three joins at 10.1 and a cap at 10.2.
        /// </summary>
        private HeatmapPaintObjects PaintPeak(Peak peak, Color2 color,
            IPeakDetection3DResult peakList, RawLayer rawFile, bool calibratedRt,
            bool calibratedMz, IRecalibrationData pl, double zoomXMin, double zoomXMax, double zoomYMin, double zoomYMax, int peakLineWidth) {

            HeatmapPaintObjects ret = new HeatmapPaintObjects();

            double prevRtMax = -1;
            // Despite its name, this holds the centre m/z of the previous drawn scan. It stays
            // null until one scan is drawn, so the first drawn scan gets no join.
            double? prevRtMax2 = null;
            double prevMzMin = -1;
            double prevMzMax = -1;
            for (int i = 0; i < peak.Count; i++) {
                double mz;
                double mzMin;
                double mzMax;
                // Calibrated m/z is used only when requested and when the calibration is loaded;
                // otherwise the raw values are used.
                if (calibratedMz && pl.MzDependentCalibration != null) {
                    mz = peak.GetCenterMzCalib(i, pl.MzDependentCalibration, pl.MassRecalibrationInPpm);
                    mzMin = peak.GetMinMzCalib(i, pl.MzDependentCalibration, pl.MassRecalibrationInPpm);
                    mzMax = peak.GetMaxMzCalib(i, pl.MzDependentCalibration, pl.MassRecalibrationInPpm);
                } else {
                    mz = peak.GetCenterMz(i);
                    mzMin = peak.GetMinMz(i);
                    mzMax = peak.GetMaxMz(i);
                }
                int scanIndex = peak.GetScanIndex(i);
                // Start and end time of the scan in this raw layer; both are converted when
                // calibrated times are requested.
                double[] rts = rawFile.GetTimeSpan(scanIndex);
                double rt = rts[0];
                double rt2 = rts[1];
                if (calibratedRt) {
                    rt = peakList.GetCalibratedRtFromRt(rt);
                    rt2 = peakList.GetCalibratedRtFromRt(rt2);
                }

                // Scans wholly outside the y zoom are skipped without updating the previous
                // values, so the next drawn scan joins the last drawn one. The caps stay tied to
                // the first and last scan index, so a skipped first or last scan leaves that end
                // uncapped.
                if (rt2 <= zoomYMin || rt >= zoomYMax) {
                    continue;
                }

                if (i == 0) {
                    ret.AddLine(color.Value, mzMin, rt, mzMax, rt, false, peakLineWidth);
                }
                if (i == peak.Count - 1) {
                    ret.AddLine(color.Value, mzMin, rt2, mzMax, rt2, false, peakLineWidth);
                }
                if (prevRtMax2.HasValue) {
                    double prevMz = prevRtMax2.Value;
                    ret.AddLine(color.Value, prevMz, prevRtMax, mz, rt, true, peakLineWidth);
                    ret.AddLine(color.Value, prevMzMin, prevRtMax, mzMin, rt, false, peakLineWidth);
                    ret.AddLine(color.Value, prevMzMax, prevRtMax, mzMax, rt, false, peakLineWidth);
                }

                ret.AddLine(color.Value, mz, rt, mz, rt2, true, peakLineWidth);
                ret.AddLine(color.Value, mzMin, rt, mzMin, rt2, false, peakLineWidth);
                ret.AddLine(color.Value, mzMax, rt, mzMax, rt2, false, peakLineWidth);

                // The end time of this scan becomes the start of the next join.
                prevRtMax = rt2;
                prevRtMax2 = mz;
                prevMzMin = mzMin;
                prevMzMax = mzMax;
            }
            return ret;
        }
    }

    /// <summary>
    /// What the 3D view reads: the heat-map grid and the peak outline width.
    /// </summary>
    public interface IThreeDViewerData {
        bool IsInitialized();
        int GetPeakLineWidth(VisibleData visibleData);
        /// <summary>
        /// Takes the same zoom, recalibration, file and polarity arguments as GetPeaks, with the
        /// mobility bounds as doubles. It returns a two-dimensional array of values.
        /// </summary>
        double[,] GetValues(int width, int height, double zoomXMin, double zoomXMax, double zoomYMin, double zoomYMax, int blur,
            bool recalMasses, bool recalTimes, bool readCentroids, int calcInd, int selectedFileIndex, bool positive, int iresolution,
            VisibleData visibleData, double imsIndMin, double imsIndMax, double resolution, bool dotNetCore, int diaIndex);
    }
}
