using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Num;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using MsLib.Fragment;
using MsLib.Search;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Denovo {
    /// <summary>
    /// One MS/MS spectrum as de novo sequencing reads it: its fragment peaks as singly charged
    /// masses in ascending order, their intensity scores, the neutral peptide mass of the
    /// precursor and, for a labeled precursor, its label state.
    /// </summary>
    public class SpecInfo {
        public double[] fragmentMasses;
        public double[] intensityScores;
        public double peptideMass;
        public bool hasPrecursorMass;
        public int labelIndex = -1;
        private readonly float[] intensities;
        private readonly double[] tolerances;
        private bool[] unusable;

        /// <summary>
        /// The spectrum of MS/MS scan ms2Index, as MS/MS preparation stored it (else as recorded),
        /// with the de novo tolerance of its mass analyzer. The precursor mass is that of the
        /// scan's multiplet (in its label state) or isotope cluster; without either, the recorded
        /// precursor at charge 2, marked as no precursor mass.
        /// </summary>
        public SpecInfo(RawFileLayer rfl, PeakListLayerData peakList, MsmsData msmsData,
            Dictionary<string, FragmentSpectrumSettings> fragPars, int ms2Index, double ms2PrecursorShift) {
            int scanNumber = rfl.GetScanNumberFromMs2Index(ms2Index);
            MsmsSpectrum spec = msmsData?.GetSpectrumFromScanNumber(scanNumber);
            double[] masses;
            float[] intens;
            int[] charges;
            if (spec != null) {
                masses = spec.masses;
                intens = spec.intensities;
                charges = spec.charges;
            } else {
                Spectrum raw = rfl.GetMs2Spectrum(ms2Index, true);
                masses = raw.Masses;
                intens = raw.Intensities;
                charges = new int[masses.Length];
            }
            string analyzer = rfl.GetMs2MassAnalyzer(ms2Index).ToString();
            FragmentSpectrumSettings settings = fragPars.Keys.FirstOrDefault(k => k.IndexOf(analyzer, StringComparison.OrdinalIgnoreCase) >= 0) is string key
                ? fragPars[key] : fragPars.Values.FirstOrDefault();
            double tol = settings?.DeNovoTolerance ?? 0.02;
            bool tolInPpm = settings?.DeNovoToleranceInPpm ?? false;
            if (masses == null || masses.Length == 0) {
                return;
            }
            var mh = new double[masses.Length];
            for (int i = 0; i < mh.Length; i++) {
                int z = Math.Max(1, charges?[i] ?? 1);
                mh[i] = (masses[i] - Molecule.massProton) * z + Molecule.massProton;
            }
            int[] o = mh.Order();
            fragmentMasses = mh.SubArray(o);
            intensities = intens.SubArray(o);
            tolerances = fragmentMasses.Select(m => tolInPpm ? tol * 1e-6 * m : tol).ToArray();
            unusable = new bool[fragmentMasses.Length];
            int[] multipletInfo = peakList.GetMultipletInfoForMsmsScanNumber(scanNumber);
            if (multipletInfo != null) {
                labelIndex = multipletInfo.Length > 1 ? multipletInfo[1] : 0;
                peptideMass = peakList.GetMultipletMass(multipletInfo[0], Math.Max(0, labelIndex));
                hasPrecursorMass = true;
                return;
            }
            int ici = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumber);
            if (ici >= 0) {
                peptideMass = peakList.GetIsotopeClusterMassEstimate(ici);
                hasPrecursorMass = true;
                return;
            }
            peptideMass = (rfl.GetMs2ParentMz(ms2Index, ms2PrecursorShift) - Molecule.massProton) * 2;
            hasPrecursorMass = false;
        }

        /// <summary>
        /// True when the two masses agree within the tolerances of the peaks and both peaks may
        /// still be used.
        /// </summary>
        public bool MassMatch(double m1, double m2, int ind1, int ind2) {
            if (ind1 < 0 || ind2 < 0 || unusable[ind1] || unusable[ind2]) {
                return false;
            }
            return Math.Abs(m1 - m2) <= Math.Max(tolerances[ind1], tolerances[ind2]);
        }

        /// <summary>
        /// Scores by intensity rank: the most intense peak gets norm1 / norm2, the least nearly 0;
        /// peaks that may not be used get 0.
        /// </summary>
        public void CalcIntensityScores(double norm1, double norm2) {
            int n = fragmentMasses.Length;
            intensityScores = new double[n];
            double[] ranks = ArrayUtils.Rank(intensities);
            for (int i = 0; i < n; i++) {
                intensityScores[i] = unusable[i] ? 0 : norm1 * (ranks[i] + 1) / n / norm2;
            }
        }

        /// <summary>
        /// Marks peaks one 13C spacing above a more intense peak as its isotopes, which no path
        /// may use.
        /// </summary>
        public void CalcInterferingPeaks() {
            for (int i = 0; i < fragmentMasses.Length; i++) {
                double target = fragmentMasses[i] + Molecule.c13C12Diff;
                int k = fragmentMasses.ClosestIndex(target);
                if (k > i && Math.Abs(fragmentMasses[k] - target) <= tolerances[k] + tolerances[i] && intensities[k] < intensities[i]) {
                    unusable[k] = true;
                }
            }
        }

        /// <summary>Takes the peaks of a path out of use, so that a next search finds another path.</summary>
        public void RemoveNodes(SequencePath path) {
            foreach (int node in path.Nodes) {
                unusable[node] = true;
            }
        }
    }
}
