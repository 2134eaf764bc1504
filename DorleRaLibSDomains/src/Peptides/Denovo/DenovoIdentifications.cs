/*
 * Stores the de novo results of a run layer's MS/MS scans in one binary file and loads them
 * lazily. DenovoResult reads and writes its two candidate sequences field by field.
 * DenovoIdentifications writes a count, then for each slot a presence flag followed by the result,
 * and reads the same layout back. The Result property reads the file on first access, and Dispose
 * drops the array so that the next access reads it again.
 */
using System.IO;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Denovo {
    /// <summary>The two best sequences of one spectrum, with scores and unexplained terminal masses.</summary>
    public class DenovoResult {
        public DenovoResult(string sequence, double score, double normScore, double nTermMass, double cTermMass,
            string sequence2, double score2, double normScore2, double nTermMass2, double cTermMass2) {
            Sequence = sequence;
            Score = score;
            NormalizedScore = normScore;
            NtermMass = nTermMass;
            CtermMass = cTermMass;
            Sequence2 = sequence2;
            Score2 = score2;
            NormalizedScore2 = normScore2;
            NtermMass2 = nTermMass2;
            CtermMass2 = cTermMass2;
        }

        /// <summary>
        /// C# evaluates arguments left to right, so the reads follow the constructor's parameter
        /// order, which is the order Write uses.
        /// </summary>
        public DenovoResult(BinaryReader reader) : this(reader.ReadString(), reader.ReadDouble(), reader.ReadDouble(),
            reader.ReadDouble(), reader.ReadDouble(), reader.ReadString(), reader.ReadDouble(), reader.ReadDouble(),
            reader.ReadDouble(), reader.ReadDouble()) { }

        public string Sequence { get; }
        public double Score { get; }
        public double NormalizedScore { get; }
        public double NtermMass { get; }
        public double CtermMass { get; }
        public string Sequence2 { get; }
        public double Score2 { get; }
        public double NormalizedScore2 { get; }
        public double NtermMass2 { get; }
        public double CtermMass2 { get; }

        /// <summary>The fields in constructor order, as the reading constructor takes them.</summary>
        public void Write(BinaryWriter writer) {
            // BinaryWriter rejects a null string, so a missing sequence is stored as "" and reads
            // back as "", not null.
            writer.Write(Sequence ?? "");
            writer.Write(Score);
            writer.Write(NormalizedScore);
            writer.Write(NtermMass);
            writer.Write(CtermMass);
            writer.Write(Sequence2 ?? "");
            writer.Write(Score2);
            writer.Write(NormalizedScore2);
            writer.Write(NtermMass2);
            writer.Write(CtermMass2);
        }
    }

    /// <summary>
    /// The de novo results of a run layer, one per MS/MS scan index (null where none was
    /// computed), in one file: the count, then per scan whether it has a result and the result.
    /// </summary>
    public class DenovoIdentifications {
        private readonly string path;
        /// <summary>
        /// Null means not loaded yet, and Result then reads the file.
        /// </summary>
        private DenovoResult[] result;

        public DenovoIdentifications(string path) {
            this.path = path;
        }

        public DenovoIdentifications(string path, int count) : this(path) {
            // Every slot starts null, meaning no result for that scan, until a caller fills it
            // through Result.
            result = new DenovoResult[count];
        }

        public DenovoResult[] Result {
            get {
                if (result == null) {
                    Read();
                }
                return result;
            }
        }

        /// <summary>Without a file there are no results.</summary>
        public void Read() {
            if (!File.Exists(path)) {
                // An empty array rather than null keeps Result from checking for the file again on
                // every access.
                result = new DenovoResult[0];
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(path);
            // The leading count sizes the array, and a slot whose flag is false stays null.
            result = new DenovoResult[reader.ReadInt32()];
            for (int i = 0; i < result.Length; i++) {
                if (reader.ReadBoolean()) {
                    result[i] = new DenovoResult(reader);
                }
            }
            reader.Close();
        }

        public void Write() {
            // Result must already be set, either by the count constructor or by a read.
            BinaryWriter writer = FileUtils.GetBinaryWriter(path);
            writer.Write(result.Length);
            foreach (DenovoResult r in result) {
                // The flag lets an empty slot take a single byte and matches the check in Read.
                writer.Write(r != null);
                r?.Write(writer);
            }
            writer.Close();
        }

        public void Dispose() {
            // The next Result access reloads from the file, so changes not yet written are lost.
            result = null;
        }
    }
}
