using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Data;
using BaseLibS.Graph;
using BaseLibS.Ms;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Realtime;
using MsLib.Data.Protein;
using QueueingSystem;
using Utils.Util;

namespace DorleRaLibS.Graph
{
    /// <summary>
    /// What the heat map, its strips and the 3D view read from the data of the files shown.
    /// </summary>
    public interface IHeatMapData
    {
        bool ShowMsms { get; set; }
        bool ShowOnlySelectedMsms { get; set; }
        Ms2Selection Ms2Selection { get; }
        List<double> MassTracesMs { get; }
        List<double> MassTracesMsms { get; }
        List<Color2> MassTraceColorsMs { get; }
        List<Color2> MassTraceColorsMsms { get; }
        bool IsInitialized();
        bool IsProcessed1(int fileIndex, bool positive);
        string GetRawFilePath(int index);
        string[] GetLayerInfos(int fileIndex);
        bool SetSelectedLayer(int fileIndex, string layerName);
        bool CheckIfDia(int index, bool positiveMode);
        (double, double)[] GetDiaIndices(int index, bool positiveMode);
        bool HasIms(int fileIndex);
        int GetMs1MaxNumIms(int fileIndex, bool positive);
        Tuple<double, double, double, double, double, double, double> GetRanges(int fileIndex);
        Tuple<int[], int[], double[], int[][]> GetFrameInfo(int fileIndex, bool positive);
        double[,] GetValuesAt(int width, int height, double zoomXMin, double zoomXMax, double zoomYMin, double zoomYMax, int blur,
            bool recalMasses, bool recalTimes, bool readCentroids, int runIndex, bool positive, int iresolution, VisibleData visibleData,
            double imsIndMin, double imsIndMax, double resolution, bool dotNetCore, int diaIndex);
        double[,] GetValues(int width, int height, double zoomXMin, double zoomXMax, double zoomYMin, double zoomYMax, int blur,
            bool recalMasses, bool recalTimes, bool readCentroids, int calcInd, int selectedFileIndex, bool positive, int iresolution,
            VisibleData visibleData, double imsIndMin, double imsIndMax, double resolution, bool dotNetCore, int diaIndex);
        double[] GetMs1Rt(int fileIndex, bool positive);
        double GetMs1Rt(int selectedFileIndex, bool positive, int selectedMs1Index);
        int GetMs2Count(int index, bool positive);
        double GetMs2Mz(int selectedFileIndex, bool positive, int i);
        double GetMs2Rt(int selectedFileIndex, bool positive, int i);
        int GetIndexFromRt(int selectedFileIndex, bool positive, VisibleData visibleData, double f);
        List<int> GetMs2InRectangle(int fileIndex, bool positive, double minMass, double maxMass, double minRt, double maxRt, double ms2PrecShift);
        bool[] GetMs1SelectionOnGrid(int selectedFileIndex, bool positive, double zoomYMin, double d, int getLength, int selectedMs1Index);
        bool[] GetMs2SelectionOnGrid(int selectedFileIndex, bool positive, double zoomYMin, double d, int getLength, int getSelectedMs2Index);
        int[] GetScanIndices(int selectedFileIndex, bool positive, int getLength, VisibleData visibleData, double zIndMin, double zIndMax,
            bool horizontal, double zoomYMin, double zoomYMax, double resolution);
        List<double> GetMassTraces(VisibleData visibleData);
        List<Color2> GetMassTraceColors(VisibleData visibleData);
        void SetShowPeakMode(ShowPeakMode showPeakMode, VisibleData visibleData);
        void SetPeakColorMode(PeakColorMode peakColorMode, VisibleData visibleData);
        int GetPeakLineWidth(VisibleData visibleData);
        void SetPeakLineWidth(int newVal, VisibleData visibleData);
        HeatMapData.HeatmapPaintObjects GetPeaks(double zoomXMin, double zoomXMax, double zoomYMin, double zoomYMax, bool recalTimes,
            bool recalMasses, int fileIndex, int lineWidth, bool positive, int iresolution, VisibleData visibleData, int imsIndMin,
            int imsIndMax, double resolution, int diaInd);
        HeatMapData.HeatmapPaintObjects GetMsms(double zoomXMin, double zoomXMax, double zoomYMin, double zoomYMax, bool recalTimes,
            int fileIndex, bool positive, double ms2PrecShift);
        Bitmap2 PaintRealTimePeaks(RealTimePeak[] realTimePeaks, int realTimeColoring, int width, int height, double zoomXMin,
            double zoomXMax, double zoomYMin, double zoomYMax, int selectedFileIndex, bool positive);
    }

