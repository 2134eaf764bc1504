// Stand-in for the outside library's numeric plot axis: a BasicView that draws the axis line, tics, numbers and
// title for its zoomed (or, as an overview, its total) range and lets the mouse zoom and move that range.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using BaseLib.Forms.Base;
using BaseLibS.Graph;
using BaseLibS.Graph.Axis;
using BaseLibS.Graph.Base;

namespace BaseLib.Forms {
    /// <summary>Raised with the new zoomed range when the user (or a zoom command) changes it.</summary>
    public delegate void ZoomChangeHandler(object sender, double min, double max);

    public class NumericAxisView : BasicView {
        public string Text { get; set; } = "";
        /// <summary>The fonts of the numbers and of the title; the view's own font until a caller sets them.</summary>
        public Font2 numbersFont;
        public Font2 labelFont;
        public AxisPositioning Positioning { get; set; } = AxisPositioning.Bottom;
        /// <summary>For a vertical axis: larger values upwards.</summary>
        public bool Reverse { get; set; }
        public AxisZoomType ZoomType { get; set; } = AxisZoomType.Selectable;
        public AxisMouseMode MouseMode { get; set; } = AxisMouseMode.Zoom;
        /// <summary>A right click asks the user for the zoomed range.</summary>
        public bool Configurable { get; set; }
        public bool IsLogarithmic { get; set; }
        /// <summary>A value marked by a line across the axis; NaN for none.</summary>
        public double ZeroPoint { get; set; } = double.NaN;
        public double TotalMin { get; set; } = double.NaN;
        public double TotalMax { get; set; } = double.NaN;
        public double ZoomMin { get; set; } = double.NaN;
        public double ZoomMax { get; set; } = double.NaN;
        public float LineWidth { get; set; } = 1;
        public int MajorTickLength { get; set; } = 6;
        public float MajorTickLineWidth { get; set; } = 1;
        public int MinorTickLength { get; set; } = 3;
        public float MinorTickLineWidth { get; set; } = 1;

        public event ZoomChangeHandler OnZoomChange;

        private int dragStart = -1;
        private int dragEnd = -1;
        private double dragZoomMin, dragZoomMax;

        public bool Zoomable => ZoomType != AxisZoomType.Numbers;

        private bool Horizontal => Positioning == AxisPositioning.Top || Positioning == AxisPositioning.Bottom;
        private bool Overview => ZoomType == AxisZoomType.ContinuousView;
        private double ShownMin => Overview ? TotalMin : ZoomMin;
        private double ShownMax => Overview ? TotalMax : ZoomMax;

        public NumericAxisView() {
            numbersFont = labelFont = Font;
        }

        public BasicControl CreateControl() => BasicControl.CreateControl(this);

        /// <summary>The number of pixels along the axis.</summary>
        public int GetLength(int width, int height) => Horizontal ? width : height;

        private double Scale(double x) => IsLogarithmic ? Math.Log10(Math.Max(x, double.Epsilon)) : x;
        private double Unscale(double x) => IsLogarithmic ? Math.Pow(10, x) : x;

        /// <summary>Pixel position of a value along the axis, for the shown range.</summary>
        public float ModelToView(double x, int length) {
            double min = Scale(ShownMin), max = Scale(ShownMax);
            double f = max > min ? (Scale(x) - min) / (max - min) : 0;
            if (Reverse) {
                f = 1 - f;
            }
            return (float) (f * length);
        }

        /// <summary>The value at a pixel position along the axis, for the shown range.</summary>
        public double ViewToModel(double pos, int length) {
            double f = length > 0 ? pos / length : 0;
            if (Reverse) {
                f = 1 - f;
            }
            double min = Scale(ShownMin), max = Scale(ShownMax);
            return Unscale(min + f * (max - min));
        }

        /// <summary>Row 0 the major tic values, row 1 the minor ones, within the shown range.</summary>
        public double[][] GetTics(int width, int height) {
            double min = ShownMin, max = ShownMax;
            if (double.IsNaN(min) || double.IsNaN(max) || max <= min) {
                return new[] { new double[0], new double[0] };
            }
            if (IsLogarithmic && min > 0) {
                var major = new List<double>();
                var minor = new List<double>();
                for (int e = (int) Math.Floor(Math.Log10(min)); e <= (int) Math.Ceiling(Math.Log10(max)); e++) {
                    for (int k = 1; k < 10; k++) {
                        double v = k * Math.Pow(10, e);
                        if (v >= min && v <= max) {
                            (k == 1 ? major : minor).Add(v);
                        }
                    }
                }
                return new[] { major.ToArray(), minor.ToArray() };
            }
            int length = Math.Max(GetLength(width, height), 1);
            double step = NiceStep((max - min) / Math.Max(1, length / 70.0));
            double minorStep = step / 5;
            return new[] { Steps(min, max, step), Steps(min, max, minorStep, step) };
        }

        private static double NiceStep(double raw) {
            double p = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double m = raw / p;
            return (m <= 1 ? 1 : m <= 2 ? 2 : m <= 5 ? 5 : 10) * p;
        }

