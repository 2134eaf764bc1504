using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BaseLib.Forms;
using BaseLib.Forms.Base;
using BaseLib.Graphic;
using BaseLibS.Graph;
using BaseLibS.Graph.Axis;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Graph;
using MsLib.Search;

namespace DorleRaLib.Forms
{
    /// <summary>
    /// An MS/MS spectrum with its axes: m/z below (zoomable) and above, intensity left and right.
    /// The spectrum shown is the first selected MS/MS scan, read from the spectrum data when the
    /// plot follows settings, or from the viewer's server session when it belongs to a viewer.
    /// </summary>
    public class Ms2SpectrumPlot : UserControl, ISpectrumPanelProperties
    {
        private readonly IMs2SpectrumData data;
        private readonly IMs2SpectrumSettings settings;
        private readonly TableLayoutPanel table = new TableLayoutPanel {Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3, Margin = new Padding(0)};
        private Control owner;
        private bool logarithmic;
        private bool dataValid;
        private Color2 lineColor = Color2.Black;
        private float lineWidth = 1;

        public Ms2SpectrumPlot()
        {
            TopAxis = IsotopeViewer.GetDefaultAxis(AxisPositioning.Top);
            BottomAxis = IsotopeViewer.GetDefaultAxis(AxisPositioning.Bottom);
            LeftAxis = IsotopeViewer.GetDefaultAxis(AxisPositioning.Left);
            RightAxis = IsotopeViewer.GetDefaultAxis(AxisPositioning.Right);
            BottomAxisControl = BasicControl.CreateControl(BottomAxis);
            SpectrumPanel = new Ms2SpectrumPanel {Dock = DockStyle.Fill, Margin = new Padding(0)};
            BottomAxis.OnZoomChange += (sender, min, max) => SetXRange(min, max);
            Controls.Add(table);
        }

