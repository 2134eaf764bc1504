using System.ComponentModel;
using DorleRaLibS.Data;
using DorleRaLibS.Graph;

namespace DorleRaLib.Forms
{
    /// <summary>
    /// The MS1 spectrum viewer of the spectrum tab: it follows the shared settings, showing the
    /// selected scan of the selected file, and steps through the scans by changing the
    /// selection there.
    /// </summary>
    public class Ms1SpectrumViewerNew : Ms1SpectrumViewerOld
    {
        public Ms1SpectrumViewerNew(IMs1SpectrumSettings settings)
        {
            Settings = settings;
            XLabel = "m/z";
            YLabel = "Intensity";
            MaxIntensity = double.NaN;
            settings.PropertyChanged += SettingsChanged;
        }

        public IMs1SpectrumSettings Settings { get; }

        private void SettingsChanged(object sender, PropertyChangedEventArgs args)
        {
            switch (args.PropertyName)
            {
                case nameof(IMs1SpectrumSettings.SelectedMs1Index):
                case nameof(IMs1SpectrumSettings.SelectedFileIndex):
                case nameof(IMs1SpectrumSettings.Positive):
                case nameof(IMs1SpectrumSettings.HeatMapData):
                // The files' data are read in before their paths are set.
                case nameof(IRawFileSettings.RawFilePaths):
                    ShowRanges();
                    ProvideMs1Data(Settings.SelectedMs1Index, Settings.SelectedFileIndex, GetMinX(), GetMaxX());
                    break;
            }
        }

        /// <summary>
        /// Widens the m/z axes to the file's MS1 range.
        /// </summary>
        private void ShowRanges()
        {
            var data = Settings.HeatMapData;
            if (data == null || !data.IsInitialized() || Settings.SelectedFileIndex < 0)
                return;
            var ranges = data.GetRanges(Settings.SelectedFileIndex);
            WidenRange(ranges.Item1, ranges.Item2, false);
        }

        protected override double[][] GetSpectrumOnGrid(int fileIndex, int ms1Index, double minX, double maxX, int bins)
        {
            if (!(Settings.HeatMapData is HeatMapData data) || !data.IsInitialized() || ms1Index >= Ms1Count)
                return null;
            return data.GetMs1SpectrumOnGrid(fileIndex, Settings.Positive, ms1Index, Settings.ReadCentroids(VisibleData.MsRt), minX, maxX,
                bins, Settings.ZIndMin, Settings.ZIndMax, Settings.Resolution);
        }

        protected override int Ms1Count =>
            Settings.HeatMapData?.IsInitialized() == true ? Settings.HeatMapData.GetMs1Rt(Settings.SelectedFileIndex, Settings.Positive).Length : 0;

        protected override int SelectedMs1Index
        {
            get => Settings.SelectedMs1Index;
            set => Settings.SelectedMs1Index = value;
        }
    }
}
