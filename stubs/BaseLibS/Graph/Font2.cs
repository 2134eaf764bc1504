// Stand-in for the outside library's font description (family, size, style).
using System;

namespace BaseLibS.Graph {
    [Flags]
    public enum FontStyle2 {
        Regular = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        Strikeout = 8
    }

    public class Font2 {
        public string Name { get; }
        public float Size { get; }
        public FontStyle2 Style { get; }
        public Font2(string name, float size, FontStyle2 style = FontStyle2.Regular) {
            Name = name;
            Size = size;
            Style = style;
        }
        public bool Bold => (Style & FontStyle2.Bold) != 0;
    }
}
