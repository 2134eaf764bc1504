/*
 * A pseudo variant of a matched multiplet without MS/MS data that adds nothing to its base. It has
 * no reporter intensities and no pseudo flag, and it keeps the base Type MULTI-MATCH and the base
 * Write. It therefore serializes exactly like MultipletMatchNoMsmsEvidence, under the
 * MULTIPLET_MATCH tag.
 */
using System.Collections.Generic;
using System.IO;

using BaseLibS.Mol;
using BaseLibS.Util;

namespace MsLib.Data.Evidence {
    public class PseudoMultipletMatchNoMsmsEvidence : MultipletMatchNoMsmsEvidence {
        /// <summary>
        /// Forwards every argument unchanged to the base constructor.
        /// </summary>
        public PseudoMultipletMatchNoMsmsEvidence(
                int multipletId, int rawFileIndex, int charge, double calibRt,
                Dictionary<ushort, double[]> modProbabilities,
                double matchMass, double matchTime, PeptideModificationState varMods,
                double matchedScore, double retentionTime, double retentionTimeMin,
                double retentionTimeMax, double[] ratios, int[] shifts, double[] normalizedRatios,
                double[] intensities, double intensityCorrection, double calibratedMass,
                double uncalibratedMass, double[] highestPeakMzs, int npoints, int niso, int nscans,
                double qvalue, string sequence, double[] massDiffs) :
            base(multipletId, rawFileIndex, charge, calibRt, modProbabilities, matchMass, matchTime,
                  varMods, matchedScore, retentionTime, retentionTimeMin, retentionTimeMax,
                  ratios, shifts, normalizedRatios, intensities, intensityCorrection,
                  calibratedMass, uncalibratedMass, highestPeakMzs, npoints, niso, nscans,
                  qvalue, sequence, massDiffs) { }

        /// <summary>
        /// Reads the same layout as its base, with nothing after it.
        /// </summary>
        public PseudoMultipletMatchNoMsmsEvidence(BinaryReader reader) : base(reader) { }
    }
}
