// Stand-in for the outside library's drawing surface interface; implementations supply the rendering.
namespace BaseLibS.Graph {
    public interface IGraphics {
        SmoothingMode2 SmoothingMode { get; set; }
        void DrawString(string s, Font2 font, Brush2 brush, float x, float y);
        void DrawString(string s, Font2 font, Brush2 brush, Rectangle2 rectangle, StringFormat2 format);
        Size2 MeasureString(string s, Font2 font);
        void DrawLine(Pen2 pen, float x1, float y1, float x2, float y2);
        void DrawRectangle(Pen2 pen, float x, float y, float width, float height);
        void FillRectangle(Brush2 brush, float x, float y, float width, float height);
        void DrawEllipse(Pen2 pen, float x, float y, float width, float height);
        void FillPolygon(Brush2 brush, Point2[] points);
        void DrawCurve(Pen2 pen, Point2[] points);
        void FillClosedCurve(Brush2 brush, Point2[] points);
        void DrawImageUnscaled(Bitmap2 image, int x, int y);
    }
}
