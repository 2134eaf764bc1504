/*
 * Scores candidate peptides, single or cross-linked pairs, against one MS/MS spectrum and returns
 * the best-ranked candidates with their modification states and protein context. GetBestN prepares
 * spectrum-side data (a per-peak topx value and a mass bin map), rebuilds each candidate's
 * modifications, rejects candidates whose amino acid counts or modification totals do not fit, and
 * hands the rest to CalcScores, optionally across threads. For a single peptide,
 * CalcAndromedaScore enumerates placements of the variable modifications and, for each placement,
 * dispatches by fragmentation type to build theoretical fragment masses, count matches against the
 * spectrum and turn the counts into a score. Fragment lists can be shared through a mass list
 * cache guarded by one static lock. Results are sorted, cut to n entries, given protein names and
 * a mutation penalty; the label helpers expand modified peptides into every combination of label
 * and dependent modifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Num;
using BaseLibS.Util;
using MsLib.Analyzer;
using MsLib.Annot;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Fragment;
using MsLib.Predict.Rank;
using MsLib.Search.Crosslink;

namespace MsLib.Search
{
    public static class AndromedaScore
    {
        /// <summary>
        /// Absolute tolerance used by SameMass: two masses count as equal only when they differ by
        /// less than 1e-10, so in practice only identical or rounding-level values match.
        /// </summary>
        internal const double massMatchTol = 1e-10;

        /// <summary>
        /// Single static lock shared by every thread and by both the CID-style and the ETD
        /// mass-list lookups. The whole lookup, fragment generation and insertion for a cache miss
        /// happen while it is held, so two threads cannot both miss and insert the same key at
        /// once, at the cost of serialising fragment mass generation.
        /// </summary>
        private static readonly object locker = new object();

        /// <summary>
        /// Returns the highest score over all placements of the variable modifications on the
        /// sequence, and the placement that reached it in outMods. specMasses1 and specTopx1 are
        /// indexed per spectrum peak and must be aligned; specMasses1 feeds a binary search, so it
        /// must be sorted ascending. If the placement list is empty the result is double.MinValue
        /// with outMods null.
        /// </summary>
        public static unsafe double CalcAndromedaScore(ScoreArgs args, RankPredictionModel ipm, ICachedAndromedaScore cachedAndromedaScore, string sequence, long peptideIndex, Modification2[] fixedMods, Modification2[] variableMods, int[] modCount, double[] specMasses1, int[] specTopx1, int charge, out PeptideModificationState outMods, FragmentationType fragType, ICache<MassListKey, MassListValue> massListCache, double precursorMass, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, double f, bool cacheBinInds, bool etdIncludeB, int[] topIntens, bool internalFragments, float internalFragmentWeight, HashSet<char> internalFragmentAas, MsmsMassAnalyzer ma)
        {
            // Modifications whose index lies past the standard table are gathered by index so
            // fragment mass generation can resolve them; fixed and variable ones share one
            // dictionary, so an index present in both lists would make Dictionary.Add throw.
            Dictionary<ushort, Modification2> specialMods = GetSpecialMods(ArrayUtils.Concat(fixedMods, variableMods));
            // Fixed modifications are resolved against the sequence once and reused for every
            // placement below.
            PeptideModificationInfo fixedMods1 = new PeptideModificationInfo(fixedMods, sequence, false, false);
            // hasSecondNeutralLoss only matters when hasNeutralLosses is true; the remaining-type
            // scorer tests them in that order.
            bool hasNeutralLosses = AndromedaScorePositioning.HasNeutralLosses(variableMods, modCount, out bool hasSecondNeutralLoss);
            // Placements are capped by args.ncombinations; the incomplete flag reports truncation,
            // and the best score is taken over whatever placements remain.
            PeptideModificationState[] oModArrays = ApplyVariableModificationsFixedNumbers(sequence, variableMods, modCount, out bool incomplete, args.ncombinations);
            double maxScore = double.MinValue;
            PeptideModificationState maxMods = null;
            int nspec = specMasses1.Length;
            int nbins = bins.Length;
            bool[] used = new bool[nspec];
            // topIntens lists rank cutoffs; each adds one extra row of counters restricted to
            // theoretical masses whose predicted rank lies below that cutoff, while row 0 counts
            // every considered mass.
            int topIntensLength = topIntens != null ? topIntens.Length : 0;
            // n1 holds match counts as (topIntensLength + 1) rows of args.topx columns; with two
            // cutoffs and topx 12 that is 36 floats. n2 holds one count of considered theoretical
            // masses per row, 3 floats in that example. n2 is passed below as the n argument and
            // n1 as k.
            int nlen1 = (topIntensLength + 1) * args.topx;
            float[] n1 = new float[nlen1];
            int nlen2 = topIntensLength + 1;
            float[] n2 = new float[nlen2];
            // Pinning keeps the scratch arrays at fixed addresses while raw pointers to them
            // travel through the scoring chain. The same buffers are reused for every placement
            // and pass, which works because CountMatchesQSearchEngineM zeroes them at the start of
            // every count.
            fixed (bool* used2 = used)
            {
                fixed (float* n1Ptr = n1, n2Ptr = n2)
                {
                    fixed (double* specMasses2 = specMasses1)
                    {
                        fixed (int* specTopx2 = specTopx1)
                        {
                            foreach (PeptideModificationState modArray in oModArrays)
                            {
                                // precursorMass travels on as mass and ends up choosing the lower
                                // topx bound in ScoreFuncM.
                                double score = ScoreSearchEngine(args, ipm, nspec, specMasses2, specTopx2, used2, n2Ptr, nlen2, n1Ptr, nlen1, sequence, peptideIndex, fixedMods1, charge, modArray,
                                    fragType, hasNeutralLosses, hasSecondNeutralLoss, massListCache, precursorMass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins,
                                    nbins, f, specialMods, cacheBinInds, etdIncludeB, cachedAndromedaScore, topIntens, internalFragments, internalFragmentWeight, internalFragmentAas, ma);
                                // Strictly greater, so among equal scores the earliest placement
                                // in oModArrays is reported.
                                if (score > maxScore)
                                {
                                    maxScore = score;
                                    maxMods = modArray;
                                }
                            }
                        }
                    }
                }
            }
            outMods = maxMods;
            return maxScore;
        }

        /// <summary>
        /// Fixed penalty that GetBestN subtracts from results flagged as mutated before re-sorting,
        /// so a mutated result must outscore a non-mutated one by more than 0.1 to rank above it.
        /// </summary>
        internal static double GetDeltaScoreMut()
        {
            return 0.1;
        }

        /// <summary>
        /// ETD series variants tried when B ions are not requested; each is scored and the maximum
        /// kept, so the order here only affects the index used by GetEtdSeriesTypeAt.
        /// </summary>
        internal static EtdSeriesType[] etdSeriesTypes = new EtdSeriesType[]
        {
            EtdSeriesType.Restricted,
            EtdSeriesType.RestrictedPlusY,
            EtdSeriesType.Complete,
            EtdSeriesType.CompletePlusY
        };

        /// <summary>
        /// Extended list used when etdIncludeB is set: the same four variants plus the two Yb
        /// variants, six in total, each costing one more fragment list and scoring pass per
        /// placement.
        /// </summary>
        internal static EtdSeriesType[] etdSeriesTypesIncludeB = new EtdSeriesType[]
        {
            EtdSeriesType.Restricted,
            EtdSeriesType.RestrictedPlusY,
            EtdSeriesType.RestrictedPlusYb,
            EtdSeriesType.Complete,
            EtdSeriesType.CompletePlusY,
            EtdSeriesType.CompletePlusYb
        };

        /// <summary>
        /// Together with GetEtdSeriesTypeAt this lets callers loop over the active list by index;
        /// an index must stay below the count returned here for the same includeB value.
        /// </summary>
        internal static int GetEtdSeriesTypeCount(bool includeB)
        {
            return includeB ? etdSeriesTypesIncludeB.Length : etdSeriesTypes.Length;
        }

        internal static EtdSeriesType GetEtdSeriesTypeAt(bool includeB, int ind)
        {
            return includeB ? etdSeriesTypesIncludeB[ind] : etdSeriesTypes[ind];
        }
        
        /// <summary>
        /// Collects modifications whose Index is at or above the length of Tables.ModificationList,
        /// the ones GetMod cannot take from the standard table; an empty input gives an empty
        /// dictionary.
        /// </summary>
        public static Dictionary<ushort, Modification2> GetSpecialMods(Modification2[] m)
        {
            Dictionary<ushort, Modification2> dict = new Dictionary<ushort, Modification2>();
            foreach (Modification2 mod in m)
            {
                if (mod.Index >= Tables.ModificationList.Length)
                {
                    dict.Add(mod.Index, mod);
                }
            }
            return dict;
        }

        /// <summary>
        /// Builds every placement of the requested number of each variable modification, one
        /// modification type at a time, starting from a single unmodified state of the sequence's
        /// length. modifications and counts are parallel arrays. incomplete becomes true when any
        /// step truncated its own output or when the final list had to be thinned to limit.
        /// </summary>
        public static PeptideModificationState[] ApplyVariableModificationsFixedNumbers(string sequence, Modification2[] modifications, int[] counts, out bool incomplete, int limit)
        {
            incomplete = false;
            PeptideModificationState[] res = new PeptideModificationState[] { new PeptideModificationState(sequence.Length) };
            for (int i = 0; i < modifications.Length; i++)
            {
                bool tmpInc;
                // Each step may return up to max(1.5 * limit, 5000) states, so intermediate lists
                // can exceed the final limit: limit 1000 allows 5000, limit 10000 allows 15000.
                // The states from one step are the input of the next.
                res = AndromedaScorePositioning.ApplyVariableModificationFixedNumber(sequence, res, modifications[i], counts[i], out tmpInc, Math.Max((int)(1.5 * limit), 5000));
                if (tmpInc)
                {
                    incomplete = true;
                }
            }
            // Thinning keeps evenly spaced entries across the whole list rather than its first
            // limit entries, so placements from all parts of the enumeration stay represented.
            if (res.Length > limit) {
                res = ArrayUtils.SubArray(res, SubSample(res.Length, limit));
                incomplete = true;
            }
            return res;
        }

        
        /// <summary>
        /// Returns k indices spread evenly across 0 to n - 1, both ends included, by rounding i *
        /// (n - 1) / (k - 1). For n 10 and k 4 the step is 3, giving 0, 3, 6, 9; for n 11 and k 3
        /// it gives 0, 5, 10. The indices ascend, so the selected states keep their original order.
        /// </summary>
        internal static int[] SubSample(int n, int k)
        {
            int[] inds = new int[k];
            for (int i = 0; i < k; i++)
            {
                inds[i] = (int)Math.Round((n - 1.0) / (k - 1.0) * i);
            }
            return inds;
        }

        /// <summary>
        /// Dispatches one placement to the scorer for its fragmentation type: pure ETD, the hybrid
        /// EThcD and ETciD types, or everything else. n points to the per-row counts of considered
        /// masses and k to the row-by-topx match counts.
        /// </summary>
        private static unsafe double ScoreSearchEngine(ScoreArgs args, RankPredictionModel ipm, int nspec, double* specMasses, int* specTopx, bool* used, float* n, int nlen, float* k, int klen, string sequence, long peptideIndex, PeptideModificationInfo fixedMods, int charge, PeptideModificationState varMods, FragmentationType fragType, bool hasNeutralLosses, bool hasSecondNeutralLoss, ICache<MassListKey, MassListValue> massListCache, double mass, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, int nbins, double f, Dictionary<ushort, Modification2> specialMods, bool cacheBinInds, bool etdIncludeB, ICachedAndromedaScore cachedAndromedaScore, int[] topIntens, bool internalFragments, float internalFragmentWeight, HashSet<char> internalFragmentAas, MsmsMassAnalyzer ma)
        {
            if (fragType is FragmentationTypeEtd)
            {
                return ScoreSearchEngineEtd(args, ipm, nspec, specMasses, specTopx, used, n, nlen, k, klen, sequence, peptideIndex, fixedMods, charge, varMods, massListCache, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, specialMods, cacheBinInds, etdIncludeB, cachedAndromedaScore, topIntens, internalFragments, internalFragmentWeight, internalFragmentAas, ma);
            }

            // Hybrid types are scored both as HCD and as ETD, and the better of the two is kept.
            if (fragType is FragmentationTypeEthcd || fragType is FragmentationTypeEtcid)
            {
                return ScoreSearchEngineEthcd(args, ipm, nspec, specMasses, specTopx, used, n, nlen, k, klen, sequence, peptideIndex, fixedMods, charge, varMods, hasNeutralLosses,
                    hasSecondNeutralLoss, massListCache, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, specialMods, cacheBinInds, etdIncludeB, cachedAndromedaScore,
                    topIntens, internalFragments, internalFragmentWeight, internalFragmentAas, ma);
            }
            // Any other type goes through the neutral-loss passes, with fragType itself generating
            // the fragment list.
            return ScoreSearchEngineRemaining(args, ipm, nspec, specMasses, specTopx, used, n, nlen, k, klen, sequence, peptideIndex, fixedMods, charge, varMods, fragType, hasNeutralLosses,
                hasSecondNeutralLoss, massListCache, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, specialMods, cacheBinInds, cachedAndromedaScore, topIntens,
                internalFragments, internalFragmentWeight, internalFragmentAas, ma);
        }

        private static unsafe double ScoreSearchEngineRemaining(ScoreArgs args, RankPredictionModel ipm, int nspec, double* specMasses, int* specTopx, bool* used, float* n, int nlen, float* k, int klen, string sequence, long peptideIndex, PeptideModificationInfo fixedMods, int charge, PeptideModificationState varMods, FragmentationType fragType, bool hasNeutralLosses, bool hasSecondNeutralLoss, ICache<MassListKey, MassListValue> massListCache, double mass, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, int nbins, double f, Dictionary<ushort, Modification2> specialMods, bool cacheBinInds, ICachedAndromedaScore cachedAndromedaScore, int[] topIntens, bool internalFragments, float internalFragmentWeight, HashSet<char> internalFragmentAas, MsmsMassAnalyzer ma)
        {
            // Internal fragments are only handled by the connected scorer, so requesting them
            // switches args into connected mode with all three connected weights set to 1. This
            // writes to the ScoreArgs instance itself, so every later call sharing it also takes
            // the connected path.
            if (internalFragments && !args.connected)
            {
                args.connected = true;
                args.connectedScore0 = 1;
                args.connectedScore1 = 1;
                args.connectedScore2 = 1;
            }
            // First pass without neutral losses; the connected path receives the topx window from
            // cachedAndromedaScore, the plain path the cached scorer itself.
            double score = args.connected ? AndromedaScoreConnected.ScoreSearchEngineRemainingImpl(args, ipm, nspec, specMasses, specTopx, used, n, nlen, k, klen, sequence, peptideIndex, fixedMods, charge, varMods, fragType, massListCache, mass, fixedMasses,
                fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, specialMods, false, false, cacheBinInds, cachedAndromedaScore.TopxWindow, topIntens, internalFragments, internalFragmentWeight, internalFragmentAas, ma) :
                ScoreSearchEngineRemainingImpl(args, ipm, nspec, specMasses, specTopx, used, n, nlen, k, klen, sequence, peptideIndex, fixedMods, charge, varMods, fragType, massListCache, mass, fixedMasses,
                fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, specialMods, false, false, cacheBinInds, cachedAndromedaScore, topIntens, ma);
            // Loss passes run only when a variable modification in use carries neutral losses: the
            // second pass adds the first loss, the third also the second. The result is the
            // maximum of the passes run, so enabling losses never lowers a placement's score.
            if (!hasNeutralLosses)
            {
                return score;
            }
            double score2 = args.connected ? AndromedaScoreConnected.ScoreSearchEngineRemainingImpl(args, ipm, nspec, specMasses, specTopx, used, n, nlen, k, klen, sequence, peptideIndex, fixedMods, charge, varMods, fragType, massListCache, mass, fixedMasses,
                fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, specialMods, true, false, cacheBinInds, cachedAndromedaScore.TopxWindow, topIntens, internalFragments, internalFragmentWeight, internalFragmentAas, ma) :
                ScoreSearchEngineRemainingImpl(args, ipm, nspec, specMasses, specTopx, used, n, nlen, k, klen, sequence, peptideIndex, fixedMods, charge, varMods, fragType, massListCache, mass, fixedMasses,
                        fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, specialMods, true, false, cacheBinInds, cachedAndromedaScore, topIntens, ma);
            if (!hasSecondNeutralLoss)
            {
                return Math.Max(score, score2);
            }
            double score3 = args.connected ? AndromedaScoreConnected.ScoreSearchEngineRemainingImpl(args, ipm, nspec, specMasses, specTopx, used, n, nlen, k, klen, sequence, peptideIndex, fixedMods, charge, varMods, fragType, massListCache, mass, fixedMasses,
            fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, specialMods, true, true, cacheBinInds, cachedAndromedaScore.TopxWindow, topIntens, internalFragments, internalFragmentWeight, internalFragmentAas, ma) : ScoreSearchEngineRemainingImpl(args, ipm, nspec, specMasses, specTopx, used, n, nlen, k,
                    klen, sequence, peptideIndex, fixedMods, charge, varMods, fragType, massListCache, mass, fixedMasses,
                    fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, specialMods, true, true, cacheBinInds, cachedAndromedaScore, topIntens, ma);
            return Math.Max(Math.Max(score, score2), score3);
        }

        /// <summary>
        /// Builds or fetches the theoretical fragment masses for one placement and scores them.
        /// With a cache, the key combines peptide index, placement, higher-charge setting, loss
        /// flags, fixed-mass residues, charge and whether a real rank model is present, so changing
        /// any of these yields a separate entry. Without a cache the list is rebuilt on every call.
        /// </summary>
        private static unsafe double ScoreSearchEngineRemainingImpl(ScoreArgs args, RankPredictionModel ipm, int nspec, double* specMasses, int* specTopx, bool* used, float* n, int nlen, float* k, int klen, string sequence, long peptideIndex, PeptideModificationInfo fixedMods, int charge, PeptideModificationState varMods, FragmentationType fragType, ICache<MassListKey, MassListValue> massListCache, double mass, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, int nbins, double f, Dictionary<ushort, Modification2> specialMods, bool neutralLoss, bool secondLoss, bool cacheBinInds, ICachedAndromedaScore cachedAndromedaScore, int[] topIntens, MsmsMassAnalyzer ma)
        {
            int len1;
            short[] dependentCache;
            short[] ranks1;
            double[] masses;
            int[] binInds;
            if (massListCache != null)
            {
                // The rank-model flag keeps lists built with and without a real model apart; an
                // EmptyRankPredictionModel counts as no model.
                MassListKeyCid key = new MassListKeyCid(peptideIndex, varMods, args.higherCharges, neutralLoss, secondLoss, fixedMassesAas, charge, ipm != null && !(ipm is EmptyRankPredictionModel));
                lock (locker)
                {
                    // On a hit every cached array is reused as is, so scoring code must not modify
                    // masses, dependency links or ranks.
                    if (massListCache.ContainsKey(key))
                    {
                        MassListValue val = massListCache[key];
                        dependentCache = val.Dependent;
                        ranks1 = val.Ranks;
                        masses = val.Masses;
                        len1 = val.MassesLen;
                        // Bin indices are computed from args and the spectrum's factor f, so they
                        // are reused from the cache only when cacheBinInds is set; otherwise they
                        // are recomputed from the cached masses.
                        binInds = cacheBinInds ? val.BinInds : MassListValue.CalcBinInds(args, masses, len1, f);
                    }
                    else
                    {
                        len1 = fragType.GetQueryMassesNoAnnot(args, ipm, sequence, fixedMods, varMods, fragType, charge, false, neutralLoss, secondLoss, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, out masses, out dependentCache, out ranks1, out _, out _, ma);
                        // The value stores masses, their used length, dependency links and ranks;
                        // bin indices are attached only under cacheBinInds, matching how hits read
                        // them.
                        MassListValue val = new MassListValue(masses, len1, null, dependentCache, ranks1);
                        binInds = MassListValue.CalcBinInds(args, masses, len1, f);
                        if (cacheBinInds)
                        {
                            val.BinInds = binInds;
                        }

                        // Inserted while the lock is still held, so a concurrent miss on the same
                        // key waits and then finds this entry.
                        massListCache.Add(key, val);
                    }
                }
            }
            else
            {
                // Without a cache the fragment list and bin indices are rebuilt for every
                // placement and every loss pass.
                len1 = fragType.GetQueryMassesNoAnnot(args, ipm, sequence, fixedMods, varMods, fragType, charge, false, neutralLoss, secondLoss, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, specialMods, out masses, out dependentCache, out ranks1, out _, out _, ma);
                binInds = MassListValue.CalcBinInds(args, masses, len1, f);
            }

            // nmatches is discarded; only the score is needed for choosing among placements.
            return ScoreQSearchEngineM(args, len1, masses, dependentCache, ranks1, nspec, specMasses, specTopx, used, n, nlen, k, klen, mass, bins, nbins, binInds, cachedAndromedaScore, topIntens, out _);
        }

        private static unsafe double ScoreSearchEngineEtd(ScoreArgs args, RankPredictionModel ipm, int nspec, double* specMasses, int* specTopx, bool* used, float* n, int nlen, float* k, int klen, string sequence, long peptideIndex, PeptideModificationInfo fixedMods, int charge, PeptideModificationState varMods, ICache<MassListKey, MassListValue> massListCache, double mass, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, int nbins, double f, Dictionary<ushort, Modification2> specialMods, bool cacheBinInds, bool etdIncludeB, ICachedAndromedaScore cachedAndromedaScore, int[] topIntens, bool internalFragments, float internalFragmentWeight, HashSet<char> internalFragmentAas, MsmsMassAnalyzer ma)
        {
            // Same switch to connected mode as in ScoreSearchEngineRemaining, with the same
            // lasting effect on args.
            if (internalFragments && !args.connected)
            {
                args.connected = true;
                args.connectedScore0 = 1;
                args.connectedScore1 = 1;
                args.connectedScore2 = 1;
            }
            // One score per series variant, four or six depending on etdIncludeB; the placement's
            // ETD score is the highest of them.
            double[] scores = new double[GetEtdSeriesTypeCount(etdIncludeB)];
            for (int i = 0; i < scores.Length; i++)
            {
                EtdSeriesType st = GetEtdSeriesTypeAt(etdIncludeB, i);
                scores[i] = args.connected ? AndromedaScoreConnected.ScoreSearchEngineEtd(args, ipm, nspec, specMasses, specTopx, used, n, nlen, k, klen, sequence, peptideIndex, fixedMods, charge, varMods, massListCache, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, st, specialMods, cacheBinInds, cachedAndromedaScore.TopxWindow, topIntens, internalFragments, internalFragmentWeight, internalFragmentAas, ma) :
                    ScoreSearchEngineEtd(args, ipm, nspec, specMasses, specTopx, used, n, nlen, k, klen, sequence, peptideIndex, fixedMods, charge, varMods, massListCache, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, st, specialMods, cacheBinInds, cachedAndromedaScore, topIntens, out _, ma);
            }
            return ArrayUtils.Max(scores);
        }

        /// <summary>
        /// EThcD and ETciD placements are scored once as HCD, including the neutral-loss passes,
        /// and once over the ETD series variants; the larger result is returned. Both scorings
        /// share the same scratch buffers, which works because each count resets them.
        /// </summary>
        private static unsafe double ScoreSearchEngineEthcd(ScoreArgs args, RankPredictionModel ipm, int nspec, double* specMasses, int* specTopx, bool* used, float* n, int nlen, float* k, int klen, string sequence, long peptideIndex, PeptideModificationInfo fixedMods, int charge, PeptideModificationState varMods, bool hasNeutralLosses, bool hasSecondNeutralLoss, ICache<MassListKey, MassListValue> massListCache, double mass, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, int nbins, double f, Dictionary<ushort, Modification2> specialMods, bool cacheBinInds, bool etdIncludeB, ICachedAndromedaScore cachedAndromedaScore, int[] topIntens, bool internalFragments, float internalFragmentWeight, HashSet<char> internalFragmentAas, MsmsMassAnalyzer ma)
        {
            double score1 = ScoreSearchEngineRemaining(args, ipm, nspec, specMasses, specTopx, used, n, nlen, k, klen, sequence, peptideIndex, fixedMods, charge, varMods, FragmentationType.hcd, hasNeutralLosses, hasSecondNeutralLoss,
                        massListCache, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, specialMods, cacheBinInds, cachedAndromedaScore, topIntens, internalFragments, internalFragmentWeight, internalFragmentAas, ma);
            double score2 = ScoreSearchEngineEtd(args, ipm, nspec, specMasses, specTopx, used, n, nlen, k, klen, sequence, peptideIndex, fixedMods, charge, varMods, massListCache, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, nbins, f, specialMods, cacheBinInds, etdIncludeB, cachedAndromedaScore, topIntens, internalFragments, internalFragmentWeight, internalFragmentAas, ma);
            return Math.Max(score1, score2);
        }

        /// <summary>
        /// Series-specific counterpart of ScoreSearchEngineRemainingImpl: the fragment list comes
        /// from the ETD generator for the given series type, is cached under a key that includes
        /// the type, and is scored the same way. nmatches reports the match count behind the best
        /// score.
        /// </summary>
        private static unsafe double ScoreSearchEngineEtd(ScoreArgs args, RankPredictionModel ipm, int nspec, double* specMasses, int* specTopx, bool* used, float* n, int nlen, float* k, int klen, string sequence, long peptideIndex, PeptideModificationInfo fixedMods, int charge, PeptideModificationState varMods, ICache<MassListKey, MassListValue> massListCache, double mass, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool[] bins, int nbins, double f, EtdSeriesType type, Dictionary<ushort, Modification2> specialMods, bool cacheBinInds, ICachedAndromedaScore cachedAndromedaScore, int[] topIntens, out int nmatches, MsmsMassAnalyzer ma)
        {
            int len1;
            short[] dependentCache;
            short[] ranks1;
            double[] masses;
            int[] binInds;
            if (massListCache != null)
            {
                // The key holds the series type, so each ETD series type caches its own list.
                MassListKeyEtd key = new MassListKeyEtd(peptideIndex, varMods, args.higherCharges, fixedMassesAas, charge, ipm != null && !(ipm is EmptyRankPredictionModel), type);
                lock (locker)
                {
                    if (massListCache.ContainsKey(key))
                    {
                        MassListValue val = massListCache[key];
                        dependentCache = val.Dependent;
                        ranks1 = val.Ranks;
                        masses = val.Masses;
                        len1 = val.MassesLen;
                        binInds = cacheBinInds ? val.BinInds : MassListValue.CalcBinInds(args, masses, len1, f);
                    }
                    else
                    {
                        // Fragment masses are generated as FragmentationType.etd here, also when
                        // the placement came from a hybrid type.
                        len1 = FragmentationTypeEtd.GetQueryMassesNoAnnot(args, ipm, sequence, null, null, null, null, fixedMods, varMods, FragmentationType.etd, charge, out masses, out dependentCache, out ranks1, false, out _, out _, false, false, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type, specialMods, ma);
                        MassListValue val = new MassListValue(masses, len1, null, dependentCache, ranks1);
                        binInds = MassListValue.CalcBinInds(args, masses, len1, f);
                        if (cacheBinInds)
                        {
                            val.BinInds = binInds;
                        }

                        massListCache.Add(key, val);
                    }
                }
            }
            else
            {
                len1 = FragmentationTypeEtd.GetQueryMassesNoAnnot(args, ipm, sequence, null, null, null, null, fixedMods, varMods, FragmentationType.etd, charge, out masses, out dependentCache, out ranks1, false, out _, out _, false, false, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, type, specialMods, ma);
                binInds = MassListValue.CalcBinInds(args, masses, len1, f);
            }

            return ScoreQSearchEngineM(args, len1, masses, dependentCache, ranks1, nspec, specMasses, specTopx, used, n, nlen, k, klen, mass, bins, nbins, binInds, cachedAndromedaScore, topIntens, out nmatches);
        }

        /// <summary>
        /// Replaces the whole peptide cache with up to cache.MaxEntries peptides that the modified
        /// peptide set selects from the mass windows and the given mass, fetched in one batch. It
        /// relies on GetPeptides returning peptides in the same order as the indices passed to it.
        /// </summary>
        internal static void FillPeptideCache(ICache<long, DatabasePeptidePair> cache, PeptideSet peptideSet, ModifiedPeptideSet modifiedPeptideSet, double[] minMasses, IList<double> maxMasses, double mass)
        {
            // Clearing first discards every earlier entry, including peptides cached by single
            // lookups.
            cache.Clear();
            long[] peptides = modifiedPeptideSet.GetPeptideIndices(cache.MaxEntries, minMasses, maxMasses, mass);
            DatabasePeptidePair[] res = peptideSet.GetPeptides(peptides);
            for (int i = 0; i < res.Length; i++)
            {
                cache.Add(peptides[i], res[i]);
            }
        }

        /// <summary>
        /// Scores every candidate in modPeptides against the spectrum given by fragMasses and
        /// fragIntensities and returns, through the out arrays, the best n in descending score
        /// order. Arrays with suffix 2 and the link counts stay null unless at least one candidate
        /// is a cross-linked pair. bestInd receives the full ordering of all candidates, since the
        /// later Array.Resize works on a new array. Candidates failing validation get score -1.
        /// </summary>
        internal static void GetBestN(RankPredictionModel ipm, IList<DatabaseModifiedPeptidePair> modPeptides, PeptideSet peptideSet, ModifiedPeptideSet modifiedPeptideSet, ProteinSet proteinSet, AndromedaParams sp,
            double precursorMass, double[] fragMasses, float[] fragIntensities, int charge, out double[] scores, out double[] scores1, out double[] scores2,
            out int[] counts1, out int[] counts2, out int[] fragOverlaps1, out int[] fragOverlaps2, out string[] sequences1,
            out string[] sequences2, out bool[] proteogenomic1, out bool[] proteogenomic2, out ushort[] satLinkCount, out ushort[] unsatLinkCount,
            out double[] theorMasses, out PeptideModificationState[] mods1, out PeptideModificationState[] mods2, out LinkPatternResult[] linkPatternResults,
            out string[][] protNames1, out string[][] protNames2, out byte[][] isMutated1, out byte[][] isMutated2, out string[][] basePeptides1, out string[][] basePeptides2,
            int n, Modification2[][] labelMods, bool hasDependentMods, Modification2[][][] dependentMods, Modification[] vmods, char[] aa, int[] aac, ICache<long, DatabasePeptidePair> peptideCache,
            ICache<MassListKey, MassListValue> massListCache, int maxMods, out int[] bestInd, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification2[][][] allDependentMods,
            double[] minMasses, double[] maxMasses, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, int nthreads, CrossLinker crossLinker, bool connected, float connectedScore0, float connectedScore1, float connectedScore2, bool cacheBinInds, bool etdIncludeB, int[] topIntens, ICachedAndromedaScore cachedAndromedaScore, bool internalFragments, float internalFragmentWeight, HashSet<char> internalFragmentAas, bool isMs3Cleavable)
        {
            int len = modPeptides.Count;
            scores = new double[len];
            sequences1 = new string[len];
            sequences2 = null;
            bool[] proteinNterm1 = new bool[len];
            bool[] proteinNterm2 = null;
            bool[] proteinCterm1 = new bool[len];
            bool[] proteinCterm2 = null;
            MsCleavableSymmetry[] msCleavableSymmetries = null;
            proteogenomic1 = new bool[len];
            proteogenomic2 = null;
            satLinkCount = null;
            unsatLinkCount = null;
            theorMasses = new double[len];
            mods1 = new PeptideModificationState[len];
            mods2 = null;
            linkPatternResults = null;
            protNames2 = null;
            scores1 = null;
            scores2 = null;
            counts1 = null;
            counts2 = null;
            fragOverlaps1 = null;
            fragOverlaps2 = null;
            // Filled per candidate by the Process methods and reordered later to look up protein
            // context for the kept results.
            long[] peptideIndices = new long[len];

            // Fragmentation type and mass analyzer are resolved from their configured names once
            // for all candidates.
            FragmentationType fragType = FragmentationType.FromName(sp.FragType);
            MsmsMassAnalyzer massAnalyzer = MsmsMassAnalyzer.FromName(sp.MassAnalyzer);

            // fixed modifications
            Modification2[] fixedMods = FixedModifications(sp);
            double fragmentTol = sp.FragmentIonTol;
            // Any unit other than Da, compared case-insensitively, is treated as ppm.
            bool fragTolPpm = !sp.FragmentIonTolUnit.ToLower().Equals("da");
            bool hasVmodsApplied = false;

            // Spectrum-side preparation done once per spectrum: for each peak, the first topx
            // column that counts a match to it, and a boolean bin map with its scale factor f that
            // lets the match counter skip theoretical masses falling into empty bins.
            int[] specTopx = AndromedaScorePositioning.CalcSpecTopx(fragMasses, fragIntensities, cachedAndromedaScore.TopxWindow);
            (bool[] bins, double f) = AndromedaScorePositioning.CalcBins(fragMasses, fragmentTol, fragTolPpm);

            List<int> valids = new List<int>();

            double[] massErrors = new double[len];
            Modification2[][] varMods = new Modification2[len][];
            int[][] tcounts = new int[len][];
            bool[] linked = new bool[len];
            long[] peptideIndicesObj = new long[len];
            for (int i = 0; i < len; i++)
            {
                DatabaseModifiedPeptidePair dmp = modPeptides[i];
                // The peptide cache is refilled at most once per call, on the first candidate not
                // already in it, and only when mass windows are given; the refill clears the cache
                // and loads peptides around the first candidate's mass.
                if (!hasVmodsApplied && peptideCache != null && minMasses != null && minMasses.Length > 0 && !peptideCache.ContainsKey(dmp.peptideIndex))
                {
                    FillPeptideCache(peptideCache, peptideSet, modifiedPeptideSet, minMasses, maxMasses, modPeptides[0].mass);
                    hasVmodsApplied = true;
                }
                // useModHash is set for the first and last candidates and for an inner candidate
                // only when a neighbour has the same mass within massMatchTol. The short-circuit
                // keeps AdjacentPeptidesHaveSameMass from reading outside the list.
                bool useModHash = !(i != 0 && i != len - 1) || AdjacentPeptidesHaveSameMass(modPeptides, i, dmp);
                DatabasePeptidePair dp = GetDatabasePeptide(peptideSet, dmp, peptideCache);
                // The database record decides whether the candidate is scored as a cross-linked
                // pair or as a single peptide.
                linked[i] = dp.IsLinked;
                peptideIndicesObj[i] = dmp.peptideIndex;
                // Pair-only output arrays are allocated on the first linked candidate, sized for
                // all candidates, so they stay null for a purely linear search and keep default
                // values for single-peptide rows.
                if (linked[i])
                {
                    if (sequences2 == null)
                    {
                        sequences2 = new string[modPeptides.Count];
                        proteinNterm2 = new bool[modPeptides.Count];
                        proteinCterm2 = new bool[modPeptides.Count];
                        satLinkCount = new ushort[modPeptides.Count];
                        unsatLinkCount = new ushort[modPeptides.Count];
                        proteogenomic2 = new bool[modPeptides.Count];
                        mods2 = new PeptideModificationState[modPeptides.Count];
                        linkPatternResults = new LinkPatternResult[modPeptides.Count];
                        msCleavableSymmetries = new MsCleavableSymmetry[modPeptides.Count];
                        scores1 = new double[modPeptides.Count];
                        scores2 = new double[modPeptides.Count];
                        counts1 = new int[modPeptides.Count];
                        counts2 = new int[modPeptides.Count];
                        fragOverlaps1 = new int[modPeptides.Count];
                        fragOverlaps2 = new int[modPeptides.Count];
                    }
                    ProcessPeptidePair(dmp, scores, scores1, scores2, sequences1, sequences2, proteinNterm1, proteinCterm1, proteinNterm2, proteinCterm2, msCleavableSymmetries,
                         satLinkCount, unsatLinkCount, theorMasses, labelMods, hasDependentMods, dependentMods, vmods, aa, aac, maxMods, hasAddVmods, allVmods,
                        hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, useModHash, peptideIndices, dp, i, varMods, tcounts, valids);
                }
                else
                {
                    ProcessSinglePeptide(dmp, scores, sequences1, proteinNterm1, proteinCterm1, theorMasses, labelMods, hasDependentMods, dependentMods, vmods, aa, aac, maxMods,
                       hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, fixedMasses, 
                       fixedMassesAas, fixedNtermMod, fixedCtermMod, useModHash, peptideIndices, dp.Peptide1, i, varMods, tcounts, valids);
                }
            }
            // These score settings are passed to every candidate's scoring; the internal-fragment
            // switch in the scorers may later modify this instance.
            ScoreArgs sargs = new ScoreArgs(fragmentTol, fragTolPpm, sp.HigherCharges, sp.IncludeWater, sp.IncludeAmmonia, sp.DependentLosses, sp.MaxCombinations, sp.Topx,
                       connected, connectedScore0, connectedScore1, connectedScore2, isMs3Cleavable);
            // After this call every candidate in valids has its score; the others keep the -1 set
            // during validation.
            CalcScores(sargs, ipm, nthreads, valids, scores, scores1, scores2, counts1, counts2, fragOverlaps1, fragOverlaps2, sequences1, sequences2, proteinNterm1,
                proteinCterm1, proteinNterm2, proteinCterm2, msCleavableSymmetries, peptideIndicesObj, satLinkCount, unsatLinkCount, fixedMods, varMods, tcounts,
                fragMasses, specTopx, charge, mods1, mods2, linkPatternResults, massListCache, precursorMass, fixedMasses, fixedMassesAas, fixedNtermMod,
                fixedCtermMod, fragType, bins, f, linked, crossLinker, cacheBinInds, etdIncludeB, topIntens, cachedAndromedaScore, internalFragments, internalFragmentWeight, internalFragmentAas, massAnalyzer);
            // Negated absolute precursor deviation, so a larger value means a closer mass, the
            // same direction as scores when used as a tie-breaker. With precursorMass 1000.0,
            // theoretical masses 1000.2 and 999.9 give -0.2 and -0.1, and the second wins on equal
            // score.
            for (int i = 0; i < len; i++)
            {
                massErrors[i] = -Math.Abs(theorMasses[i] - precursorMass);
            }

            // Orders all candidates by score, then mass error, then sequence, and reverses that to
            // put the best first.
            int[] reverse = ArrayUtils.Order(scores, massErrors, sequences1);
            ArrayUtils.Revert(reverse);
            bestInd = reverse;
            // n caps the number of returned results; fewer candidates leave the list as it is.
            if (reverse.Length > n)
            {
                Array.Resize(ref reverse, n);
            }

            // Only when the last kept entry has score -1 is the list searched for the first -1 and
            // cut there, so results above it remain. With n 5 and kept scores 80, 60, -1, -1, -1
            // the list shrinks to two entries.
            if (reverse.Length > 0 && scores[reverse[reverse.Length - 1]] == -1)
            {
                int validBestN = -1;
                for (int i = 0; i < reverse.Length; i++)
                {
                    if (scores[reverse[i]] == -1)
                    {
                        validBestN = i;
                        break;
                    }
                }
                Array.Resize(ref reverse, validBestN);
            }

            // Every per-candidate array is reindexed by the kept order, so from here on index i
            // refers to the i-th best result rather than the i-th input candidate.
            scores = ArrayUtils.SubArray(scores, reverse);
            sequences1 = ArrayUtils.SubArray(sequences1, reverse);
            if (sequences2 != null)
            {
                sequences2 = ArrayUtils.SubArray(sequences2, reverse);
                satLinkCount = ArrayUtils.SubArray(satLinkCount, reverse);
                unsatLinkCount = ArrayUtils.SubArray(unsatLinkCount, reverse);
                mods2 = ArrayUtils.SubArray(mods2, reverse);
                linkPatternResults = ArrayUtils.SubArray(linkPatternResults, reverse);
                scores1 = ArrayUtils.SubArray(scores1, reverse);
                scores2 = ArrayUtils.SubArray(scores2, reverse);
                counts1 = ArrayUtils.SubArray(counts1, reverse);
                counts2 = ArrayUtils.SubArray(counts2, reverse);
                fragOverlaps1 = ArrayUtils.SubArray(fragOverlaps1, reverse);
                fragOverlaps2 = ArrayUtils.SubArray(fragOverlaps2, reverse);
            }
            theorMasses = ArrayUtils.SubArray(theorMasses, reverse);
            mods1 = ArrayUtils.SubArray(mods1, reverse);
            peptideIndices = ArrayUtils.SubArray(peptideIndices, reverse);
            // Protein indices, mutation flags and base peptides are fetched per kept result;
            // second-peptide rows stay null for results without a second peptide.
            int[][] proteineGroups = new int[reverse.Length][];
            isMutated1 = new byte[reverse.Length][];
            isMutated2 = null;
            basePeptides1 = new string[reverse.Length][];
            int[][] proteineGroups2 = null;
            basePeptides2 = null;
            if (sequences2 != null)
            {
                proteineGroups2 = new int[reverse.Length][];
                isMutated2 = new byte[reverse.Length][];
                basePeptides2 = new string[reverse.Length][];
            }

            // Protein context is looked up again by peptide index, through the peptide cache when
            // one is given.
            for (int i = 0; i < reverse.Length; i++)
            {
                DatabasePeptidePair dp = GetDatabasePeptidePair(peptideIndices[i], peptideSet, peptideCache);
                proteineGroups[i] = dp.Peptide1.ProteinIndices.ToArray();
                isMutated1[i] = dp.Peptide1.IsMutated.ToArray();
                basePeptides1[i] = dp.Peptide1.BasePeptideArray;
                if (dp.Peptide2 != null)
                {
                    proteineGroups2[i] = dp.Peptide2.ProteinIndices.ToArray();
                    isMutated2[i] = dp.Peptide2.IsMutated.ToArray();
                    basePeptides2[i] = dp.Peptide2.BasePeptideArray;
                }
            }

            // Protein indices are turned into names; for pairs, rows whose second peptide is
            // absent stay null.
            protNames1 = new string[proteineGroups.Length][];
            for (int i = 0; i < protNames1.Length; i++)
            {
                protNames1[i] = new string[proteineGroups[i].Length];
                for (int j = 0; j < protNames1[i].Length; j++)
                {
                    protNames1[i][j] = proteinSet.GetName(proteineGroups[i][j]);
                }
            }
            if (proteineGroups2 != null)
            {
                protNames2 = new string[proteineGroups2.Length][];
                for (int i = 0; i < protNames2.Length; i++)
                {
                    if (proteineGroups2[i] != null)
                    {
                        protNames2[i] = new string[proteineGroups2[i].Length];
                        for (int j = 0; j < protNames2[i].Length; j++)
                        {
                            protNames2[i][j] = proteinSet.GetName(proteineGroups2[i][j]);
                        }
                    }
                }
            }

            // A result counts as mutated when And finds no zero in the flag array of either
            // peptide; hasMut records whether any result needs the penalty and re-sort.
            bool[] hasMut1 = new bool[isMutated1.Length];
            bool[] hasMut2 = null;
            if (isMutated2 != null)
            {
                hasMut2 = new bool[isMutated2.Length];
            }
            bool hasMut = false;
            for (int i = 0; i < hasMut1.Length; i++)
            {
                // A null second-peptide flag array, from a result without a second peptide, counts
                // as not mutated.
                bool and1 = And(isMutated1[i]);
                hasMut1[i] = and1;
                bool and2 = false;
                if (isMutated2 != null)
                {
                    if (isMutated2[i] != null)
                    {
                        and2 = And(isMutated2[i]);
                    }
                    hasMut2[i] = and2;
                }
                if (and1 || and2)
                {
                    hasMut = true;
                }
            }
            // Penalised results are re-sorted, and every array built since the first sort,
            // including protein names, mutation flags and base peptides, is reordered with them to
            // keep rows aligned.
            if (hasMut)
            {
                // score - 0.1
                for (int i = 0; i < scores.Length; i++)
                {
                    // Example: a mutated result at 50.05 and an unmutated one at 50.0 end as 49.95
                    // and 50.0, so they swap places.
                    if (hasMut1[i] || (isMutated2 != null && hasMut2[i]))
                    {
                        scores[i] -= GetDeltaScoreMut();
                    }
                }
                // Only scores decide this order; the mass-error and sequence tie-breakers of the
                // first sort are not applied again.
                reverse = ArrayUtils.Order(scores);
                ArrayUtils.Revert(reverse);
                scores = ArrayUtils.SubArray(scores, reverse);
                sequences1 = ArrayUtils.SubArray(sequences1, reverse);
                if (sequences2 != null)
                {
                    sequences2 = ArrayUtils.SubArray(sequences2, reverse);
                    satLinkCount = ArrayUtils.SubArray(satLinkCount, reverse);
                    unsatLinkCount = ArrayUtils.SubArray(unsatLinkCount, reverse);
                    mods2 = ArrayUtils.SubArray(mods2, reverse);
                    linkPatternResults = ArrayUtils.SubArray(linkPatternResults, reverse);
                    protNames2 = ArrayUtils.SubArray(protNames2, reverse);
                    isMutated2 = ArrayUtils.SubArray(isMutated2, reverse);
                    basePeptides2 = ArrayUtils.SubArray(basePeptides2, reverse);
                    scores1 = ArrayUtils.SubArray(scores1, reverse);
                    scores2 = ArrayUtils.SubArray(scores2, reverse);
                    counts1 = ArrayUtils.SubArray(counts1, reverse);
                    counts2 = ArrayUtils.SubArray(counts2, reverse);
                    fragOverlaps1 = ArrayUtils.SubArray(fragOverlaps1, reverse);
                    fragOverlaps2 = ArrayUtils.SubArray(fragOverlaps2, reverse);
                }
                theorMasses = ArrayUtils.SubArray(theorMasses, reverse);
                mods1 = ArrayUtils.SubArray(mods1, reverse);
                protNames1 = ArrayUtils.SubArray(protNames1, reverse);
                isMutated1 = ArrayUtils.SubArray(isMutated1, reverse);
                basePeptides1 = ArrayUtils.SubArray(basePeptides1, reverse);
            }
        }

        /// <summary>
        /// Wraps each configured fixed modification in a Modification2, keeping the configured
        /// order; an empty configuration yields an empty array.
        /// </summary>
        public static Modification2[] FixedModifications(AndromedaParams sp)
        {
            Modification2[] fixedMods = new Modification2[sp.FixedModifications.Length];
            for (int i = 0; i < sp.FixedModifications.Length; i++)
            {
                fixedMods[i] = new Modification2(sp.FixedModifications[i]);
            }

            return fixedMods;
        }

        /// <summary>
        /// Requires 0 &lt; i &lt; modPeptides.Count - 1 because both neighbours are read; GetBestN
        /// only calls it for inner candidates.
        /// </summary>
        public static bool AdjacentPeptidesHaveSameMass(IList<DatabaseModifiedPeptidePair> modPeptides, int i, DatabaseModifiedPeptidePair dmp)
        {
            return SameMass(modPeptides[i - 1].mass, dmp.mass) || SameMass(modPeptides[i + 1].mass, dmp.mass);
        }

        /// <summary>
        /// Returns true when no byte is zero, so [1, 1] gives true, [1, 0] false, and an empty list
        /// true.
        /// </summary>
        public static bool And(IList<byte> x)
        {
            foreach (byte val in x)
            {
                if (val == 0)
                {
                    return false;
                }
            }
            return true;
        }
        
        /// <summary>
        /// Scores each candidate listed in valids and writes its score, modification states and,
        /// for linked pairs, the per-peptide details into the slots at that candidate's index.
        /// Candidates not in valids are left untouched. linked decides between the cross-link
        /// scorer and CalcAndromedaScore.
        /// </summary>
        internal static void CalcScores(ScoreArgs args, RankPredictionModel ipm,
            int nthreads, IList<int> valids, double[] scores, double[] scores1, double[] scores2,
            int[] counts1, int[] counts2, int[] fragOverlaps1, int[] fragOverlaps2, string[] sequences1, string[] sequences2,
            bool[] proteinNterm1, bool[] proteinCterm1, bool[] proteinNterm2, bool[] proteinCterm2,
            MsCleavableSymmetry[] msCleavableSymmetries, long[] peptideIndices,
            ushort[] satLinkCount, ushort[] unsatLinkCount, Modification2[] fixedModifications, IList<Modification2[]> varMods, IList<int[]> tcounts, double[] fragMasses, int[] specTopx, int charge,
            PeptideModificationState[] mods1, PeptideModificationState[] mods2, LinkPatternResult[] linkPatternResults,
            ICache<MassListKey, MassListValue> massListCache, double mass, double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, FragmentationType fragType, bool[] bins, double f,
            IList<bool> linked, CrossLinker crossLinker, bool cacheBinInds, bool etdIncludeB, int[] topIntens, ICachedAndromedaScore cachedAndromedaScore, bool internalFragments, float internalFragmentWeight, HashSet<char> internalFragmentAas, MsmsMassAnalyzer ma)
        {
            if (nthreads <= 1)
            {
                // Sequential path: candidates are scored in the order they appear in valids.
                foreach (int i in valids)
                {
                    if (linked[i])
                    {
                        // Only the first peptide carries the MS-cleavable symmetry information.
                        CrosslinkInfo p = new CrosslinkInfo(sequences1[i], true, proteinNterm1[i], proteinCterm1[i], msCleavableSymmetries[i]);
                        CrosslinkInfo q = new CrosslinkInfo(sequences2[i], false, proteinNterm2[i], proteinCterm2[i]);
                        scores[i] = AndromedaScoreLinked.CalcAndromedaScore(args, ipm, cachedAndromedaScore, p, q, out linkPatternResults[i],
                            satLinkCount[i], unsatLinkCount[i],
                            fixedModifications, varMods[i], tcounts[i], fragMasses,
                            specTopx, charge, out mods1[i], out mods2[i],
                            fragType, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, f, crossLinker, etdIncludeB, topIntens, out scores1[i], out scores2[i], out counts1[i], out counts2[i],
                            out fragOverlaps1[i], out fragOverlaps2[i], ma);
                    }
                    else
                    {
                        // Single peptides receive the mass list cache, cacheBinInds and
                        // internal-fragment settings; the linked-pair call above receives none of
                        // them.
                        scores[i] = CalcAndromedaScore(args, ipm, cachedAndromedaScore, sequences1[i], peptideIndices[i], fixedModifications, varMods[i],
                            tcounts[i], fragMasses, specTopx, charge, out mods1[i], fragType, massListCache, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, f, cacheBinInds, etdIncludeB, topIntens, internalFragments, internalFragmentWeight, internalFragmentAas, ma);
                    }
                }
            }
            else
            {
                // These locals alias the same arrays, so writes through them land in the caller's
                // arrays. Each job writes only to index valids[j], and each index enters valids at
                // most once, so jobs never share an output slot.
                double[] scoresC = scores;
                string[] sequences1C = sequences1;
                string[] sequences2C = sequences2;
                bool[] proteinNterm1C = proteinNterm1;
                bool[] proteinCterm1C = proteinCterm1;
                bool[] proteinNterm2C = proteinNterm2;
                bool[] proteinCterm2C = proteinCterm2;
                long[] peptideIndicesC = peptideIndices;
                PeptideModificationState[] mods1C = mods1;
                // One job per entry of valids, spread over nthreads threads; mass list cache
                // access inside the scorers is serialised by the static lock.
                ThreadDistributor dist = new ThreadDistributor(nthreads, valids.Count, (j) =>
                {
                    int i = valids[j];

                    if (linked[i])
                    {
                        CrosslinkInfo p = new CrosslinkInfo(sequences1C[i], true, proteinNterm1C[i], proteinCterm1C[i], msCleavableSymmetries[i]);
                        CrosslinkInfo q = new CrosslinkInfo(sequences2C[i], false, proteinNterm2C[i], proteinCterm2C[i]);
                        scores[i] = AndromedaScoreLinked.CalcAndromedaScore(args, ipm, cachedAndromedaScore, p, q, out linkPatternResults[i],
                            satLinkCount[i], unsatLinkCount[i],
                            fixedModifications, varMods[i], tcounts[i], fragMasses,
                            specTopx, charge, out mods1[i], out mods2[i],
                            fragType, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, f, crossLinker, etdIncludeB, topIntens, out scores1[i], out scores2[i], out counts1[i], out counts2[i],
                            out fragOverlaps1[i], out fragOverlaps2[i], ma);
                    }
                    else
                    {
                        scoresC[i] = CalcAndromedaScore(args, ipm, cachedAndromedaScore, sequences1C[i], peptideIndicesC[i], fixedModifications, varMods[i],
                             tcounts[i], fragMasses, specTopx, charge, out mods1C[i], fragType, massListCache, mass, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, bins, f, cacheBinInds, etdIncludeB, topIntens, internalFragments, internalFragmentWeight, internalFragmentAas, ma);
                    }
                });
                dist.Start();
            }
        }

        /// <summary>
        /// Prepares one cross-linked candidate: rebuilds its modified pair, records sequences,
        /// protein-terminus flags, link counts and theoretical mass, then validates it. Valid
        /// candidates get their variable modification types and counts in varMods and tcounts and
        /// join valids; invalid ones get -1 in all three score arrays.
        /// </summary>
        internal static void ProcessPeptidePair(DatabaseModifiedPeptidePair dmp, IList<double> scores,
            IList<double> scores1, IList<double> scores2, IList<string> sequences1, IList<string> sequences2,
            IList<bool> proteinNterm1, IList<bool> proteinCterm1, IList<bool> proteinNterm2, IList<bool> proteinCterm2, IList<MsCleavableSymmetry> msCleavableSymmetries, IList<ushort> satLinkCount, IList<ushort> unsatLinkCount,
            IList<double> theorMasses, Modification2[][] labelMods, bool hasDependentMods, Modification2[][][] dependentMods,
            Modification[] vmods, IList<char> aa, IList<int> aac, int maxMods, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification2[][][] allDependentMods,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool useModHash, IList<long> peptideIndices, DatabasePeptidePair dp, int i, IList<Modification2[]> varMods,
            IList<int[]> tcounts, ICollection<int> valids)
        {
            // The reconstructed pair supplies the theoretical mass and modification states;
            // sequences and terminus flags come straight from the database record.
            ModifiedPeptidePair mpep = ReconstructModsLinked.GetModPepPair(dmp, useModHash, vmods, labelMods, hasDependentMods, dependentMods, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, dp);
            sequences1[i] = dp.Peptide1.Sequence;
            proteinNterm1[i] = dp.Peptide1.IsProteinNterm;
            proteinCterm1[i] = dp.Peptide1.IsProteinCterm;
            msCleavableSymmetries[i] = dp.Msclsym;
            // Without a second peptide the peptide-2 slots keep their defaults.
            if (dp.Peptide2 != null)
            {
                sequences2[i] = dp.Peptide2.Sequence;
                proteinNterm2[i] = dp.Peptide2.IsProteinNterm;
                proteinCterm2[i] = dp.Peptide2.IsProteinCterm;
            }

            // Link counts are recorded for every pair candidate, valid or not.
            satLinkCount[i] = dp.SaturatedLinkCount;
            unsatLinkCount[i] = dp.UnsaturatedLinkCount;
            theorMasses[i] = mpep.mass;
            peptideIndices[i] = dmp.peptideIndex;

            // Both sequences must contain exactly the required count of each listed amino acid.
            if (!IsValid(sequences1[i], aa, aac) || !IsValid(sequences2[i], aa, aac))
            {
                scores[i] = -1;
                scores1[i] = -1;
                scores2[i] = -1;
            }
            else
            {
                // Counts from both peptides are combined, so the maxMods limit applies to the
                // total over the pair rather than to each peptide.
                PeptideModificationCounts modCounts = mpep.modifications1.ProjectToCounts();
                if (mpep.modifications2 != null)
                {
                    modCounts = modCounts.Add(mpep.modifications2.ProjectToCounts());
                }
                ushort[] arr = modCounts.ModificationTypes;
                varMods[i] = new Modification2[arr.Length];
                tcounts[i] = new int[arr.Length];
                int tcount = 0;
                // Each modification type is resolved to a Modification2 and its count stored in
                // parallel arrays that the scorers later use as variableMods and modCount. Counts
                // 2 and 1 give a total of 3, rejected when maxMods is 2.
                for (int j = 0; j < arr.Length; j++)
                {
                    varMods[i][j] = GetMod(arr[j], labelMods);
                    tcounts[i][j] = modCounts.GetModificationCount(arr[j]);
                    tcount += tcounts[i][j];
                }

                // Exceeding the limit marks the candidate invalid the same way as a failed amino
                // acid check.
                if (tcount > maxMods)
                {
                    scores[i] = -1;
                    scores1[i] = -1;
                    scores2[i] = -1;
                }
                else
                {
                    valids.Add(i);
                }
            }
        }

        /// <summary>
        /// Indices below the table length come from Tables.ModificationList; higher indices are
        /// label modifications searched in labelMods, and an index found in neither throws.
        /// </summary>
        public static Modification2 GetMod(ushort m, Modification2[][] labelMods)
        {
            if (m < Tables.ModificationList.Length)
            {
                return new Modification2(Tables.ModificationList[m]);
            }
            else
            {
                Modification2 mod = GetMod2(m, labelMods);
                if (mod == null)
                {
                    throw new Exception("Could not find label mod.");
                }

                return mod;
            }
        }

        /// <summary>
        /// Linear search over all label sets; the first modification with a matching index wins.
        /// </summary>
        private static Modification2 GetMod2(ushort ind, Modification2[][] labelMods)
        {
            foreach (Modification2[] mods in labelMods)
            {
                foreach (Modification2 mod in mods)
                {
                    if (mod.Index == ind)
                    {
                        return mod;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Single-peptide counterpart of ProcessPeptidePair: same recording, amino acid check and
        /// modification limit, with one score array.
        /// </summary>
        internal static void ProcessSinglePeptide(DatabaseModifiedPeptidePair dmp, IList<double> scores,
            string[] sequences, bool[] proteinNterm1, bool[] proteinCterm1, IList<double> theorMasses, Modification2[][] labelMods, bool hasDependentMods, Modification2[][][] dependentMods,
            Modification[] vmods, char[] aa, int[] aac, int maxMods, bool hasAddVmods, Modification[] allVmods, bool hasAllDependentMods, Modification2[][][] allDependentMods,
            double[] fixedMasses, char[] fixedMassesAas, Modification fixedNtermMod, Modification fixedCtermMod, bool useModHash, IList<long> peptideIndices, DatabasePeptide dp, int i, IList<Modification2[]> varMods,
            IList<int[]> tcounts, ICollection<int> valids)
        {
            ModifiedPeptide mpep = ReconstructMods.GetModPep(dmp, useModHash, vmods, labelMods, hasDependentMods, dependentMods, hasAddVmods, allVmods, hasAllDependentMods, allDependentMods, fixedMasses, fixedMassesAas, fixedNtermMod, fixedCtermMod, dp);
            sequences[i] = dp.Sequence;
            proteinNterm1[i] = dp.IsProteinNterm;
            proteinCterm1[i] = dp.IsProteinCterm;
            theorMasses[i] = mpep.mass;
            peptideIndices[i] = dmp.peptideIndex;

            if (!IsValid(sequences[i], aa, aac))
            {
                scores[i] = -1;
            }
            else
            {
                PeptideModificationCounts modCounts = mpep.modifications.ProjectToCounts();
                ushort[] arr = modCounts.ModificationTypes;
                varMods[i] = new Modification2[arr.Length];
                tcounts[i] = new int[arr.Length];
                int tcount = 0;
                for (int j = 0; j < arr.Length; j++)
                {
                    varMods[i][j] = GetMod(arr[j], labelMods);
                    tcounts[i][j] = modCounts.GetModificationCount(arr[j]);
                    tcount += tcounts[i][j];
                }

                if (tcount > maxMods)
                {
                    scores[i] = -1;
                }
                else
                {
                    valids.Add(i);
                }
            }
        }

        /// <summary>
        /// Used to decide whether neighbouring candidates share a mass; the strict comparison means
        /// a difference of exactly 1e-10 is not the same mass.
        /// </summary>
        internal static bool SameMass(double m1, double m2)
        {
            return Math.Abs(m1 - m2) < massMatchTol;
        }

        /// <summary>
        /// Looks the index up in the peptide cache when one is given; on a miss the peptide is
        /// fetched from the set and added, so a later lookup for the same index hits. A null cache
        /// just fetches.
        /// </summary>
        public static DatabasePeptidePair GetDatabasePeptidePair(long peptideIndex, PeptideSet peptideSet, ICache<long, DatabasePeptidePair> peptideCache)
        {
            DatabasePeptidePair p;
            if (peptideCache != null && peptideCache.ContainsKey(peptideIndex))
            {
                p = peptideCache[peptideIndex];
            }
            else
            {
                p = peptideSet.GetPeptide(peptideIndex);
                peptideCache?.Add(peptideIndex, p);
            }

            return p;
        }

        /// <summary>
        /// True when every listed protein is a decoy and false as soon as one is not; an empty list
        /// gives true.
        /// </summary>
        public static bool IsReverse(IEnumerable<int> protIndex, ProteinSet proteinSet)
        {
            foreach (int i in protIndex)
            {
                if (!proteinSet.GetIsDecoy(i))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks that, for each amino acid in aa, the sequence contains exactly the count in the
        /// parallel entry of aac. With aa K and count 2, PEKTIDEK passes and PEKTIDE fails. An
        /// empty aa list accepts any sequence. The sequence is scanned once per listed amino acid.
        /// </summary>
        public static bool IsValid(IEnumerable<char> sequence, IList<char> aa, IList<int> aac)
        {
            for (int i = 0; i < aa.Count; i++)
            {
                int ct = 0;
                foreach (char c in sequence)
                {
                    if (c == aa[i])
                    {
                        ct++;
                    }
                }
                if (ct != aac[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Same cache-then-fetch lookup as GetDatabasePeptidePair, keyed by the candidate's peptide
        /// index.
        /// </summary>
        public static DatabasePeptidePair GetDatabasePeptide(PeptideSet peptideSet, DatabaseModifiedPeptidePair dmp, ICache<long, DatabasePeptidePair> peptideCache)
        {
            if (peptideCache != null && peptideCache.ContainsKey(dmp.peptideIndex))
            {
                return peptideCache[dmp.peptideIndex];
            }
            else
            {
                DatabasePeptidePair p = peptideSet.GetPeptide(dmp.peptideIndex);
                peptideCache?.Add(dmp.peptideIndex, p);
                return p;
            }
        }

        /// <summary>
        /// Expands each pair by every label set in labelMods and returns all results in one array,
        /// grouped by input pair and then by label set.
        /// </summary>
        internal static ModifiedPeptidePair[] ApplyLabelModifications(IEnumerable<ModifiedPeptidePair> mpeps, Modification2[][] labelMods, bool hasDependentMods, Modification2[][][] dependentMods, DatabasePeptidePair p)
        {
            List<ModifiedPeptidePair> peps = new List<ModifiedPeptidePair>();
            foreach (ModifiedPeptidePair pep in mpeps)
            {
                peps.AddRange(ApplyLabelModifications(pep, labelMods, hasDependentMods, dependentMods, p));
            }
            return peps.ToArray();
        }

        /// <summary>
        /// Simple mode gives one result per label set; dependent mode can give several, one per
        /// combination of alternatives. A missing second peptide passes a null second sequence to
        /// the simple path.
        /// </summary>
        private static IEnumerable<ModifiedPeptidePair> ApplyLabelModifications(ModifiedPeptidePair mpep, Modification2[][] labelMods, bool hasDependentMods, Modification2[][][] dependentMods, DatabasePeptidePair p)
        {
            List<ModifiedPeptidePair> list = new List<ModifiedPeptidePair>();
            // dependentMods is read with the same index as labelMods, so in dependent mode it
            // needs one entry per label set.
            for (int i = 0; i < labelMods.Length; i++)
            {
                if (hasDependentMods)
                {
                    list.AddRange(ApplyLabelModificationsDependent(mpep, labelMods[i], dependentMods[i], p));
                }
                else
                {
                    list.Add(ApplyLabelModificationsSimple(mpep, labelMods[i], p.Peptide1.Sequence, p.Peptide2?.Sequence));
                }
            }

            return list;
        }

        /// <summary>
        /// Single-peptide version of the expansion above, with the same grouping of results.
        /// </summary>
        internal static ModifiedPeptide[] ApplyLabelModifications(IEnumerable<ModifiedPeptide> mpeps, Modification2[][] labelMods, bool hasDependentMods, Modification2[][][] dependentMods, DatabasePeptide p)
        {
            List<ModifiedPeptide> peps = new List<ModifiedPeptide>();
            foreach (ModifiedPeptide pep in mpeps)
            {
                peps.AddRange(ApplyLabelModifications(pep, labelMods, hasDependentMods, dependentMods, p));
            }
            return peps.ToArray();
        }

        private static IEnumerable<ModifiedPeptide> ApplyLabelModifications(ModifiedPeptide mpep, Modification2[][] labelMods, bool hasDependentMods, Modification2[][][] dependentMods, DatabasePeptide p)
        {
            List<ModifiedPeptide> list = new List<ModifiedPeptide>();
            for (int i = 0; i < labelMods.Length; i++)
            {
                if (hasDependentMods)
                {
                    list.AddRange(ApplyLabelModificationsDependent(mpep, labelMods[i], dependentMods[i], p));
                }
                else
                {
                    list.Add(ApplyLabelModificationsSimple(mpep, labelMods[i], p.Sequence));
                }
            }

            return list;
        }

        /// <summary>
        /// Builds, for one label set, every variant of the peptide in which each labelled position
        /// carries either the label or one of its dependent modifications. Positions are keyed 0
        /// for the N-terminus, 1 to L for residues and L + 1 for the C-terminus. Alternatives are
        /// collected per position, then GetAllCombinations picks one per position and each pick is
        /// applied to a fresh copy.
        /// </summary>
        private static ModifiedPeptide[] ApplyLabelModificationsDependent(ModifiedPeptide peptide, Modification2[] labelMods, Modification2[][] dependentModifications, DatabasePeptide p)
        {
            string ss = p.Sequence;
            bool isProteinNterm = p.IsProteinNterm;
            bool isProteinCterm = p.IsProteinCterm;
            Dictionary<int, List<Modification2>> mods = new Dictionary<int, List<Modification2>>();
            for (int i = 0; i < labelMods.Length; i++)
            {
                Modification2 labelMod = labelMods[i];
                Modification2[] dependentMods = dependentModifications[i];
                // An internal label is offered on every residue matching one of its amino acids
                // that carries no modification yet, ushort.MaxValue being the empty marker here.
                if (labelMod.IsInternal)
                {
                    // Each amino acid of the label is checked across the whole sequence, so a
                    // label covering two residue types places entries at positions of both.
                    for (int j = 0; j < labelMod.AaCount; j++)
                    {
                        for (int k = 0; k < ss.Length; k++)
                        {
                            if (ss[k] == labelMod.GetAaAt(j) && peptide.modifications.GetModificationAt(k) == ushort.MaxValue)
                            {
                                Add(mods, k + 1, labelMod);
                                foreach (Modification2 tmpMod in dependentMods)
                                {
                                    // Dependent modifications restricted away from a terminus are
                                    // not offered on the first or last residue; a NotTerm one is
                                    // excluded at both.
                                    ModificationPosition pos = tmpMod.Position;
                                    if ((pos == ModificationPosition.NotNterm || pos == ModificationPosition.NotTerm) && k == 0)
                                    {
                                        continue;
                                    }
                                    if ((pos == ModificationPosition.NotCterm || pos == ModificationPosition.NotTerm) && k == ss.Length - 1)
                                    {
                                        continue;
                                    }
                                    Add(mods, k + 1, tmpMod);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A non-internal label is treated as N-terminal when IsNterminal is set and as
                    // C-terminal otherwise.
                    if (labelMod.IsNterminal)
                    {
                        Add(mods, 0, labelMod);
                        foreach (Modification2 m in dependentMods)
                        {
                            // A protein-N-terminal dependent is offered only when the peptide
                            // starts its protein; the label itself is always added.
                            if (m.Position == ModificationPosition.ProteinNterm && !isProteinNterm)
                            {
                                continue;
                            }
                            Add(mods, 0, m);
                        }
                    }
                    else
                    {
                        Add(mods, ss.Length + 1, labelMod);
                        foreach (Modification2 m in dependentMods)
                        {
                            if (m.Position == ModificationPosition.ProteinCterm && !isProteinCterm)
                            {
                                continue;
                            }
                            Add(mods, ss.Length + 1, m);
                        }
                    }
                }
            }

            // keys and ns come from one enumeration of the dictionary, so count i and combination
            // entry i refer to the same position. Two positions with two alternatives each give
            // four variants; with no labelled positions there is one empty combination and the
            // result is a single unchanged copy.
            int[] keys = mods.Keys.ToArray();
            int[] ns = new int[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                ns[i] = mods[keys[i]].Count;
            }
            int[][] allcomb = GetAllCombinations(ns);
            List<ModifiedPeptide> res = new List<ModifiedPeptide>();
            foreach (int[] arr in allcomb)
            {
                Modification2[] mods2 = new Modification2[arr.Length];
                for (int i = 0; i < mods2.Length; i++)
                {
                    mods2[i] = mods[keys[i]][arr[i]];
                }
                res.Add(ApplyMods(keys, mods2, peptide.Copy(), ss.Length));
            }
            return res.ToArray();
        }

        /// <summary>
        /// Pair version of the dependent expansion: peptide 1 is handled as in the single case,
        /// then peptide 2 in the shifted index space, and the positions of both peptides are
        /// combined together.
        /// </summary>
        private static ModifiedPeptidePair[] ApplyLabelModificationsDependent(ModifiedPeptidePair peptide, Modification2[] labelMods, Modification2[][] dependentModifications, DatabasePeptidePair p)
        {
            string ss = p.Peptide1.Sequence;
            bool isProteinNterm = p.Peptide1.IsProteinNterm;
            bool isProteinCterm = p.Peptide1.IsProteinCterm;
            Dictionary<int, List<Modification2>> mods = new Dictionary<int, List<Modification2>>();
            for (int i = 0; i < labelMods.Length; i++)
            {
                Modification2 labelMod = labelMods[i];
                Modification2[] dependentMods = dependentModifications[i];
                if (labelMod.IsInternal)
                {
                    for (int j = 0; j < labelMod.AaCount; j++)
                    {
                        for (int k = 0; k < ss.Length; k++)
                        {
                            if (ss[k] == labelMod.GetAaAt(j) && peptide.modifications1.GetModificationAt(k) == ushort.MaxValue)
                            {
                                Add(mods, k + 1, labelMod);
                                foreach (Modification2 tmpMod in dependentMods)
                                {
                                    ModificationPosition pos = tmpMod.Position;
                                    if ((pos == ModificationPosition.NotNterm || pos == ModificationPosition.NotTerm) && k == 0)
                                    {
                                        continue;
                                    }
                                    if ((pos == ModificationPosition.NotCterm || pos == ModificationPosition.NotTerm) && k == ss.Length - 1)
                                    {
                                        continue;
                                    }
                                    Add(mods, k + 1, tmpMod);
                                }
                            }
                        }
                    }
                }
                else
                {
                    if (labelMod.IsNterminal)
                    {
                        Add(mods, 0, labelMod);
                        foreach (Modification2 m in dependentMods)
                        {
                            if (m.Position == ModificationPosition.ProteinNterm && !isProteinNterm)
                            {
                                continue;
                            }
                            Add(mods, 0, m);
                        }
                    }
                    else
                    {
                        Add(mods, ss.Length + 1, labelMod);
                        foreach (Modification2 m in dependentMods)
                        {
                            if (m.Position == ModificationPosition.ProteinCterm && !isProteinCterm)
                            {
                                continue;
                            }
                            Add(mods, ss.Length + 1, m);
                        }
                    }
                }
            }
            // The second peptide shares one position index space with the first. With lengths 5
            // and 4: 0 is N-term 1, 1 to 5 are residues of peptide 1, 6 is C-term 1, 7 is N-term
            // 2, 8 to 11 are residues of peptide 2, and 12 is C-term 2.
            // A pair without a second peptide labels the first one only.
            string ss2 = p.Peptide2?.Sequence ?? "";
            bool isProteinNterm2 = p.Peptide2?.IsProteinNterm ?? false;
            bool isProteinCterm2 = p.Peptide2?.IsProteinCterm ?? false;
            // The loop condition ends peptide 2 processing at once when there is no second
            // peptide.
            for (int i = 0; p.Peptide2 != null && i < labelMods.Length; i++)
            {
                Modification2 labelMod = labelMods[i];
                Modification2[] dependentMods = dependentModifications[i];
                if (labelMod.IsInternal)
                {
                    for (int j = 0; j < labelMod.AaCount; j++)
                    {
                        for (int k = 0; k < ss2.Length; k++)
                        {
                            if (ss2[k] == labelMod.GetAaAt(j) && peptide.modifications2.GetModificationAt(k) == ushort.MaxValue)
                            {
                                // Residue k of peptide 2 maps to index L1 + 2 + k + 1; with L1 5
                                // and L2 4, its last residue k 3 is index 11.
                                Add(mods, ss.Length + 2 + k + 1, labelMod);
                                foreach (Modification2 tmpMod in dependentMods)
                                {
                                    ModificationPosition pos = tmpMod.Position;
                                    if ((pos == ModificationPosition.NotNterm || pos == ModificationPosition.NotTerm) && k == 0)
                                    {
                                        continue;
                                    }
                                    if ((pos == ModificationPosition.NotCterm || pos == ModificationPosition.NotTerm) && k == ss2.Length - 1)
                                    {
                                        continue;
                                    }
                                    Add(mods, ss.Length + 2 + k + 1, tmpMod);
                                }
                            }
                        }
                    }
                }
                else
                {
                    if (labelMod.IsNterminal)
                    {
                        // Peptide 2's terminal labels use indices L1 + 2 and L1 + L2 + 3 and
                        // honour peptide 2's own protein-terminus flags.
                        Add(mods, ss.Length + 2, labelMod);
                        foreach (Modification2 m in dependentMods)
                        {
                            if (m.Position == ModificationPosition.ProteinNterm && !isProteinNterm2)
                            {
                                continue;
                            }
                            Add(mods, ss.Length + 2, m);
                        }
                    }
                    else
                    {
                        Add(mods, ss.Length + 2 + ss2.Length + 1, labelMod);
                        foreach (Modification2 m in dependentMods)
                        {
                            if (m.Position == ModificationPosition.ProteinCterm && !isProteinCterm2)
                            {
                                continue;
                            }
                            Add(mods, ss.Length + 2 + ss2.Length + 1, m);
                        }
                    }
                }
            }

            // All positions from both peptides enter one product, so label choices on the two
            // peptides vary independently.
            int[] keys = mods.Keys.ToArray();
            int[] ns = new int[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                ns[i] = mods[keys[i]].Count;
            }
            int[][] allcomb = GetAllCombinations(ns);
            List<ModifiedPeptidePair> res = new List<ModifiedPeptidePair>();
            foreach (int[] arr in allcomb)
            {
                Modification2[] mods2 = new Modification2[arr.Length];
                for (int i = 0; i < mods2.Length; i++)
                {
                    mods2[i] = mods[keys[i]][arr[i]];
                }
                // Both lengths go to ApplyMods so it can split indices back between the two
                // peptides.
                res.Add(ApplyMods(keys, mods2, peptide.Copy(), ss.Length, ss2.Length));
            }
            return res.ToArray();
        }


        /// <summary>
        /// Applies one chosen modification per key to the copy p, adding each delta mass; the copy
        /// is changed in place and returned.
        /// </summary>
        private static ModifiedPeptide ApplyMods(int[] keys, Modification2[] mods, ModifiedPeptide p, int seqLen)
        {
            for (int i = 0; i < keys.Length; i++)
            {
                ApplyMod(keys[i], mods[i], p, seqLen);
            }
            return p;
        }

        private static ModifiedPeptidePair ApplyMods(int[] keys, Modification2[] mods, ModifiedPeptidePair p, int seqLen1, int seqLen2)
        {
            for (int i = 0; i < keys.Length; i++)
            {
                ApplyMod(keys[i], mods[i], p, seqLen1, seqLen2);
            }
            return p;
        }

        /// <summary>
        /// Index 0 sets the N-terminal slot, seqLen + 1 the C-terminal slot and anything else
        /// residue index - 1; for seqLen 7, index 3 sets residue 2.
        /// </summary>
        private static void ApplyMod(int index, Modification2 mod, ModifiedPeptide p, int seqLen)
        {
            p.mass += mod.DeltaMass;
            if (index == 0)
            {
                p.modifications.NTermModification = mod.Index;
            }
            else if (index == seqLen + 1)
            {
                p.modifications.CTermModification = mod.Index;
            }
            else
            {
                int i = index - 1;
                p.modifications.SetModificationAt(i, mod.Index);
            }
        }

        /// <summary>
        /// Inverse of the pair index layout: terminal indices are tested first, then any index up
        /// to seqLen1 is a peptide 1 residue, and the rest belong to peptide 2 after subtracting
        /// seqLen1 + 3. With lengths 5 and 4, index 11 gives residue 3 of peptide 2 and index 12 is
        /// its C-terminus.
        /// </summary>
        private static void ApplyMod(int index, Modification2 mod, ModifiedPeptidePair p, int seqLen1, int seqLen2)
        {
            p.mass += mod.DeltaMass;
            if (index == 0)
            {
                p.modifications1.NTermModification = mod.Index;
            }
            else if (index == seqLen1 + 1)
            {
                p.modifications1.CTermModification = mod.Index;
            }
            else if (index == seqLen1 + 2)
            {
                p.modifications2.NTermModification = mod.Index;
            }
            else if (index == seqLen1 + seqLen2 + 3)
            {
                p.modifications2.CTermModification = mod.Index;
            }
            else if (index <= seqLen1)
            {
                int i = index - 1;
                p.modifications1.SetModificationAt(i, mod.Index);
            }
            else
            {
                int i = index - seqLen1 - 3;
                p.modifications2.SetModificationAt(i, mod.Index);
            }
        }

        /// <summary>
        /// Enumerates every index vector x with 0 &lt;= x[i] &lt; n[i], counting like an odometer
        /// with the last position turning fastest. For n [2, 3] it yields [0,0], [0,1], [0,2],
        /// [1,0], [1,1], [1,2]. The number of results is the product of n, so it grows quickly with
        /// the number of labelled positions. Each vector is a separate array.
        /// </summary>
        private static int[][] GetAllCombinations(int[] n)
        {
            List<int[]> list = new List<int[]>();
            int[] x = new int[n.Length];
            while (x != null)
            {
                list.Add(x);
                x = GetNext(x, n);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Copies the prefix, increments the rightmost position not yet at its maximum and resets
        /// everything after it; null signals that the last vector was reached.
        /// </summary>
        private static int[] GetNext(int[] x, int[] n)
        {
            int inc = GetIncrementPos(x, n);
            if (inc < 0)
            {
                return null;
            }
            int[] y = new int[x.Length];
            for (int i = 0; i < inc; i++)
            {
                y[i] = x[i];
            }
            // With n [2, 3], from [0, 2] the rightmost position that can still rise is 0, giving
            // [1, 0].
            y[inc] = x[inc] + 1;
            for (int i = inc + 1; i < x.Length; i++)
            {
                y[i] = 0;
            }
            return y;
        }

        /// <summary>
        /// Rightmost position still below n[i] - 1, or -1 when every position is at its maximum;
        /// for an empty n this is -1 at once.
        /// </summary>
        private static int GetIncrementPos(int[] x, int[] n)
        {
            for (int i = n.Length - 1; i >= 0; i--)
            {
                if (x[i] < n[i] - 1)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Appends mod to the alternatives for index, creating the list on first use; insertion
        /// order becomes the order of alternatives.
        /// </summary>
        private static void Add(IDictionary<int, List<Modification2>> map, int index, Modification2 mod)
        {
            if (!map.ContainsKey(index))
            {
                map.Add(index, new List<Modification2>());
            }
            map[index].Add(mod);
        }

        /// <summary>
        /// Applies a whole label set to one copy without alternatives: internal labels go on every
        /// matching residue that is still unmodified, each adding its delta mass, and terminal
        /// labels overwrite the terminus slot. A residue labelled by an earlier entry is no longer
        /// empty, so the first matching label in the set wins. A K label with delta d applied to
        /// PEKTIDEK adds 2d.
        /// </summary>
        private static ModifiedPeptide ApplyLabelModificationsSimple(ModifiedPeptide peptide, Modification2[] labelMods, string sequence)
        {
            // Works on a copy, so the input peptide stays unchanged and can be expanded by the
            // next label set.
            ModifiedPeptide pep = peptide.Copy();
            foreach (Modification2 mod in labelMods)
            {
                if (mod.IsInternal)
                {
                    for (int j = 0; j < mod.AaCount; j++)
                    {
                        for (int k = 0; k < sequence.Length; k++)
                        {
                            if (sequence[k] == mod.GetAaAt(j) && pep.modifications.GetModificationAt(k) == ushort.MaxValue)
                            {
                                pep.mass += mod.DeltaMass;
                                pep.modifications.SetModificationAt(k, mod.Index);
                            }
                        }
                    }
                }
                else
                {
                    if (mod.IsNterminal)
                    {
                        pep.mass += mod.DeltaMass;
                        pep.modifications.NTermModification = mod.Index;
                    }
                    else
                    {
                        pep.mass += mod.DeltaMass;
                        pep.modifications.CTermModification = mod.Index;
                    }
                }
            }
            return pep;
        }

        /// <summary>
        /// Pair version: internal labels are applied to residues of both peptides, and peptide 2 is
        /// skipped when sequence2 is null.
        /// </summary>
        private static ModifiedPeptidePair ApplyLabelModificationsSimple(ModifiedPeptidePair peptide, Modification2[] labelMods, string sequence1, string sequence2)
        {
            ModifiedPeptidePair pep = peptide.Copy();
            foreach (Modification2 mod in labelMods)
            {
                if (mod.IsInternal)
                {
                    for (int j = 0; j < mod.AaCount; j++)
                    {
                        for (int k = 0; k < sequence1.Length; k++)
                        {
                            if (sequence1[k] == mod.GetAaAt(j) && pep.modifications1.GetModificationAt(k) == ushort.MaxValue)
                            {
                                pep.mass += mod.DeltaMass;
                                pep.modifications1.SetModificationAt(k, mod.Index);
                            }
                        }
                        if (sequence2 != null)
                        {
                            for (int k = 0; k < sequence2.Length; k++)
                            {
                                if (sequence2[k] == mod.GetAaAt(j) && pep.modifications2.GetModificationAt(k) == ushort.MaxValue)
                                {
                                    pep.mass += mod.DeltaMass;
                                    pep.modifications2.SetModificationAt(k, mod.Index);
                                }
                            }
                        }
                    }
                }
                else
                {
                    if (mod.IsNterminal)
                    {
                        pep.mass += mod.DeltaMass;
                        pep.modifications1.NTermModification = mod.Index;
                        // Terminal labels are applied to both peptides when a second one is
                        // present, so the pair's mass then receives the delta twice.
                        if (sequence2 != null)
                        {
                            pep.mass += mod.DeltaMass;
                            pep.modifications2.NTermModification = mod.Index;
                        }
                    }
                    else
                    {
                        pep.mass += mod.DeltaMass;
                        pep.modifications1.CTermModification = mod.Index;
                        if (sequence2 != null)
                        {
                            pep.mass += mod.DeltaMass;
                            pep.modifications2.CTermModification = mod.Index;
                        }
                    }
                }
            }
            return pep;
        }

        /// <summary>
        /// Scores one theoretical mass list against the spectrum: matches are counted into n and k,
        /// then ScoreFuncM turns them into the best score over topx depths and rank rows.
        /// </summary>
        public static unsafe double ScoreQSearchEngineM(ScoreArgs args, int nmasses, double[] masses, short[] dependent, short[] ranks, int nspec, double* specMasses, int* specTopx, bool* used, float* n, int nlen, float* k, int klen, double mass, bool[] bins, int nbins, int[] binInds, ICachedAndromedaScore cachedAndromedaScore, int[] topIntens, out int nmatches)
        {
            // Allocated per call and sized to the mass list, so concurrent scorers never share
            // match flags.
            bool[] matched = new bool[nmasses];
            fixed (bool* matched2 = matched)
            {
                CountMatchesQSearchEngineM(args, nmasses, masses, dependent, ranks, nspec, specMasses, specTopx, bins, nbins, binInds, topIntens, n, k, klen, matched2, used);
            }
            // args.topx is the column count of each k row and must match the value used when k was
            // sized.
            return ScoreFuncM(n, nlen, k, args.topx, mass, cachedAndromedaScore, ranks, out nmatches);
        }

        /// <summary>
        /// Same as ScoreQSearchEngineM, except that every matching theoretical mass also adds its
        /// simplified annotation to matchedAnnots; annot must be indexed like masses.
        /// </summary>
        public static unsafe double ScoreQSearchEngineMCross(ScoreArgs args, int nmasses, double[] masses, short[] dependent, short[] ranks, int nspec, double* specMasses, int* specTopx, bool* used, float* n, int nlen, float* k, int klen, double mass, bool[] bins, int nbins, int[] binInds, ICachedAndromedaScore cachedAndromedaScore, int[] topIntens, out int nmatches, PeakAnnotation[] annot, ISet<AndromedaAnnotation> matchedAnnots)
        {
            bool[] matched = new bool[nmasses];
            fixed (bool* matched2 = matched)
            {
                CountMatchesQSearchEngineMCross(args, nmasses, masses, dependent, ranks, nspec, specMasses, specTopx, bins, nbins, binInds, topIntens, n, k, klen, matched2, used, annot, matchedAnnots);
            }
            return ScoreFuncM(n, nlen, k, args.topx, mass, cachedAndromedaScore, ranks, out nmatches);
        }

        /// <summary>
        /// Without ranks only row 0, the unrestricted counts, is scored; with ranks every row up to
        /// nlen is scored and the maximum kept. nmatches follows the row that produced the maximum,
        /// starting from row 0 and replaced only on strict improvement.
        /// </summary>
        public static unsafe double ScoreFuncM(float* n, int nlen, float* k, int topx, double mass, ICachedAndromedaScore cachedAndromedaScore, short[] ranks, out int nmatches)
        {
            int len;
            if (ranks == null)
            {
                len = 1;
            }
            else
            {
                len = nlen;
            }
            // Row 0 is scored first and provides the initial maximum and match count.
            double max = ScoreFuncM(n, k, topx, mass, cachedAndromedaScore, 0, out nmatches);
            if (len == 1)
            {
                return max;
            }
            for (int i = 1; i < len; i++)
            {
                double score;
                int tmpNmatches;
                score = ScoreFuncM(n, k, topx, mass, cachedAndromedaScore, i, out tmpNmatches);
                if (score > max)
                {
                    max = score;
                    nmatches = tmpNmatches;
                }
            }
            return max;
        }

        /// <summary>
        /// For row ind, tries each topx depth from topx down to the lower bound, scoring n
        /// theoretical masses with k2 matches among the top i + 1 peaks, and keeps the best. Counts
        /// are stored as floats and rounded back to integers. The result is at least 0, and
        /// nmatches stays 0 when no depth scores above 0.
        /// </summary>
        private static unsafe double ScoreFuncM(float* n, float* k, int topx, double mass, ICachedAndromedaScore cachedAndromedaScore, int ind, out int nmatches)
        {
            double max = 0;
            nmatches = 0;
            // The lower bound is the smaller of GetMinTopx(mass) - 1 and topx - 1, so the depth
            // topx is always tried.
            int minTopx = Math.Min(AndromedaScorePositioning.GetMinTopx(mass) - 1, topx - 1);
            for (int i = topx - 1; i >= minTopx; i--)
            {
                // Column i of row ind holds the matches counted when the top i + 1 peaks are
                // considered.
                int k2 = (int)Math.Round(k[ind * topx + i]);
                int n2 = (int)Math.Round(n[ind]);
                double t = cachedAndromedaScore.ScoreFunc(n2, k2, i + 1);
                if (t > max)
                {
                    max = t;
                    nmatches = k2;
                }
            }
            return max;
        }

        /// <summary>
        /// Fills n and k for one mass list. n[r] counts theoretical masses considered in row r, and
        /// k[r * topx + j] counts distinct spectrum peaks matched at depth j in that row; row 0
        /// takes every mass, row t + 1 only masses whose rank is below topIntens[t]. All buffers
        /// are reset first, so counts from an earlier list never leak in.
        /// </summary>
        public static unsafe void CountMatchesQSearchEngineM(ScoreArgs args, int nmasses, double[] masses, short[] dependent, short[] ranks, int nspec, double* specMasses, int* specTopx, bool[] bins, int nbins, int[] binInds, int[] topIntens, float* n, float* k, int klen, bool* matched, bool* used)
        {
            int topIntensLength = topIntens != null ? topIntens.Length : 0;
            for (int i = 0; i < klen; i++)
            {
                k[i] = 0;
            }
            for (int i = 0; i < nmasses; i++)
            {
                matched[i] = false;
            }
            for (int i = 0; i < nspec; i++)
            {
                used[i] = false;
            }
            for (int i = 0; i < topIntensLength + 1; i++)
            {
                n[i] = 0;
            }
            // With no peaks every count stays zero after the reset.
            if (specMasses == null || nspec == 0)
            {
                return;
            }

            for (int i = 0; i < nmasses; i++)
            {
                // A mass with a dependency is considered only after the mass it depends on
                // matched; entries are visited in order, so the dependency must come earlier in
                // the list to ever count as matched. Skipped masses count towards neither n nor k.
                if (dependent != null && dependent[i] >= 0 && !matched[dependent[i]])
                {
                    continue;
                }
                *n = *n + 1;
                for (int j = 0; j < topIntensLength; j++)
                {
                    // With null ranks the lifted comparison is false, so only row 0 grows.
                    if (ranks?[i] < topIntens[j])
                    {
                        n[j + 1] = n[j + 1] + 1;
                    }
                }
                double mi = masses[i];
                int binInd = binInds[i];
                // Masses whose bin index is at or past the bin count, or whose bin holds no peak,
                // are counted in n but skip the search; a negative bin index still goes to the
                // binary search.
                if (binInd >= nbins)
                {
                    continue;
                }
                if (binInd >= 0 && binInd < nbins && !bins[binInd])
                {
                    continue;
                }
                // Only the single nearest peak is tested, so a mass between two peaks can match at
                // most one of them.
                int ind = ClosestIndexM(specMasses, nspec, mi);
                if (ind < 0)
                {
                    continue;
                }
                double diff = Math.Abs(mi - specMasses[ind]);
                // A ppm tolerance scales with the theoretical mass: 20 ppm gives 0.02 at 1000 and
                // 0.01 at 500. The comparison below is strict.
                double tol = args.isPpm ? args.tolerance * mi * 1e-6 : args.tolerance;
                if (diff < tol)
                {
                    // Each spectrum peak adds to k once per list: a second theoretical mass
                    // hitting the same peak is marked matched, which unlocks its dependants, but
                    // adds no count.
                    if (!used[ind])
                    {
                        // A peak with specTopx value s is counted in every column from s to topx -
                        // 1; with s 3 and topx 12, columns 3 to 11 rise by one, so within a row
                        // deeper columns never hold fewer matches than shallower ones.
                        for (int j = specTopx[ind]; j < args.topx; j++)
                        {
                            k[j] = k[j] + 1;
                            for (int t = 0; t < topIntensLength; t++)
                            {
                                if (ranks?[i] < topIntens[t])
                                {
                                    k[(t + 1) * args.topx + j] = k[(t + 1) * args.topx + j] + 1;
                                }
                            }
                        }
                        used[ind] = true;
                    }
                    // Set even when the peak was already used, so dependants of this mass stay
                    // eligible.
                    matched[i] = true;
                }
            }
        }

        /// <summary>
        /// Copy of CountMatchesQSearchEngineM that also records the annotations of matching masses.
        /// </summary>
        public static unsafe void CountMatchesQSearchEngineMCross(ScoreArgs args, int nmasses, double[] masses, short[] dependent, short[] ranks, int nspec, double* specMasses, int* specTopx, bool[] bins, int nbins, int[] binInds, int[] topIntens, float* n, float* k, int klen, bool* matched, bool* used, PeakAnnotation[] annot, ISet<AndromedaAnnotation> matchedAnnots)
        {
            int topIntensLength = topIntens != null ? topIntens.Length : 0;
            for (int i = 0; i < klen; i++)
            {
                k[i] = 0;
            }
            for (int i = 0; i < nmasses; i++)
            {
                matched[i] = false;
            }
            for (int i = 0; i < nspec; i++)
            {
                used[i] = false;
            }
            for (int i = 0; i < topIntensLength + 1; i++)
            {
                n[i] = 0;
            }
            if (specMasses == null || nspec == 0)
            {
                return;
            }

            for (int i = 0; i < nmasses; i++)
            {
                if (dependent != null && dependent[i] >= 0 && !matched[dependent[i]])
                {
                    continue;
                }
                *n = *n + 1;
                for (int j = 0; j < topIntensLength; j++)
                {
                    if (ranks?[i] < topIntens[j])
                    {
                        n[j + 1] = n[j + 1] + 1;
                    }
                }
                double mi = masses[i];
                int binInd = binInds[i];
                if (binInd >= nbins)
                {
                    continue;
                }
                if (binInd >= 0 && binInd < nbins && !bins[binInd])
                {
                    continue;
                }
                int ind = ClosestIndexM(specMasses, nspec, mi);
                if (ind < 0)
                {
                    continue;
                }
                double diff = Math.Abs(mi - specMasses[ind]);
                double tol = args.isPpm ? args.tolerance * mi * 1e-6 : args.tolerance;
                if (diff < tol)
                {
                    if (!used[ind])
                    {
                        for (int j = specTopx[ind]; j < args.topx; j++)
                        {
                            k[j] = k[j] + 1;
                            for (int t = 0; t < topIntensLength; t++)
                            {
                                if (ranks?[i] < topIntens[t])
                                {
                                    k[(t + 1) * args.topx + j] = k[(t + 1) * args.topx + j] + 1;
                                }
                            }
                        }
                        used[ind] = true;
                    }
                    matched[i] = true;
                    // Added for every matching theoretical mass, including one whose peak was
                    // already used.
                    matchedAnnots.Add(GetAnnotation(annot, i));
                }
            }
        }

        /// <summary>
        /// Reduces an annotation string by removing, in this order, a trailing (+2) or (2+), then
        /// -H2O, then -NH3, each at most once. So y5-H2O(2+) becomes y5, while y5-H2O-NH3 keeps
        /// -H2O because that suffix is checked before -NH3 is removed.
        /// </summary>
        private static AndromedaAnnotation GetAnnotation(PeakAnnotation[] annot, int i)
        {
            string s = annot[i].ToString();
            if (s.EndsWith("(+2)") || s.EndsWith("(2+)"))
            {
                s = s.Substring(0, s.Length - 4);
            }
            if (s.EndsWith("-H2O"))
            {
                s = s.Substring(0, s.Length - 4);
            }
            if (s.EndsWith("-NH3"))
            {
                s = s.Substring(0, s.Length - 4);
            }
            return new AndromedaAnnotation(s);
        }

        /// <summary>
        /// Binary search for the entry nearest to value in an ascending array of length n,
        /// returning -1 only for n 0. An exact hit returns at once; otherwise lo ends at the first
        /// entry above value, values outside the range clamp to the ends, and between two
        /// neighbours the nearer wins with ties going to the lower one. For 100 and 200, value 160
        /// gives index 1 and value 150 gives index 0.
        /// </summary>
        public static unsafe int ClosestIndexM(double* array, int n, double value)
        {
            if (n == 0)
            {
                return -1;
            }
            int lo = 0;
            int hi = n;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (value < array[mid])
                {
                    hi = mid;
                }
                else if (value > array[mid])
                {
                    lo = mid + 1;
                }
                else
                {
                    return mid;
                }
            }
            if (lo == 0)
            {
                return 0;
            }
            if (lo == n)
            {
                return n - 1;
            }
            int neg = lo - 1;
            // Comparing the neighbour sum with 2 * value tells on which side of their midpoint
            // value lies without computing two differences.
            return array[lo] + array[neg] < 2 * value ? lo : neg;
        }

        /// <summary>
        /// Array version of the pointer search above, with identical rules and results.
        /// </summary>
        public static int ClosestIndexM(double[] array, int n, double value)
        {
            if (n == 0)
            {
                return -1;
            }
            int lo = 0;
            int hi = n;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (value < array[mid])
                {
                    hi = mid;
                }
                else if (value > array[mid])
                {
                    lo = mid + 1;
                }
                else
                {
                    return mid;
                }
            }
            if (lo == 0)
            {
                return 0;
            }
            if (lo == n)
            {
                return n - 1;
            }
            int neg = lo - 1;
            return array[lo] + array[neg] < 2 * value ? lo : neg;
        }
    }
}
