/*
 * Requantifies, from MS1 spectra, the isotope clusters of identified peptides whose multiplets
 * lack one or more label states. ReQuantify gathers (multiplet, state, sequence) triples from the
 * MS/MS identifications and, for dependent runs, the dependent peptides. For each incomplete
 * multiplet it derives each state's mass from the sequence's labeled residue counts and
 * StateDeltas. SumAt then reads the spectra at the cluster's member m/z, shifted to each state,
 * and those intensities become pairwise ratios with their normalization. Results keyed by cluster
 * index are written once, after all multiplets, then the run layer is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Num;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Search;
using MsLib.Raw;
using MsLib.Search;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Features {
    public static partial class ReQuantification {
        /// <summary>
        /// Quantifies the label states of identified multiplets that feature detection found only
        /// in part, from the MS1 spectra: at the m/z where each state's isotopes must lie (the
        /// identified sequence gives the labeled residues), the highest intensity within the
        /// isotope match tolerance is summed over the scans of the cluster found. The ratios of
        /// all states, normalized like those of complete multiplets, go to the run layer's
        /// requantification file under the index of the cluster found.
        /// </summary>
        public static void ReQuantify(string mqparFile, int fileIndex) {
            ReQuantify(mqparFile, fileIndex, false);
        }

        /// <summary>ReQuantify, for the dependent peptides as well as the identified ones.</summary>
        public static void ReQuantifyDependentPeptides(string mqparFile, int fileIndex) {
            ReQuantify(mqparFile, fileIndex, true);
        }

        private static void ReQuantify(string mqparFile, int fileIndex, bool dependent) {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            GroupParams gp = mqpar.GetGroupParamsForFile(fileIndex);
            RunLayer runLayer = new Run(mqpar.FilePaths[fileIndex]).GetPosLayer();
            var ratioInfo = new Dictionary<int, double[][]>();
            var intensityInfo = new Dictionary<int, double[]>();
            int n = gp.Multiplicity;
            // With a multiplicity of one there are no ratios, yet the empty dictionaries are still
            // written below.
            if (n > 1) {
                PeakListLayerData pl = runLayer.PeakListLayer;
                char[] aas = gp.GetCharLabeledAAs();
                double[][] deltas = StateDeltas(gp, aas, n);
                var raw = new RawLayerMs1(runLayer.RawFileLayer) {Buffered = true};
                var identified = new List<(int multiplet, int state, string sequence)>();
                Identifications iden = runLayer.MultiIdentifications;
                // A missing scan number array counts as no identifications.
                int[] scans = iden.ScanNumbers ?? new int[0];
                for (int i = 0; i < scans.Length; i++) {
                    AndromedaPeptide[] peps = iden.GetPeptidesAt(i);
                    int[] info = pl.GetMultipletInfoForMsmsScanNumber(scans[i]);
                    if (peps == null || peps.Length == 0 || info == null) continue;
                    // Only the first peptide at a scan is used; the state defaults to 0 when the
                    // multiplet info carries no state.
                    identified.Add((info[0], info.Length > 1 ? info[1] : 0, peps[0].Peptide1.Sequence));
                }
                if (dependent && runLayer.MultiDpi != null) {
                    var dpi = runLayer.MultiDpi;
                    for (int i = 0; i < dpi.Count; i++) {
                        int[] info = pl.GetMultipletInfoForMsmsScanNumber(dpi.GetModScanNumber(i));
                        // Decoys, entries without a peptide and scans not assigned to a multiplet
                        // are skipped.
                        if (dpi.GetDecoy(i) || dpi.GetPeptide(i) == null || info == null) continue;
                        identified.Add((info[0], info.Length > 1 ? info[1] : 0, dpi.GetBaseSequence(i)));
                    }
                }
                foreach ((int mInd, int state, string sequence) in identified) {
                    Multiplet m = pl.GetMultiplet(mInd);
                    // Multiplets in which every state has a cluster were quantified by feature
                    // detection and are left alone.
                    if (m == null || m.IsotopeClusterIndices.All(x => x >= 0)) continue;
                    // The cluster of the identified state is taken, the state clamped to the last
                    // slot; if that slot is empty, the first state that has a cluster stands in.
                    int icInd = m.IsotopeClusterIndices[Math.Min(state, m.IsotopeClusterIndices.Length - 1)];
                    if (icInd < 0) icInd = m.IsotopeClusterIndices.First(x => x >= 0);
                    // A cluster reached by several identifications is quantified once, with the
                    // sequence that came first.
                    if (ratioInfo.ContainsKey(icInd)) continue;
                    int[] counts = aas.Select(aa => GetAaCount(aa, sequence)).ToArray();
                    // Example: with state 1 deltas of 8 and 10 for two labeled residues, a
                    // sequence with two of the first and one of the second gives a state 1 mass of
                    // 26.
                    double[] stateMass = Enumerable.Range(0, n).Select(s => counts.Select((c, k) => c * deltas[s][k]).Sum()).ToArray();
                    IsotopeCluster ic = pl.GetIsotopeCluster(icInd);
                    int own = Array.IndexOf(m.IsotopeClusterIndices, icInd);
                    double[] intensities = new double[n];
                    for (int s = 0; s < n; s++) {
                        // The shift is relative to the found cluster's own state: state 1 at 26,
                        // own state 0 at 0 and charge 2 give +13 m/z for every member.
                        double shiftMz = (stateMass[s] - stateMass[own]) / ic.Charge;
                        intensities[s] = SumAt(raw, ic.Members.Select(p => pl.CenterMz[p] + shiftMz).ToArray(), ic.RetentionTimeMin,
                            ic.RetentionTimeMax, gp.isotopeMatchTol, gp.isotopeMatchTolInPpm);
                    }
                    // One ratio per unordered pair of states, so n = 3 gives three.
                    double[] ratios = new double[n * (n - 1) / 2];
                    double[] norm = new double[ratios.Length];
                    for (int i = 1; i < n; i++) {
                        for (int j = 0; j < i; j++) {
                            // Pairs are packed row by row: (1,0) to 0, (2,0) to 1, (2,1) to 2.
                            // Each ratio is state i over state j, NaN when state j has no
                            // intensity.
                            int k = i * (i - 1) / 2 + j;
                            ratios[k] = intensities[j] > 0 ? intensities[i] / intensities[j] : double.NaN;
                            // Pairs with i = 1 use Medians10, other pairs against state 0 use
                            // Medians20, the rest Medians21; the summed intensity of all states
                            // goes along.
                            var medians = i == 1 ? pl.Medians10 : j == 0 ? pl.Medians20 : pl.Medians21;
                            GetRatioNorm(ratios[k], intensities.Sum(), out norm[k], medians, counts, gp.maxLabeledAa + 1);
                        }
                    }
                    // The third array holds n zeros.
                    ratioInfo.Add(icInd, new[] {ratios, norm, new double[n]});
                    intensityInfo.Add(icInd, intensities);
                }
            }
            new ReQuantResult(runLayer.BasePath + Suffix.requant, ratioInfo, intensityInfo);
            runLayer.Dispose();
        }

        /// <summary>The label mass of each labeled residue (columns, in aas order) in each state (rows).</summary>
        private static double[][] StateDeltas(GroupParams gp, char[] aas, int n) {
            LabelModification[][] lmods = gp.GetLmods();
            var result = new double[n][];
            for (int s = 0; s < n; s++) {
                result[s] = new double[aas.Length];
                // States beyond the configured label lists keep zero deltas, as do residues whose
                // labels are not in aas; several labels on one residue add up.
                if (s >= lmods.Length) continue;
                foreach (AminoAcidLabel lab in lmods[s].OfType<AminoAcidLabel>()) {
                    int k = Array.IndexOf(aas, lab.Aa);
                    if (k >= 0) result[s][k] += lab.DeltaMass;
                }
            }
            return result;
        }

        /// <summary>
        /// Sums, over the MS1 scans from rtMin to rtMax, the highest intensity within the
        /// tolerance of each of the m/z.
        /// </summary>
        private static double SumAt(RawLayer raw, double[] mzs, double rtMin, double rtMax, double tol, bool tolInPpm) {
            double sum = 0;
            // Empty raw data gives zero before any scan index is looked up.
            if (raw.Count == 0) return 0;
            // The scan range is clamped to valid indices; when rtMin maps past rtMax, nothing is
            // summed.
            int from = Math.Max(0, raw.GetIndexFromRt(rtMin)), to = Math.Min(raw.Count - 1, raw.GetIndexFromRt(rtMax));
            for (int s = from; s <= to; s++) {
                Spectrum spec = raw.GetSpectrum(s, true);
                foreach (double mz in mzs) {
                    // A ppm tolerance scales with m/z: 10 ppm at 500 gives ±0.005.
                    double d = tolInPpm ? tol * 1e-6 * mz : tol;
                    double best = 0;
                    // The walk starts where CeilIndex places the window's lower edge, floored at
                    // 0, and stops at the first mass above mz + d.
                    for (int q = Math.Max(0, spec.Masses.CeilIndex(mz - d)); q >= 0 && q < spec.Count && spec.Masses[q] <= mz + d; q++) {
                        best = Math.Max(best, spec.Intensities[q]);
                    }
                    // An m/z with no peak in the window adds nothing; the sum runs over all
                    // members and all scans.
                    sum += best;
                }
            }
            return sum;
        }
    }
}
