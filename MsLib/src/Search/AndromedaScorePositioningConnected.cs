/*
 * Scores a peptide sequence against an MS/MS spectrum, for CID-style fragmentation types and for
 * ETD. Each entry point asks the fragmentation type for theoretical query masses. These come with
 * parallel annotation, dependency and left/right arrays, which go to ScoreQSafe or ScoreQSafeFast.
 * Those check array lengths, then call a CountMatches routine that matches each query mass to the
 * peak index from AndromedaScore.ClosestIndexM within tolerance. For each matched peak it adds a
 * weight chosen by AndromedaScoreConnected.IsConnected to every top-x bin from that peak's rank
 * upward. ICachedAndromedaScore.ScoreFunc then turns the trial count and bin counts into the
 * score. Full variants also return matched annotations, intensities, mass errors and coverage;
 * Fast variants return only the score and annotations.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Mol;
using MsLib.Annot;
using MsLib.Fragment;
using MsLib.Analyzer;

namespace MsLib.Search
{
    public static class AndromedaScorePositioningConnected
    {
        /// <summary>
        /// Full CID-style scoring: the score and all match details leave through out parameters.
        /// The neutral-loss flags are passed on to the query-mass generator, and the matching
        /// window is read from args inside CountMatchesQSafe.
        /// </summary>
        internal static void ScoreMainCidImpl(ScoreArgs args, Predict.Rank.RankPredictionModel ipm, double[] specMasses, float[] specIntensities,
                                              int[] specTopx, string sequence, PeptideModificationInfo fixedModifications,
                                              double tolerance, bool isPpm, int charge, PeptideModificationState varMods,
                                              FragmentationType fragType, Dictionary<char, double>[] lmodShifts, bool hasNeutralLosses,
                                              bool hasSecondNeutralLoss, double mass, double[] fixedMasses, char[] fixedMassesAas,
                                              Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods, out double score1,
                                              out PeakAnnotation[] annot1, out double[] intens1, out double[] dm1,
                                              out double[] matchedMasses1, out double intensityCoverage1, out double peakCoverage1,
                                              ICachedAndromedaScore cachedAndromedaScore, int[] topIntens, MsmsMassAnalyzer ma)
        {
            PeakAnnotation[] squery;
            short[] left, right, dependent, isRequired;
            // Along with the query masses, squery, dependent, left and right come back as arrays
            // parallel to them; ScoreQSafe checks that annotations and dependent have the same
            // length as the masses.
            var query = fragType.GetQueryMasses(args, ipm, sequence, null, null, null, null, fixedModifications,
                                                varMods, fragType, charge, true, hasNeutralLosses,
                                                hasSecondNeutralLoss, fixedMasses,
                                                fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods,
                                                out squery, out dependent, out isRequired, out left, out right, ma);
            // args.topx sets how many top-x bins are built. With CachedAndromedaScore, maxTopX
            // must be at least args.topx, because ScoreFunc reads the cached table by bin.
            score1 = ScoreQSafe(args, query, squery, dependent, left, right, specMasses, specIntensities,
                                             specTopx, tolerance, isPpm, args.topx, out annot1, out intens1, out dm1,
                                             out matchedMasses1, mass, out intensityCoverage1, out peakCoverage1, cachedAndromedaScore);
        }

        /// <summary>
        /// Same query generation as ScoreMainCidImpl, but only the score and matched annotations
        /// are produced, with no intensities, mass errors or coverage.
        /// </summary>
        internal static double ScoreMainCidFastImpl(ScoreArgs args, Predict.Rank.RankPredictionModel ipm, double[] specMasses, float[] specIntensities,
                                                    int[] specTopx, string sequence, PeptideModificationInfo fixedModifications,
                                                    double tolerance, bool isPpm, int charge, PeptideModificationState varMods,
                                                    FragmentationType fragType, Dictionary<char, double>[] lmodShifts, bool hasNeutralLosses,
                                                    bool hasSecondNeutralLoss, double mass, double[] fixedMasses, char[] fixedMassesAas,
                                                    Modification fixedNtermMod, Modification fixedCtermMod, Dictionary<ushort, Modification2> specialMods,
                                                    out PeakAnnotation[] annot1, ICachedAndromedaScore cachedAndromedaScore, int[] topIntens, MsmsMassAnalyzer ma)
        {
            PeakAnnotation[] squery;
            short[] left, right, dependent, isRequired;
            var query = fragType.GetQueryMasses(args, ipm, sequence, null, null, null, null, fixedModifications,
                                                varMods, fragType, charge, true, hasNeutralLosses,
                                                hasSecondNeutralLoss, fixedMasses, fixedMassesAas,
                                                fixedNtermMod, fixedCtermMod, specialMods,
                                                out squery, out dependent, out isRequired, out left, out right, ma);
            var score = ScoreQSafeFast(args, query, squery, dependent, left, right, specMasses, specIntensities,
                                               specTopx, out annot1, mass, cachedAndromedaScore);
            return score;
        }

        /// <summary>
        /// ETD counterpart of the fast CID path; the ion series comes from the type argument, and
        /// the two neutral-loss flags are passed as false.
        /// </summary>
        internal static double ScoreMainEtdFast(ScoreArgs args, Predict.Rank.RankPredictionModel ipm, double[] specMasses, float[] specIntensities,
                                                int[] specTopx, string sequence, PeptideModificationInfo fixedModifications,
                                                double tolerance, bool isPpm, int charge, PeptideModificationState varMods,
                                                Dictionary<char, double>[] lmodShifts, out PeakAnnotation[] annot, double mass,
                                                double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod,
                                                Modification fixedCtermMod, EtdSeriesType type, Dictionary<ushort, Modification2> specialMods, ICachedAndromedaScore cachedAndromedaScore, MsmsMassAnalyzer ma)
        {
            PeakAnnotation[] squery;
            short[] left, right, dependent, isRequired;
            // FragmentationType.etd is passed explicitly, and the two flags after true are false
            // where the CID calls pass hasNeutralLosses and hasSecondNeutralLoss.
            var query = FragmentationTypeEtd.GetQueryMasses(args, ipm, sequence, null, null, null, null, fixedModifications, varMods, FragmentationType.etd, charge,
                                                            true, false, false, fixedMasses, fixedMassesAas,
                                                            fixedNtermMod, fixedCtermMod, type, specialMods, out squery,
                                                            out dependent, out isRequired, out left, out right, ma);
            return  ScoreQSafeFast(args, query, squery, dependent, left, right, specMasses, specIntensities,
                                               specTopx, out annot, mass, cachedAndromedaScore);
        }

        /// <summary>
        /// Full ETD scoring with the same outputs as the CID version, plus nloss.
        /// </summary>
        internal static double ScoreMainEtd(ScoreArgs args, Predict.Rank.RankPredictionModel ipm, double[] specMasses, float[] specIntensities,
                                            int[] specTopx, string sequence, PeptideModificationInfo fixedModifications, double tolerance,
                                            bool isPpm, int charge, PeptideModificationState varMods,
                                            Dictionary<char, double>[] lmodShifts, out PeakAnnotation[] annot,
                                            out double[] intensities, out double[] massDiffs, out double[] matchedMasses,
                                            double mass, out int nloss, out double intensityCoverage, out double peakCoverage, double[] fixedMasses,
                                            char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, EtdSeriesType type, Dictionary<ushort, Modification2> specialMods, ICachedAndromedaScore cachedAndromedaScore, MsmsMassAnalyzer ma)
        {
            PeakAnnotation[] squery;
            short[] left, right, dependent, isRequired;
            var query = FragmentationTypeEtd.GetQueryMasses(args, ipm, sequence, null, null, null, null, fixedModifications, varMods, FragmentationType.etd, charge,
                                                            true, false, false, fixedMasses, fixedMassesAas,
                                                            fixedNtermMod, fixedCtermMod, type, specialMods, out squery,
                                                            out dependent, out isRequired, out left, out right, ma);
            var score = ScoreQSafe(args, query, squery, dependent, left, right, specMasses, specIntensities,
                                               specTopx, tolerance, isPpm, args.topx, out annot, out intensities, out massDiffs,
                                               out matchedMasses, mass, out intensityCoverage, out peakCoverage, cachedAndromedaScore);
            // nloss is set to 1 for every ETD result, whatever matched.
            nloss = 1;
            return score;
        }

        /// <summary>
        /// Validates the parallel arrays, then counts matches and scores them; every output is
        /// filled on every path.
        /// </summary>
        private static double ScoreQSafe(ScoreArgs args, double[] masses, PeakAnnotation[] annotations, short[] dependent, short[] left, short[] right,
                                         double[] specMasses, float[] specIntensities, int[] specTopx, double tolerance,
                                         bool isPpm, int topx, out PeakAnnotation[] annotOut,
                                         out double[] intensitiesOut, out double[] massDiffsOut, out double[] matchedMassesOut, double mass, out double intensityCoverage, out double peakCoverage, ICachedAndromedaScore cachedAndromedaScore)
        {
            var nspec = specMasses.Length;
            var nmasses = masses.Length;
            // The query arrays must all be as long as masses, and the spectrum arrays as long as
            // specMasses. On any mismatch the method returns 0 with empty outputs instead of
            // throwing. left and right are not checked here.
            if ((annotations.Length != nmasses) || (dependent.Length != nmasses) || (specIntensities.Length != nspec) ||
                (specTopx.Length != nspec))
            {
                annotOut = new PeakAnnotation[0];
                intensitiesOut = new double[0];
                massDiffsOut = new double[0];
                matchedMassesOut = new double[0];
                intensityCoverage = 0;
                peakCoverage = 0;
                return 0;
            }
            int n;
            var matches = CountMatchesQSafe(args, nmasses, masses, annotations, dependent, left, right, nspec, specMasses, specIntensities,
                                            specTopx, out n, out annotOut, out intensitiesOut, out massDiffsOut, out matchedMassesOut, topx,
                                            out intensityCoverage, out peakCoverage);
            // n is the number of query masses that were tried and matches holds one rounded
            // weighted count per top-x bin. In both cache classes in this document, ScoreFunc
            // returns the best bin score allowed for this precursor mass, and never less than 0.
            return cachedAndromedaScore.ScoreFunc(n, matches, mass);
        }

        /// <summary>
        /// Fast twin of ScoreQSafe: same length checks and scoring, with only annotations returned.
        /// </summary>
        private static double ScoreQSafeFast(ScoreArgs args, double[] masses, PeakAnnotation[] annotations, short[] dependent, short[] left, short[] right,
                                            double[] specMasses, float[] specIntensities, int[] specTopx, out PeakAnnotation[] annotOut,
                                            double mass, ICachedAndromedaScore cachedAndromedaScore)
        {
            var nspec = specMasses.Length;
            var nmasses = masses.Length;
            if ((annotations.Length != nmasses) || (dependent.Length != nmasses) || (specIntensities.Length != nspec) ||
                (specTopx.Length != nspec))
            {
                annotOut = new PeakAnnotation[0];
                return 0;
            }
            int n;
            var matches = CountMatchesQSafeFast(args, nmasses, masses, annotations, dependent, left, right, nspec, specMasses,
                                          specTopx, out n, out annotOut);
            return cachedAndromedaScore.ScoreFunc(n, matches, mass);
        }

        /// <summary>
        /// Walks the query masses in order, matches each eligible one to a spectrum peak, and
        /// records annotation rows and coverage. It then weights each matched peak into the top-x
        /// bins; the returned array has length topx, and bin i holds the rounded sum for top-x
        /// level i+1.
        /// </summary>
        private static int[] CountMatchesQSafe(ScoreArgs args, int nmasses, double[] massesArray, PeakAnnotation[] annotArray, short[] dependentArray, short[] left, short[] right,
                                               int nspec, double[] specMasses, float[] specIntensities,
                                               int[] specTopx, out int n, out PeakAnnotation[] annotOut,
                                               out double[] intensitiesOut, out double[] massDiffsOut, out double[] matchedMassesOut,
                                               int topx, out double intensityCoverage, out double peakCoverage)
        {
            // An empty or null spectrum gives n = 0 and an all-zero bin array of length topx, so
            // the score function sees no trials and no matches.
            if ((specMasses == null) || (nspec == 0))
            {
                n = 0;
                annotOut = new PeakAnnotation[0];
                intensitiesOut = new double[0];
                massDiffsOut = new double[0];
                matchedMassesOut = new double[0];
                intensityCoverage = 0;
                peakCoverage = 0;
                return new int[topx];
            }
            // connection[p] collects the indices of every query mass matched to spectrum peak p.
            // It stays null for unmatched peaks and is only read for peaks flagged in matchedMs.
            var connection = new HashSet<short>[nspec];

            // The range test below treats the first and last entries as the spectrum bounds, so
            // specMasses must be sorted ascending.
            var minMass = specMasses[0];
            var maxMass = specMasses[nspec - 1];
            n = 0;
            var scores = new int[topx];
            var annotN = 0;
            annotOut = new PeakAnnotation[nmasses];
            intensitiesOut = new double[nmasses];
            massDiffsOut = new double[nmasses];
            matchedMassesOut = new double[nmasses];
            // eliminated[i] marks query i as matched; it drives the dependency skip below and is
            // passed to IsConnected.
            var eliminated = new bool[nmasses];
            var intensScores = new double[scores.Length];
            // matchedMs makes sure each spectrum peak enters the coverage sums and the bin
            // weighting only once, however many query masses hit it.
            var matchedMs = new bool[nspec];
            double int1 = 0, int2 = 0;
            for (var i = 0; i < nmasses; i++)
            {
                // A query with a dependency index is tried only if the mass it depends on has
                // already matched in this loop. The loop visits queries in array order, so a
                // dependency at a later index has never been marked yet, and the dependent is
                // always skipped.
                if ((dependentArray != null) && (dependentArray[i] >= 0) && !eliminated[dependentArray[i]])
                {
                    continue;
                }
                // n counts every query that passed the dependency check, including ones that then
                // fall outside the spectrum or miss the window, so misses still enter the trial
                // count given to ScoreFunc.
                n++;
                var queryMass = massesArray[i];
                // The window is taken from args. In ppm mode it scales with the query mass, for
                // example 20 ppm at 1000 gives 1000 × 20 × 1e-6 = 0.02; otherwise args.tolerance
                // is an absolute width.
                var tol = args.isPpm ? args.tolerance * queryMass * 1e-6 : args.tolerance;
                // Queries more than one window beyond either end of the spectrum are dropped
                // before any peak lookup; they still count in n.
                if ((queryMass <= minMass - tol) || (queryMass >= maxMass + tol))
                {
                    continue;
                }
                var mi = AndromedaScore.ClosestIndexM(specMasses, nspec, queryMass);
                var annot = annotArray[i];
                //needed since closest index might be outside of tolerance window
                var diff = Math.Abs(queryMass - specMasses[mi]);
                // The match test is strict: a difference exactly equal to tol is not a match.
                if (diff < tol)
                {
                    // A peak hit by several query masses adds its intensity and its count to the
                    // coverage sums only the first time.
                    if (!matchedMs[mi])
                    {
                        int1 += specIntensities[mi];
                        int2++;
                        matchedMs[mi] = true;
                    }
                    // Each matched query gets its own output row, so one peak can appear in
                    // several rows with different annotations. The mass difference is signed,
                    // query minus peak.
                    annotOut[annotN] = annot;
                    intensitiesOut[annotN] = specIntensities[mi];
                    massDiffsOut[annotN] = queryMass - specMasses[mi];
                    matchedMassesOut[annotN] = specMasses[mi];
                    annotN++;
                    eliminated[i] = true;
                    // The set for a peak is created lazily on its first match.
                    if (connection[mi] == null)
                    {
                        connection[mi]=new HashSet<short>();
                    }
                    connection[mi].Add((short)i);
                }
            }
            // The outputs were sized for the worst case of every query matching; they are cut down
            // to the annotN rows actually filled.
            Array.Resize(ref annotOut, annotN);
            Array.Resize(ref intensitiesOut, annotN);
            Array.Resize(ref massDiffsOut, annotN);
            Array.Resize(ref matchedMassesOut, annotN);
            // Fraction of total spectrum intensity that was matched; for example, matched peaks
            // summing to 300 out of 1200 give 0.25.
            intensityCoverage = int1 / AndromedaScorePositioning.SumSafe(specIntensities);
            // int2 is a double, so this divides in floating point: 3 matched peaks out of 12 give
            // 0.25.
            peakCoverage = int2 / nspec;
            for (var spec = 0; spec < nspec; spec++)
            {
                if (matchedMs[spec])
                {
                    // The value IsConnected returns for this peak's matched queries picks the
                    // weight. 0 maps to connectedScore0, 1 to connectedScore1, and any other value
                    // to connectedScore2.
                    var cn = AndromedaScoreConnected.IsConnected(connection[spec], left ,right, eliminated);
                    // A peak counts in every bin from its rank specTopx[spec] up to topx-1. With
                    // topx 10, a peak of rank 3 adds to bins 3 through 9, and a rank of 10 or more
                    // adds nothing.
                    for (var i = specTopx[spec]; i < topx; i++)
                    {
                        switch (cn)
                        {
                            case 0:
                                intensScores[i] += args.connectedScore0;
                                break;
                            case 1:
                                intensScores[i] += args.connectedScore1;
                                break;
                            default:
                                intensScores[i] += args.connectedScore2;
                                break;
                        }
                    }
                }
            }

            for (int i = 0; i < topx; i++)
            {
                // Weights are summed as doubles and rounded once per bin. Math.Round's default
                // rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
                scores[i] = (int) Math.Round(intensScores[i]);
            }
            return scores;
        }

        /// <summary>
        /// Same dependency rule, window test and bin weighting as CountMatchesQSafe, but the bin
        /// count comes from args.topx and no intensities, mass errors or coverage are collected.
        /// </summary>
        private static int[] CountMatchesQSafeFast(ScoreArgs args, int nmasses, double[] massesArray, PeakAnnotation[] annotArray, short[] dependentArray, short[] left, short[] right,
                                               int nspec, double[] specMasses,
                                               int[] specTopx, out int n, out PeakAnnotation[] annotOut)
        {
            // An empty or null spectrum gives n = 0 and an all-zero array of length args.topx.
            if ((specMasses == null) || (nspec == 0))
            {
                n = 0;
                annotOut = new PeakAnnotation[0];
                return new int[args.topx];
            }
            var connection = new HashSet<short>[nspec];

            var minMass = specMasses[0];
            var maxMass = specMasses[nspec - 1];
            n = 0;
            var scores = new int[args.topx];
            var annotN = 0;
            annotOut = new PeakAnnotation[nmasses];
            var eliminated = new bool[nmasses];
            var intensScores = new double[scores.Length];
            var matchedMs = new bool[nspec];
            for (var i = 0; i < nmasses; i++)
            {
                if ((dependentArray != null) && (dependentArray[i] >= 0) && !eliminated[dependentArray[i]])
                {
                    continue;
                }
                n++;
                var queryMass = massesArray[i];
                var tol = args.isPpm ? args.tolerance * queryMass * 1e-6 : args.tolerance;
                if ((queryMass <= minMass - tol) || (queryMass >= maxMass + tol))
                {
                    continue;
                }
                var mi = AndromedaScore.ClosestIndexM(specMasses, nspec, queryMass);
                var annot = annotArray[i];
                //needed since closest index might be outside of tolerance window
                var diff = Math.Abs(queryMass - specMasses[mi]);
                if (diff < tol)
                {
                    // Only the flag is set here, since this variant computes no coverage.
                    if (!matchedMs[mi])
                    {
                        matchedMs[mi] = true;
                    }
                    annotOut[annotN] = annot;
                    annotN++;
                    eliminated[i] = true;
                    if (connection[mi] == null)
                    {
                        connection[mi]=new HashSet<short>();
                    }
                    connection[mi].Add((short)i);
                }
            }
            Array.Resize(ref annotOut, annotN);
            for (var spec = 0; spec < nspec; spec++)
            {
                if (matchedMs[spec])
                {
                    var cn = AndromedaScoreConnected.IsConnected(connection[spec], left ,right, eliminated);
                    // Bins run from the peak's rank up to args.topx - 1, exactly as in the full
                    // variant.
                    for (var i = specTopx[spec]; i < args.topx; i++)
                    {
                        switch (cn)
                        {
                            case 0:
                                intensScores[i] += args.connectedScore0;
                                break;
                            case 1:
                                intensScores[i] += args.connectedScore1;
                                break;
                            default:
                                intensScores[i] += args.connectedScore2;
                                break;
                        }
                    }
                }
            }

            for (int i = 0; i < args.topx; i++)
            {
                scores[i] = (int) Math.Round(intensScores[i]);
            }
            return scores;
        }
    }
}
