// Stand-in for the outside library's conversions between its drawing values and System.Drawing's.
using System.Drawing;
using BaseLibS.Graph;

namespace BaseLib.Graphic {
    public static class GraphUtils {
        public static Color ToColor(this Color2 c) => Color.FromArgb(c.A, c.R, c.G, c.B);

        public static Color2 ToColor2(this Color c) => Color2.FromArgb(c.A, c.R, c.G, c.B);

        public static Font ToFont(this Font2 font) => new Font(font.Name, font.Size, (FontStyle) (int) font.Style);

        public static Font2 ToFont2(this Font font) => new Font2(font.Name, font.Size, (FontStyle2) (int) font.Style);

        public static Bitmap ToBitmap(Bitmap2 image) {
            var b = new Bitmap(image.Width, image.Height);
            for (int y = 0; y < image.Height; y++) {
                for (int x = 0; x < image.Width; x++) {
                    b.SetPixel(x, y, image.GetPixel(x, y).ToColor());
                }
            }
            return b;
        }
    }
}
