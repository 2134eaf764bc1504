using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BaseLib.Forms;
using BaseLibS.Graph;
using BaseLibS.Graph.Base;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Graph;
using DorleRaLibS.Masses;

namespace DorleRaLib.Forms
{
    /// <summary>
    /// The state that the viewer's tab pages share: the selected raw file, scans and ranges, and
    /// how the maps are drawn. Each change of a property raises PropertyChanged with its name, so
    /// the pages that show it follow.
    /// </summary>
    public class ViewerSettings : IHeatMapSettings, IThreeDViewerSettings, IMs1SpectrumSettings, IMs2SpectrumSettings,
        IPeptideControlSettings, IChromatogramSettings, ITableControlShotgunSettings, IRtAlignmentViewerSettings
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<int[]> SelectMs2InTables;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Equal values return early, so no event fires for assignments that change nothing.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            OnPropertyChanged(propertyName);
        }

        private int selectedFileIndex;
        private string selectedFileName;
        private string[] rawFilePaths = new string[0];
        private bool topDown;
        private string selectedRawFileLayer = "";
        private bool positive;
        private TdHeatmapSettings tdHeatmapSettings = new TdHeatmapSettings();
        private IHeatMapData heatMapData;
        private bool readCentroidsMs;
        private bool readCentroidsMsms;
        private IWorkflowModel wmodel;
        private bool recalTimes;
        private bool recalMasses;
        private int iresolution;
        private int selectedMs1Index;
        private double zIndMin;
        private double zIndMax = int.MaxValue;
        private float resolution;
        private MassInfoData massInfoData = new MassInfoData();
        private List<int> selectedMs2Indices = new List<int>();
        private Tuple<int, double, double> showMs1RegionInMap;
        private Tuple<double, double, double, double> showMapZoom;
        private Tuple<int, double, double> showMs2RegionInMap;
        private VisibleData visibleData = VisibleData.Ms;
        private int diaInd;
        private int blur;
        private int peakLineWidthMulti = 1;
        private VisibleData multiMapVisibleData = VisibleData.Ms;
        private bool showTracesMs;
        private Tuple<double, double> massToChargeBounds;
        private (double, double) rtBounds;
        private double windowXMin = double.NaN;
        private double windowXMax = double.NaN;
        private double windowYMin = double.NaN;
        private double windowYMax = double.NaN;
        private double[][] xTics;
        private double[][] yTics;
        private GridType verticalGrid;
        private GridType horizontalGrid;
        private int verticalGridWidth = 1;
        private int horizontalGridWidth = 1;
        private Color2 verticalGridColor = Color2.LightGray;
        private Color2 horizontalGridColor = Color2.LightGray;
        private int verticalZeroWidth = 1;
        private int horizontalZeroWidth = 1;
        private Color2 verticalZeroColor = Color2.Black;
        private Color2 horizontalZeroColor = Color2.Black;
        private bool horizontalZeroVisible;
        private bool verticalZeroVisible;
        private List<double> times = new List<double>();
        private List<double> masses = new List<double>();
        private ColorScale colorScale;
        private bool threeDFromMainView;
        private SpectrumInfo selectedMs2SpectrumInfo;
        private List<Annotation> selectedMs2Annotations = new List<Annotation>();
        private bool useDotNetCore;
        private (int, int) mapSizeMs;
        private (int, int) mapSizeMsms;
        private bool massListsShown;

        /// <summary>
        /// Selecting a file by index also selects its name.
        /// </summary>
        public int SelectedFileIndex
        {
            get => selectedFileIndex;
            set
            {
                if (value == selectedFileIndex) return;
                Set(ref selectedFileIndex, value);
                if (value >= 0 && value < RawFileNames.Length) SelectedFileName = RawFileNames[value];
            }
        }

        /// <summary>
        /// Selecting a file by name also selects its index, when the name is one of the raw files.
        /// </summary>
        public string SelectedFileName
        {
            get => selectedFileName;
            set
            {
                if (value == selectedFileName) return;
                Set(ref selectedFileName, value);
                int ind = Array.IndexOf(RawFileNames, value);
                if (ind >= 0) SelectedFileIndex = ind;
            }
        }

        /// <summary>
        /// The raw files' names, without folder and extension, in the order of RawFilePaths.
        /// </summary>
        public string[] RawFileNames => RawFilePaths.Select(Path.GetFileNameWithoutExtension).ToArray();

        /// <summary>
        /// New paths keep the selected index, and select the name the index now stands for.
        /// </summary>
        public string[] RawFilePaths
        {
            get => rawFilePaths;
            set
            {
                Set(ref rawFilePaths, value ?? new string[0]);
                if (SelectedFileIndex >= 0 && SelectedFileIndex < RawFileNames.Length) SelectedFileName = RawFileNames[SelectedFileIndex];
            }
        }

        public bool TopDown { get => topDown; set => Set(ref topDown, value); }
        public string SelectedRawFileLayer { get => selectedRawFileLayer; set => Set(ref selectedRawFileLayer, value ?? ""); }
        public bool Positive { get => positive; set => Set(ref positive, value); }
        public TdHeatmapSettings TdHeatmapSettings { get => tdHeatmapSettings; set => Set(ref tdHeatmapSettings, value); }
        public IHeatMapData HeatMapData { get => heatMapData; set => Set(ref heatMapData, value); }
        public bool ReadCentroidsMs { get => readCentroidsMs; set => Set(ref readCentroidsMs, value); }
        public bool ReadCentroidsMsms { get => readCentroidsMsms; set => Set(ref readCentroidsMsms, value); }
        public IWorkflowModel Wmodel { get => wmodel; set => Set(ref wmodel, value); }
        public bool RecalTimes { get => recalTimes; set => Set(ref recalTimes, value); }
        public bool RecalMasses { get => recalMasses; set => Set(ref recalMasses, value); }
        public int Iresolution { get => iresolution; set => Set(ref iresolution, value); }
        public int SelectedMs1Index { get => selectedMs1Index; set => Set(ref selectedMs1Index, value); }

        /// <summary>
        /// The MS/MS maps take the same ion mobility range as the MS maps.
        /// </summary>
        public double ZIndMinMsms => ZIndMin;
        public double ZIndMaxMsms => ZIndMax;
        public double ZIndMin { get => zIndMin; set => Set(ref zIndMin, value); }
        public double ZIndMax { get => zIndMax; set => Set(ref zIndMax, value); }
        public float Resolution { get => resolution; set => Set(ref resolution, value); }
        public MassInfoData MassInfoData { get => massInfoData; set => Set(ref massInfoData, value); }
        public List<int> SelectedMs2Indices { get => selectedMs2Indices; set => Set(ref selectedMs2Indices, value); }

        /// <summary>
        /// Requests to the map: each assignment raises PropertyChanged, one equal to the last too, so a request made
        /// again is answered again.
        /// </summary>
        public Tuple<int, double, double> ShowMs1RegionInMap { get => showMs1RegionInMap; set { showMs1RegionInMap = value; OnPropertyChanged(); } }
        public Tuple<double, double, double, double> ShowMapZoom { get => showMapZoom; set { showMapZoom = value; OnPropertyChanged(); } }
        public Tuple<int, double, double> ShowMs2RegionInMap { get => showMs2RegionInMap; set { showMs2RegionInMap = value; OnPropertyChanged(); } }

        public VisibleData VisibleData { get => visibleData; set => Set(ref visibleData, value); }
        public int DiaInd { get => diaInd; set => Set(ref diaInd, value); }
        public int Blur { get => blur; set => Set(ref blur, value); }
        public int PeakLineWidthMulti { get => peakLineWidthMulti; set => Set(ref peakLineWidthMulti, value); }
        public VisibleData MultiMapVisibleData { get => multiMapVisibleData; set => Set(ref multiMapVisibleData, value); }
        public bool ShowTracesMs { get => showTracesMs; set => Set(ref showTracesMs, value); }
        public Tuple<double, double> MassToChargeBounds { get => massToChargeBounds; set => Set(ref massToChargeBounds, value); }
        public (double, double) RtBounds { get => rtBounds; set => Set(ref rtBounds, value); }
        public double WindowXMin { get => windowXMin; set => Set(ref windowXMin, value); }
        public double WindowXMax { get => windowXMax; set => Set(ref windowXMax, value); }
        public double WindowYMin { get => windowYMin; set => Set(ref windowYMin, value); }
        public double WindowYMax { get => windowYMax; set => Set(ref windowYMax, value); }
        public double[][] XTics { get => xTics; set => Set(ref xTics, value); }
        public double[][] YTics { get => yTics; set => Set(ref yTics, value); }
        public GridType VerticalGrid { get => verticalGrid; set => Set(ref verticalGrid, value); }
        public GridType HorizontalGrid { get => horizontalGrid; set => Set(ref horizontalGrid, value); }
        public int VerticalGridWidth { get => verticalGridWidth; set => Set(ref verticalGridWidth, value); }
        public int HorizontalGridWidth { get => horizontalGridWidth; set => Set(ref horizontalGridWidth, value); }
        public Color2 VerticalGridColor { get => verticalGridColor; set => Set(ref verticalGridColor, value); }
        public Color2 HorizontalGridColor { get => horizontalGridColor; set => Set(ref horizontalGridColor, value); }
        public int VerticalZeroWidth { get => verticalZeroWidth; set => Set(ref verticalZeroWidth, value); }
        public int HorizontalZeroWidth { get => horizontalZeroWidth; set => Set(ref horizontalZeroWidth, value); }
        public Color2 VerticalZeroColor { get => verticalZeroColor; set => Set(ref verticalZeroColor, value); }
        public Color2 HorizontalZeroColor { get => horizontalZeroColor; set => Set(ref horizontalZeroColor, value); }
        public bool HorizontalZeroVisible { get => horizontalZeroVisible; set => Set(ref horizontalZeroVisible, value); }
        public bool VerticalZeroVisible { get => verticalZeroVisible; set => Set(ref verticalZeroVisible, value); }
        public List<double> Times { get => times; set => Set(ref times, value); }
        public List<double> Masses { get => masses; set => Set(ref masses, value); }
        public ColorScale ColorScale { get => colorScale; set => Set(ref colorScale, value); }
        public bool ThreeDFromMainView { get => threeDFromMainView; set => Set(ref threeDFromMainView, value); }
        public SpectrumInfo SelectedMs2SpectrumInfo { get => selectedMs2SpectrumInfo; set => Set(ref selectedMs2SpectrumInfo, value); }
        public List<Annotation> SelectedMs2Annotations { get => selectedMs2Annotations; set => Set(ref selectedMs2Annotations, value); }
        public bool UseDotNetCore { get => useDotNetCore; set => Set(ref useDotNetCore, value); }

        /// <summary>
        /// The size in pixels of the MS map and of the MS/MS map, as their panels last reported.
        /// </summary>
        public (int width, int height) MapSizeMs { get => mapSizeMs; private set => Set(ref mapSizeMs, value); }
        public (int width, int height) MapSizeMsms { get => mapSizeMsms; private set => Set(ref mapSizeMsms, value); }

        /// <summary>
        /// Whether the lists of the masses shown in the map are on view.
        /// </summary>
        public bool MassListsShown { get => massListsShown; private set => Set(ref massListsShown, value); }

        public bool ReadCentroids(VisibleData data)
        {
            return data == VisibleData.Ms ? ReadCentroidsMs : ReadCentroidsMsms;
        }

        /// <summary>
        /// The list of selected MS/MS scans was changed in place: its views are told so.
        /// </summary>
        public void Ms2SelectionChanged()
        {
            OnPropertyChanged(nameof(SelectedMs2Indices));
        }

        public void MassTracesChanged()
        {
            OnPropertyChanged(nameof(Masses));
        }

        public void SelectMs1(int msIndex)
        {
            SelectedMs1Index = msIndex;
        }

        /// <summary>
        /// Selects the one MS/MS scan msIndex, and asks the tables to select it too.
        /// </summary>
        public void SelectMs2(int msIndex, int getMs2Count)
        {
            SelectedMs2Indices = new List<int> {msIndex};
            SelectMs2InTables?.Invoke(this, new[] {msIndex});
        }

        public void SetSizeMs(int width, int height)
        {
            MapSizeMs = (width, height);
        }

        public void SetSizeMsms(int width, int height)
        {
            MapSizeMsms = (width, height);
        }

        public void HideMassLists()
        {
            MassListsShown = false;
        }

        public void ShowMassLists()
        {
            MassListsShown = true;
        }

        /// <summary>
        /// Which of mzCount bins of width mzStep, from minMz on, hold a mass of the mass list of the
        /// current mode; selInd is the first such bin, or -1 when there is none.
        /// </summary>
        public bool[] GetMassesOnGrid(double minMz, double mzStep, int mzCount, out int selInd)
        {
            bool[] result = new bool[mzCount];
            selInd = -1;
            for (int i = 0; i < mzCount; i++)
            {
                double mz1 = minMz + mzStep * i;
                double mz2 = mz1 + mzStep;
                double[] mzvals;
                switch (MassInfoData.mode)
                {
                    case MassListMode.SmallMolecules:
                        mzvals = MassInfoData.GetSmallMoleculeMzvaluesBetween(mz1, mz2, Positive, out _, out _);
                        break;
                    case MassListMode.CustomLists:
                        mzvals = MassInfoData.GetCustomMzValuesBetween(mz1, mz2, out _);
                        break;
                    default:
                        return result;
                }
                if (mzvals.Length == 0) continue;
                result[i] = true;
                if (selInd < 0) selInd = i;
            }
            return result;
        }
    }
}
