/*
 * AddSpectrum runs once per MS1 scan. It drops stale peaks, matches the scan's centroids to the
 * peaks being followed, rebuilds all isotope and SILAC clusters from scratch, and then lets the
 * subclass pick precursors. Subclasses work through the protected getters, GetBestPeaks,
 * SortCandidates and SetSequenced. SetSequenced records clusters in sets, and a rebuilt cluster
 * that matches a recorded one is replaced by that object, so its Sequenced flag carries over to
 * later scans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using MsLib.Util;

namespace DorleRaLibS.Realtime {
    /// <summary>A peak followed over the MS1 scans of an acquisition as they come in.</summary>
    public class RealTimePeak {
        public RealTimePeak(double mz, double rt, double intensity) {
            Mz = mz;
            FirstRt = LastRt = rt;
            LastIntensity = MaxIntensity = intensity;
        }

        public double Mz { get; private set; }
        public double FirstRt { get; }
        public double LastRt { get; private set; }
        public double LastIntensity { get; private set; }
        public double MaxIntensity { get; private set; }

        /// <summary>Takes the centroid of a new scan; the m/z is the intensity-weighted running mean.</summary>
        public void Update(double mz, double rt, double intensity) {
            // The old m/z is weighted by the highest intensity so far, not by the sum of
            // intensities. For example, Mz 500.000 with a maximum of 100 and a new centroid of
            // 500.002 at intensity 100 gives 500.001.
            Mz = (Mz * MaxIntensity + mz * intensity) / (MaxIntensity + intensity);
            LastRt = rt;
            LastIntensity = intensity;
            MaxIntensity = Math.Max(MaxIntensity, intensity);
        }
    }

    /// <summary>Peaks one isotope spacing of a charge apart, in ascending m/z.</summary>
    public class RealTimeIsotopeCluster {
        public RealTimeIsotopeCluster(RealTimePeak[] peaks, int charge) {
            Peaks = peaks;
            Charge = charge;
        }

        public RealTimePeak[] Peaks { get; }
        public int Charge { get; }
        public bool Sequenced { get; set; }
        /// <summary>
        /// Neutral mass from the lowest-m/z peak. For example, m/z 500.5 at charge 2 gives (500.5 −
        /// 1.00728) × 2 ≈ 998.985.
        /// </summary>
        public double Mass => (Peaks[0].Mz - Molecule.massProton) * Charge;
    }

    /// <summary>The isotope clusters of one peptide in its label states.</summary>
    public class RealTimeSilacCluster {
        public RealTimeSilacCluster(RealTimeIsotopeCluster[] isotopeClusters) {
            IsotopeClusters = isotopeClusters;
        }

        public RealTimeIsotopeCluster[] IsotopeClusters { get; }
        public bool Sequenced { get; set; }
    }

    /// <summary>
    /// Picks precursors for MS/MS while MS1 scans arrive: each scan's centroids extend the peaks
    /// followed so far, which are grouped into isotope clusters and, with labels, into SILAC
    /// clusters of label states 1 to 3 labeled residues apart. The subclasses decide in which
    /// order clusters are sequenced.
    /// </summary>
    public abstract class RealTimeAnalyzer {
        /// <summary>
        /// Used for matching peaks and isotope spacing. SILAC pairing allows twice this value.
        /// </summary>
        private const double matchTolPpm = 10;
        /// <summary>
        /// A peak not seen for longer than this, in retention time units, is dropped.
        /// </summary>
        private const double maxGap = 0.5;
        private readonly byte multiplicity;
        private readonly double[] labelShifts;
        private readonly List<RealTimePeak> peaks = new List<RealTimePeak>();
        private readonly HashSet<RealTimeIsotopeCluster> sequencedIso = new HashSet<RealTimeIsotopeCluster>();
        private readonly HashSet<RealTimeSilacCluster> sequencedSilac = new HashSet<RealTimeSilacCluster>();
        private RealTimeIsotopeCluster[] isotopeClusters = new RealTimeIsotopeCluster[0];
        private RealTimeSilacCluster[] silacClusters = new RealTimeSilacCluster[0];

        /// <summary>labels1 and labels2 name the label modifications of the two heavier states.</summary>
        protected RealTimeAnalyzer(byte multiplicity, string[] labels1, string[] labels2) {
            this.multiplicity = multiplicity;
            var shifts = new List<double>();
            // Multiplicity 2 uses only labels1 and multiplicity 3 uses both. Each state's shift is
            // the largest label mass, taken 1 to 3 times. For example, delta 8 gives 8, 16 and 24.
            // A state with no known label adds no shifts.
            foreach (string[] labels in new[] {labels1, labels2}.Take(Math.Max(0, multiplicity - 1))) {
                double delta = (labels ?? new string[0]).Where(Tables.Modifications.ContainsKey)
                    .Select(l => Tables.Modifications[l].DeltaMass).DefaultIfEmpty(0).Max();
                for (int n = 1; n <= 3 && delta > 0; n++) {
                    shifts.Add(n * delta);
                }
            }
            labelShifts = shifts.ToArray();
        }

        protected abstract RealTimePeak[] SequencingLogic(int topx);

        /// <summary>
        /// Takes the centroids of the MS1 scan at time rt and returns up to topx peaks to
        /// sequence now.
        /// </summary>
        public RealTimePeak[] AddSpectrum(double rt, double[] masses, float[] intensities, int topx) {
            // Removing stale peaks first keeps them from taking this scan's centroids.
            peaks.RemoveAll(p => rt - p.LastRt > maxGap);
            double[] known = peaks.Select(p => p.Mz).ToArray();
            int[] order = known.Order();
            // The sorted m/z values are taken before any peaks are added. order maps them back to
            // positions in peaks, which stay valid because new peaks are only appended. Peaks
            // created in this scan are therefore never matched by its later centroids.
            double[] sorted = known.SubArray(order);
            var updated = new HashSet<RealTimePeak>();
            for (int i = 0; i < masses.Length; i++) {
                int k = sorted.Length == 0 ? -1 : sorted.ClosestIndex(masses[i]);
                RealTimePeak p = k >= 0 ? peaks[order[k]] : null;
                // Only the closest peak is tried, and it takes at most one centroid per scan. At
                // m/z 500 the tolerance is 0.005.
                if (p != null && !updated.Contains(p) && Math.Abs(p.Mz - masses[i]) <= matchTolPpm * 1e-6 * masses[i]) {
                    p.Update(masses[i], rt, intensities[i]);
                    updated.Add(p);
                } else {
                    peaks.Add(new RealTimePeak(masses[i], rt, intensities[i]));
                }
            }
            BuildClusters();
            return SequencingLogic(topx);
        }

        private void BuildClusters() {
            RealTimePeak[] byMz = peaks.OrderBy(p => p.Mz).ToArray();
            double[] mz = byMz.Select(p => p.Mz).ToArray();
            var taken = new bool[byMz.Length];
            var result = new List<RealTimeIsotopeCluster>();
            // Seeds are taken in order of descending last intensity, and taken stops a peak from
            // joining two clusters.
            foreach (int i in Enumerable.Range(0, byMz.Length).OrderByDescending(i => byMz[i].LastIntensity)) {
                if (taken[i]) continue;
                List<int> best = null;
                int bestCharge = 0;
                // Charges are tried from 4 down to 1. The strict comparison below keeps the higher
                // charge when series lengths tie.
                for (int z = 4; z >= 1; z--) {
                    var series = new List<int> {i};
                    foreach (int dir in new[] {1, -1}) {
                        int cur = i;
                        while (true) {
                            // Each step goes one isotope spacing per charge up or down from the
                            // last accepted peak.
                            double target = mz[cur] + dir * MolUtil.isotopePatternDiff / z;
                            int k = mz.ClosestIndex(target);
                            if (k < 0 || taken[k] || series.Contains(k) || Math.Abs(mz[k] - target) > matchTolPpm * 1e-6 * target) break;
                            series.Add(k);
                            cur = k;
                        }
                    }
                    // A single peak never forms a cluster.
                    if (series.Count > 1 && (best == null || series.Count > best.Count)) {
                        best = series;
                        bestCharge = z;
                    }
                }
                if (best == null) continue;
                best.Sort();
                foreach (int k in best) taken[k] = true;
                // A sequenced cluster with the same charge that holds the lowest peak is reused.
                // Its old peak list and Sequenced flag are kept.
                RealTimeIsotopeCluster old = sequencedIso.FirstOrDefault(c => c.Charge == bestCharge && c.Peaks.Contains(byMz[best[0]]));
                result.Add(old ?? new RealTimeIsotopeCluster(best.Select(k => byMz[k]).ToArray(), bestCharge));
            }
            isotopeClusters = result.ToArray();
            var silac = new List<RealTimeSilacCluster>();
            if (multiplicity > 1) {
                var used = new HashSet<RealTimeIsotopeCluster>();
                // Ascending mass makes each SILAC cluster anchor on its lightest member.
                foreach (RealTimeIsotopeCluster light in isotopeClusters.OrderBy(c => c.Mass)) {
                    if (used.Contains(light)) continue;
                    var members = new List<RealTimeIsotopeCluster> {light};
                    foreach (double shift in labelShifts) {
                        // The first free cluster of the same charge within twice the ppm tolerance
                        // is taken as the heavy partner for each shift.
                        RealTimeIsotopeCluster heavy = isotopeClusters.FirstOrDefault(c => !used.Contains(c) && c != light &&
                            c.Charge == light.Charge && Math.Abs(c.Mass - light.Mass - shift) <= 2 * matchTolPpm * 1e-6 * c.Mass);
                        if (heavy != null && !members.Contains(heavy)) members.Add(heavy);
                    }
                    // A cluster with no partner stays out of SILAC clusters.
                    if (members.Count < 2) continue;
                    foreach (RealTimeIsotopeCluster m in members) used.Add(m);
                    // A sequenced SILAC cluster holding the same light cluster is reused, so its
                    // Sequenced flag carries over.
                    RealTimeSilacCluster old = sequencedSilac.FirstOrDefault(s => s.IsotopeClusters.Contains(light));
                    silac.Add(old ?? new RealTimeSilacCluster(members.ToArray()));
                }
            }
            silacClusters = silac.ToArray();
        }

        protected RealTimeSilacCluster[] GetUnsequencedSilacClusters() {
            return silacClusters.Where(s => !s.Sequenced).ToArray();
        }

        /// <summary>Unsequenced isotope clusters that are in no SILAC cluster.</summary>
        protected RealTimeIsotopeCluster[] GetUnsequencedIsotopeClusters() {
            var inSilac = new HashSet<RealTimeIsotopeCluster>(silacClusters.SelectMany(s => s.IsotopeClusters));
            return isotopeClusters.Where(c => !c.Sequenced && !inSilac.Contains(c)).ToArray();
        }

        protected RealTimeIsotopeCluster[] GetUnsequencedIsotopeClustersInSilac() {
            return silacClusters.SelectMany(s => s.IsotopeClusters).Where(c => !c.Sequenced).Distinct().ToArray();
        }

        /// <summary>The most intense peak (by last intensity) of each cluster, with the cluster.</summary>
        protected RealTimePeak[] GetBestPeaks(RealTimeIsotopeCluster[] clusters, out RealTimeIsotopeCluster[] associated) {
            associated = clusters;
            return clusters.Select(c => c.Peaks.OrderByDescending(p => p.LastIntensity).First()).ToArray();
        }

        /// <summary>The most intense peak of each SILAC cluster, with the SILAC cluster.</summary>
        protected RealTimePeak[] GetBestPeaks(RealTimeSilacCluster[] clusters, out RealTimeSilacCluster[] associated) {
            associated = clusters;
            return clusters.Select(s => s.IsotopeClusters.SelectMany(c => c.Peaks).OrderByDescending(p => p.LastIntensity).First()).ToArray();
        }

        /// <summary>The most intense peak of each SILAC cluster, with the isotope cluster it is in.</summary>
        protected RealTimePeak[] GetBestPeaks(RealTimeSilacCluster[] clusters, out RealTimeIsotopeCluster[] associated) {
            // The isotope cluster with the most intense peak stands for each SILAC cluster. Its
            // best peak is then found by the isotope-cluster overload.
            associated = clusters.Select(s => s.IsotopeClusters.OrderByDescending(c => c.Peaks.Max(p => p.LastIntensity)).First()).ToArray();
            return GetBestPeaks(associated, out associated);
        }

        /// <summary>Orders both arrays by the peaks' last intensity, highest first.</summary>
        protected static void SortCandidates<T>(ref T[] candidates, ref RealTimePeak[] peaks) {
            // Ordering the negated intensities sorts from highest to lowest. Both arrays must have
            // the same length.
            int[] order = peaks.Select(p => -p.LastIntensity).ToArray().Order();
            candidates = candidates.SubArray(order);
            peaks = peaks.SubArray(order);
        }

        protected void SetSequenced(RealTimeIsotopeCluster[] clusters) {
            foreach (RealTimeIsotopeCluster c in clusters) {
                c.Sequenced = true;
                // Recording the cluster lets BuildClusters reuse it in later scans.
                sequencedIso.Add(c);
            }
        }

        protected void SetSequenced(RealTimeSilacCluster[] clusters) {
            foreach (RealTimeSilacCluster s in clusters) {
                s.Sequenced = true;
                // Recording the SILAC cluster lets BuildClusters reuse it in later scans.
                sequencedSilac.Add(s);
            }
        }
    }
}
