using DorleRaLibS.Data;

namespace DorleRaLibS.Domains.Peptides.Features {
    /// <summary>
    /// The part of a TimsPeak the isotope clustering compares: every (frame, mobility scan)
    /// point with its smoothed intensity, and the lowest frame and scan.
    /// </summary>
    public class DeisotopingTimsPeak {
        public readonly int[] frameInds;
        public readonly int[] imsScanInds;
        public readonly float[] smIntens;
        public readonly int minFrameInd;
        public readonly int minTimsScanInd;

        public DeisotopingTimsPeak(TimsPeak peak) {
            peak.GetProfile(out frameInds, out imsScanInds, out smIntens);
            minFrameInd = peak.MinFrameInd;
            minTimsScanInd = peak.MinTimsScanInd;
        }
    }
}
