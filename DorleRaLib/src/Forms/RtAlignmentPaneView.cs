/*
 * Draws one pane of a retention-time alignment plot. The background pass fills the back colour,
 * then draws grid lines and zero lines from the tick arrays of the viewer assigned to
 * MsSpectrumPlot. The foreground pass draws either mass traces or a single profile in the chosen
 * style. When the viewer has no data yet, painting calls FireDataNeeded and draws nothing on that
 * pass. Data arrays are indexed by pixel column, so a change of width invalidates the viewer's
 * data. Model values become pixels through XMin/XMax and YMin/YMax.
 */
namespace DorleRaLib.Forms
{
    using BaseLibS.Graph;
    using BaseLibS.Graph.Base;
    using DorleRaLibS.Graph;

    public class RtAlignmentPaneView : BasicView
    {
        public Color2 HorizontalGridColor { get; set; }

        public Color2 VerticalGridColor { get; set; }

        public int HorizontalGridWidth { get; set; }

        public int VerticalGridWidth { get; set; }

        public Color2 HorizontalZeroColor { get; set; }

        public Color2 VerticalZeroColor { get; set; }

        public int HorizontalZeroWidth { get; set; }

        public int VerticalZeroWidth { get; set; }

        public bool HorizontalZeroVisible { get; set; }

        public bool VerticalZeroVisible { get; set; }

        public GridType HorizontalGrid { get; set; }

        public GridType VerticalGrid { get; set; }

        public double XMin { get; set; }

        public double XMax { get; set; }

        public double YMin { get; set; }

        public double YMax { get; set; }

        /// <summary>
        /// Starts at -1 in the constructor, so the first OnPaint always sees a width change and
        /// invalidates the viewer's data.
        /// </summary>
        public int OldWidth { private get; set; }

        /// <summary>
        /// While this is null, only the background fill is drawn and OnPaint returns without
        /// painting.
        /// </summary>
        public RtAlignmentViewer MsSpectrumPlot { private get; set; }

        private SpectrumPlotStyle style;

        private DorleRaLibS.Base.IRtAlignmentViewerData _data;

        public RtAlignmentPaneView(DorleRaLibS.Base.IRtAlignmentViewerData data)
          : base()
        {
            this.OldWidth = -1;
            this._data = data;
        }

        /// <summary>
        /// Setting a style invalidates the view, so the next paint uses the new style.
        /// </summary>
        public SpectrumPlotStyle Style
        {
            get
            {
                return this.style;
            }

            set
            {
                this.style = value;
                this.Invalidate();
            }
        }


        /// <summary>
        /// Grid and zero lines are drawn only once a viewer is assigned. For each axis, the first
        /// tick array is always drawn, and the second only when that grid is GridType.Both.
        /// </summary>
        public override void OnPaintBackground(IGraphics g, int width, int height)
        {
            Brush2 bg = new Brush2(this.BackColor);
            g.FillRectangle(bg, 0, 0, width, height);

            if (this.MsSpectrumPlot != null)
            {
                if (this.MsSpectrumPlot.GetXTics() != null && this.VerticalGrid != GridType.None)
                {
                    Pen2 pen = new Pen2(this.VerticalGridColor, this.VerticalGridWidth);

                    double[][] xtics = this.MsSpectrumPlot.GetXTics();
                    foreach (double f in xtics[0])
                    {
                        int x = this.ModelToViewX(f, width);
                        g.DrawLine(pen, x, 0, x, height - 1);
                    }

                    if (this.VerticalGrid == GridType.Both)
                    {
                        foreach (var v in xtics[1])
                        {
                            int x = this.ModelToViewX(v, width);
                            g.DrawLine(pen, x, 0, x, height - 1);
                        }
                    }
                }

                if (this.MsSpectrumPlot.GetYTics() != null && this.HorizontalGrid != GridType.None)
                {
                    Pen2 pen = new Pen2(this.HorizontalGridColor, this.HorizontalGridWidth);

                    double[][] ytics = this.MsSpectrumPlot.GetYTics();

                    foreach (double val in ytics[0])
                    {
                        int y = this.ModelToViewY(val, this.MsSpectrumPlot.Logarithmic, height);
                        g.DrawLine(pen, 0, y, width - 1, y);
                    }

                    if (this.HorizontalGrid == GridType.Both)
                    {
                        foreach (double d in ytics[1])
                        {
                            int y = this.ModelToViewY(d, this.MsSpectrumPlot.Logarithmic, height);
                            g.DrawLine(pen, 0, y, width - 1, y);
                        }
                    }
                }

                // In log mode, ModelToViewY clamps 0 up to 1, whose log is 0, so this line lands
                // where the value 1 would.
                if (this.HorizontalZeroVisible)
                {
                    int y = this.ModelToViewY(0, this.MsSpectrumPlot.Logarithmic, height);
                    g.DrawLine(new Pen2(this.HorizontalZeroColor, this.HorizontalZeroWidth), 0, y, width - 1, y);
                }

                if (this.VerticalZeroVisible)
                {
                    int x = this.ModelToViewX(0, width);
                    g.DrawLine(new Pen2(this.VerticalZeroColor, this.VerticalZeroWidth), x, 0, x, height - 1);
                }
            }
        }


