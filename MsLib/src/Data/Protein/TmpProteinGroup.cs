using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Util;

namespace MsLib.Data.Protein {
    /// <summary>
    /// A protein group before filtering: the proteins that share the same identified peptides,
    /// those peptides (with their mutation state) and the peptides assigned to it as razor.
    /// </summary>
    public class TmpProteinGroup {
        public string[] ProteinIds { get; }
        public string[] PeptideSequences { get; }
        /// <summary>Per peptide: 0 if unmutated, else the number of mutations.</summary>
        public byte[] Mutated { get; }
        /// <summary>Per peptide: names of its mutations, ';'-separated.</summary>
        public string[] MutationNames { get; }
        private readonly HashSet<string> razors = new HashSet<string>();

        public TmpProteinGroup(string[] proteinIds, string[] peptideSequences, byte[] mutated) {
            ProteinIds = proteinIds;
            PeptideSequences = peptideSequences;
            Mutated = mutated ?? new byte[peptideSequences.Length];
            MutationNames = Enumerable.Repeat("", peptideSequences.Length).ToArray();
        }

        public TmpProteinGroup(BinaryReader reader) {
            ProteinIds = FileUtils.ReadStringArray(reader);
            PeptideSequences = FileUtils.ReadStringArray(reader);
            Mutated = reader.ReadBytes(reader.ReadInt32());
            MutationNames = FileUtils.ReadStringArray(reader);
        }

        public void Write(BinaryWriter writer) {
            FileUtils.Write(ProteinIds, writer);
            FileUtils.Write(PeptideSequences, writer);
            writer.Write(Mutated.Length);
            writer.Write(Mutated);
            FileUtils.Write(MutationNames, writer);
        }

        /// <summary>Sum of the scores of the group's peptides; peptides without a score count 0.</summary>
        public double GetScore(Dictionary<string, double> pepSeq2Score) {
            return PeptideSequences.Sum(s => pepSeq2Score.TryGetValue(s, out double d) ? d : 0);
        }

        public void SetRazorPeptide(string sequence) {
            razors.Add(sequence);
        }

        public int CountRazors => razors.Count;
    }
}
