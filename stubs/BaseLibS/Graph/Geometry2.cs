// Stand-in for the outside library's point, size and rectangle values: Point2, Size2 and Rectangle2 in
// floating point, SizeI2 and RectangleI2 in whole pixels.
using System;

namespace BaseLibS.Graph {
    public struct Point2 {
        public float X { get; set; }
        public float Y { get; set; }
        public Point2(float x, float y) {
            X = x;
            Y = y;
        }
        public static Point2 Empty => default(Point2);
        public static bool operator ==(Point2 a, Point2 b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Point2 a, Point2 b) => !(a == b);
        public override bool Equals(object obj) => obj is Point2 p && p == this;
        public override int GetHashCode() => X.GetHashCode() * 31 + Y.GetHashCode();
    }

    public struct Size2 {
        public float Width { get; set; }
        public float Height { get; set; }
        public Size2(float width, float height) {
            Width = width;
            Height = height;
        }
    }

    public struct SizeI2 {
        public int Width { get; set; }
        public int Height { get; set; }
        public SizeI2(int width, int height) {
            Width = width;
            Height = height;
        }
    }

    public struct Rectangle2 {
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public Rectangle2(float x, float y, float width, float height) {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
        public static Rectangle2 Empty => default(Rectangle2);
        public float Left => X;
        public float Top => Y;
        public float Right => X + Width;
        public float Bottom => Y + Height;
        public Point2 Location => new Point2(X, Y);
        public bool Contains(float x, float y) => x >= X && x < Right && y >= Y && y < Bottom;

        /// <summary>The overlap of the two rectangles, or Empty when they do not overlap.</summary>
        public static Rectangle2 Intersect(Rectangle2 a, Rectangle2 b) {
            float x1 = Math.Max(a.X, b.X);
            float x2 = Math.Min(a.Right, b.Right);
            float y1 = Math.Max(a.Y, b.Y);
            float y2 = Math.Min(a.Bottom, b.Bottom);
            return x2 >= x1 && y2 >= y1 ? new Rectangle2(x1, y1, x2 - x1, y2 - y1) : Empty;
        }
    }

    public struct RectangleI2 {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public RectangleI2(int x, int y, int width, int height) {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
        public bool Contains(int x, int y) => x >= X && x < X + Width && y >= Y && y < Y + Height;
    }
}
