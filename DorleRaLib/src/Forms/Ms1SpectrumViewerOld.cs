using System.Linq;
using BaseLib.Graphic;
using DorleRaLibS.Data;
using DorleRaLibS.Graph;

namespace DorleRaLib.Forms
{
    /// <summary>
    /// The MS1 spectrum of the selected scan, drawn like the isotope viewer: intensity over m/z,
    /// one bin per pixel of the spectrum panel, shared zoom of the top and bottom m/z axes. The
    /// spectrum comes from the viewer control's server session.
    /// </summary>
    public class Ms1SpectrumViewerOld : IsotopeViewer
    {
        private int ms1Index = -1;
        private int fileIndex = -1;

        /// <summary>
        /// With a fixed scale the intensity axis keeps its range from scan to scan; otherwise it
        /// follows the highest peak in view.
        /// </summary>
        public bool FixedScale { get; set; }

        /// <summary>
        /// Asks for the spectrum of this scan between minX and maxX and shows it.
        /// </summary>
        public void ProvideMs1Data(int ms1Index, int fileIndex, double minX, double maxX)
        {
            this.ms1Index = ms1Index;
            this.fileIndex = fileIndex;
            InvalidateData();
            FireDataNeeded();
            InvalidateImage();
        }

        public override void FireDataNeeded()
        {
            int bins = GetBinCount();
            double minX = GetMinX(), maxX = GetMaxX();
            double[][] spectrum = ms1Index < 0 || bins <= 0 || double.IsNaN(minX) || double.IsNaN(maxX) || !(maxX > minX)
                ? null
                : GetSpectrumOnGrid(fileIndex, ms1Index, minX, maxX, bins);
            if (spectrum == null)
                return;
            double[] intensities = spectrum[1];
            // Sticks rise from the baseline; lines join the peak tops.
            double[] lower = SpectrumPanel.Style == SpectrumPlotStyle.Sticks ? new double[intensities.Length] : intensities;
            Data = new[] {lower, intensities};
            if (!FixedScale || double.IsNaN(MaxIntensity))
            {
                AdjustIntensityAxis();
                MaxIntensity = intensities.DefaultIfEmpty(0).Max();
            }
        }

        /// <summary>
        /// Element 0 holds the bins' m/z, element 1 their highest intensity; null without data.
        /// </summary>
        protected virtual double[][] GetSpectrumOnGrid(int fileIndex, int ms1Index, double minX, double maxX, int bins)
        {
            var session = ViewerControl?.ServerSession;
            var settings = ViewerControl?.HeatMapMs?.HeatMapSettings;
            if (session == null || settings == null || ms1Index >= session.GetMs1Count(fileIndex, settings.Positive))
                return null;
            return session.GetMs1SpectrumOnGrid(fileIndex, settings.Positive, ms1Index, ViewerControl.ReadCentroids(VisibleData.Ms),
                minX, maxX, bins, -1, -1, ViewerControl.Resolution);
        }

        /// <summary>
        /// The number of MS1 scans of the file shown, and the scan shown.
        /// </summary>
        protected virtual int Ms1Count =>
            ViewerControl?.HeatMapMs?.HeatMapSettings is IHeatMapSettings s ? ViewerControl.ServerSession?.GetMs1Count(s.SelectedFileIndex, s.Positive) ?? 0 : 0;

        protected virtual int SelectedMs1Index
        {
            get => ViewerControl?.selectedMs1Index ?? ms1Index;
            set => ViewerControl?.SelectMs1(value);
        }

        public void GoToFirstScan() => GoToScan(0);
        public void GoToPreviousScan() => GoToScan(SelectedMs1Index - 1);
        public void GoToNextScan() => GoToScan(SelectedMs1Index + 1);
        public void GoToLastScan() => GoToScan(Ms1Count - 1);

        /// <summary>
        /// Scans outside the file leave the selection as it is.
        /// </summary>
        private void GoToScan(int index)
        {
            if (index < 0 || index >= Ms1Count || index == SelectedMs1Index)
                return;
            SelectedMs1Index = index;
        }

        public void MoveLeft() => bottomAxis.MoveDown(AxisLength);
        public void MoveRight() => bottomAxis.MoveUp(AxisLength);
        public void ZoomIn() => bottomAxis.ZoomIn(AxisLength);
        public void ZoomOut() => bottomAxis.ZoomOut(AxisLength);

        public void FullRange()
        {
            bottomAxis.FullZoom();
            SetZoom(bottomAxis.ZoomMin, bottomAxis.ZoomMax);
            FireZoomChanged();
        }

        private int AxisLength => bottomAxis.GetLength(bottomAxisControl.Width, bottomAxisControl.Height);

        public new void PropertiesButtonClick() => base.PropertiesButtonClick();

        public void SaveAs() => ExportGraphics.ExportGraphic(this);
    }
}
