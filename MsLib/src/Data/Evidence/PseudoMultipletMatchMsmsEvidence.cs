/*
 * A pseudo matched MS/MS multiplet that stores reporter intensities, raw and corrected, and passes
 * no MS/MS ids. Both constructors set isPseudo, which makes the inherited Write use the
 * MULTIPLET_MATCH_MSMS tag. The subclass then appends a presence flag and the two arrays after
 * everything the base writes, and the reader constructor reads them back at that same point.
 */
using System.Collections.Generic;
using System.IO;

using BaseLibS.Mol;
using BaseLibS.Util;

namespace MsLib.Data.Evidence {
    public class PseudoMultipletMatchMsmsEvidence : MultipletMatchMsmsEvidence, IPseudoMsmsEvidence {
        public double[] ReporterIntensities { get; }
        public double[] ReporterIntensitiesCorrected { get; }

        /// <summary>
        /// Passes an empty msmsIds array rather than null, so the base Write still has an array to
        /// serialize.
        /// </summary>
        public PseudoMultipletMatchMsmsEvidence(
            int multipletId, int rawFileIndex, int charge, double calibRt,
            Dictionary<ushort, double[]> modProbabilities, double matchMass, double matchTime,
            PeptideModificationState varMods, double matchedScore, double retentionTime, 
            double retentionTimeMin, double retentionTimeMax, double[] ratios, int[] shifts, 
            double[] normalizedRatios, double[] intensities, double intensityCorrection, 
            double calibratedMass, double uncalibratedMass, double[] highestPeakMzs,
            int npoints, int niso, int nscans, double qvalue, string sequence, 
            double[] massDiffs, double[] reporterIntensities, double[] reporterIntensitiesCorrected) :
            base(multipletId, rawFileIndex, charge, calibRt, modProbabilities, matchMass,
                matchTime, varMods, matchedScore, retentionTime, retentionTimeMin,
                retentionTimeMax, ratios, shifts, normalizedRatios, intensities,
                intensityCorrection, calibratedMass, uncalibratedMass, highestPeakMzs,
                npoints, niso, nscans, qvalue, sequence, massDiffs, new int[0]) {
            isPseudo = true;
            ReporterIntensities = reporterIntensities;
            ReporterIntensitiesCorrected = reporterIntensitiesCorrected;
        }

        public PseudoMultipletMatchMsmsEvidence(BinaryReader reader) : base(reader) {
            // The base reader has already consumed every inherited field, so the flag read next is
            // the one Write appended.
            isPseudo = true;

            bool hasRis = reader.ReadBoolean();
            if (hasRis) {
                ReporterIntensities = FileUtils.ReadDoubleArray(reader);
                ReporterIntensitiesCorrected = FileUtils.ReadDoubleArray(reader);
            }
        }

        public override void Write(BinaryWriter writer) {
            base.Write(writer);
            
            // Presence depends only on ReporterIntensities; when it is set,
            // ReporterIntensitiesCorrected is written alongside it. When the flag is false,
            // reading leaves both arrays null.
            bool hasRis = ReporterIntensities != null;
            writer.Write(hasRis);
            if (hasRis) {
                FileUtils.Write(ReporterIntensities, writer);
                FileUtils.Write(ReporterIntensitiesCorrected, writer);
            }
        }

        public override string Type => "PSEUDO-MULTI-MATCH-MSMS";
    }
}