        /// <summary>
        /// Returns early when hidden or without a viewer. A data request in either branch leaves
        /// the pane blank for this pass.
        /// </summary>
        public override void OnPaint(IGraphics g, int width, int height)
        {
            if (!this.Visible)
            {
                return;
            }

            if (this.MsSpectrumPlot == null)
            {
                return;
            }

            if (width != this.OldWidth)
            {
                this.MsSpectrumPlot.InvalidateData();
                this.OldWidth = width;
            }

            // Trace mode returns here, so Data and the single-profile path are not used while
            // ShowMassTraces is set.
            if (this.MsSpectrumPlot.ShowMassTraces)
            {
                if (this.MsSpectrumPlot.Values == null)
                {
                    this.MsSpectrumPlot.FireDataNeeded();
                }
                else
                {
                    double[,] values = this.MsSpectrumPlot.Values;
                    this.PaintTraces(g, values, width, height);
                }

                return;
            }

            if (this.MsSpectrumPlot.Data == null)
            {
                this.MsSpectrumPlot.FireDataNeeded();
            }
            else
            {
                Pen2 pen = new Pen2(Color2.Black);
                double[][] data = this.MsSpectrumPlot.Data;
                // The first array serves as the lower value per column and the second as the upper
                // value.
                this.PaintProfile(g, pen, data[0], data[1], width, height);
            }
        }


        /// <summary>
        /// Rows of traces are columns of the pane and columns are separate traces. Each trace is
        /// copied into its own array and drawn with the colour at the same index.
        /// </summary>
        private void PaintTraces(IGraphics g, double[,] traces, int width, int height)
        {
            for (int tNr = 0; tNr < traces.GetLength(1); tNr++)
            {
                double[] vals = new double[traces.GetLength(0)];

                for (int i = 0; i < vals.Length; i++)
                {
                    vals[i] = traces[i, tNr];
                }

                // The colour list is fetched again for every trace and must hold at least as many
                // entries as there are trace columns.
                var colors = this._data.GetMassTraceColors(DorleRaLibS.Data.VisibleData.Targets);
                Pen2 pen = new Pen2(colors[tNr]);
                // The same array is passed as both minimum and maximum, so PaintLine draws no
                // vertical span segments for traces.
                this.PaintProfile(g, pen, vals, vals, width, height);
            }
        }


        /// <summary>
        /// Runs in three steps. It joins consecutive valid columns at their minimum values, draws a
        /// vertical span from maximum to minimum in each column, then extends a zero baseline to
        /// the edges.
        /// </summary>
        private void PaintLine(IGraphics g, Pen2 pen, System.Collections.Generic.IList<double> minVals, System.Collections.Generic.IList<double> maxVals, System.Collections.Generic.IList<int> valids, int width, int height)
        {
            for (int i = 0; i < valids.Count - 1; i++)
            {
                double val = minVals[valids[i]];
                double val2 = minVals[valids[i + 1]];

                // With equal Y bounds the mapping would divide by zero, so the connecting segments
                // are skipped.
                if (this.YMin != this.YMax)
                {
                    int y = this.ModelToViewY(val, this.MsSpectrumPlot.Logarithmic, height);
                    int y2 = this.ModelToViewY(val2, this.MsSpectrumPlot.Logarithmic, height);
                    g.DrawLine(pen, valids[i], y, valids[i + 1], y2);
                }
            }

            foreach (int x in valids)
            {
                double val = maxVals[x];
                double val2 = minVals[x];

                int y = this.ModelToViewY(val, this.MsSpectrumPlot.Logarithmic, height);
                int y2 = this.ModelToViewY(val2, this.MsSpectrumPlot.Logarithmic, height);

                // Skips spans that round to a single row, for example when min equals max.
                if (y != y2)
                {
                    g.DrawLine(pen, x, y, x, y2);
                }
            }

            // Guards the indexing of valids[0] below. The two loops above already do nothing on an
            // empty list.
            if (valids.Count < 1)
            {
                return;
            }

            // When the first valid column is right of the left edge and sits at zero, the bottom
            // row is drawn from x = 0 up to it.
            if (valids[0] > 0 && minVals[valids[0]] == 0)
            {
                g.DrawLine(pen, 0, height - 1, valids[0], height - 1);
            }

            // Likewise from the last valid column out to the right edge.
            if (valids[valids.Count - 1] < width - 1 && minVals[valids[valids.Count - 1]] == 0)
            {
                g.DrawLine(pen, valids[valids.Count - 1], height - 1, width, height - 1);
            }
        }


