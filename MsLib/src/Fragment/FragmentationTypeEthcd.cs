/*
 * Builds the EThcD theoretical spectrum by concatenating two ladders: first the series of the cid
 * fragmentation type, then the ETD series from FragmentationTypeEtd.GetQueryMasses with
 * EtdSeriesType.Restricted. Dependent and neighbour indices of the second block are offset by the
 * length of the first, so they still point at the right peak in the joined arrays, while negative
 * markers stay as they are. Ranks are predicted once for the combined annotation, only after both
 * parts exist. The ETCID type inherits this behaviour unchanged.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Mol;
using MsLib.Analyzer;
using MsLib.Annot;
using MsLib.Predict.Rank;
using MsLib.Search;

namespace MsLib.Fragment {
    /// <summary>
    /// EThcD: the CID-type b/y ladders followed by the ETD c/z ladders. Indices into the second
    /// block (dependents, neighbours) are shifted by the length of the first.
    /// </summary>
    public class FragmentationTypeEthcd : FragmentationType {
        internal FragmentationTypeEthcd(string name, int index) : base(name, index) { }

        public override double[] GetQueryMasses(ScoreArgs args, RankPredictionModel ipm, string sequence, int[] ntermInds,
            int[] ctermInds, double[] ntermMass, double[] ctermMass, PeptideModificationInfo fixedMods,
            PeptideModificationState varMods, FragmentationType fragType, int charge, bool calcNeighbors,
            bool includeNeutralLoss, bool secondLoss, double[] fixedMasses, char[] fixedMassesAa,
            Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods,
            out PeakAnnotation[] annotation, out short[] dependent, out short[] ranks, out short[] left,
            out short[] right, MsmsMassAnalyzer ma) {
            // The ranks of this part are thrown away: an empty model is passed and its rank output
            // is discarded. Ranks are computed once below over the joined annotation, so they are
            // ordered across both ladders.
            double[] m1 = cid.GetQueryMasses(args, new EmptyRankPredictionModel(), sequence, ntermInds, ctermInds,
                ntermMass, ctermMass, fixedMods, varMods, fragType, charge, calcNeighbors, includeNeutralLoss, secondLoss,
                fixedMasses, fixedMassesAa, fixedNtermMod, fixedCtermMod, specialMods, out PeakAnnotation[] a1,
                out short[] d1, out _, out short[] l1, out short[] r1, ma);
            // includeNeutralLoss and secondLoss are forced to false, so the ETD block carries no
            // loss peaks whatever the caller requested.
            double[] m2 = FragmentationTypeEtd.GetQueryMasses(args, null, sequence, ntermInds, ctermInds, ntermMass,
                ctermMass, fixedMods, varMods, fragType, charge, calcNeighbors, false, false, fixedMasses, fixedMassesAa,
                fixedNtermMod, fixedCtermMod, EtdSeriesType.Restricted, specialMods, out PeakAnnotation[] a2,
                out short[] d2, out _, out short[] l2, out short[] r2, ma);
            annotation = Join(a1, a2);
            dependent = Join(d1, Shift(d2, m1.Length));
            // Neighbour arrays are joined only when calcNeighbors is set; the ETD indices get the
            // same offset as the dependents.
            left = calcNeighbors ? Join(l1, Shift(l2, m1.Length)) : null;
            right = calcNeighbors ? Join(r1, Shift(r2, m1.Length)) : null;
            ranks = ipm?.GetRanks(fragType, charge, sequence, varMods, annotation, ma);
            return Join(m1, m2);
        }

        /// <summary>
        /// Copies all of x and then all of y into a new array, so the entry at position i of y ends
        /// up at x.Length + i.
        /// </summary>
        private static T[] Join<T>(T[] x, T[] y) {
            var r = new T[x.Length + y.Length];
            Array.Copy(x, r, x.Length);
            Array.Copy(y, 0, r, x.Length, y.Length);
            return r;
        }

        /// <summary>
        /// Adds offset to each non-negative index and copies negative ones as they are, since those
        /// mark "none". Example: with offset 20, {-1, 3} becomes {-1, 23}.
        /// </summary>
        private static short[] Shift(short[] x, int offset) {
            var r = new short[x.Length];
            for (int i = 0; i < x.Length; i++) {
                r[i] = x[i] < 0 ? x[i] : (short) (x[i] + offset);
            }
            return r;
        }
    }

    /// <summary>EThcD's series with CID as supplemental activation.</summary>
    public class FragmentationTypeEtcid : FragmentationTypeEthcd {
        internal FragmentationTypeEtcid(string name, int index) : base(name, index) { }
    }
}
