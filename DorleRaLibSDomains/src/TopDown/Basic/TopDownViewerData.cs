/*
 * Extends the shared viewer state for top-down data: it sets the MS1 peak-marking mode and reads a
 * run's stored meta clusters.
 */
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Graph;
using Data = DorleRaLibS.Domains.TopDown.Data;
using BaseLibS.Mol;

namespace DorleRaLibS.Domains.TopDown.Basic
{
    public class TopDownViewerData : Base.ViewerData
    {
        /// <summary>What the heat map marks on the MS1 data.</summary>
        public ShowPeakMode ShowPeakModeMs
        {
            get => GetShowPeakMode(VisibleData.Ms);
            set => SetShowPeakMode(value, VisibleData.Ms);
        }

        /// <summary>
        /// Uses the selected run and layer of runs[fileIndex], so fileIndex must lie within runs.
        /// </summary>
        public DeconPluginLib.MetaCluster[] GenerateClustersFromFeaturesFile(int fileIndex)
        {
            return Data.DeconvolutionData.ReadMetaClusters(runs[fileIndex].SelectedRun.RawFileFolder, runs[fileIndex].SelectedLayer);
        }
    }
}