    /// <summary>
    /// The MS/MS scans chosen in the viewer, by MS/MS index; the selected index is the lowest.
    /// </summary>
    [Serializable]
    public class Ms2Selection
    {
        private readonly SortedSet<int> selected = new SortedSet<int>();

        /// <summary>
        /// Replaces the selection by the indices below count, or adds them (add); with add and toggle
        /// each of them is flipped. True when the selection changed.
        /// </summary>
        public bool Select(List<int> indices, bool add, bool toggle, int count)
        {
            int[] before = selected.ToArray();
            if (!add)
            {
                selected.Clear();
            }
            foreach (int i in indices.Where(i => i >= 0 && i < count))
            {
                if (toggle && selected.Contains(i))
                {
                    selected.Remove(i);
                }
                else
                {
                    selected.Add(i);
                }
            }
            return !before.SequenceEqual(selected);
        }

        public int GetSelectedIndex() => selected.Count == 0 ? -1 : selected.Min;
        public bool HasSelection => selected.Count > 0;
        public bool IsSelected(int index) => selected.Contains(index);
        public void Clear() => selected.Clear();
    }

    /// <summary>
    /// The runs of one kind of analysis as the viewers see them: each file's scans, painted on grids
    /// by workers, with the viewer's MS/MS selection, mass traces and peak display settings. The
    /// subclasses add the runs, their processed layers and their results.
    /// </summary>
    public abstract class HeatMapData : IHeatMapData
    {
        /// <summary>
        /// Lines, symbols and rectangles in model coordinates (m/z, retention time) to be drawn
        /// over a heat map.
        /// </summary>
        [Serializable]
        public class HeatmapPaintObjects
        {
            [Serializable]
            public class Line
            {
                public int argb;
                public double x1, y1, x2, y2;
                public bool dots;
                public int width1;
            }

            [Serializable]
            public class Symbol
            {
                public int argb;
                public double x, y;
                public SymbolType symbolType;
                public int symbolSize;
            }

            [Serializable]
            public class Rectangle
            {
                public int argb;
                public double x, y, wid, height;
            }

            public List<Line> Lines { get; } = new List<Line>();
            public List<Symbol> Symbols { get; } = new List<Symbol>();
            public List<Rectangle> Rectangles { get; } = new List<Rectangle>();

            public void AddLine(int argb, double x1, double y1, double x2, double y2, bool dots, int width)
            {
                Lines.Add(new Line {argb = argb, x1 = x1, y1 = y1, x2 = x2, y2 = y2, dots = dots, width1 = width});
            }

            public void AddSymbol(int argb, double x, double y, SymbolType symbolType, int symbolSize)
            {
                Symbols.Add(new Symbol {argb = argb, x = x, y = y, symbolType = symbolType, symbolSize = symbolSize});
            }

            public void AddRectangle(int argb, double x, double y, double height, double wid)
            {
                Rectangles.Add(new Rectangle {argb = argb, x = x, y = y, height = height, wid = wid});
            }

            public void AddPaintObjects(HeatmapPaintObjects other)
            {
                Lines.AddRange(other.Lines);
                Symbols.AddRange(other.Symbols);
                Rectangles.AddRange(other.Rectangles);
            }
        }

