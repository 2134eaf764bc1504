// Stands in for BaseLibS's PasefPrecursorInfo: one PASEF precursor and the MS/MS selections that fragment it.
using System.Collections.Generic;
using System.IO;

namespace BaseLibS.Ms {
    public class PasefPrecursorInfo {
        public int Id { get; }
        public int Parent { get; }
        public double LargestPeakMz { get; }
        public double AverageMz { get; }
        public double MonoisotopicMz { get; }
        public int Charge { get; }
        public double ScanNumber { get; }
        public double Intensity { get; }
        /// <summary>Positions of this precursor's selections in the PASEF MS/MS list.</summary>
        public List<int> PasefMsmsInds { get; } = new List<int>();

        public PasefPrecursorInfo(int id, int parent, double largestPeakMz, double averageMz, double monoisotopicMz, int charge, double scanNumber, double intensity) {
            Id = id; Parent = parent; LargestPeakMz = largestPeakMz; AverageMz = averageMz;
            MonoisotopicMz = monoisotopicMz; Charge = charge; ScanNumber = scanNumber; Intensity = intensity;
        }

        public PasefPrecursorInfo(BinaryReader reader) : this(reader.ReadInt32(), reader.ReadInt32(), reader.ReadDouble(), reader.ReadDouble(),
            reader.ReadDouble(), reader.ReadInt32(), reader.ReadDouble(), reader.ReadDouble()) { }

        public void Write(BinaryWriter writer) {
            writer.Write(Id); writer.Write(Parent); writer.Write(LargestPeakMz); writer.Write(AverageMz);
            writer.Write(MonoisotopicMz); writer.Write(Charge); writer.Write(ScanNumber); writer.Write(Intensity);
        }
    }
}
