/*
 * Holds one dependent-peptide hit and moves it to and from a binary stream. The BinaryReader
 * constructor reads the fields in exactly the order Write emits them, so the two must change
 * together. A boolean flag comes before the optional reporter result, so a missing result reads
 * back as null.
 */
using System.IO;
using MsLib.Data.Evidence;

namespace MsLib.Data.Psm {
    /// <summary>
    /// A hit from the dependent-peptide search: a spectrum explained by an identified peptide plus
    /// an unknown mass shift, in one label state.
    /// </summary>
    public class MsmsHitDependent {
        public int ScanNumber { get; set; }
        public string Sequence { get; set; }
        public double MassShift { get; set; }
        public double Score { get; set; }
        /// <summary>
        /// NaN marks a hit whose posterior error probability has not been set, and Write and the
        /// reader carry it through unchanged.
        /// </summary>
        public double Pep { get; set; } = double.NaN;
        public int MultipletIndex { get; set; }
        public ReporterResult ReporterResult { get; set; }

        public MsmsHitDependent() { }

        public MsmsHitDependent(BinaryReader reader) {
            ScanNumber = reader.ReadInt32();
            Sequence = reader.ReadString();
            MassShift = reader.ReadDouble();
            Score = reader.ReadDouble();
            Pep = reader.ReadDouble();
            MultipletIndex = reader.ReadInt32();
            // Reads the presence flag that Write stores before the reporter result; false means no
            // bytes for it follow.
            ReporterResult = reader.ReadBoolean() ? new ReporterResult(reader) : null;
        }

        public void Write(BinaryWriter writer) {
            writer.Write(ScanNumber);
            // A null sequence is written as an empty string, so it reads back as empty rather than
            // null.
            writer.Write(Sequence ?? "");
            writer.Write(MassShift);
            writer.Write(Score);
            writer.Write(Pep);
            writer.Write(MultipletIndex);
            writer.Write(ReporterResult != null);
            ReporterResult?.Write(writer);
        }

        public bool HasIsobaricLabels() => ReporterResult != null;

        public ReporterResult GetReporterResult() => ReporterResult;
    }
}
