/*
 * Wraps a text string as a graphic object that draws itself centred in a given rectangle, in its
 * pen's colour.
 */
using BaseLibS.Graph;
using BaseLibS.Util;

namespace DorleRaLibS.Graph {
    public class StringObject : GraphicObject {
        /// <summary>
        /// Read only in the constructors, so changing it later colours only objects created
        /// afterwards.
        /// </summary>
        public static Color2 color = Color2.Black;

        readonly StringFormat2 centerFormat = new StringFormat2() {
            Alignment = StringAlignment2.Center,
            LineAlignment = StringAlignment2.Center
        };

        public StringObject(string text) : base(new Pen2(color)) {
            Text = text;
        }

        public StringObject(char character) : base(new Pen2(color)) {
            Text = Parser.ToString(character);
        }

        public string Text { get; set; }

        public void Draw(IGraphics g, Font2 font, Rectangle2 location) {
            g.DrawString(Text, font, new Brush2(Pen.Color), location, centerFormat);
        }
    }
}
