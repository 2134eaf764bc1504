/*
 * A WinForms user control that lets the user choose which of three dimensions (ion mobility, RT or
 * m/z) is held fixed as the third dimension of a heat map. It shows that dimension's slider
 * control and a numeric axis over its range. A combo box selection runs CurrentControlChanged,
 * which raises a type event naming the two remaining axes and a value event with the slider bounds
 * and resolution, then swaps the matching sub-control into subPanel and resets the axis. The
 * refresh button stores the resolution in HeatMapSettings and raises the value event again, and
 * SetDimensionRanges replaces the constructor's placeholder ranges with ranges taken from heat map
 * data.
 */
namespace DorleRaLib.Forms
{
    using BaseLib.Forms;
    using BaseLib.Forms.Base;
    using BaseLibS.Graph;
    using BaseLibS.Num;
    using BaseLibS.Util;
    using DorleRaLib;
    using DorleRaLibS.Data;
    using DorleRaLibS.Graph;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;

    public class ThirdDimensionSelectorControl : UserControl
    {
        /// <summary>
        /// Drawn inside axisPanel. Its total and zoom range are reset to the selected sub-control's
        /// MinVal and MaxVal on every selection.
        /// </summary>
        private readonly NumericAxisView axis;
        /// <summary>
        /// These three instances are also the first three combo box items, so the selection logic
        /// matches currentControl against them by reference.
        /// </summary>
        private readonly ThirdDimensionControlIm controlIm;
        private readonly ThirdDimensionControlRt controlRt;
        private readonly ThirdDimensionControlMz controlMz;
        private TableLayoutPanel tableLayoutPanel1;
        private TableLayoutPanel tableLayoutPanel2;
        private ComboBox comboBox1;
        private Panel axisPanel;
        private TableLayoutPanel tableLayoutPanel3;
        private TableLayoutPanel tableLayoutPanel4;
        private TextBox resolutionTextBox;
        private TableLayoutPanel tableLayoutPanel5;
        private Button moveLeftButton;
        private Button moveRightButton;
        private Button refreshButton;
        private Panel subPanel;
        /// <summary>
        /// Backed by the combo box selection, so setting it raises SelectedIndexChanged and runs
        /// CurrentControlChanged. It yields null while a plain string added through Add is
        /// selected.
        /// </summary>
        private IThirdDimensionControl currentControl { get => comboBox1.SelectedItem as IThirdDimensionControl; set { comboBox1.SelectedItem = value; } }
        public IHeatMapSettings HeatMapSettings { get; set; }

        /// <summary>
        /// Records each name passed to Add, in order, next to its combo box item.
        /// </summary>
        private readonly List<string> names = new List<string>();
        private IContainer components = null;

