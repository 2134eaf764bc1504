// Stand-in for the outside library's in-memory ARGB bitmap with simple line, path and rectangle drawing.
using System;

namespace BaseLibS.Graph {
    public class Bitmap2 {
        private readonly int[] pixels;
        public int Width { get; }
        public int Height { get; }
        public Bitmap2(int width, int height) {
            Width = width;
            Height = height;
            pixels = new int[width * height];
        }

        /// <summary>Pixels outside the bitmap are ignored.</summary>
        public void SetPixel(int x, int y, Color2 c) => SetPixel(x, y, c.Value);
        public void SetPixel(int x, int y, int argb) {
            if (x >= 0 && x < Width && y >= 0 && y < Height) pixels[y * Width + x] = argb;
        }
        public Color2 GetPixel(int x, int y) => Color2.FromArgb(pixels[y * Width + x]);

        public void DrawLine(Color2 c, int x1, int y1, int x2, int y2, bool dotted, int width) => DrawLine(c.Value, x1, y1, x2, y2, dotted, width);

        /// <summary>Bresenham line; dotted lines set every other pixel, width thickens it around the centre.</summary>
        public void DrawLine(int argb, int x1, int y1, int x2, int y2, bool dotted, int width) {
            int dx = Math.Abs(x2 - x1), dy = -Math.Abs(y2 - y1);
            int sx = x1 < x2 ? 1 : -1, sy = y1 < y2 ? 1 : -1;
            int err = dx + dy;
            int w = Math.Max(1, width);
            bool steep = -dy > dx;
            for (int k = 0; ; k++) {
                if (!dotted || k % 2 == 0) {
                    for (int o = -(w - 1) / 2; o <= w / 2; o++) {
                        if (steep) SetPixel(x1 + o, y1, argb);
                        else SetPixel(x1, y1 + o, argb);
                    }
                }
                if (x1 == x2 && y1 == y2) break;
                int e2 = 2 * err;
                if (e2 >= dy) {
                    err += dy;
                    x1 += sx;
                }
                if (e2 <= dx) {
                    err += dx;
                    y1 += sy;
                }
            }
        }

        public void DrawPath(Color2 c, int x, int y, int[] pathX, int[] pathY) => DrawPath(c.Value, x, y, pathX, pathY);

        /// <summary>Draws the closed polygon given by offsets pathX/pathY around (x, y).</summary>
        public void DrawPath(int argb, int x, int y, int[] pathX, int[] pathY) {
            for (int i = 0; i < pathX.Length; i++) {
                int j = (i + 1) % pathX.Length;
                DrawLine(argb, x + pathX[i], y + pathY[i], x + pathX[j], y + pathY[j], false, 1);
            }
        }

        /// <summary>Outline of the rectangle with corner (x, y), extending width to the right and height downwards.</summary>
        public void DrawRectangle(int argb, int x, int y, int width, int height) {
            DrawLine(argb, x, y, x + width, y, false, 1);
            DrawLine(argb, x + width, y, x + width, y + height, false, 1);
            DrawLine(argb, x + width, y + height, x, y + height, false, 1);
            DrawLine(argb, x, y + height, x, y, false, 1);
        }
    }
}