        /// <summary>
        /// The running grid workers, by run index (GetValuesAt) and by calculation index
        /// (GetValues), and the running chromatogram worker.
        /// </summary>
        protected readonly Dictionary<int, WorkDispatcher> gridValuesMulti = new Dictionary<int, WorkDispatcher>();
        protected readonly Dictionary<int, WorkDispatcher> gridValues = new Dictionary<int, WorkDispatcher>();
        protected WorkDispatcher massTraceValues;
        protected readonly Random3 random = new Random3();
        protected readonly object locker = new object();
        private readonly Dictionary<VisibleData, ShowPeakMode> showPeakModes = new Dictionary<VisibleData, ShowPeakMode>();
        private readonly Dictionary<VisibleData, PeakColorMode> peakColorModes = new Dictionary<VisibleData, PeakColorMode>();
        private readonly Dictionary<VisibleData, int> peakLineWidths = new Dictionary<VisibleData, int>();

        public List<double> MassTracesMs { get; } = new List<double>();
        public List<double> MassTracesMsms { get; } = new List<double>();
        public List<Color2> MassTraceColorsMs { get; } = new List<Color2>();
        public List<Color2> MassTraceColorsMsms { get; } = new List<Color2>();
        public Ms2Selection Ms2Selection { get; } = new Ms2Selection();
        public bool ShowMsms { get; set; } = true;
        public bool ShowOnlySelectedMsms { get; set; }

        public abstract double[,] GetValuesAt(int width, int height, double zoomXMin, double zoomXMax, double zoomYMin, double zoomYMax,
            int blur, bool recalMasses, bool recalTimes, bool readCentroids, int runIndex, bool positive, int iresolution,
            VisibleData visibleData, double imsIndMin, double imsIndMax, double resolution, bool dotNetCore, int diaIndex);
        public abstract double[,] GetValues(int width, int height, double zoomXMin, double zoomXMax, double zoomYMin, double zoomYMax,
            int blur, bool recalMasses, bool recalTimes, bool readCentroids, int calcInd, int selectedFileIndex, bool positive,
            int iresolution, VisibleData visibleData, double imsIndMin, double imsIndMax, double resolution, bool dotNetCore, int diaIndex);
        public abstract double[,] GetChromatogramValues(int blur, bool recalTimes, bool readCentroids, double minTime, double maxTime,
            int bins, int selectedFileIndex, bool positive, VisibleData visibleData, double imsIndMin, double imsIndMax,
            double resolution, int diaWindowIndex, bool dotNetCore);
        public abstract RawFile GetRawFile(int fileIndex);
        public abstract RawFile GetRawFile(string filename);
        public abstract RawFileLayer GetRawFileLayer(int fileIndex, bool positive);
        /// <summary>
        /// Reads the results of the combined folder beside the files, once; returns that folder, or
        /// null when nothing was read.
        /// </summary>
        public abstract string InitCombinedData(IList<string> fileNames);
        public abstract void LoadCombinedFolder(string combinedFolder);
        public abstract bool IsInitialized();
        public abstract void AddRun(string path);
        public abstract Tuple<double[], double[]> GetRtCalibrationFunction(int i, bool positive);
        public abstract LabelFreeQuantResult[] LabelFreeResult { get; }
        public abstract int GetImsStep(int index);
        public abstract bool IsBoxCar(int index);
        public abstract bool NeucodeInSilicoLowRes(int index);
        public abstract double NeucodeResolution(int index);
        public abstract bool NeucodeResolutionInMda(int index);
        public abstract string GetRawFileName(int index);
        public abstract string GetRawFilePath(int index);
        public abstract bool IsProcessed1(int fileIndex, bool positive);
        public abstract double GetCalibratedRtFromRt(double time, int fileIndex, bool positive);
        public abstract double GetDecalibratedRt(double time, int fileIndex, bool positive);
        public abstract bool MsmsFound(int fileIndex, int scanNumber);
        public abstract SpectrumInfo ProvideMs2Data(int fileIndex, bool positive, int selected);
        public abstract void ClearTables();
        public abstract bool HasParams { get; }
        public abstract BasicParams BasicParams { get; }
        public abstract bool HasGeneNames { get; }
        public abstract bool HasProteinNames { get; }
        public abstract byte MaxMultiplicity { get; }
        public abstract int TotalMaxCharge { get; }
        public abstract EquatableArray<string>[] AllEnzymes { get; }
        public abstract char[] AllAas { get; }
        public abstract string[] AllVarMods { get; }
        public abstract bool HasMsms { get; }
        public abstract bool HasTims { get; }
        public abstract bool IsCustomQuantification { get; }