        public ThirdDimensionSelectorControl()
        {
            this.InitializeComponent();
            // Default text read back by Resolution until the user edits it.
            this.resolutionTextBox.Text = "30000";
            // The axis starts on a placeholder range of 0..10, which the first
            // CurrentControlChanged replaces.
            this.axis = new NumericAxisView { BackColor = Color2.White, Font = new Font2("Lucida Sans Unicode", 8F, global::BaseLibS.Graph.FontStyle2.Regular), ForeColor = Color2.Black, TotalMin = 0, TotalMax = 10, ZoomMin = 0, ZoomMax = 10 };
            this.axisPanel.Controls.Add(BasicControl.CreateControl(this.axis));
            this.moveLeftButton.BackgroundImage = Properties.Resources.moveLeftButton;
            this.moveLeftButton.BackgroundImageLayout = ImageLayout.Stretch;
            this.moveRightButton.BackgroundImage = Properties.Resources.moveRightButton;
            this.moveRightButton.BackgroundImageLayout = ImageLayout.Stretch;
            this.refreshButton.BackgroundImage = Properties.Resources.refreshButton;
            this.refreshButton.BackgroundImageLayout = ImageLayout.Stretch;
            // Placeholder range until SetDimensionRanges. The end argument is one past MaxVal, so
            // vals holds 0..99.
            this.controlIm = new ThirdDimensionControlIm { MinVal = 0, MaxVal = 99, vals = ArrayUtils.ToDoubles(ArrayUtils.ConsecutiveInts(0, 100)), Dock = DockStyle.Fill, Margin = new Padding(0) };
            // Unlike the other two sub-controls, this one gets no vals array here.
            this.controlRt = new ThirdDimensionControlRt { MinVal = 0, MaxVal = 200, Dock = DockStyle.Fill, Margin = new Padding(0) };
            // Forwards the RT control's precursor selection with this control as the sender.
            this.controlRt.SetPrecursors += (sender, precursors) =>
            {
                this.SetPrecursors?.Invoke(this, precursors);
            };
            // Holds 200..2000 inclusive, which is 1801 values matching MinVal and MaxVal.
            this.controlMz = new ThirdDimensionControlMz { MinVal = 200, MaxVal = 2000, vals = ArrayUtils.ToDoubles(ArrayUtils.ConsecutiveInts(200, 2001)), Dock = DockStyle.Fill, Margin = new Padding(0) };

            moveLeftButton.Click += this.MoveLeftButton_OnClick;
            moveRightButton.Click += this.MoveRightButton_OnClick;
            comboBox1.SelectedIndexChanged += this.ComboBox_OnSelectionChanged;
            refreshButton.Click += this.RefreshButton_OnClick;
            resolutionTextBox.TextChanged += this.TextBox_OnTextChangedResolution;
            resolutionTextBox.MouseLeave += this.TextBoxResolution_OnMouseLeave;

            //combobox for third dimension selection
            comboBox1.Items.Add(this.controlIm);
            comboBox1.Items.Add(this.controlRt);
            comboBox1.Items.Add(this.controlMz);

            // Must come after the handler wiring above, so the initial selection fills subPanel
            // and sets the axis. No listeners exist yet, so `?.Invoke` skips building the event
            // arguments and Resolution is never called before the handle exists.
            this.currentControl = this.controlIm;
        }

        /// <summary>
        /// Raised only when the RT sub-control raises its own SetPrecursors, and it carries that
        /// tuple unchanged.
        /// </summary>
        public event EventHandler<(int[] precursorIndices, int[] productIndices, double[] timeValues)> SetPrecursors;

        /// <summary>
        /// Appends a plain string after the three controls. Selecting it makes currentControl null,
        /// so CurrentControlChanged raises no events, leaves subPanel empty and keeps the previous
        /// axis range.
        /// </summary>
        public void Add(string name)
        {
            this.names.Add(name);
            comboBox1.Items.Add(name);
        }

        /// <summary>
        /// Gives -1 when nothing is selected. The initial 0 is always overwritten, either on the UI
        /// thread through Invoke or directly.
        /// </summary>
        public int SelectedIndex
        {
            get
            {
                int result = 0;
                if (this.InvokeRequired)
                {
                    // Marshals to the UI thread when called from another thread.
                    this.Invoke((Action)(() => { result = comboBox1.SelectedIndex; }));
                }
                else
                {
                    result = comboBox1.SelectedIndex;
                }

                return result;
            }

            // The setter does not marshal, so it must run on the UI thread. It goes through
            // SelectedIndexChanged like a user selection and therefore raises the type and value
            // events.
            set => comboBox1.SelectedIndex = value;
        }

        /// <summary>
        /// Always goes through Invoke, which runs the delegate synchronously, also on the UI
        /// thread. For example, the default text "30000" gives 30000f, while text that does not
        /// parse gives 0.
        /// </summary>
        public float Resolution
        {
            get
            {
                // Stays 0 when the text does not parse, or when Invoke throws, for example before
                // the window handle exists.
                float result = 0;
                try
                {
                    this.Invoke((Action)(() => {
                        if (Parser.TryFloat(this.resolutionTextBox.Text, out var intval))
                        {
                            result = intval;
                        }
                    }));
                }
                catch (Exception)
                {
                }

                return result;
            }
        }

        /// <summary>
        /// For each selection of a control item this is raised before ThirdDimensionValueChanged.
        /// </summary>
        public event EventHandler<ThirdDimensionTypeChangedEvent> ThirdDimensionTypeChanged;

