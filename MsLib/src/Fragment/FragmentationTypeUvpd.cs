/*
 * Computes UVPD theoretical fragment masses by passing every argument to
 * FragmentSeriesUvpd.GetUvpdQueryMasses. That method fills all outputs itself, including
 * annotations, dependents, neighbours and ranks.
 */
using System.Collections.Generic;
using BaseLibS.Mol;
using MsLib.Analyzer;
using MsLib.Annot;
using MsLib.Predict.Rank;
using MsLib.Search;

namespace MsLib.Fragment {
    /// <summary>UVPD: a, b, c, x, y and z ladders.</summary>
    public class FragmentationTypeUvpd : FragmentationType {
        internal FragmentationTypeUvpd(string name, int index) : base(name, index) { }

        public override double[] GetQueryMasses(ScoreArgs args, RankPredictionModel ipm, string sequence, int[] ntermInds,
            int[] ctermInds, double[] ntermMass, double[] ctermMass, PeptideModificationInfo fixedMods,
            PeptideModificationState varMods, FragmentationType fragType, int charge, bool calcNeighbors,
            bool includeNeutralLoss, bool secondLoss, double[] fixedMasses, char[] fixedMassesAa,
            Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods,
            out PeakAnnotation[] annotation, out short[] dependent, out short[] ranks, out short[] left,
            out short[] right, MsmsMassAnalyzer ma) {
            // A null rank model is replaced by an EmptyRankPredictionModel, so the series
            // calculation always receives a model. The ETD path differs: it leaves ranks null when
            // no model is given.
            return FragmentSeriesUvpd.GetUvpdQueryMasses(args, ipm ?? new EmptyRankPredictionModel(), sequence, ntermInds,
                ctermInds, ntermMass, ctermMass, fixedMods, varMods, fragType, charge, calcNeighbors, includeNeutralLoss,
                secondLoss, fixedMasses, fixedMassesAa, fixedNtermMod, fixedCtermMod, specialMods, out annotation,
                out dependent, out ranks, out left, out right, ma);
        }
    }
}
