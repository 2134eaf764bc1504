// Stand-in for the outside library's pen (colour and line width).
namespace BaseLibS.Graph {
    public class Pen2 {
        public Color2 Color { get; set; }
        public float Width { get; set; }
        public DashStyle2 DashStyle { get; set; } = DashStyle2.Solid;
        /// <summary>Dash and gap lengths in multiples of the width, used with DashStyle2.Custom and Dash.</summary>
        public float[] DashPattern { get; set; }
        public Pen2(Color2 color, float width = 1) {
            Color = color;
            Width = width;
        }
    }

    public enum DashStyle2 {
        Solid,
        Dash,
        Dot,
        DashDot,
        DashDotDot,
        Custom
    }

    public static class Pens2 {
        public static Pen2 Black => new Pen2(Color2.Black);
        public static Pen2 White => new Pen2(Color2.White);
        public static Pen2 Red => new Pen2(Color2.Red);
    }
}
