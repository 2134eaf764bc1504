using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BaseLibS.Mol;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Denovo {
    /// <summary>
    /// A ladder of fragment peaks (nodes, ascending in mass) joined by residue steps. It may start
    /// at a terminus of the peptide (its first step then leads from the terminus to the first
    /// node) and may end at the other (Complete). IsY tells whether the ladder is one of y ions,
    /// read from the C-terminus, or of b ions.
    /// </summary>
    public class SequencePath {
        /// <summary>Step kinds: a residue, a dipeptide, and the same two from a terminus or to one.</summary>
        public const int one = 0, two = 1, firstOne = 2, firstTwo = 3, lastOne = 4, lastTwo = 5;

        private readonly List<int> nodes = new List<int>();
        private readonly List<(int kind, int index)> steps = new List<(int, int)>();

        /// <summary>A path from a terminus: one step (a dipeptide if isTwoStep) to node target.</summary>
        public SequencePath(int firstStep, double score, int target, bool isY, bool isTwoStep) {
            IsY = isY;
            FromTerminus = true;
            steps.Add((isTwoStep ? firstTwo : firstOne, firstStep));
            nodes.Add(target);
            TotalScore = score;
        }

        /// <summary>A path inside the peptide: one residue step from node start to node target.</summary>
        public SequencePath(int start, int step, double score, int target) {
            nodes.Add(start);
            nodes.Add(target);
            steps.Add((one, step));
            TotalScore = score;
        }

        private SequencePath(SequencePath p) {
            IsY = p.IsY;
            FromTerminus = p.FromTerminus;
            Complete = p.Complete;
            TotalScore = p.TotalScore;
            nodes.AddRange(p.nodes);
            steps.AddRange(p.steps);
        }

        public bool IsY { get; private set; }
        public bool FromTerminus { get; }
        public bool Complete { get; private set; }
        public double TotalScore { get; private set; }
        public int LastNode => nodes[nodes.Count - 1];
        public IList<int> Nodes => nodes;
        public IList<(int kind, int index)> Steps => steps;

        /// <summary>This path continued by a step to node target (no node for a step to the terminus).</summary>
        public SequencePath Extend(int kind, int index, double score, int target, bool isY) {
            var p = new SequencePath(this) {TotalScore = TotalScore + score};
            p.steps.Add((kind, index));
            if (kind == lastOne || kind == lastTwo) {
                p.Complete = true;
                p.IsY = isY;
            } else {
                p.nodes.Add(target);
            }
            return p;
        }

        /// <summary>The residues of the steps in N- to C-terminal order.</summary>
        public string GetSequence(DenovoScore ds) {
            var parts = new List<string>();
            foreach ((int kind, int index) in steps) {
                switch (kind) {
                    case firstOne:
                        parts.Add(IsY ? ds.aaLettersCterm[index] : ds.aaLettersNterm[index]);
                        break;
                    case lastOne:
                        parts.Add(IsY ? ds.aaLettersNterm[index] : ds.aaLettersCterm[index]);
                        break;
                    case two:
                    case firstTwo:
                    case lastTwo:
                        int[] pair = ds.diind[index][0];
                        parts.Add(IsY ? ds.aaLetters[pair[1]] + ds.aaLetters[pair[0]] : ds.aaLetters[pair[0]] + ds.aaLetters[pair[1]]);
                        break;
                    default:
                        parts.Add(ds.aaLetters[index]);
                        break;
                }
            }
            if (IsY) {
                parts.Reverse();
            }
            return string.Join("", parts);
        }

        /// <summary>Mass between the N-terminus and the part of the peptide the path explains.</summary>
        public double GetNTermMass(SpecInfo si) {
            return IsY ? Complete ? 0 : si.peptideMass + Molecule.massProton - si.fragmentMasses[LastNode]
                : FromTerminus ? 0 : si.fragmentMasses[nodes[0]] - Molecule.massProton;
        }

        /// <summary>Mass between the part of the peptide the path explains and the C-terminus.</summary>
        public double GetCTermMass(SpecInfo si) {
            double water = Molecule.massO + 2 * Molecule.massH;
            return IsY ? FromTerminus ? 0 : si.fragmentMasses[nodes[0]] - water - Molecule.massProton
                : Complete ? 0 : si.peptideMass - water + Molecule.massProton - si.fragmentMasses[LastNode];
        }
    }
}