        /// <summary>
        /// Each type event names the two axes left on the heat map. The selected control is the
        /// hidden third one, so choosing ion mobility shows m/z against RT.
        /// </summary>
        private ThirdDimensionTypeChangedEvent TypeChangeEventMsRt => new ThirdDimensionTypeChangedEvent(
            (this.controlMz.ToString(), this.controlRt.ToString()), (this.controlMz.MinVal, this.controlMz.MaxVal), (this.controlRt.MinVal, this.controlRt.MaxVal), VisibleData.MsAndRt);

        /// <summary>
        /// Each of these is built again on every read, so it carries the MinVal and MaxVal current
        /// at that moment, such as the ranges SetDimensionRanges has just set.
        /// </summary>
        private ThirdDimensionTypeChangedEvent TypeChangeEventMsIm => new ThirdDimensionTypeChangedEvent(
            (this.controlMz.ToString(), this.controlIm.ToString()), (this.controlMz.MinVal, this.controlMz.MaxVal), (this.controlIm.MinVal, this.controlIm.MaxVal), VisibleData.MsAndIm);

        private ThirdDimensionTypeChangedEvent TypeChangeEventRtIm => new ThirdDimensionTypeChangedEvent(
            (this.controlRt.ToString(), this.controlIm.ToString()), (this.controlRt.MinVal, this.controlRt.MaxVal), (this.controlIm.MinVal, this.controlIm.MaxVal), VisibleData.RtAndIm);
        /// <summary>
        /// Ion mobility supplies a min–max window from its slider.
        /// </summary>
        private ThirdDimensionValuesChangedEvent ZValuesChangedMsRt => new ThirdDimensionValuesChangedEvent(
            this.controlIm.SliderMinValue, this.controlIm.SliderMaxValue, this.Resolution);

        /// <summary>
        /// RT has a single slider value, passed as both bounds.
        /// </summary>
        private ThirdDimensionValuesChangedEvent ZValuesChangedMsIm => new ThirdDimensionValuesChangedEvent(
            this.controlRt.SliderValue, this.controlRt.SliderValue, this.Resolution);

        private ThirdDimensionValuesChangedEvent ZValuesChangedRtIm => new ThirdDimensionValuesChangedEvent(
            this.controlMz.SliderMinValue, this.controlMz.SliderMinValue, this.Resolution);

        private void ComboBox_OnSelectionChanged(object sender, EventArgs e)
        {
            this.CurrentControlChanged();
        }

        private void CurrentControlChanged()
        {
            // currentControl is read afresh for each test, and == compares references, so at most
            // one of the three branches runs.
            if (this.currentControl == controlIm)
            {
                // Listeners get the type and value events before the sub-control is swapped in and
                // the axis is reset below.
                this.ThirdDimensionTypeChanged?.Invoke(this, this.TypeChangeEventMsRt);
                this.ThirdDimensionValueChanged?.Invoke(this, this.ZValuesChangedMsRt);
            }
            if (this.currentControl == controlRt)
            {
                this.ThirdDimensionTypeChanged?.Invoke(this, this.TypeChangeEventMsIm);
                this.ThirdDimensionValueChanged?.Invoke(this, this.ZValuesChangedMsIm);
            }
            if (this.currentControl == controlMz)
            {
                this.ThirdDimensionTypeChanged?.Invoke(this, this.TypeChangeEventRtIm);
                this.ThirdDimensionValueChanged?.Invoke(this, this.ZValuesChangedRtIm);
            }

            // Clear detaches the previous sub-control without disposing it, so the same instance
            // can be added back when it is selected again.
            this.subPanel.Controls.Clear();
            this.subPanel.Controls.Add(this.currentControl as UserControl);
            if (this.currentControl == null)
            {
                return;
            }
            // Total and zoom are both reset to the full range of the newly selected dimension.
            this.axis.TotalMin = this.currentControl.MinVal;
            this.axis.TotalMax = this.currentControl.MaxVal;
            this.axis.ZoomMin = this.currentControl.MinVal;
            this.axis.ZoomMax = this.currentControl.MaxVal;
            this.currentControl.SetMinMax();
            this.axis.Invalidate();
        }

