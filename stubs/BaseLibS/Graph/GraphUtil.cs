// Stand-in for the outside library's graphics helpers: a fixed palette of distinguishable colours, and the
// overview (navigator) box of zoomable maps.
namespace BaseLibS.Graph {
    public static class GraphUtil {
        public static readonly Font2 defaultFont = new Font2("Arial", 8.25f);

        private static readonly Color2[] predefinedColors = {
            Color2.FromArgb(31, 119, 180), Color2.FromArgb(255, 127, 14), Color2.FromArgb(44, 160, 44),
            Color2.FromArgb(214, 39, 40), Color2.FromArgb(148, 103, 189), Color2.FromArgb(140, 86, 75),
            Color2.FromArgb(227, 119, 194), Color2.FromArgb(127, 127, 127), Color2.FromArgb(188, 189, 34),
            Color2.FromArgb(23, 190, 207)
        };
        /// <summary>A palette colour chosen by the index modulo the palette size; negative indices are allowed.</summary>
        public static Color2 GetPredefinedColor(int index) {
            int n = predefinedColors.Length;
            return predefinedColors[((index % n) + n) % n];
        }

        /// <summary>Side of the overview (navigator) box in a top corner of a zoomable map, at scale 1.</summary>
        private const float overviewSide = 100;

        /// <summary>
        /// The visible window within the overview box of this size: the window (win) as placed in the
        /// whole map drawn at overviewSize, scaled to the box; the aspect ratio of the whole to the
        /// window shortens its height.
        /// </summary>
        public static Rectangle2 CalcWin(Size2 size, SizeI2 overviewSize, RectangleI2 win, float zoomFactor, float aspectRatio) {
            float sx = size.Width / overviewSize.Width * zoomFactor;
            float sy = size.Height / overviewSize.Height * zoomFactor;
            return new Rectangle2(win.X * sx, win.Y * sy, win.Width * sx, win.Height * sy / aspectRatio);
        }

        /// <summary>
        /// Paints the overview box in the top right (or left) corner of a view win.Width wide: the
        /// whole map as getOverview draws it at the box size, framed, with the visible window marked.
        /// </summary>
        public static void MQPaintOverview(IGraphics g, SizeI2 overviewSize, RectangleI2 win, System.Func<int, int, Bitmap2> getOverview,
            float zoomFactor, float aspectRatio, bool topRight, float dpiScaleFactor) {
            int side = (int) (overviewSide * dpiScaleFactor);
            int x0 = topRight ? win.Width - side : 0;
            Bitmap2 overview = getOverview(side, side);
            if (overview != null) g.DrawImageUnscaled(overview, x0, 0);
            g.DrawRectangle(new Pen2(Color2.Gray), x0, 0, side - 1, side - 1);
            Rectangle2 w = CalcWin(new Size2(side, side), overviewSize, win, zoomFactor, aspectRatio);
            g.DrawRectangle(new Pen2(Color2.Red), x0 + w.X, w.Y, w.Width, w.Height);
        }

        /// <summary>
        /// Whether a point of a view of this size lies on the overview box in its top right corner,
        /// whose presses move the zoom window.
        /// </summary>
        public static bool MQHitsAZoomButton(float x, float y, float width, float height, float dpiScaleFactor) {
            float side = overviewSide * dpiScaleFactor;
            return x > width - side && x <= width && y >= 0 && y < side;
        }
    }
}