        /// <summary>
        /// Marks each valid column with a small diagonal cross reaching 2 pixels from the point in
        /// each direction.
        /// </summary>
        private void PaintPoints(IGraphics g, Pen2 pen, System.Collections.Generic.IList<double> maxVals, System.Collections.Generic.IEnumerable<int> valids, int height)
        {
            foreach (int x in valids)
            {
                double val = maxVals[x];
                int y = this.ModelToViewY(val, this.MsSpectrumPlot.Logarithmic, height);
                g.DrawLine(pen, x + 2, y + 2, x - 2, y - 2);
                g.DrawLine(pen, x + 2, y - 2, x - 2, y + 2);
            }
        }


        /// <summary>
        /// Draws a vertical stick from the mapped maximum down to the bottom row.
        /// </summary>
        private void PaintSticks(IGraphics g, Pen2 pen, System.Collections.Generic.IList<double> maxVals, System.Collections.Generic.IEnumerable<int> valids, int height)
        {
            foreach (int x in valids)
            {
                double val = maxVals[x];
                int y = this.ModelToViewY(val, this.MsSpectrumPlot.Logarithmic, height);
                g.DrawLine(pen, x, y, x, height - 1);
            }
        }

        /// <summary>
        /// The indices from ValidEntries serve both as array positions and as x pixel coordinates.
        /// LinePoint draws the line first and then the crosses on top.
        /// </summary>
        private void PaintProfile(IGraphics g, Pen2 pen, double[] minVals, System.Collections.Generic.IList<double> maxVals, int width, int height)
        {
            int[] valids = Utils.Num.NumUtil.ValidEntries(minVals);

            if (this.style == SpectrumPlotStyle.Line || this.style == SpectrumPlotStyle.LinePoint)
            {
                this.PaintLine(g, pen, minVals, maxVals, valids, width, height);
            }

            if (this.style == SpectrumPlotStyle.LinePoint)
            {
                this.PaintPoints(g, pen, maxVals, valids, height);
            }

            if (this.style == SpectrumPlotStyle.Sticks)
            {
                this.PaintSticks(g, pen, maxVals, valids, height);
            }
        }


        /// <summary>
        /// Scales linearly onto columns 0 to width-1. Example: XMin 0, XMax 10, width 101, val 5
        /// gives round(0.5 × 100) = 50.
        /// </summary>
        public int ModelToViewX(double val, int width)
        {
            return (int)System.Math.Round((val - this.XMin) / (this.XMax - this.XMin) * (width - 1));
        }


        /// <summary>
        /// NaN bounds map every value to row 0. In log mode t becomes its natural log, with values
        /// below 1 clamped to 0. YMin/YMax are used unchanged, so they must be in the same log
        /// units. Example: YMin 0, YMax 100, height 200, t 50 gives val = round(0.5 × 200) = 100
        /// and row 200 − 100 − 1 = 99. t = 0 gives row 199, the bottom row.
        /// </summary>
        public int ModelToViewY(double t, bool logarithmic, int height)
        {
            if (double.IsNaN(this.YMin) || (double.IsNaN(this.YMax)))
            {
                return 0;
            }

            if (logarithmic)
            {
                t = System.Math.Log(System.Math.Max(1, t));
            }

            int val = (int)System.Math.Round((t - this.YMin) / (this.YMax - this.YMin) * height);
            return height - val - 1;
        }
    }
}
