/*
 * Holds one peptide of a search hit together with the proteins it occurs in, stored as three
 * parallel lists of protein index, mutation count and unmutated base peptide. The lists are filled
 * through AddProtein, either by the binary reader constructor or by ParseProteins from a result
 * line's protein column. ParseProteins also sets the protein-terminal flags. Write and the reader
 * constructor use the same field order, so a written peptide reads back field for field.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Ms.Data.Protein;

namespace MsLib.Search {
    /// <summary>
    /// One peptide of an Andromeda hit: sequence, variable modifications, the proteins it occurs
    /// in, and for cross-links its own share of the score.
    /// </summary>
    public class AndromedaMonoPeptide {
        public string Sequence { get; }
        public PeptideModificationState Modifications { get; set; }
        /// <summary>
        /// Entry i of proteinIndices, isMutated and basePeptides describes the same protein. Only
        /// AddProtein and SortProteinIndices change these lists, and both keep them aligned.
        /// </summary>
        private readonly List<int> proteinIndices = new List<int>();
        private readonly List<byte> isMutated = new List<byte>();
        private readonly List<string> basePeptides = new List<string>();
        /// <summary>
        /// ToArray returns a new array on each access, so changing it does not change the peptide.
        /// </summary>
        public int[] ProteinIndices => proteinIndices.ToArray();
        /// <summary>Per protein: 0 if the peptide occurs unchanged, else the number of mutations.</summary>
        public byte[] IsMutated => isMutated.ToArray();
        /// <summary>Per protein: the unmutated peptide for mutated occurrences.</summary>
        public string[] BasePeptides => basePeptides.ToArray();
        public bool Proteogenomic { get; set; }
        public bool IsProteinNterm { get; set; }
        public bool IsProteinCterm { get; set; }
        /// <summary>
        /// Stays NaN unless the cross-link columns of a result line, or the binary reader, set it.
        /// </summary>
        public double PartialScore { get; set; } = double.NaN;
        public int Nmatches { get; set; }
        public int FragOverlap { get; set; }

        public AndromedaMonoPeptide(string sequence, PeptideModificationState modifications) {
            Sequence = sequence;
            // A null state is replaced by an unmodified state as long as the sequence.
            Modifications = modifications ?? new PeptideModificationState(sequence.Length);
        }

        public AndromedaMonoPeptide(BinaryReader reader) {
            Sequence = reader.ReadString();
            Modifications = PeptideModificationState.Read(reader);
            // The protein count comes before its (index, mutation count, base peptide) triples,
            // matching Write.
            int n = reader.ReadInt32();
            for (int i = 0; i < n; i++) {
                AddProtein(reader.ReadInt32(), reader.ReadByte(), reader.ReadString());
            }
            Proteogenomic = reader.ReadBoolean();
            IsProteinNterm = reader.ReadBoolean();
            IsProteinCterm = reader.ReadBoolean();
            PartialScore = reader.ReadDouble();
            Nmatches = reader.ReadInt32();
            FragOverlap = reader.ReadInt32();
        }

        public void Write(BinaryWriter writer) {
            writer.Write(Sequence);
            Modifications.Write(writer);
            writer.Write(proteinIndices.Count);
            for (int i = 0; i < proteinIndices.Count; i++) {
                writer.Write(proteinIndices[i]);
                writer.Write(isMutated[i]);
                // A null base peptide is written as "", so it reads back as "" rather than null.
                writer.Write(basePeptides[i] ?? "");
            }
            writer.Write(Proteogenomic);
            writer.Write(IsProteinNterm);
            writer.Write(IsProteinCterm);
            writer.Write(PartialScore);
            writer.Write(Nmatches);
            writer.Write(FragOverlap);
        }

        /// <summary>
        /// Residue mass of the sequence plus the mass change of the placed modifications.
        /// </summary>
        public double MonoisotopicMass => AminoAcids.CalcMonoisotopicMass(Sequence) + Modifications.GetDeltaMass();

        public string[] BasePeptideArray => BasePeptides;

        public void AddProtein(int proteinIndex, byte isMutated, string basePeptide) {
            proteinIndices.Add(proteinIndex);
            this.isMutated.Add(isMutated);
            basePeptides.Add(basePeptide);
        }

        /// <summary>Sorts the proteins by index, keeping their mutation data with them.</summary>
        public void SortProteinIndices() {
            // OrderBy is stable, so equal indices keep their order: for indices 5,2,5 the order is
            // 1,0,2.
            int[] order = Enumerable.Range(0, proteinIndices.Count).OrderBy(i => proteinIndices[i]).ToArray();
            var p = order.Select(i => proteinIndices[i]).ToArray();
            var m = order.Select(i => isMutated[i]).ToArray();
            var b = order.Select(i => basePeptides[i]).ToArray();
            // The lists are cleared and refilled in sorted order through AddProtein, which keeps
            // the three lists aligned.
            proteinIndices.Clear();
            isMutated.Clear();
            basePeptides.Clear();
            for (int i = 0; i < p.Length; i++) {
                AddProtein(p[i], m[i], b[i]);
            }
        }

        public void SetModificationAt(int pos, ushort mod) {
            Modifications.SetModificationAt(pos, mod);
        }

        /// <summary>
        /// Reads the protein column of a result line, "\"P1:N\";\"P2:M2!PEPK\"" (N: unmutated,
        /// Mk!base: k mutations of base), and looks the proteins up in proteinSet. The peptide
        /// counts as protein-terminal if it starts (possibly after an initiator M) or ends one of
        /// its unmutated proteins.
        /// </summary>
        public void ParseProteins(string text, ProteinSet proteinSet) {
            // Empty pieces, such as those after a trailing ';', are skipped.
            foreach (string entry in text.Split(';').Where(e => e.Length > 0)) {
                string e = entry.Trim('"');
                // LastIndexOf keeps a protein name that contains ':' whole. For "P2:M2!PEPK" the
                // name is P2, isMutated is 2 and basePeptide is "PEPK".
                int colon = e.LastIndexOf(':');
                string name = e.Substring(0, colon);
                string mut = e.Substring(colon + 1);
                byte isMutated = 0;
                string basePeptide = "";
                if (mut.StartsWith("M")) {
                    int bang = mut.IndexOf('!');
                    isMutated = byte.Parse(mut.Substring(1, bang - 1));
                    basePeptide = mut.Substring(bang + 1);
                }
                // A null proteinSet gives index -1. The entry is still added, and the hit's
                // forward checks skip negative indices.
                int index = proteinSet?.GetIndex(name) ?? -1;
                AddProtein(index, isMutated, basePeptide);
                if (index >= 0 && isMutated == 0) {
                    string prot = proteinSet.Get(index).AaSequence;
                    // For protein "MPEPKR" and sequence "PEPK", the text after the initiator M
                    // starts with "PEPK", so the flag is set. With |=, one matching protein is
                    // enough, and a later protein cannot clear the flag.
                    IsProteinNterm |= prot.StartsWith(Sequence) || prot.Length > 1 && prot[0] == 'M' && prot.Substring(1).StartsWith(Sequence);
                    IsProteinCterm |= prot.EndsWith(Sequence);
                }
            }
        }
    }
}