        /// <summary>
        /// The alternative layers of a file; a kind without layers has none.
        /// </summary>
        public virtual string[] GetLayerInfos(int fileIndex) => new string[0];
        public virtual bool SetSelectedLayer(int fileIndex, string layerName) => false;
        public virtual string[] GetInternalModifications() => new string[0];
        public virtual void ReadFileInfo()
        {
        }

        /// <summary>
        /// The detected peaks to draw over the heat map; a kind without peak detection has none.
        /// </summary>
        public virtual HeatmapPaintObjects GetPeaks(double zoomXMin, double zoomXMax, double zoomYMin, double zoomYMax, bool recalTimes,
            bool recalMasses, int fileIndex, int lineWidth, bool positive, int iresolution, VisibleData visibleData, int imsIndMin,
            int imsIndMax, double resolution, int diaInd)
        {
            return new HeatmapPaintObjects();
        }

        public virtual int GetMs2Count(int index, bool positive) => GetRawFileLayer(index, positive).Ms2Count;
        public virtual int GetMs2ScanNumber(int index, bool positive, int ind) => GetRawFileLayer(index, positive).Ms2ScanNumbers[ind];
        public virtual bool CheckIfDia(int index, bool positiveMode) => GetRawFileLayer(index, positiveMode).CheckIfDia();

        public virtual (double, double)[] GetDiaIndices(int index, bool positiveMode)
        {
            GetRawFileLayer(index, positiveMode).GetDiaRanges(out double[] mins, out double[] maxs);
            return mins.Select((m, i) => (m, maxs[i])).ToArray();
        }

        /// <summary>
        /// Aborts the running grid and chromatogram workers.
        /// </summary>
        public void AbortViewerCalculations()
        {
            lock (locker)
            {
                foreach (WorkDispatcher w in gridValues.Values.Concat(gridValuesMulti.Values).Where(w => w != null))
                {
                    w.Abort();
                }
            }
            massTraceValues?.Abort();
        }

        private static bool IsMsms(VisibleData visibleData) => visibleData == VisibleData.MsmsIm || visibleData == VisibleData.MsmsDia;

        public List<double> GetMassTraces(VisibleData visibleData) => IsMsms(visibleData) ? MassTracesMsms : MassTracesMs;
        public List<Color2> GetMassTraceColors(VisibleData visibleData) => IsMsms(visibleData) ? MassTraceColorsMsms : MassTraceColorsMs;

        /// <summary>
        /// Replaces the mass traces of the MS or MS/MS views, each with a colour of its own.
        /// </summary>
        public void SetMassTraces(VisibleData visibleData, IList<double> mzTraces)
        {
            List<double> traces = GetMassTraces(visibleData);
            List<Color2> colors = GetMassTraceColors(visibleData);
            traces.Clear();
            colors.Clear();
            traces.AddRange(mzTraces);
            colors.AddRange(Enumerable.Range(0, traces.Count).Select(GraphUtil.GetPredefinedColor));
        }

