/*
 * Builds label multiplets from the isotope clusters of one layer. Each cluster gets an
 * intensity-weighted monoisotopic mass, and each label state gets per-residue and terminal mass
 * deltas. FindLabelPairs then proposes pairs whose mass difference fits some residue count vector,
 * using a cache of elution profiles. FindLabelPartners merges those pairs greedily into multiplets
 * through an owner array mapping each cluster to its multiplet, and turns leftover clusters into
 * singletons. FillMultiplet then sets ratios, retention times and mass errors from records that
 * ReadSlimPeaks loads. The order matters: ratios must be filled before CalcRatioMedians reads
 * them, and the median curves must exist before the ratios are normalized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data.Pdetect;
using MsLib.Raw;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Features {
    public static partial class LabelAssembly {
        /// <summary>
        /// Joins the isotope clusters of a layer into multiplets. With several label states,
        /// clusters of one charge that co-elute with correlated profiles and whose masses differ
        /// by the label shift of some numbers of labeled residues (up to maxLabeledAa, give or take
        /// maxIsotopeDiff isotope spacings) are paired, the best correlated pairs first; every
        /// cluster left over is a multiplet of its own. The multiplets get their label states'
        /// clusters, mass shifts, intensities, ratios (normalized by the intensity-dependent
        /// median ratio written as the quartiles), retention times and a bootstrap mass error from
        /// the peaks' centroids stored at t2Path.
        /// </summary>
        public static void FindLabelPartners(BasicParams mqpar, GroupParams param, int maxIsotopeDiff, RawLayer rawLayer,
            IPeakDetection3DResult peaks, string t2Path) {
            int n = peaks.IsotopeClusterCount;
            double[] centerMz = peaks.CenterMz;
            double[] intensities = peaks.Intensities;
            IsotopeCluster[] clusters = Enumerable.Range(0, n).Select(peaks.GetIsotopeCluster).ToArray();
            double[] masses = clusters.Select(ic => MonoisotopicMass(ic, centerMz, intensities)).ToArray();
            // A Multiplicity below 1 still counts as one state. In that case labeledAas is empty,
            // so no pairs are searched.
            int nstates = Math.Max(1, (int) param.Multiplicity);
            char[] labeledAas = nstates > 1 ? param.GetCharLabeledAAs() : new char[0];
            double[][] aaDeltas = new double[nstates][];
            double[] termDeltas = new double[nstates];
            // Each AminoAcidLabel adds its delta to its residue's slot, and a residue not in
            // labeledAas is ignored. Every other label kind adds to the terminal delta. Deltas for
            // the same slot are summed. With one state, the rows of aaDeltas stay null, and only
            // the pairing path reads them.
            if (nstates > 1) {
                LabelModification[][] lmods = param.GetLmods();
                for (int s = 0; s < nstates; s++) {
                    aaDeltas[s] = new double[labeledAas.Length];
                    foreach (LabelModification lm in lmods[s]) {
                        if (lm is AminoAcidLabel aal) {
                            int k = Array.IndexOf(labeledAas, aal.Aa);
                            if (k >= 0) aaDeltas[s][k] += lm.DeltaMass;
                        } else {
                            termDeltas[s] += lm.DeltaMass;
                        }
                    }
                }
            }
            var multiplets = new List<Multiplet>();
            // Maps each cluster to the index of its multiplet, and holds -1 while the cluster is
            // still unassigned.
            var owner = Enumerable.Repeat(-1, n).ToArray();
            if (nstates > 1) {
                List<(LabelPair pair, int hi, int lo)> pairs = FindLabelPairs(peaks, clusters, masses, param, maxIsotopeDiff,
                    labeledAas, aaDeltas, termDeltas, nstates);
                // Greedy, strongest correlation first. A placed cluster is never moved, so a
                // weaker pair that conflicts with a stronger one is dropped. OrderByDescending is
                // stable, so equal correlations keep the order in which they were found.
                foreach ((LabelPair lp, int hi, int lo) in pairs.OrderByDescending(p => p.pair.Correlation)) {
                    int mHi = owner[lp.Index1], mLo = owner[lp.Index2];
                    // When neither cluster is placed, they open a new multiplet: Index1 takes the
                    // slot of state hi and Index2 the slot of state lo. The mass differences come
                    // from StateShifts for the pair's counts.
                    if (mHi < 0 && mLo < 0) {
                        var slots = Enumerable.Repeat(-1, nstates).ToArray();
                        slots[hi] = lp.Index1;
                        slots[lo] = lp.Index2;
                        owner[lp.Index1] = owner[lp.Index2] = multiplets.Count;
                        multiplets.Add(new Multiplet(slots, new int[nstates],
                            StateShifts(lp.LabelCounts, aaDeltas, termDeltas)) {AaCounts = lp.LabelCounts});
                        continue;
                    }
                    // When exactly one cluster is already placed, the pair can only add the other
                    // cluster to that multiplet. This needs equal counts, an empty target slot,
                    // and the placed cluster sitting in this pair's state for it. For example, a
                    // multiplet holding x in state 0 and y in state 1 gains z in slot 2 from a
                    // pair (z in state 2, x in state 0). When both clusters are placed, nothing
                    // changes.
                    int m = mHi >= 0 ? mHi : mLo;
                    int free = mHi >= 0 ? lo : hi;
                    int other = mHi >= 0 ? lp.Index2 : lp.Index1;
                    Multiplet mp = multiplets[m];
                    if ((mHi < 0 || mLo < 0) && mp.AaCounts.SequenceEqual(lp.LabelCounts) && mp.IsotopeClusterIndices[free] < 0 &&
                        mp.IsotopeClusterIndices[mHi >= 0 ? hi : lo] == (mHi >= 0 ? lp.Index1 : lp.Index2)) {
                        mp.IsotopeClusterIndices[free] = other;
                        owner[other] = m;
                    }
                }
            }
            // Every unassigned cluster becomes a singleton in slot 0, with zero mass differences
            // and all-zero counts. This happens whatever label state it may carry.
            for (int i = 0; i < n; i++) {
                if (owner[i] >= 0) continue;
                var slots = Enumerable.Repeat(-1, nstates).ToArray();
                slots[0] = i;
                owner[i] = multiplets.Count;
                multiplets.Add(new Multiplet(slots, new int[nstates], new double[nstates]) {AaCounts = new int[labeledAas.Length]});
            }
            // Loads the records of only those peaks that are members of some cluster.
            Dictionary<int, SlimPeak2> slimPeaks = ReadSlimPeaks(t2Path, clusters.SelectMany(ic => ic.Members));
            for (int i = 0; i < multiplets.Count; i++) {
                // Passing i lets each cluster record the index of its multiplet.
                FillMultiplet(multiplets[i], i, clusters, masses, mqpar.CalcPeakProperties, rawLayer, peaks, intensities, slimPeaks);
            }
            peaks.Multiplets = multiplets.ToArray();
            // A median curve exists only for state pairs that are present: 1/0 with two or more
            // states, and 2/0 and 2/1 with three or more. Otherwise an empty dictionary is used.
            peaks.Medians10 = nstates > 1 ? CalcRatioMedians(multiplets, 1, 0, param.maxLabeledAa + 1) : new Dictionary<int, LinearInterpolator>();
            peaks.Medians20 = nstates > 2 ? CalcRatioMedians(multiplets, 2, 0, param.maxLabeledAa + 1) : new Dictionary<int, LinearInterpolator>();
            peaks.Medians21 = nstates > 2 ? CalcRatioMedians(multiplets, 2, 1, param.maxLabeledAa + 1) : new Dictionary<int, LinearInterpolator>();
            foreach (Multiplet m in multiplets) {
                for (int i = 1; i < nstates; i++) {
                    for (int j = 0; j < i; j++) {
                        var medians = i == 1 ? peaks.Medians10 : j == 0 ? peaks.Medians20 : peaks.Medians21;
                        // Normalizes each ratio against the curve for its state pair, using the
                        // multiplet's total intensity and its counts.
                        ReQuantification.GetRatioNorm(m.GetRatio(i, j), m.Intensities.Sum(), out double rnorm, medians,
                            m.AaCounts, param.maxLabeledAa + 1);
                        m.SetNormalizedRatio(i, j, rnorm);
                    }
                }
            }
            // Runs after normalization, so the quartiles reflect the normalized ratios.
            peaks.WriteQuartiles();
        }

        /// <summary>
        /// The intensity-weighted monoisotopic mass of a cluster: each member's neutral mass less
        /// its isotope position times the isotope spacing; members before the pattern start are
        /// left out.
        /// </summary>
        private static double MonoisotopicMass(IsotopeCluster ic, double[] centerMz, double[] intensities) {
            // Example: charge 2, m/z 500.5, isotope position 1 gives (500.5 − proton mass)·2 − 1
            // spacing. A negative IsotopePatternStart makes the first members negative, so they
            // are skipped.
            double sum = 0, weight = 0;
            for (int j = 0; j < ic.Members.Length; j++) {
                int iso = j + ic.IsotopePatternStart;
                if (iso < 0) continue;
                int m = ic.Members[j];
                double w = intensities[m];
                sum += w * ((centerMz[m] - Molecule.massProton) * ic.Charge - iso * MolUtil.isotopePatternDiff);
                weight += w;
            }
            // The fallback applies when no weight remains, meaning all members were skipped or had
            // zero intensity. It then uses the first member's neutral mass without any isotope
            // correction.
            return weight > 0 ? sum / weight : (centerMz[ic.Members[0]] - Molecule.massProton) * ic.Charge;
        }

        /// <summary>The mass shift of each label state from state 0 for the given labeled residue counts.</summary>
        private static double[] StateShifts(int[] counts, double[][] aaDeltas, double[] termDeltas) {
            // State 0 always gets 0. For example, counts {2} with residue deltas 0 and 8 and equal
            // terminal deltas give 16 for state 1.
            var result = new double[aaDeltas.Length];
            for (int s = 0; s < result.Length; s++) {
                result[s] = termDeltas[s] - termDeltas[0];
                for (int k = 0; k < counts.Length; k++) {
                    result[s] += counts[k] * (aaDeltas[s][k] - aaDeltas[0][k]);
                }
            }
            return result;
        }

        /// <summary>All vectors of labeled residue counts with a total of 1 to maxTotal.</summary>
        private static List<int[]> CountVectors(int nAas, int maxTotal) {
            // Recursively enumerates every non-negative vector whose sum is at most maxTotal,
            // except the zero vector. For nAas 2 and maxTotal 2 it gives (0,1), (0,2), (1,0),
            // (1,1) and (2,0). The Clone is needed because c is reused throughout.
            var result = new List<int[]>();
            void Rec(int[] c, int k, int left) {
                if (k == nAas) {
                    if (c.Sum() > 0) result.Add((int[]) c.Clone());
                    return;
                }
                for (int v = 0; v <= left; v++) {
                    c[k] = v;
                    Rec(c, k + 1, left - v);
                }
                c[k] = 0;
            }
            // With no labeled residues the list stays empty, so FindLabelPairs finds nothing.
            if (nAas > 0) Rec(new int[nAas], 0, maxTotal);
            return result;
        }

        /// <summary>
        /// Returns candidate pairs together with their higher and lower state indices. A pair may
        /// be listed more than once, for other d, counts or states, and the greedy merge keeps
        /// whichever copy comes first.
        /// </summary>
        private static List<(LabelPair, int, int)> FindLabelPairs(IPeakDetection3DResult peaks, IsotopeCluster[] clusters,
            double[] masses, GroupParams param, int maxIsotopeDiff, char[] labeledAas, double[][] aaDeltas,
            double[] termDeltas, int nstates) {
            var result = new List<(LabelPair, int, int)>();
            List<int[]> countVectors = CountVectors(labeledAas.Length, Math.Max(1, param.maxLabeledAa));
            // Caches each cluster's profile and start, so it is computed at most once however many
            // pairs involve the cluster.
            var profiles = new Dictionary<int, (double[], int)>();
            (double[], int) Profile(int i) {
                if (!profiles.TryGetValue(i, out var p)) {
                    double[] prof = CalcIsotopeClusterProfile(clusters[i], out int start, peaks.GetPeak, true);
                    profiles.Add(i, p = (prof, start));
                }
                return p;
            }
            // Pairs are only formed within one charge group. The masses of each group are sorted
            // so a range search can find the targets.
            foreach (int[] byCharge in peaks.GetIsoClusterIdsByCharge(1, param.maxCharge)) {
                int[] order = byCharge.OrderBy(i => masses[i]).ToArray();
                double[] sorted = order.Select(i => masses[i]).ToArray();
                for (int lo = 0; lo < nstates; lo++) {
                    for (int hi = lo + 1; hi < nstates; hi++) {
                        foreach (int[] counts in countVectors) {
                            double shift = termDeltas[hi] - termDeltas[lo];
                            for (int k = 0; k < counts.Length; k++) {
                                shift += counts[k] * (aaDeltas[hi][k] - aaDeltas[lo][k]);
                            }
                            // Count vectors whose shift between these two states has a magnitude
                            // below 0.5 are skipped, so clusters are never paired by a near-zero
                            // shift.
                            if (Math.Abs(shift) < 0.5) continue;
                            foreach (int a in order) {
                                for (int d = -maxIsotopeDiff; d <= maxIsotopeDiff; d++) {
                                    double target = masses[a] + shift + d * MolUtil.isotopePatternDiff;
                                    // The window is three times isotopeMatchTol, taken either in
                                    // ppm of the target or absolute. For example, 10 ppm at 2000
                                    // gives ±0.06.
                                    double tol = param.isotopeMatchTolInPpm ? 3 * param.isotopeMatchTol * 1e-6 * target : 3 * param.isotopeMatchTol;
                                    // The scan starts at the index CeilIndex gives for target −
                                    // tol and walks up to target + tol. The q >= 0 guard ends the
                                    // scan when that index is negative.
                                    int start = sorted.CeilIndex(target - tol);
                                    for (int q = start; q >= 0 && q < sorted.Length && sorted[q] <= target + tol; q++) {
                                        int b = order[q];
                                        IsotopeCluster ica = clusters[a], icb = clusters[b];
                                        // A cluster is never paired with itself, nor with one
                                        // whose retention time range does not overlap.
                                        if (b == a || ica.RetentionTimeMin > icb.RetentionTimeMax || icb.RetentionTimeMin > ica.RetentionTimeMax) {
                                            continue;
                                        }
                                        (double[] pa, int sa) = Profile(a);
                                        (double[] pb, int sb) = Profile(b);
                                        double corr = Correlate(pa, sa, pb, sb);
                                        if (corr >= param.isotopeTimeCorrelation) {
                                            // b matched a's mass plus the shift from lo to hi, so
                                            // b is passed first with hi. The counts are cloned
                                            // because countVectors entries are shared.
                                            result.Add((new LabelPair(b, a, (int[]) counts.Clone(), corr), hi, lo));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>The records of the peaks asked for, read in one pass over the file.</summary>
        private static Dictionary<int, SlimPeak2> ReadSlimPeaks(string path, IEnumerable<int> indices) {
            // Record i in the file belongs to peak i, so reading stops after the largest wanted
            // index or at the end of the stream. A missing file or an empty request returns an
            // empty dictionary, which leaves every MassError unset.
            var wanted = new HashSet<int>(indices);
            var result = new Dictionary<int, SlimPeak2>();
            if (!File.Exists(path) || wanted.Count == 0) {
                return result;
            }
            int max = wanted.Max();
            BinaryReader reader = FileUtils.GetBinaryReader(path);
            for (int i = 0; i <= max && reader.BaseStream.Position < reader.BaseStream.Length; i++) {
                var p = new SlimPeak2(reader);
                if (wanted.Contains(i)) result.Add(i, p);
            }
            reader.Close();
            return result;
        }

        private static void FillMultiplet(Multiplet m, int index, IsotopeCluster[] clusters, double[] masses, bool calcProfiles,
            RawLayer rawLayer, IPeakDetection3DResult peaks, double[] intensities, Dictionary<int, SlimPeak2> slimPeaks) {
            int[] ics = m.IsotopeClusterIndices;
            // Every multiplet built above has at least one filled slot, so First finds one.
            int first = ics.First(i => i >= 0);
            double rt = 0, sumIntens = 0, corr = 0, rtMin = double.MaxValue, rtMax = double.MinValue;
            m.IsotopePatterns = new double[ics.Length][];
            for (int s = 0; s < ics.Length; s++) {
                if (ics[s] < 0) {
                    m.IsotopePatterns[s] = new double[0];
                    continue;
                }
                IsotopeCluster ic = clusters[ics[s]];
                ic.MultipletIndex = index;
                m.IsotopePatternStarts[s] = ic.IsotopePatternStart;
                m.Intensities[s] = ic.Intensity;
                // The isotope offset of slot s is the observed mass difference from the first
                // filled slot, minus the expected label difference, in spacings. For example, with
                // a spacing near 1, (9.01 − 8.01) rounds to 1.
                m.Shifts[s] = (int) Math.Round((masses[ics[s]] - masses[first] - (m.MassDiffs[s] - m.MassDiffs[Array.IndexOf(ics, first)])) /
                                               MolUtil.isotopePatternDiff);
                m.IsotopePatterns[s] = CalcIsotopePattern(ic, intensities);
                rt += ic.Intensity * ic.RetentionTime;
                corr += ic.Intensity * ic.IsotopeCorrelation;
                sumIntens += ic.Intensity;
                rtMin = Math.Min(rtMin, ic.RetentionTimeMin);
                rtMax = Math.Max(rtMax, ic.RetentionTimeMax);
            }
            for (int i = 1; i < ics.Length; i++) {
                for (int j = 0; j < i; j++) {
                    // A ratio is set only when both intensities are positive.
                    if (m.Intensities[i] > 0 && m.Intensities[j] > 0) {
                        m.SetRatio(i, j, m.Intensities[i] / m.Intensities[j]);
                    }
                }
            }
            // Intensity-weighted retention time. It falls back to the first cluster's time when
            // the intensities sum to 0.
            m.RetentionTime = sumIntens > 0 ? rt / sumIntens : clusters[first].RetentionTime;
            m.RetentionTimeMin = rtMin;
            m.RetentionTimeMax = rtMax;
            m.TheorIsotopeCorr = sumIntens > 0 ? corr / sumIntens : 0;
            if (calcProfiles) {
                m.Profiles = ics.Select(i => i < 0 ? new double[0] : CalcIsotopeClusterProfile(clusters[i], out _, peaks.GetPeak, true)).ToArray();
                // The FWHM comes from the first filled slot only, with its frame indices mapped to
                // times starting at start.
                double[] prof = CalcIsotopeClusterProfile(clusters[first], out int start, peaks.GetPeak, false);
                double[] times = Enumerable.Range(start, prof.Length).Select(rawLayer.GetTime).ToArray();
                m.RetentionTimeFwhm = CalcFwhm(times, prof);
            } else {
                m.Profiles = ics.Select(_ => new double[0]).ToArray();
            }
            // A mass error is computed only when every member peak of every filled slot has a
            // record; otherwise MassError is left as it was.
            if (ics.Where(i => i >= 0).All(i => clusters[i].Members.All(slimPeaks.ContainsKey))) {
                m.MassError = FeatureDetectionUtil.GetMassErrorEstimate(ics, m.IsotopePatternStarts, m.MassDiffs, i => clusters[i], slimPeaks);
            }
        }

        /// <summary>
        /// For each combination of labeled residue counts, the median log ratio of state i to
        /// state j as a function of log intensity: the multiplets sorted by intensity in groups of
        /// at least 50, each group's medians as a point.
        /// </summary>
        private static Dictionary<int, LinearInterpolator> CalcRatioMedians(IList<Multiplet> multiplets, int i, int j, int n) {
            var result = new Dictionary<int, LinearInterpolator>();
            // Keeps only defined positive ratios and groups the multiplets by their counts key.
            foreach (var group in multiplets.Where(m => !double.IsNaN(m.GetRatio(i, j)) && m.GetRatio(i, j) > 0)
                .GroupBy(m => ReQuantification.CountsKey(m.AaCounts, n))) {
                Multiplet[] ms = group.OrderBy(m => m.Intensities.Sum()).ToArray();
                // Groups of fewer than 100 form one bin. For 130 multiplets, nbins is 2, and the
                // skip and take arithmetic splits them 65 and 65.
                int nbins = Math.Max(1, ms.Length / 50);
                var xs = new List<double>();
                var ys = new List<double>();
                for (int b = 0; b < nbins; b++) {
                    Multiplet[] bin = ms.Skip(b * ms.Length / nbins).Take((b + 1) * ms.Length / nbins - b * ms.Length / nbins).ToArray();
                    xs.Add(bin.Select(m => Math.Log(m.Intensities.Sum())).ToArray().Median());
                    ys.Add(bin.Select(m => Math.Log(m.GetRatio(i, j))).ToArray().Median());
                }
                var li = new LinearInterpolator(xs, ys);
                li.FlattenEnds();
                result.Add(group.Key, li);
            }
            return result;
        }
    }
}