        /// <summary>
        /// Both move buttons only delegate to the selected sub-control, and this class raises no
        /// value event here. The refresh button sends the new slider values to listeners.
        /// </summary>
        private void MoveLeftButton_OnClick(object sender, EventArgs e)
        {
            this.currentControl.MoveLeft();
        }

        private void MoveRightButton_OnClick(object sender, EventArgs e)
        {
            this.currentControl.MoveRight();
        }

        /// <summary>
        /// Raised when a control item is selected, after ThirdDimensionTypeChanged, and again on
        /// each refresh click.
        /// </summary>
        public event EventHandler<ThirdDimensionValuesChangedEvent> ThirdDimensionValueChanged;

        private void RefreshButton_OnClick(object sender, EventArgs e)
        {
            // Requires HeatMapSettings to be set. Resolution is stored before the value event so
            // listeners read the new value.
            this.HeatMapSettings.Resolution = this.Resolution;
            // Equals is called on currentControl itself, and at most one of the three tests
            // matches.
            if (this.currentControl.Equals(this.controlIm)) this.ThirdDimensionValueChanged?.Invoke(this, this.ZValuesChangedMsRt);
            if (this.currentControl.Equals(this.controlRt)) this.ThirdDimensionValueChanged?.Invoke(this, this.ZValuesChangedMsIm);
            if (this.currentControl.Equals(this.controlMz)) this.ThirdDimensionValueChanged?.Invoke(this, this.ZValuesChangedRtIm);
        }

        /// <summary>
        /// Fills the real ranges from the data, then re-raises the events for the current
        /// dimension.
        /// </summary>
        internal void SetDimensionRanges(IHeatMapData heatMapData, int fileIndex)
        {
            // The RT sub-control is filled from the data and file index before the m/z and ion
            // mobility ranges are set.
            this.controlRt.SetInitialValues(heatMapData, fileIndex);

            // Requires HeatMapSettings to be set. The tuple is fetched for
            // HeatMapSettings.SelectedFileIndex, while the other calls here use fileIndex. Only
            // its first two items, which become the m/z bounds, are read.
            Tuple<double, double, double, double, double, double, double> ranges = heatMapData.GetRanges(this.HeatMapSettings.SelectedFileIndex);
            this.controlMz.MinVal = ranges.Item1;
            this.controlMz.MaxVal = ranges.Item2;

            // The ion mobility range depends on this count. With numIms = 0, vals is empty, half
            // is 0, and the maximum index passed below is Math.Min(-1, 5) = -1.
            int numIms = heatMapData.GetMs1MaxNumIms(fileIndex, true);
            // Ion mobility is indexed from 1, and vals holds 1..numIms.
            this.controlIm.MinVal = 1;
            this.controlIm.MaxVal = numIms;
            this.controlIm.vals = ArrayUtils.ToDoubles(ArrayUtils.ConsecutiveInts(1, numIms + 1));
            this.controlIm.SetMinMax();

            // This starts the slider on a window of up to 11 indices around the middle. For
            // example, numIms = 40 gives half = 20 and indices 15..25, which are values 16..26.
            int half = this.controlIm.vals.Length / 2;
            this.controlIm.MoveToIndMin(Math.Max(0, half - 5));
            this.controlIm.MoveToIndMax(Math.Min(this.controlIm.vals.Length - 1, half + 5));
            this.controlIm.Invalidate();

            // Pushes the new ranges to the axis and to listeners.
            this.CurrentControlChanged();
        }

        /// <summary>
        /// Both text box handlers do nothing. A new resolution only takes effect the next time
        /// Resolution is read, for example on a refresh click.
        /// </summary>
        private void TextBox_OnTextChangedResolution(object sender, EventArgs e)
        {
        }

