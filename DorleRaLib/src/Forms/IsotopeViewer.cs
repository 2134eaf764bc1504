/*
 * Plots a molecule's isotope profile as an m/z spectrum. A 3x3 table puts four axis views around a
 * drawing panel that holds an IsotopePanel. SetData adjusts the molecule by hydrogens for the
 * charge, fits a cubic spline through its isotope spectrum and sets both horizontal axes to that
 * m/z range. Zooming either horizontal axis copies the range to the other axis and to the panel,
 * clears the cached Data and raises OnZoomChange. FireDataNeeded then resamples the spline into
 * per-pixel min/max bins through the Data setter, which also rescales the left intensity axis.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BaseLibS.Graph;
using BaseLibS.Graph.Axis;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLib.Forms;
using BaseLib.Forms.Base;
using BaseLib.Forms.Table;
using BaseLib.Graphic;

namespace DorleRaLib.Forms
{
	public class IsotopeViewer : BasicUserControl
	{
		/// <summary>
		/// The only horizontal axis users can zoom (Selectable). Most appearance getters read their
		/// value back from it.
		/// </summary>
		protected readonly NumericAxisView bottomAxis;
		private readonly NumericAxisView leftAxis;
		private readonly NumericAxisView rightAxis;
		/// <summary>
		/// Shows the same m/z range as bottomAxis but has ZoomType None; it only follows zooms
		/// pushed to it.
		/// </summary>
		private readonly NumericAxisView topAxis;

		private readonly Control leftAxisControl;
		private readonly Control topAxisControl;
		protected readonly Control bottomAxisControl;

		/// <summary>
		/// Set only by SetData. While null, GetIsotopePatternOnGrid returns null, so FireDataNeeded
		/// leaves Data null.
		/// </summary>
		internal CubicSpline moleculeProfile;
		private bool logarithmic;
		/// <summary>
		/// Two parallel arrays of per-bin minima then maxima, or null when the zoom or scale has
		/// changed since the last resample.
		/// </summary>
		private double[][] data;
		public double MaxIntensity { get; set; }

		public ViewerControl ViewerControl { get; set; }

		public event ZoomChangeHandler OnZoomChange;

		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Order matters: InitializeComponent2 creates tableLayoutPanel1 and drawPanel, the axes go
		/// into the border cells, and only then can InitializeComponent1 add SpectrumPanel into
		/// drawPanel.
		/// </summary>
		public IsotopeViewer() : base()
		{
			InitializeComponent();
			InitializeComponent2();
			topAxis = GetDefaultAxis(AxisPositioning.Top);
			leftAxis = GetDefaultAxis(AxisPositioning.Left);
			rightAxis = GetDefaultAxis(AxisPositioning.Right);
			bottomAxis = GetDefaultAxis(AxisPositioning.Bottom);

			topAxisControl = BasicControl.CreateControl(topAxis);
			leftAxisControl = BasicControl.CreateControl(leftAxis);
			var rightAxisControl = BasicControl.CreateControl(rightAxis);
			bottomAxisControl = BasicControl.CreateControl(bottomAxis);

			this.tableLayoutPanel1.Controls.Add(this.topAxisControl,1,0);
			this.tableLayoutPanel1.Controls.Add(this.leftAxisControl,0,1);
			this.tableLayoutPanel1.Controls.Add(rightAxisControl,2,1);
			this.tableLayoutPanel1.Controls.Add(this.bottomAxisControl,1,2);
			InitializeComponent1();
			MaxIntensity = double.NaN;
			ResizeRedraw = true;

			// Gives the panel a reference back to this viewer.
			SpectrumPanel.IsotopePlot = this;

			// Cross-wires the two horizontal axes so a zoom on either is copied onto the other;
			// both also feed UpdateZoomHorizontal below.
			topAxis.OnZoomChange += UpdateZoomBottom;
			bottomAxis.OnZoomChange += UpdateZoomTop;

			topAxis.OnZoomChange += UpdateZoomHorizontal;
			bottomAxis.OnZoomChange += UpdateZoomHorizontal;
			// Replaced by "... (zoom)" when XLabel is set.
			bottomAxis.Text = "m/z";
			InvalidateData();
		}

		/// <summary>
		/// Builds the grid: columns 43 px, fill and 37 px wide; rows 32 px, fill and 40 px high.
		/// drawPanel sits in the centre cell (1,1), and the constructor fills the border cells with
		/// axes.
		/// </summary>
		private void InitializeComponent2()
		{
			this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
			this.drawPanel = new System.Windows.Forms.Panel();
			this.tableLayoutPanel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// tableLayoutPanel1
			// 
			this.tableLayoutPanel1.ColumnCount = 3;
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 43F));
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 37F));
			this.tableLayoutPanel1.Controls.Add(this.drawPanel, 1, 1);
			this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
			this.tableLayoutPanel1.Margin = new System.Windows.Forms.Padding(0);
			this.tableLayoutPanel1.Name = "tableLayoutPanel1";
			this.tableLayoutPanel1.RowCount = 3;
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 32F));
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
			this.tableLayoutPanel1.Size = new System.Drawing.Size(500, 408);
			this.tableLayoutPanel1.TabIndex = 2;
			// 
			// drawPanel
			// 
			this.drawPanel.BackColor = System.Drawing.Color.White;
			this.drawPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.drawPanel.ForeColor = System.Drawing.Color.Black;
			this.drawPanel.Location = new System.Drawing.Point(50, 50);
			this.drawPanel.Margin = new System.Windows.Forms.Padding(0);
			this.drawPanel.Name = "drawPanel";
			this.drawPanel.Size = new System.Drawing.Size(400, 308);
			this.drawPanel.TabIndex = 4;
			// 
			// IsotopeViewer
			// 
			this.BackColor = System.Drawing.Color.White;
			this.Controls.Add(this.tableLayoutPanel1);
			this.Margin = new System.Windows.Forms.Padding(0);
			// InitializeComponent1 later sets Name to "MsSpectrumPlot", which is the final value.
			this.Name = "BasePlot";
			this.Size = new System.Drawing.Size(500, 500);
			this.tableLayoutPanel1.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		public string XLabel
		{
			// Removes the last 7 characters, the length of the " (full)" suffix the setter adds.
			// For example, "Mass (full)" gives "Mass". Text shorter than 7 characters gives an
			// empty string.
			get { var t = topAxis.Text; var e = t.Length - 7; if (e < 0) e = 0; return t.Substring(0, e); }
			set { topAxis.Text = value + " (full)"; bottomAxis.Text = value + " (zoom)"; }
		}

		public string YLabel
		{
			get	{ return leftAxis.Text; }
			set { leftAxis.Text = value; }
		}

		public void GetZoom(out double min, out double max)
		{
			// Reads only the bottom axis, which the top axis mirrors.
			min = bottomAxis.ZoomMin;
			max = bottomAxis.ZoomMax;
		}

		/// <summary>
		/// Sets both axes and the panel range directly, then drops cached data. The repaint is sent
		/// through Invoke when called off the UI thread, but the assignments above run on the
		/// calling thread.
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
			if (InvokeRequired)
			{
				Invoke(new Action(() => { Invalidate(true); SpectrumPanel.Invalidate(true); }));
			}
			else
			{
				Invalidate(true);
				SpectrumPanel.Invalidate(true);
			}
		}

		internal void PropertiesButtonClick()
		{
			// Opens the dialog filled with the current grid, colour, tick, axis-visibility and
			// font settings.
			PlanePropertiesForm ppf = new PlanePropertiesForm(SpectrumPanel.HorizontalGridColor,
	SpectrumPanel.VerticalGridColor, SpectrumPanel.HorizontalGrid, SpectrumPanel.VerticalGrid,
	SpectrumPanel.HorizontalGridWidth, SpectrumPanel.VerticalGridWidth, FillColor.ToColor2(), this.BackColor.ToColor2(),
	LineColor, MajorTickLength, MajorTickLineWidth, MinorTickLength, MinorTickLineWidth,
	topAxis != null && topAxis.Visible, rightAxis != null && rightAxis.Visible, LineWidth,
	(int) NumbersFont.Size, NumbersFont.Bold, (int) LabelFont.Size, LabelFont.Bold,
	SpectrumPanel.HorizontalZeroColor, SpectrumPanel.VerticalZeroColor,
	SpectrumPanel.HorizontalZeroWidth, SpectrumPanel.VerticalZeroWidth,
	SpectrumPanel.HorizontalZeroVisible, SpectrumPanel.VerticalZeroVisible);
			ppf.ShowDialog();
			// Settings are applied only if the dialog reports Ok; otherwise nothing changes.
			if (ppf.Ok)
			{
				SpectrumPanel.HorizontalGrid = ppf.HorizontalGrid;
				SpectrumPanel.VerticalGrid = ppf.VerticalGrid;
				SpectrumPanel.HorizontalGridColor = ppf.HorizontalGridColor;
				SpectrumPanel.VerticalGridColor = ppf.VerticalGridColor;
				SpectrumPanel.HorizontalGridWidth = ppf.HorizontalGridWidth;
				SpectrumPanel.VerticalGridWidth = ppf.VerticalGridWidth;
				SpectrumPanel.HorizontalZeroColor = ppf.HorizontalZeroColor;
				SpectrumPanel.VerticalZeroColor = ppf.VerticalZeroColor;
				SpectrumPanel.HorizontalZeroWidth = ppf.HorizontalZeroWidth;
				SpectrumPanel.VerticalZeroWidth = ppf.VerticalZeroWidth;
				SpectrumPanel.HorizontalZeroVisible = ppf.HorizontalZeroVisible;
				SpectrumPanel.VerticalZeroVisible = ppf.VerticalZeroVisible;

				this.FillColor = ppf.FillColor;
				this.LineColor = ppf.LineColor;
				this.BackColor = ppf.BackgroundColor.ToColor();

				topAxis.Visible = ppf.TopAxesVisible;
				rightAxis.Visible = ppf.RightAxesVisible;

				MajorTickLength = ppf.MajorTickLength;
				MajorTickLineWidth = ppf.MajorTickLineWidth;
				MinorTickLength = ppf.MinorTickLength;
				MinorTickLineWidth = ppf.MinorTickLineWidth;
				LineWidth = ppf.LineWidth;
				// Font families are fixed, and only size and bold come from the dialog; sizes were
				// truncated to int when passed in.
				NumbersFont = new Font2("Arial", ppf.NumbersFontSize, ppf.NumbersFontBold ? FontStyle2.Bold : FontStyle2.Regular);
				LabelFont = new Font2("Arial Unicode MS", ppf.TitleFontSize, ppf.TitleFontBold ? FontStyle2.Bold : FontStyle2.Regular);

				InvalidateImage();
				Invalidate(true);
			}
			ppf.Dispose();
		}

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			switch (keyData)
			{
				case Keys.Left:
					{
						// Left and Right arrows pan the bottom axis by its own pixel length. The
						// key is still passed to the base, so it is not swallowed here.
						bottomAxis.MoveDown(bottomAxis.GetLength(bottomAxisControl.Width, bottomAxisControl.Height));
						break;
					}
				case Keys.Right:
					{
						bottomAxis.MoveUp(bottomAxis.GetLength(bottomAxisControl.Width, bottomAxisControl.Height));
						break;
					}
			}
			return base.ProcessCmdKey(ref msg, keyData);
		}

		public void SetData(Molecule molecule, double resolution, int charge)
		{
			if (molecule==null) return;

			// Charge is applied as protons. For example, charge 2 adds "H2" and charge -1
			// subtracts "H1"; charge 0 takes the subtract branch with "H0".
			if (charge > 0)
				molecule = Molecule.Sum(molecule, new Molecule("H" + charge));
			else
				molecule = Molecule.Subtract(molecule, new Molecule("H" + Math.Abs(charge)));

			// result[0] holds the x values used for the spline and the range, and result[1] is
			// passed as the spline's y values. result[0] must be non-empty, because its first and
			// last entries are read below.
			var result = molecule.GetIsotopeSpectrum(resolution, charge);
			moleculeProfile = new BaseLibS.Num.CubicSpline(result[0], result[1], 0, 0);
			// Must run before any Interpolate call in GetIsotopePatternOnGrid.
			moleculeProfile.CalcSpline();
			// Pads the range by half of 1/|charge| on each side, e.g. 0.25 m/z for charge 2, and
			// by 0.5 for a neutral molecule.
			var pad = 0.5 / Math.Max(1, Math.Abs(charge));
			UpdateRange(result[0][0] - pad, result[0][result[0].Length-1] + pad, true);
		}

		public bool Logarithmic
		{
			get { return logarithmic; }
			// Only drops cached data and repaints. The left axis is rescaled with logs when Data
			// is next set.
			set { logarithmic = value; InvalidateData(); Invalidate(true); }
		}

		/// <summary>
		/// Top does not zoom, Bottom allows range selection, and Left and Right are reversed and
		/// draggable. Any other positioning value returns null.
		/// </summary>
		public static NumericAxisView GetDefaultAxis(AxisPositioning position)
		{
			NumericAxisView result = null;
			switch (position)
			{
				case AxisPositioning.Top:
					result = new NumericAxisView
					{
						Font = GraphUtil.defaultFont,
						Positioning = AxisPositioning.Top,
						IsLogarithmic = false,
						ZoomType = AxisZoomType.None
					};
					break;
				case AxisPositioning.Bottom:
					result = new NumericAxisView
					{
						Font = GraphUtil.defaultFont,
						Positioning = AxisPositioning.Bottom,
						IsLogarithmic = false,
						ZoomType = AxisZoomType.Selectable
					};
					break;
				case AxisPositioning.Left:
					result = new NumericAxisView
					{
						Font = GraphUtil.defaultFont,
						Positioning = AxisPositioning.Left,
						Reverse = true,
						IsLogarithmic = false,
						ZoomType = AxisZoomType.Draggable
					};
					break;
				case AxisPositioning.Right:
					result = new NumericAxisView
					{
						Font = GraphUtil.defaultFont,
						Positioning = AxisPositioning.Right,
						Reverse = true,
						IsLogarithmic = false,
						ZoomType = AxisZoomType.Draggable
					};
					break;
			}
			return result;
		}

		/// <summary>
		/// Requires drawPanel from InitializeComponent2. The panel ranges start at 0 until SetZoom
		/// or an axis zoom sets them.
		/// </summary>
		private void InitializeComponent1()
		{
			this.SpectrumPanel = new IsotopePanel();
			this.SuspendLayout();
			// 
			// MsSpectrumPlot
			// 
			this.drawPanel.Controls.Add(this.SpectrumPanel);
			this.SpectrumPanel.BackColor = System.Drawing.Color.White;
			this.SpectrumPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.SpectrumPanel.Location = new System.Drawing.Point(0, 0);
			this.SpectrumPanel.Margin = new System.Windows.Forms.Padding(0);
			this.SpectrumPanel.Name = "spectrumPanel";
			this.SpectrumPanel.Size = new System.Drawing.Size(400, 341);
			this.SpectrumPanel.TabIndex = 4;
			this.SpectrumPanel.XMax = 0;
			this.SpectrumPanel.XMin = 0;
			this.SpectrumPanel.YMax = 0;
			this.SpectrumPanel.YMin = 0;
			this.Name = "MsSpectrumPlot";
			this.ResumeLayout(false);
		}

		#region Data

		public double[][] Data
		{
			get { return data; }
			set
			{
				// A null value is stored without touching the axes. A non-null value rescales the
				// left axis and copies its total range into the panel's Y range.
				data = value;
				if (data != null)
				{
					AdjustIntensityAxis();
					SpectrumPanel.YMin = leftAxis.TotalMin;
					SpectrumPanel.YMax = leftAxis.TotalMax;
					leftAxis.Invalidate();
					Invalidate(true);
					SpectrumPanel.Invalidate(true);
				}
			}
		}

		/// <summary>
		/// Does nothing unless ViewerControl is set. It samples the current zoom window with one
		/// bin per pixel of panel width.
		/// </summary>
		public virtual void FireDataNeeded()
		{
			if (ViewerControl != null)
			{
				var newBinCount = GetBinCount();
				var newMinX = GetMinX();
				var newMaxX = GetMaxX();
				Data = IsotopeViewer.GetIsotopePatternOnGrid(moleculeProfile, newMinX, newMaxX, newBinCount);
				AdjustIntensityAxis();
			}
		}

		/// <summary>
		/// Splits [minMz, maxMz] into equal bins and keeps, per bin, the lowest and highest spline
		/// value seen. For example, 100 to 102 over 400 bins gives a step of 0.005, so bin 3 spans
		/// 100.015 to 100.02. Neighbouring bins share their edge point.
		/// </summary>
		private static double[][] GetIsotopePatternOnGrid(CubicSpline p, double minMz, double maxMz, int bins)
		{
			if (p == null) return null;
			var result = new double[bins];
			var result2 = new double[bins];
			var step = (maxMz - minMz) / bins;
			for (var i = 0; i < bins; ++i)
			{
				var fs = minMz + i * step;
				var ds = minMz + (i + 1) * step;
				var minval = double.MaxValue;
				var maxval = double.MinValue;
				// Both bin edges are sampled from the spline so bins with no knot inside still get
				// a value.
				Treat(ref minval, ref maxval, p.Interpolate(fs));
				Treat(ref minval, ref maxval, p.Interpolate(ds));
				var lidx = ArrayUtils.CeilIndex(p.x, fs);
				var ridx = ArrayUtils.FloorIndex(p.x, ds);
				// Folds in the knot y values between the two indices so narrow peaks are not
				// missed between edge samples. When no knot lies inside, lidx exceeds ridx and the
				// loop is empty.
				if (lidx >= 0 && ridx >= 0)
				{
					for (var j = lidx; j <= ridx; ++j)
					{
						Treat(ref minval, ref maxval, p.y[j]);
					}
				}
				result[i] = minval;
				result2[i] = maxval;
			}
			return new[] {result, result2};
		}

		/// <summary>
		/// A NaN val fails both comparisons and leaves the running bounds unchanged.
		/// </summary>
		private static void Treat(ref double minVal, ref double maxVal, double val)
		{
			if (val < minVal) minVal = val;
			if (val > maxVal) maxVal = val;
		}

		public double[][] GetXTics()
		{
			// Tick positions depend on the axis control's pixel size.
			return bottomAxis != null
				? bottomAxis.GetTics(bottomAxisControl.Width, bottomAxisControl.Height)
				: topAxis?.GetTics(topAxisControl.Width, topAxisControl.Height);
		}
		public double[][] GetYTics()
		{
			return leftAxis?.GetTics(leftAxisControl.Width, leftAxisControl.Height);
		}

		public void InvalidateData()
		{
			// Marks the cached bins stale. FireDataNeeded must run to rebuild them.
			data = null;
		}

		/// <summary>
		/// Scales the left axis to the largest per-bin maximum (data[1]). val starts at 0, so only
		/// positive values count; in log mode, non-positive raw values become NaN and fail the
		/// comparison. For example, a peak of 1000 gives 0 to 1030 in linear mode and -4 to 3.09 in
		/// log mode.
		/// </summary>
		protected void AdjustIntensityAxis()
		{
			var val = 0.0;
			var data1 = this.data;
			if (data1 == null) return;
			foreach (var raw in data1[1])
			{
				double intensity;
				if (Logarithmic)
				{
					intensity = raw > 0 ? Math.Log10(raw) : double.NaN;
				}
				else intensity = raw;
				if (intensity > val) val = intensity;
			}

			if (leftAxis != null)
			{
				// No positive value was found, for example every raw value was 1 or less in log
				// mode, so the axis range is set to NaN.
				if (val == 0)
				{
					leftAxis.TotalMin = double.NaN;
					leftAxis.TotalMax = double.NaN;
					leftAxis.ZoomMin = double.NaN;
					leftAxis.ZoomMax = double.NaN;
				}
				else
				{
					leftAxis.TotalMin = Logarithmic ? -4 : 0;
					leftAxis.TotalMax = val * 1.03;
					leftAxis.ZoomMin = Logarithmic ? -4 : 0;
					leftAxis.ZoomMax = val * 1.03;
				}
			}
		}

		public int GetBinCount()
		{
			// One bin per horizontal pixel of the plotting panel.
			return SpectrumPanel.Width;
		}

		public double GetMinX()
		{
			// Falls back to the top axis, then to NaN; the same pattern holds for the three
			// getters below.
			return bottomAxis?.ZoomMin ?? (topAxis?.ZoomMin ?? double.NaN);
		}

		public double GetMaxX()
		{
			return bottomAxis?.ZoomMax ?? (topAxis?.ZoomMax ?? double.NaN);
		}

		public double GetTotalMinX()
		{
			return bottomAxis?.TotalMin ?? (topAxis?.TotalMin ?? double.NaN);
		}

		public double GetTotalMaxX()
		{
			return bottomAxis?.TotalMax ?? (topAxis?.TotalMax ?? double.NaN);
		}

		#endregion

		#region Appearence
		
		public IsotopePanel SpectrumPanel { get; private set; }

		/// <summary>
		/// Colour of the plotting area inside the axes.
		/// </summary>
		public Color FillColor
		{
			get { return SpectrumPanel.BackColor; }
			set { SpectrumPanel.BackColor = value; }
		}

		public override Color BackColor
		{
			get { return base.BackColor; }
			set
			{
				// The null checks are needed because designer code sets BackColor before the
				// constructor assigns the axes.
				if (topAxis != null) topAxis.BackColor = value.ToColor2();
				if (bottomAxis != null) bottomAxis.BackColor = value.ToColor2();
				if (leftAxis != null) leftAxis.BackColor = value.ToColor2();
				if (rightAxis != null) rightAxis.BackColor = value.ToColor2();
				tableLayoutPanel1.BackColor = value;
				base.BackColor = value;
			}
		}

		public Color2 LineColor
		{
			// The getter reads only bottomAxis; the setter writes all four axes.
			get { return bottomAxis.ForeColor; }
			set
			{
				if (topAxis != null) topAxis.ForeColor = value;
				if (bottomAxis != null) bottomAxis.ForeColor = value;
				if (leftAxis != null) leftAxis.ForeColor = value;
				if (rightAxis != null) rightAxis.ForeColor = value;
			}
		}

		/// <summary>
		/// This setter and those below have no null checks, so they must not run before the
		/// constructor has assigned all four axes.
		/// </summary>
		public float LineWidth
		{
			get { return bottomAxis.LineWidth; }
			set
			{
				topAxis.LineWidth = value;
				bottomAxis.LineWidth = value;
				leftAxis.LineWidth = value;
				rightAxis.LineWidth = value;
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
				rightAxis.MajorTickLength = value;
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
				rightAxis.MinorTickLength = value;
			}
		}

		public float MajorTickLineWidth
		{
			get { return bottomAxis.MajorTickLineWidth; }
			set
			{
				topAxis.MajorTickLineWidth = value;
				bottomAxis.MajorTickLineWidth = value;
				leftAxis.MajorTickLineWidth = value;
				rightAxis.MajorTickLineWidth = value;
			}
		}

		public float MinorTickLineWidth
		{
			get { return bottomAxis.MinorTickLineWidth; }
			set
			{
				topAxis.MinorTickLineWidth = value;
				bottomAxis.MinorTickLineWidth = value;
				leftAxis.MinorTickLineWidth = value;
				rightAxis.MinorTickLineWidth = value;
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
				rightAxis.numbersFont = value;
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
				rightAxis.labelFont = value;
			}
		}

		#endregion

		#region Interface implementation


		/// <summary>
		/// Repaints the panel without clearing cached data.
		/// </summary>
		public void InvalidateImage()
		{
			SpectrumPanel.Invalidate(true);
		}

		/// <summary>
		/// Subscribed to the top axis, so a top-axis zoom is mirrored onto the bottom axis.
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
		/// Runs for a zoom on either horizontal axis. The panel range is updated before
		/// FireZoomChanged so listeners read the new XMin and XMax.
		/// </summary>
		protected void UpdateZoomHorizontal(object source, double min, double max)
		{
			SpectrumPanel.XMin = min;
			SpectrumPanel.XMax = max;
			InvalidateData();
			FireZoomChanged();
			if (InvokeRequired)
			{
				Invoke(new Action(()=>SpectrumPanel.Invalidate(true)));
			}
			else
			{
				SpectrumPanel.Invalidate(true);
			}
		}

		/// <summary>
		/// Passes the range and full flag to both horizontal axes.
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

		public void FireZoomChanged()
		{
			// Reports the panel's X range, which SetZoom and UpdateZoomHorizontal keep equal to
			// the axis zoom.
			OnZoomChange?.Invoke(this, SpectrumPanel.XMin, SpectrumPanel.XMax);
		}

		/// <summary>
		/// Paints nothing while hidden; otherwise draws the table's children onto g.
		/// </summary>
		public override void DoPaint(IGraphics g)
		{
			if (!Visible) return;
			base.DoPaint(g);
			ExportGraphics.DoPaint(g, tableLayoutPanel1);
		}

		public override void DoPaintBackground(IGraphics g)
		{
			if (!Visible) return;
			base.DoPaintBackground(g);
			// Covers the whole control with BackColor, so areas not drawn by the children show
			// that colour.
			g.FillRectangle(new Brush2(BackColor.ToColor2()), 0, 0, Width, Height);
		}
		#endregion

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// IsotopeViewer
			// 
			this.Name = "IsotopeViewer";
			this.Size = new System.Drawing.Size(226, 214);
			this.ResumeLayout(false);

		}
		protected TableLayoutPanel tableLayoutPanel1;
		protected Panel drawPanel;
		#endregion
	}
}
