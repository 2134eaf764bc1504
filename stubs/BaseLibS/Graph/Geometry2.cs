// Stand-in for the outside library's integer point, size and rectangle values.
namespace BaseLibS.Graph {
    public struct Point2 {
        public int X { get; set; }
        public int Y { get; set; }
        public Point2(int x, int y) {
            X = x;
            Y = y;
        }
    }

    public struct Rectangle2 {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public Rectangle2(int x, int y, int width, int height) {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
        public int Left => X;
        public int Top => Y;
        public int Right => X + Width;
        public int Bottom => Y + Height;
        public bool Contains(int x, int y) => x >= X && x < Right && y >= Y && y < Bottom;
    }
}
