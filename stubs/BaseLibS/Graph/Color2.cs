// Stand-in for the outside library's colour value (ARGB), without any rendering engine.
namespace BaseLibS.Graph {
    public struct Color2 {
        public byte A { get; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        private Color2(int a, int r, int g, int b) {
            A = (byte) a;
            R = (byte) r;
            G = (byte) g;
            B = (byte) b;
        }
        public static Color2 FromArgb(int a, int r, int g, int b) => new Color2(a, r, g, b);
        public static Color2 FromArgb(int r, int g, int b) => new Color2(255, r, g, b);
        public static Color2 FromArgb(int argb) => new Color2((argb >> 24) & 255, (argb >> 16) & 255, (argb >> 8) & 255, argb & 255);
        public int ToArgb() => (A << 24) | (R << 16) | (G << 8) | B;
        /// <summary>The colour as one ARGB integer.</summary>
        public int Value => ToArgb();
        public override string ToString() => $"Color2[A={A}, R={R}, G={G}, B={B}]";
        public static Color2 Empty => default(Color2);
        public static Color2 Transparent => FromArgb(0, 255, 255, 255);
        public static Color2 Black => FromArgb(0, 0, 0);
        public static Color2 White => FromArgb(255, 255, 255);
        public static Color2 Red => FromArgb(255, 0, 0);
        public static Color2 OrangeRed => FromArgb(255, 69, 0);
        public static Color2 Green => FromArgb(0, 128, 0);
        public static Color2 Blue => FromArgb(0, 0, 255);
        public static Color2 Magenta => FromArgb(255, 0, 255);
        public static Color2 LightGray => FromArgb(211, 211, 211);
        public static Color2 Gray => FromArgb(128, 128, 128);
        public static Color2 WhiteSmoke => FromArgb(245, 245, 245);
        public static Color2 Pink => FromArgb(255, 192, 203);
        public static Color2 Crimson => FromArgb(220, 20, 60);
        public static bool operator ==(Color2 a, Color2 b) => a.ToArgb() == b.ToArgb();
        public static bool operator !=(Color2 a, Color2 b) => !(a == b);
        public override bool Equals(object obj) => obj is Color2 c && c == this;
        public override int GetHashCode() => ToArgb();
    }
}