        public Ms2SpectrumPlot(IMs2SpectrumData data, IMs2SpectrumSettings settings) : this()
        {
            this.data = data;
            this.settings = settings;
            Init(null);
            settings.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == nameof(settings.SelectedMs2Indices) || args.PropertyName == nameof(settings.SelectedFileIndex) ||
                    args.PropertyName == nameof(settings.Positive))
                {
                    // Read now: under mono a hidden plot gets no paint of its own when its tab comes to front.
                    LoadSpectrum();
                    Invalidate(true);
                }
            };
        }

        public NumericAxisView TopAxis { get; }
        public NumericAxisView BottomAxis { get; }
        public NumericAxisView LeftAxis { get; }
        public NumericAxisView RightAxis { get; }
        public Control BottomAxisControl { get; }
        public Ms2SpectrumPanel SpectrumPanel { get; }

        /// <summary>
        /// The viewer whose selected MS/MS scan is shown, when the plot is not led by settings.
        /// </summary>
        public ViewerControl ViewerMainPanel { private get; set; }

        /// <summary>
        /// Lays out the axes around the spectrum; a click into the spectrum gives the owner (the
        /// viewer holding the plot) the focus, so that its keys move through the spectrum.
        /// </summary>
        public void Init(Control owner)
        {
            this.owner = owner;
            table.Controls.Clear();
            table.ColumnStyles.Clear();
            table.RowStyles.Clear();
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            table.Controls.Add(BasicControl.CreateControl(TopAxis), 1, 0);
            table.Controls.Add(BasicControl.CreateControl(LeftAxis), 0, 1);
            table.Controls.Add(SpectrumPanel, 1, 1);
            table.Controls.Add(BasicControl.CreateControl(RightAxis), 2, 1);
            table.Controls.Add(BottomAxisControl, 1, 2);
            foreach (Control c in table.Controls)
                c.Dock = DockStyle.Fill;
            SpectrumPanel.MouseDown += (sender, args) => this.owner?.Focus();
        }

        public bool Logarithmic
        {
            get => logarithmic;
            set
            {
                logarithmic = value;
                SpectrumPanel.Logarithmic = value;
                InvalidateData();
                Invalidate(true);
            }
        }

        /// <summary>
        /// The spectrum is read again at the next paint.
        /// </summary>
        public void InvalidateData()
        {
            dataValid = false;
        }

        /// <summary>
        /// The top axis and the spectrum follow the bottom axis, as after a double click on it.
        /// </summary>
        public void BottomAxisDoubleClick()
        {
            SetXRange(BottomAxis.ZoomMin, BottomAxis.ZoomMax);
        }

        private void SetXRange(double min, double max)
        {
            TopAxis.ZoomMin = min;
            TopAxis.ZoomMax = max;
            SpectrumPanel.XMin = min;
            SpectrumPanel.XMax = max;
            SpectrumPanel.InvalidateLayout();
            AdjustIntensityAxis();
            // The axes are the table's children; under mono, Invalidate(true) reaches direct children only.
            table.Invalidate(true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (!dataValid)
                LoadSpectrum();
            base.OnPaint(e);
        }

        private void LoadSpectrum()
        {
            dataValid = true;
            SpectrumInfo info = null;
            if (settings != null)
            {
                if (settings.SelectedMs2Indices != null && settings.SelectedMs2Indices.Count > 0 &&
                    settings.SelectedMs2Indices[0] < data.GetMs2Count(settings.SelectedFileIndex, settings.Positive))
                    info = data.ProvideMs2Data(settings.SelectedFileIndex, settings.Positive, settings.SelectedMs2Indices[0]);
            }
            else if (ViewerMainPanel?.ServerSession != null && ViewerMainPanel.ServerSession.HasMs2Selected())
            {
                info = ViewerMainPanel.ServerSession.ProvideMs2Data(ViewerMainPanel.SelectedFileIndex, ViewerMainPanel.Positive,
                    ViewerMainPanel.ServerSession.GetSelectedMs2Index());
            }
            SpectrumPanel.SpectrumInfo = info;
            if (settings != null && !ReferenceEquals(settings.SelectedMs2SpectrumInfo, info))
            {
                settings.SelectedMs2SpectrumInfo = info;
                settings.SelectedMs2Annotations = SpectrumPanel.Annotations;
            }
            double[] masses = info?.spectrum?.masses;
            if (masses == null || masses.Length == 0)
                return;
            // One m/z unit of room on each side of the peaks.
            double min = masses.Min() - 1, max = masses.Max() + 1;
            foreach (NumericAxisView axis in new[] {TopAxis, BottomAxis})
            {
                axis.TotalMin = min;
                axis.TotalMax = max;
                axis.ZoomMin = min;
                axis.ZoomMax = max;
            }
            SetXRange(min, max);
        }

        /// <summary>
        /// Both intensity axes span the highest peak in view; in log mode as a power of ten.
        /// </summary>
        private void AdjustIntensityAxis()
        {
            var peaks = SpectrumPanel.Graph?.Peaks.Where(p => p.Mz >= SpectrumPanel.XMin && p.Mz <= SpectrumPanel.XMax).ToArray();
            double max = peaks == null || peaks.Length == 0 ? double.NaN : peaks.Max(p => p.Intensity);
            if (Logarithmic && !double.IsNaN(max))
                max = Math.Log10(Math.Max(1, max));
            SpectrumPanel.YMin = 0;
            SpectrumPanel.YMax = max;
            LeftAxis.TotalMin = LeftAxis.ZoomMin = 0;
            LeftAxis.TotalMax = LeftAxis.ZoomMax = max / 0.85;
            RightAxis.TotalMin = RightAxis.ZoomMin = 0;
            RightAxis.TotalMax = RightAxis.ZoomMax = 100 / 0.85;
        }

        /// <summary>
        /// The stored MS/MS spectrum of the scan without its empty peaks; null when the scan was
        /// not stored.
        /// </summary>
        public static MsmsSpectrum GetFilteredMs2Spectrum(int scanNumber, MsmsData msmsData)
        {
            MsmsSpectrum s = msmsData.GetSpectrumFromScanNumber(scanNumber);
            if (s == null)
                return null;
            int[] keep = Enumerable.Range(0, s.masses.Length).Where(i => s.intensities[i] > 0).ToArray();
            return new MsmsSpectrum(keep.Select(i => s.masses[i]).ToArray(), keep.Select(i => s.intensities[i]).ToArray(),
                s.charges == null ? null : keep.Select(i => s.charges[i]).ToArray(), s.massAnalyzer, s.fragType);
        }

        public Color FillColor
        {
            get => SpectrumPanel.BackColor;
            set => SpectrumPanel.BackColor = value;
        }

        public Color2 LineColor
        {
            get => lineColor;
            set
            {
                lineColor = value;
                foreach (NumericAxisView axis in new[] {TopAxis, BottomAxis, LeftAxis, RightAxis})
                    axis.ForeColor = value;
            }
        }

        public float LineWidth
        {
            get => lineWidth;
            set
            {
                lineWidth = value;
                foreach (NumericAxisView axis in new[] {TopAxis, BottomAxis, LeftAxis, RightAxis})
                    axis.LineWidth = value;
            }
        }

        public int MajorTickLength
        {
            get => BottomAxis.MajorTickLength;
            set => SetAxes(a => a.MajorTickLength = value);
        }

        public int MinorTickLength
        {
            get => BottomAxis.MinorTickLength;
            set => SetAxes(a => a.MinorTickLength = value);
        }

        public float MajorTickLineWidth
        {
            get => BottomAxis.MajorTickLineWidth;
            set => SetAxes(a => a.MajorTickLineWidth = value);
        }

        public float MinorTickLineWidth
        {
            get => BottomAxis.MinorTickLineWidth;
            set => SetAxes(a => a.MinorTickLineWidth = value);
        }

        public Font2 NumbersFont
        {
            get => BottomAxis.numbersFont ?? BottomAxis.Font;
            set => SetAxes(a => a.numbersFont = value);
        }

        public Font2 LabelFont
        {
            get => BottomAxis.labelFont ?? BottomAxis.Font;
            set => SetAxes(a => a.labelFont = value);
        }

        private void SetAxes(Action<NumericAxisView> set)
        {
            foreach (NumericAxisView axis in new[] {TopAxis, BottomAxis, LeftAxis, RightAxis})
                set(axis);
            Invalidate(true);
        }
    }
}
