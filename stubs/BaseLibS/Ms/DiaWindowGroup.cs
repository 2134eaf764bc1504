// Stands in for BaseLibS's DiaWindowGroup: the isolation windows of one DIA window group.
using System.Collections.Generic;
using System.IO;

namespace BaseLibS.Ms {
    public class DiaWindowGroup {
        public class DiaWindow {
            public int scanNumBegin, scanNumEnd;
            public double isolationMz, isolationWidth, collisionEnergy;
        }

        public readonly List<DiaWindow> diaWindows = new List<DiaWindow>();

        public DiaWindowGroup() { }

        public DiaWindowGroup(BinaryReader reader) {
            for (int n = reader.ReadInt32(); n > 0; n--) {
                Add(reader.ReadInt32(), reader.ReadInt32(), reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
            }
        }

        public void Add(int scanNumBegin, int scanNumEnd, double isolationMz, double isolationWidth, double collisionEnergy) {
            diaWindows.Add(new DiaWindow { scanNumBegin = scanNumBegin, scanNumEnd = scanNumEnd, isolationMz = isolationMz,
                isolationWidth = isolationWidth, collisionEnergy = collisionEnergy });
        }

        public void Write(BinaryWriter writer) {
            writer.Write(diaWindows.Count);
            foreach (DiaWindow w in diaWindows) {
                writer.Write(w.scanNumBegin); writer.Write(w.scanNumEnd); writer.Write(w.isolationMz);
                writer.Write(w.isolationWidth); writer.Write(w.collisionEnergy);
            }
        }
    }
}
