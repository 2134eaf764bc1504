/*
 * Renders a heat map into an off-screen bitmap and overlays grid lines, peak and MS/MS graphics,
 * and marked points. PaintOnBackBuffer fills every pixel from a value matrix through a colour
 * function. Unless drawing an overview, it then calls PaintGrid, gathers paint objects from the
 * heat-map data, draws them with PaintHeatmapObjects and finally stamps points with PaintPoints.
 * Grid and points use caller-supplied model-to-view functions, while paint objects use this
 * class's own linear zoom-range mappings.
 */
using BaseLibS.Graph;
using BaseLibS.Graph.Base;
using System;
using System.Collections.Generic;

namespace DorleRaLibS.Graph {
    public static class ViewerFormUtils {
        public static Color2 pointColor = Color2.Magenta;

        /// <summary>
        /// Two parallel rows of eight offsets, x in row 0 and y in row 1, tracing a diamond outline
        /// of radius 2: (-2,0), (-1,1), (0,2), (1,1) and so on. PaintPoints reads its path in this
        /// same layout.
        /// </summary>
        public static readonly int[][] pointSymbol;

        static ViewerFormUtils() {
            pointSymbol = new int[2][];
            pointSymbol[0] = new int[] { -2, -1, 0, 1, 2, 1, 0, -1 };
            pointSymbol[1] = new int[] { 0, 1, 2, 1, 0, -1, -2, -1 };
        }

        public static Bitmap2 PaintOnBackBuffer(int width, int height, double[,] values1, double[][] xTics, double[][] yTics, GridType horizontalGrid, GridType verticalGrid,
            Color2 horizontalGridColor, Color2 verticalGridColor, int horizontalGridWidth, int verticalGridWidth, bool horizontalZeroVisible, bool verticalZeroVisible,
            Color2 horizontalZeroColor, Color2 verticalZeroColor, int horizontalZeroWidth, int verticalZeroWidth,
            double zoomXMin, double zoomXMax, double zoomYMin, double zoomYMax, bool recalTimes, bool recalMasses, Func<double, int, int> modelToViewX, Func<double, int, int> modelToViewY, int selectedFileIndex, int getPeakLineWidth, bool positive, int iresolution, Data.VisibleData visibleData,
            double zIndMin, double zIndMax, double resolution,
            Color2 c, IList<int[]> path, List<double> masses, List<double> times, Func<double, Color2> getColor, IHeatMapData heatMapData, bool isOverview, int diaInd, HeatMapData.HeatmapPaintObjects localPaintObjects) {
            Bitmap2 bitmap = new Bitmap2(width, height);
            // With no values the result is a blank bitmap of the requested size, with no grid,
            // objects or points.
            if (values1 == null) return bitmap;
            for (int x = 0; x < width; x++) {
                for (int y = 0; y < height; y++) {
                    // values1 is indexed [row, column] and must cover at least height by width.
                    // Row 0 lands on the bottom pixel row, so larger y appears higher.
                    bitmap.SetPixel(x, height - y - 1, getColor(values1[y, x]));
                }
            }
            if (!isOverview) {
                PaintGrid(bitmap, width, height, xTics, yTics, horizontalGrid, verticalGrid, horizontalGridColor, verticalGridColor, horizontalGridWidth, verticalGridWidth, horizontalZeroVisible, verticalZeroVisible, horizontalZeroColor, verticalZeroColor, horizontalZeroWidth, verticalZeroWidth, modelToViewX, modelToViewY);
                // Reached only when not drawing an overview, and heatMapData must then be
                // non-null.
                HeatMapData.HeatmapPaintObjects heatmapPaintObjects = new HeatMapData.HeatmapPaintObjects();
                if(localPaintObjects!=null)heatmapPaintObjects.AddPaintObjects(localPaintObjects);
                // The z index range is rounded to whole indices before the peak query.
                heatmapPaintObjects.AddPaintObjects(heatMapData.GetPeaks(zoomXMin, zoomXMax, zoomYMin, zoomYMax, recalTimes, recalMasses, selectedFileIndex, getPeakLineWidth, positive, iresolution, visibleData, (int) Math.Round(zIndMin), (int) Math.Round(zIndMax), resolution, diaInd));
                // MS/MS objects are only requested for the MsRt view.
                if (visibleData == Data.VisibleData.MsRt) heatmapPaintObjects.AddPaintObjects(heatMapData.GetMsms(zoomXMin, zoomXMax, zoomYMin, zoomYMax, recalTimes, selectedFileIndex, positive, 0));
                PaintHeatmapObjects(bitmap, heatmapPaintObjects, zoomXMin, zoomXMax, zoomYMin, zoomYMax);
                // Points are drawn last so they stay on top. times must hold at least as many
                // entries as masses.
                if (masses.Count > 0) {
                    PaintPoints(bitmap, c, path, width, height, masses, times, modelToViewX, modelToViewY);
                }
            }
            return bitmap;
        }

