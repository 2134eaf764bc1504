/*
 * Represents a run with two layers, one for positive and one for negative mode, created together
 * with the run, plus a Tims peak list built from the run's raw file folder and name. Disposal runs
 * the base step first, then disposes both layers.
 */
using System;
using DorleRaLibS.Domains.Peptides.Data.PlistData;

namespace DorleRaLibS.Domains.Peptides.Data {
    public class TimsRun : GenericRun {

        TimsRunLayer posLayer;
        TimsRunLayer negLayer;
        public PeakListDataTims PeakList { get; set; } = null;

        /// <summary>
        /// Passes true as init, so the peak list is built with initialisation.
        /// </summary>
        public TimsRun(string path) : this(path, true) { }

        public TimsRun(String path, bool init) : base(path) {
            posLayer = new TimsRunLayer(this, true);
            negLayer = new TimsRunLayer(this, false);
            PeakList = new PeakListDataTims(RawFileFolder, RawFileName, init);
        }

        public TimsRunLayer GetPosLayer() {
            return posLayer;
        }

        public TimsRunLayer GetLayer(bool positiveMode) {
            return positiveMode ? posLayer : negLayer;
        }

        public override void Dispose() {
            base.Dispose();
            posLayer?.Dispose();
            negLayer?.Dispose();
            // After disposal both layer getters return null.
            posLayer = null;
            negLayer = null;
        }

        public override void DeepDispose() {
            base.DeepDispose();
            posLayer?.DeepDispose();
            negLayer?.DeepDispose();
            posLayer = null;
            negLayer = null;
        }
        /// <summary>
        /// Returns the same positive layer as GetPosLayer, typed as the generic base layer.
        /// </summary>
        public override GenericRunLayer GetPosLayerGeneric() {
            return posLayer;
        }
    }
}
