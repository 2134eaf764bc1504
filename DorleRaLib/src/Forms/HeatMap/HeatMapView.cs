/*
 * Renders a two-dimensional intensity grid, with mass on the x axis and time on the y axis, plus a
 * small overview picture, and turns mouse gestures into zoom, pan, selection and window events.
 * Painting is lazy. When the grid is null, OnPaint starts a background thread that fetches the
 * grids, caches them per raw file path and index, and invalidates. A later paint turns the grids
 * into cached bitmaps that PaintOnGraphics composes with overlays. Mouse handlers record a press
 * point and a drag point in the indicator fields, where -1 means no gesture. On release they raise
 * OnZoomChange or update the settings' selection or window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using BaseLib.Forms.Base;
using BaseLib.Graphic;
using BaseLibS.Graph;
using BaseLibS.Graph.Base;
using BaseLibS.Param;
using BaseLibS.Util;
using DeconPluginLib;
using DorleRaLib.Properties;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Graph;
using DorleRaLibS.Realtime;

namespace DorleRaLib.Forms.HeatMap
{
    public class HeatMapView : BasicView
    {
        /// <summary>
        /// Marker drawn in blue for each real-time candidate. Row 0 and row 1 are paired index by
        /// index and go to DrawPath with the candidate's view point. Read as x and y offsets, the
        /// 13 pairs trace a plus sign with arms three units long.
        /// </summary>
        private static readonly int[][] UnidentifiedMsmsSymbol =
        {
            new[] {0, 0, 0, 0, 0, 0, 0, -3, -2, -1, 1, 2, 3},
            new[] {-3, -2, -1, 0, 1, 2, 3, 0, 0, 0, 0, 0, 0}
        };

        /// <summary>
        /// Marker drawn in red for each sequenced candidate, read the same way as the symbol above.
        /// Its 24 pairs walk round the border of a square with corners at plus and minus three on
        /// both axes.
        /// </summary>
        private static readonly int[][] IdentifiedMsmsSymbol =
        {
            new[] {-3, -3, -3, -3, -3, -3, -3, -2, -1, 0, 1, 2, 3, 3, 3, 3, 3, 3, 3, 2, 1, 0, -1, -2},
            new[] {-3, -2, -1, 0, 1, 2, 3, 3, 3, 3, 3, 3, 3, 2, 1, 0, -1, -2, -3, -3, -3, -3, -3, -3}
        };

        /// <summary>
        /// Tracks a drag that began inside the overview's window rectangle. OnMouseIsDownOverview
        /// starts it and OnMouseIsUp resets it. While IsMoving is true, OnMouseDragged leaves the
        /// indicator fields alone.
        /// </summary>
        private readonly NavigatorData _navigatorData = new NavigatorData();

        public double RealTime { get; set; }
        /// <summary>
        /// When this is not null, PaintOnGraphics lays a picture of these peaks and the candidate
        /// markers over the map, and OnPaintBackground draws nothing.
        /// </summary>
        public RealTimePeak[] RealTimePeaks { private get; set; }
        public int RealTimeColoring { private get; set; }

        /// <summary>
        /// Caches computed grids by raw file path and index, so switching back to an earlier file
        /// or index reuses a grid. The key holds neither zoom nor size, which is why every zoom or
        /// size change replaces these dictionaries through InvalidateData(true).
        /// </summary>
        private Dictionary<(string, int), double[,]> _valuesBuffer = new Dictionary<(string, int), double[,]>();
        private Dictionary<(string, int), double[,]> _overviewValuesBuffer = new Dictionary<(string, int), double[,]>();

        /// <summary>
        /// The current main grid. Null means it must be fetched again, which OnPaint checks through
        /// ValuesNeedRecalc.
        /// </summary>
        private double[,] _values;
        private readonly List<double> _mzSeq = new List<double>();
        private readonly List<double> _rtSeq = new List<double>();

        /// <summary>
        /// The press point (1) and the current drag point (2), in view pixels. A value of -1 means
        /// no gesture, and IsDragging, OnPaint and OnMouseIsUp test for it.
        /// </summary>
        private int _indicatorX1 = -1;
        private int _indicatorX2 = -1;
        private int _indicatorY1 = -1;
        private int _indicatorY2 = -1;

        /// <summary>
        /// Holds the size at the last paint. The grids are fetched at the view's pixel size, so
        /// OnPaint drops them when the size differs.
        /// </summary>
        private int _prevWidth = -1;
        private int _prevHeight = -1;
        public BasicControl Control;
        private double[,] _overviewValues;

        /// <summary>
        /// The visible model range. The setters widen the Total bounds to include it and drop the
        /// grids.
        /// </summary>
        private double _zoomXMin;
        private double _zoomXMax;
        private double _zoomYMin;
        private double _zoomYMax;
        private ToolStripStatusLabel _statusLabel;

        private readonly Pen2 _windowPen;
        private readonly Pen2 _indicatorPen;
        private readonly Brush2 _indicatorBrush;

        private int _diaInd;
        private IHeatMapSettings _heatMapSettings;

        /// <summary>
        /// Gates the "Loading..." text in OnPaint.
        /// </summary>
        private bool _paintBackground = true;
        private readonly ToolTip _toolTip = new ToolTip()
            { InitialDelay = 0, ReshowDelay = 0, AutomaticDelay = 0 };

        private List<Candidate> _candidates;
        private List<Candidate> _sequenced;

        internal bool IsLog = true;
        /// <summary>
        /// Set from the build type when the panel makes the map.
        /// </summary>
        public bool Debug { get; set; }
        internal HeatMapPanel HeatMapViewer;

        private bool _overviewCollapsed = false;
        private bool _overviewTopRight = true;

        private DateTime _lastButtonCheck = DateTime.Now;

        /// <summary>
        /// Drops both grids, their caches and the main bitmap, then asks for a repaint, so the next
        /// OnPaint fetches everything again. The overview bitmap is left as it is.
        /// </summary>
        internal void FullInvalidate()
        {
            InvalidateData(true);
            InvalidateImage();
            Invalidate();
        }

        /// <summary>
        /// Writes default grid and zero-line settings into the given settings object, so the
        /// caller's object is changed, and gives it empty point lists. The field is assigned
        /// directly rather than through the HeatMapSettings setter, so no DiaInd handler is
        /// attached here.
        /// </summary>
        public HeatMapView(IHeatMapSettings heatMapSettings)
        {
            _heatMapSettings = heatMapSettings;
            _heatMapSettings.VerticalGrid = GridType.None;
            _heatMapSettings.HorizontalGrid = GridType.None;
            _heatMapSettings.VerticalGridWidth = 1;
            _heatMapSettings.HorizontalGridWidth = 1;
            _heatMapSettings.VerticalGridColor = Color2.LightGray;
            _heatMapSettings.HorizontalGridColor = Color2.LightGray;
            MouseMode = ZoomablePlaneMouseMode.Zoom;
            _heatMapSettings.VerticalZeroWidth = 1;
            _heatMapSettings.HorizontalZeroWidth = 1;
            _heatMapSettings.VerticalZeroColor = Color2.Black;
            _heatMapSettings.HorizontalZeroColor = Color2.Black;
            _heatMapSettings.Times = new List<double>();
            _heatMapSettings.Masses = new List<double>();
            RealTime = double.NaN;
            // The scale factor is the measured text height over 16. A height of 16 pixels gives 1.
            // A height of 24 gives 1.5, which makes the window pen 3 wide and the indicator pen
            // 2.25 wide.
            var font = new Font2("Lucida Sans Unicode", 10, FontStyle2.Regular);
            var height = TextRenderer.MeasureText("Text", font.ToFont()).Height;
            _dpiScaleFactor = height / 16f;

            // The brush and pens take the colours current at construction. A later IndicatorColor
            // assignment does not reach _indicatorBrush.
            _indicatorBrush = new Brush2(IndicatorColor);
            _windowPen = new Pen2(Color2.Crimson, 2 * _dpiScaleFactor);
            _indicatorPen = new Pen2(ForeColor, 1.5f * _dpiScaleFactor);
        }

        /// <summary>
        /// False when there are no settings; otherwise the settings decide for the currently
        /// visible data type.
        /// </summary>
        private bool ReadCentroids => HeatMapSettings != null && HeatMapSettings.ReadCentroids(HeatMapSettings.VisibleData);

        internal bool ShowTraces { get; set; }

        /// <summary>
        /// Null when there are no settings. PaintOnGraphics indexes this list in step with
        /// MassTraces, so it needs at least as many entries.
        /// </summary>
        internal List<Color2> MassTraceColors => HeatMapSettings?.HeatMapData.GetMassTraceColors(HeatMapSettings.VisibleData);

        internal List<double> MassTraces => HeatMapSettings?.HeatMapData.GetMassTraces(HeatMapSettings.VisibleData);

        private int SelectedMs1Index => HeatMapSettings?.SelectedMs1Index ?? -1;

        /// <summary>
        /// Gives -1 when there are no settings, and PaintOnGraphics draws no selection line for -1.
        /// </summary>
        private int SelectedMs2Index => HeatMapSettings?.HeatMapData.Ms2Selection.GetSelectedIndex() ?? -1;

        /// <summary>
        /// Clears both grids and the panel's projections. With deleteBuffer the per-file caches go
        /// too. The zoom setters call this, so HeatMapViewer has to be assigned before any zoom
        /// bound is set.
        /// </summary>
        public void InvalidateData(bool deleteBuffer)
        {
            _values = null;
            _overviewValues = null;
            HeatMapViewer.SetProjections(null, null);

            if (deleteBuffer)
            {
                _valuesBuffer = new Dictionary<(string, int), double[,]>();
                _overviewValuesBuffer = new Dictionary<(string, int), double[,]>();
            }
        }

        public bool ValuesNeedRecalc()
        {
            return _values == null;
        }

        public event ViewZoom2DChangeHandler OnZoomChange;
        public event Action OnInvalidateDependants;

        /// <summary>
        /// During a drag with a grid already present, the background is not repainted, so the old
        /// picture stays under the rubber band.
        /// </summary>
        public override void OnPaintBackground(IGraphics g, int width, int height)
        {
            if (RealTimePeaks != null)
            {
                //nichts zeichnen, da der Hintergrund vollständig überzeichnet wird
            }
            else if (!IsDragging() || ValuesNeedRecalc())
            {
                base.OnPaintBackground(g, width, height);
            }
        }

        /// <summary>
        /// Mass and time are paired by position, and both lists are handed to the back-buffer
        /// painter as point symbols. Only the bitmap is dropped, because the grids don't depend on
        /// these points.
        /// </summary>
        public void AddPoints(IEnumerable<double> mass, IEnumerable<double> time)
        {
            _heatMapSettings.Masses.AddRange(mass);
            _heatMapSettings.Times.AddRange(time);

            InvalidateImage();
            Invalidate();
        }

        /// <summary>
        /// Each level is checked for null before the next one is dereferenced, so a missing
        /// settings object or data object reads as not initialized.
        /// </summary>
        private bool IsInitialized()
        {
            if (HeatMapSettings == null)
            {
                return false;
            }
            if (HeatMapSettings.HeatMapData == null)
            {
                return false;
            }
            return HeatMapSettings.HeatMapData.IsInitialized();
        }

        /// <summary>
        /// Draws candidates first and sequenced ones second, so a square at the same point lands on
        /// top of a plus. Positions use the same mapping as the map. For example, with zoom x
        /// 400..500 and width 1000, a mass of 450 lands at x 500.
        /// </summary>
        private void PaintRealTimeSequencing(Bitmap2 b, int width, int height)
        {
            if (_candidates != null)
            {
                var shape = UnidentifiedMsmsSymbol;
                foreach (var candidate in _candidates)
                {
                    var mass = candidate.Mz;
                    var time = candidate.Time;
                    var x = ModelToViewX(mass, width);
                    var y = ModelToViewY(time, height);
                    b.DrawPath(Color2.Blue, x, y, shape[0], shape[1]);
                }
            }

            if (_sequenced != null)
            {
                var shape = IdentifiedMsmsSymbol;
                foreach (var candidate in _sequenced)
                {
                    var mass = candidate.Mz;
                    var time = candidate.Time;
                    var x = ModelToViewX(mass, width);
                    var y = ModelToViewY(time, height);
                    b.DrawPath(Color2.Red, x, y, shape[0], shape[1]);
                }
            }
        }

        /// <summary>
        /// At most one fetch thread is kept. RecalcValues aborts the previous thread before
        /// starting a new one, and Dispose aborts it too.
        /// </summary>
        private Thread _recalcValuesThread;

        /// <summary>
        /// Runs on the worker thread. For each requested grid, it reuses the cached grid for the
        /// current raw file and index, or fetches one over the current zoom range: the main grid at
        /// width by height, the overview at overviewWidth by overviewHeight. It then sums the main
        /// grid into projections for the panel and drops the bitmap, so the next paint rebuilds it.
        /// </summary>
        private void RecalcValuesImpl(int width, int height, int overviewWidth, int overviewHeight, bool main,
            bool overview)
        {
            if (!HeatMapSettings.HeatMapData.IsInitialized() || _valuesBuffer == null)
            {
                return;
            }

            var rawPath = HeatMapSettings.HeatMapData.GetRawFilePath(HeatMapSettings.SelectedFileIndex);
            // This cache key; any entry found under it is used as it is, whatever the current
            // zoom.
            var rawInd = (rawPath, HeatMapSettings.DiaInd);
            if (main)
            {
                if (_valuesBuffer.ContainsKey(rawInd))
                {
                    _values = _valuesBuffer[rawInd];
                }
                else
                {
                    // MS/MS data uses its own z index bounds; every other visible type uses the
                    // general ones.
                    var ld = HeatMapSettings.VisibleData == VisibleData.Msms
                        ? HeatMapSettings.ZIndMinMsms
                        : HeatMapSettings.ZIndMin;
                    var ud = HeatMapSettings.VisibleData == VisibleData.Msms
                        ? HeatMapSettings.ZIndMaxMsms
                        : HeatMapSettings.ZIndMax;
                    _values = HeatMapSettings.HeatMapData.GetValues(width, height, ZoomXMin,
                        ZoomXMax, ZoomYMin, ZoomYMax, HeatMapSettings.Blur, _heatMapSettings.RecalMasses,
                        _heatMapSettings.RecalTimes, ReadCentroids, HeatMapSettings.SelectedFileIndex,
                        HeatMapSettings.SelectedFileIndex,
                        HeatMapSettings.Positive,
                        HeatMapSettings.Iresolution, HeatMapSettings.VisibleData, ld, ud, HeatMapSettings.Resolution,
                        HeatMapSettings.Wmodel.BasicParams.UseDotNetCore, HeatMapSettings.DiaInd);

                    // _values stays null here, so the Invalidate at the end makes OnPaint start
                    // another fetch. The sleep spaces these retries at least 100 ms apart.
                    if (_values == null) //bedeutet, dass die daten gerade neu geladen werden
                    {
                        Thread.Sleep(100);
                    }
                    else
                    {
                        // Only non-null grids are cached, so a failed fetch is tried again.
                        _valuesBuffer[rawInd] = _values;
                    }
                }

                if (_values != null)
                {
                    lock (_values)
                    {
                        // massProjection sums each first-index row and timeProjection sums each
                        // column. For example, the 2 by 3 grid [[1,2,3],[4,5,6]] gives [6,15] and
                        // [5,7,9].
                        var massProjection = new double[_values.GetLength(0)];
                        var timeProjection = new double[_values.GetLength(1)];

                        for (var i = 0; i < _values.GetLength(0); i++)
                        {
                            for (var j = 0; j < _values.GetLength(1); j++)
                            {
                                massProjection[i] += _values[i, j];
                                timeProjection[j] += _values[i, j];
                            }
                        }

                        HeatMapViewer.SetProjections(massProjection, timeProjection);
                    }
                }
            }

            if (overview)
            {
                if (_overviewValuesBuffer.ContainsKey(rawInd))
                {
                    _overviewValues = _overviewValuesBuffer[rawInd];
                }
                else
                {
                    var ld = HeatMapSettings.VisibleData == VisibleData.Msms
                        ? HeatMapSettings.ZIndMinMsms
                        : HeatMapSettings.ZIndMin;
                    var ud = HeatMapSettings.VisibleData == VisibleData.Msms
                        ? HeatMapSettings.ZIndMaxMsms
                        : HeatMapSettings.ZIndMax;
                    // The overview passes the index only when MS2 data is visible and 0 otherwise,
                    // although its cache key still holds the current index.
                    var useDia = HeatMapSettings.VisibleData == VisibleData.Ms2;
                    _overviewValues = HeatMapSettings.HeatMapData.GetValues(overviewWidth, overviewHeight, ZoomXMin,
                        ZoomXMax, ZoomYMin, ZoomYMax, HeatMapSettings.Blur, _heatMapSettings.RecalMasses,
                        _heatMapSettings.RecalTimes, ReadCentroids, 0,
                        HeatMapSettings.SelectedFileIndex, HeatMapSettings.Positive,
                        HeatMapSettings.Iresolution,
                        HeatMapSettings.VisibleData, ld, ud, HeatMapSettings.Resolution,
                        HeatMapSettings.Wmodel.BasicParams.UseDotNetCore, useDia ? HeatMapSettings.DiaInd : 0);
                    // Only non-null overview grids are cached, mirroring the main grid.
                    if (_overviewValues != null)
                    {
                        _overviewValuesBuffer[rawInd] = _overviewValues;
                    }
                }
            }

            // Dropping the bitmap and invalidating lets the next paint draw the new grids.
            InvalidateImage();
            Invalidate();
        }

        /// <summary>
        /// Converts the view rectangle to model bounds and stores the MS2 entries found inside,
        /// within the given precursor shift, both in Ms2Selection and in SelectedMs2Indices.
        /// Callers pass the larger view y as y1: view y grows downward, so y1 maps to the smaller
        /// time. The third Select argument is false here and true for a click in SelectMs2At.
        /// </summary>
        private void SelectMs2(int x1, int x2, int y1, int y2, bool add, int width, int height, double ms2PrecShift)
        {
            if (HeatMapSettings == null || !HeatMapSettings.HeatMapData.IsInitialized())
            {
                return;
            }
            var xmin = ViewToModelX(x1, width);
            var xmax = ViewToModelX(x2, width);
            var ymin = ViewToModelY(y1, height);
            var ymax = ViewToModelY(y2, height);

            var ind = HeatMapSettings.SelectedFileIndex;
            var pos = HeatMapSettings.Positive;
            var inRectangle = HeatMapSettings.HeatMapData.GetMs2InRectangle(ind, pos, xmin, xmax, ymin, ymax, ms2PrecShift);
            HeatMapSettings.HeatMapData.Ms2Selection.Select(inRectangle, add, false, HeatMapSettings.HeatMapData.GetMs2Count(ind, pos));

            HeatMapSettings.SelectedMs2Indices = inRectangle;
        }

        private void SelectMs2At(int x, int y, bool add, int width, int height, double ms2PrecShift)
        {
            if (HeatMapSettings == null || !HeatMapSettings.HeatMapData.IsInitialized())
            {
                return;
            }
            // Searches a square of plus or minus 2 pixels around the point, where y + 2 gives the
            // lower time. For example, with x zoom 400..500 and width 1000, a click at x 500
            // covers 449.8 to 450.2.
            var xmin = ViewToModelX(x - 2, width);
            var xmax = ViewToModelX(x + 2, width);
            var ymin = ViewToModelY(y + 2, height);
            var ymax = ViewToModelY(y - 2, height);

            var ind = HeatMapSettings.SelectedFileIndex;
            var pos = HeatMapSettings.Positive;
            List<int> inRectangle = HeatMapSettings.HeatMapData.GetMs2InRectangle(ind, pos, xmin, xmax, ymin, ymax, ms2PrecShift);
            HeatMapSettings.HeatMapData.Ms2Selection.Select(inRectangle, add, true, HeatMapSettings.HeatMapData.GetMs2Count(ind, pos));

            HeatMapSettings.SelectedMs2Indices = inRectangle;
        }

        /// <summary>
        /// Reads the grid with the second index flipped, so j 0 reads row height - 1. NaN is
        /// returned when there is no grid or the index is out of range.
        /// </summary>
        private double GetIntensity(int i, int j, int height)
        {
            if (_values == null) return double.NaN;
            try
            {
                return _values[height - 1 - j, i];
            }
            catch (IndexOutOfRangeException)
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// Stores the list reference without invalidating. The markers only appear while
        /// RealTimePeaks is set, because only that branch of PaintOnGraphics draws them.
        /// </summary>
        public void SetRealTimeSequencing(List<Candidate> seq)
        {
            _sequenced = seq;
        }

        /// <summary>
        /// A null list clears the mass and time lists and leaves nothing to draw.
        /// </summary>
        public void SetRealTimeCandidates(List<Candidate> can)
        {
            _candidates = can;
            _mzSeq.Clear();
            _rtSeq.Clear();
            if (_candidates != null)
                foreach (var candidate in _candidates)
                {
                    _mzSeq.Add(candidate.Mz);
                    _rtSeq.Add(candidate.Time);
                }
        }

        /// <summary>
        /// Composes the picture in layers: the main bitmap, then the real-time peaks and markers,
        /// then trace lines, then the overview. If drawing the bitmap throws, nothing else is
        /// drawn. Without a main bitmap, only the overview is drawn.
        /// </summary>
        private void PaintOnGraphics(IGraphics g, int width, int height)
        {
            if (_backBuffer != null)
            {
                try
                {
                    g.DrawImageUnscaled(_backBuffer, 0, 0);
                }
                catch (Exception)
                { 
                    return;
                }

                if (RealTimePeaks != null)
                {
                    var paths = HeatMapSettings.HeatMapData.PaintRealTimePeaks(RealTimePeaks, RealTimeColoring, width,
                        height, ZoomXMin, ZoomXMax, ZoomYMin, ZoomYMax, HeatMapSettings.SelectedFileIndex,
                        HeatMapSettings.Positive);
                    PaintRealTimeSequencing(paths, width, height);
                    g.DrawImageUnscaled(paths, 0, 0);
                }

                if (ShowTraces)
                {
                    // With MS1 visible, a red horizontal line marks the selected MS1 time;
                    // otherwise it marks the selected MS2 time.
                    if (HeatMapSettings.VisibleData == VisibleData.Ms1)
                    {
                        var index = SelectedMs1Index;
                        if (index >= 0)
                        {
                            var rt1 = HeatMapSettings.HeatMapData.GetMs1Rt(HeatMapSettings.SelectedFileIndex,
                                HeatMapSettings.Positive, index);

                            var y1 = ModelToViewY(rt1, height);
                            g.DrawLine(Pens2.Red, 0, y1, width, y1);
                        }
                    }
                    else
                    {
                        // Here size holds the selected MS2 index, and -1 means none.
                        var size = SelectedMs2Index;
                        if (size >= 0)
                        {
                            var ms2Rt = HeatMapSettings.HeatMapData.GetMs2Rt(HeatMapSettings.SelectedFileIndex,
                                HeatMapSettings.Positive, size);

                            var y = ModelToViewY(ms2Rt, height);
                            g.DrawLine(Pens2.Red, 0, y, width, y);
                        }
                    }

                    // Draws a vertical line at each mass trace in the colour with the same index.
                    for (var index1 = 0; index1 < MassTraces.Count; index1++)
                    {
                        var mass = MassTraces[index1];
                        var color = MassTraceColors[index1];
                        var pen1 = new Pen2(color);
                        var x = ModelToViewX(mass, width);
                        g.DrawLine(pen1, x, 0, x, height);
                    }
                }
            }

            // The overview models the whole total range at the current scale. overviewWidth is how
            // wide the full x range would be, and the offsets place the visible window inside it.
            // For example, total x 0..1000, zoom 250..500 and width 400 give overviewWidth 1600
            // and offset x 400. The y offset also uses overviewWidth, because the overview is
            // square.
            var overviewWidth = (int)Math.Round((TotalXMax - TotalXMin) / (ZoomXMax - ZoomXMin) * width);
            var overviewSize = new SizeI2(overviewWidth, overviewWidth);
            var overviewOffsetX = (int)Math.Round((_zoomXMin - TotalXMin) / (TotalXMax - TotalXMin) * overviewWidth);
            var overviewOffsetY = (int)Math.Round((TotalYMax - _zoomYMax) / (TotalYMax - TotalYMin) * overviewWidth);
            // This is the total y extent in view pixels over the total x extent in view pixels.
            // For example, total y 0..100, zoom y 0..50 and height 300 give 600 over 1600, which
            // is 0.375.
            var totalAspectRatio = ((TotalYMax - TotalYMin) / (ZoomYMax - ZoomYMin)) * height /
                                   (((TotalXMax - TotalXMin) / (ZoomXMax - ZoomXMin) * width));
            GraphUtil.MQPaintOverview(g, overviewSize,
                new RectangleI2(overviewOffsetX, overviewOffsetY, width, height),
                (w, h) => _overviewBackBuffer,
                1.0f, (float)(totalAspectRatio), _overviewTopRight,
                _dpiScaleFactor);
        }

        public virtual string SuggestedExportName
        {
            get { return null; }
        }

        /// <summary>
        /// A value other than the next paint's width makes that paint drop the grids.
        /// </summary>
        public int PrevWidth
        {
            set { _prevWidth = value; }
        }

        public int PrevHeight
        {
            set { _prevHeight = value; }
        }

        /// <summary>
        /// A NaN window bound means no window. A click in DefineWindow mode sets all four bounds
        /// back to NaN.
        /// </summary>
        public bool HasWindow => !double.IsNaN(_heatMapSettings.WindowXMin);

        public bool PaintBackground
        {
            set { _paintBackground = value; }
        }

        public void SetStatusLabel(ToolStripStatusLabel statusLabel1)
        {
            _statusLabel = statusLabel1;
        }

        /// <summary>
        /// The Total bounds only grow. Setting 3 while TotalXMin is 5 makes it 3; setting 7 leaves
        /// it at 5. Each setter drops the caches, so setting all four bounds drops them four times.
        /// </summary>
        public double ZoomXMin
        {
            get { return _zoomXMin; }
            set
            {
                _zoomXMin = value;
                TotalXMin = Math.Min(_zoomXMin, TotalXMin);
                InvalidateData(true);
            }
        }

        public double ZoomXMax
        {
            get { return _zoomXMax; }
            set
            {
                _zoomXMax = value;
                TotalXMax = Math.Max(_zoomXMax, TotalXMax);
                InvalidateData(true);
            }
        }

        public double ZoomYMin
        {
            get { return _zoomYMin; }
            set
            {
                _zoomYMin = value;
                TotalYMin = Math.Min(_zoomYMin, TotalYMin);
                InvalidateData(true);
            }
        }

        public double ZoomYMax
        {
            get { return _zoomYMax; }
            set
            {
                _zoomYMax = value;
                TotalYMax = Math.Max(_zoomYMax, TotalYMax);
                InvalidateData(true);
            }
        }

        /// <summary>
        /// Attaches a new handler to each object assigned. A change of DiaInd drops the grids but
        /// keeps the caches, since the index is part of the cache key, and drops both bitmaps.
        /// </summary>
        public IHeatMapSettings HeatMapSettings
        {
            get { return _heatMapSettings; }
            set
            {
                _heatMapSettings = value;
                _heatMapSettings.PropertyChanged += (sender, args) =>
                {
                    switch (args.PropertyName)
                    {
                        case "DiaInd":
                            InvalidateData(false);
                            InvalidateImage();
                            InvalidateOverview();
                            Invalidate();
                            break;
                    }
                };
            }
        }

        public ZoomablePlaneMouseMode MouseMode { get; set; }
        public Color2 IndicatorColor { private get; set; }
        /// <summary>
        /// The full data range. It places the overview window, clamps pans in MoveIntoRanges, and
        /// is widened by the zoom setters.
        /// </summary>
        public double TotalXMin { private get; set; }
        public double TotalXMax { private get; set; }
        public double TotalYMin { private get; set; }
        public double TotalYMax { private get; set; }

        /// <summary>
        /// Only the x fields are checked; the handlers always set x and y together.
        /// </summary>
        private bool IsDragging()
        {
            return _indicatorX1 != -1 || _indicatorX2 != -1;
        }

        /// <summary>
        /// A single pixel of difference on either axis counts as moved, which decides whether
        /// release or click handling acts.
        /// </summary>
        private bool HasMoved()
        {
            return _indicatorX1 != _indicatorX2 || _indicatorY1 != _indicatorY2;
        }

        /// <summary>
        /// Notifies dependants first, then replaces any running fetch thread with a new one.
        /// </summary>
        private void RecalcValues(int width, int height, int overviewWidth, int overviewHeight, bool main, bool overview)
        {
            FireInvalidateDependants();
            _recalcValuesThread?.Abort();
            _recalcValuesThread = new Thread(() => RecalcValuesImpl(width, height, overviewWidth, overviewHeight, main, overview));
            _recalcValuesThread.Start();
        }

        private void FireInvalidateDependants()
        {
            var c = OnInvalidateDependants;
            c?.Invoke();
        }

        /// <summary>
        /// Each paint proceeds in order. It stops until the data is initialized. A size change
        /// drops the grids. With no grid and no drag, it starts a fetch at view size plus a 100 by
        /// 100 overview. Once a grid exists, it builds any missing bitmap, then composes the
        /// layers, the window rectangle and the drag indicator.
        /// </summary>
        public override void OnPaint(IGraphics g, int width, int height)
        {
            if (!Visible)
            {
                return;
            }

            var brush1 = new Brush2(ForeColor);
            if (_paintBackground && IsInitialized() && !IsDragging())
            {
                // Drawn before everything else, so anything painted later lies on top of it.
                g.DrawString("Loading...", Font, brush1, width / 2 - 20, height / 2 - 10);
            }
            if (!IsInitialized())
            {
                return;
            }

            if (width != _prevWidth || height != _prevHeight)
            {
                InvalidateData(true);
            }
            _prevHeight = height;
            _prevWidth = width;

            if (ValuesNeedRecalc())
            {
                // No fetch starts during a drag, so the old bitmap stays under the rubber band
                // until release.
                if (!IsDragging())
                {
                    RecalcValues(width, height, 100, 100, true, true);
                }
            }
            else
            {
                if (_backBuffer == null)
                {
                    // Adjust runs with the main grid here and with the overview grid below. After
                    // both bitmaps are built, the colour scale is therefore fitted to whichever
                    // ran last.
                    _heatMapSettings.ColorScale.Adjust(_values);
                    _backBuffer = ViewerFormUtils.PaintOnBackBuffer(width, height, _values,
                        _heatMapSettings.XTics,
                        _heatMapSettings.YTics, _heatMapSettings.HorizontalGrid,
                        _heatMapSettings.VerticalGrid, _heatMapSettings.HorizontalGridColor,
                        _heatMapSettings.VerticalGridColor,
                        _heatMapSettings.HorizontalGridWidth, _heatMapSettings.VerticalGridWidth,
                        _heatMapSettings.HorizontalZeroVisible,
                        _heatMapSettings.VerticalZeroVisible, _heatMapSettings.HorizontalZeroColor,
                        _heatMapSettings.VerticalZeroColor,
                        _heatMapSettings.HorizontalZeroWidth, _heatMapSettings.VerticalZeroWidth, ZoomXMin,
                        ZoomXMax, ZoomYMin,
                        ZoomYMax, _heatMapSettings.RecalTimes, _heatMapSettings.RecalMasses, ModelToViewX, ModelToViewY,
                        HeatMapSettings.SelectedFileIndex,
                        HeatMapSettings.HeatMapData.GetPeakLineWidth(HeatMapSettings.VisibleData),
                        HeatMapSettings.Positive, HeatMapSettings.Iresolution, HeatMapSettings.VisibleData,
                        HeatMapSettings.ZIndMin, HeatMapSettings.ZIndMax, HeatMapSettings.Resolution,
                        ViewerFormUtils.pointColor, ViewerFormUtils.pointSymbol, _heatMapSettings.Masses,
                        _heatMapSettings.Times, _heatMapSettings.ColorScale.GetColor, HeatMapSettings.HeatMapData,
                        false, HeatMapSettings.DiaInd, GetLocalPaintObjects());
                }
                // If the painter returns no bitmap, this paint ends and the next one tries again.
                if (_backBuffer == null)
                {
                    return;
                }
                if (_overviewBackBuffer == null)
                {
                    _heatMapSettings.ColorScale.Adjust(_overviewValues);
                    // The overview bitmap is always 100 by 100, the same size the fetch uses and
                    // the corner the mouse handlers test.
                    _overviewBackBuffer = ViewerFormUtils.PaintOnBackBuffer(100, 100, _overviewValues,
                        _heatMapSettings.XTics,
                        _heatMapSettings.YTics, _heatMapSettings.HorizontalGrid,
                        _heatMapSettings.VerticalGrid, _heatMapSettings.HorizontalGridColor,
                        _heatMapSettings.VerticalGridColor,
                        _heatMapSettings.HorizontalGridWidth, _heatMapSettings.VerticalGridWidth,
                        _heatMapSettings.HorizontalZeroVisible,
                        _heatMapSettings.VerticalZeroVisible, _heatMapSettings.HorizontalZeroColor,
                        _heatMapSettings.VerticalZeroColor,
                        _heatMapSettings.HorizontalZeroWidth, _heatMapSettings.VerticalZeroWidth, ZoomXMin,
                        ZoomXMax, ZoomYMin,
                        ZoomYMax, _heatMapSettings.RecalTimes, _heatMapSettings.RecalMasses, ModelToViewX, ModelToViewY,
                        HeatMapSettings.SelectedFileIndex,
                        HeatMapSettings.HeatMapData.GetPeakLineWidth(HeatMapSettings.VisibleData),
                        HeatMapSettings.Positive, HeatMapSettings.Iresolution, HeatMapSettings.VisibleData,
                        HeatMapSettings.ZIndMin, HeatMapSettings.ZIndMax, HeatMapSettings.Resolution,
                        ViewerFormUtils.pointColor, ViewerFormUtils.pointSymbol, _heatMapSettings.Masses,
                        _heatMapSettings.Times, _heatMapSettings.ColorScale.GetColor, HeatMapSettings.HeatMapData, true,
                        HeatMapSettings.DiaInd, null);
                }
            }

            PaintOnGraphics(g, width, height);

            // Min and Abs handle the flipped y axis, so the rectangle is drawn from its top-left
            // corner whichever bound is larger.
            if (!double.IsNaN(_heatMapSettings.WindowXMin))
            {
                var x1 = ModelToViewX(_heatMapSettings.WindowXMin, width);
                var x2 = ModelToViewX(_heatMapSettings.WindowXMax, width);
                var y1 = ModelToViewY(_heatMapSettings.WindowYMin, height);
                var y2 = ModelToViewY(_heatMapSettings.WindowYMax, height);
                g.DrawRectangle(_windowPen, Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x1 - x2), Math.Abs(y1 - y2));
            }

            // The indicator is drawn only when all four corners are set.
            if (_indicatorX1 == -1 || _indicatorX2 == -1 || _indicatorY1 == -1 || _indicatorY2 == -1)
            {
                return;
            }
            g.SmoothingMode = SmoothingMode2.None;
            // Zoom, Select and DefineWindow show a filled box. Move shows two small circles, at
            // the press and drag points, joined by a line.
            switch (MouseMode)
            {
                case ZoomablePlaneMouseMode.Zoom:
                case ZoomablePlaneMouseMode.Select:
                case ZoomablePlaneMouseMode.DefineWindow:
                    g.FillRectangle(_indicatorBrush, MinIndicatorX, MinIndicatorY, DeltaIndicatorX, DeltaIndicatorY);
                    g.DrawRectangle(_indicatorPen, MinIndicatorX, MinIndicatorY, DeltaIndicatorX, DeltaIndicatorY);
                    break;
                case ZoomablePlaneMouseMode.Move:
                    g.DrawEllipse(_indicatorPen, _indicatorX1 - 2, _indicatorY1 - 2, 4, 4);
                    g.DrawEllipse(_indicatorPen, _indicatorX2 - 2, _indicatorY2 - 2, 4, 4);
                    g.DrawLine(_indicatorPen, _indicatorX1, _indicatorY1, _indicatorX2, _indicatorY2);
                    break;
            }
            g.SmoothingMode = SmoothingMode2.Default;
        }

        /// <summary>
        /// When features are shown, this adds one black rectangle per isotope of each selected
        /// feature. If the selected layer name lacks "mass" in any case, the position and width are
        /// divided by charge and shifted. For example, mass 1000, charge 2, iso 1: 1000 + 1.00235 -
        /// 0.2505875 = 1000.7517625, then /2 + 1.007276466583 = 501.383157716583, with width
        /// 0.2505875.
        /// </summary>
        private HeatMapData.HeatmapPaintObjects GetLocalPaintObjects()
        {
            var massActive = HeatMapSettings.SelectedRawFileLayer.ToLower().Contains("mass");
            var rtArray = _heatMapSettings.HeatMapData.GetMs1Rt(_heatMapSettings.SelectedFileIndex,
                _heatMapSettings.Positive);

            var ret = new HeatMapData.HeatmapPaintObjects();
            var settings = HeatMapSettings.TdHeatmapSettings;
            if (settings != null && settings.SelectedTdFeatures != null)
            {
                if (settings.ShowFeatures)
                {
                    foreach (var feature in settings.SelectedTdFeatures)
                    {
                        for(var iso = 0; iso < feature.IsotopeIntensities.Length; iso++)
                        {
                            var dataHeight = 0.501175;
                            var mass = feature.Mass + iso * 1.00235 - dataHeight / 2.0;
                            if (!massActive)
                            {
                                dataHeight /= feature.Charge;
                                mass = mass / feature.Charge + 1.007276466583;
                            }
                            // The rectangle's vertical extent is the feature's time span,
                            // positioned at RtEnd.
                            var w = feature.RtEnd - feature.RtStart;
                            var y = feature.RtEnd;
                            ret.AddRectangle(Color2.Black.ToArgb(), mass, y, dataHeight, w);
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Only the main bitmap is dropped; the overview bitmap is kept.
        /// </summary>
        public void InvalidateImage()
        {
            _backBuffer = null;
        }

        public void InvalidateOverview()
        {
            _overviewBackBuffer = null;
        }

        /// <summary>
        /// These normalise the two corners, so a drag in any direction gives a positive width and
        /// height.
        /// </summary>
        private int MinIndicatorX => Math.Min(_indicatorX1, _indicatorX2);
        private int MaxIndicatorX => Math.Max(_indicatorX1, _indicatorX2);
        private int DeltaIndicatorX => Math.Abs(_indicatorX1 - _indicatorX2);
        private int MinIndicatorY => Math.Min(_indicatorY1, _indicatorY2);
        private int MaxIndicatorY => Math.Max(_indicatorY1, _indicatorY2);
        private int DeltaIndicatorY => Math.Abs(_indicatorY1 - _indicatorY2);

        /// <summary>
        /// A null bitmap is rebuilt on the next paint that has a grid.
        /// </summary>
        private Bitmap2 _backBuffer;
        private Bitmap2 _overviewBackBuffer;
        private float _dpiScaleFactor;

        /// <summary>
        /// Clamps the drag point so a pan cannot move the view past the total range, since the
        /// shift is press minus drag. For example, with x zoom 100..200, total 0..1000 and width
        /// 500, X2 is held between X1 - 4000 and X1 + 500. That is a shift of -500 to 4000 pixels,
        /// which ends at 0..100 or 900..1000.
        /// </summary>
        private void MoveIntoRanges(int width, int height)
        {
            _indicatorX2 = Math.Min(_indicatorX2,
                (int)Math.Round(_indicatorX1 + (_zoomXMin - TotalXMin) * width / (_zoomXMax - _zoomXMin)));
            _indicatorX2 = Math.Max(_indicatorX2,
                (int)Math.Round(_indicatorX1 + (_zoomXMax - TotalXMax) * width / (_zoomXMax - _zoomXMin)));
            // The y limits mirror the x ones with Total and zoom swapped, because view y grows
            // downward.
            _indicatorY2 = Math.Min(_indicatorY2,
                (int)Math.Round(_indicatorY1 + (TotalYMax - _zoomYMax) * height / (_zoomYMax - _zoomYMin)));
            _indicatorY2 = Math.Max(_indicatorY2,
                (int)Math.Round(_indicatorY1 + (TotalYMin - _zoomYMin) * height / (_zoomYMax - _zoomYMin)));
        }

        /// <summary>
        /// Stores the window in the settings, which makes HasWindow true. OnPaint draws it with the
        /// crimson pen.
        /// </summary>
        public void DefineWindow(double minX, double maxX, double minY, double maxY)
        {
            _heatMapSettings.WindowXMax = maxX;
            _heatMapSettings.WindowXMin = minX;
            _heatMapSettings.WindowYMax = maxY;
            _heatMapSettings.WindowYMin = minY;
        }

        /// <summary>
        /// Raises the pan as a view pixel rectangle shifted by press minus drag. A drag 30 pixels
        /// to the right passes -30 and width - 30.
        /// </summary>
        private void FireMove(int width, int height)
        {
            var deltaX = _indicatorX1 - _indicatorX2;
            var deltaY = _indicatorY1 - _indicatorY2;
            var c = OnZoomChange;
            c?.Invoke(deltaX, width + deltaX, deltaY, height + deltaY, true);
        }

        /// <summary>
        /// A press and release within 2 pixels on both axes is ignored, unless MinIndicatorX is
        /// negative. After a double click all corners are -1, so the event goes out with -1 bounds.
        /// </summary>
        private void FireZoom(bool relativeToVisibleAxis)
        {
            if (OnZoomChange != null)
            {
                if (MinIndicatorX >= 0 && Math.Abs(MaxIndicatorX - MinIndicatorX) <= 2 &&
                    Math.Abs(MaxIndicatorY - MinIndicatorY) <= 2)
                {
                    return;
                }
                OnZoomChange(MinIndicatorX, MaxIndicatorX, MinIndicatorY, MaxIndicatorY, relativeToVisibleAxis);
            }
        }

        public override void OnMouseIsDown(BasicMouseEventArgs e)
        {
            var size = new Size2(100f, 100f);
            // A press inside the 100 by 100 top-right corner goes to the overview navigator
            // instead of starting a drag, with the press point relative to that corner.
            if (e.X > e.Width - size.Width && e.Y < size.Height)
            {
                OnMouseIsDownOverview((int)(e.X - e.Width + size.Width), e.Y, e.Width, e.Height);
            }
            else
            {
                // Both corners start equal, so HasMoved stays false until a drag.
                _indicatorX1 = e.X;
                _indicatorX2 = _indicatorX1;
                _indicatorY1 = e.Y;
                _indicatorY2 = _indicatorY1;
            }
        }

        /// <summary>
        /// Recomputes the overview geometry the same way PaintOnGraphics does and asks CalcWin for
        /// the window rectangle inside the 100 by 100 corner. A press inside that window starts a
        /// navigator drag. A press outside centres the window on the press point.
        /// </summary>
        private void OnMouseIsDownOverview(int x, int y, int width, int height)
        {
            var size = new Size2(100f, 100f);
            var overviewWidth = (int)Math.Round((TotalXMax - TotalXMin) / (ZoomXMax - ZoomXMin) * width);
            var overviewSize = new SizeI2(overviewWidth, overviewWidth);
            var overviewOffsetX = (int)Math.Round((_zoomXMin - TotalXMin) / (TotalXMax - TotalXMin) * overviewWidth);
            var overviewOffsetY = (int)Math.Round((TotalYMax - _zoomYMax) / (TotalYMax - TotalYMin) * overviewWidth);
            var overviewOffset = new RectangleI2(overviewOffsetX, overviewOffsetY, width, height);
            var totalAspectRatio = ((TotalYMax - TotalYMin) / (ZoomYMax - ZoomYMin)) * height /
                                   (((TotalXMax - TotalXMin) / (ZoomXMax - ZoomXMin) * width));
            var win = GraphUtil.CalcWin(
                size,
                overviewSize,
                overviewOffset,
                1.0f,
                (float)totalAspectRatio);
            if (win.Contains(x, y))
            {
                _navigatorData.Start(x, y, overviewOffset.X, overviewOffset.Y);
            }
            else
            {
                var tmpX = x - win.Width / 2.0f;
                var tmpY = y - win.Height / 2.0f;
                // Scales from the 100 pixel corner to overview pixels. For example, 30 in the
                // corner with overviewWidth 1600 gives 480.
                var x2 = (int)Math.Round(tmpX * overviewSize.Width / size.Width);
                var y2 = (int)Math.Round(tmpY * overviewSize.Height / size.Height);
                // Keeps the window inside the overview: x runs from 0 to overviewWidth - width,
                // and y is limited the same way with the height divided by the aspect ratio.
                x2 = (int)Math.Min(Math.Max(x2, 0.0), (overviewSize.Width - overviewOffset.Width));
                y2 = (int)Math.Min(Math.Max(y2, 0), overviewSize.Height - overviewOffset.Height / totalAspectRatio);
                // The window is centred on the press: its new offset is moved into view as a pan
                // by the difference, the vertical one scaled back from overview to view pixels.
                var deltaX = x2 - overviewOffsetX;
                var deltaY = (int)Math.Round((y2 - overviewOffsetY) * totalAspectRatio);
                OnZoomChange?.Invoke(deltaX, width + deltaX, deltaY, height + deltaY, true);
                invalidate();
            }
        }

        /// <summary>
        /// Ends a gesture. It resets the navigator and, if a press was recorded, acts on the mouse
        /// mode. It zooms to the box, pans, selects MS2 entries in the box (Control is passed as
        /// add) and notifies the settings, or stores a window. It then clears the corners so
        /// IsDragging turns false.
        /// </summary>
        public override void OnMouseIsUp(BasicMouseEventArgs e)
        {
            _navigatorData.Reset();
            if (_indicatorX1 == -1)
            {
                return;
            }
            switch (MouseMode)
            {
                case ZoomablePlaneMouseMode.Zoom:
                    FireZoom(true);
                    break;
                case ZoomablePlaneMouseMode.Move:
                    if (HasMoved())
                    {
                        FireMove(e.Width, e.Height);
                    }
                    break;
                case ZoomablePlaneMouseMode.Select:
                    if (HasMoved())
                    {
                        var alt = e.ControlPressed;
                        SelectMs2(MinIndicatorX, MaxIndicatorX, MaxIndicatorY, MinIndicatorY, alt, e.Width, e.Height, 0);
                        HeatMapSettings.Ms2SelectionChanged();
                    }
                    break;
                case ZoomablePlaneMouseMode.DefineWindow:
                    if (HasMoved())
                    {
                        // MaxIndicatorY gives the window's lower time, because view y grows
                        // downward.
                        DefineWindow(ViewToModelX(MinIndicatorX, e.Width), ViewToModelX(MaxIndicatorX, e.Width),
                            ViewToModelY(MaxIndicatorY, e.Height), ViewToModelY(MinIndicatorY, e.Height));
                    }
                    break;
            }
            _indicatorX1 = -1;
            _indicatorX2 = -1;
            _indicatorY1 = -1;
            _indicatorY2 = -1;
            Invalidate();
        }

        /// <summary>
        /// Reads a tab-separated file whose first line names the columns. If several columns are
        /// named mass or mass0, or time or time0 (in any case), the last one wins. Each later line
        /// is split the same way and its two cells are parsed as numbers. An empty first line
        /// returns without a message.
        /// </summary>
        internal void AddPointList(string name)
        {
            var reader = new StreamReader(name);
            var splitChars = new[] {'\t'};
            var line = reader.ReadLine();

            if (string.IsNullOrEmpty(line))
            {
                return;
            }

            var sp = line.Split(splitChars);
            var massInd = -1;
            var timeInd = -1;
            for (var i = 0; i < sp.Length; i++)
            {
                var s = sp[i].ToLower();
                if (s.Equals("mass") || s.Equals("mass0"))
                {
                    massInd = i;
                }
                if (s.Equals("time") || s.Equals("time0"))
                {
                    timeInd = i;
                }
            }

            if (massInd == -1)
            {
                MessageBox.Show(Resources.HeatMap_AddPointList_No_column_called__Mass__found_);
                return;
            }
            if (timeInd == -1)
            {
                MessageBox.Show(Resources.HeatMap_AddPointList_No_column_called__Time__found_);
                return;
            }

            var mass = new List<double>();
            var time = new List<double>();

            while ((line = reader.ReadLine()) != null)
            {
                var sp2 = line.Split(splitChars);
                var m = Parser.Double(sp2[massInd]);
                mass.Add(m);
                var t = Parser.Double(sp2[timeInd]);
                time.Add(t);
            }
            // Points are added only when at least one row was read, so an empty body leaves the
            // map unchanged.
            if (mass.Count > 0)
            {
                AddPoints(mass, time);
            }
            reader.Close();
        }

        /// <summary>
        /// Clicks in the bottom-left 100 by 100 area are ignored. In Move mode, a click without a
        /// drag pans by the click's offset from the view centre, clamped to the total range. Zoom
        /// and Select pick the MS2 entries near the click. DefineWindow first clears the window,
        /// then does the same pick.
        /// </summary>
        public override void OnMouseClick(BasicMouseEventArgs e)
        {
            var size = new Size2(100f, 100f);
            if (e.X < size.Width && e.Y > e.Height - size.Height)
            {
                return;
            }

            switch (MouseMode)
            {
                case ZoomablePlaneMouseMode.Move:
                    if (!HasMoved())
                    {
                        _indicatorX1 = e.X;
                        _indicatorX2 = e.Width / 2;
                        _indicatorY1 = e.Y;
                        _indicatorY2 = e.Height / 2;
                        MoveIntoRanges(e.Width, e.Height);
                        FireMove(e.Width, e.Height);
                        _indicatorX1 = -1;
                        _indicatorX2 = -1;
                        _indicatorY1 = -1;
                        _indicatorY2 = -1;
                        Invalidate();
                    }
                    break;
                case ZoomablePlaneMouseMode.Zoom:
                case ZoomablePlaneMouseMode.Select:
                    if (!HasMoved())
                    {
                        var alt = e.ControlPressed;
                        SelectMs2At(e.X, e.Y, alt, e.Width, e.Height, 0);
                        HeatMapSettings.Ms2SelectionChanged();
                    }
                    break;
                case ZoomablePlaneMouseMode.DefineWindow:
                    if (!HasMoved())
                    {
                        _heatMapSettings.WindowXMax = double.NaN;
                        _heatMapSettings.WindowXMin = double.NaN;
                        _heatMapSettings.WindowYMax = double.NaN;
                        _heatMapSettings.WindowYMin = double.NaN;

                        var alt = e.ControlPressed;
                        SelectMs2At(e.X, e.Y, alt, e.Width, e.Height, 0);
                        HeatMapSettings.Ms2SelectionChanged();
                        Invalidate();
                    }
                    break;
            }
        }

        /// <summary>
        /// Ignored in the bottom-left area and on the zoom buttons. Otherwise it clears the corners
        /// and fires a zoom with all bounds -1, relative to the full axis rather than the visible
        /// one.
        /// </summary>
        public override void OnMouseDoubleClick(BasicMouseEventArgs e)
        {
            var size = new Size2(100f, 100f);
            if (e.X < size.Width && e.Y > e.Height - size.Height)
            {
                return;
            }

            if (GraphUtil.MQHitsAZoomButton(e.X, e.Y, e.Width, e.Height, _dpiScaleFactor))
            {
                return;
            }

            _indicatorX1 = -1;
            _indicatorX2 = -1;
            _indicatorY1 = -1;
            _indicatorY2 = -1;
            FireZoom(false);
            Invalidate();
        }

        /// <summary>
        /// While the navigator is moving, the indicator fields are not touched. Otherwise the drag
        /// point is clamped to 0..width-1 and 0..height-1, and Move mode also clamps it to the pan
        /// limits.
        /// </summary>
        public override void OnMouseDragged(BasicMouseEventArgs e)
        {
            if (_navigatorData.IsMoving())
            {
                invalidate();
            }
            else
            {
                _indicatorX2 = e.X;
                _indicatorX2 = Math.Max(0, _indicatorX2);
                _indicatorX2 = Math.Min(e.Width - 1, _indicatorX2);
                _indicatorY2 = e.Y;
                _indicatorY2 = Math.Max(0, _indicatorY2);
                _indicatorY2 = Math.Min(e.Height - 1, _indicatorY2);
                if (MouseMode == ZoomablePlaneMouseMode.Move)
                {
                    MoveIntoRanges(e.Width, e.Height);
                }
                Invalidate();
            }
        }

        /// <summary>
        /// Clears the status text and hides the tooltip so nothing stale remains once the pointer
        /// is outside.
        /// </summary>
        public override void OnMouseLeave(EventArgs e)
        {
            if (_statusLabel != null)
            {
                _statusLabel.Text = null;
            }
            Invalidate();
            _toolTip?.Hide(Control);
        }

        /// <summary>
        /// Aborts any running fetch thread before the base disposal, so no fetch finishes into a
        /// disposed view.
        /// </summary>
        public override void Dispose(bool disposing)
        {
            if (_recalcValuesThread != null)
            {
                _recalcValuesThread.Abort();
                _recalcValuesThread = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// A linear mapping. For example, with zoom x 400..500 and width 1000, the value 425 maps
        /// to 250.
        /// </summary>
        private int ModelToViewX(double m, int width)
        {
            return (int)Math.Round((m - ZoomXMin) / (ZoomXMax - ZoomXMin) * width);
        }

        private int ModelToViewY(double t, int height)
        {
            // The scale is flipped so larger times sit higher. With zoom 0..60 and height 600, t =
            // 15 gives 150 and then 449. ZoomYMin lands on height - 1 and ZoomYMax on -1.
            var y = (int)Math.Round((t - ZoomYMin) / (ZoomYMax - ZoomYMin) * height);
            y = height - y - 1;
            return y;
        }

        /// <summary>
        /// Inverse of ModelToViewX apart from rounding: x 250 at width 1000 over 400..500 gives
        /// 425.
        /// </summary>
        private double ViewToModelX(int x, int width)
        {
            return ZoomXMin + x * (ZoomXMax - ZoomXMin) / width;
        }

        private double ViewToModelY(int y, int height)
        {
            // Undoes the flip first. With height 600 over 0..60, y = 449 becomes 150 and then 15.
            y = height - 1 - y;
            return ZoomYMin + y * (ZoomYMax - ZoomYMin) / height;
        }
    }
}
