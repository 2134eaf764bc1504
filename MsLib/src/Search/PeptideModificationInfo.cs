using System.Collections.Generic;
using BaseLibS.Mol;

namespace MsLib.Search {
    /// <summary>
    /// The fixed modifications of one peptide: a mass shift per residue plus N- and C-terminal
    /// shifts.
    /// </summary>
    public class PeptideModificationInfo {
        private readonly double[] deltas;
        public double NtermDeltaMass { get; private set; }
        public double CtermDeltaMass { get; private set; }

        /// <summary>
        /// Internal modifications go on every residue they name; terminal ones go on the peptide
        /// terminus, protein-terminal ones only when the peptide is at that protein terminus.
        /// </summary>
        public PeptideModificationInfo(Modification2[] fixedMods, string sequence, bool isProteinNterm, bool isProteinCterm) {
            deltas = new double[sequence.Length];
            foreach (Modification2 mod in fixedMods ?? new Modification2[0]) {
                if (mod.IsInternal) {
                    for (int i = 0; i < sequence.Length; i++) {
                        for (int j = 0; j < mod.AaCount; j++) {
                            if (mod.GetAaAt(j) == sequence[i]) {
                                deltas[i] += mod.DeltaMass;
                            }
                        }
                    }
                } else if (!mod.IsProteinTerminal || (mod.IsNterminal ? isProteinNterm : isProteinCterm)) {
                    if (mod.IsNterminal) {
                        NtermDeltaMass += mod.DeltaMass;
                    } else {
                        CtermDeltaMass += mod.DeltaMass;
                    }
                }
            }
        }

        /// <summary>The modifications already placed on the peptide: the one at each residue and those at the termini.</summary>
        public PeptideModificationInfo(PeptideModificationState placed) {
            deltas = new double[placed.Length];
            for (int i = 0; i < deltas.Length; i++) {
                deltas[i] = DeltaMass(placed.GetModificationAt(i));
            }
            NtermDeltaMass = DeltaMass(placed.NTermModification);
            CtermDeltaMass = DeltaMass(placed.CTermModification);
        }

        private static double DeltaMass(ushort mod) {
            return mod == PeptideModificationState.unmodifiedIndex ? 0 : Tables.ModificationList[mod].DeltaMass;
        }

        /// <summary>From modifications keyed by their index; each internal one applies to its residues.</summary>
        public PeptideModificationInfo(string sequence, Dictionary<ushort, Modification> mods)
            : this(ToMod2(mods), sequence, false, false) { }

        private static Modification2[] ToMod2(Dictionary<ushort, Modification> mods) {
            var result = new List<Modification2>();
            foreach (Modification m in mods.Values) {
                result.Add(new Modification2(m));
            }
            return result.ToArray();
        }

        public int Length => deltas.Length;

        public double GetDeltaMassAt(int i) => deltas[i];

        /// <summary>Sum of all fixed-modification shifts of the peptide.</summary>
        public double GetDeltaMass() {
            double sum = NtermDeltaMass + CtermDeltaMass;
            foreach (double d in deltas) {
                sum += d;
            }
            return sum;
        }
    }
}
