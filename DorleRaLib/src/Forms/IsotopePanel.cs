namespace DorleRaLib.Forms
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;

    using BaseLib.Forms.Base;
    using BaseLib.Graphic;
    using BaseLibS.Graph;
    using BaseLibS.Graph.Base;
    using DorleRaLibS.Graph;
    using Utils.Num;

    public class IsotopePanel : BaseDrawControl
    {
        /// <summary>
        /// Color of the horizontal grid.
        /// </summary>
        public Color2 HorizontalGridColor { get; set; }

        /// <summary>
        /// Color of the vertical grid.
        /// </summary>
        public Color2 VerticalGridColor { get; set; }

        /// <summary>
        /// Width of lines of the horizontal grid.
        /// </summary>
        public int HorizontalGridWidth { get; set; }

        /// <summary>
        /// Width of lines of the vertical grid.
        /// </summary>
        public int VerticalGridWidth { get; set; }

        /// <summary>
        /// Color of the horizontal axis.
        /// </summary>
        public Color2 HorizontalZeroColor { get; set; }

        /// <summary>
        /// Color of the vertical axis (mz-axis).
        /// </summary>
        public Color2 VerticalZeroColor { get; set; }

        /// <summary>
        /// Width of the horizontal axis.
        /// </summary>
        public int HorizontalZeroWidth { get; set; }

        /// <summary>
        /// Width of the vertical axis.
        /// </summary>
        public int VerticalZeroWidth { get; set; }

        /// <summary>
        /// Whether the horizontal zero axis is visible.
        /// </summary>
        public bool HorizontalZeroVisible { get; set; }

        /// <summary>
        /// Whether the mz zero axis is visible.
        /// </summary>
        public bool VerticalZeroVisible { get; set; }

        /// <summary>
        /// Defines the display mode for lines of the horizontal grid (y tics).
        /// </summary>
        public GridType HorizontalGrid { get; set; }

        /// <summary>
        /// Defines the display mode for the lines of the vertical grid (x tics).
        /// </summary>
        public GridType VerticalGrid { get; set; }

        /// <summary>
        /// XMin to be displayed
        /// </summary>
        public double XMin { get; set; }

        /// <summary>
        /// XMax to be displayed.
        /// </summary>
        public double XMax { get; set; }

        /// <summary>
        /// YMin to be displayed
        /// </summary>
        public double YMin { get; set; }

        /// <summary>
        /// YMax to be displayed
        /// </summary>
        public double YMax { get; set; }

        /// <summary>
        /// Width used last time for caching.
        /// </summary>
        public int OldWidth { private get; set; }

        public IsotopeViewer IsotopePlot { private get; set; }

        /// <summary>
        /// With LinesPoints each column with a value also gets a small square.
        /// </summary>
        public SpectrumPlotStyle Style { get; set; }

        /// <summary>
        /// Initializes a new instance of the IsotopePanel class.
        /// </summary>
        public IsotopePanel()
        {
            // -1 never equals a real width, so the first paint always invalidates the viewer's
            // data.
            OldWidth = -1;
            this.Name = "MsSpectrumPanel";
        }

        /// <summary>
        /// Override Paint method.
        /// </summary>
        /// <param name="e">Paint event Arguments</param>
        protected override void OnPaint(PaintEventArgs e)
        {
            this.DoPaint(new CGraphics(e.Graphics));
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            this.DoPaintBackground(new CGraphics(e.Graphics));
        }

        /// <summary>
        /// Grid and zero axes are painted in the background pass so the profile drawn in OnPaint
        /// lies on top of them.
        /// </summary>
        public override void DoPaintBackground(IGraphics g)
        {
            var brush = new Brush2(GraphUtils.ToColor2(this.BackColor));
            g.FillRectangle(brush, 0, 0, this.Width, this.Height);
            if (IsotopePlot != null)
            {
                if (this.IsotopePlot.GetXTics() != null && this.VerticalGrid != GridType.Invisible)
                {
                    var gridPen = new Pen2(this.VerticalGridColor, this.VerticalGridWidth);
                    var xtics = this.IsotopePlot.GetXTics();
                    // Index 0 holds the major tics, drawn for any visible grid mode; index 1 holds
                    // the minor tics, drawn only in Grid mode.
                    foreach (var xtic in xtics[0])
                    {
                        var j = this.ModelToViewX(xtic);
                        g.DrawLine(gridPen, j, 0, j, this.Height - 1);
                    }

                    if (VerticalGrid == GridType.Grid)
                    {
                        foreach (var xtic in xtics[1])
                        {
                            var j = this.ModelToViewX(xtic);
                            g.DrawLine(gridPen, j, 0, j, this.Height - 1);
                        }
                    }
                }

                if (this.IsotopePlot.GetYTics() != null && this.HorizontalGrid != GridType.Invisible)
                {
                    var gridPen = new Pen2(this.HorizontalGridColor, this.HorizontalGridWidth);
                    var ytics = this.IsotopePlot.GetYTics();

                    foreach (var tic in ytics[0])
                    {
                        var j = this.ModelToViewY(tic, this.IsotopePlot.Logarithmic);
                        g.DrawLine(gridPen, 0, j, this.Width - 1, j);
                    }

                    if (HorizontalGrid == GridType.Grid)
                    {
                        foreach (var tic in ytics[1])
                        {
                            var j = this.ModelToViewY(tic, this.IsotopePlot.Logarithmic);
                            g.DrawLine(gridPen, 0, j, this.Width - 1, j);
                        }
                    }
                }

                if (this.HorizontalZeroVisible)
                {
                    // On a logarithmic scale zero is clamped, so this line sits at log10(0.0001),
                    // not at the bottom.
                    var j = this.ModelToViewY(0, this.IsotopePlot.Logarithmic);
                    g.DrawLine(new Pen2(this.HorizontalZeroColor, this.HorizontalZeroWidth), 0, j, this.Width - 1, j);
                }

                if (this.VerticalZeroVisible)
                {
                    var j = ModelToViewX(0);
                    g.DrawLine(new Pen2(this.VerticalZeroColor, this.VerticalZeroWidth), j, 0, j, this.Height - 1);
                }
            }
        }

        public override void DoPaint(IGraphics g)
        {
            try
            {
                if (!this.Visible)
                {
                    return;
                }

                if(this.IsotopePlot == null)
                {
                    return;
                }

                // Data is computed per pixel column, so a width change makes the cached data stale
                // and forces a reload.
                if (!this.Width.Equals(this.OldWidth))
                {
                    this.IsotopePlot.InvalidateData();
                    this.OldWidth = this.Width;
                }

                // While data is missing the viewer is asked for it and nothing is drawn; the panel
                // relies on being repainted once data arrives.
                if (this.IsotopePlot.Data == null)
                {
                    this.IsotopePlot.FireDataNeeded();
                    return;
                }

                var pen = new Pen2(Color2.Black);
                var plotData = this.IsotopePlot.Data;
                // Data holds the per-column minima at index 0 and maxima at index 1.
                this.PaintProfile(g, pen, plotData[0], plotData[1]);
            }
            catch (Exception ex)
            {
                // Shows the message and stack trace, then rethrows so the failure still
                // propagates.
                MessageBox.Show(ex.Message);
                MessageBox.Show(ex.StackTrace);
                throw;
            }
        }
        
        /// <summary>
        /// Indices in valids are pixel columns, so they are used directly as x coordinates.
        /// Consecutive minima are joined into a polyline, then each column with a spread gets a
        /// vertical bar from max to min.
        /// </summary>
        private void PaintLine(IGraphics g, Pen2 pen, IList<double> minVals, IList<double> maxVals, IList<int> valids)
        {
            for (var i = 0; i < valids.Count - 1; i++)
            {
                var vMin = minVals[valids[i]];
                var vMinNext = minVals[valids[i + 1]];

                // Connecting lines are skipped when the y range is empty, since the mapping would
                // divide by zero.
                if (this.YMin != this.YMax)
                {
                    var yMin = this.ModelToViewY(vMin, this.IsotopePlot.Logarithmic);
                    var yMinNext = this.ModelToViewY(vMinNext, this.IsotopePlot.Logarithmic);
                    g.DrawLine(pen, valids[i], yMin, valids[i + 1], yMinNext);
                }
            }

            foreach (var index in valids)
            {
                var vMax = maxVals[index];
                var vMin = minVals[index];

                var valMax = this.ModelToViewY(vMax, this.IsotopePlot.Logarithmic);
                var valMin = this.ModelToViewY(vMin, this.IsotopePlot.Logarithmic);

                if (Style == SpectrumPlotStyle.LinesPoints && vMax > 0)
                {
                    g.DrawRectangle(pen, index - 1, valMax - 1, 2, 2);
                }

                // Skips zero-length bars where min and max round to the same pixel.
                if (valMax != valMin)
                {
                    g.DrawLine(pen, index, valMax, index, valMin);
                }
            }

            // With no valid columns there are no end points to extend to the edges.
            if (valids.Count < 1)
            {
                return;
            }

            // When the first valid column sits on zero, the baseline is drawn out to the left edge
            // so the profile does not start mid-panel.
            if (valids[0] > 0 && minVals[valids[0]] == 0)
            {
                g.DrawLine(pen, 0, this.Height - 1, valids[0], this.Height - 1);
            }

            // Same for the right side when the last valid column is on zero.
            if (valids[valids.Count - 1] < this.Width - 1 && minVals[valids[valids.Count - 1]] == 0)
            {
                g.DrawLine(pen, valids[valids.Count - 1], this.Height - 1, this.Width, this.Height - 1);
            }
        }

        private void PaintProfile(IGraphics g, Pen2 pen, double[] minVals, IList<double> maxVals)
        {
            // Only columns whose minimum is a valid entry are drawn, so gaps in the data leave
            // gaps in the line.
            var valids = NumUtil.ValidEntries(minVals);
            this.PaintLine(g, pen, minVals, maxVals, valids);
        }

        /// <summary>
        /// Maps the model point to a point in the view (control) coordinate system (x value).
        /// </summary>
        /// <param name="val">Model x value.</param>
        /// <returns>Control coordinate x value.</returns>
        public int ModelToViewX(double val)
        {
            // Scales to 0..Width-1, so XMin hits the left pixel and XMax the right one. Example:
            // XMin 0, XMax 10, Width 101, val 5 gives 50.
            return (int)Math.Round((val - this.XMin) / (this.XMax - this.XMin) * (this.Width - 1));
        }

        /// <summary>
        /// Maps the model point to a point in the view (control) coordinate system (y value).
        /// </summary>
        /// <param name="t">Model y value.</param>
        /// <param name="logarithmic">Indicating whether we should plot logarithmically.</param>
        /// <returns>Control coordinate y value.</returns>
        public int ModelToViewY(double t, bool logarithmic)
        {
            // A NaN range maps every value to the top row instead of passing NaN into the int
            // cast.
            if(double.IsNaN(this.YMin) || double.IsNaN(this.YMax))
                { return 0; }

            if (logarithmic)
            {
                // Values at or below zero are clamped to 0.0001 before taking the log, so zero
                // intensity maps to -4 instead of negative infinity.
                t = Math.Log10(Math.Max(0.0001, t));
            }

            // YMin and YMax are compared in the same units as t, so with logarithmic on they must
            // already be log10 values. Example: YMin 0, YMax 4, Height 101, t 100 gives log 2, y =
            // 50.5, rounded to 50 (banker's rounding), result 50. YMin equal to YMax divides by
            // zero.
            int y = (int)Math.Round((t - this.YMin) / (this.YMax - this.YMin) * this.Height);
            // Flips the axis so larger values sit higher; YMin lands on Height - 1, the bottom
            // pixel row.
            return this.Height - y - 1;
        }
    }
}
