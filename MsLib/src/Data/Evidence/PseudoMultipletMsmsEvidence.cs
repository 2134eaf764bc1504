/*
 * A pseudo multiplet with MS/MS hits that also stores reporter intensities, raw and corrected.
 * Setting isPseudo in both constructors makes the inherited Write tag it MULTIPLET_SEC_PSM. The
 * base fields follow the tag, then a flag and, if it is set, the two arrays. The reader
 * constructor reads the base fields and then that trailer, so the trailer must stay last.
 */
using System.IO;
using BaseLibS.Util;

namespace MsLib.Data.Evidence {
    public class PseudoMultipletMsmsEvidence : MultipletMsmsEvidence, IPseudoMsmsEvidence {
        public double[] ReporterIntensities { get; }
        public double[] ReporterIntensitiesCorrected { get; }

        public PseudoMultipletMsmsEvidence(BinaryReader reader) : base(reader)
        {
            // Affects only the tag chosen by a later Write; the reader itself does not depend on
            // it.
            isPseudo = true;

            //read the reporter intensities
            bool hasRis = reader.ReadBoolean();
            if (hasRis)
            {
                ReporterIntensities = FileUtils.ReadDoubleArray(reader);
                ReporterIntensitiesCorrected = FileUtils.ReadDoubleArray(reader);
            }
        }

        public PseudoMultipletMsmsEvidence(int multipletId, int rawFileIndex, int charge, double calibRt,
                double retentionTime, double retentionTimeMin, double retentionTimeMax, double[] ratios,
                int[] shifts, double[] normalizedRatios, double[] intensities,
                double intensityCorrection, double calibratedMass, double uncalibratedMass,
                double[] highestPeakMzs, int npoints, int niso, int nscans, double[] ncIntens,
                double[] massDiffs, double[] reporterIntensities, double[] reporterIntensitiesCorrected) : base(multipletId, rawFileIndex, charge, calibRt, retentionTime,
                        retentionTimeMin, retentionTimeMax, ratios, shifts, normalizedRatios, intensities,
                        intensityCorrection, calibratedMass, uncalibratedMass, highestPeakMzs, npoints,
                        niso, nscans, ncIntens, massDiffs)
        {
            isPseudo = true;
            ReporterIntensities = reporterIntensities;
            ReporterIntensitiesCorrected = reporterIntensitiesCorrected;
        }

        public override void Write(BinaryWriter writer)
        {
            base.Write(writer);

            //write the reporter intensities
            bool hasRis = ReporterIntensities != null;
            // The flag depends on ReporterIntensities alone, and the corrected array is written
            // together with it. When the flag is false, reading leaves both arrays null.
            writer.Write(hasRis);
            if (hasRis)
            {
                FileUtils.Write(ReporterIntensities, writer);
                FileUtils.Write(ReporterIntensitiesCorrected, writer);
            }
        }

        public override string Type => "PSEUDO-MULTI-MSMS";
    }
}
