/*
 * Holds one spectrum's isobaric reporter results and reads them from, or writes them to, a binary
 * stream. The reading constructor and Write must keep the same field order: two double arrays, a
 * presence flag followed by the optional mass deviations, then the isotope index and five doubles.
 * Changing one without the other breaks every file read back.
 */
using System.IO;
using BaseLibS.Util;

namespace MsLib.Data.Evidence {
    /// <summary>
    /// Isobaric reporter ion intensities of one spectrum, corrected for isotopic impurities and
    /// as measured, with the quality values used to filter them.
    /// </summary>
    public class ReporterResult {
        public double[] ReporterIntensities { get; set; }
        public double[] ReporterIntensitiesNoCorrection { get; set; }
        public double[] ReporterMassDevs { get; set; }
        public int IsotopeIndex { get; set; }
        public double ReporterPif { get; set; }
        public double ReporterFraction { get; set; }
        public double BasePeakFraction { get; set; }
        public double PrecursorIntensity { get; set; }
        public double InjectionTime { get; set; }

        public ReporterResult() { }

        public ReporterResult(BinaryReader reader) {
            ReporterIntensities = FileUtils.ReadDoubleArray(reader);
            ReporterIntensitiesNoCorrection = FileUtils.ReadDoubleArray(reader);
            // A false flag means no mass deviations were written, so the array stays null rather
            // than becoming empty.
            ReporterMassDevs = reader.ReadBoolean() ? FileUtils.ReadDoubleArray(reader) : null;
            IsotopeIndex = reader.ReadInt32();
            ReporterPif = reader.ReadDouble();
            ReporterFraction = reader.ReadDouble();
            BasePeakFraction = reader.ReadDouble();
            PrecursorIntensity = reader.ReadDouble();
            InjectionTime = reader.ReadDouble();
        }

        public void Write(BinaryWriter writer) {
            // Null intensity arrays are written as empty ones, so after a round trip they come
            // back as empty arrays, not null.
            FileUtils.Write(ReporterIntensities ?? new double[0], writer);
            FileUtils.Write(ReporterIntensitiesNoCorrection ?? new double[0], writer);
            writer.Write(ReporterMassDevs != null);
            if (ReporterMassDevs != null) {
                FileUtils.Write(ReporterMassDevs, writer);
            }
            writer.Write(IsotopeIndex);
            writer.Write(ReporterPif);
            writer.Write(ReporterFraction);
            writer.Write(BasePeakFraction);
            writer.Write(PrecursorIntensity);
            writer.Write(InjectionTime);
        }
    }
}
