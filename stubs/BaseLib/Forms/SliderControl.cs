// Stand-in for the outside library's slider over a continuous range: a TrackBar with a thousand steps between
// Minimum and Maximum.
using System;
using System.Windows.Forms;

namespace BaseLib.Forms {
    public class SliderControl : UserControl {
        private const int steps = 1000;
        private readonly TrackBar bar;
        private double minimum;
        private double maximum = 1;
        private double value;
        private bool updating;

        public event EventHandler ValueChanged;

        public SliderControl() {
            bar = new TrackBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = steps, TickFrequency = steps / 10 };
            bar.ValueChanged += (s, e) => {
                if (updating) {
                    return;
                }
                value = minimum + (maximum - minimum) * bar.Value / steps;
                ValueChanged?.Invoke(this, EventArgs.Empty);
            };
            Controls.Add(bar);
        }

        public double Minimum {
            get => minimum;
            set {
                minimum = value;
                Value = Math.Max(this.value, value);
            }
        }

        public double Maximum {
            get => maximum;
            set {
                maximum = value;
                Value = Math.Min(this.value, value);
            }
        }

        /// <summary>The value, kept within Minimum and Maximum; setting it raises ValueChanged when it changes.</summary>
        public double Value {
            get => value;
            set {
                double v = Math.Max(minimum, Math.Min(maximum, value));
                bool changed = v != this.value;
                this.value = v;
                updating = true;
                bar.Value = maximum > minimum ? (int) Math.Round((v - minimum) / (maximum - minimum) * steps) : 0;
                updating = false;
                if (changed) {
                    ValueChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public Orientation Orientation {
            get => bar.Orientation;
            set => bar.Orientation = value;
        }

        /// <summary>Distance between tick marks in units of the value; 0 for none.</summary>
        public double TickFrequency {
            get => maximum > minimum ? bar.TickFrequency * (maximum - minimum) / steps : 0;
            set {
                bar.TickFrequency = value > 0 && maximum > minimum ? Math.Max(1, (int) Math.Round(value / (maximum - minimum) * steps)) : steps;
                if (value <= 0) {
                    bar.TickStyle = TickStyle.None;
                }
            }
        }

        public TickStyle TickStyle {
            get => bar.TickStyle;
            set => bar.TickStyle = value;
        }
    }
}
