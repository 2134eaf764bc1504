using System;
using System.Collections.Generic;
using BaseLibS.Graph;
using MsLib.Annot;

namespace DorleRaLibS.Graph {
    /// <summary>
    /// The label of an annotated peak of an MS/MS spectrum: which fragment ion it is, the peak's
    /// m/z and mass deviation, and where the label is drawn (Location) in which colour.
    /// </summary>
    public class Annotation : GraphicObject {
        public Annotation(PeakAnnotation peakAnnotation) : this(peakAnnotation, double.NaN, double.NaN, false, -1) { }

        public Annotation(PeakAnnotation peakAnnotation, double mz, double deviation, bool expert, int peakId)
            : base(new Pen2(Color2.Black)) {
            PeakAnnotation = peakAnnotation;
            Mz = mz;
            Deviation = deviation;
            Expert = expert;
            PeakId = peakId;
            Color = GetColor(this);
        }

        public PeakAnnotation PeakAnnotation { get; }
        public double Mz { get; set; }
        public double Deviation { get; set; }
        /// <summary>Shown only in the expert annotation style.</summary>
        public bool Expert { get; set; }
        public int PeakId { get; set; }
        public Rectangle2 Location { get; set; }
        public Color2 Color { get; set; }

        /// <summary>
        /// The label's two lines: the ion (series and index, bold), and its charge and loss.
        /// </summary>
        public void GetText(out string lineBold, out string lineRegular, out Font2 fontBold, out Font2 fontRegular) {
            PeakAnnotation pa = PeakAnnotation;
            lineBold = pa == null ? null : pa.Series + (pa.Index > 0 ? pa.Index.ToString() : "");
            string charge = pa != null && pa.Charge > 1 ? "(" + pa.Charge + "+)" : "";
            string loss = pa is LossPeakAnnotation lpa ? "-" + lpa.Loss : "";
            lineRegular = charge.Length + loss.Length > 0 ? charge + loss : null;
            fontBold = new Font2("Arial", 8, FontStyle2.Bold);
            fontRegular = new Font2("Arial", 7);
        }

        /// <summary>
        /// N-terminal ions (a, b, c) are blue, C-terminal ones red, the rest gray; losses in the
        /// lighter shade of their series.
        /// </summary>
        public static Color2 GetColor(Annotation annotation) {
            PeakAnnotation pa = annotation?.PeakAnnotation;
            if (pa == null || string.IsNullOrEmpty(pa.Series)) {
                return Color2.Gray;
            }
            bool loss = pa is LossPeakAnnotation;
            if (pa.IsNTerminal) {
                return loss ? Color2.FromArgb(100, 149, 237) : Color2.Blue;
            }
            return "xyz".IndexOf(pa.Series[0]) >= 0 ? loss ? Color2.FromArgb(250, 128, 114) : Color2.Red : Color2.Gray;
        }

        /// <summary>The two lines of the label at its location, in its colour.</summary>
        public void Draw(IGraphics g) {
            GetText(out string lineBold, out string lineRegular, out Font2 fontBold, out Font2 fontRegular);
            var brush = new Brush2(Color);
            if (lineBold != null) {
                g.DrawString(lineBold, fontBold, brush, Location.X, Location.Y);
            }
            if (lineRegular != null) {
                g.DrawString(lineRegular, fontRegular, brush, Location.X, Location.Y + Location.Height / 2f);
            }
        }

        public override string ToString() {
            return PeakAnnotation + (double.IsNaN(Mz) ? "" : " m/z " + Math.Round(Mz, 4));
        }
    }

    /// <summary>A line from a peak's apex to the nearest point of its label.</summary>
    public class Connector : GraphicObject {
        private const float step = 4;

        public Connector(Point2 from, Rectangle2 to, Pen2 pen) : base(pen) {
            float x = Math.Max(to.X, Math.Min(from.X, to.X + to.Width));
            float y = Math.Max(to.Y, Math.Min(from.Y, to.Y + to.Height));
            Path.AddLine(from.X, from.Y, x, y);
        }

        /// <summary>
        /// The area the line covers, as the bounding boxes of its consecutive pieces of about four
        /// pixels, so that labels can be kept off it.
        /// </summary>
        public List<Rectangle2> List {
            get {
                var result = new List<Rectangle2>();
                Point2[] p = Path.PathPoints;
                if (p.Length < 2) return result;
                float dx = p[1].X - p[0].X, dy = p[1].Y - p[0].Y;
                int n = Math.Max(1, (int) Math.Ceiling(Math.Sqrt(dx * dx + dy * dy) / step));
                for (int i = 0; i < n; i++) {
                    float x1 = p[0].X + dx * i / n, y1 = p[0].Y + dy * i / n;
                    float x2 = p[0].X + dx * (i + 1) / n, y2 = p[0].Y + dy * (i + 1) / n;
                    result.Add(new Rectangle2(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1)));
                }
                return result;
            }
        }

        public void Draw(IGraphics g) {
            Point2[] p = Path.PathPoints;
            if (p.Length > 1) {
                g.DrawLine(Pen, p[0].X, p[0].Y, p[1].X, p[1].Y);
            }
        }
    }
}