        private void TextBoxResolution_OnMouseLeave(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// InitializeComponent leaves components null, so the base class does all the disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out two rows. The 55-pixel top row holds the 349-pixel combo box and, to its right,
        /// the axis panel. The lower row holds a 168-pixel column, with the three buttons above the
        /// resolution box, next to subPanel, which hosts the selected sub-control.
        /// </summary>
        private void InitializeComponent()
        {
            this.tableLayoutPanel1 = new TableLayoutPanel();
            this.tableLayoutPanel2 = new TableLayoutPanel();
            this.comboBox1 = new ComboBox();
            this.axisPanel = new Panel();
            this.tableLayoutPanel3 = new TableLayoutPanel();
            this.tableLayoutPanel4 = new TableLayoutPanel();
            this.resolutionTextBox = new TextBox();
            this.tableLayoutPanel5 = new TableLayoutPanel();
            this.moveLeftButton = new Button();
            this.moveRightButton = new Button();
            this.refreshButton = new Button();
            this.subPanel = new Panel();
            this.tableLayoutPanel1.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            this.tableLayoutPanel3.SuspendLayout();
            this.tableLayoutPanel4.SuspendLayout();
            this.tableLayoutPanel5.SuspendLayout();
            this.SuspendLayout();
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.tableLayoutPanel2, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.tableLayoutPanel3, 0, 1);
            this.tableLayoutPanel1.Dock = DockStyle.Fill;
            this.tableLayoutPanel1.Location = new Point(0, 0);
            this.tableLayoutPanel1.Margin = new Padding(0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 2;
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 55F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel1.Size = new Size(992, 157);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.ColumnCount = 3;
            this.tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 349F));
            this.tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 32F));
            this.tableLayoutPanel2.Controls.Add(this.comboBox1, 0, 0);
            this.tableLayoutPanel2.Controls.Add(this.axisPanel, 1, 0);
            this.tableLayoutPanel2.Dock = DockStyle.Fill;
            this.tableLayoutPanel2.Location = new Point(0, 0);
            this.tableLayoutPanel2.Margin = new Padding(0);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 1;
            this.tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel2.Size = new Size(992, 55);
            this.tableLayoutPanel2.TabIndex = 0;
            // 
            // comboBox1
            // 
            this.comboBox1.Dock = DockStyle.Fill;
            this.comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBox1.FormattingEnabled = false;
            this.comboBox1.Location = new Point(0, 0);
            this.comboBox1.Margin = new Padding(0);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new Size(349, 39);
            this.comboBox1.TabIndex = 0;
            // 
            // axisPanel
            // 
            this.axisPanel.Dock = DockStyle.Fill;
            this.axisPanel.Location = new Point(349, 0);
            this.axisPanel.Margin = new Padding(0);
            this.axisPanel.Name = "axisPanel";
            this.axisPanel.Size = new Size(611, 55);
            this.axisPanel.TabIndex = 1;
            // 
            // tableLayoutPanel3
            // 
            this.tableLayoutPanel3.ColumnCount = 2;
            this.tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 168F));
            this.tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel3.Controls.Add(this.tableLayoutPanel4, 0, 0);
            this.tableLayoutPanel3.Controls.Add(this.subPanel, 1, 0);
            this.tableLayoutPanel3.Dock = DockStyle.Fill;
            this.tableLayoutPanel3.Location = new Point(0, 55);
            this.tableLayoutPanel3.Margin = new Padding(0);
            this.tableLayoutPanel3.Name = "tableLayoutPanel3";
            this.tableLayoutPanel3.RowCount = 1;
            this.tableLayoutPanel3.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel3.Size = new Size(992, 102);
            this.tableLayoutPanel3.TabIndex = 1;
            // 
            // tableLayoutPanel4
            // 
            this.tableLayoutPanel4.ColumnCount = 1;
            this.tableLayoutPanel4.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel4.Controls.Add(this.resolutionTextBox, 0, 1);
            this.tableLayoutPanel4.Controls.Add(this.tableLayoutPanel5, 0, 0);
            this.tableLayoutPanel4.Dock = DockStyle.Fill;
            this.tableLayoutPanel4.Location = new Point(0, 0);
            this.tableLayoutPanel4.Margin = new Padding(0);
            this.tableLayoutPanel4.Name = "tableLayoutPanel4";
            this.tableLayoutPanel4.RowCount = 2;
            this.tableLayoutPanel4.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            this.tableLayoutPanel4.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            this.tableLayoutPanel4.Size = new Size(168, 102);
            this.tableLayoutPanel4.TabIndex = 0;
            // 
            // resolutionTextBox
            // 
            this.resolutionTextBox.Dock = DockStyle.Fill;
            this.resolutionTextBox.Location = new Point(0, 51);
            this.resolutionTextBox.Margin = new Padding(0);
            this.resolutionTextBox.Name = "resolutionTextBox";
            this.resolutionTextBox.Size = new Size(168, 38);
            this.resolutionTextBox.TabIndex = 0;
            // 
            // tableLayoutPanel5
            // 
            this.tableLayoutPanel5.ColumnCount = 3;
            this.tableLayoutPanel5.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33333F));
            this.tableLayoutPanel5.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33333F));
            this.tableLayoutPanel5.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33333F));
            this.tableLayoutPanel5.Controls.Add(this.moveLeftButton, 0, 0);
            this.tableLayoutPanel5.Controls.Add(this.moveRightButton, 1, 0);
            this.tableLayoutPanel5.Controls.Add(this.refreshButton, 2, 0);
            this.tableLayoutPanel5.Dock = DockStyle.Fill;
            this.tableLayoutPanel5.Location = new Point(0, 0);
            this.tableLayoutPanel5.Margin = new Padding(0);
            this.tableLayoutPanel5.Name = "tableLayoutPanel5";
            this.tableLayoutPanel5.RowCount = 1;
            this.tableLayoutPanel5.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel5.Size = new Size(168, 51);
            this.tableLayoutPanel5.TabIndex = 1;
            // 
            // moveLeftButton
            // 
            this.moveLeftButton.Dock = DockStyle.Fill;
            this.moveLeftButton.Location = new Point(0, 0);
            this.moveLeftButton.Margin = new Padding(0);
            this.moveLeftButton.Name = "moveLeftButton";
            this.moveLeftButton.Size = new Size(22, 22);
            this.moveLeftButton.TabIndex = 0;
            this.moveLeftButton.UseVisualStyleBackColor = true;
            // 
            // moveRightButton
            // 
            this.moveRightButton.Dock = DockStyle.Fill;
            this.moveRightButton.Location = new Point(56, 0);
            this.moveRightButton.Margin = new Padding(0);
            this.moveRightButton.Name = "moveRightButton";
            this.moveRightButton.Size = new Size(22, 22);
            this.moveRightButton.TabIndex = 1;
            this.moveRightButton.UseVisualStyleBackColor = true;
            // 
            // refreshButton
            // 
            this.refreshButton.Dock = DockStyle.Fill;
            this.refreshButton.Location = new Point(112, 0);
            this.refreshButton.Margin = new Padding(0);
            this.refreshButton.Name = "refreshButton";
            this.refreshButton.Size = new Size(22, 22);
            this.refreshButton.TabIndex = 2;
            this.refreshButton.UseVisualStyleBackColor = true;
            // 
            // subPanel
            // 
            this.subPanel.Dock = DockStyle.Fill;
            this.subPanel.Location = new Point(168, 0);
            this.subPanel.Margin = new Padding(0);
            this.subPanel.Name = "subPanel";
            this.subPanel.Size = new Size(824, 102);
            this.subPanel.TabIndex = 1;
            // 
            // ThirdDimensionSelectorControl
            // 
            this.AutoScaleDimensions = new SizeF(16F, 31F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Margin = new Padding(8, 7, 8, 7);
            this.Name = "ThirdDimensionSelectorControl";
            this.Size = new Size(992, 157);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel2.ResumeLayout(false);
            this.tableLayoutPanel3.ResumeLayout(false);
            this.tableLayoutPanel4.ResumeLayout(false);
            this.tableLayoutPanel4.PerformLayout();
            this.tableLayoutPanel5.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
