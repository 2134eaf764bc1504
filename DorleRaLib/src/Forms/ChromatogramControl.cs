/*
 * A Windows Forms chromatogram viewer that lays out a plot pane, a time strip and three numeric
 * axes in a table, and keeps the visible retention-time window in step with a shared settings
 * object. Zooming the top or bottom axis writes the range into the settings' RtBounds. An RtBounds
 * property-change notification then refetches a TIC or mass-trace grid from the remote data
 * source, with one bin per pane pixel, and reapplies the zoom. Assigning Data or Values rescales
 * the left intensity axis from the largest intensity, optionally logged, and copies that axis'
 * total range into the pane. The cached arrays are dropped when the zoom is set or the display
 * mode changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BaseLib.Forms;
using BaseLib.Forms.Base;
using BaseLib.Graphic;
using BaseLibS.Graph;
using BaseLibS.Graph.Axis;
using BaseLibS.Graph.Base;
using DorleRaLibS.Base;
using Color = System.Drawing.Color;

namespace DorleRaLib.Forms
{
    public class ChromatogramControl : UserControl
    {
        // fields
        protected bool fullZoom = true;
        /// <summary>
        /// When true, axis scaling uses the natural log of each positive intensity; zero and
        /// negative intensities are skipped.
        /// </summary>
        public bool Logarithmic { get; set; }
        /// <summary>
        /// Reset to NaN in the constructor and at the start of every fetch; no other value is
        /// assigned here.
        /// </summary>
        public double MaxIntensity { get; set; }
        /// <summary>
        /// Grid from GetTicOnGrid. Only row 1 is read here, as intensities, so an assigned array
        /// needs at least two rows.
        /// </summary>
        private double[][] data;
        /// <summary>
        /// Mass-trace intensity grid from GetChromatogramValues; every cell counts when the
        /// intensity axis is scaled.
        /// </summary>
        private double[,] values;
        private IChromatogramData _remoteData;
        /// <summary>
        /// Its RtBounds sets both the window that is fetched and the zoom of both time axes.
        /// </summary>
        private IChromatogramSettings _settings { get; set; }
        /// <summary>
        /// Chooses between mass traces (Values) and the TIC (Data) when data is fetched.
        /// </summary>
        public bool ShowMassTraces { get; set; }
        public ChromatogramPaneView ChromatogramPanel { get; private set; }

        // event handler
        public event ZoomChangeHandler OnZoomChange;
        /// <summary>
        /// When true, the intensity axis is fitted only while its TotalMin is NaN, so later data
        /// keeps the first scale instead of refitting.
        /// </summary>
        public bool fixedScale;
        private TableLayoutPanel tableLayoutPanel1;
        private NumericAxisView bottomAxis;
        private NumericAxisView leftAxis;
        private NumericAxisView topAxis;
        private BasicControl bottomAxisControl;
        private BasicControl leftAxisControl;
        private BasicControl topAxisControl;
        private TimeInfoStripChromatogramView timeInfoStrip;
        private BasicControl chromatogramPaneControl;

        // constructors
        public ChromatogramControl(IChromatogramSettings settings, IChromatogramData remoteData)
        {
            // The handler reacts to RtBounds only; every other property name falls through the
            // switch.
            _settings = settings;
            _settings.PropertyChanged += (sender, args) =>
            {
                switch (args.PropertyName)
                {
                    case nameof(settings.RtBounds):
                        SettingsZoomChanged();

                        break;
                }
            };
            _remoteData = remoteData;

            // Builds the axes, pane and layout. Every property setter below touches these
            // controls, so this must run first.
            InitializeComponent2();

            bottomAxis.Font = GraphUtil.defaultFont;
            topAxis.Font = GraphUtil.defaultFont;
            leftAxis.Font = GraphUtil.defaultFont;

            // Starts with no cached chromatogram, so the first fetch decides the intensity scale.
            InvalidateData();
            MaxIntensity = double.NaN;

            this.ResizeRedraw = true;

            // Gives the pane a reference back to this control.
            ChromatogramPanel.MsSpectrumPlot = this;

            leftAxis.Positioning = AxisPositioning.Left;
            leftAxis.Reverse = true;

            bottomAxis.Positioning = AxisPositioning.Below;
            bottomAxis.ZoomType = AxisZoomType.Max;

            topAxis.ZoomType = AxisZoomType.Min;

            // Zooming either time axis writes the range into the settings instead of redrawing
            // directly. The redraw happens in SettingsZoomChanged, once the settings report that
            // RtBounds changed.
            topAxis.OnZoomChange += SetSettingsZoom;
            bottomAxis.OnZoomChange += SetSettingsZoom;
            // init attributes

            this.BackColor = Color.White;
            // FillColor colors the host of the plot pane, separately from the axes, which
            // BackColor colors.
            this.FillColor = Color.White;

            this.LabelFont = new Font2("Arial Unicode MS", 10);
            this.LineColor = Color2.Black;
            this.LineWidth = 0.5;
            this.Logarithmic = false;
            this.MajorTickLength = 6;
            this.MajorTickLineWidth = 0.5;
            this.MaxIntensity = double.NaN;
            this.MinorTickLength = 3;
            this.MinorTickLineWidth = 0.5;
            this.NumbersFont = new Font2("Arial", 8);
            this.Margin = new Padding(0);
            this.Name = "chromatogramViewer";
            this.ShowMassTraces = false;
            this.TabIndex = 0;
            this.XLabel = "Retention time";
            this.YLabel = "Intensity";
        }


        /// <summary>
        /// Packs an axis zoom into RtBounds as (min, max); the sender argument is not used.
        /// </summary>
        private void SetSettingsZoom(object o, double min, double max)
        {
            _settings.RtBounds = (min, max);
        }

        /// <summary>
        /// Refetches for the new window before applying it, so the bin grid is built for RtBounds.
        /// </summary>
        private void SettingsZoomChanged()
        {
            ProvideChromatogramData();
            SetZoom(_settings.RtBounds.Item1, _settings.RtBounds.Item2);

            this.Invalidate(true);
        }

        // private methods
        private void InitializeComponent2()
        {
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.bottomAxis = new NumericAxisView();
            this.leftAxis = new NumericAxisView();
            this.topAxis = new NumericAxisView();
            // The pane gets the same settings and data source as this control.
            this.ChromatogramPanel = new ChromatogramPaneView(_settings, _remoteData);
            this.timeInfoStrip = new TimeInfoStripChromatogramView();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel
            // 
            this.tableLayoutPanel1.ColumnCount = 2;
            // Column 0 is a fixed 43-pixel strip for the left axis; column 1 takes the rest of the
            // width.
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Absolute, 43F));
            this.tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            
            this.bottomAxisControl = BasicControl.CreateControl(bottomAxis);
            this.leftAxisControl = BasicControl.CreateControl(leftAxis);
            this.topAxisControl = BasicControl.CreateControl(topAxis);

            // Cells are (column, row): top axis in row 0, left axis beside the pane in row 1, time
            // strip in row 2, bottom axis in row 3.
            this.tableLayoutPanel1.Controls.Add(this.bottomAxisControl, 1, 3);
            this.tableLayoutPanel1.Controls.Add(this.leftAxisControl, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.topAxisControl, 1, 0);
            this.chromatogramPaneControl = BasicControl.CreateControl(ChromatogramPanel);
            this.tableLayoutPanel1.Controls.Add(this.chromatogramPaneControl, 1, 1);

            this.tableLayoutPanel1.Controls.Add(BasicControl.CreateControl(timeInfoStrip), 1, 2);

            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 4;
            // Row heights are a 32-pixel top axis, a pane filling the remainder, an 8-pixel time
            // strip and a 40-pixel bottom axis.
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(System.Windows.Forms.SizeType.Absolute, 32F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(System.Windows.Forms.SizeType.Absolute, 8F));
            this.tableLayoutPanel1.RowStyles.Add(new RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(568, 259);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // bottomAxis
            // 
            this.bottomAxis.BackColor = Color2.White;
            this.bottomAxis.Font = new Font2("Lucida Sans Unicode", 8.25F, FontStyle2.Regular);
            this.bottomAxis.ForeColor = Color2.Black;
            // These placeholder texts are overwritten by XLabel and YLabel at the end of the
            // constructor.
            this.bottomAxis.Text = "numericAxis1";
            // 
            // leftAxis
            // 
            this.leftAxis.BackColor = Color2.White;
            this.leftAxis.Font = new Font2("Lucida Sans Unicode", 8.25F, FontStyle2.Regular);
            this.leftAxis.ForeColor = Color2.Black;
            this.leftAxis.Text = "numericAxis2";
            // 
            // topAxis
            // 
            this.topAxis.BackColor = Color2.White;
            this.topAxis.Font = new Font2("Lucida Sans Unicode", 8.25F, FontStyle2.Regular);
            this.topAxis.ForeColor = Color2.Black;
            this.topAxis.Text = "numericAxis3";
            // 
            // ChromatogramPlot
            // 

            this.Controls.Add(this.tableLayoutPanel1);
            this.Name = "ChromatogramSpectrumPlot";
            this.Size = new System.Drawing.Size(568, 259);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Exports this whole control, axes included, through ExportGraphics.
        /// </summary>
        internal void SaveAs()
        {
            ExportGraphics.ExportGraphic(this, null);
        }

        /// <summary>
        /// The getter strips the last seven characters, which the setter fills with " (full)". For
        /// example, "Retention time (full)" returns "Retention time"; a text shorter than seven
        /// characters returns an empty string.
        /// </summary>
        public string XLabel
        {
            get
            {
                string label = topAxis.Text;
                int index = label.Length - 7;
                if (index < 0)
                {
                    index = 0;
                }
                return label.Substring(0, index);
            }
            set
            {
                // Both time axes carry the same label, told apart by the suffix.
                topAxis.Text = value + " (full)";
                bottomAxis.Text = value + " (zoom)";
            }
        }

        public string YLabel
        {
            get { return leftAxis.Text; }
            set { leftAxis.Text = value; }

        }

        /// <summary>
        /// Applies a retention-time window to both time axes and the pane, drops the cached arrays
        /// and repaints.
        /// </summary>
        public void SetZoom(double min, double max)
        {
            bottomAxis.ZoomMin = min;
            bottomAxis.ZoomMax = max;
            topAxis.ZoomMin = min;
            topAxis.ZoomMax = max;
            UpdateRange(min, max, false);

            bottomAxis.Invalidate();
            topAxis.Invalidate();

            ChromatogramPanel.XMin = min;
            ChromatogramPanel.XMax = max;

            // Data and Values belonged to the old window, so they are cleared. Because the fields
            // are cleared directly, the intensity axis keeps its last scale.
            InvalidateData();

            // When called from a thread other than the one that owns the control, the repaint
            // request is posted through Invoke.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => this.Invalidate(true)));
            }
            else
            {
                this.Invalidate(true);
            }
            ChromatogramPanel.Invalidate();
        }

        /// <summary>
        /// Switches to the TIC view; the cleared cache means TIC data arrives with the next fetch.
        /// </summary>
        internal void DisplayTic()
        {
            ShowMassTraces = false;
            InvalidateData();
            this.Invalidate(true);
            ChromatogramPanel.Invalidate();
        }

        /// <summary>
        /// Switches to mass traces; Values is filled by the next fetch.
        /// </summary>
        internal void DisplayMassTraces()
        {
            ShowMassTraces = true;
            InvalidateData();
            this.Invalidate(true);
            ChromatogramPanel.Invalidate();
        }

        /// <summary>
        /// Repaints with the cache cleared and the display mode unchanged.
        /// </summary>
        internal void RefreshPlot()
        {
            InvalidateData();
            this.Invalidate(true);
            ChromatogramPanel.Invalidate();
        }

        // public methods
        public double[][] Data
        {
            get
            {
                return data;
            }
            // A non-null grid rescales the intensity axis from row 1 and copies the axis' total
            // range into the pane's Y bounds; null only stores null.
            set
            {
                data = value;
                if (data != null)
                {
                    AdjustIntensityAxisTic();
                    ChromatogramPanel.YMin = leftAxis.TotalMin;
                    ChromatogramPanel.YMax = leftAxis.TotalMax;
                    leftAxis.Invalidate();
                    this.Invalidate(true);
                    ChromatogramPanel.Invalidate();
                }
            }
        }

        public double[,] Values
        {
            get
            {
                return values;
            }
            // Same as Data, but scales from every cell of the 2D grid.
            set
            {
                values = value;
                if (values != null)
                {
                    AdjustIntensityAxisTraces();
                    ChromatogramPanel.YMin = leftAxis.TotalMin;
                    ChromatogramPanel.YMax = leftAxis.TotalMax;
                    leftAxis.Invalidate();

                    this.Invalidate(true);
                    ChromatogramPanel.Invalidate();
                }
            }
        }

        public void FireDataNeeded()
        {
        }

        /// <summary>
        /// Tick positions come from the bottom axis, laid out for its host's current size. The top
        /// axis is used only when no bottom axis exists.
        /// </summary>
        public double[][] GetXTics()
        {
            if (bottomAxis != null)
            {
                return bottomAxis.GetTics(bottomAxisControl.Width, bottomAxisControl.Height);
            }
            else if (topAxis != null)
            {
                return topAxis.GetTics(topAxisControl.Width, topAxisControl.Height);
            }
            return null;
        }

        public double[][] GetYTics()
        {
            // Null when the left axis does not exist.
            return leftAxis?.GetTics(leftAxisControl.Width, leftAxisControl.Height);
        }

        /// <summary>
        /// Clears only the cached fields, not the axis ranges or pane bounds derived from them.
        /// </summary>
        public void InvalidateData()
        {
            data = null;
            values = null;
        }

        /// <summary>
        /// Finds the largest intensity, or its natural log, and sets the left axis from 0 to 3%
        /// above it. Because max starts at 0 and NaN never compares greater, zeros, negatives and
        /// negative logs never raise it. For example, cells 0, 50 and 200 give max 200 and a range
        /// of 0 to 206; in logarithmic mode, ln 200 ≈ 5.30 gives 0 to about 5.46.
        /// </summary>
        private void AdjustIntensityAxisTraces()
        {
            double max = 0;
            if (values == null)
            {
                return;
            }
            foreach (double intensity in values)
            {
                double value;
                if (Logarithmic)
                {
                    value = (intensity > 0) ? Math.Log(intensity) : double.NaN;
                }
                else
                {
                    value = intensity;
                }
                if (value > max)
                {
                    max = value;
                }
            }
            if (!fixedScale)
            {
                if (leftAxis != null)
                {
                    // If every intensity is zero (or, in log mode, at most 1), there is no scale,
                    // so the whole range becomes NaN.
                    if (max == 0)
                    {
                        leftAxis.TotalMin = double.NaN;
                        leftAxis.TotalMax = double.NaN;
                        leftAxis.ZoomMin = double.NaN;
                        leftAxis.ZoomMax = double.NaN;
                    }
                    else
                    {
                        leftAxis.TotalMin = 0;
                        // 3% headroom keeps the tallest point below the end of the axis.
                        leftAxis.TotalMax = max * 1.03;

                        // the zoom should never be bigger than the "total" values
                        leftAxis.ZoomMin = 0;
                        leftAxis.ZoomMax = max * 1.03;
                    }
                }
            }
            else
            {
                // With a fixed scale, the axis is fitted only when no range exists yet, such as at
                // the first data or after an all-zero grid; otherwise the old range stays.
                if (leftAxis != null && max > 0 && double.IsNaN(leftAxis.TotalMin))
                {
                    leftAxis.TotalMin = 0;
                    leftAxis.TotalMax = max * 1.03;

                    // the zoom should never be bigger than the "total" values
                    leftAxis.ZoomMin = 0;
                    leftAxis.ZoomMax = max * 1.03;
                }
            }
        }

        /// <summary>
        /// Same scaling as AdjustIntensityAxisTraces, but it reads row 1 of Data, so a jagged array
        /// with fewer than two rows throws IndexOutOfRangeException.
        /// </summary>
        private void AdjustIntensityAxisTic()
        {
            double max = 0;
            if (data == null)
            {
                return;
            }
            foreach (double intensity in data[1])
            {
                double value;
                if (Logarithmic)
                {
                    value = (intensity > 0) ? Math.Log(intensity) : double.NaN;
                }
                else
                {
                    value = intensity;
                }
                if (value > max)
                {
                    max = value;
                }
            }
            if (!fixedScale)
            {
                if (leftAxis != null)
                {
                    if (max == 0)
                    {
                        leftAxis.TotalMin = double.NaN;
                        leftAxis.TotalMax = double.NaN;
                        leftAxis.ZoomMin = double.NaN;
                        leftAxis.ZoomMax = double.NaN;
                    }
                    else
                    {
                        leftAxis.TotalMin = 0;
                        leftAxis.TotalMax = max * 1.03;

                        // the zoom should never be bigger than the "total" values
                        leftAxis.ZoomMin = 0;
                        leftAxis.ZoomMax = max * 1.03;
                    }
                }
            }
            else
            {
                if (leftAxis != null && max > 0 && double.IsNaN(leftAxis.TotalMin))
                {
                    leftAxis.TotalMin = 0;
                    leftAxis.TotalMax = max * 1.03;

                    // the zoom should never be bigger than the "total" values
                    leftAxis.ZoomMin = 0;
                    leftAxis.ZoomMax = max * 1.03;
                }
            }
        }

        /// <summary>
        /// One bin per horizontal pixel of the pane host, so a 500-pixel-wide pane asks for 500
        /// points.
        /// </summary>
        public int GetBinCount()
        {
            return chromatogramPaneControl.Width;
        }

        /// <summary>
        /// This and the next three getters prefer the bottom axis and return NaN only when neither
        /// time axis exists.
        /// </summary>
        public double GetMinX()
        {
            if (bottomAxis != null)
            {
                return bottomAxis.ZoomMin;
            }
            if (topAxis != null)
            {
                return topAxis.ZoomMin;
            }
            return double.NaN;
        }

        public double GetMaxX()
        {
            if (bottomAxis != null)
            {
                return bottomAxis.ZoomMax;
            }
            if (topAxis != null)
            {
                return topAxis.ZoomMax;
            }
            return double.NaN;
        }

        public double GetTotalMinX()
        {
            if (bottomAxis != null)
            {
                return bottomAxis.TotalMin;
            }
            if (topAxis != null)
            {
                return topAxis.TotalMin;
            }
            return double.NaN;
        }

        public double GetTotalMaxX()
        {
            if (bottomAxis != null)
            {
                return bottomAxis.TotalMax;
            }
            if (topAxis != null)
            {
                return topAxis.TotalMax;
            }
            return double.NaN;
        }

        // helper function for getting a proper chromatogram

        internal void ProvideChromatogramData()
        {
            // Fetches the window in RtBounds, not the axes' current zoom, for the selected file
            // and polarity, with one column per pane pixel. Nothing is fetched until the remote
            // source reports that it is initialized.
            MaxIntensity = double.NaN;

            if (_remoteData.IsInitialized())
            {
                var minX = _settings.RtBounds.Item1;
                var maxX = _settings.RtBounds.Item2;
                int fileInd = _settings.SelectedFileIndex;
                bool positive = _settings.Positive;
                int cols = GetBinCount();

                if (ShowMassTraces)
                {
                    // Assigning through the Values property already rescales the axis and updates
                    // the pane's Y bounds; the remaining settings values are passed straight to
                    // the data source.
                    Values = _remoteData.GetChromatogramValues(_settings.Blur,
                        _settings.RecalTimes,
                        _settings.ReadCentroids(_settings.VisibleData),
                        minX, maxX,
                        cols, fileInd, positive,
                        _settings.VisibleData, _settings.ZIndMin,
                        _settings.ZIndMax,
                        _settings.Resolution, _settings.DiaInd, _settings.UseDotNetCore);

                    AdjustIntensityAxisTraces();
                }
                else
                {
                    // The TIC grid is stored through Data, whose setter scales the axis from row
                    // 1.
                    Data = _remoteData.GetTicOnGrid(fileInd, positive, minX, maxX, cols);

                    AdjustIntensityAxisTic();
                }
            }
        }

        /// <summary>
        /// Backed by the pane host's BackColor, not by a field.
        /// </summary>
        public Color FillColor
        {
            set
            {
                chromatogramPaneControl.BackColor = value;
            }

            get
            {
                return chromatogramPaneControl.BackColor;
            }
        }

        /// <summary>
        /// Pushes one background color to all three axes (as Color2), the layout table and this
        /// control, skipping any axis that is still null.
        /// </summary>
        public override Color BackColor
        {
            get
            {
                return base.BackColor;
            }
            set
            {
                if (topAxis != null)
                {
                    topAxis.BackColor = value.ToColor2();
                }
                if (bottomAxis != null)
                {
                    bottomAxis.BackColor = value.ToColor2();
                }
                if (leftAxis != null)
                {
                    leftAxis.BackColor = value.ToColor2();
                }
                tableLayoutPanel1.BackColor = value;
                base.BackColor = value;
            }
        }

        /// <summary>
        /// This setter and those below fan out to all three axes, while the getters read only the
        /// bottom axis.
        /// </summary>
        public Color2 LineColor
        {
            set
            {
                if (topAxis != null)
                {
                    topAxis.ForeColor = value;
                }
                if (bottomAxis != null)
                {
                    bottomAxis.ForeColor = value;
                }
                if (leftAxis != null)
                {
                    leftAxis.ForeColor = value;
                }
            }

            get
            {
                return bottomAxis.ForeColor;
            }
        }

        /// <summary>
        /// Widths are narrowed to float for the axes, so the getter returns the axis' float value
        /// widened back.
        /// </summary>
        public double LineWidth
        {
            get { return bottomAxis.LineWidth; }
            set
            {
                topAxis.LineWidth = (float)value;
                bottomAxis.LineWidth = (float)value;
                leftAxis.LineWidth = (float)value;
            }
        }

        public int MajorTickLength
        {
            get { return bottomAxis.MajorTickLength; }
            set
            {
                topAxis.MajorTickLength = value;
                bottomAxis.MajorTickLength = value;
                leftAxis.MajorTickLength = value;
            }
        }

        public int MinorTickLength
        {
            get { return bottomAxis.MinorTickLength; }
            set
            {
                topAxis.MinorTickLength = value;
                bottomAxis.MinorTickLength = value;
                leftAxis.MinorTickLength = value;
            }
        }
        public double MajorTickLineWidth
        {
            get { return bottomAxis.MajorTickLineWidth; }
            set
            {
                topAxis.MajorTickLineWidth = (float)value;
                bottomAxis.MajorTickLineWidth = (float)value;
                leftAxis.MajorTickLineWidth = (float)value;
            }
        }
        public double MinorTickLineWidth
        {
            get { return bottomAxis.MinorTickLineWidth; }
            set
            {
                topAxis.MinorTickLineWidth = (float)value;
                bottomAxis.MinorTickLineWidth = (float)value;
                leftAxis.MinorTickLineWidth = (float)value;
            }
        }
        public Font2 NumbersFont
        {
            get { return bottomAxis.numbersFont; }
            set
            {
                topAxis.numbersFont = value;
                bottomAxis.numbersFont = value;
                leftAxis.numbersFont = value;
            }
        }
        public Font2 LabelFont
        {
            get { return bottomAxis.labelFont; }
            set
            {
                topAxis.labelFont = value;
                bottomAxis.labelFont = value;
                leftAxis.labelFont = value;
            }
        }

        /// <summary>
        /// Repaints only the plot pane, leaving the axes and the cache as they are.
        /// </summary>
        public void InvalidateImage()
        {
            ChromatogramPanel.Invalidate();
        }

        /// <summary>
        /// Moves only the bottom axis zoom; unlike SetZoom, it changes neither the settings, the
        /// pane bounds nor the cache.
        /// </summary>
        protected void UpdateZoomBottom(object source, double min, double max)
        {
            if (bottomAxis != null)
            {
                bottomAxis.ZoomMin = min;
                bottomAxis.ZoomMax = max;
                bottomAxis.Invalidate();
            }
        }
        protected void UpdateZoomTop(object source, double min, double max)
        {
            if (topAxis != null)
            {
                topAxis.ZoomMin = min;
                topAxis.ZoomMax = max;
                topAxis.Invalidate();
            }
        }

        /// <summary>
        /// Applies a horizontal zoom to the pane only, drops the cache and announces the pane's new
        /// range through OnZoomChange; the axes are left unchanged.
        /// </summary>
        protected void UpdateZoomHorizontal(object source, double min, double max)
        {
            ChromatogramPanel.XMin = min;
            ChromatogramPanel.XMax = max;
            InvalidateData();
            FireZoomChanged();
            ChromatogramPanel.Invalidate();

        }


        /// <summary>
        /// This and WidenRange forward to the top and bottom axes, skipping any that is null.
        /// </summary>
        public void UpdateRange(double min, double max, bool full)
        {
            topAxis?.UpdateRange(min, max, full);
            bottomAxis?.UpdateRange(min, max, full);
        }

        public void WidenRange(double min, double max, bool full)
        {
            topAxis?.WidenRange(min, max, full);
            bottomAxis?.WidenRange(min, max, full);
        }

        /// <summary>
        /// Reports the pane's X bounds, not the axes' zoom, to OnZoomChange subscribers.
        /// </summary>
        public void FireZoomChanged()
        {
            OnZoomChange?.Invoke(this, ChromatogramPanel.XMin, ChromatogramPanel.XMax);
        }
    }
}