        public ShowPeakMode GetShowPeakMode(VisibleData visibleData) =>
            showPeakModes.TryGetValue(visibleData, out ShowPeakMode mode) ? mode : ShowPeakMode.None;
        public void SetShowPeakMode(ShowPeakMode showPeakMode, VisibleData visibleData) => showPeakModes[visibleData] = showPeakMode;
        public PeakColorMode GetPeakColorMode(VisibleData visibleData) =>
            peakColorModes.TryGetValue(visibleData, out PeakColorMode mode) ? mode : PeakColorMode.ByIsotopeCluster;
        public void SetPeakColorMode(PeakColorMode peakColorMode, VisibleData visibleData) => peakColorModes[visibleData] = peakColorMode;
        public int GetPeakLineWidth(VisibleData visibleData) => peakLineWidths.TryGetValue(visibleData, out int width) ? width : 1;
        public void SetPeakLineWidth(int newVal, VisibleData visibleData) => peakLineWidths[visibleData] = newVal;

        public int GetMs1Count(int fileIndex, bool positive) => GetRawFileLayer(fileIndex, positive).Ms1Count;
        public double[] GetMs1Rt(int fileIndex, bool positive) => GetRawFileLayer(fileIndex, positive).Ms1Rt;
        public double GetMs1Rt(int fileIndex, bool positive, int ms1Index) => GetRawFileLayer(fileIndex, positive).Ms1Rt[ms1Index];
        public int GetMs1ScanNumber(int fileIndex, bool positive, int ms1Index) => GetRawFileLayer(fileIndex, positive).Ms1ScanNumbers[ms1Index];
        public int[] GetMs1ScanNumbers(int fileIndex, bool positive) => GetRawFileLayer(fileIndex, positive).Ms1ScanNumbers;

        public int GetIndexFromMs1ScanNumber(int fileIndex, bool positive, int scanNumber) =>
            Array.BinarySearch(GetRawFileLayer(fileIndex, positive).Ms1ScanNumbers, scanNumber);
        public int GetIndexFromMs2ScanNumber(int fileIndex, bool positive, int scanNumber) =>
            GetRawFileLayer(fileIndex, positive).GetMs2IndexFromScanNumber(scanNumber);
        public int GetMs1IndexFromRt(int fileIndex, bool positive, double rt) => GetRawFileLayer(fileIndex, positive).GetMs1IndexFromRt(rt);

        /// <summary>
        /// The MS/MS scan nearest in time in the MS/MS views, else the MS1 scan.
        /// </summary>
        public int GetIndexFromRt(int fileIndex, bool positive, VisibleData visibleData, double rt)
        {
            RawFileLayer layer = GetRawFileLayer(fileIndex, positive);
            return IsMsms(visibleData) ? layer.GetMs2IndexFromRt(rt) : layer.GetMs1IndexFromRt(rt);
        }

        public double GetMs2Mz(int fileIndex, bool positive, int ms2Index) => GetRawFileLayer(fileIndex, positive).Ms2Mz[ms2Index];
        public double GetMs2Rt(int fileIndex, bool positive, int ms2Index) => GetRawFileLayer(fileIndex, positive).Ms2Rt[ms2Index];

        /// <summary>
        /// Half the width of the scan's isolation window.
        /// </summary>
        public double GetMs2IsolationDelta(int fileIndex, bool positive, int ms2Index)
        {
            RawFileLayer layer = GetRawFileLayer(fileIndex, positive);
            return (layer.GetMs2IsolationMax(ms2Index) - layer.GetMs2IsolationMin(ms2Index)) / 2;
        }

        public List<int> GetMs2InRectangle(int fileIndex, bool positive, double minMass, double maxMass, double minRt, double maxRt,
            double ms2PrecShift)
        {
            return GetRawFileLayer(fileIndex, positive).GetMs2InRectangle(minMass, maxMass, minRt, maxRt, ms2PrecShift).ToList();
        }

