/*
 * Pseudo peak MS/MS evidence that carries raw and corrected reporter intensities. Setting isPseudo
 * in both constructors makes the inherited Write use PSEUDO_PEAK_MSMS. The intensity trailer goes
 * after the base fields in Write and is read back at the same point.
 */
using System.IO;
using BaseLibS.Util;

namespace MsLib.Data.Evidence
{
    public class PseudoPeakMsmsEvidence : PeakMsmsEvidence, IPseudoMsmsEvidence
    {

        public double[] ReporterIntensities { get; }
        public double[] ReporterIntensitiesCorrected { get; }

        public PseudoPeakMsmsEvidence(BinaryReader reader) : base(reader)
        {
            isPseudo = true;

            //read the reporter intensities
            bool hasRis = reader.ReadBoolean();
            if (hasRis)
            {
                ReporterIntensities = FileUtils.ReadDoubleArray(reader);
                ReporterIntensitiesCorrected = FileUtils.ReadDoubleArray(reader);
            }
        }

        /// <summary>
        /// The ±0.5 retention time window comes from the base constructor.
        /// </summary>
        public PseudoPeakMsmsEvidence(int fileIndex, int charge, double retentionTime,
            double calibratedRetentionTime, double[] reporterIntensities, double[] reporterIntensitiesCorrected) :
            base(fileIndex, charge, retentionTime, calibratedRetentionTime)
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
            // When ReporterIntensities is null, nothing follows the flag, and reading leaves both
            // arrays null.
            writer.Write(hasRis);
            if (hasRis)
            {
                FileUtils.Write(ReporterIntensities, writer);
                FileUtils.Write(ReporterIntensitiesCorrected, writer);
            }
        }

        public override string Type => "PSEUDO-MSMS";
    }

}
