// Stand-in for the outside library's IGraphics on a System.Drawing surface (a control's paint event or a bitmap).
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using BaseLibS.Graph;

namespace BaseLib.Graphic {
    public class CGraphics : IGraphics {
        public Graphics Graphics { get; }

        public CGraphics(Graphics graphics) {
            Graphics = graphics;
        }

        public SmoothingMode2 SmoothingMode {
            get => Graphics.SmoothingMode == System.Drawing.Drawing2D.SmoothingMode.AntiAlias ? SmoothingMode2.AntiAlias :
                Graphics.SmoothingMode == System.Drawing.Drawing2D.SmoothingMode.None ? SmoothingMode2.None : SmoothingMode2.Default;
            set => Graphics.SmoothingMode = value == SmoothingMode2.AntiAlias ? System.Drawing.Drawing2D.SmoothingMode.AntiAlias :
                value == SmoothingMode2.None ? System.Drawing.Drawing2D.SmoothingMode.None : System.Drawing.Drawing2D.SmoothingMode.Default;
        }

        public void DrawString(string s, Font2 font, Brush2 brush, float x, float y) {
            using (Font f = font.ToFont())
            using (Brush b = ToBrush(brush)) {
                Graphics.DrawString(s, f, b, x, y);
            }
        }

        public void DrawString(string s, Font2 font, Brush2 brush, Rectangle2 rectangle, StringFormat2 format) {
            using (Font f = font.ToFont())
            using (Brush b = ToBrush(brush))
            using (var sf = new StringFormat { Alignment = ToAlignment(format?.Alignment), LineAlignment = ToAlignment(format?.LineAlignment) }) {
                Graphics.DrawString(s, f, b, new RectangleF(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height), sf);
            }
        }

        public Size2 MeasureString(string s, Font2 font) {
            using (Font f = font.ToFont()) {
                SizeF size = Graphics.MeasureString(s, f);
                return new Size2(size.Width, size.Height);
            }
        }

        public void DrawLine(Pen2 pen, float x1, float y1, float x2, float y2) {
            using (Pen p = ToPen(pen)) {
                Graphics.DrawLine(p, x1, y1, x2, y2);
            }
        }

        public void DrawRectangle(Pen2 pen, float x, float y, float width, float height) {
            using (Pen p = ToPen(pen)) {
                Graphics.DrawRectangle(p, x, y, width, height);
            }
        }

        public void FillRectangle(Brush2 brush, float x, float y, float width, float height) {
            using (Brush b = ToBrush(brush)) {
                Graphics.FillRectangle(b, x, y, width, height);
            }
        }

        public void DrawEllipse(Pen2 pen, float x, float y, float width, float height) {
            using (Pen p = ToPen(pen)) {
                Graphics.DrawEllipse(p, x, y, width, height);
            }
        }

        public void FillPolygon(Brush2 brush, Point2[] points) {
            using (Brush b = ToBrush(brush)) {
                Graphics.FillPolygon(b, ToPoints(points));
            }
        }

        public void DrawCurve(Pen2 pen, Point2[] points) {
            using (Pen p = ToPen(pen)) {
                Graphics.DrawCurve(p, ToPoints(points));
            }
        }

        public void FillClosedCurve(Brush2 brush, Point2[] points) {
            using (Brush b = ToBrush(brush)) {
                Graphics.FillClosedCurve(b, ToPoints(points));
            }
        }

        public void DrawImageUnscaled(Bitmap2 image, int x, int y) {
            using (Bitmap b = GraphUtils.ToBitmap(image)) {
                Graphics.DrawImageUnscaled(b, x, y);
            }
        }

        private static PointF[] ToPoints(Point2[] points) => points.Select(p => new PointF(p.X, p.Y)).ToArray();

        private static Brush ToBrush(Brush2 brush) => new SolidBrush(brush.Color.ToColor());

        private static Pen ToPen(Pen2 pen) {
            var p = new Pen(pen.Color.ToColor(), pen.Width);
            switch (pen.DashStyle) {
                case DashStyle2.Dash:
                    p.DashStyle = DashStyle.Dash;
                    break;
                case DashStyle2.Dot:
                    p.DashStyle = DashStyle.Dot;
                    break;
                case DashStyle2.DashDot:
                    p.DashStyle = DashStyle.DashDot;
                    break;
                case DashStyle2.DashDotDot:
                    p.DashStyle = DashStyle.DashDotDot;
                    break;
                case DashStyle2.Custom:
                    p.DashStyle = DashStyle.Custom;
                    break;
            }
            if (pen.DashPattern != null && pen.DashStyle != DashStyle2.Solid) {
                p.DashPattern = pen.DashPattern;
            }
            return p;
        }

        private static StringAlignment ToAlignment(StringAlignment2? a) =>
            a == StringAlignment2.Center ? StringAlignment.Center : a == StringAlignment2.Far ? StringAlignment.Far : StringAlignment.Near;
    }
}
