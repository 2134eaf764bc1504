/*
 * A WinForms control that plots a retention-time alignment chromatogram. It has a left intensity
 * axis, a top full-range time axis and a bottom zoom time axis around a plot pane and a thin time
 * strip. A zoom on either horizontal axis is copied to the other one and to the pane's X range;
 * the cached arrays are then cleared and OnZoomChange is raised. ProvideChromatogramData queries
 * the data source with the current settings and stores mass-trace intensities in Values or binned
 * TIC data in Data. Each setter rescales the left axis and copies its range to the pane's Y
 * limits. InvalidateData clears both arrays.
 */
using BaseLib.Graphic;
using BaseLibS.Graph;
using BaseLibS.Graph.Base;
using DorleRaLibS.Base;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DorleRaLib.Forms
{
	public class RtAlignmentViewer : UserControl
	{

		/// <summary>
		/// Supplies every argument except the time window and bin count for the data-source queries
		/// in ProvideChromatogramData.
		/// </summary>
		private IRtAlignmentViewerSettings _settings;

		/// <summary>
		/// The same data source is handed to the plot pane when it is created in
		/// InitializeComponent2.
		/// </summary>
		private IRtAlignmentViewerData _data;

		public event BaseLib.Forms.ZoomChangeHandler OnZoomChange;

		public bool Logarithmic { get; set; }

		public double MaxIntensity { get; set; }

		/// <summary>
		/// TIC plot data; only the second row, data[1], is read here, as the intensities that set
		/// the left-axis range.
		/// </summary>
		double[][] data = null;

		/// <summary>
		/// Mass-trace intensity grid; every cell is scanned when the left axis is rescaled.
		/// </summary>
		double[,] values = null;

		/// <summary>
		/// When true, AdjustIntensityAxisTraces sets the left axis only if it has no range yet
		/// (TotalMin is NaN), so later data keeps the existing scale.
		/// </summary>
		public bool fixedScale = false;

		public bool ShowMassTraces { get; set; }

		protected bool fullZoom = true;

		public RtAlignmentViewer(IRtAlignmentViewerSettings settings, IRtAlignmentViewerData data)
		{
			this._settings = settings;
			this._data = data;
			// InitializeComponent2 creates the axes, so it must run before the font assignments
			// below touch them.
			InitializeComponent();
			InitializeComponent2();
			this.bottomAxis.Font = GraphUtil.defaultFont;
			this.topAxis.Font = GraphUtil.defaultFont;
			this.leftAxis.Font = GraphUtil.defaultFont;
			InvalidateData();
			MaxIntensity = double.NaN;
			ResizeRedraw = true;
			// Gives the pane a back-reference to this viewer.
			chromatogramPane1.MsSpectrumPlot = this;

			leftAxis.Positioning = BaseLibS.Graph.Axis.AxisPositioning.left;
			// Reversing the left axis flips the direction of the intensity scale relative to the
			// pane.
			leftAxis.Reverse = true;
			bottomAxis.Positioning = BaseLibS.Graph.Axis.AxisPositioning.bottom;
			bottomAxis.ZoomType = BaseLibS.Graph.Axis.AxisZoomType.horizontal;
			topAxis.ZoomType = BaseLibS.Graph.Axis.AxisZoomType.notSpecified;
			// The first two subscriptions mirror a zoom from one horizontal axis onto the other.
			// The next two push the range into the pane.
			topAxis.OnZoomChange += UpdateZoomBottom;
			bottomAxis.OnZoomChange += UpdateZoomTop;
			topAxis.OnZoomChange += UpdateZoomHorizontal;
			bottomAxis.OnZoomChange += UpdateZoomHorizontal;
		}

		private void InitializeComponent2()
		{
			this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
			this.bottomAxis = new BaseLib.Forms.NumericAxisView();
			this.leftAxis = new BaseLib.Forms.NumericAxisView();
			this.topAxis = new BaseLib.Forms.NumericAxisView();
			this.chromatogramPane1 = new DorleRaLib.Forms.RtAlignmentPaneView(_data);
			this.timeInfoStrip = new TimeInfoStripChromatogramView();
			this.tableLayoutPanel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// tableLayoutPanel1
			// 
			this.tableLayoutPanel1.ColumnCount = 2;
			// Column 0 is a fixed 43 pixels wide for the left axis; column 1 takes all remaining
			// width.
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 43F));
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.bottomAxisControl = BaseLib.Forms.Base.BasicControl.CreateControl(this.bottomAxis);
			this.leftAxisControl = BaseLib.Forms.Base.BasicControl.CreateControl(this.leftAxis);
			this.topAxisControl = BaseLib.Forms.Base.BasicControl.CreateControl(this.topAxis);
			// Cell layout: top axis in row 0, pane in row 1, time strip in row 2 and bottom axis
			// in row 3, all in column 1. The left axis sits beside the pane in column 0.
			this.tableLayoutPanel1.Controls.Add(this.bottomAxisControl, 1, 3);
			this.tableLayoutPanel1.Controls.Add(this.leftAxisControl, 0, 1);
			this.tableLayoutPanel1.Controls.Add(this.topAxisControl, 1, 0);
			this.chromatogramPaneControl = BaseLib.Forms.Base.BasicControl.CreateControl(this.chromatogramPane1);
			this.tableLayoutPanel1.Controls.Add(this.chromatogramPaneControl, 1, 1);
			this.tableLayoutPanel1.Controls.Add(BaseLib.Forms.Base.BasicControl.CreateControl(this.timeInfoStrip), 1, 2);
			this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
			this.tableLayoutPanel1.Name = "tableLayoutPanel1";
			this.tableLayoutPanel1.RowCount = 4;
			// Row heights are 32 px, the rest of the height, 8 px and 40 px, matching the cell
			// order above.
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 32F));
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 8F));
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
			this.tableLayoutPanel1.Size = new System.Drawing.Size(617, 290);
			this.tableLayoutPanel1.TabIndex = 1;
			// 
			// bottomAxis
			// 
			this.bottomAxis.BackColor = BaseLibS.Graph.Color2.White;
			this.bottomAxis.Font = new BaseLibS.Graph.Font2("Lucida Sans Unicode", 8.25F, BaseLibS.Graph.FontStyle2.Regular);
			this.bottomAxis.ForeColor = BaseLibS.Graph.Color2.Black;
			this.bottomAxis.Text = "numericAxis1";
			// 
			// leftAxis
			// 
			this.leftAxis.BackColor = BaseLibS.Graph.Color2.White;
			this.leftAxis.Font = new BaseLibS.Graph.Font2("Lucida Sans Unicode", 8.25F, BaseLibS.Graph.FontStyle2.Regular);
			this.leftAxis.ForeColor = BaseLibS.Graph.Color2.Black;
			this.leftAxis.Text = "numericAxis2";
			// 
			// topAxis
			// 
			this.topAxis.BackColor = BaseLibS.Graph.Color2.White;
			this.topAxis.Font = new BaseLibS.Graph.Font2("Lucida Sans Unicode", 8.25F, BaseLibS.Graph.FontStyle2.Regular);
			this.topAxis.ForeColor = BaseLibS.Graph.Color2.Black;
			this.topAxis.Text = "numericAxis3";
			// 
			// RtAlignmentViewer
			// 
			this.Controls.Add(this.tableLayoutPanel1);
			this.Name = "RtAlignmentViewer";
			this.Size = new System.Drawing.Size(617, 290);
			this.tableLayoutPanel1.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		public string XLabel
		{
			get
			{
				// Removes the last seven characters, the length of the " (full)" suffix added by
				// the setter; "Time (full)" gives "Time". Text shorter than seven characters
				// yields an empty string.
				var t = topAxis.Text;
				var a = t.Length - 7;
				if (a < 0)
				{
					a = 0;
				}
				return t.Substring(0, a);
			}
			set
			{
				// Both horizontal axes show the same label, told apart by their suffixes.
				topAxis.Text = value + " (full)";
				bottomAxis.Text = value + " (zoom)";
			}
		}

		public string YLabel
		{
			get
			{
				return leftAxis.Text;
			}
			set
			{
				leftAxis.Text = value;
			}
		}

		/// <summary>
		/// Applies one range to both horizontal axes and the pane, then clears the cached arrays.
		/// The control-wide repaint goes through Invoke when called off the UI thread.
		/// </summary>
		public void SetZoom(double min, double max)
		{
			bottomAxis.ZoomMin = min;
			bottomAxis.ZoomMax = max;
			bottomAxis.Invalidate();
			topAxis.ZoomMin = min;
			topAxis.ZoomMax = max;
			topAxis.Invalidate();
			SpectrumPanel.XMin = min;
			SpectrumPanel.XMax = max;
			InvalidateData();
			if (this.InvokeRequired)
			{
				this.Invoke(new Action(() => this.Invalidate(true)));
			}
			else
			{
				this.Invalidate(true);
			}
			SpectrumPanel.Invalidate();
		}

		/// <summary>
		/// Switches to TIC mode; clearing the arrays stops the old mass-trace grid from being
		/// reused.
		/// </summary>
		internal void DisplayTic()
		{
			ShowMassTraces = false;
			InvalidateData();
			Invalidate(true);
			SpectrumPanel.Invalidate();
		}

		/// <summary>
		/// Switches to mass-trace mode and clears the cached TIC data.
		/// </summary>
		internal void DisplayMassTraces()
		{
			ShowMassTraces = true;
			InvalidateData();
			Invalidate(true);
			SpectrumPanel.Invalidate();
		}

		internal void RefreshPlot()
		{
			InvalidateData();
			Invalidate(true);
			SpectrumPanel.Invalidate();
		}

		/// <summary>
		/// A non-null assignment rescales the left axis from data[1] and copies its total range to
		/// the pane's Y limits; assigning null only stores it.
		/// </summary>
		public double[][] Data
		{
			get
			{
				return data;
			}
			set
			{
				data = value;
				if (data != null)
				{
					AdjustIntensityAxisTic();
					SpectrumPanel.YMin = leftAxis.TotalMin;
					SpectrumPanel.YMax = leftAxis.TotalMax;
					leftAxis.Invalidate();
					Invalidate(true);
					SpectrumPanel.Invalidate();
				}
			}
		}

		/// <summary>
		/// Same flow as Data but rescales from the whole 2D grid.
		/// </summary>
		public double[,] Values {
			get {
				return values;
			}
			set {
				values = value;
				if (values != null)
				{
					AdjustIntensityAxisTraces();
					SpectrumPanel.YMin = leftAxis.TotalMin;
					SpectrumPanel.YMax = leftAxis.TotalMax;
					leftAxis.Invalidate();
					Invalidate(true);
					SpectrumPanel.Invalidate();
				}
			}
		}

		public void FireDataNeeded()
		{
		}

		/// <summary>
		/// The bottom axis is preferred; the tick positions depend on the axis control's current
		/// pixel size.
		/// </summary>
		public double[][] GetXTics()
		{
			if (bottomAxis != null)
			{
				return bottomAxis.GetTics(bottomAxisControl.Width, bottomAxisControl.Height);
			}
			if (topAxis != null)
			{
				return topAxis.GetTics(topAxisControl.Width, topAxisControl.Height);
			}
			return null;
		}

		public double[][] GetYTics()
		{
			if (leftAxis != null)
			{
				return leftAxis.GetTics(leftAxisControl.Width, leftAxisControl.Height);
			}
			return null;
		}

		public void InvalidateData()
		{
			data = null;
			values = null;
		}

		/// <summary>
		/// The maximum starts at 0, so negative values never raise it. In log mode a non-positive
		/// value becomes NaN, and NaN &gt; max is false, so it is skipped. For a peak of 200 the
		/// axis runs 0 to 206, which is 3% headroom.
		/// </summary>
		private void AdjustIntensityAxisTraces()
		{
			double max = 0;
			if (values == null)
			{
				return;
			}
			foreach (double yuy in values)
			{
				double q;
				if (Logarithmic)
				{
					if (yuy > 0)
					{
						q = Math.Log(yuy);
					}
					else
					{
						q = double.NaN;
					}
				}
				else
				{
					q = yuy;
				}
				if (q > max)
				{
					max = q;
				}
			}

			if (!fixedScale)
			{
				if (leftAxis != null)
				{
					// No positive value found, so the axis is reset to NaN, which means no range.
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
						leftAxis.ZoomMin = 0;
						leftAxis.ZoomMax = max * 1.03;
					}
				}
			}
			else
			{
				// With a fixed scale, the axis only takes its first range from data; later data
				// leaves it alone.
				if (leftAxis != null && max > 0 && Double.IsNaN(leftAxis.TotalMin))
				{
					leftAxis.TotalMin = 0;
					leftAxis.TotalMax = max * 1.03;
					leftAxis.ZoomMin = 0;
					leftAxis.ZoomMax = max * 1.03;
				}
			}

		}

		/// <summary>
		/// Unlike the trace version, this ignores Logarithmic and fixedScale. It pads the data[1]
		/// min and max by 0.1 on each side, so values from 2 to 5 give an axis from 1.9 to 5.1.
		/// </summary>
		private void AdjustIntensityAxisTic()
		{
			double min = double.MaxValue;
			double max = double.MinValue;
			if (data == null)
			{
				return;
			}

			foreach (double yuy in data[1])
			{
				double q = yuy;
				if (q > max)
				{
					max = q;
				}
				if (q < min)
				{
					min = q;
				}
			}
			min -= 0.1;
			max += 0.1;

			leftAxis.TotalMin = min;
			leftAxis.TotalMax = max;
			leftAxis.ZoomMin = min;
			leftAxis.ZoomMax = max;
		}

		/// <summary>
		/// One bin per pixel column of the pane, so the data resolution follows the control width.
		/// </summary>
		public int GetBinCount()
		{
			return chromatogramPaneControl.Width;
		}

		/// <summary>
		/// Bottom axis first, top axis as fallback, NaN when neither exists; the three methods
		/// below follow the same order.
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

		/// <summary>
		/// Does nothing until the data source reports it is initialised. The mode flag selects
		/// which array gets filled.
		/// </summary>
		internal void ProvideChromatogramData(double minTime, double maxTime)
		{
			if (_data.IsInitialized())
			{
				var binCount = GetBinCount();
				if (ShowMassTraces)
				{
					// The Values setter already rescales the left axis and updates the pane's Y
					// range before the explicit rescale below.
					Values = _data.GetChromatogramValues(_settings.Blur, _settings.RecalTimes, _settings.ReadCentroids(_settings.VisibleData), minTime, maxTime, binCount, 
						_settings.SelectedFileIndex, _settings.Positive, _settings.VisibleData, _settings.ZIndMin, _settings.ZIndMax,
						_settings.Resolution, _settings.DiaInd, _settings.UseDotNetCore);
					AdjustIntensityAxisTraces();
				}
				else
				{
					// The calibration function for the selected file and polarity comes back as a
					// pair; both parts are passed to the binning routine along with the time
					// window and bin count.
					var calibFun = _data.GetRtCalibrationFunction(_settings.SelectedFileIndex, _settings.Positive);
					Data = BaseLibS.Ms.RawFileLayer.CalcBinMinMaxInSpectrum(minTime, maxTime, binCount, calibFun.Item1, calibFun.Item2);
					AdjustIntensityAxisTic();
				}
			}
		}

		public RtAlignmentPaneView SpectrumPanel
		{
			get
			{
				return chromatogramPane1;
			}
		}

		/// <summary>
		/// Colours the control that hosts the pane, not the pane's plot contents.
		/// </summary>
		public Color FillColor
		{
			get
			{
				return chromatogramPaneControl.BackColor;
			}
			set
			{
				chromatogramPaneControl.BackColor = value;
			}
		}

		/// <summary>
		/// Converts the colour to Color2 for each axis, then sets the layout panel and base colour.
		/// The null checks allow the setter to run before the axes exist.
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
					topAxis.BackColor = value.ToColor2();
				if (bottomAxis != null)
					bottomAxis.BackColor = value.ToColor2();
				if (leftAxis != null)
					leftAxis.BackColor = value.ToColor2();

				tableLayoutPanel1.BackColor = value;
				base.BackColor = value;
			}
		}

		/// <summary>
		/// The getter reads the bottom axis only; the setter writes all three axes, so they stay
		/// equal only when set through this property.
		/// </summary>
		public Color2 LineColor
		{
			get
			{
				return bottomAxis.ForeColor;
			}
			set
			{
				if (topAxis != null)
					topAxis.ForeColor = value;
				if (bottomAxis != null)
					bottomAxis.ForeColor = value;
				if (leftAxis != null)
					leftAxis.ForeColor = value;
			}
		}

		/// <summary>
		/// Stored as float on each axis; the getter also reads the bottom axis alone.
		/// </summary>
		public double LineWidth
		{
			get
			{
				return bottomAxis.LineWidth;
			}
			set
			{
				topAxis.LineWidth = (float)value;
				bottomAxis.LineWidth = (float)value;
				leftAxis.LineWidth = (float)value;
			}
		}

		public int MajorTickLength {
			get {
				return bottomAxis.MajorTickLength;
			}
			set {
				topAxis.MajorTickLength = value;
				bottomAxis.MajorTickLength = value;
				leftAxis.MajorTickLength = value;
			}
		}

		public int MinorTickLength {
			get {
				return bottomAxis.MinorTickLength;
			}
			set {
				topAxis.MinorTickLength = value;
				bottomAxis.MinorTickLength = value;
				leftAxis.MinorTickLength = value;
			}
		}

		public double MajorTickLineWidth {
			get {
				return bottomAxis.MajorTickLineWidth;
			}
			set {
				topAxis.MajorTickLineWidth = (float)value;
				bottomAxis.MajorTickLineWidth = (float)value;
				leftAxis.MajorTickLineWidth = (float)value;
			}
		}

		public double MinorTickLineWidth {
			get {
				return bottomAxis.MinorTickLineWidth;
			}
			set {
				topAxis.MinorTickLineWidth = (float)value;
				bottomAxis.MinorTickLineWidth = (float)value;
				leftAxis.MinorTickLineWidth = (float)value;
			}
		}

		/// <summary>
		/// Same pattern for the fonts: the getter reads the bottom axis, the setter writes the
		/// field on all three axes.
		/// </summary>
		public Font2 NumbersFont
		{
			get
			{
				return bottomAxis.numbersFont;
			}
			set
			{
				topAxis.numbersFont = value;
				bottomAxis.numbersFont = value;
				leftAxis.numbersFont = value;
			}
		}

		public Font2 LabelFont
		{
			get
			{
				return bottomAxis.labelFont;
			}
			set
			{
				topAxis.labelFont = value;
				bottomAxis.labelFont = value;
				leftAxis.labelFont = value;
			}
		}

		public void InvalidateImage()
		{
			chromatogramPane1.Invalidate();
		}

		/// <summary>
		/// Handler for top-axis zooms: copies the range to the bottom axis and repaints it.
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

		/// <summary>
		/// Handler for bottom-axis zooms, mirroring the range onto the top axis.
		/// </summary>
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
		/// Runs for zooms from either horizontal axis. It sets the pane's X range and clears the
		/// cached arrays. The event is raised from the pane's new range, and the pane repaints
		/// last.
		/// </summary>
		protected void UpdateZoomHorizontal(object source, double min, double max)
		{
			chromatogramPane1.XMin = min;
			chromatogramPane1.XMax = max;
			InvalidateData();

			FireZoomChanged();

			chromatogramPane1.Invalidate();
		}

		/// <summary>
		/// Forwards to both horizontal axes only; the intensity axis is left as it is.
		/// </summary>
		public void UpdateRange(double min, double max, bool full)
		{
			if (topAxis != null)
			{
				topAxis.UpdateRange(min, max, full);
			}
			if (bottomAxis != null)
			{
				bottomAxis.UpdateRange(min, max, full);
			}
		}

		public void WidenRange(double min, double max, bool full)
		{
			if (topAxis != null)
			{
				topAxis.WidenRange(min, max, full);
			}
			if (bottomAxis != null)
			{
				bottomAxis.WidenRange(min, max, full);
			}
		}

		/// <summary>
		/// Reports the pane's X range, not the arguments of whichever axis started the zoom.
		/// </summary>
		public void FireZoomChanged()
		{
			if (OnZoomChange != null)
			{
				OnZoomChange(this, chromatogramPane1.XMin, chromatogramPane1.XMax);
			}
		}

		/// <summary>
		/// Releases the designer component container when there is one, then the base control.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Created and placed by InitializeComponent2; the BasicControl fields are the host
		/// controls that actually sit in the layout.
		/// </summary>
		private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
		private BaseLib.Forms.NumericAxisView bottomAxis;
		private BaseLib.Forms.NumericAxisView leftAxis;
		private BaseLib.Forms.NumericAxisView topAxis;
		private BaseLib.Forms.Base.BasicControl bottomAxisControl;
		private BaseLib.Forms.Base.BasicControl leftAxisControl;
		private BaseLib.Forms.Base.BasicControl topAxisControl;
		private RtAlignmentPaneView chromatogramPane1;
		private TimeInfoStripChromatogramView timeInfoStrip;
		private BaseLib.Forms.Base.BasicControl chromatogramPaneControl;

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// RtAlignmentViewer
			// 
			this.Name = "RtAlignmentViewer";
			this.ResumeLayout(false);

		}
		#endregion


	}
}
