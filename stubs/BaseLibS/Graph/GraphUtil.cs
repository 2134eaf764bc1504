// Stand-in for the outside library's graphics helpers: a fixed palette of distinguishable colours.
namespace BaseLibS.Graph {
    public static class GraphUtil {
        public static readonly Font2 defaultFont = new Font2("Arial", 8.25f);

        private static readonly Color2[] predefinedColors = {
            Color2.FromArgb(31, 119, 180), Color2.FromArgb(255, 127, 14), Color2.FromArgb(44, 160, 44),
            Color2.FromArgb(214, 39, 40), Color2.FromArgb(148, 103, 189), Color2.FromArgb(140, 86, 75),
            Color2.FromArgb(227, 119, 194), Color2.FromArgb(127, 127, 127), Color2.FromArgb(188, 189, 34),
            Color2.FromArgb(23, 190, 207)
        };
        /// <summary>A palette colour chosen by the index modulo the palette size; negative indices are allowed.</summary>
        public static Color2 GetPredefinedColor(int index) {
            int n = predefinedColors.Length;
            return predefinedColors[((index % n) + n) % n];
        }
    }
}