        private static double[] Steps(double min, double max, double step, double skip = 0) {
            var result = new List<double>();
            for (long i = (long) Math.Ceiling(min / step); i * step <= max; i++) {
                double v = i * step;
                if (skip > 0 && Math.Abs(v / skip - Math.Round(v / skip)) < 1e-6) {
                    continue;
                }
                result.Add(v);
            }
            return result.ToArray();
        }

        public override void OnPaint(IGraphics g, int width, int height) {
            int length = GetLength(width, height);
            int depth = Horizontal ? height : width;
            var pen = new Pen2(ForeColor, LineWidth);
            var brush = new Brush2(ForeColor);
            Font2 nf = numbersFont ?? Font;
            Font2 lf = labelFont ?? Font;
            // The axis line lies on the edge towards the plot.
            float edge = Positioning == AxisPositioning.Bottom || Positioning == AxisPositioning.Right ? 0 : depth - 1;
            float dir = edge == 0 ? 1 : -1;
            Line(g, pen, 0, edge, length, edge);
            if (Overview && !double.IsNaN(ZoomMin) && !double.IsNaN(ZoomMax)) {
                float z1 = ModelToView(ZoomMin, length), z2 = ModelToView(ZoomMax, length);
                Rect(g, new Brush2(Color2.LightGray), Math.Min(z1, z2), edge == 0 ? 0 : depth - MajorTickLength, Math.Abs(z2 - z1), MajorTickLength);
            }
            double[][] tics = GetTics(width, height);
            foreach (double t in tics[1]) {
                float p = ModelToView(t, length);
                Line(g, new Pen2(ForeColor, MinorTickLineWidth), p, edge, p, edge + dir * MinorTickLength);
            }
            foreach (double t in tics[0]) {
                float p = ModelToView(t, length);
                Line(g, new Pen2(ForeColor, MajorTickLineWidth), p, edge, p, edge + dir * MajorTickLength);
                string s = t.ToString("G6", CultureInfo.InvariantCulture);
                Size2 size = g.MeasureString(s, nf);
                float off = MajorTickLength + 1;
                if (Horizontal) {
                    g.DrawString(s, nf, brush, p - size.Width / 2, edge == 0 ? off : depth - off - size.Height);
                } else {
                    g.DrawString(s, nf, brush, edge == 0 ? off : depth - off - size.Width, p - size.Height / 2);
                }
            }
            if (!double.IsNaN(ZeroPoint) && ZeroPoint >= ShownMin && ZeroPoint <= ShownMax) {
                float p = ModelToView(ZeroPoint, length);
                Line(g, pen, p, 0, p, depth);
            }
            if (!string.IsNullOrEmpty(Text)) {
                Size2 size = g.MeasureString(Text, lf);
                if (Horizontal) {
                    g.DrawString(Text, lf, brush, (length - size.Width) / 2, edge == 0 ? depth - size.Height : 0);
                } else {
                    g.DrawString(Text, lf, brush, edge == 0 ? Math.Max(0, depth - size.Width) : 0, 0);
                }
            }
            if (dragStart >= 0 && dragEnd >= 0 && IsSelecting) {
                Rect(g, new Brush2(Color2.FromArgb(80, 0, 0, 255)), Math.Min(dragStart, dragEnd), 0, Math.Abs(dragEnd - dragStart), depth);
            }
        }

        private void Line(IGraphics g, Pen2 pen, float along1, float across1, float along2, float across2) {
            if (Horizontal) {
                g.DrawLine(pen, along1, across1, along2, across2);
            } else {
                g.DrawLine(pen, across1, along1, across2, along2);
            }
        }

        private void Rect(IGraphics g, Brush2 brush, float along, float across, float alongSize, float acrossSize) {
            if (Horizontal) {
                g.FillRectangle(brush, along, across, alongSize, acrossSize);
            } else {
                g.FillRectangle(brush, across, along, acrossSize, alongSize);
            }
        }

        private bool IsSelecting => ZoomType == AxisZoomType.Selectable || ZoomType == AxisZoomType.ContinuousView ||
                                    ZoomType == AxisZoomType.Both && MouseMode == AxisMouseMode.Zoom;

        private bool IsMoving => ZoomType == AxisZoomType.Draggable || ZoomType == AxisZoomType.Both && MouseMode == AxisMouseMode.Move;

        public override void OnMouseIsDown(BasicMouseEventArgs e) {
            if (!Zoomable || !e.IsMainButton) {
                return;
            }
            dragStart = dragEnd = Horizontal ? e.X : e.Y;
            dragZoomMin = ZoomMin;
            dragZoomMax = ZoomMax;
        }

        public override void OnMouseDragged(BasicMouseEventArgs e) {
            if (dragStart < 0) {
                return;
            }
            dragEnd = Horizontal ? e.X : e.Y;
            if (IsMoving) {
                int length = GetLength(e.Width, e.Height);
                double shift = ViewToModel(dragStart, length) - ViewToModel(dragEnd, length);
                SetZoomClamped(dragZoomMin + shift, dragZoomMax + shift, dragZoomMax - dragZoomMin);
                Fire();
            }
            Invalidate();
        }