        public bool HasIms(int fileIndex) => GetRawFile(fileIndex).HasIms;
        public bool HasMultipleResolutions(int fileIndex, bool positive) => GetRawFileLayer(fileIndex, positive).Ms1ResolutionValues.Length > 1;
        public int GetMs1MaxNumIms(int fileIndex, bool positive) => GetRawFileLayer(fileIndex, positive).Ms1MaxNumIms;

        /// <summary>
        /// Per MS1 scan: its first and last frame (scan number), its time and the MS/MS scans that
        /// follow it.
        /// </summary>
        public Tuple<int[], int[], double[], int[][]> GetFrameInfo(int fileIndex, bool positive)
        {
            RawFileLayer layer = GetRawFileLayer(fileIndex, positive);
            ILookup<int, int> ms2 = Enumerable.Range(0, layer.Ms2Count).ToLookup(layer.GetPreviousMs1IndForMs2Ind);
            int[][] ms2Frames = Enumerable.Range(0, layer.Ms1Count).Select(i => ms2[i].ToArray()).ToArray();
            return new Tuple<int[], int[], double[], int[][]>(layer.Ms1ScanNumbers, layer.Ms1ScanNumbers, layer.Ms1Rt, ms2Frames);
        }

        /// <summary>
        /// The MS m/z range, the MS/MS m/z range, the time range and the highest MS1 base peak of a
        /// file.
        /// </summary>
        public Tuple<double, double, double, double, double, double, double> GetRanges(int fileIndex)
        {
            RawFileLayer layer = GetRawFileLayer(fileIndex, true);
            if (layer.Ms1Count == 0)
            {
                layer = GetRawFileLayer(fileIndex, false);
            }
            double mzMin = layer.Ms1MassMin;
            double mzMax = layer.Ms1MassMax;
            double msmsMin = layer.Ms2Count > 0 ? layer.Ms2MassMin : mzMin;
            double msmsMax = layer.Ms2Count > 0 ? layer.Ms2MassMax : mzMax;
            return new Tuple<double, double, double, double, double, double, double>(mzMin, mzMax, msmsMin, msmsMax, layer.Ms1Rt.First(),
                layer.Ms1Rt.Last(), layer.Ms1BasepeakIntensities.Max());
        }

        /// <summary>
        /// The highest total ion current of the MS1 scans in each of bins equal time bins:
        /// element 0 holds the bin centres, element 1 the intensities.
        /// </summary>
        public double[][] GetTicOnGrid(int fileIndex, bool positive, double minTime, double maxTime, int bins)
        {
            RawFileLayer layer = GetRawFileLayer(fileIndex, positive);
            double step = (maxTime - minTime) / bins;
            double[] x = Enumerable.Range(0, bins).Select(b => minTime + (b + 0.5) * step).ToArray();
            double[] y = new double[bins];
            for (int i = 0; i < layer.Ms1Count; i++)
            {
                int b = (int) Math.Floor((layer.Ms1Rt[i] - minTime) / step);
                if (b >= 0 && b < bins)
                {
                    y[b] = Math.Max(y[b], layer.Ms1Tic[i]);
                }
            }
            return new[] {x, y};
        }

        /// <summary>
        /// The MS1 spectrum of a scan between minMz and maxMz on bins equal m/z bins, the highest
        /// intensity in each: element 0 holds the bin centres, element 1 the intensities. With
        /// mobility indices from 0 up, only those mobility scans are summed.
        /// </summary>
        public double[][] GetMs1SpectrumOnGrid(int fileIndex, bool positive, int ms1Index, bool readCentroids, double minMz, double maxMz,
            int bins, double zIndMin, double zIndMax, double resolution)
        {
            RawFileLayer layer = GetRawFileLayer(fileIndex, positive);
            Spectrum s = zIndMin < 0
                ? layer.GetMs1Spectrum(ms1Index, readCentroids)
                : layer.GetMs1Spectrum(ms1Index, ms1Index, (int) Math.Round(zIndMin), (int) Math.Round(zIndMax), readCentroids, resolution,
                    minMz, maxMz);
            double step = (maxMz - minMz) / bins;
            double[] x = Enumerable.Range(0, bins).Select(b => minMz + (b + 0.5) * step).ToArray();
            double[] y = new double[bins];
            for (int i = 0; i < s.Count; i++)
            {
                int b = (int) Math.Floor((s.Masses[i] - minMz) / step);
                if (b >= 0 && b < bins)
                {
                    y[b] = Math.Max(y[b], s.Intensities[i]);
                }
            }
            return new[] {x, y};
        }

