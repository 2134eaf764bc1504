using System;
using System.IO;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Data {
    /// <summary>
    /// How many MS/MS spectra of a run layer went to the search for each kind of precursor:
    /// multiplets (label states), isotope clusters and single peaks. Kept in one small file.
    /// </summary>
    public class Results : IDisposable {
        private readonly string path;
        private bool read;
        private int silacCount, isoCount, peakCount;

        /// <summary>Counts read from path on first use.</summary>
        public Results(string path) {
            this.path = path;
        }

        public Results(string path, int silacCount, int isoCount, int peakCount) {
            this.path = path;
            this.silacCount = silacCount;
            this.isoCount = isoCount;
            this.peakCount = peakCount;
            read = true;
        }

        public int SilacCount {
            get {
                Read();
                return silacCount;
            }
        }

        public int IsoCount {
            get {
                Read();
                return isoCount;
            }
        }

        public int PeakCount {
            get {
                Read();
                return peakCount;
            }
        }

        /// <summary>Without a file all counts are 0.</summary>
        private void Read() {
            if (read) {
                return;
            }
            read = true;
            if (!File.Exists(path)) {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(path);
            silacCount = reader.ReadInt32();
            isoCount = reader.ReadInt32();
            peakCount = reader.ReadInt32();
            reader.Close();
        }

        public void Write() {
            BinaryWriter writer = FileUtils.GetBinaryWriter(path);
            writer.Write(silacCount);
            writer.Write(isoCount);
            writer.Write(peakCount);
            writer.Close();
        }

        public void Dispose() {
            read = false;
        }
    }
}
