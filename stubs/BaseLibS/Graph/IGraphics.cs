// Stand-in for the outside library's drawing surface interface; implementations supply the rendering.
namespace BaseLibS.Graph {
    public interface IGraphics {
        SmoothingMode2 SmoothingMode { get; set; }
        void DrawString(string s, Font2 font, Brush2 brush, float x, float y);
        void DrawString(string s, Font2 font, Brush2 brush, Rectangle2 rectangle, StringFormat2 format);
        void DrawLine(Pen2 pen, float x1, float y1, float x2, float y2);
    }
}
