// Stand-in for the outside library's pen (colour and line width).
namespace BaseLibS.Graph {
    public class Pen2 {
        public Color2 Color { get; set; }
        public float Width { get; set; }
        public Pen2(Color2 color, float width = 1) {
            Color = color;
            Width = width;
        }
    }
}