        public bool[] GetMs1SelectionOnGrid(int fileIndex, bool positive, double zoomYMin, double d, int length, int selectedMs1Index)
        {
            return SelectionOnGrid(GetRawFileLayer(fileIndex, positive).Ms1Rt, zoomYMin, d, length, selectedMs1Index);
        }

        public bool[] GetMs2SelectionOnGrid(int fileIndex, bool positive, double zoomYMin, double d, int length, int selectedMs2Index)
        {
            return SelectionOnGrid(GetRawFileLayer(fileIndex, positive).Ms2Rt, zoomYMin, d, length, selectedMs2Index);
        }

        /// <summary>
        /// Cells of width d from zoomYMin; the one holding the selected scan's time is true.
        /// </summary>
        private static bool[] SelectionOnGrid(double[] rts, double zoomYMin, double d, int length, int selected)
        {
            var result = new bool[length];
            if (selected >= 0 && selected < rts.Length)
            {
                int cell = (int) Math.Floor((rts[selected] - zoomYMin) / d);
                if (cell >= 0 && cell < length)
                {
                    result[cell] = true;
                }
            }
            return result;
        }

        /// <summary>
        /// For each of length cells between zoomYMin and zoomYMax, the scan (MS1, or MS/MS in the
        /// MS/MS views) that is acquired at that time: the last one started. A vertical strip is
        /// listed from the top, so from zoomYMax down.
        /// </summary>
        public int[] GetScanIndices(int fileIndex, bool positive, int length, VisibleData visibleData, double zIndMin, double zIndMax,
            bool horizontal, double zoomYMin, double zoomYMax, double resolution)
        {
            RawFileLayer layer = GetRawFileLayer(fileIndex, positive);
            double[] rts = IsMsms(visibleData) ? layer.Ms2Rt : layer.Ms1Rt;
            double step = (zoomYMax - zoomYMin) / length;
            var result = new int[length];
            for (int i = 0; i < length; i++)
            {
                int k = Array.BinarySearch(rts, zoomYMin + (i + 0.5) * step);
                result[i] = Math.Max(0, k >= 0 ? k : ~k - 1);
            }
            if (!horizontal)
            {
                Array.Reverse(result);
            }
            return result;
        }

        /// <summary>
        /// A square at the precursor m/z and time of each MS/MS scan in view: the selected ones red,
        /// the identified ones green, the others blue. With ShowOnlySelectedMsms only the selected
        /// are drawn, and nothing without ShowMsms.
        /// </summary>
        public HeatmapPaintObjects GetMsms(double zoomXMin, double zoomXMax, double zoomYMin, double zoomYMax, bool recalTimes,
            int fileIndex, bool positive, double ms2PrecShift)
        {
            var result = new HeatmapPaintObjects();
            if (!ShowMsms)
            {
                return result;
            }
            RawFileLayer layer = GetRawFileLayer(fileIndex, positive);
            for (int i = 0; i < layer.Ms2Count; i++)
            {
                double mz = layer.GetMs2ParentMz(i, ms2PrecShift);
                double rt = recalTimes ? GetCalibratedRtFromRt(layer.Ms2Rt[i], fileIndex, positive) : layer.Ms2Rt[i];
                bool selected = Ms2Selection.IsSelected(i);
                if (mz < zoomXMin || mz > zoomXMax || rt < zoomYMin || rt > zoomYMax || ShowOnlySelectedMsms && !selected)
                {
                    continue;
                }
                Color2 color = selected ? Color2.Red : MsmsFound(fileIndex, layer.Ms2ScanNumbers[i]) ? Color2.Green : Color2.Blue;
                result.AddSymbol(color.Value, mz, rt, SymbolType.Square, 5);
            }
            return result;
        }

