// Stand-in for the outside library's colour scale: a palette (ColorStrip) that maps values to colours, shown as a
// bar, and the dialog (ColorsForm) in which the user picks the palette and the largest value.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using BaseLib.Graphic;
using BaseLibS.Graph;

namespace BaseLib.Forms {
    public delegate void ColorChangeHandler();

    /// <summary>Which end of a marker an arrow is drawn at.</summary>
    public enum Arrows {
        none,
        left,
        right,
        both
    }

    public static class ColorPalettes {
        public static readonly Color2[] Default = { Color2.White, Color2.FromArgb(0, 102, 204), Color2.FromArgb(0, 0, 80) };
        public static readonly Color2[] Jet = {
            Color2.FromArgb(0, 0, 143), Color2.FromArgb(0, 0, 255), Color2.FromArgb(0, 255, 255), Color2.FromArgb(255, 255, 0),
            Color2.FromArgb(255, 0, 0), Color2.FromArgb(128, 0, 0)
        };
        public static readonly Color2[] Gray = { Color2.White, Color2.Black };
    }

    /// <summary>Colours evenly spaced from 0 to 1, with linear blending in between.</summary>
    public class ColorStrip {
        public Color2[] Colors { get; private set; } = ColorPalettes.Default;

        public event ColorChangeHandler OnColorChange;

        public void LoadPalette(Color2[] palette) {
            Colors = palette.ToArray();
            OnColorChange?.Invoke();
        }

        public Color2 GetColor(double t) {
            if (double.IsNaN(t)) {
                return Color2.Transparent;
            }
            t = Math.Max(0, Math.Min(1, t)) * (Colors.Length - 1);
            int i = Math.Min((int) t, Colors.Length - 2);
            if (i < 0) {
                return Colors[0];
            }
            double f = t - i;
            Color2 a = Colors[i], b = Colors[i + 1];
            return Color2.FromArgb((int) (a.A + f * (b.A - a.A)), (int) (a.R + f * (b.R - a.R)), (int) (a.G + f * (b.G - a.G)),
                (int) (a.B + f * (b.B - a.B)));
        }
    }

    /// <summary>
    /// Maps a value to a colour: the range is that of the values last given to Adjust, capped at Max, and with
    /// IsLogarithmic the values are compared on a logarithmic scale.
    /// </summary>
    public class ColorScale : Control {
        private double low;
        private double high = 1;

        public ColorStrip ColorStrip { get; } = new ColorStrip();
        public double Max { get; set; } = double.NaN;
        public bool IsLogarithmic { get; set; }

        public event ColorChangeHandler OnColorChange;

        public ColorScale() {
            DoubleBuffered = true;
            ResizeRedraw = true;
            ColorStrip.OnColorChange += () => {
                Invalidate();
                OnColorChange?.Invoke();
            };
        }

        private double Transform(double v) => IsLogarithmic ? Math.Log10(1 + Math.Max(0, v)) : v;

        /// <summary>Fits the range to the finite values given.</summary>
        public void Adjust(double[,] values) {
            // The heat map's overview values may not have come from their worker yet.
            if (values == null) {
                return;
            }
            double min = double.MaxValue, max = double.MinValue;
            foreach (double v in values) {
                if (double.IsNaN(v) || double.IsInfinity(v)) {
                    continue;
                }
                min = Math.Min(min, v);
                max = Math.Max(max, v);
            }
            low = min <= max ? min : 0;
            high = min <= max ? max : 1;
        }

        public Color2 GetColor(double value) {
            double hi = double.IsNaN(Max) ? high : Math.Min(high, Max);
            double lo = Transform(low), h = Transform(hi);
            return ColorStrip.GetColor(h > lo ? (Transform(value) - lo) / (h - lo) : 0);
        }

        protected override void OnPaint(PaintEventArgs e) {
            var rect = new Rectangle(0, 0, Math.Max(1, Width), Math.Max(1, Height - 16));
            using (var brush = new LinearGradientBrush(rect, Color.White, Color.Black, LinearGradientMode.Horizontal)) {
                Color2[] colors = ColorStrip.Colors;
                brush.InterpolationColors = new ColorBlend {
                    Colors = colors.Select(c => c.ToColor()).ToArray(),
                    Positions = Enumerable.Range(0, colors.Length).Select(i => (float) i / (colors.Length - 1)).ToArray()
                };
                e.Graphics.FillRectangle(brush, rect);
            }
            string right = double.IsNaN(Max) ? high.ToString("G4") : Math.Min(high, Max).ToString("G4");
            TextRenderer.DrawText(e.Graphics, low.ToString("G4"), Font, new Point(0, Height - 15), ForeColor);
            TextRenderer.DrawText(e.Graphics, right, Font, new Rectangle(0, Height - 15, Width, 15), ForeColor, TextFormatFlags.Right);
        }
    }

    public class ColorsForm : Form {
        public ColorScale ColorScale { get; } = new ColorScale { Dock = DockStyle.Fill };

        public ColorsForm() {
            Text = "Colors";
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ClientSize = new Size(320, 110);
            var palette = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top };
            palette.Items.AddRange(new object[] { "Default", "Jet", "Gray" });
            palette.SelectedIndex = 0;
            palette.SelectedIndexChanged += (s, e) =>
                ColorScale.ColorStrip.LoadPalette(palette.SelectedIndex == 1 ? ColorPalettes.Jet : palette.SelectedIndex == 2 ? ColorPalettes.Gray : ColorPalettes.Default);
            Controls.Add(ColorScale);
            Controls.Add(palette);
        }
    }
}
