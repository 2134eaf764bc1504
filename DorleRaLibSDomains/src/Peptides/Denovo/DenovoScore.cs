using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using DorleRaLibS.Domains.Peptides.Basic;

namespace DorleRaLibS.Domains.Peptides.Denovo {
    /// <summary>
    /// The residue steps of de novo sequencing in one label state. A step is a residue mass, or
    /// several residues that cannot be told apart at the mass tolerance (such as I and L): aamass
    /// holds the masses of each step, aaLetters their letters. aamassNterm and aamassCterm are the
    /// steps allowed at the peptide's termini (the N-terminal ones with the N-terminal variable
    /// modifications), dimass the dipeptide steps, with the residue pairs (indices into aamass) of
    /// each in diind. The scores are the rewards added per step of a path.
    /// </summary>
    public class DenovoScore {
        public double[][] aamass;
        public string[] aaLetters;
        public double[][] aamassNterm;
        public string[] aaLettersNterm;
        public double[][] aamassCterm;
        public string[] aaLettersCterm;
        public double[][] dimass;
        public int[][][] diind;
        public double oneStepScore;
        public double oneStepScoreNterm;
        public double oneStepScoreCterm;
        public double twoStepScore;
        public double termScore;

        /// <summary>
        /// residues maps each letter to its mass in this label state; nTermMods are the N-terminal
        /// modifications allowed on top of any residue.
        /// </summary>
        public DenovoScore(IDictionary<char, double> residues, IList<Modification> nTermMods, double massTolDa, double probNorm) {
            (aamass, aaLetters) = Group(residues.Select(kv => (kv.Value, kv.Key.ToString())), massTolDa);
            var nterm = residues.Select(kv => (kv.Value, kv.Key.ToString())).ToList();
            foreach (Modification m in nTermMods) {
                nterm.AddRange(residues.Select(kv => (kv.Value + m.DeltaMass, "(" + m.Name + ")" + kv.Key)));
            }
            (aamassNterm, aaLettersNterm) = Group(nterm, massTolDa);
            (aamassCterm, aaLettersCterm) = (aamass, aaLetters);
            var pairs = new List<(double, int[])>();
            for (int i = 0; i < aamass.Length; i++) {
                for (int j = 0; j < aamass.Length; j++) {
                    pairs.Add((aamass[i].Average() + aamass[j].Average(), new[] {i, j}));
                }
            }
            var di = new List<List<(double, int[])>>();
            foreach (var pair in pairs.OrderBy(p => p.Item1)) {
                if (di.Count > 0 && pair.Item1 - di[di.Count - 1][0].Item1 <= massTolDa) {
                    di[di.Count - 1].Add(pair);
                } else {
                    di.Add(new List<(double, int[])> {pair});
                }
            }
            dimass = di.Select(g => g.Select(p => p.Item1).ToArray()).ToArray();
            diind = di.Select(g => g.Select(p => p.Item2).ToArray()).ToArray();
            // A path is rewarded per explained residue; a dipeptide step leaves one fragment
            // unseen and earns less, terminal steps a little more.
            oneStepScore = 1;
            oneStepScoreNterm = 1;
            oneStepScoreCterm = 1;
            twoStepScore = 0.5;
            termScore = 0.5;
        }

        /// <summary>Merges entries closer in mass than the tolerance into one step, in ascending mass.</summary>
        private static (double[][], string[]) Group(IEnumerable<(double mass, string letter)> entries, double massTolDa) {
            var groups = new List<List<(double, string)>>();
            foreach (var e in entries.OrderBy(e => e.mass)) {
                if (groups.Count > 0 && e.mass - groups[groups.Count - 1][0].Item1 <= massTolDa) {
                    groups[groups.Count - 1].Add(e);
                } else {
                    groups.Add(new List<(double, string)> {e});
                }
            }
            return (groups.Select(g => g.Select(e => e.Item1).ToArray()).ToArray(),
                groups.Select(g => g.Count == 1 ? g[0].Item2 : "[" + string.Join("", g.Select(e => e.Item2)) + "]").ToArray());
        }
    }

    /// <summary>The de novo steps of every label state of a parameter group.</summary>
    public class DenovoScores {
        private readonly DenovoScore[] scores;

        /// <summary>
        /// Residues carry the group's fixed modifications and, in each label state, its label
        /// modifications; with varMods the group's N-terminal variable modifications may start a
        /// peptide.
        /// </summary>
        public DenovoScores(GroupParams groupParams, bool varMods, double probNorm, double massTolDa) {
            var baseMasses = new Dictionary<char, double>();
            foreach (char aa in AminoAcids.SingleLetterAas) {
                baseMasses[aa] = AminoAcids.AaMonoMasses[aa];
            }
            foreach (string fixedMod in groupParams.fixedModifications ?? new string[0]) {
                if (!Tables.Modifications.TryGetValue(fixedMod, out Modification m) || !m.IsInternal) continue;
                foreach (char aa in baseMasses.Keys.ToArray()) {
                    if (m.GetSite(aa) != null) baseMasses[aa] += m.DeltaMass;
                }
            }
            var nTermMods = varMods
                ? (groupParams.variableModifications ?? new string[0]).Where(Tables.Modifications.ContainsKey)
                .Select(n => Tables.Modifications[n]).Where(m => m.IsNterminal).ToList()
                : new List<Modification>();
            int n = Math.Max(1, (int) groupParams.Multiplicity);
            LabelModification[][] lmods = n > 1 ? groupParams.GetLmods() : new LabelModification[0][];
            scores = new DenovoScore[n];
            for (int s = 0; s < n; s++) {
                var masses = new Dictionary<char, double>(baseMasses);
                if (s < lmods.Length) {
                    foreach (AminoAcidLabel lab in lmods[s].OfType<AminoAcidLabel>()) {
                        if (masses.ContainsKey(lab.Aa)) masses[lab.Aa] += lab.DeltaMass;
                    }
                }
                scores[s] = new DenovoScore(masses, nTermMods, massTolDa, probNorm);
            }
        }

        public DenovoScore this[int i] => scores[i];

        public int Count => scores.Length;
    }
}
