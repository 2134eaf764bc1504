/*
 * Scores a peptide sequence against one MS/MS spectrum by trying placements of its variable
 * modifications, with a fixed count per modification, and keeping the best-scoring placement.
 * CalcAndromedaScore and its fast twin compute window intensity ranks for the spectrum once and
 * build the placements once. They then send each placement through a dispatcher that picks
 * CID-type, ETD or combined scoring by fragmentation type. Each scorer asks the fragmentation type
 * for predicted fragment masses, counts matches against the spectrum per top-q level in the
 * CountMatches methods, and hands the counts to AndromedaScore.ScoreFuncM. The full path also
 * turns the scores into per-residue site probabilities and score differences, and reports the gap
 * to the runner-up. Spectrum masses must be ascending, because the window ranking, the range
 * bounds and the bin sizing all read the first and last entries as extremes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;

namespace MsLib.Search {
    /// <summary>
    /// Scores peptide candidates against one fragment spectrum by trying every placement of the
    /// variable modifications and keeping the best-scoring one. Spectrum masses are expected in
    /// ascending order throughout, since range checks take the first and last entries as the
    /// minimum and maximum.
    /// </summary>
    public class AndromedaScorePositioning
    {
        /// <summary>
        /// Reference mass for ppm bin indexing: masses are measured on a log scale relative to it.
        /// </summary>
        public const double m0Const = 65.0;
        /// <summary>
        /// Upper bound on the number of modification combinations scored per peptide. Going past it
        /// triggers subsampling.
        /// </summary>
        public const int maxRescoringCombinations = 100000;
        /// <summary>
        /// GetMinTopx interpolates between minM and maxM.
        /// </summary>
        const double minM = 800;
        /// <summary>
        /// The span from minM to maxM is 800, the same value as minM, so dividing by minM in
        /// GetMinTopx covers the whole range from 4 down to 1.
        /// </summary>
        const double maxM = 1600;

        /// <summary>
        /// Masses at or below minM give 4 and masses at or above maxM give 1. The interpolation
        /// meets both ends exactly.
        /// </summary>
        public static int GetMinTopx(double precursorMass)
        {
            if (precursorMass <= minM)
            {
                return 4;
            }
            if (precursorMass >= maxM)
            {
                return 1;
            }
            // Interpolates linearly from 4 at 800 down to 1 at 1600. Example: 1000 gives 4 - 0.25
            // * 3 = 3.25, which rounds to 3. For 1200 the value is 2.5, and Math.Round's default
            // to-even rounding gives 2.
            return (int)Math.Round(4 - (precursorMass - minM) / minM * 3);
        }
        /// <summary>
        /// Returns the best Andromeda score over all placements of the given variable modification
        /// counts, together with the details of the winning placement. It builds the placements
        /// once and scores each through ScoreMain, tracking the best and the runner-up. For every
        /// residue it also accumulates a likelihood and the best score with and without each
        /// modification. After the loop the likelihoods are normalised into site probabilities,
        /// per-residue score differences are formed, and delta is the gap to the runner-up.
        /// modCount must align with variableMods, one count per modification.
        /// </summary>
        public static double CalcAndromedaScore(
            ScoreArgs args,
            MsLib.Predict.Rank.RankPredictionModel ipm,
            double tolerance,
            bool inPpm,
            ICachedAndromedaScore cachedAndromedaScore,
            string sequence,
            Modification2[] fixedMods,
            Modification2[] variableMods,
            int[] modCount,
            double[] specMasses,
            float[] specIntensities,
            int charge,
            byte isOnlyMutated,
            out bool scoreFinished,
            out PeptideModificationState outMods,
            out int counts,
            out double delta,
            out MsLib.Annot.PeakAnnotation[] annotation,
            out double[] intensities,
            out double[] massDiffs,
            out double[] masses,
            out Dictionary<ushort, double[]> modProb1,
            out Dictionary<ushort, double[]> modScoreDiffs,
            Fragment.FragmentationType fragType,
            Dictionary<char, double>[] lmodShifts,
            double mass,
            out int nloss,
            out double intensityCoverage,
            out double peakCoverage,
            double[] fixedMasses,
            char[] fixedMassesAas,
            Modification fixedNtermMod,
            Modification fixedCtermMod,
            out MsLib.Fragment.EtdSeriesType etdType,
            out MsLib.Fragment.EthcdSeriesType ethcdType,
            bool etdIncludeB,
            int[] topIntens,
            MsLib.Analyzer.MsmsMassAnalyzer ma)
        {
            // An invalid sequence returns a score of 0 with empty outputs and scoreFinished false.
            // No combinations are built for it.
            if (!AminoAcids.ValidSequence(sequence)) {
                scoreFinished = false;
                // The state is an unmodified placement sized to the sequence, so outMods is not
                // null on this path.
                outMods = new PeptideModificationState(sequence.Length);
                counts = 0;
                delta = 0;
                annotation = null;
                intensities = null;
                massDiffs = null;
                masses = null;
                modProb1 = null;
                modScoreDiffs = null;
                // nloss -1 means no loss variant was scored. The CID-type scorers set 1, 2 or 3
                // once they produce a score.
                nloss = -1;
                intensityCoverage = 0;
                peakCoverage = 0;
                etdType = MsLib.Fragment.EtdSeriesType.Unknown;
                ethcdType = MsLib.Fragment.EthcdSeriesType.Unknown;
                return 0;
            }
            // Found once per candidate from the fixed and variable modifications together, then
            // passed unchanged into every per-placement scorer.
            var specialMods = AndromedaScore.GetSpecialMods(ArrayUtils.Concat(fixedMods, variableMods));
            // Window intensity ranks depend only on the spectrum, so they are computed once here
            // and shared by every placement scored below.
            var specTopx = CalcSpecTopx(specMasses, specIntensities, cachedAndromedaScore.TopxWindow);
            var bins = CalcBins(specMasses, tolerance, inPpm);
            // The fixed modifications are the same for every placement, so this object is built
            // once and reused for each combination.
            var peptide = new PeptideModificationInfo(fixedMods, sequence, false, false);
            // The set of placements is capped at maxRescoringCombinations. The out flag reports
            // whether the cap or subsampling cut the set.
            var mods = ApplyVariableModificationsFixedNumbers(sequence, variableMods, modCount, out bool incompleteComb, maxRescoringCombinations);
            // False when the combination limit cut the enumeration short or subsampled it. The
            // best score may then come from an incomplete search.
            scoreFinished = !incompleteComb;
            // Both flags depend only on which variable modifications have a count above zero.
            // Every placement is therefore scored with the same number of loss variants: one, two
            // or three.
            var hasNeutralLosses = HasNeutralLosses(variableMods, modCount, out bool hasSecondNeutralLoss);
            // Reports how many placements were scored. After subsampling this is the limit rather
            // than the full number of combinations.
            counts = mods.Length;
            // Starting at the smallest double lets the first scored placement become the best. A
            // single placement leaves max2 at this value, which the delta step below checks.
            double max = double.MinValue;
            double max2 = double.MinValue;
            PeptideModificationState st = null;
            annotation = null;
            intensities = null;
            massDiffs = null;
            masses = null;
            intensityCoverage = 0;
            peakCoverage = 0;
            double probSum = 0;
            nloss = -1;
            etdType = MsLib.Fragment.EtdSeriesType.Unknown;
            ethcdType = MsLib.Fragment.EthcdSeriesType.Unknown;
            var modProb = new Dictionary<ushort, double[]>();//modification probabilities for all modifications at all positions
            var modScores = new Dictionary<ushort, double[,]>();//scores with and without modification at position 
            // gather all modifications
            ushort[] allMods;
            {
                // The set of modification kinds is read from the first combination only. Every
                // combination is built with the same per-modification counts.
                var mod0 = mods[0].Modifications;
                // A modification placed on several residues of the placement enters the set only
                // once.
                var allModsH = new HashSet<ushort>();
                foreach(var x in mod0.Where(x => x != PeptideModificationState.unmodifiedIndex && !allModsH.Contains(x))) {
                    allModsH.Add(x);
                }
                // allMods fixes the modification kinds visited below. modProb and modScores are
                // keyed by the same indices.
                allMods = allModsH.ToArray();
            }
            // Each modification kind gets a likelihood array and a two-row score table, each with
            // one entry per residue, indexed like the sequence.
            foreach(var m in allMods.Where(m => !modProb.ContainsKey(m))) {
                modProb.Add(m, new double[sequence.Length]);
                modScores.Add(m, new double[2, sequence.Length]);
            }
            foreach (var mod in mods)
            {
                // Scores this one placement. The annotation, intensity, mass-difference and
                // coverage outputs describe only this placement and are kept below only when it
                // becomes the new best.
                double scr = ScoreMain(args, ipm, specMasses, specIntensities, specTopx, sequence, peptide, tolerance, inPpm,
                    charge, mod, fragType, lmodShifts, out MsLib.Annot.PeakAnnotation[] ann,
                    out double[] inten, out double[] dm, out double[] maa, hasNeutralLosses, hasSecondNeutralLoss,
                    mass, out int nloss1, out double intensityCoverage1, out double peakCoverage1,
                    fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                    out MsLib.Fragment.EtdSeriesType etdType1, out MsLib.Fragment.EthcdSeriesType ethcdType1, specialMods, etdIncludeB, cachedAndromedaScore, topIntens, ma);
                // The per-residue modification indices of this placement, where unmodifiedIndex
                // marks a free residue.
                var mod1 = mod.Modifications;

                // Turns the score into a relative likelihood, exp((scr - 100) * ln10 / 10), which
                // is 10^((scr - 100) / 10) when ln10 holds ln 10. Every 10 score points is a
                // factor of ten: 100 gives 1, 110 gives 10 and 90 gives 0.1. Only ratios matter,
                // because the values are divided by probSum afterwards.
                var prob = Math.Exp((scr - 100.0) * NumConstants.ln10 / 10.0);
                // add new probabilities
                for (int i = 0; i < mod1.Length; i++)
                {
                    if (mod1[i] != PeptideModificationState.unmodifiedIndex)
                    {
                        // Residues modified in many high-scoring placements collect the most
                        // likelihood here, because each placement adds its full likelihood to
                        // every residue it modifies.
                        modProb[mod1[i]][i] += prob;
                    }
                    // Row 0 keeps the best score of any combination with modification a at
                    // position i, and row 1 the best score without it. Both rows start at 0, so a
                    // row never reached stays 0.
                    foreach (var a in allMods)
                    {
                        if (mod1[i] == a)
                        {
                            if (scr > modScores[a][0, i])
                            {
                                modScores[a][0, i] = scr;
                            }
                        }
                        else
                        {
                            if (scr > modScores[a][1, i])
                            {
                                modScores[a][1, i] = scr;
                            }
                        }
                    }
                }
                // probSum is the denominator for all site probabilities. It includes every
                // placement, whether or not that placement modifies a given residue.
                probSum += prob;
                // Keeps the best and second-best score in one pass, and takes all reported details
                // from the best combination. A tie with the current best only updates max2, so the
                // earlier combination stays the winner.
                if (scr > max)
                {
                    // The old best becomes the runner-up before it is replaced, so max2 always
                    // holds the second highest score seen so far.
                    max2 = max;
                    max = scr;
                    // st refers to the placement object itself, and outMods hands that object to
                    // the caller.
                    st = mod;
                    annotation = ann;
                    intensities = inten;
                    massDiffs = dm;
                    masses = maa;
                    nloss = nloss1;
                    intensityCoverage = intensityCoverage1;
                    peakCoverage = peakCoverage1;
                    etdType = etdType1;
                    ethcdType = ethcdType1;
                }
                else if (scr > max2)
                {
                    max2 = scr;
                }
            }
            //normalize
            modScoreDiffs = new Dictionary<ushort, double[]>();
            // Combines the two score rows into one difference per residue for each modification
            // kind.
            foreach (var a in allMods)
            {
                // Looks up the modification definition by its index, to test which residues it can
                // occupy.
                var mod = Tables.ModificationList[a];
                modScoreDiffs.Add(a, new double[sequence.Length]);
                for (int i = 0; i < sequence.Length; i++)
                {
                    var aa = sequence[i];
                    // Eligibility comes from the modification definition, not from whether any
                    // placement used the residue. An eligible residue that was never modified
                    // keeps row 0 at 0, so its difference is 0 minus the best score without the
                    // modification.
                    if (mod.HasAa(aa))
                    {
                        // A positive value means the best placement with the modification at this
                        // residue beats the best without it by that many points.
                        modScoreDiffs[a][i] = modScores[a][0, i] - modScores[a][1, i];
                    }
                    else
                    {
                        // Marks residues that cannot carry this modification as NaN, so they read
                        // as not applicable rather than as a zero difference.
                        modScoreDiffs[a][i] = double.NaN;
                    }
                }
            }
            // Normalises the likelihoods in place. These same arrays are later handed out through
            // modProb1.
            foreach (var ar in modProb.Values)
            {
                for (int j = 0; j < ar.Length; j++)
                {
                    // Divides by the summed likelihood of all combinations. Each combination
                    // places the same number of each modification, so a modification's values
                    // summed over positions equal its count. Example: two combinations with
                    // likelihoods 1 and 0.1 put one mod at position 3 or at position 5, giving
                    // 0.909 and 0.091.
                    ar[j] = ar[j] / probSum;
                }
            }
            // With a single combination there is no runner-up, and the gap is the best score
            // itself.
            if (max2 == double.MinValue)
            {
                delta = max;
            }
            else
            {
                // Example: a best score of 85 and a runner-up of 72 give a delta of 13.
                delta = max - max2;
            }
            outMods = st;
            modProb1 = new Dictionary<ushort, double[]>();
            // Copies the key-to-array pairs into a new dictionary. The arrays themselves are
            // shared with modProb, not duplicated.
            foreach (var d in modProb.Keys.ToArray())
            {
                modProb1.Add(d, modProb[d]);
            }
            // The mutation penalty is taken off after delta is computed, so the reported score gap
            // does not include it.
            if (isOnlyMutated > 0)
            {
                // Any positive isOnlyMutated triggers the same single subtraction. The size of the
                // flag does not scale the penalty.
                max -= AndromedaScore.GetDeltaScoreMut();
            }
            return max;
        }

        /// <summary>
        /// Returns the best score over the same kind of placements as CalcAndromedaScore, but
        /// through the fast scorers, which produce only a score, an annotation and series types. It
        /// computes no site probabilities, score differences, delta, loss index or coverage. Ties
        /// keep the earlier placement, and the mutation penalty is applied the same way.
        /// </summary>
        public static double CalcAndromedaScoreFast(
            ScoreArgs args,
            MsLib.Predict.Rank.RankPredictionModel ipm,
            double tolerance, 
            bool inPpm, 
            ICachedAndromedaScore cachedAndromedaScore,
            string sequence, 
            Modification2[] fixedMods, 
            Modification2[] variableMods, 
            int[] modCount, 
            double[] specMasses, 
            float[] specIntensities, 
            int charge, 
            byte isOnlyMutated, 
            out bool scoreFinished,
            out PeptideModificationState outMods, 
            out int counts, 
            out MsLib.Annot.PeakAnnotation[] annotation, 
            Fragment.FragmentationType fragType, 
            Dictionary<char, double>[] lmodShifts, 
            double mass, 
            double[] fixedMasses, 
            char[] fixedMassesAas, 
            Modification fixedNtermMod, 
            Modification fixedCtermMod,
            out MsLib.Fragment.EtdSeriesType etdType,
            out MsLib.Fragment.EthcdSeriesType ethcdType,
            bool etdIncludeB,
            int[] topIntens,
            MsLib.Analyzer.MsmsMassAnalyzer ma
            )
        {
            // The special modifications are collected before the sequence check here, unlike in
            // the full variant.
            var specialMods = AndromedaScore.GetSpecialMods(ArrayUtils.Concat(fixedMods, variableMods));
            // An invalid sequence returns 0 with an empty annotation array, where the full variant
            // returns null annotations.
            if (!AminoAcids.ValidSequence(sequence))
            {
                scoreFinished = false;
                outMods = new PeptideModificationState(sequence.Length);
                counts = 0;
                annotation = new MsLib.Annot.PeakAnnotation[0];
                etdType = MsLib.Fragment.EtdSeriesType.Unknown;
                ethcdType = MsLib.Fragment.EthcdSeriesType.Unknown;
                return 0;
            }
            // The spectrum ranks are computed once and shared by every placement, as in the full
            // variant.
            var specTopx = CalcSpecTopx(specMasses, specIntensities, cachedAndromedaScore.TopxWindow);
            var bins = CalcBins(specMasses, tolerance, inPpm);
            var peptide = new PeptideModificationInfo(fixedMods, sequence, false, false);
            // Uses the same combination builder and limit as the full variant.
            var mods = ApplyVariableModificationsFixedNumbers(sequence, variableMods, modCount, out bool incompleteComb, maxRescoringCombinations);
            // False when the placement set was cut or subsampled, so the returned best may come
            // from an incomplete search.
            scoreFinished = !incompleteComb;
            var hasNeutralLosses = HasNeutralLosses(variableMods, modCount, out bool hasSecondNeutralLoss);
            counts = mods.Length;
            double max = double.MinValue;
            double max2 = double.MinValue;
            PeptideModificationState st = null;
            annotation = null;
            etdType = MsLib.Fragment.EtdSeriesType.Unknown;
            ethcdType = MsLib.Fragment.EthcdSeriesType.Unknown;
            // gather all modifications
            {
                var mod0 = mods[0].Modifications;
                var allModsH = new HashSet<ushort>();
                foreach (var x in mod0.Where(x => x != PeptideModificationState.unmodifiedIndex && !allModsH.Contains(x)))
                {
                    allModsH.Add(x); 
                }
            }
            // Each placement is scored through ScoreMainFast. Only the winning placement's
            // annotation and series types are kept.
            foreach (var mod in mods)
            {

                double scr = ScoreMainFast(args, ipm, specMasses, specIntensities, specTopx, sequence, peptide, tolerance, inPpm,
                    charge, mod, fragType, lmodShifts, out MsLib.Annot.PeakAnnotation[] ann, hasNeutralLosses, hasSecondNeutralLoss,
                    mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, 
                    out MsLib.Fragment.EtdSeriesType etdType1, out MsLib.Fragment.EthcdSeriesType
                    ethcdType1, specialMods, etdIncludeB, cachedAndromedaScore, topIntens, ma);
                // Same best and runner-up tracking as the full variant, but without site
                // probabilities or coverage, for speed.
                if (scr > max)
                {
                    max2 = max;
                    max = scr;
                    st = mod;
                    annotation = ann;
                    etdType = etdType1;
                    ethcdType = ethcdType1;
                }
                else if (scr > max2)
                {
                    max2 = scr;
                }
            }
            outMods = st;
            if (isOnlyMutated > 0)
            {
                max -= AndromedaScore.GetDeltaScoreMut();
            }
            return max;
        }

        /// <summary>
        /// Routes one placement to the fast scorer for its fragmentation type: pure ETD, the
        /// combined EThcD or ETciD types, or any other type through the CID-type path. The pure ETD
        /// branch does not pass the neutral-loss flags on, while the other two branches do.
        /// </summary>
        private static double ScoreMainFast(
            ScoreArgs args, 
            MsLib.Predict.Rank.RankPredictionModel ipm,
            double[] specMasses, 
            float[] specIntensities, 
            int[] specTopx, 
            string sequence, 
            PeptideModificationInfo fixedModifications, 
            double tolerance, 
            bool isPpm, 
            int charge, 
            PeptideModificationState varMods, 
            Fragment.FragmentationType fragType, 
            Dictionary<char, double>[] lmodShifts,
            out MsLib.Annot.PeakAnnotation[] annot, 
            bool hasNeutralLosses, 
            bool hasSecondNeutralLoss, 
            double mass, 
            double[] fixedMasses, 
            char[] fixedMassesAas, 
            Modification fixedNtermMod, 
            Modification fixedCtermMod,
            out MsLib.Fragment.EtdSeriesType etdType,
            out MsLib.Fragment.EthcdSeriesType ethcdType,
            Dictionary<ushort, Modification2> specialMods,
            bool etdIncludeB,
            ICachedAndromedaScore cachedAndromedaScore,
            int[] topIntens,
            MsLib.Analyzer.MsmsMassAnalyzer ma
            )
        {
            // Chooses the scorer by fragmentation type. ETD and the combined types report their
            // series type, and the unused type output is set to Unknown.
            if (fragType is MsLib.Fragment.FragmentationTypeEtd)
            {
                ethcdType = MsLib.Fragment.EthcdSeriesType.Unknown;
                return ScoreMainEtdFast(args, ipm, specMasses, specIntensities, specTopx, sequence,
                    fixedModifications, tolerance, isPpm, charge, varMods, lmodShifts,
                    out annot, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                    out etdType, specialMods, etdIncludeB, cachedAndromedaScore, topIntens, ma);
            }
            else if (fragType is MsLib.Fragment.FragmentationTypeEthcd || fragType is MsLib.Fragment.FragmentationTypeEtcid)
            {
                etdType = MsLib.Fragment.EtdSeriesType.Unknown;
                return ScoreMainEthcdFast(args, ipm, specMasses, specIntensities, specTopx, sequence, fixedModifications, tolerance, isPpm,
                    charge, varMods, fragType, lmodShifts, out annot, hasNeutralLosses, hasSecondNeutralLoss,
                    mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods,
                    out ethcdType, etdIncludeB, cachedAndromedaScore, topIntens, ma);
            }
            else
            {
                // Every other fragmentation type lands here. fragType is passed on, so its own
                // GetQueryMasses builds the predicted fragments.
                etdType = MsLib.Fragment.EtdSeriesType.Unknown;
                ethcdType = MsLib.Fragment.EthcdSeriesType.Unknown;
                return ScoreMainCidFast(args, ipm, specMasses, specIntensities, specTopx, sequence,
                    fixedModifications, tolerance, isPpm, charge, varMods, fragType,
                    lmodShifts, out annot, hasNeutralLosses, hasSecondNeutralLoss,
                    mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, cachedAndromedaScore, topIntens, ma);
            }
        }

        /// <summary>
        /// Full-output counterpart of ScoreMainFast. It chooses the scorer by fragmentation type
        /// and returns the annotations, matched intensities, mass differences, matched masses, loss
        /// variant and coverage for one placement. It is public, so a single placement can be
        /// scored directly with a precomputed specTopx.
        /// </summary>
        public static double ScoreMain(
            ScoreArgs args, 
            MsLib.Predict.Rank.RankPredictionModel ipm,
            double[] specMasses, 
            float[] specIntensities, 
            int[] specTopx, 
            string sequence,
            PeptideModificationInfo fixedModifications, 
            double tolerance, 
            bool isPpm, 
            int charge, 
            PeptideModificationState varMods,
            Fragment.FragmentationType fragType, 
            Dictionary<char, double>[] lmodShifts,
            out MsLib.Annot.PeakAnnotation[] annot, 
            out double[] intensities, 
            out double[] massDiffs, 
            out double[] matchedMasses, 
            bool hasNeutralLosses, 
            bool hasSecondNeutralLoss, 
            double mass, 
            out int nloss, 
            out double intensityCoverage, 
            out double peakCoverage, 
            double[] fixedMasses, 
            char[] fixedMassesAas, 
            Modification fixedNtermMod, 
            Modification fixedCtermMod,
            out MsLib.Fragment.EtdSeriesType etdType, 
            out MsLib.Fragment.EthcdSeriesType ethcdType, 
            Dictionary<ushort, Modification2> specialMods,
            bool etdIncludeB,
            ICachedAndromedaScore cachedAndromedaScore,
            int[] topIntens,
            MsLib.Analyzer.MsmsMassAnalyzer ma
            )
        {
            if (fragType is MsLib.Fragment.FragmentationTypeEtd)
            {
                ethcdType = MsLib.Fragment.EthcdSeriesType.Unknown;
                return ScoreMainEtd(args, ipm, specMasses, specIntensities,
                    specTopx, sequence, fixedModifications, tolerance, isPpm,
                    charge, varMods, lmodShifts,
                    out annot, out intensities, out massDiffs, out matchedMasses,
                    mass, out nloss, out intensityCoverage, out peakCoverage, fixedMasses, fixedMassesAas,
                    fixedNtermMod, fixedCtermMod, out etdType, specialMods, etdIncludeB, cachedAndromedaScore, topIntens, ma
                    );
            }
            else if ( fragType is MsLib.Fragment.FragmentationTypeEthcd || fragType is MsLib.Fragment.FragmentationTypeEtcid)
            {
                etdType = MsLib.Fragment.EtdSeriesType.Unknown;
                return ScoreMainEthcd(args, ipm, specMasses, specIntensities,
                    specTopx, sequence, fixedModifications, tolerance, isPpm,
                    charge, varMods, fragType, lmodShifts,
                    out annot, out intensities, out massDiffs, out matchedMasses,
                    hasNeutralLosses, hasSecondNeutralLoss, mass, out nloss, out intensityCoverage, out peakCoverage, fixedMasses, fixedMassesAas,
                    fixedNtermMod, fixedCtermMod, specialMods, out ethcdType, etdIncludeB, cachedAndromedaScore, topIntens, ma
                    );
            }
            else
            {
                // All types other than ETD, EThcD and ETciD take the CID-type path, with fragType
                // deciding the fragments it predicts.
                etdType = MsLib.Fragment.EtdSeriesType.Unknown;
                ethcdType = MsLib.Fragment.EthcdSeriesType.Unknown;
                return ScoreMainCid(args, ipm, specMasses, specIntensities,
                    specTopx, sequence, fixedModifications, tolerance, isPpm,
                    charge, varMods, fragType, lmodShifts,
                    out annot, out intensities, out massDiffs, out matchedMasses,
                    hasNeutralLosses, hasSecondNeutralLoss, mass, out nloss, out intensityCoverage, out peakCoverage, fixedMasses, fixedMassesAas,
                    fixedNtermMod, fixedCtermMod, specialMods, cachedAndromedaScore, topIntens, ma
                    );
            }
        }

        /// <summary>
        /// Scores one placement with CID-type fragments. The first run has no neutral losses;
        /// depending on the flags, further runs add the first loss and then both losses. It returns
        /// the outputs of the best run and reports that run's number in nloss. Each run builds its
        /// own predicted fragment list, so the loss runs are scored independently of the no-loss
        /// run. Only the connected implementation receives lmodShifts.
        /// </summary>
        private static double ScoreMainCid(
            ScoreArgs args,
            MsLib.Predict.Rank.RankPredictionModel ipm,
            double[] specMasses, 
            float[] specIntensities, 
            int[] specTopx, 
            string sequence, 
            PeptideModificationInfo fixedModifications,
            double tolerance, 
            bool isPpm, 
            int charge, 
            PeptideModificationState varMods, 
            Fragment.FragmentationType fragType, 
            Dictionary<char, double>[] lmodShifts, 
            out MsLib.Annot.PeakAnnotation[] annot, 
            out double[] intensities, 
            out double[] massDiffs, 
            out double[] matchedMasses, 
            bool hasNeutralLosses, 
            bool hasSecondNeutralLoss, 
            double mass, 
            out int nloss, 
            out double intensityCoverage, 
            out double peakCoverage, 
            double[] fixedMasses, 
            char[] fixedMassesAas, 
            Modification fixedNtermMod, 
            Modification fixedCtermMod,
            Dictionary<ushort, Modification2> specialMods,
            ICachedAndromedaScore cachedAndromedaScore,
            int[] topIntens,
            MsLib.Analyzer.MsmsMassAnalyzer ma
            )
        {
            double score1;
            MsLib.Annot.PeakAnnotation[] annot11;
            double[] intens1, dm1, matchedMasses1;
            double intensityCoverage1, peakCoverage1;
            // The connected flag chooses which scoring implementation to use. The neutral-loss
            // handling below is the same for both.
            if (args.connected) {
                // The first run always has both loss flags off, which gives the baseline no-loss
                // score.
                Search.AndromedaScorePositioningConnected.ScoreMainCidImpl(
                    args, ipm,
                    specMasses, specIntensities, specTopx,
                    sequence, fixedModifications, tolerance,
                    isPpm, charge, varMods, fragType, lmodShifts,
                    false, false, mass, 
                    fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                    specialMods, out score1, out annot11,
                    out intens1, out dm1, out matchedMasses1,
                    out intensityCoverage1, out peakCoverage1,
                    cachedAndromedaScore, topIntens, ma);
            } else {
                ScoreMainCidImpl(
                    args, ipm,
                    specMasses, specIntensities, specTopx,
                    sequence, fixedModifications, tolerance,
                    isPpm, charge, varMods, fragType,
                    false, false, mass,
                    fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                    specialMods, out score1, out annot11,
                    out intens1, out dm1, out matchedMasses1,
                    out intensityCoverage1, out peakCoverage1,
                    cachedAndromedaScore, topIntens, ma);
            }

            // When no modification in use has a loss, this single run decides the result.
            if (!hasNeutralLosses)
            {
                annot = annot11;
                intensities = intens1;
                massDiffs = dm1;
                matchedMasses = matchedMasses1;
                // nloss records which variant won: 1 for no neutral losses, 2 for the first loss
                // and 3 for both losses.
                nloss = 1;
                intensityCoverage = intensityCoverage1;
                peakCoverage = peakCoverage1;
                return score1;
            }
            else
            {
                // The second run has only the first loss flag on.
                double score2; MsLib.Annot.PeakAnnotation[] annot2; double[] intens2; double[] dm2; double[] matchedMasses2;
                double ic2, pc2;
                // Makes the same choice between the connected and plain implementation as the
                // first run.
                if (args.connected) {
                    Search.AndromedaScorePositioningConnected.ScoreMainCidImpl(
                        args, ipm,
                        specMasses, specIntensities, specTopx,
                        sequence, fixedModifications, tolerance,
                        isPpm, charge, varMods, fragType, lmodShifts,
                        true, false, mass,
                        fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                        specialMods, out score2, out annot2, out intens2, out dm2, out matchedMasses2,
                        out ic2, out pc2, cachedAndromedaScore, topIntens, ma);
                } else {
                    ScoreMainCidImpl(
                        args, ipm,
                        specMasses, specIntensities, specTopx,
                        sequence, fixedModifications, tolerance,
                        isPpm, charge, varMods, fragType,
                        true, false, mass,
                        fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                        specialMods, out score2, out annot2, out intens2, out dm2, out matchedMasses2,
                        out ic2, out pc2, cachedAndromedaScore, topIntens, ma);
                }
                // With only one loss modification in use, just two runs are compared.
                if (!hasSecondNeutralLoss)
                {
                    // On a tie, the variant with fewer neutral losses wins.
                    if (score1 >= score2)
                    {
                        annot = annot11;
                        intensities = intens1;
                        massDiffs = dm1;
                        matchedMasses = matchedMasses1;
                        nloss = 1;
                        intensityCoverage = intensityCoverage1;
                        peakCoverage = peakCoverage1;
                        return score1;
                    }
                    annot = annot2;
                    intensities = intens2;
                    massDiffs = dm2;
                    matchedMasses = matchedMasses2;
                    nloss = 2;
                    intensityCoverage = ic2;
                    peakCoverage = pc2;
                    return score2;
                }
                else
                {
                    // The third run has both loss flags on. It is reached only when at least two
                    // distinct loss modifications are in use.
                    double score3; MsLib.Annot.PeakAnnotation[] annot3; double[] intens3; double[] dm3; double[] matchedMasses3;
                    double ic3, pc3;
                    if (args.connected) {
                        Search.AndromedaScorePositioningConnected.ScoreMainCidImpl(
                            args, ipm,
                            specMasses, specIntensities, specTopx,
                            sequence, fixedModifications, tolerance,
                            isPpm, charge, varMods, fragType, lmodShifts,
                            true, true, mass,
                            fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                            specialMods, out score3, out annot3, out intens3, out dm3,
                            out matchedMasses3, out ic3, out pc3, cachedAndromedaScore, topIntens, ma);
                    } else {
                        ScoreMainCidImpl(
                            args, ipm,
                            specMasses, specIntensities, specTopx,
                            sequence, fixedModifications, tolerance,
                            isPpm, charge, varMods, fragType,
                            true, true, mass,
                            fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                            specialMods, out score3, out annot3, out intens3, out dm3,
                            out matchedMasses3, out ic3, out pc3, cachedAndromedaScore, topIntens, ma);
                     }
                    // The comparisons are ordered so that ties go to the variant with fewer
                    // losses.
                    if (score1 >= score2 && score1 >= score3)
                    {
                        // Example: scores of 40, 40 and 38 keep the no-loss run, with nloss set to
                        // 1.
                        annot = annot11;
                        intensities = intens1;
                        massDiffs = dm1;
                        matchedMasses = matchedMasses1;
                        nloss = 1;
                        intensityCoverage = intensityCoverage1;
                        peakCoverage = peakCoverage1;
                        return score1;
                    }
                    else if (score2 >= score3 && score2 >= score1)
                    {
                        annot = annot2;
                        intensities = intens2;
                        massDiffs = dm2;
                        matchedMasses = matchedMasses2;
                        nloss = 2;
                        intensityCoverage = ic2;
                        peakCoverage = pc2;
                        return score2;
                    }
                    // For finite scores this is reached only when score3 is strictly above both
                    // other scores.
                    annot = annot3;
                    intensities = intens3;
                    massDiffs = dm3;
                    matchedMasses = matchedMasses3;
                    nloss = 3;
                    intensityCoverage = ic3;
                    peakCoverage = pc3;
                    return score3;
                }
            }
        }

        /// <summary>
        /// A single CID-type scoring run for one placement and one loss setting. The fragmentation
        /// type predicts fragment masses, annotations, dependencies and predicted ranks, and
        /// ScoreQSafe matches them against the spectrum. The parameter named topxWindow carries the
        /// cached score object and is passed to ScoreQSafe as its window argument.
        /// </summary>
        private static void ScoreMainCidImpl(
            ScoreArgs args,
            MsLib.Predict.Rank.RankPredictionModel ipm,
            double[] specMasses,
            float[] specIntensities,
            int[] specTopx,
            string sequence,
            PeptideModificationInfo fixedModifications,
            double tolerance,
            bool isPpm,
            int charge,
            PeptideModificationState varMods,
            Fragment.FragmentationType fragType,
            bool hasNeutralLosses,
            bool hasSecondNeutralLoss,
            double mass,
            double[] fixedMasses,
            char[] fixedMassesAas,
            Modification fixedNtermMod,
            Modification fixedCtermMod,
            Dictionary<ushort, Modification2> specialMods,
            out double score1,
            out MsLib.Annot.PeakAnnotation[] annot1,
            out double[] intens1,
            out double[] dm1,
            out double[] matchedMasses1,
            out double intensityCoverage1,
            out double peakCoverage1,
            ICachedAndromedaScore topxWindow,
            int[] topIntens,
            MsLib.Analyzer.MsmsMassAnalyzer ma
            ) {
            double[] queryMasses; short[] dependent; short[] ranks; short[] reporterPoses; short[] seriesPositions;
            // Returns one predicted mass per fragment. annot1 and dependent come back
            // index-aligned with it, and ScoreQSafe returns 0 if their lengths differ.
            queryMasses = fragType.GetQueryMasses(args, ipm, sequence, null, null, null, null, fixedModifications, varMods,
                fragType, charge, false, hasNeutralLosses, hasSecondNeutralLoss, fixedMasses, fixedMassesAas, fixedNtermMod,
                fixedCtermMod, specialMods, out annot1, out dependent, out ranks, out reporterPoses, out seriesPositions,
                ma
                );
            // annot1 is read as the full predicted list before the out argument replaces it with
            // only the matched fragments.
            score1 = ScoreQSafe(queryMasses, annot1, dependent, ranks,
                specMasses, specIntensities, specTopx, tolerance, isPpm, args.topx, out annot1,
                out intens1, out dm1, out matchedMasses1, mass, out intensityCoverage1, out peakCoverage1, 
                topxWindow, topIntens);
        }

        /// <summary>
        /// Fast CID-type scorer for one placement. It runs the no-loss variant and, depending on
        /// the flags, the loss variants, each through the connected or plain implementation. It
        /// keeps the best score and its annotation, and ties favour fewer losses as in
        /// ScoreMainCid.
        /// </summary>
        private static double ScoreMainCidFast(
            ScoreArgs args,
            MsLib.Predict.Rank.RankPredictionModel ipm,
            double[] specMasses, 
            float[] specIntensities, 
            int[] specTopx, 
            string sequence, 
            PeptideModificationInfo fixedModifications,
            double tolerance, 
            bool isPpm, 
            int charge, 
            PeptideModificationState varMods, 
            Fragment.FragmentationType fragType, 
            Dictionary<char, double>[] lmodShifts, 
            out MsLib.Annot.PeakAnnotation[] annot, 
            bool hasNeutralLosses, 
            bool hasSecondNeutralLoss,
            double mass, 
            double[] fixedMasses, 
            char[] fixedMassesAas, 
            Modification fixedNtermMod, 
            Modification fixedCtermMod,
            Dictionary<ushort, Modification2> specialMods,
            ICachedAndromedaScore cachedAndromedaScore, 
            int[] topIntens,
            MsLib.Analyzer.MsmsMassAnalyzer ma
            )
        {
            double score1; MsLib.Annot.PeakAnnotation[] annot1;
            if (args.connected) {
                score1 = Search.AndromedaScorePositioningConnected.ScoreMainCidFastImpl(
                    args, ipm, specMasses, specIntensities, specTopx,
                    sequence, fixedModifications, tolerance, isPpm, charge, varMods, fragType, lmodShifts,
                    false, false, mass,
                    fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                    specialMods, out annot1, cachedAndromedaScore, topIntens, ma);
            } else {
                score1 = ScoreMainCidFastImpl(
                    args, ipm, specMasses, specIntensities, specTopx,
                    sequence, fixedModifications, tolerance, isPpm, charge, varMods, fragType,
                    false, false, mass,
                    fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                    specialMods, out annot1, cachedAndromedaScore, topIntens, ma);
            }
            // Same loss-variant selection as ScoreMainCid, returning only the score and
            // annotation.
            if (!hasNeutralLosses)
            {
                annot = annot1;
                return score1;
            }
            else
            {
                double score2;
                MsLib.Annot.PeakAnnotation[] annot2;
                if (args.connected) {
                    score2 = Search.AndromedaScorePositioningConnected.ScoreMainCidFastImpl(
                        args, ipm, specMasses, specIntensities, specTopx,
                        sequence, fixedModifications, tolerance, isPpm, charge, varMods, fragType, lmodShifts,
                        true, false, mass,
                        fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                        specialMods, out annot2, cachedAndromedaScore, topIntens, ma);
                } else {
                    score2 = ScoreMainCidFastImpl(
                        args, ipm, specMasses, specIntensities, specTopx,
                        sequence, fixedModifications, tolerance, isPpm, charge, varMods, fragType,
                        true, false, mass,
                        fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                        specialMods, out annot2, cachedAndromedaScore, topIntens, ma);
                }
                if (!hasSecondNeutralLoss)
                {
                    if (score1 >= score2)
                    {
                        annot = annot1;
                        return score1;
                    }
                    annot = annot2;
                    return score2;
                }
                else
                {
                    double score3;
                    MsLib.Annot.PeakAnnotation[] annot3;
                    if (args.connected) {
                        score3 = Search.AndromedaScorePositioningConnected.ScoreMainCidFastImpl(
                            args, ipm, specMasses, specIntensities, specTopx,
                            sequence, fixedModifications, tolerance, isPpm, charge, varMods, fragType, lmodShifts,
                            true, true, mass,
                            fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                            specialMods, out annot3, cachedAndromedaScore, topIntens, ma);
                    } else {
                        score3 = ScoreMainCidFastImpl(
                            args, ipm, specMasses, specIntensities, specTopx,
                            sequence, fixedModifications, tolerance, isPpm, charge, varMods, fragType,
                            true, true, mass,
                            fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                            specialMods, out annot3, cachedAndromedaScore, topIntens, ma);
                    }
                    if (score1 >= score2 && score1 >= score3)
                    {
                        annot = annot1;
                        return score1;
                    }
                    else if (score2 >= score3 && score2 >= score1)
                    {
                        annot = annot2;
                        return score2;
                    }
                    annot = annot3;
                    return score3;
                }
            }
        }

        /// <summary>
        /// A single fast CID-type run. It builds predicted fragments for the given loss setting and
        /// counts matches, without collecting intensities, mass differences or coverage.
        /// </summary>
        private static double ScoreMainCidFastImpl(
            ScoreArgs args,
            MsLib.Predict.Rank.RankPredictionModel ipm,
            double[] specMasses,
            float[] specIntensities,
            int[] specTopx,
            string sequence,
            PeptideModificationInfo fixedModifications,
            double tolerance,
            bool isPpm,
            int charge,
            PeptideModificationState varMods,
            Fragment.FragmentationType fragType,
            bool hasNeutralLosses,
            bool hasSecondNeutralLoss,
            double mass,
            double[] fixedMasses,
            char[] fixedMassesAas,
            Modification fixedNtermMod,
            Modification fixedCtermMod,
            Dictionary<ushort, Modification2> specialMods,
            out MsLib.Annot.PeakAnnotation[] annot1,
            ICachedAndromedaScore cachedAndromedaScore, 
            int[] topIntens,
            MsLib.Analyzer.MsmsMassAnalyzer ma
            ) {
            double[] queryMasses; short[] dependent; short[] ranks; short[] reporterPoses; short[] seriesPositions;
            queryMasses = fragType.GetQueryMasses(args, ipm, sequence, null, null, null, null, fixedModifications, varMods,
                fragType, charge, false, hasNeutralLosses, hasSecondNeutralLoss, fixedMasses, fixedMassesAas, fixedNtermMod,
                fixedCtermMod, specialMods, out annot1, out dependent, out ranks, out reporterPoses, out seriesPositions,
                ma);
            // annot1 is used both ways here, as in the full run: the predicted list goes in and
            // the matched subset comes back.
            var score1 = ScoreQSafeFast(queryMasses, annot1, dependent, ranks,
                specMasses, specIntensities, specTopx, tolerance, isPpm, args.topx, out annot1, mass, cachedAndromedaScore, topIntens);
            return score1;
        }

        /// <summary>
        /// Full ETD scoring for one placement. The placement is scored once per ETD series type,
        /// with the number of types depending on etdIncludeB, and the run with the highest score is
        /// kept. The winning index also selects the reported series type, which tells the caller
        /// which ion series explained the spectrum best.
        /// </summary>
        private static double ScoreMainEtd(
            ScoreArgs args,
            MsLib.Predict.Rank.RankPredictionModel ipm,
            double[] specMasses, 
            float[] specIntensities, 
            int[] specTopx, 
            string sequence, 
            PeptideModificationInfo fixedModifications,
            double tolerance, 
            bool isPpm, 
            int charge, 
            PeptideModificationState varMods, 
            Dictionary<char, double>[] lmodShifts, 
            out MsLib.Annot.PeakAnnotation[] annot, 
            out double[] intensities, 
            out double[] massDiffs, 
            out double[] matchedMasses, 
            double mass, 
            out int nloss, 
            out double intensityCoverage, 
            out double peakCoverage, 
            double[] fixedMasses, 
            char[] fixedMassesAas, 
            Modification fixedNtermMod, 
            Modification fixedCtermMod,
            out MsLib.Fragment.EtdSeriesType type,
            Dictionary<ushort, Modification2> specialMods,
            bool etdIncludeB,
            ICachedAndromedaScore cachedAndromedaScore,
            int[] topIntens,
            MsLib.Analyzer.MsmsMassAnalyzer ma
            )
        {
            // The number of series types to try. The same count and index order drive
            // GetEtdSeriesTypeAt in the loop and after it.
            int cnt = AndromedaScore.GetEtdSeriesTypeCount(etdIncludeB);
            double[] d = new double[cnt];
            MsLib.Annot.PeakAnnotation[][] a = new MsLib.Annot.PeakAnnotation[cnt][];
            double[][] inten = new double[cnt][];
            double[][] dm = new double[cnt][];
            double[][] matchedMasses1 = new double[cnt][];
            int[] nloss1 = new int[cnt];
            double[] ic = new double[cnt];
            double[] pc = new double[cnt];
            for (int i = 0; i < cnt; i++)
            {
                // Each ETD series type is scored separately and the best one is kept.
                var etdType1 = AndromedaScore.GetEtdSeriesTypeAt(etdIncludeB, i);
                // Each run scores the same placement with one series type. The connected scorer
                // also takes lmodShifts; the plain overload has no such parameter.
                d[i] = args.connected
                    ? Search.AndromedaScorePositioningConnected.ScoreMainEtd(args, ipm, specMasses, specIntensities, specTopx, sequence, fixedModifications, tolerance, isPpm, charge, varMods, lmodShifts,
                        out a[i], out inten[i], out dm[i], out matchedMasses1[i], mass, out nloss1[i], out ic[i], out pc[i], fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                        etdType1, specialMods, cachedAndromedaScore, ma)
                    : ScoreMainEtd(args, ipm, specMasses, specIntensities, specTopx, sequence, fixedModifications, tolerance, isPpm, charge, varMods,
                        out a[i], out inten[i], out dm[i], out matchedMasses1[i], mass, out nloss1[i], out ic[i], out pc[i], fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                        etdType1, specialMods, cachedAndromedaScore, topIntens, ma
                        );
            }
            // The reported outputs and series type all come from the same index, so they describe
            // one run.
            int maxInd = ArrayUtils.MaxInd(d);
            annot = a[maxInd];
            intensities = inten[maxInd];
            massDiffs = dm[maxInd];
            matchedMasses = matchedMasses1[maxInd];
            nloss = nloss1[maxInd];
            intensityCoverage = ic[maxInd];
            peakCoverage = pc[maxInd];
            // The type is looked up again from maxInd with the same etdIncludeB, so it is the type
            // that run used.
            type = AndromedaScore.GetEtdSeriesTypeAt(etdIncludeB, maxInd);
            return d[maxInd];
        }
        /// <summary>
        /// Scores combined fragmentation in two ways: as CID-type with its neutral-loss variants,
        /// and as ETD over all series types. The better of the two is kept, and type reports which
        /// side won. nloss and coverage come from the winning side; the ETD side always reports
        /// nloss 1.
        /// </summary>
        private static double ScoreMainEthcd(
            ScoreArgs args,
            MsLib.Predict.Rank.RankPredictionModel ipm,
            double[] specMasses, 
            float[] specIntensities, 
            int[] specTopx, 
            string sequence, 
            PeptideModificationInfo fixedModifications,
            double tolerance, 
            bool isPpm, 
            int charge, 
            PeptideModificationState varMods, 
            Fragment.FragmentationType fragType, 
            Dictionary<char, double>[] lmodShifts, 
            out MsLib.Annot.PeakAnnotation[] annot, 
            out double[] intensities, 
            out double[] massDiffs, 
            out double[] matchedMasses, 
            bool hasNeutralLosses, 
            bool hasSecondNeutralLoss, 
            double mass, 
            out int nloss, 
            out double intensityCoverage, 
            out double peakCoverage, 
            double[] fixedMasses, 
            char[] fixedMassesAas, 
            Modification fixedNtermMod, 
            Modification fixedCtermMod,
            Dictionary<ushort, Modification2> specialMods,
            out MsLib.Fragment.EthcdSeriesType type,
            bool etdIncludeB,
            ICachedAndromedaScore cachedAndromedaScore,
            int[] topIntens,
            MsLib.Analyzer.MsmsMassAnalyzer ma
            )
        {
            double score1; MsLib.Annot.PeakAnnotation[] annot1; double[] intens1; double[] dm1; double[] matchedMasses1; int nloss1; double ic1; double pc1;
            // The CID-type side uses the full loss-variant selection of ScoreMainCid.
            score1 = ScoreMainCid(args, ipm, specMasses, specIntensities, specTopx, sequence, fixedModifications, tolerance, isPpm, charge, varMods, fragType, lmodShifts, 
                out annot1, out intens1, out dm1, out matchedMasses1, hasNeutralLosses, hasSecondNeutralLoss, mass, out nloss1, out ic1, out pc1, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                specialMods, cachedAndromedaScore, topIntens, ma);
            double score2; MsLib.Annot.PeakAnnotation[] annot2; double[] intens2; double[] dm2; double[] matchedMasses2; int nloss2; double ic2; double pc2; MsLib.Fragment.EtdSeriesType type1;
            // The ETD side tries every series type. The series type it found stays in type1; only
            // the choice between Etd and Cid is reported through type.
            score2 = ScoreMainEtd(args, ipm, specMasses, specIntensities, specTopx, sequence, fixedModifications, tolerance, isPpm, charge, varMods, lmodShifts, 
                out annot2, out intens2, out dm2, out matchedMasses2, mass, out nloss2, out ic2, out pc2, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                out type1, specialMods, etdIncludeB, cachedAndromedaScore, topIntens, ma);
            // A strict comparison means a tie goes to the ETD result.
            if (score1 > score2)
            {
                annot = annot1; intensities = intens1; massDiffs = dm1; matchedMasses = matchedMasses1; nloss = nloss1; intensityCoverage = ic1; peakCoverage = pc1;
                type = MsLib.Fragment.EthcdSeriesType.Cid;
                return score1;
            }
            annot = annot2; intensities = intens2; massDiffs = dm2; matchedMasses = matchedMasses2; nloss = nloss2; intensityCoverage = ic2; peakCoverage = pc2;
            type = MsLib.Fragment.EthcdSeriesType.Etd;
            return score2;
        }

        /// <summary>
        /// Fast ETD scoring. There is one run per series type, and the best score, its annotation
        /// and its series type are kept.
        /// </summary>
        private static double ScoreMainEtdFast(
            ScoreArgs args,
            MsLib.Predict.Rank.RankPredictionModel ipm,
            double[] specMasses, 
            float[] specIntensities, 
            int[] specTopx, 
            string sequence, 
            PeptideModificationInfo fixedModifications,
            double tolerance, 
            bool isPpm, 
            int charge, 
            PeptideModificationState varMods, 
            Dictionary<char, double>[] lmodShifts, 
            out MsLib.Annot.PeakAnnotation[] annot, 
            double mass, 
            double[] fixedMasses, 
            char[] fixedMassesAas, 
            Modification fixedNtermMod, 
            Modification fixedCtermMod,
            out MsLib.Fragment.EtdSeriesType type,
            Dictionary<ushort, Modification2> specialMods,
            bool etdIncludeB,
            ICachedAndromedaScore cachedAndromedaScore,
            int[] topIntens,
            MsLib.Analyzer.MsmsMassAnalyzer ma
            )
        {
            // The series count and order come from AndromedaScore, as in the full ETD scorer.
            int cnt = AndromedaScore.GetEtdSeriesTypeCount(etdIncludeB);
            var score = new double[cnt];
            var a = new MsLib.Annot.PeakAnnotation[cnt][];
            for (int i = 0; i < cnt; i++)
            {
                var etdType1 = AndromedaScore.GetEtdSeriesTypeAt(etdIncludeB, i);
                score[i] = args.connected
                    ? Search.AndromedaScorePositioningConnected.ScoreMainEtdFast(args, ipm, specMasses, specIntensities, specTopx, sequence, fixedModifications, tolerance, isPpm, charge,
                        varMods, lmodShifts, out a[i],
                        mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, etdType1, specialMods, cachedAndromedaScore, ma)
                    : ScoreMainEtdFast(args, ipm, specMasses, specIntensities, specTopx, sequence, fixedModifications, tolerance, isPpm, charge,
                        varMods, out a[i],
                        mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, etdType1, specialMods, cachedAndromedaScore, topIntens,
                        ma
                        );
            }
            // The winning index picks both the annotation and the series type, as in the full ETD
            // scorer.
            int maxInd = ArrayUtils.MaxInd(score);
            annot = a[maxInd];
            type = AndromedaScore.GetEtdSeriesTypeAt(etdIncludeB, maxInd);
            return score[maxInd];
        }

        /// <summary>
        /// Fast combined scoring. The CID-type side with loss variants is compared against ETD over
        /// all series types, and the better score is kept.
        /// </summary>
        private static double ScoreMainEthcdFast(
            ScoreArgs args,
            MsLib.Predict.Rank.RankPredictionModel ipm,
            double[] specMasses, 
            float[] specIntensities, 
            int[] specTopx, 
            string sequence, 
            PeptideModificationInfo fixedModifications,
            double tolerance, 
            bool isPpm, 
            int charge, 
            PeptideModificationState varMods, 
            Fragment.FragmentationType fragType,
            Dictionary<char, double>[] lmodShifts,
            out MsLib.Annot.PeakAnnotation[] annot, 
            bool hasNeutralLosses, 
            bool hasSecondNeutralLoss, 
            double mass, 
            double[] fixedMasses, 
            char[] fixedMassesAas,
            Modification fixedNtermMod, 
            Modification fixedCtermMod,
            Dictionary<ushort, Modification2> specialMods,
            out MsLib.Fragment.EthcdSeriesType type, 
            bool etdIncludeB,
            ICachedAndromedaScore cachedAndromedaScore,
            int[] topIntens,
            MsLib.Analyzer.MsmsMassAnalyzer ma
            )
        {
            var score1 = ScoreMainCidFast(args, ipm, specMasses, specIntensities, specTopx, sequence, 
                fixedModifications, tolerance, isPpm, charge, varMods, fragType, lmodShifts, out MsLib.Annot.PeakAnnotation[] annot1, hasNeutralLosses,
                hasSecondNeutralLoss, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod,
                specialMods, cachedAndromedaScore, topIntens, ma
                );
            // The ETD run writes straight into annot. The CID branch below overwrites annot when
            // CID wins.
            var score2 = ScoreMainEtdFast(args, ipm, specMasses, specIntensities, specTopx, sequence,
                fixedModifications, tolerance, isPpm, charge, varMods, lmodShifts, out annot, mass, fixedMasses, fixedMassesAas,
                fixedNtermMod, fixedCtermMod, out MsLib.Fragment.EtdSeriesType etdType, specialMods, etdIncludeB, cachedAndromedaScore, topIntens, ma);
            // Ties go to ETD, as in ScoreMainEthcd.
            if (score1 > score2)
            {
                annot = annot1;
                type = MsLib.Fragment.EthcdSeriesType.Cid;
                return score1;
            }
            type = MsLib.Fragment.EthcdSeriesType.Etd;
            return score2;
        }
        /// <summary>
        /// A single fast ETD run for one given series type. The fragmentation type passed to
        /// GetQueryMasses is always the etd instance, whatever the caller used.
        /// </summary>
        private static double ScoreMainEtdFast(
            ScoreArgs args,
            MsLib.Predict.Rank.RankPredictionModel ipm,
            double[] specMasses,
            float[] specIntensities,
            int[] specTopx,
            string sequence,
            PeptideModificationInfo fixedModifications,
            double tolerance,
            bool isPpm,
            int charge,
            PeptideModificationState varMods,
            out MsLib.Annot.PeakAnnotation[] annot,
            double mass,
            double[] fixedMasses,
            char[] fixedMassesAas,
            Modification fixedNtermMod,
            Modification fixedCtermMod,
            MsLib.Fragment.EtdSeriesType type,
            Dictionary<ushort, Modification2> specialMods,
            ICachedAndromedaScore cachedAndromedaScore,
            int[] topIntens,
            MsLib.Analyzer.MsmsMassAnalyzer ma
            )
        {
            double[] queryMasses; short[] dependent; short[] ranks; short[] reporterPoses; short[] seriesPositions;
            // The ETD query masses are built with the neutral-loss flags off, so neutral losses
            // never affect ETD scoring.
            queryMasses = MsLib.Fragment.FragmentationTypeEtd.GetQueryMasses(args, ipm, sequence,
                null, null, null, null, fixedModifications, varMods,
                Fragment.FragmentationType.etd, charge, false, false, false, fixedMasses, fixedMassesAas,
                fixedNtermMod, fixedCtermMod, type, specialMods, out annot, out dependent, out ranks, out reporterPoses, out seriesPositions, ma);
            var score = ScoreQSafeFast(queryMasses, annot, dependent, ranks, specMasses, specIntensities,
                specTopx, tolerance, isPpm, args.topx, out annot, mass, cachedAndromedaScore, topIntens);
            return score;
        }

        /// <summary>
        /// A single full ETD run for one series type. It builds ETD fragments for the placement and
        /// matches them with ScoreQSafe, returning intensities, mass differences and coverage along
        /// with the score.
        /// </summary>
        private static double ScoreMainEtd(
            ScoreArgs args,
            MsLib.Predict.Rank.RankPredictionModel ipm,
            double[] specMasses, 
            float[] specIntensities,
            int[] specTopx, 
            string sequence, 
            PeptideModificationInfo fixedModifications,
            double tolerance, 
            bool isPpm, 
            int charge, 
            PeptideModificationState varMods,
            out MsLib.Annot.PeakAnnotation[] annot, 
            out double[] intensities, 
            out double[] massDiffs,
            out double[] matchedMasses, 
            double mass, 
            out int nloss, 
            out double intensityCoverage, 
            out double peakCoverage,
            double[] fixedMasses, 
            char[] fixedMassesAas, 
            Modification fixedNtermMod, 
            Modification fixedCtermMod,
            MsLib.Fragment.EtdSeriesType type,
            Dictionary<ushort, Modification2> specialMods,
            ICachedAndromedaScore topxWindow,
            int[] topIntens,
            MsLib.Analyzer.MsmsMassAnalyzer ma
            )
        {
            double[] queryMasses; short[] dependent; short[] ranks; short[] reporterPoses; short[] seriesPositions;
            // The series type chosen by the caller decides which ETD ions GetQueryMasses predicts.
            queryMasses = MsLib.Fragment.FragmentationTypeEtd.GetQueryMasses(args, ipm, sequence, null, null, null, null, fixedModifications, varMods,
                Fragment.FragmentationType.etd, charge, false, false, false,
                fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type, specialMods, out annot, out dependent, out ranks, out reporterPoses, out seriesPositions,
                ma
                );
            double score = ScoreQSafe(queryMasses, annot, dependent, ranks, specMasses, specIntensities,
                specTopx, tolerance, isPpm, args.topx, out annot, out intensities, out massDiffs, out matchedMasses, mass,
                out intensityCoverage, out peakCoverage, topxWindow, topIntens);
            // ETD never tries neutral losses, so it always reports the no-loss variant.
            nloss = 1;
            return score;
        }
        #region q-safety
        /// <summary>
        /// Matches predicted fragments against the spectrum and turns the match counts into a score
        /// through AndromedaScore.ScoreFuncM. masses, annotations and dependent must be
        /// index-aligned, and the three spectrum arrays must share one length. The per-match
        /// outputs list only fragments that hit a peak, in fragment order.
        /// </summary>
        internal unsafe static double ScoreQSafe(double[] masses, MsLib.Annot.PeakAnnotation[] annotations, short[] dependent, short[] ranks,
            double[] specMasses, float[] specIntensities, int[] specTopx,
            double tolerance, bool isPpm, int topx, out MsLib.Annot.PeakAnnotation[] annotOut,
            out double[] intensitiesOut, out double[] massDiffsOut, out double[] matchedMassesOut, double mass, out double intensityCoverage,
            out double peakCoverage, ICachedAndromedaScore topxWindow, int[] topIntens)
        {
            // The spectrum length sets the length checks below and the peak coverage denominator
            // in the counter.
            int nspec = specMasses.Length;
            int nmasses = masses.Length;
            // Mismatched lengths give a score of 0 and empty outputs rather than an out-of-range
            // index.
            if (annotations.Length != nmasses || dependent.Length != nmasses || specIntensities.Length != nspec || specTopx.Length != nspec)
            {
                annotOut = new MsLib.Annot.PeakAnnotation[0];
                intensitiesOut = new double[0];
                massDiffsOut = new double[0];
                matchedMassesOut = new double[0];
                intensityCoverage = 0;
                peakCoverage = 0;
                return 0;
            }
            // counts holds matched peaks per top-q level and rank block, and n holds the candidate
            // fragments per block. These two arrays are all ScoreFuncM receives about the match.
            var counts = CountMatchesQSafe(nmasses, masses, annotations, dependent, ranks, nspec, specMasses, specIntensities,
                specTopx, tolerance, isPpm, out float[] n, out annotOut,
                out intensitiesOut, out massDiffsOut, out matchedMassesOut, topx, out intensityCoverage, out peakCoverage, topIntens);
            // The arrays are pinned so that ScoreFuncM can read them through pointers. The pins
            // last only for the call.
            fixed (float* cnt = counts, np = n)
            {
                int xx;
                return AndromedaScore.ScoreFuncM(np, n.Length, cnt, topx, mass, topxWindow, ranks, out xx);
            }
        }
        /// <summary>
        /// Fast matcher with the same counting rules as ScoreQSafe. specIntensities is only
        /// length-checked here and never read, and only the matched annotations come back.
        /// </summary>
        public unsafe static double ScoreQSafeFast(double[] masses, MsLib.Annot.PeakAnnotation[] annotations, short[] dependent, short[] ranks,
            double[] specMasses, float[] specIntensities, int[] specTopx,
            double tolerance, bool isPpm, int topx, out MsLib.Annot.PeakAnnotation[] annotOut, 
            double mass, ICachedAndromedaScore topxWindow, int[] topIntens)
        {
            int nspec = specMasses.Length;
            int nmasses = masses.Length;
            // Same length guard as the full variant, returning 0 and no annotations.
            if (annotations.Length != nmasses || dependent.Length != nmasses || specIntensities.Length != nspec || specTopx.Length != nspec)
            {
                annotOut = new MsLib.Annot.PeakAnnotation[0];
                return 0;
            }
            var counts = CountMatchesQSafeFast(nmasses, masses, annotations, dependent, ranks, nspec, specMasses, specTopx, tolerance, isPpm,
                out float[] n, out annotOut, topx, topIntens);
            fixed (float* cnt = counts, np = n)
            {
                int xx;
                return AndromedaScore.ScoreFuncM(np, n.Length, cnt, topx, mass, topxWindow, ranks, out xx);
            }
        }

        /// <summary>
        /// Walks the predicted fragments in order. Fragments whose dependency has not matched are
        /// skipped; every other fragment counts as a candidate and is tested against one nearby
        /// spectrum peak within tolerance. A peak matched for the first time adds to the top-q
        /// counts from its window rank upward, and to the rank blocks for which its first matching
        /// fragment qualifies. The method also gathers matched annotations, intensities, signed
        /// mass differences and masses, and the intensity and peak coverage of the spectrum.
        /// </summary>
        internal static float[] CountMatchesQSafe(int nmasses, double[] masses, MsLib.Annot.PeakAnnotation[] annot, short[] dependent, short[] ranks,
           int nspec, double[] specMasses,
            float[] specIntensities, int[] specTopx, double tolerance, bool isPpm,
            out float[] n, out MsLib.Annot.PeakAnnotation[] annotOut, out double[] intensitiesOut, out double[] massDiffsOut, out double[] matchedMassesOut,
            int topx, out double intensityCoverage, out double peakCoverage, int[] topIntens
            )
        {
            // A null topIntens gives zero extra blocks, so only the all-fragment block is filled.
            int nIntens = topIntens == null ? 0 : topIntens.Length;
            // counts holds nIntens + 1 blocks of topx entries each. Block 0 counts all matches,
            // and block i + 1 only fragments whose predicted rank is below topIntens[i]. n holds
            // the matching number of candidate fragments per block.
            float[] counts = new float[(nIntens + 1) * topx];
            // Example: topIntens {3, 6} with topx 12 gives n three entries and counts 36 entries.
            // Block 1 occupies counts 12 to 23 and block 2 occupies counts 24 to 35.
            n = new float[nIntens + 1];
            for (int i = 0; i < counts.Length; i++)
            {
                counts[i] = 0;
            }
            // Both arrays start at zero. The matching loop only ever adds to them.
            for (int i = 0; i < nIntens + 1; i++)
            {
                n[i] = 0;
            }
            // With an empty spectrum the counts stay zero and all per-match outputs are empty.
            if (specMasses == null || nspec == 0)
            {
                annotOut = new MsLib.Annot.PeakAnnotation[0];
                intensitiesOut = new double[0];
                massDiffsOut = new double[0];
                matchedMassesOut = new double[0];
                intensityCoverage = 0;
                peakCoverage = 0;
                return counts;
            }
            // These are valid bounds only because specMasses is ascending.
            double min = specMasses[0];
            double max = specMasses[nspec - 1];
            // index is the next free slot in the per-match outputs and ends as the number of
            // matches.
            int index = 0;
            annotOut = new MsLib.Annot.PeakAnnotation[nmasses];
            intensitiesOut = new double[nmasses];
            massDiffsOut = new double[nmasses];
            matchedMassesOut = new double[nmasses];
            // taken marks predicted fragments that matched, for the dependency test, and specTaken
            // marks spectrum peaks that have already been counted.
            var taken = new bool[nmasses];
            var specTaken = new bool[nspec];
            double intensityMatchedSum = 0;
            double peakMatchedSum = 0;
            for (int number = 0; number < nmasses; number++)
            {
                // A fragment that depends on another is considered only when that other fragment
                // has already matched. The dependency must point to an earlier index, because
                // taken is filled in loop order.
                if (dependent != null && dependent[number] >= 0 && !taken[dependent[number]])
                {
                    continue;
                }
                // The fragment counts as a candidate before the range check, so fragments outside
                // the spectrum range still enlarge n and lower the score.
                n[0] += 1;
                // Example: with topIntens {3, 6}, a fragment of predicted rank 4 adds to n[0] and
                // n[2] but not to n[1].
                for (int i = 0; i < nIntens; i++)
                {
                    int? rank = ranks == null ? null as short? : ranks[number];
                    int? rank2 = rank == null ? null as int? : rank.Value;
                    // A missing rank array or rank makes the comparison false, so such fragments
                    // only ever count in block 0.
                    if (rank2 < topIntens[i] && rank2 != null)
                    {
                        n[i + 1] += 1;
                    }
                }
                double mass1 = masses[number];
                // A ppm tolerance scales with mass: 10 ppm at 1000 gives a window of 0.01.
                double dt = isPpm ? tolerance * mass1 * 1e-6 : tolerance;
                // Fragments more than a tolerance beyond the first or last peak cannot match and
                // skip the closest-peak search.
                if (mass1 <= min - dt || mass1 >= max + dt) { continue; }
                // Only the single peak returned by ClosestIndexM is tested against the tolerance.
                int massIndex = AndromedaScore.ClosestIndexM(specMasses, nspec, mass1);
                MsLib.Annot.PeakAnnotation ann = annot[number];
                double d = Math.Abs(mass1 - specMasses[massIndex]);
                // A match needs a strict difference below the tolerance. A difference exactly
                // equal to it is not a match.
                if (d < dt)
                {
                    // Each peak adds to the counts and coverage once, even when several predicted
                    // fragments hit it. The annotation below is still recorded for every fragment
                    // that matches.
                    if (!specTaken[massIndex])
                    {
                        // The peak enters the coverage sums even when its window rank is topx or
                        // above. In that case the loop below adds nothing to counts.
                        intensityMatchedSum += specIntensities[massIndex];
                        peakMatchedSum += 1;
                        // A peak of window rank r counts for every top-q level from r up to topx -
                        // 1. So counts[j] is the number of matched peaks among the j + 1 most
                        // intense peaks of their window, and a rank-0 peak adds to all topx
                        // entries.
                        for (int j = specTopx[massIndex]; j < topx; j++)
                        {
                            // Example: with topx 12 and topIntens {3, 6}, a peak of window rank 2
                            // hit by a fragment of predicted rank 4 raises counts[2] to
                            // counts[11]. Block 1 is unchanged because 4 is not below 3, and
                            // counts[26] to counts[35] rise because 4 is below 6.
                            counts[j] += 1;
                            for (int i = 0; i < nIntens; i++)
                            {
                                int? rank = ranks == null ? null as short? : ranks[number];
                                int? rank2 = rank == null ? null as int? : rank.Value;
                                if (rank2 < topIntens[i] && rank2 != null)
                                {
                                    counts[(i + 1) * topx + j] += 1;
                                }
                            }
                        }
                        // The first fragment to reach a peak decides the peak's block counts.
                        // Later fragments on the same peak only add annotations.
                        specTaken[massIndex] = true;
                    }
                    // Outputs are written at the next free slot, so entry k belongs to the k-th
                    // fragment that matched.
                    annotOut[index] = ann;
                    intensitiesOut[index] = specIntensities[massIndex];
                    // The difference is signed, predicted minus observed: a fragment at 500.002
                    // matched to a peak at 500.000 gives +0.002.
                    massDiffsOut[index] = mass1 - specMasses[massIndex];
                    matchedMassesOut[index] = specMasses[massIndex];
                    index++;
                    // Only a fragment that matched can serve as a satisfied dependency. A skipped
                    // or unmatched fragment keeps its dependents out.
                    taken[number] = true;
                }
            }
            // The per-match outputs were sized for the worst case and are cut to the number of
            // matches actually found.
            Array.Resize(ref annotOut, index);
            Array.Resize(ref intensitiesOut, index);
            Array.Resize(ref massDiffsOut, index);
            Array.Resize(ref matchedMassesOut, index);
            // The sum covers all peaks, so this is the fraction of total intensity explained. It
            // is not finite when all intensities are zero.
            intensityCoverage = intensityMatchedSum / SumSafe(specIntensities);
            // Fraction of distinct peaks matched. specTaken stops a peak being counted twice.
            peakCoverage = peakMatchedSum / nspec;
            return counts;
        }

        /// <summary>
        /// Uses the same walk, dependency test, candidate counting and once-per-peak counting as
        /// CountMatchesQSafe. It reads no intensities and returns only the matched annotations.
        /// </summary>
        internal static float[] CountMatchesQSafeFast(int nmasses, double[] masses, MsLib.Annot.PeakAnnotation[] annot, short[] dependent, short[] ranks, 
            int nspec, double[] specMasses,
            int[] specTopx, double tolerance, bool isPpm,
            out float[] n, out MsLib.Annot.PeakAnnotation[] annotOut,
            int topx, int[] topIntens
            )
        {
            // Without topIntens only block 0 exists.
            int nIntens = topIntens == null ? 0 : topIntens.Length;
            float[] counts = new float[(nIntens+1) * topx];
            n = new float[nIntens + 1];
            for (int i = 0; i < counts.Length; i++)
            {
                counts[i] = 0;
            }
            for (int i = 0; i < nIntens + 1; i++)
            {
                n[i] = 0;
            }
            if (specMasses == null || nspec == 0)
            {
                annotOut = new MsLib.Annot.PeakAnnotation[0];
                return counts;
            }
            // As in the full counter, these bounds rely on ascending masses.
            double min = specMasses[0];
            double max = specMasses[nspec - 1];
            int index = 0;
            annotOut = new MsLib.Annot.PeakAnnotation[nmasses];
            var taken = new bool[nmasses];
            var specTaken = new bool[nspec];
            for (int number = 0; number < nmasses; number++)
            {
                // Same dependency rule as the full counter: the fragment is skipped unless the
                // fragment it depends on has matched.
                if (dependent != null && dependent[number] >= 0 && !taken[dependent[number]])
                {
                    continue;
                }
                n[0] += 1;
                for (int i = 0; i < nIntens; i++)
                {
                    int? rank = ranks == null ? null as short? : ranks[number];
                    int? rank2 = rank == null ? null as int? : rank.Value;
                    if (rank2 < topIntens[i] && rank2 != null)
                    {
                        n[i + 1] += 1;
                    }
                }
                double mass1 = masses[number];
                double dt = isPpm ? tolerance * mass1 * 1e-6 : tolerance;
                if (mass1 <= min - dt || mass1 >= max + dt) { continue; }
                // Only the peak returned by ClosestIndexM is compared with the tolerance.
                int massIndex = AndromedaScore.ClosestIndexM(specMasses, nspec, mass1);
                MsLib.Annot.PeakAnnotation ann = annot[number];
                double d = Math.Abs(mass1 - specMasses[massIndex]);
                if (d < dt)
                {
                    // Same once-per-peak rule as the full counter, without tracking intensities.
                    if (!specTaken[massIndex])
                    {
                        for (int j = specTopx[massIndex]; j < topx; j++)
                        {
                            counts[j] += 1;
                            for (int i = 0; i < nIntens; i++)
                            {
                                int? rank = ranks == null ? null as short? : ranks[number];
                                int? rank2 = rank == null ? null as int? : rank.Value;
                                if (rank2 < topIntens[i] && rank2 != null)
                                {
                                    counts[(i + 1) * topx + j] += 1;
                                }
                            }
                        }
                        specTaken[massIndex] = true;
                    }
                    // Annotations are packed in fragment order, and index counts the matches.
                    annotOut[index] = ann;
                    index++;
                    taken[number] = true;
                }
            }
            // Trims the annotation array to the matches found.
            Array.Resize(ref annotOut, index);
            return counts;
        }

        /// <summary>
        /// Sums a float array in double precision, and an empty array gives 0.
        /// </summary>
        internal static double SumSafe(float[] x)
        {
            double sum = 0;
            foreach (var y in x)
            {
                // Adds in double so that many float intensities do not lose precision.
                double z = y;
                sum += z;
            }
            return sum;

        }
        #endregion

        /// <summary>
        /// Generates all possible modification combinations.
        /// </summary>
        public static PeptideModificationState[] ApplyVariableModificationsFixedNumbers(
            string sequence,
            Modification2[] modifications,
            int[] counts,
            out bool incomplete,
            int limit)
        {
            // Set when any single modification step hits its cap, or when the final subsample
            // trims the set.
            incomplete = false;
            // Expansion starts from one unmodified placement, and each modification then
            // multiplies the set by its possible placements.
            var mods = new PeptideModificationState[] { new PeptideModificationState(sequence.Length) };
            // Modifications are applied in array order, and counts[i] gives how many copies of
            // modifications[i] every placement carries. Example: sequence MAMK with one oxidation
            // allowed on M gives two placements, and adding one N-terminal modification keeps two.
            for (int i = 0; i < modifications.Length; i++)
            {
                bool b;
                // Each step may hold up to twice the final limit. This leaves headroom before the
                // subsampling below trims the result.
                mods = ApplyVariableModificationFixedNumber(sequence, mods, modifications[i], counts[i], out b, 2 * limit);
                if (b)
                {
                    incomplete = true;
                }
            }
            // When there are too many combinations, a subsample of exactly limit is kept and the
            // result is flagged incomplete.
            if (mods.Length > limit)
            {
                mods = mods.SubArray(AndromedaScore.SubSample(mods.Length, limit));
                incomplete = true;
            }
            return mods;
        }
        /// <summary>
        /// Expands every base placement with n copies of one modification and concatenates the
        /// results in base order. A base placement without any valid placement contributes nothing,
        /// so the result can be smaller than the input or empty.
        /// </summary>
        internal static PeptideModificationState[] ApplyVariableModificationFixedNumber(string sequence,
            IEnumerable<PeptideModificationState> mods,
            Modification2 mod,
            int n,
            out bool incomplete,
            int limit)
        {
            incomplete = false;
            var l = new List<PeptideModificationState>();
            foreach (var x in mods)
            {
                bool b;
                // Each base placement is expanded with the same limit, so a single base can
                // contribute up to limit placements on its own.
                var y = ApplyVariableModificationFixedNumber(sequence, x, mod, n, out b, limit);
                if (b)
                {
                    incomplete = true;
                }
                l.AddRange(y);
                // Stops expanding further base states once the list passes the limit. The list may
                // exceed it by one batch.
                if (l.Count > limit)
                {
                    incomplete = true;
                    break;
                }
            }
            return l.ToArray();
        }
        /// <summary>
        /// Returns the ways to add n copies of mod to one base placement, limited by limit.
        /// Terminal modifications use the terminus slots; residue modifications choose n of the
        /// eligible free residues.
        /// </summary>
        private static IEnumerable<PeptideModificationState> ApplyVariableModificationFixedNumber(string sequence,
            PeptideModificationState peptide,
            Modification2 mod,
            int n,
            out bool incomplete,
            int limit)
        {
            // The position rule decides between the terminal branches and the residue branch
            // below.
            var pos = mod.Position;
            incomplete = false;
            // A count of zero leaves the base state as it is.
            if (n == 0)
            {
                return new PeptideModificationState[] { peptide };
            }
            // A terminal modification can be placed only once, and only while its terminus is
            // free. Any other count yields nothing.
            if (pos == ModificationPosition.AnyNterm || pos == ModificationPosition.ProteinNterm)
            {
                if (n == 1 && peptide.NTermModification == PeptideModificationState.unmodifiedIndex)
                {
                    // Works on a clone, so the base placement passed in keeps its state.
                    var m2 = peptide.Clone();
                    m2.NTermModification = mod.Index;
                    return new PeptideModificationState[] { m2 };
                }
                return new PeptideModificationState[0];
            }
            if (pos == ModificationPosition.AnyCterm || pos == ModificationPosition.ProteinCterm)
            {
                if (n == 1 && peptide.CTermModification == PeptideModificationState.unmodifiedIndex)
                {
                    var m2 = peptide.Clone();
                    m2.CTermModification = mod.Index;
                    return new PeptideModificationState[] { m2 };
                }
                return new PeptideModificationState[0];
            }
            // Collects residue indices that pass the position rule, match one of the
            // modification's amino acids and are still free in this placement.
            var set = new HashSet<int>();
            for (int i = 0; i < sequence.Length; i++)
            {
                // Position restrictions exclude the first and/or last residue.
                if ((pos == ModificationPosition.NotNterm || pos == ModificationPosition.NotTerm) && i == 0)
                {
                    continue;
                }
                if ((pos == ModificationPosition.NotCterm || pos == ModificationPosition.NotTerm) && i == sequence.Length - 1)
                {
                    continue;
                }
                // Tests the residue against each amino acid the modification allows, and the first
                // hit is enough.
                for (int j = 0; j < mod.AaCount; j++)
                {
                    // Only residues still unmodified qualify. Earlier modifications in the list
                    // therefore block later ones at the same site.
                    if (sequence[i] == mod.GetAaAt(j) && peptide.GetModificationAt(i) == PeptideModificationState.unmodifiedIndex)
                    {
                        set.Add(i);
                        break;
                    }
                }
            }
            var r = set.ToArray();
            // Too few free sites for n copies means this base state has no valid placement.
            if (r.Length < n)
            {
                return new PeptideModificationState[0];
            }
            var l = new List<PeptideModificationState>();
            bool flag;
            // Enumerates n-subsets of the free sites, capped at limit. The flag reports whether
            // the cap was hit.
            int[][] indx = NumUtils.GetCombinations(r.Length, n, limit, out flag);
            if (flag)
            {
                incomplete = true;
            }
            // Example: free sites {1, 3, 4} with n 2 give three subsets, and each subset yields
            // one clone with two sites set.
            foreach (var x in indx)
            {
                // x holds indices into r, so SubArray turns them into sequence positions.
                var r2 = r.SubArray(x);
                var m2 = peptide.Clone();
                foreach (var y in r2)
                {
                    m2.SetModificationAt(y, mod.Index);
                }
                l.Add(m2);
            }
            return l.ToArray();
        }
        /// <summary>
        /// Returns whether any variable modification in use has a neutral loss, and through the out
        /// flag whether at least two distinct ones do. Example: A with a loss and count 1, B with a
        /// loss and count 0, and C without a loss and count 2 give true and false. count must align
        /// with modifications.
        /// </summary>
        public static bool HasNeutralLosses(Modification2[] modifications, int[] count, out bool hasSecondNeutralLoss)
        {
            bool hasNl = false;
            hasSecondNeutralLoss = false;
            for (int i = 0; i < modifications.Length; i++)
            {
                // Only modifications actually used (count above 0) count. A second distinct
                // neutral-loss modification sets the second flag and stops the scan.
                if (count[i]>0 && modifications[i].HasNeutralLoss)
                {
                    if (hasNl)
                    {
                        hasSecondNeutralLoss = true;
                        break;
                    }
                    hasNl = true;
                }
            }
            return hasNl;
        }
        /// <summary>
        /// Builds a presence map over mass bins. Each peak marks its bin and both neighbours, and
        /// the bin factor f is returned so lookups can convert masses the same way. The last mass
        /// is taken as the largest, which requires ascending input. Example in absolute mode with
        /// tolerance 0.5: f is 2, a top mass of 501.3 gives maxIndex 1002 and 1004 slots, and that
        /// peak marks bins 1001 to 1003.
        /// </summary>
        public static (bool[] bins, double f) CalcBins(double[] specMasses, double tolerance, bool isPpm)
        {
            if (specMasses.Length == 0)
            {
                // An empty spectrum gives an empty map and NaN for f.
                return (new bool[0], double.NaN);
            }
            // A zero or negative tolerance would make f infinite or negative, so it is rejected.
            // An empty spectrum returns before this check.
            if (tolerance <= 0)
            {
                throw new Exception("Fragment tolerance cannot be 0");
            }
            //maximum mass we are axpecting
            double mm = specMasses[specMasses.Length - 1];
            var f = CalcF(tolerance, isPpm); 
            // The top mass sets the size of the map. A negative index, which ppm mode gives below
            // 65, is raised to 0.
            int maxIndex = MassToInd(isPpm, f, mm);
            if (maxIndex < 0)
            {
                maxIndex = 0;
            }
            // Two extra slots let the ix + 1 write for the top mass stay in range.
            bool[] result = new bool[maxIndex + 2];
            foreach (var x in specMasses)
            {
                // The cast truncates toward zero. Ppm masses just above 65 and absolute masses
                // below 1 / f therefore map to 0 and are skipped along with negative indexes.
                var ix = MassToInd(isPpm, f, x);
                // Indexes at or below 0 are skipped, which keeps ix - 1 from going negative. Each
                // peak marks its own bin and both neighbours, so a lookup tolerates a one-bin
                // offset.
                if (ix <= 0)
                {
                    continue;
                }
                result[ix - 1] = true;
                result[ix] = true;
                result[ix + 1] = true;
            }
            return (result, f);
        }

        /// <summary>
        /// The ppm case gives log-spaced bins: one bin is ln(1 / (1 - tol * 1e-6)) wide in
        /// log-mass, so about 10 ppm per bin. At 10 ppm f is about 100000. The absolute case gives
        /// bins of width tolerance: at 0.5, f = 2.
        /// </summary>
        public static double CalcF(double tolerance, bool isPpm) => isPpm ? 1.0 / Math.Log(1.0 / (1.0 - tolerance * 1e-6)) : 1.0 / tolerance;

        /// <summary>
        /// In ppm mode the index is taken relative to m0Const. Masses below 65 produce a negative
        /// log and so a negative index. Example in absolute mode with f = 2: mass 501.3 gives index
        /// 1002.
        /// </summary>
        internal static int MassToInd(bool isPpm, double f, double m) => isPpm ? (int)(f * Math.Log(m / m0Const)) : (int)(f * m);

        /// <summary>
        /// Calculates peak rank, given a window;
        /// </summary>
        public static int[] CalcSpecTopx(double[] masses, float[] intensities, double topxWindow)
        {
            // Gives every peak its intensity rank within a mass window, with 0 meaning most
            // intense. masses must be ascending.
            if (masses.Length == 0)
            {
                return new int[0];
            }
            // Holds one rank per peak, filled window by window through Calc.
            var topx = new int[masses.Length];
            // start is -1 while no window is open, and the next pass opens one at end.
            int end = 0;
            int start = -1;
            while (true)
            {
                if (start < 0)
                {
                    start = end;
                }
                // The last peak always closes the final window, so every peak receives a rank.
                if (end == masses.Length - 1)
                {
                    // This check runs before the window test, so the last peak joins the open
                    // window even when it lies more than topxWindow above the window start.
                    Calc(start, end, intensities, topx);
                    break;
                }
                // The window starts at the first peak in it and ends before the first peak more
                // than topxWindow above it. Example with window 100 and masses 100, 150 and 220:
                // the first window is {100, 150} and the next one starts at 220.
                if (masses[end] > masses[start] + topxWindow)
                {
                    // Steps back so the window ends at the last peak inside it. The end++ below
                    // then returns to the peak that broke the window, which opens the next one.
                    // Example with window 100 and masses 100, 150, 220 and 230: the windows are
                    // {100, 150} and {220, 230}.
                    end--;
                    Calc(start, end, intensities, topx);
                    start = -1;
                }
                end++;
            }
            return topx;
        }

        /// <summary>
        /// Ranks the peaks from index min to index pos by intensity and writes each rank back at
        /// that peak's spectrum index.
        /// </summary>
        private static void Calc(int min, int pos, float[] intensities, int[] result)
        {
            // The slice holds only this window's intensities, so odr indexes into it and min is
            // added back when writing.
            var inten = intensities.SubArray(min, pos + 1);
            var odr = ArrayUtils.Order(inten);
            for (int i = 0; i < odr.Length; i++)
            {
                // Walks the order from its last entry, giving that last entry rank 0, then rank 1,
                // and so on. Ranks are relative to the window start, min.
                result[min + odr[odr.Length - 1 - i]] = i;
            }
        }
    }
}