        /// <summary>
        /// A transparent image of the peaks followed during acquisition: each a line at its m/z from
        /// the time it was first to the time it was last seen, in the predefined colour
        /// realTimeColoring.
        /// </summary>
        public Bitmap2 PaintRealTimePeaks(RealTimePeak[] realTimePeaks, int realTimeColoring, int width, int height, double zoomXMin,
            double zoomXMax, double zoomYMin, double zoomYMax, int selectedFileIndex, bool positive)
        {
            var b = new Bitmap2(width, height);
            Color2 color = GraphUtil.GetPredefinedColor(realTimeColoring);
            foreach (RealTimePeak p in realTimePeaks)
            {
                int x = ModelToViewX(p.Mz, width, zoomXMin, zoomXMax);
                b.DrawLine(color, x, ModelToViewY(p.FirstRt, height, zoomYMin, zoomYMax), x, ModelToViewY(p.LastRt, height, zoomYMin, zoomYMax),
                    false, 1);
            }
            return b;
        }

        public void ClearMs2Selection() => Ms2Selection.Clear();
        public void SelectMs2(List<int> indices, bool add, bool toggle, int ms2Count) => Ms2Selection.Select(indices, add, toggle, ms2Count);

        /// <summary>
        /// Selects exactly these MS/MS scans of the file; true when the selection changed.
        /// </summary>
        public bool SelectMs2(List<int> scanIndices, int fileIndex, bool positive) =>
            Ms2Selection.Select(scanIndices, false, false, GetMs2Count(fileIndex, positive));

        public bool HasMs2Selected() => Ms2Selection.HasSelection;
        public int GetSelectedMs2Index() => Ms2Selection.GetSelectedIndex();
        public void SelectFirstMs2Scan() => Ms2Selection.Select(new List<int> {0}, false, false, 1);

        public void SelectLastMs2Scan(int fileIndex, bool positive)
        {
            int n = GetMs2Count(fileIndex, positive);
            Ms2Selection.Select(new List<int> {n - 1}, false, false, n);
        }

        /// <summary>
        /// Moves the selection to the scan after the selected one; the last scan stays selected.
        /// </summary>
        public void SelectNextMs2Scan(int fileIndex, bool positive)
        {
            int n = GetMs2Count(fileIndex, positive);
            Ms2Selection.Select(new List<int> {Math.Min(Ms2Selection.GetSelectedIndex() + 1, n - 1)}, false, false, n);
        }

        /// <summary>
        /// Moves the selection to the scan before the selected one; the first scan stays selected.
        /// </summary>
        public void SelectPreviousMs2Scan()
        {
            int i = Ms2Selection.GetSelectedIndex();
            Ms2Selection.Select(new List<int> {Math.Max(i - 1, 0)}, false, false, i + 1);
        }

        /// <summary>
        /// The pixel column of m/z m, as ViewerFormUtils places it.
        /// </summary>
        protected static int ModelToViewX(double m, int width, double xmin, double xmax) => (int) Math.Round((m - xmin) / (xmax - xmin) * width);

        /// <summary>
        /// The pixel row of time t, ymin at the bottom, as ViewerFormUtils places it.
        /// </summary>
        protected static int ModelToViewY(double t, int height, double ymin, double ymax) =>
            height - (int) Math.Round((t - ymin) / (ymax - ymin) * height) - 1;
    }
}
