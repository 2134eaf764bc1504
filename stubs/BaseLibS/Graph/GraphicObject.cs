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
        public void AddLine(int x1, int y1, int x2, int y2) {
            if (points.Count == 0 || points[points.Count - 1].X != x1 || points[points.Count - 1].Y != y1) points.Add(new Point2(x1, y1));
            points.Add(new Point2(x2, y2));
        }
        public void Reset() => points.Clear();
    }
}
