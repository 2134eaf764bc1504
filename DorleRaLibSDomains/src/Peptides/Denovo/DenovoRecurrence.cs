using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;

namespace DorleRaLibS.Domains.Peptides.Denovo {
    /// <summary>
    /// Extends seed paths to the best scoring paths through the possible steps of a spectrum.
    /// The best continuation from a node is the same for every path that reaches it, so it is
    /// computed once per node and ladder (b, y, or not yet known for paths inside the peptide)
    /// and kept in precToPath: there each continuation is a list of {kind, step, target node,
    /// ladder, from node, step position} rows; a step to the terminus has target -1 and its index
    /// among the last steps in place of the from node.
    /// </summary>
    internal class DenovoRecurrence {
        private readonly PossibleSteps ps;
        private readonly DenovoScore ds;
        private readonly Enzyme[] enzymes;
        private readonly EnzymeMode enzymeMode;
        private readonly Dictionary<Tuple<int, int>, int[][][]> precToPath;
        private readonly Dictionary<Tuple<int, int>, double> continuationScore = new Dictionary<Tuple<int, int>, double>();

        public DenovoRecurrence(PossibleSteps ps, SpecInfo si, DenovoScore ds, Enzyme[] enzymes, EnzymeMode enzymeMode,
            double probNorm, Dictionary<Tuple<int, int>, int[][][]> precToPath) {
            this.ps = ps;
            this.ds = ds;
            this.enzymes = enzymes ?? new Enzyme[0];
            this.enzymeMode = enzymeMode;
            this.precToPath = precToPath;
        }

        /// <summary>The best path found by Recur so far; null before any.</summary>
        public SequencePath BestPath { get; private set; }

        /// <summary>
        /// Continues the path in the best way from its last node and keeps the result if it beats
        /// BestPath. A y path that starts with a C-terminal residue the enzyme does not cut after
        /// is not taken.
        /// </summary>
        public void Recur(SequencePath path) {
            if (path.FromTerminus && path.IsY && path.Steps[0].kind == SequencePath.firstOne &&
                !EnzymeFits(ds.aaLettersCterm[path.Steps[0].index])) {
                return;
            }
            int ladder = path.FromTerminus ? path.IsY ? 1 : 0 : 2;
            Continue(path.LastNode, ladder);
            SequencePath result = path;
            foreach (int[] row in precToPath[Tuple.Create(path.LastNode, ladder)][0]) {
                double score = row[0] == SequencePath.one ? ps.oneStepScores[row[4]][row[5]]
                    : row[0] == SequencePath.two ? ps.twoStepScores[row[4]][row[5]]
                    : row[0] == SequencePath.lastOne ? ps.lastOneStepScores[row[4]] : ps.lastTwoStepScores[row[4]];
                result = result.Extend(row[0], row[1], score, row[2], row[3] == 1);
            }
            if (BestPath == null || result.TotalScore > BestPath.TotalScore) {
                BestPath = result;
            }
        }

        /// <summary>
        /// The best continuation from node on the ladder, computed once: stop, finish with a
        /// last step that lands on the terminus from this node, or take a residue or dipeptide step
        /// and continue from its target.
        /// </summary>
        private double Continue(int node, int ladder) {
            var key = Tuple.Create(node, ladder);
            if (continuationScore.TryGetValue(key, out double known)) {
                return known;
            }
            double best = 0;
            int[][] bestRows = new int[0][];
            for (int i = 0; i < ps.lastOneSteps.Length; i++) {
                int y = ps.lastOneStepIsy[i] ? 1 : 0;
                if (ps.lastOneStepTargets[i] != node || ladder != 2 && ladder != y) continue;
                if (y == 0 && !EnzymeFits(ds.aaLettersCterm[ps.lastOneSteps[i]])) continue;
                if (ps.lastOneStepScores[i] > best) {
                    best = ps.lastOneStepScores[i];
                    bestRows = new[] {new[] {SequencePath.lastOne, ps.lastOneSteps[i], -1, y, i, 0}};
                }
            }
            for (int i = 0; i < ps.lastTwoSteps.Length; i++) {
                int y = ps.lastTwoStepIsy[i] ? 1 : 0;
                if (ps.lastTwoStepTargets[i] != node || ladder != 2 && ladder != y) continue;
                if (ps.lastTwoStepScores[i] > best) {
                    best = ps.lastTwoStepScores[i];
                    bestRows = new[] {new[] {SequencePath.lastTwo, ps.lastTwoSteps[i], -1, y, i, 0}};
                }
            }
            for (int j = 0; j < ps.oneSteps[node].Length; j++) {
                int target = ps.oneStepTargets[node][j];
                if (target <= node) continue;
                double s = ps.oneStepScores[node][j] + Continue(target, ladder);
                if (s > best) {
                    best = s;
                    bestRows = new[] {new[] {SequencePath.one, ps.oneSteps[node][j], target, ladder == 1 ? 1 : 0, node, j}}
                        .Concat(precToPath[Tuple.Create(target, ladder)][0]).ToArray();
                }
            }
            for (int j = 0; j < ps.twoSteps[node].Length; j++) {
                int target = ps.twoStepTargets[node][j];
                if (target <= node) continue;
                double s = ps.twoStepScores[node][j] + Continue(target, ladder);
                if (s > best) {
                    best = s;
                    bestRows = new[] {new[] {SequencePath.two, ps.twoSteps[node][j], target, ladder == 1 ? 1 : 0, node, j}}
                        .Concat(precToPath[Tuple.Create(target, ladder)][0]).ToArray();
                }
            }
            continuationScore[key] = best;
            precToPath[key] = new[] {bestRows};
            return best;
        }

        /// <summary>
        /// Whether the C-terminal residue (any of a step's residues) suits a specific digestion:
        /// some enzyme cuts after it. Other digestion modes and enzymes without such residues
        /// accept any.
        /// </summary>
        private bool EnzymeFits(string letters) {
            if (enzymeMode != EnzymeMode.Specific || enzymes.Length == 0) {
                return true;
            }
            return enzymes.Any(e => letters.Any(c => char.IsLetter(c) && char.IsUpper(c) && e.Cleaves(c, ' '))) ||
                   enzymes.All(e => e.GetSpecialAas().Length == 0);
        }
    }
}
