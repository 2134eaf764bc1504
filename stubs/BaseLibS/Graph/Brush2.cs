// Stand-in for the outside library's solid brush and its predefined brushes.
namespace BaseLibS.Graph {
    public class Brush2 {
        public Color2 Color { get; set; }
        public Brush2(Color2 color) {
            Color = color;
        }
    }

    public static class Brushes2 {
        public static Brush2 Black => new Brush2(Color2.Black);
        public static Brush2 White => new Brush2(Color2.White);
        public static Brush2 Red => new Brush2(Color2.Red);
        public static Brush2 OrangeRed => new Brush2(Color2.OrangeRed);
        public static Brush2 Green => new Brush2(Color2.Green);
        public static Brush2 Blue => new Brush2(Color2.Blue);
        public static Brush2 WhiteSmoke => new Brush2(Color2.WhiteSmoke);
    }
}
