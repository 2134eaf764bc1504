using DorleRaLibS.Domains.Peptides.Data.PlistData;

namespace DorleRaLibS.Domains.Peptides.Data {
    /// <summary>
    /// A raw file without ion mobility, with one layer per polarity and their peak lists.
    /// </summary>
    public class Run : GenericRun {
        private RunLayer posLayer;
        private RunLayer negLayer;

        public Run(string path) : base(path) {
            PeakList = new PeakListData(RawFileFolder, RawFileName);
            posLayer = new RunLayer(this, true);
            negLayer = new RunLayer(this, false);
        }

        public PeakListData PeakList { get; private set; }

        public RunLayer GetPosLayer() {
            return posLayer;
        }

        public RunLayer GetLayer(bool positiveMode) {
            return positiveMode ? posLayer : negLayer;
        }

        public override GenericRunLayer GetPosLayerGeneric() {
            return posLayer;
        }

        /// <summary>
        /// After this, the layers are null; a second call leaves them alone.
        /// </summary>
        public override void Dispose() {
            base.Dispose();
            posLayer?.Dispose();
            negLayer?.Dispose();
            posLayer = null;
            negLayer = null;
        }

        public override void DeepDispose() {
            base.DeepDispose();
            posLayer?.DeepDispose();
            negLayer?.DeepDispose();
            PeakList?.Dispose();
            posLayer = null;
            negLayer = null;
            PeakList = null;
        }
    }
}
