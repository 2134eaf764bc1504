/*
 * Links a pair of text boxes and a pair of sliders that pick a lower and an upper bound on the ion
 * mobility axis. Each text box and its slider mirror each other through their change handlers,
 * with the typing flags keeping an edit from echoing back. When `vals` holds entries, shown values
 * snap to the nearest entry and left or right steps move between neighbouring entries; otherwise a
 * step is a fixed 0.1. Callers set `MinVal` and `MaxVal` and then call `SetMinMax` before the
 * sliders have a usable range.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Forms;
using BaseLibS.Num;
using BaseLibS.Util;

namespace DorleRaLib.Forms {
    public class ThirdDimensionControlIm : UserControl, IThirdDimensionControl {
        /// <summary>
        /// Values the bounds snap to and step between; `Array.BinarySearch` is used on it, so it
        /// must be sorted ascending. Null or empty means free movement.
        /// </summary>
        internal double[] vals;
        /// <summary>
        /// Set while the min text box is pushing its parsed value into the slider, so the slider
        /// handler does not overwrite text still being typed.
        /// </summary>
        private bool typingMin;
        private bool typingMax;
        private TableLayoutPanel tableLayoutPanel1;
        private TextBox textBoxMax;
        private TextBox textBoxMin;
        private SliderControl sliderMax;
        private SliderControl sliderMin;
        private IContainer components = null;
        public override string ToString() { return "Ion mobility scan";}
        public double MinVal { get; set; }
        public double MaxVal { get; set; }
        /// <summary>
        /// Gives both sliders the full range and starts them 2% of the range either side of the
        /// centre, e.g. Min 0 and Max 100 put the lower slider at 48 and the upper at 52.
        /// </summary>
        public void SetMinMax() {
            sliderMin.Minimum = MinVal;
            sliderMin.Maximum = MaxVal;
            sliderMax.Minimum = MinVal;
            sliderMax.Maximum = MaxVal;
            double val = (MaxVal + MinVal) / 2;
            double dif = MaxVal - MinVal;
            sliderMin.Value = val - 0.02*dif;
            sliderMax.Value = val + 0.02*dif;
        }

        public ThirdDimensionControlIm() {
            InitializeComponent();
            textBoxMin.MouseLeave += TextBoxMin_OnMouseLeave;
            textBoxMax.MouseLeave += TextBoxMax_OnMouseLeave;
            textBoxMin.TextChanged += TextBox_OnTextChangedMin;
            textBoxMax.TextChanged += TextBox_OnTextChangedMax;
            sliderMin.ValueChanged += SliderMin_OnValueChanged;
            sliderMax.ValueChanged += SliderMax_OnValueChanged;
        }

        /// <summary>
        /// Unparseable text left behind when the pointer leaves resets the slider to its minimum.
        /// </summary>
        private void TextBoxMin_OnMouseLeave(object sender, EventArgs e) {
            if (!Parser.TryDouble(textBoxMin.Text, out double returnValue)) {
                sliderMin.Value = sliderMin.Minimum;
            }
        }

        private void TextBoxMax_OnMouseLeave(object sender, EventArgs e) {
            if (!Parser.TryDouble(textBoxMax.Text, out double returnValue)) {
                sliderMax.Value = sliderMax.Minimum;
            }
        }

        /// <summary>
        /// Unparseable partial input is ignored, so typing such as "1." does not move the slider. A
        /// parsed value is rewritten in normalised form only when the box is not focused, so the
        /// caret is not disturbed mid-typing.
        /// </summary>
        private void TextBox_OnTextChangedMin(object sender, EventArgs e) {
            if (!Parser.TryDouble(textBoxMin.Text, out double returnValue)) {
                return;
            }
            typingMin = true;
            sliderMin.Value = returnValue;
            typingMin = false;
            if (!textBoxMin.Focused) {
                textBoxMin.Text = returnValue.ToString();
            }
        }

        private void TextBox_OnTextChangedMax(object sender, EventArgs e) {
            if (!Parser.TryDouble(textBoxMax.Text, out double returnValue)) {
                return;
            }

            typingMax = true;
            sliderMax.Value = returnValue;
            typingMax = false;
            if (!textBoxMax.Focused) {
                textBoxMax.Text = returnValue.ToString();
            }
        }

        /// <summary>
        /// With `vals` present, the text shows the nearest entry, not the raw slider value. That
        /// new text goes through the TextChanged handler and sets the slider to the entry. For
        /// example, vals {1.0, 1.5, 2.0} with the slider at 1.6 shows 1.5 and moves the slider to
        /// 1.5.
        /// </summary>
        private void SliderMin_OnValueChanged(object sender, EventArgs e) {
            if (typingMin) {
                return;
            }
            if (vals != null && vals.Length != 0) {
                int closestIndex = ArrayUtils.ClosestIndex(vals, sliderMin.Value);
                textBoxMin.Text = vals[closestIndex].ToString();
            } else {
                textBoxMin.Text = sliderMin.Value.ToString();
            }
        }

        private void SliderMax_OnValueChanged(object sender, EventArgs e) {
            if (typingMax) {
                return;
            }
            if (vals != null && vals.Length != 0) {
                int closestIndex = ArrayUtils.ClosestIndex(vals, sliderMax.Value);
                textBoxMax.Text = vals[closestIndex].ToString();
            } else {
                textBoxMax.Text = sliderMax.Value.ToString();
            }
        }

        /// <summary>
        /// `ind` must be a valid index into `vals`.
        /// </summary>
        internal void MoveToIndMin(int ind) {
            MoveToValMin(vals[ind]);
        }

        internal void MoveToIndMax(int ind) {
            MoveToValMax(vals[ind]);
        }


        private void MoveToValMin(double val) {
            sliderMin.Value = val;
            textBoxMin.Text = val.ToString();
        }

        private void MoveToValMax(double val) {
            sliderMax.Value = val;
            textBoxMax.Text = val.ToString();
        }

        /// <summary>
        /// `Array.BinarySearch` returns a found index, or the complement of the insertion point. A
        /// found index above 0 steps to the previous entry. A result below -1 means the value lies
        /// between entries, and -2 - ind is the entry just below. For example, vals {1, 2, 3} and
        /// 2.5 gives -3, which maps to index 1 (value 2). Results of 0 or -1 are at or below the
        /// first entry, so nothing moves.
        /// </summary>
        private void MoveLeftMin() {
            if (!Parser.TryDouble(textBoxMin.Text, out double value)) {
                sliderMin.Value = sliderMin.Minimum;
                textBoxMin.Text = sliderMin.Minimum.ToString();
            } else if (vals != null) {
                int ind = Array.BinarySearch(vals, value);
                if (ind > 0) {
                    MoveToIndMin(ind - 1);
                }else if (ind < -1) {
                    MoveToIndMin((-2) - ind);
                }
            } else {
                MoveToValMin(SliderMinValue - 0.1);
            }
        }

        private void MoveLeftMax() {
            if (!Parser.TryDouble(textBoxMax.Text, out double value)) {
                sliderMax.Value = sliderMax.Minimum;
                textBoxMax.Text = sliderMax.Minimum.ToString();
            } else if (vals != null) {
                int ind = Array.BinarySearch(vals, value);
                if (ind > 0) {
                    MoveToIndMax(ind - 1);
                } else if (ind < -1) {
                    MoveToIndMax((-2) - ind);
                }
            } else {
                MoveToValMax(SliderMaxValue - 0.1);
            }
        }

        /// <summary>
        /// A found index short of the last entry steps to the next one. A miss whose insertion
        /// point (-1 - ind) is inside the array goes to that next larger entry. For example, vals
        /// {1, 2, 3} and 2.5 gives -3, which maps to index 2 (value 3). At or past the last entry
        /// nothing moves.
        /// </summary>
        private void MoveRightMin() {
            if (!Parser.TryDouble(textBoxMin.Text, out double value)) {
                sliderMin.Value = sliderMin.Maximum;
                textBoxMin.Text = sliderMin.Maximum.ToString();
            } else if (vals != null) {
                int ind = Array.BinarySearch(vals, value);
                if (ind >= 0 && ind < vals.Length - 1) {
                    MoveToIndMin(ind + 1);
                } else if (ind < 0 && (-1) - ind < vals.Length) {
                    MoveToIndMin((-1) - ind);
                }
            } else {
                MoveToValMin(SliderMinValue + 0.1);
            }
        }

        private void MoveRightMax() {
            if (!Parser.TryDouble(textBoxMax.Text, out double value)) {
                sliderMax.Value = sliderMax.Maximum;
                textBoxMax.Text = sliderMax.Maximum.ToString();
            } else if (vals != null) {
                int ind = Array.BinarySearch(vals, value);
                if (ind >= 0 && ind < vals.Length - 1) {
                    MoveToIndMax(ind + 1);
                } else if (ind < 0 && (-1) - ind < vals.Length) {
                    MoveToIndMax((-1) - ind);
                }
            } else {
                MoveToValMax(SliderMaxValue + 0.1);
            }
        }

        public double SliderMinValue => sliderMin.Value;
        public double SliderMaxValue => sliderMax.Value;

        /// <summary>
        /// Shifts both bounds together, keeping the window's width while stepping.
        /// </summary>
        public void MoveLeft() {
            MoveLeftMin();
            MoveLeftMax();

        }

        public void MoveRight() {
            MoveRightMin();
            MoveRightMax();
        }

        /// <summary>
        /// The slider value rounded to the nearest integer, e.g. 12.6 gives 13, returned as a
        /// double.
        /// </summary>
        public double ZIndMin => ((int) Math.Round(SliderMinValue));
        public double ZIndMax => ((int) Math.Round(SliderMaxValue));

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Max controls sit in the top row and min controls in the bottom row, with the text boxes
        /// in a fixed 62-pixel column. Both sliders start with minimum, maximum and value at 0
        /// until `SetMinMax` runs.
        /// </summary>
        private void InitializeComponent() {
            tableLayoutPanel1 = new TableLayoutPanel();
            textBoxMax = new TextBox();
            textBoxMin = new TextBox();
            sliderMax = new SliderControl();
            sliderMin = new SliderControl();
            tableLayoutPanel1.SuspendLayout();
            SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            tableLayoutPanel1.ColumnCount = 2;
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 62F));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.Controls.Add(textBoxMax, 0, 0);
            tableLayoutPanel1.Controls.Add(textBoxMin, 0, 1);
            tableLayoutPanel1.Controls.Add(sliderMax, 1, 0);
            tableLayoutPanel1.Controls.Add(sliderMin, 1, 1);
            tableLayoutPanel1.Dock = DockStyle.Fill;
            tableLayoutPanel1.Location = new Point(0, 0);
            tableLayoutPanel1.Margin = new Padding(0);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 2;
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            tableLayoutPanel1.Size = new Size(334, 53);
            tableLayoutPanel1.TabIndex = 0;
            // 
            // textBoxMax
            // 
            textBoxMax.Dock = DockStyle.Fill;
            textBoxMax.Location = new Point(0, 0);
            textBoxMax.Margin = new Padding(0);
            textBoxMax.Name = "textBoxMax";
            textBoxMax.Size = new Size(62, 20);
            textBoxMax.TabIndex = 0;
            // 
            // textBoxMin
            // 
            textBoxMin.Dock = DockStyle.Fill;
            textBoxMin.Location = new Point(0, 26);
            textBoxMin.Margin = new Padding(0);
            textBoxMin.Name = "textBoxMin";
            textBoxMin.Size = new Size(62, 20);
            textBoxMin.TabIndex = 1;
            // 
            // sliderMax
            // 
            sliderMax.Dock = DockStyle.Fill;
            sliderMax.Location = new Point(62, 0);
            sliderMax.Margin = new Padding(0);
            sliderMax.Maximum = 0D;
            sliderMax.Minimum = 0D;
            sliderMax.Name = "sliderMax";
            sliderMax.Size = new Size(272, 26);
            sliderMax.TabIndex = 2;
            sliderMax.TickFrequency = 1;
            sliderMax.TickStyle = TickStyle.TopLeft;
            sliderMax.Value = 0D;
            // 
            // sliderMin
            // 
            sliderMin.Dock = DockStyle.Fill;
            sliderMin.Location = new Point(62, 26);
            sliderMin.Margin = new Padding(0);
            sliderMin.Maximum = 0D;
            sliderMin.Minimum = 0D;
            sliderMin.Name = "sliderMin";
            sliderMin.Size = new Size(272, 27);
            sliderMin.TabIndex = 3;
            sliderMin.TickFrequency = 1;
            sliderMin.TickStyle = TickStyle.TopLeft;
            sliderMin.Value = 0D;
            // 
            // ThirdDimensionControlIm
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(tableLayoutPanel1);
            Name = "ThirdDimensionControlIm";
            Size = new Size(334, 53);
            tableLayoutPanel1.ResumeLayout(false);
            tableLayoutPanel1.PerformLayout();
            ResumeLayout(false);
        }
    }
}
