// Stand-in for the outside library's drawable object: a pen and the outline path it is drawn along.
using System.Collections.Generic;

namespace BaseLibS.Graph {
    public abstract class GraphicObject {
        protected GraphicObject(Pen2 pen) {
            Pen = pen;
        }
        public Pen2 Pen { get; set; }
        public GraphicsPath2 Path { get; } = new GraphicsPath2();
    }

    /// <summary>A polyline of integer points.</summary>
    public class GraphicsPath2 {
        private readonly List<Point2> points = new List<Point2>();
        public int PointCount => points.Count;
        public Point2[] PathPoints => points.ToArray();
        public void AddLine(Point2 p1, Point2 p2) => AddLine(p1.X, p1.Y, p2.X, p2.Y);
        public void AddLine(float x1, float y1, float x2, float y2) {
            if (points.Count == 0 || points[points.Count - 1].X != x1 || points[points.Count - 1].Y != y1) points.Add(new Point2(x1, y1));
            points.Add(new Point2(x2, y2));
        }
        public void Reset() => points.Clear();
    }
}