        public override void OnMouseIsUp(BasicMouseEventArgs e) {
            if (!e.IsMainButton) {
                if (Configurable) {
                    AskRange();
                }
                return;
            }
            if (dragStart < 0) {
                return;
            }
            int end = Horizontal ? e.X : e.Y;
            if (IsSelecting && Math.Abs(end - dragStart) > 2) {
                SetZoomFromView(dragStart, end, GetLength(e.Width, e.Height));
            }
            dragStart = dragEnd = -1;
            Invalidate();
        }

        public override void OnMouseDoubleClick(BasicMouseEventArgs e) {
            if (Zoomable) {
                FullZoom();
            }
        }

        private void AskRange() {
            using (var form = new Query.RangeQueryForm(ZoomMin, ZoomMax)) {
                if (form.ShowDialog() == DialogResult.OK) {
                    SetZoom(Math.Min(form.Min, form.Max), Math.Max(form.Min, form.Max));
                }
            }
        }

        private void Fire() {
            Invalidate();
            OnZoomChange?.Invoke(this, ZoomMin, ZoomMax);
        }

        private void SetZoomClamped(double min, double max, double width) {
            if (!double.IsNaN(TotalMin) && min < TotalMin) {
                min = TotalMin;
                max = min + width;
            }
            if (!double.IsNaN(TotalMax) && max > TotalMax) {
                max = TotalMax;
                min = Math.Max(double.IsNaN(TotalMin) ? max - width : TotalMin, max - width);
            }
            ZoomMin = min;
            ZoomMax = max;
        }

        /// <summary>Sets the zoomed range and raises OnZoomChange, so views linked to the axis follow it.</summary>
        public void SetZoom(double min, double max) {
            ZoomMin = min;
            ZoomMax = max;
            Fire();
        }

        /// <summary>Zooms to the values at two pixel positions of an axis of the given length and raises OnZoomChange.</summary>
        public void SetZoomFromView(int viewMin, int viewMax, int length) {
            double a = ViewToModel(viewMin, length), b = ViewToModel(viewMax, length);
            double min = Math.Min(a, b), max = Math.Max(a, b);
            if (!double.IsNaN(TotalMin)) {
                min = Math.Max(min, TotalMin);
            }
            if (!double.IsNaN(TotalMax)) {
                max = Math.Min(max, TotalMax);
            }
            ZoomMin = min;
            ZoomMax = max;
            Fire();
        }

        public void FullZoom() {
            ZoomMin = TotalMin;
            ZoomMax = TotalMax;
            Fire();
        }

        /// <summary>Halves the zoomed range around its centre.</summary>
        public void ZoomIn(int length) {
            double c = (ZoomMin + ZoomMax) / 2, w = (ZoomMax - ZoomMin) / 4;
            ZoomMin = c - w;
            ZoomMax = c + w;
            Fire();
        }

        /// <summary>Doubles the zoomed range around its centre, within the total range.</summary>
        public void ZoomOut(int length) {
            double w = ZoomMax - ZoomMin;
            double c = (ZoomMin + ZoomMax) / 2;
            double width = double.IsNaN(TotalMin) || double.IsNaN(TotalMax) ? 2 * w : Math.Min(2 * w, TotalMax - TotalMin);
            SetZoomClamped(c - width / 2, c + width / 2, width);
            Fire();
        }

        /// <summary>Moves the zoomed range a tenth of the axis length towards larger values.</summary>
        public void MoveUp(int length) => Move(0.1);

        /// <summary>Moves the zoomed range a tenth of the axis length towards smaller values.</summary>
        public void MoveDown(int length) => Move(-0.1);

        private void Move(double fraction) {
            double w = ZoomMax - ZoomMin;
            SetZoomClamped(ZoomMin + fraction * w, ZoomMax + fraction * w, w);
            Fire();
        }

        /// <summary>Sets the total range; with full the zoomed range too.</summary>
        public void UpdateRange(double min, double max, bool full) {
            TotalMin = min;
            TotalMax = max;
            if (full || double.IsNaN(ZoomMin) || double.IsNaN(ZoomMax)) {
                ZoomMin = min;
                ZoomMax = max;
            }
            Invalidate();
        }

        /// <summary>Widens the total range to include min to max; with full the zoomed range becomes the total.</summary>
        public void WidenRange(double min, double max, bool full) {
            TotalMin = double.IsNaN(TotalMin) ? min : Math.Min(TotalMin, min);
            TotalMax = double.IsNaN(TotalMax) ? max : Math.Max(TotalMax, max);
            if (full || double.IsNaN(ZoomMin) || double.IsNaN(ZoomMax)) {
                ZoomMin = TotalMin;
                ZoomMax = TotalMax;
            }
            Invalidate();
        }
    }
}
