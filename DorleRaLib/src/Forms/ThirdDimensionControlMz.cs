/*
 * Keeps one slider and one text box in step on a single value: typed text that parses moves the
 * slider, and a slider change writes its value back as text. MoveLeft and MoveRight step that
 * value, either to the neighbouring entry of vals or by a fixed 0.1 when vals is null. The
 * reported value is read back from the text, not from the slider.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Forms;
using BaseLibS.Num;
using BaseLibS.Util;

namespace DorleRaLib.Forms {
    /// <summary>
    /// Picks a single m/z position. ZIndMin and ZIndMax both report it, so the range is one point.
    /// </summary>
    public class ThirdDimensionControlMz : UserControl, IThirdDimensionControl {
        /// <summary>
        /// Must be sorted ascending when set, because the step methods search it with
        /// Array.BinarySearch.
        /// </summary>
        internal double[] vals;
        private TableLayoutPanel tableLayoutPanel1;
        private SliderControl sliderMin;
        private TextBox textBoxMin;
        private TextBox textBoxMax;
        private IContainer components = null;
        public override string ToString() { return "m/z"; }
        public double MinVal { get; set; }
        public double MaxVal { get; set; }
        /// <summary>
        /// Only the slider range and its centre are set. For example, MinVal 400 and MaxVal 1200
        /// give 800.
        /// </summary>
        public void SetMinMax() {
            sliderMin.Minimum = MinVal;
            sliderMin.Maximum = MaxVal;
            // The range is written first, so the centre already lies inside the new bounds when it
            // is assigned.
            double val = (MaxVal + MinVal) / 2;
            sliderMin.Value = val;
        }

        public ThirdDimensionControlMz() {
            InitializeComponent();
            textBoxMin.TextChanged += TextBox_OnTextChanged;
            textBoxMin.MouseLeave += TextBoxMin_OnMouseLeave;
            sliderMin.ValueChanged += Slider_OnValueChanged;
        }

        private void TextBox_OnTextChanged(object sender, EventArgs e) {
            if (!Parser.TryDouble(textBoxMin.Text, out double returnValue)) {
                return;
            }
            sliderMin.Value = returnValue;
        }
        
        /// <summary>
        /// The text mirrors the slider value unsnapped, even when vals is set.
        /// </summary>
        private void Slider_OnValueChanged(object sender, EventArgs e) {
            textBoxMin.Text = sliderMin.Value.ToString();
        }

        /// <summary>
        /// Only unparseable text resets the slider, to its minimum; parseable text is left as
        /// typed.
        /// </summary>
        private void TextBoxMin_OnMouseLeave(object sender, EventArgs e) {
            if (!Parser.TryDouble(textBoxMin.Text, out double returnValue)) {
                sliderMin.Value = sliderMin.Minimum;
            }
        }

        /// <summary>
        /// vals must be non-null and ind a valid index into it.
        /// </summary>
        private void MoveToIndMin(int ind) {
            MoveToValMin(vals[ind]);
        }
        
        private void MoveToValMin(double val) {
            sliderMin.Value = val;
            textBoxMin.Text = val.ToString();
        }
        
        private void MoveLeftMin() {
            // Unparseable text jumps to the slider minimum and shows it.
            if (!Parser.TryDouble(textBoxMin.Text, out double value)) {
                sliderMin.Value = sliderMin.Minimum;
                textBoxMin.Text = sliderMin.Minimum.ToString();
            } else if (vals != null) {
                // The index arithmetic matches the ion-mobility control. An exact hit on the first
                // entry does not move left, and an exact hit on the last entry does not move
                // right.
                int ind = Array.BinarySearch(vals, value);
                // A miss gives the complement of the insertion point, so -2 - ind is the next
                // lower entry. For example, vals {400,500,600} and 550 give -3, and -2 - (-3) = 1
                // moves to 500. A value below the first entry gives -1 and does not move.
                if (ind > 0) {
                    MoveToIndMin(ind - 1);
                }else if (ind < -1) {
                    MoveToIndMin((-2) - ind);
                }
            } else {
                // The step starts from the parsed text. For example, 800 becomes 799.9.
                MoveToValMin(SliderMinValue - 0.1);
            }
        }
        
        private void MoveRightMin() {
            if (!Parser.TryDouble(textBoxMin.Text, out double value)) {
                sliderMin.Value = sliderMin.Maximum;
                textBoxMin.Text = sliderMin.Maximum.ToString();
            } else if (vals != null) {
                int ind = Array.BinarySearch(vals, value);
                if (ind >= 0 && ind < vals.Length - 1) {
                    MoveToIndMin(ind + 1);
                } else if (ind < 0 && (-1) - ind < vals.Length) {
                    // -1 - ind is the insertion point, the next higher entry. For example, 550 in
                    // {400,500,600} gives 2, which moves to 600. A value above the last entry
                    // gives vals.Length and does not move.
                    MoveToIndMin((-1) - ind);
                }
            } else {
                MoveToValMin(SliderMinValue + 0.1);
            }
        }

        /// <summary>
        /// This reads the text box, not the slider. Unparseable text yields 0, so a step without
        /// vals then starts from 0.
        /// </summary>
        public double SliderMinValue {
            get {
                return Parser.TryDouble(textBoxMin.Text, out double returnValue) ? returnValue : 0;
            }
        }

        public void MoveLeft() {
            MoveLeftMin();
        }

        public void MoveRight() {
            MoveRightMin();
        }

        /// <summary>
        /// Both bounds come from the text, so unparseable text reports 0 for each.
        /// </summary>
        public double ZIndMin => SliderMinValue;
        public double ZIndMax => SliderMinValue;

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Both slider bounds start at 0 until SetMinMax sets the range.
        /// </summary>
        private void InitializeComponent() {
            tableLayoutPanel1 = new TableLayoutPanel();
            sliderMin = new SliderControl();
            textBoxMin = new TextBox();
            textBoxMax = new TextBox();
            tableLayoutPanel1.SuspendLayout();
            SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            tableLayoutPanel1.ColumnCount = 2;
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165F));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.Controls.Add(sliderMin, 1, 0);
            tableLayoutPanel1.Controls.Add(textBoxMin, 0, 0);
            tableLayoutPanel1.Controls.Add(textBoxMax, 0, 1);
            tableLayoutPanel1.Dock = DockStyle.Fill;
            tableLayoutPanel1.Location = new Point(0, 0);
            tableLayoutPanel1.Margin = new Padding(0);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 2;
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            tableLayoutPanel1.Size = new Size(989, 150);
            tableLayoutPanel1.TabIndex = 0;
            // 
            // sliderMin
            // 
            sliderMin.Dock = DockStyle.Fill;
            sliderMin.Location = new Point(165, 0);
            sliderMin.Margin = new Padding(0);
            sliderMin.Maximum = 0D;
            sliderMin.Minimum = 0D;
            sliderMin.Name = "sliderMin";
            sliderMin.Orientation = Orientation.Horizontal;
            sliderMin.Size = new Size(824, 75);
            sliderMin.TabIndex = 0;
            sliderMin.TickFrequency = 1;
            sliderMin.TickStyle = TickStyle.BottomRight;
            sliderMin.Value = 0D;
            // 
            // textBoxMin
            // 
            textBoxMin.Dock = DockStyle.Fill;
            textBoxMin.Location = new Point(0, 0);
            textBoxMin.Margin = new Padding(0);
            textBoxMin.Name = "textBoxMin";
            textBoxMin.Size = new Size(165, 38);
            textBoxMin.TabIndex = 2;
            // 
            // textBoxMax
            // 
            textBoxMax.Dock = DockStyle.Fill;
            textBoxMax.Location = new Point(0, 75);
            textBoxMax.Margin = new Padding(0);
            textBoxMax.Name = "textBoxMax";
            textBoxMax.Size = new Size(165, 38);
            textBoxMax.TabIndex = 3;
            // 
            // ThirdDimensionControlMz
            // 
            AutoScaleDimensions = new SizeF(16F, 31F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(tableLayoutPanel1);
            Margin = new Padding(8, 7, 8, 7);
            Name = "ThirdDimensionControlMz";
            Size = new Size(989, 150);
            tableLayoutPanel1.ResumeLayout(false);
            tableLayoutPanel1.PerformLayout();
            ResumeLayout(false);
        }
    }
}
