/*
 * Draws a small heat-map preview of one run, chosen by RunIndex, taking window bounds, colour
 * scale, blur and display options from the shared settings. Painting happens in two stages. While
 * the value grid is null, a paint starts a worker thread that fills the grid from a per-file cache
 * or from the data source, then marshals an Invalidate back to the UI thread. The next paint
 * renders the grid into a cached bitmap and draws it with trace overlays. A size change drops the
 * grid and the cache, so they are rebuilt at the new size.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using BaseLib.Forms;
using BaseLib.Graphic;
using DorleRaLibS.Graph;
using BaseLib.Forms.Base;
using BaseLibS.Graph;

namespace DorleRaLib.Forms
{
    public class SmallMapControl : Control
    {
        private IHeatMapData _heatMapData;
        private IHeatMapSettings _heatMapSettings;

        /// <summary>
        /// Intensity grid for the current size; null means it must be computed again.
        /// </summary>
        private double[,] values;
        protected Bitmap2 backBuffer;
        /// <summary>
        /// True while the bitmap is being built, so InvalidateImage called from the worker thread
        /// leaves backBuffer alone during that time.
        /// </summary>
        private bool lockBackBuffer = false;

        private Thread recalcValuesThread;
        /// <summary>
        /// Grids keyed by the run's raw file path. Each grid was computed for one control size,
        /// which is why the whole dictionary is replaced on resize.
        /// </summary>
        private Dictionary<string, double[,]> valuesBuffer = new Dictionary<string, double[,]>();

        /// <summary>
        /// Starting at -1 means the first paint always counts as a size change.
        /// </summary>
        private int prevWidth = -1;
        private int prevHeight = -1;

        public int RunIndex { get; set; }

        public SmallMapControl(IHeatMapSettings heatMapSettings, IHeatMapData heatMapData)
        {
            _heatMapSettings = heatMapSettings;
            _heatMapData = heatMapData;
        }

        // Use the settings and data from main control
        private double ZoomXMin => _heatMapSettings.WindowXMin;
        private double ZoomXMax => _heatMapSettings.WindowXMax;
        private double ZoomYMin => _heatMapSettings.WindowYMin;
        private double ZoomYMax => _heatMapSettings.WindowYMax;
        private ColorScale ColorScale => _heatMapSettings.ColorScale;
        private int Blur => _heatMapSettings.Blur;

        /// <summary>
        /// The public DoPaint lets other graphics targets render at a chosen size; the control
        /// passes its own Width and Height.
        /// </summary>
        protected sealed override void OnPaint(PaintEventArgs e) => 
            DoPaint(new CGraphics(e.Graphics), Width, Height);

        public void DoPaint(IGraphics g, int width, int height)
        {
            if (!Visible) return;

            Brush2 brush = new Brush2(ForeColor.ToColor2());

            if (IsInitialized())
            {
                g.DrawString("Loading...", Font.ToFont2(), brush, width / 2 - 20, height / 2 - 10);
            }

            // don't try to draw image if not initialized
            if (!IsInitialized())
            {
                return;
            }

            // The grid was computed for the old size. For example, going from 200×100 to 250×100
            // discards the grid and every cached grid.
            if (width != prevWidth || height != prevHeight)
            {
                InvalidateData(true);
            }
            prevHeight = height;
            prevWidth = width;

            // Nothing is drawn on this pass. The worker's Invalidate triggers the next paint,
            // which then builds the bitmap.
            if (ValuesNeedRecalc())
            {
                RecalcValues();
                return;
            }

            if (backBuffer == null)
            {
                lockBackBuffer = true;
                // The colour scale is adjusted to the current grid before ColorScale.GetColor is
                // used for the pixels.
                ColorScale.Adjust(values);
                backBuffer = ViewerFormUtils.PaintOnBackBuffer(
                    width, height,
                    values,
                    _heatMapSettings.XTics, _heatMapSettings.YTics,
                    _heatMapSettings.HorizontalGrid, _heatMapSettings.VerticalGrid,
                    _heatMapSettings.HorizontalGridColor, _heatMapSettings.VerticalGridColor,
                    _heatMapSettings.HorizontalGridWidth, _heatMapSettings.VerticalGridWidth,
                    _heatMapSettings.HorizontalZeroVisible, _heatMapSettings.VerticalZeroVisible,
                    _heatMapSettings.HorizontalZeroColor, _heatMapSettings.VerticalZeroColor,
                    _heatMapSettings.HorizontalZeroWidth, _heatMapSettings.VerticalZeroWidth,
                    ZoomXMin, ZoomXMax, ZoomYMin, ZoomYMax,
                    _heatMapSettings.RecalTimes, _heatMapSettings.RecalMasses,
                    ModelToViewX, ModelToViewY,
                    RunIndex,
                    _heatMapSettings.PeakLineWidthMulti, _heatMapSettings.Positive,
                    _heatMapSettings.Iresolution,
                    _heatMapSettings.MultiMapVisibleData,
                    _heatMapSettings.ZIndMin, _heatMapSettings.ZIndMax,
                    _heatMapSettings.Resolution,
                    ViewerFormUtils.pointColor,
                    ViewerFormUtils.pointSymbol,
                    _heatMapSettings.Masses, _heatMapSettings.Times,
                    ColorScale.GetColor, _heatMapData, false, _heatMapSettings.DiaInd, null);
                lockBackBuffer = false;
            }

            PaintOnGraphics(g, width, height);
        }

        /// <summary>
        /// Draws the cached bitmap unscaled. When ShowTracesMs is set, it also draws a red
        /// horizontal line at the retention time of the selected MS1 scan (only if this map shows
        /// the selected file) and a vertical line for each mass trace in that trace's colour.
        /// </summary>
        protected void PaintOnGraphics(IGraphics g, int width, int height)
        {
            if (backBuffer == null) return;
            try
            {
                g.DrawImageUnscaled(backBuffer, 0, 0);
            }
            catch (System.Exception)
            {
                // If drawing the bitmap throws, the trace overlays are skipped as well.
                return;
            }

            // traces
            if (_heatMapSettings.ShowTracesMs)
            {
                if (RunIndex == _heatMapSettings.SelectedFileIndex)
                {
                    // draw current ms line
                    int ms = _heatMapSettings.SelectedMs1Index;
                    if (ms >= 0)
                    {
                        double retTime = _heatMapData.GetMs1Rt(_heatMapSettings.SelectedFileIndex, _heatMapSettings.Positive, ms);
                        int y = ModelToViewY(retTime, height);
                        // A negative y means the retention time maps above the top row, so that
                        // line is not drawn.
                        if (y >= 0)
                        {
                            g.DrawLine(Pens2.Red, 0, y, width, y);
                        }
                    }
                }

                // draw masstraces
                var m = _heatMapData.GetMassTraces(_heatMapSettings.MultiMapVisibleData);
                var c = _heatMapData.GetMassTraceColors(_heatMapSettings.MultiMapVisibleData);
                for (int i = 0; i < m.Count; i++)
                {
                    double mass = m[i];
                    Color2 color = c[i];
                    Pen2 pen = new Pen2(color);
                    int x = ModelToViewX(mass, width);
                    g.DrawLine(pen, x, 0, x, height);
                }
            }
        }

        protected void RecalcValues()
        {
            // Starting a new worker replaces the previous one, so only one recalculation runs at a
            // time.
            recalcValuesThread?.Abort();
            recalcValuesThread = new Thread(RecalcValuesImpl);
            recalcValuesThread.Start();
        }

        protected void RecalcValuesImpl()
        {
            // If the run is not yet processed, the method returns, values stays null, and the next
            // paint tries again.
            if (!_heatMapData.IsProcessed1(RunIndex, _heatMapSettings.Positive) || valuesBuffer == null) return;

            // A cache hit skips GetValuesAt entirely. A null result is never cached.
            if (valuesBuffer.ContainsKey(_heatMapData.GetRawFilePath(RunIndex)))
            {
                values = valuesBuffer[_heatMapData.GetRawFilePath(RunIndex)];
            }
            else
            {
                // The grid is requested at the control's own Width and Height, not at the width
                // and height passed to DoPaint.
                values = _heatMapData.GetValuesAt(
                    Width, Height,
                    ZoomXMin, ZoomXMax, ZoomYMin, ZoomYMax,
                    Blur,
                    _heatMapSettings.RecalMasses, _heatMapSettings.RecalTimes,
                    _heatMapSettings.ReadCentroids(_heatMapSettings.MultiMapVisibleData),
                    RunIndex,
                    _heatMapSettings.Positive, _heatMapSettings.Iresolution,
                    _heatMapSettings.MultiMapVisibleData, _heatMapSettings.ZIndMin, _heatMapSettings.ZIndMax,
                    _heatMapSettings.Resolution,
                    _heatMapSettings.Wmodel.BasicParams.UseDotNetCore, _heatMapSettings.DiaInd);
                if (values != null) valuesBuffer[_heatMapData.GetRawFilePath(RunIndex)] = values;
            }

            // The bitmap is cleared so it is rebuilt from the new grid. The repaint goes through
            // Invoke because this runs on the worker thread.
            InvalidateImage();
            Invoke(new Action(() => Invalidate(true)));
        }

        public virtual void InvalidateImage()
        {
            // While DoPaint is building the bitmap, the request is ignored.
            if (!lockBackBuffer) backBuffer = null;
        }

        /// <summary>
        /// With deleteBuffer false, the cache is kept, so the next calculation can reuse a grid
        /// stored for the same raw file path.
        /// </summary>
        public void InvalidateData(bool deleteBuffer)
        {
            values = null;
            if (deleteBuffer)
            {
                valuesBuffer = new Dictionary<string, double[,]>();
            }
        }

        private bool IsInitialized() => _heatMapData.IsInitialized();

        private bool ValuesNeedRecalc() => values == null;

        protected override void Dispose(bool disposing)
        {
            if (recalcValuesThread != null)
            {
                recalcValuesThread.Abort();
                recalcValuesThread = null;
            }

            base.Dispose(disposing);
        }

        private int ModelToViewX(double m, int width)
        {
            // A linear map from the model window to pixels. For example, with XMin 400, XMax 1400
            // and width 500, mass 900 gives 0.5 × 500 = 250.
            return (int)Math.Round(((m - ZoomXMin) / (ZoomXMax - ZoomXMin)) * width);
        }

        private int ModelToViewY(double t, int height)
        {
            // The y axis is flipped. With height 100, t = ZoomYMin gives y = 0 and returns 99 (the
            // bottom row), while t = ZoomYMax gives y = 100 and returns -1.
            int y = (int)Math.Round(((t - ZoomYMin) / (ZoomYMax - ZoomYMin)) * height);
            return height - y - 1;
        }

        private double ViewToModelX(int x, int width)
        {
            // The inverse of ModelToViewX, without rounding.
            return ZoomXMin + ((x) * (ZoomXMax - ZoomXMin)) / width;
        }

        private double ViewToModelY(int y, int height)
        {
            // This undoes the flip from ModelToViewY, so row height - 1 maps back to ZoomYMin.
            y = height - 1 - y;
            return ZoomYMin + ((y) * (ZoomYMax - ZoomYMin)) / height;
        }
    }
}
