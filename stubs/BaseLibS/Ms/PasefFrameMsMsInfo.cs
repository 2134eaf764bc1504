// Stands in for BaseLibS's PasefFrameMsMsInfo: one PASEF MS/MS selection (frame, precursor, mobility scans, isolation).
using System.IO;

namespace BaseLibS.Ms {
    public class PasefFrameMsMsInfo {
        public int Frame { get; }
        public int Precursor { get; }
        public int ScanNumBegin { get; }
        public int ScanNumEnd { get; }
        public double TriggerMass { get; }
        public double IsolationWidth { get; }
        public double CollisionEnergy { get; }

        public PasefFrameMsMsInfo(int frame, int precursor, int scanNumBegin, int scanNumEnd, double isolationMz, double isolationWidth, double collisionEnergy) {
            Frame = frame; Precursor = precursor; ScanNumBegin = scanNumBegin; ScanNumEnd = scanNumEnd;
            TriggerMass = isolationMz; IsolationWidth = isolationWidth; CollisionEnergy = collisionEnergy;
        }

        public PasefFrameMsMsInfo(BinaryReader reader) : this(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(),
            reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()) { }

        public void Write(BinaryWriter writer) {
            writer.Write(Frame); writer.Write(Precursor); writer.Write(ScanNumBegin); writer.Write(ScanNumEnd);
            writer.Write(TriggerMass); writer.Write(IsolationWidth); writer.Write(CollisionEnergy);
        }
    }
}