        private static void PaintHeatmapObjects(Bitmap2 bitmap, HeatMapData.HeatmapPaintObjects heatmapPaintObjects, double zoomXMin, double zoomXMax, double zoomYMin, double zoomYMax) {
            int width = bitmap.Width;
            int height = bitmap.Height;
            // Lines, then symbols, then rectangles are drawn, so later kinds cover earlier ones
            // where they overlap.
            foreach (HeatMapData.HeatmapPaintObjects.Line line in heatmapPaintObjects.Lines) {
                bitmap.DrawLine(line.argb, ModelToViewX(line.x1, width, zoomXMin, zoomXMax), ModelToViewY(line.y1, height, zoomYMin, zoomYMax), ModelToViewX(line.x2, width, zoomXMin, zoomXMax), ModelToViewY(line.y2, height, zoomYMin, zoomYMax), line.dots, line.width1);
            }

            foreach (HeatMapData.HeatmapPaintObjects.Symbol symbol in heatmapPaintObjects.Symbols) {
                // The symbol type supplies pixel offsets for its size, which are drawn around the
                // mapped centre.
                symbol.symbolType.GetPath(symbol.symbolSize, out int[] path_x, out int[] path_y);
                bitmap.DrawPath(symbol.argb, ModelToViewX(symbol.x, width, zoomXMin, zoomXMax), ModelToViewY(symbol.y, height, zoomYMin, zoomYMax), path_x, path_y);
            }
            foreach (HeatMapData.HeatmapPaintObjects.Rectangle rectangle in heatmapPaintObjects.Rectangles) {
                bitmap.DrawRectangle(rectangle.argb, ModelToViewX(rectangle.x, width, zoomXMin, zoomXMax), ModelToViewY(rectangle.y, height, zoomYMin, zoomYMax), ModelToViewW(rectangle.wid, width, zoomXMin, zoomXMax), ModelToViewH(rectangle.height, height, zoomYMin, zoomYMax));
            }
        }

        /// <summary>
        /// Heights scale exactly like widths, against the bitmap height and y range, without the
        /// flip that ModelToViewY applies.
        /// </summary>
        private static int ModelToViewH(double h, int height, double min, double max) => ModelToViewW(h, height, min, max);

        /// <summary>
        /// Converts a length, not a position: w = 10 in a range of 100 over 500 pixels gives 50.
        /// </summary>
        private static int ModelToViewW(double w, int width, double min, double max) => (int) Math.Round(w / (max - min) * width);

        /// <summary>
        /// Linear map of the zoom range onto 0..width, e.g. xmin 100, xmax 200, width 500, m 150
        /// gives 250. xmax must differ from xmin.
        /// </summary>
        public static int ModelToViewX(double m, int width, double xmin, double xmax) => (int)Math.Round((m - xmin) / (xmax - xmin) * width);

        public static int ModelToViewY(double t, int height, double ymin, double ymax) {
            int temp = (int) Math.Round((t - ymin) / (ymax - ymin) * height);
            // Flips the axis so ymin maps to the bottom row height-1 and ymax to -1. Example:
            // height 400, range 0..10, t 5 gives temp 200 and row 199.
            return height - temp - 1;
        }

        public static void PaintPoints(Bitmap2 bitmap, Color2 c, IList<int[]> path, int width, int height, List<double> masses, List<double> times, Func<double, int, int> modelToViewX, Func<double, int, int> modelToViewY) {
            for (int i = 0; i < masses.Count; i++) {
                double timeindex = times[i];
                int x = modelToViewX(masses[i], width);
                int y = modelToViewY(timeindex, height);
                // Each point is stamped with path[0] as x offsets and path[1] as y offsets around
                // its mapped position.
                bitmap.DrawPath(c, x, y, path[0], path[1]);
            }
        }

        public static void PaintGrid(Bitmap2 buffer, int width, int height, double[][] xTics, double[][] yTics, GridType horizontalGrid, GridType verticalGrid, Color2 horizontalGridColor, Color2 verticalGridColor, int horizontalGridWidth, int verticalGridWidth,
            bool horizontalZeroVisible, bool verticalZeroVisible, Color2 horizontalZeroColor, Color2 verticalZeroColor, int horizontalZeroWidth, int verticalZeroWidth, Func<double, int, int> modelToViewX, Func<double, int, int> modelToViewY) {
            // Entries in xTics[0] are drawn for any grid type other than None, and entries in
            // xTics[1] only for Full.
            if (xTics != null && verticalGrid != GridType.None)
            {
                Color2 color = verticalGridColor;
                double[][] ticPositions = xTics;
                // vertical
                for (int i = 0; i < ticPositions[0].Length; i++) {
                    int mx = modelToViewX(ticPositions[0][i], width);
                    // This flag is true for grid lines and false for the zero lines below, so the
                    // two kinds are drawn in different line styles.
                    buffer.DrawLine(color, mx, 0, mx, height - 1, true, verticalGridWidth);
                }
                if (verticalGrid == GridType.Full) {
                    for (int i = 0; i < ticPositions[1].Length; i++) {
                        int mx = modelToViewX(ticPositions[1][i], width);
                        buffer.DrawLine(color, mx, 0, mx, height - 1, true, verticalGridWidth);
                    }
                }
            }
            // Horizontal lines follow the same rule using yTics and horizontalGrid.
            if (yTics != null && horizontalGrid != GridType.None)
            {
                Color2 color = horizontalGridColor;
                double[][] ticPositions = yTics;
                // horizontal
                for (int i = 0; i < ticPositions[0].Length; i++) {
                    int my = modelToViewY(ticPositions[0][i], height);
                    buffer.DrawLine(color, 0, my, width - 1, my, true, horizontalGridWidth);
                }
                if (horizontalGrid == GridType.Full) {
                    for (int i = 0; i < ticPositions[1].Length; i++) {
                        int my = modelToViewY(ticPositions[1][i], height);
                        buffer.DrawLine(color, 0, my, width - 1, my, true, horizontalGridWidth);
                    }
                }
            }
            // Zero lines are drawn after the grid so they sit on top, at model value 0 mapped
            // through the same functions.
            if (horizontalZeroVisible) {
                Color2 color = horizontalZeroColor;
                int py = modelToViewY(0, height);
                buffer.DrawLine(color, 0, py, width - 1, py, false, horizontalZeroWidth);
            }
            if (verticalZeroVisible) {
                Color2 color = verticalZeroColor;
                int px = modelToViewX(0, width);
                buffer.DrawLine(color, px, 0, px, height - 1, false, verticalZeroWidth);
            }
        }
    }
}
