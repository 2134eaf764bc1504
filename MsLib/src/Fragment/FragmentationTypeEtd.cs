/*
 * Computes the theoretical fragment masses of a peptide for ETD. The instance override forwards to
 * the static GetQueryMasses with the RestrictedPlusY series. That method takes masses, annotations
 * and neighbour indices from FragmentSeriesEtd.GetEtdQueryMasses, marks every peak as having no
 * dependent peak, and asks the rank model, if one is given, for predicted ranks.
 * GetQueryMassesNoAnnot runs the same path, discards the annotations and returns only the peak
 * count. EThcD calls the static overload directly with its own series type.
 */
using System.Collections.Generic;
using BaseLibS.Mol;
using MsLib.Analyzer;
using MsLib.Annot;
using MsLib.Predict.Rank;
using MsLib.Search;

namespace MsLib.Fragment {
    /// <summary>ETD: c and z ladders (plus y for the PlusY series types); peaks have no dependents.</summary>
    public class FragmentationTypeEtd : FragmentationType {
        internal FragmentationTypeEtd(string name, int index) : base(name, index) { }

        /// <summary>
        /// The virtual entry point always uses EtdSeriesType.RestrictedPlusY; a caller that needs
        /// another series type has to call the static overload.
        /// </summary>
        public override double[] GetQueryMasses(ScoreArgs args, RankPredictionModel ipm, string sequence, int[] ntermInds,
            int[] ctermInds, double[] ntermMass, double[] ctermMass, PeptideModificationInfo fixedMods,
            PeptideModificationState varMods, FragmentationType fragType, int charge, bool calcNeighbors,
            bool includeNeutralLoss, bool secondLoss, double[] fixedMasses, char[] fixedMassesAa,
            Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods,
            out PeakAnnotation[] annotation, out short[] dependent, out short[] ranks, out short[] left,
            out short[] right, MsmsMassAnalyzer ma) {
            return GetQueryMasses(args, ipm, sequence, ntermInds, ctermInds, ntermMass, ctermMass, fixedMods, varMods,
                fragType, charge, calcNeighbors, includeNeutralLoss, secondLoss, fixedMasses, fixedMassesAa,
                fixedNtermMod, fixedCtermMod, EtdSeriesType.RestrictedPlusY, specialMods, out annotation, out dependent,
                out ranks, out left, out right, ma);
        }

        public static double[] GetQueryMasses(ScoreArgs args, RankPredictionModel ipm, string sequence, int[] ntermInds,
            int[] ctermInds, double[] ntermMass, double[] ctermMass, PeptideModificationInfo fixedMods,
            PeptideModificationState varMods, FragmentationType fragType, int charge, bool calcNeighbors,
            bool includeNeutralLoss, bool secondLoss, double[] fixedMasses, char[] fixedMassesAa,
            Modification fixedNtermMod, Modification fixedCtermMod, EtdSeriesType type,
            Dictionary<ushort, Modification2> specialMods, out PeakAnnotation[] annotation, out short[] dependent,
            out short[] ranks, out short[] left, out short[] right, MsmsMassAnalyzer ma) {
            // Annotation, left and right all come from this one series calculation, so they are
            // aligned index by index with masses.
            double[] masses = FragmentSeriesEtd.GetEtdQueryMasses(sequence, ntermInds, ctermInds, ntermMass, ctermMass,
                fixedMods, varMods, charge, calcNeighbors, includeNeutralLoss, fixedMasses, fixedMassesAa, fixedNtermMod,
                fixedCtermMod, type, specialMods, out annotation, out left, out right);
            // Its length matches masses, so callers that concatenate the arrays, as EThcD does,
            // keep dependent entries in step with their peaks.
            dependent = NoDependents(masses.Length);
            // With ipm null, ranks stays null, which means no prediction. The annotation passed
            // here is the one just produced, so each rank lines up with the mass at the same
            // index.
            ranks = ipm?.GetRanks(fragType, charge, sequence, varMods, annotation, ma);
            return masses;
        }

        public static int GetQueryMassesNoAnnot(ScoreArgs args, RankPredictionModel ipm, string sequence, int[] ntermInds,
            int[] ctermInds, double[] ntermMass, double[] ctermMass, PeptideModificationInfo fixedMods,
            PeptideModificationState varMods, FragmentationType fragType, int charge, out double[] masses,
            out short[] dependent, out short[] ranks, bool calcNeighbors, out short[] left, out short[] right,
            bool includeNeutralLoss, bool secondLoss, double[] fixedMasses, char[] fixedMassesAa,
            Modification fixedNtermMod, Modification fixedCtermMod, EtdSeriesType type,
            Dictionary<ushort, Modification2> specialMods, MsmsMassAnalyzer ma) {
            masses = GetQueryMasses(args, ipm, sequence, ntermInds, ctermInds, ntermMass, ctermMass, fixedMods, varMods,
                fragType, charge, calcNeighbors, includeNeutralLoss, secondLoss, fixedMasses, fixedMassesAa,
                fixedNtermMod, fixedCtermMod, type, specialMods, out _, out dependent, out ranks, out left, out right, ma);
            // The count equals masses.Length, for example 14 for 14 theoretical peaks; the peak
            // data itself reaches the caller through the out arrays.
            return masses.Length;
        }

        /// <summary>
        /// Builds n entries, all set to -1, the marker for a peak without a dependent; n = 0 gives
        /// an empty array. EThcD's Shift leaves these negative entries unchanged.
        /// </summary>
        internal static short[] NoDependents(int n) {
            var d = new short[n];
            for (int i = 0; i < n; i++) {
                d[i] = -1;
            }
            return d;
        }
    }
}
