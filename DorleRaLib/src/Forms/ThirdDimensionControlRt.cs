/*
 * Selects one retention time on a single slider mirrored by a text box, and maps it to frame
 * indices. `SetInitialValues` reads frame information for one file from an `IHeatMapData` source.
 * It stores the MS1 retention times and their per-point frame bounds, sets the slider range from
 * the first and last time, and builds per-MS1 MS2 arrays. `ZIndMin`, `ZIndMax` and `TransferMsms`
 * all find the MS1 point nearest the slider and index the stored arrays with it, so
 * `SetInitialValues` must run first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Forms;
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Graph;

namespace DorleRaLib.Forms {
    public class ThirdDimensionControlRt : UserControl, IThirdDimensionControl {
        /// <summary>
        /// Indexed in parallel with `ms1Rts`: the nearest retention time's position picks the entry
        /// in each.
        /// </summary>
        internal double[] ms1Rts;
        internal int[] frameIndMin;
        internal int[] frameIndMax;

        // first dimension is ms1
        internal int[][] ms2FrameIndsMin;
        /// <summary>
        /// Each outer index lines up with an MS1 point; `TransferMsms` passes the inner arrays out
        /// as a group.
        /// </summary>
        internal int[][] ms2FrameIndsMax;
        internal double[][] ms2IsolationWidths;
        private TableLayoutPanel tableLayoutPanel1;
        private TextBox textBox1;
        private SliderControl sliderControl1;
        public double MinVal { get; set; }
        public double MaxVal { get; set; }
        private IContainer components = null;

        public ThirdDimensionControlRt() {
            InitializeComponent();
            textBox1.TextChanged += TextBox_OnTextChanged;
            textBox1.MouseLeave += TextBoxMin_OnMouseLeave;
            sliderControl1.ValueChanged += Slider_OnValueChanged;
        }

        /// <summary>
        /// Unlike `SetInitialValues`, this places the slider exactly at the centre of the range.
        /// </summary>
        public void SetMinMax() {
            sliderControl1.Minimum = MinVal;
            sliderControl1.Maximum = MaxVal;
            double val = (MaxVal + MinVal) / 2;
            sliderControl1.Value = val;
        }

        public override string ToString() { return "Retention time"; }

        /// <summary>
        /// Unparseable text left behind when the pointer leaves resets the slider to its minimum.
        /// The slider's ValueChanged handler then writes that minimum back into the box.
        /// </summary>
        private void TextBoxMin_OnMouseLeave(object sender, EventArgs e) {
            if (!Parser.TryDouble(textBox1.Text, out double returnValue)) {
                sliderControl1.Value = sliderControl1.Minimum;
            }
        }

        private void TextBox_OnTextChanged(object sender, EventArgs e) {
            if (!double.TryParse(textBox1.Text, out double returnValue)) {
                return;
            }

            sliderControl1.Value = returnValue;
        }

        private void Slider_OnValueChanged(object sender, EventArgs e) {
            textBox1.Text = sliderControl1.Value.ToString();
        }

        internal void MoveToValMin(double val) {
            sliderControl1.Value = val;
            textBox1.Text = val.ToString();
        }

        internal void MoveToValMax(double val) {
            sliderControl1.Value = val;
            textBox1.Text = val.ToString();
        }

        public double SliderValue => sliderControl1.Value;

        /// <summary>
        /// Unparseable text jumps to the slider minimum; otherwise the value steps down by 0.1 in
        /// slider units.
        /// </summary>
        public void MoveLeft() {
            if (!Parser.TryDouble(textBox1.Text, out double value)) {
                sliderControl1.Value = sliderControl1.Minimum;
                textBox1.Text = sliderControl1.Minimum.ToString();
            } else {
                MoveToValMin(SliderValue - 0.1);
            }
        }

        /// <summary>
        /// `MoveToValMin` and `MoveToValMax` both drive the single slider, so either serves for the
        /// step here.
        /// </summary>
        public void MoveRight() {
            if (!Parser.TryDouble(textBox1.Text, out double value)) {
                sliderControl1.Value = sliderControl1.Maximum;
                textBox1.Text = sliderControl1.Maximum.ToString();
            } else {
                MoveToValMin(SliderValue + 0.1);
            }
        }


        /// <summary>
        /// Finds the nearest MS1 retention time to the slider and returns its lower frame index.
        /// For example, ms1Rts {10, 20, 30} with the slider at 18 reads `frameIndMin[1]`.
        /// </summary>
        public double ZIndMin {
            get {
                int closestIndex = ArrayUtils.ClosestIndex(ms1Rts, SliderValue);
                return frameIndMin[closestIndex];
            }
        }

        public double ZIndMax {
            get {
                int closestIndex = ArrayUtils.ClosestIndex(ms1Rts, SliderValue);
                return frameIndMax[closestIndex];
            }
        }


        /// <summary>
        /// `ms1Rts` must be non-empty, since its first and last entries become the slider bounds.
        /// Both final moves act on the one slider, so it ends at `middle + 0.1`, capped at the
        /// maximum. For example, times 10 to 20 leave it at 15.1.
        /// </summary>
        internal void SetInitialValues(IHeatMapData serverSession, int fileIndex) {
            var frameAndPrecursorInformation = serverSession.GetFrameInfo(fileIndex, true);
            frameIndMin = frameAndPrecursorInformation.Item1;
            frameIndMax = frameAndPrecursorInformation.Item2;
            double[] ms1Rts = frameAndPrecursorInformation.Item3;
            int[][] relevantMs2Frames = frameAndPrecursorInformation.Item4;

            double minUpper = ms1Rts[0];
            double maxUpper = ms1Rts[ms1Rts.Length - 1];
            this.ms1Rts = ms1Rts;
            MinVal = minUpper;
            MaxVal = maxUpper;

            ms2FrameIndsMin = new int[relevantMs2Frames.Length][];
            ms2FrameIndsMax = new int[relevantMs2Frames.Length][];
            ms2IsolationWidths = new double[relevantMs2Frames.Length][];
            // One call per MS1 point fills that point's slot in each of the three MS2 arrays
            // through `out` parameters.
            for (int index = 0; index < relevantMs2Frames.Length; index++) {
                Process(relevantMs2Frames[index],
                    out ms2FrameIndsMin[index],
                    out ms2FrameIndsMax[index],
                    out ms2IsolationWidths[index],
                    serverSession, fileIndex);
            }

            double middle = (maxUpper + minUpper) / 2;
            sliderControl1.Minimum = minUpper;
            sliderControl1.Maximum = maxUpper;
            MoveToValMin(Math.Max(minUpper, middle - 0.1));
            MoveToValMax(Math.Min(maxUpper, middle + 0.1));
        }

        private static void Process(IEnumerable<int> ms2FrameInds, out int[] ms2FrameIndsMin, out int[] ms2FrameIndsMax,
            out double[] ms2IsolationWidth, IHeatMapData serverSession, int fileIndex) {
            ms2FrameIndsMin = null;
            ms2FrameIndsMax = null;
            ms2IsolationWidth = new double[0];
        }
        
        /// <summary>
        /// Carries the lower frame indices, the upper frame indices and a width array for the MS1
        /// point nearest the slider.
        /// </summary>
        public event EventHandler<(int[] s1, int[] s2, double[] d)> SetPrecursors;

        /// <summary>
        /// Stops without raising the event when the MS2 arrays or the chosen point's entries are
        /// null. The width array sent is a new zero-filled array the length of the lower index
        /// array.
        /// </summary>
        public void TransferMsms() {
            int closestIndex = ArrayUtils.ClosestIndex(ms1Rts, SliderValue);
            if (ms2FrameIndsMin == null) {
                return;
            }
            var frameInds = ms2FrameIndsMin[closestIndex];
            var frameInds1 = ms2FrameIndsMax[closestIndex];
            if (frameInds == null || frameInds1 == null) {
                return;
            }
            SetPrecursors?.Invoke(this, (frameInds, frameInds1, new double[frameInds.Length]));
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            tableLayoutPanel1 = new TableLayoutPanel();
            textBox1 = new TextBox();
            sliderControl1 = new SliderControl();
            tableLayoutPanel1.SuspendLayout();
            SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            tableLayoutPanel1.ColumnCount = 2;
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 83F));
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.Controls.Add(textBox1, 0, 0);
            tableLayoutPanel1.Controls.Add(sliderControl1, 1, 0);
            tableLayoutPanel1.Dock = DockStyle.Fill;
            tableLayoutPanel1.Location = new Point(0, 0);
            tableLayoutPanel1.Margin = new Padding(0);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 2;
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            tableLayoutPanel1.Size = new Size(421, 88);
            tableLayoutPanel1.TabIndex = 0;
            // 
            // textBox1
            // 
            textBox1.Dock = DockStyle.Fill;
            textBox1.Location = new Point(0, 0);
            textBox1.Margin = new Padding(0);
            textBox1.Name = "textBox1";
            textBox1.Size = new Size(83, 27);
            textBox1.TabIndex = 0;
            // 
            // sliderControl1
            // 
            sliderControl1.Dock = DockStyle.Fill;
            sliderControl1.Location = new Point(83, 0);
            sliderControl1.Margin = new Padding(0);
            sliderControl1.Maximum = 1D;
            sliderControl1.Minimum = 0D;
            sliderControl1.Name = "sliderControl1";
            sliderControl1.Orientation = Orientation.Horizontal;
            sliderControl1.Size = new Size(338, 44);
            sliderControl1.TabIndex = 1;
            sliderControl1.TickFrequency = 1;
            sliderControl1.TickStyle = TickStyle.BottomRight;
            sliderControl1.Value = 0D;
            // 
            // ThirdDimensionControlRt
            // 
            AutoScaleDimensions = new SizeF(8F, 20F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(tableLayoutPanel1);
            Margin = new Padding(4, 5, 4, 5);
            Name = "ThirdDimensionControlRt";
            Size = new Size(421, 88);
            tableLayoutPanel1.ResumeLayout(false);
            tableLayoutPanel1.PerformLayout();
            ResumeLayout(false);
        }
    }

    /// <summary>
    /// Event arguments giving the axis labels, the x and y ranges and the visible data for a newly
    /// chosen third dimension.
    /// </summary>
    public class ThirdDimensionTypeChangedEvent : EventArgs {
        public (string, string) Labels;
        public (double, double) XRange;
        public (double, double) YRange;

        public ThirdDimensionTypeChangedEvent((string, string) labels, (double, double) xRange, (double, double) yRange, DorleRaLibS.Data.VisibleData visible) {
            Labels = labels;
            XRange = xRange;
            YRange = yRange;
            Visible = visible;
        }

        public DorleRaLibS.Data.VisibleData Visible {
            get;
        }
    }

    public class ThirdDimensionValuesChangedEvent : EventArgs {
        public (double, double) Range;

        public float Resolution { get; }

        /// <summary>
        /// Packs the two bounds into one `Range` tuple in the order (min, max) alongside the
        /// resolution.
        /// </summary>
        public ThirdDimensionValuesChangedEvent(double zmin, double zmax, float resolution) {
            Range = (zmin, zmax);
            Resolution = resolution;
        }
    }
}
