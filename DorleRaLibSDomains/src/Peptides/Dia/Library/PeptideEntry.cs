/*
 * Holds a peptide's missed cleavage count and stores it in a binary stream as a single 32-bit
 * integer.
 */
using System.IO;

namespace DorleRaLibS.Domains.Peptides.Dia.Library
{
    public class PeptideEntry
    {
        public int MissedCleavage { get; }

        public PeptideEntry(int missedCleavage) {
            MissedCleavage = missedCleavage;
        }

        public PeptideEntry(BinaryReader reader) {
            MissedCleavage = reader.ReadInt32();
        }

        public void Write(BinaryWriter writer) {
            writer.Write(MissedCleavage);
        }
    }
}
