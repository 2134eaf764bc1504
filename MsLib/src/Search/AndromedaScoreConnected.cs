/*
 * Scores a peptide candidate against a spectrum's peak list with a binomial score, in which each
 * matched peak is weighted by how many of its neighbouring fragments also matched. The two entry
 * points get the theoretical fragment masses from a shared cache or build them (through the given
 * fragmentation type, or for ETD ion series), may add internal fragment masses, and hand
 * everything to ScoreQSearchEngineM. That method fills n with trial counts and k with weighted
 * success counts, one row per intensity-rank cutoff and one column per top-x window size.
 * ScoreFuncM then scores every row and keeps the best. The caller's n, k and used buffers are
 * overwritten on each call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Param;
using BaseLibS.Util;
using MsLib.Analyzer;
using MsLib.Fragment;
using MsLib.Predict.Rank;
using MsLib.Search.Score;
using MsLib.Annot;
using BaseLibS.Graph;

namespace MsLib.Search
{
    public static class AndromedaScoreConnected
    {
        /// <summary>
        /// One lock shared by both entry points, so each cache lookup, and on a miss the full
        /// fragment computation and insert, runs on one thread at a time.
        /// </summary>
        private static readonly object locker = new object();

        /// <summary>
        /// Gets the fragment mass list with its dependent, rank and left/right neighbour arrays,
        /// from the cache when one is given, then scores it; internal fragment masses are
        /// recomputed on every call and never cached.
        /// </summary>
        internal unsafe static double ScoreSearchEngineRemainingImpl(ScoreArgs args,
            RankPredictionModel ipm, int nspec, double* specMasses,
            int* specTopx, bool* used, float* n, int nlen, float* k,
            int klen, string sequence, long peptideIndex,
            PeptideModificationInfo fixedMods, int charge, PeptideModificationState varMods,
            FragmentationType fragType, ICache<MassListKey, MassListValue> massListCache,
            double mass, double[] fixedMasses, char[] fixedMassesAas,
            Modification fixedNtermMod, Modification fixedCtermMod,
            bool[] bins, int nbins, double f,
            Dictionary<ushort, Modification2> specialMods, bool neutralLoss, bool secondLoss,
            bool cacheBinInds, double topxWindow, int[] topIntens,
            bool internalFragments, float internalFragmentWeight, HashSet<char> internalFragmentAas,
            MsmsMassAnalyzer ma)
        {
            short[] dependent;
            short[] ranks;
            short[] left;
            short[] right;
            double[] masses;
            int[] binInds;
            int nmasses;
            if (massListCache != null)
            {
                // The key holds everything that changes the generated list, including whether a
                // non-empty rank model produced the ranks, so lists built with and without rank
                // prediction do not mix.
                var key = new MassListKeyCid(peptideIndex, varMods, args.higherCharges, neutralLoss,
                    secondLoss, fixedMassesAas, charge,
                    ipm != null && !(ipm is EmptyRankPredictionModel));
                lock (locker)
                {
                    if (massListCache.ContainsKey(key))
                    {
                        MassListValue massListValue = massListCache[key];
                        dependent = massListValue.Dependent;
                        ranks = massListValue.Ranks;
                        masses = massListValue.Masses;
                        nmasses = massListValue.MassesLen;
                        left = massListValue.Left;
                        right = massListValue.Right;
                        // Bin indices depend on f, so unless they were stored with the entry they
                        // are recomputed for this call.
                        binInds = cacheBinInds
                            ? massListValue.BinInds
                            : MassListValue.CalcBinInds(args, masses, nmasses, f);
                    }
                    else
                    {
                        nmasses = fragType.GetQueryMassesNoAnnot(args, ipm, sequence, fixedMods, varMods,
                            fragType, charge, true, neutralLoss, secondLoss, fixedMasses,
                            fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods,
                            out masses, out dependent,
                            out ranks,
                            out left,
                            out right, ma);
                        // Bin indices are passed as null here and attached only when cacheBinInds
                        // is set.
                        MassListValue massListValue = new MassListValue(masses, nmasses, null,
                            dependent, ranks, left, right);
                        binInds = MassListValue.CalcBinInds(args, masses, nmasses, f);
                        if (cacheBinInds)
                        {
                            massListValue.BinInds = binInds;
                        }
                        massListCache.Add(key, massListValue);
                    }
                }
            }
            else
            {
                nmasses = fragType.GetQueryMassesNoAnnot(args, ipm, sequence, fixedMods, varMods, fragType,
                    charge, true, neutralLoss, secondLoss, fixedMasses, fixedMassesAas,
                    fixedNtermMod, fixedCtermMod, specialMods, out masses, out dependent, out ranks,
                    out left, out right, ma);
                binInds = MassListValue.CalcBinInds(args, masses, nmasses, f);
            }
            double[] internalFragmentMasses = null;
            if (internalFragments)
            {
                int[] starts;
                int[] ends;
                // The start and end arrays are not used; only the masses go into scoring.
                internalFragmentMasses = fragType.GetInternalFragmentMasses(sequence, internalFragmentAas,
                    (int) FragSer.bMinusH2O, fixedMods, varMods, fixedMasses, fixedMassesAas,
                    fixedNtermMod, fixedCtermMod, specialMods, out starts, out ends);
            }
            return ScoreQSearchEngineM(args, nmasses, masses, dependent, ranks, left, right, nspec, specMasses,
                specTopx, used, n, nlen, k, klen, mass, bins, nbins, binInds, topxWindow,
                topIntens, internalFragmentMasses, internalFragmentWeight);
        }

        /// <summary>
        /// ETD counterpart of ScoreSearchEngineRemainingImpl with the same cache-or-build flow,
        /// differing in how the mass list is generated and keyed.
        /// </summary>
        internal unsafe static double ScoreSearchEngineEtd(ScoreArgs args,
            RankPredictionModel ipm, int nspec, double* specMasses,
            int* specTopx, bool* used, float* n, int nlen, float* k,
            int klen, string sequence, long peptideIndex, PeptideModificationInfo fixedMods,
            int charge, PeptideModificationState varMods,
            ICache<MassListKey, MassListValue> massListCache, double mass,
            double[] fixedMasses, char[] fixedMassesAas,
            Modification fixedNtermMod, Modification fixedCtermMod,
            bool[] bins, int nbins, double f,
            EtdSeriesType type, Dictionary<ushort, Modification2> specialMods,
            bool cacheBinInds, double topxWindow, int[] topIntens,
            bool internalFragments, float internalFragmentWeight, HashSet<char> internalFragmentAas,
            MsmsMassAnalyzer ma)
        {
            short[] dependent;
            short[] ranks;
            short[] left;
            short[] right;
            double[] masses;
            int[] binInds;
            int nmasses;
            if (massListCache != null)
            {
                // The key carries the ETD series type but no loss flags, because the list built
                // below always has both loss options off.
                var key = new MassListKeyEtd(peptideIndex, varMods, args.higherCharges,
                    fixedMassesAas, charge, ipm != null && !(ipm is EmptyRankPredictionModel), type);
                lock (locker)
                {
                    if (massListCache.ContainsKey(key))
                    {
                        MassListValue massListValue = massListCache[key];
                        dependent = massListValue.Dependent;
                        ranks = massListValue.Ranks;
                        left = massListValue.Left;
                        right = massListValue.Right;
                        masses = massListValue.Masses;
                        nmasses = massListValue.MassesLen;
                        binInds = cacheBinInds
                            ? massListValue.BinInds
                            : MassListValue.CalcBinInds(args, masses, nmasses, f);
                    }
                    else
                    {
                        // The two false arguments turn off the two loss options for ETD lists.
                        nmasses = FragmentationTypeEtd.GetQueryMassesNoAnnot(args, ipm, sequence,
                            null, null, null, null,
                            fixedMods, varMods,
                            FragmentationType.etd, charge, out masses, out dependent, out ranks,
                            true, out left, out right, false,
                            false, fixedMasses,
                            fixedMassesAas, fixedNtermMod, fixedCtermMod, type, specialMods, ma);
                        MassListValue massListValue = new MassListValue(masses, nmasses, null,
                            dependent, ranks, left, right);
                        binInds = MassListValue.CalcBinInds(args, masses, nmasses, f);
                        if (cacheBinInds)
                        {
                            massListValue.BinInds = binInds;
                        }
                        massListCache.Add(key, massListValue);
                    }
                }
            }
            else
            {
                // Same generation as the cache miss above, without storing the result.
                nmasses = FragmentationTypeEtd.GetQueryMassesNoAnnot(args, ipm, sequence,
                    null, null, null, null, fixedMods, varMods,
                    FragmentationType.etd, charge, out masses, out dependent, out ranks,
                    true, out left,
                    out right, false, false,
                    fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type, specialMods, ma);
                binInds = MassListValue.CalcBinInds(args, masses, nmasses, f);
            }
            double[] internalFragmentMasses = null;
            if (internalFragments)
            {
                int[] starts;
                int[] ends;
                // Internal fragments use the bMinusH2O series code, as in the other entry point.
                internalFragmentMasses = FragmentationType.etd.GetInternalFragmentMasses(sequence,
                    internalFragmentAas,
                    (int) FragSer.bMinusH2O, fixedMods, varMods, fixedMasses, fixedMassesAas,
                    fixedNtermMod, fixedCtermMod, specialMods, out starts, out ends);
            }
            double score = ScoreQSearchEngineM(args, nmasses, masses, dependent, ranks, left, right, nspec, specMasses, specTopx, used, n, nlen, k,
                klen, mass, bins, nbins, binInds, topxWindow, topIntens, internalFragmentMasses, internalFragmentWeight);
            return score;
        }

        internal unsafe static double ScoreQSearchEngineM(ScoreArgs args, int nmasses, double[] masses,
            short[] dependent, short[] ranks, short[] left, short[] right,
            int nspec, double* specMasses, int* specTopx, bool* used, float* n, int nlen, float* k,
            int klen, double mass, bool[] bins, int nbins, int[] binInds, double topxWindow,
            int[] topIntens, double[] internalFragmentMasses = null, float internalFragmentWeight = 0)
        {
            // Fills n, k and used first; the scoring step below reads only n and k.
            CountMatchesQSearchEngineM(args, nmasses, masses, dependent, ranks, left, right, nspec, specMasses,
                specTopx, n, k, klen, used, bins, nbins, binInds,
                topIntens, internalFragmentMasses, internalFragmentWeight);
            return ScoreFuncM(args, n, nlen, k, mass, topxWindow);
        }

        /// <summary>
        /// Row 0 of n and k counts all fragments and row i counts fragments under intensity cutoff
        /// i, so the result is the best score over all cutoffs.
        /// </summary>
        internal unsafe static double ScoreFuncM(ScoreArgs args, float* n, int nlen, float* k, double mass,
            double topxWindow)
        {
            int topIntLen = nlen;
            double score = ScoreFuncM(n, k, args.topx, mass, topxWindow, 0);
            if (topIntLen == 1)
            {
                return score;
            }
            for (int i = 1; i < topIntLen; i++)
            {
                double newscore = ScoreFuncM(n, k, args.topx, mass, topxWindow, i);
                if (newscore > score)
                {
                    score = newscore;
                }
            }
            return score;
        }

        /// <summary>
        /// Tries every top-x window size from topx down to the mass-dependent minimum and keeps the
        /// highest score. Because score starts at 0, the result is never negative.
        /// </summary>
        internal static unsafe double ScoreFuncM(float* n, float* k, int topx, double mass, double topxWindow,
            int ind)
        {
            double score = 0;
            // If GetMinTopx(mass) is larger than topx, lowerBound is topx - 1 and only the largest
            // window is tried.
            int lowerBound = Math.Min(
                AndromedaScorePositioning.GetMinTopx(mass) - 1, topx - 1);
            for (int kit = topx - 1; kit >= lowerBound; kit--)
            {
                // k is laid out row by row, topx entries per row, so entry kit of row ind sits at
                // ind * topx + kit and stands for a window of kit + 1 peaks.
                double score2 = ScoreFuncImpl(n[ind], k[ind * topx + kit], kit + 1, topxWindow);
                if (score2 > score)
                {
                    score = score2;
                }
            }
            return score;
        }

        /// <summary>
        /// Returns -10·log10 of the binomial tail P(X ≥ k) for n trials with success probability p,
        /// where p is capped at 0.5. For example, topx 8 and window 100 give p = 0.08, while topx 8
        /// and window 10 would give 0.8, which becomes 0.5.
        /// </summary>
        internal static double ScoreFuncImpl(float n, float k, int topx, double topxWindow)
        {
            double p = Math.Min(topx / topxWindow, 0.5);
            double lnp = Math.Log(p);
            double lnq = Math.Log(1 - p);
            double score2 = 0;
            // k can be fractional because of connection and internal-fragment weights. With k =
            // 2.5, the sum runs from 3 to n and adds 0.5 times the term at 2.5 below; for a whole
            // k, that extra term is zero.
            int start = (int) Math.Ceiling(k);
            for (int ki = start; ki <= n; ki++)
            {
                score2 += Math.Exp(-AndromedaScoreFunction.LnProb(n, ki, lnp, lnq));
            }
            score2 += (start - k) * Math.Exp(-AndromedaScoreFunction.LnProb(n, k, lnp, lnq));
            score2 = -Math.Log(score2);
            return 10 * score2 / AndromedaScoreFunction.log10;
        }

        /// <summary>
        /// Counts trials and matches for one candidate. A peak matched by several fragments adds to
        /// k once, but each fragment still adds to n.
        /// </summary>
        private static unsafe void CountMatchesQSearchEngineM(
            ScoreArgs args, int nmasses, double[] masses, short[] dependent, short[] ranks,
            short[] left, short[] right, int nspec, double* specMasses,
            int* specTopx, float* n, float* k, int klen, bool* used, bool[] bins, int nbins,
            int[] binInds, int[] topIntens,
            double[] internalFragmentMasses, float internalFragmentWeight)
        {
            // With no cutoffs, only row 0 of n and k is used.
            int topIntLen = topIntens != null ? topIntens.Length : 0;
            for (int i = 0; i < klen; i++)
            {
                k[i] = 0;
            }
            // For each spectrum peak, the set of fragment indices matched to it. It stays null for
            // unmatched peaks.
            HashSet<short>[] matchedInds = new HashSet<short>[nspec];
            bool[] ms1Matched = new bool[nmasses];
            for (int i = 0; i < nspec; i++)
            {
                used[i] = false;
            }
            for (int j = 0; j < topIntLen + 1; j++)
            {
                n[j] = 0;
            }
            // With no peaks, the buffers stay zeroed and every score comes out as 0.
            if (specMasses == null || nspec == 0)
            {
                return;
            }
            for (int i = 0; i < nmasses; i++)
            {
                // A fragment whose parent (dependent index) has not matched is skipped entirely
                // and not counted as a trial. Because ms1Matched is filled in list order, a parent
                // must come before its dependents to enable them.
                if (dependent != null && dependent[i] >= 0 && !ms1Matched[dependent[i]])
                {
                    continue;
                }
                // Every fragment that passes the dependency check counts as a trial, even if it
                // later fails the bin or tolerance test.
                n[0]++;
                for (int j = 0; j < topIntLen; j++)
                {
                    if (ranks[i] < topIntens[j])
                    {
                        n[j + 1]++;
                    }
                }
                double mass = masses[i];
                int bin = binInds[i];

                // Bins at or beyond nbins, and bins marked false, are skipped; a negative bin
                // index passes on to the mass check.
                if (bin >= nbins ||
                    (bin >= 0 && (bin < nbins) && !bins[bin]))
                {
                    continue;
                }
                int index = AndromedaScore.ClosestIndexM(specMasses, nspec, mass);
                if (index < 0)
                {
                    continue;
                }
                double diff = Math.Abs(mass - specMasses[index]);
                // With ppm tolerance, 20 ppm at mass 1000 gives 1000 × 20 × 1e-6 = 0.02. A
                // difference equal to the tolerance is not a match.
                double tolerance = args.isPpm ? args.tolerance * mass * 0.000001 : args.tolerance;
                if (diff >= tolerance)
                {
                    continue;
                }
                // used marks peaks already explained, which keeps internal fragments below from
                // claiming them again.
                used[index] = true;
                ms1Matched[i] = true;
                if (matchedInds[index] == null)
                {
                    matchedInds[index] = new HashSet<short>();
                }
                matchedInds[index].Add((short) i);
            }
            for (int i = 0; i < nspec; i++)
            {
                if (used[i])
                {
                    // 0, 1 or 2: the most matched neighbours found for any fragment on this peak.
                    int connected = IsConnected(matchedInds[i], left, right, ms1Matched);
                    // The peak takes the best (lowest) rank among its fragments. This is only
                    // computed when cutoffs exist, because ranks may not be needed otherwise.
                    int minRank = topIntLen > 0 ? matchedInds[i].Min(ii => (int) ranks[ii]) : 0;
                    // A peak with top-x rank r counts for every window size larger than r. For
                    // example, specTopx 3 with topx 8 adds to columns 3 through 7, which are
                    // window sizes 4 through 8.
                    for (int r = specTopx[i]; r < args.topx; r++)
                    {
                        float connectedScore = Cscore(connected, args.connectedScore0, args.connectedScore1,
                            args.connectedScore2);
                        k[r] += connectedScore;
                        for (int j = 0; j < topIntLen; j++)
                        {
                            // The peak uses the best rank among the fragments matched to it.
                            if (minRank < topIntens[j])
                            {
                                k[(j + 1) * args.topx + r] += connectedScore;
                            }
                        }
                    }
                }
            }
            // Each internal fragment adds its weight as a trial to every row, whether or not it
            // matches.
            if (internalFragmentMasses != null && internalFragmentMasses.Length > 0)
            {
                foreach (double m in internalFragmentMasses)
                {
                    n[0] += internalFragmentWeight;
                    for (int j = 0; j < topIntLen; j++)
                    {
                        n[j + 1] += internalFragmentWeight;
                    }
                    int index = AndromedaScore.ClosestIndexM(specMasses, nspec, m);
                    if (index < 0)
                    {
                        continue;
                    }
                    double diff = Math.Abs(m - specMasses[index]);
                    double tolerance = args.isPpm ? args.tolerance * m * 0.000001 : args.tolerance;
                    // Internal fragments can match only peaks not already used. They add to all
                    // cutoff rows because they carry no rank.
                    if (!used[index] && diff < tolerance)
                    {
                        used[index] = true;
                        for (int r = specTopx[index]; r < args.topx; r++)
                        {
                            k[r] += internalFragmentWeight;
                            for (int j = 0; j < topIntLen; j++)
                            {
                                k[(j + 1) * args.topx + r] += internalFragmentWeight;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps the neighbour count to its configured weight; any count above 1 uses
        /// connectedScore2.
        /// </summary>
        private static float Cscore(int connected, float connectedScore0, float connectedScore1,
            float connectedScore2)
        {
            switch (connected)
            {
                case 0:
                    return connectedScore0;
                case 1:
                    return connectedScore1;
                default:
                    return connectedScore2;
            }
        }

        /// <summary>
        /// Takes the highest neighbour count over the fragments matched to one peak. If anything
        /// throws while checking, the result is 0.
        /// </summary>
        internal static int IsConnected(HashSet<short> s, short[] left, short[] right, bool[] matched)
        {
            try
            {
                {
                    int lcIntensityFlag = 0;
                    foreach (short ii in s)
                    {
                        lcIntensityFlag = Math.Max(IsConnected(left[ii], right[ii], matched),
                            lcIntensityFlag);
                    }
                    return lcIntensityFlag;
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }

        /// <summary>
        /// Counts how many of a fragment's two neighbours matched, from 0 to 2; a negative index
        /// means that neighbour does not exist.
        /// </summary>
        internal static int IsConnected(short left, short right, bool[] matched)
        {
            int lcIntensityFlag = 0;
            {
                if (left >= 0)
                {
                    if (matched[left])
                    {
                        lcIntensityFlag++;
                    }
                }

                if (right >= 0)
                {
                    if (matched[right])
                    {
                        lcIntensityFlag++;
                    }
                }

                return lcIntensityFlag;
            }
        }
    }
}
