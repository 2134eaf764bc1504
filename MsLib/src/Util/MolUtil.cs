using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;

namespace MsLib.Util {
    /// <summary>Mass and composition helpers for peptides and their modifications.</summary>
    public static class MolUtil {
        /// <summary>Average spacing of the isotope peaks of a peptide (Da).</summary>
        public const double isotopePatternDiff = 1.00286864;
        /// <summary>Mass of the averagine unit C4.9384 H7.7583 N1.3577 O1.4773 S0.0417.</summary>
        private const double averagineMass = 111.1254;
        private static readonly double[] averagineAtoms = { 4.9384, 7.7583, 1.3577, 1.4773, 0.0417 };
        /// <summary>Heavy-isotope abundance and mass shift of C, H, N, O (+1) and S (+2).</summary>
        private static readonly double[] heavyAbundance = { 0.0107, 0.000115, 0.00364, 0.00205, 0.0429 };
        private static readonly double[] heavyShift = { 1.0033548, 1.0062767, 0.9970349, 2.0042454, 1.9957959 };

        /// <summary>
        /// Residues targeted by more than one of the given internal modifications, with the summed
        /// mass shift of those modifications.
        /// </summary>
        public static Dictionary<char, double> GetConflictingModMasses(string[] modifications) {
            return GetConflictingModMasses(Tables.FromStrings(modifications));
        }

        /// <summary>As for the modifications by name.</summary>
        public static Dictionary<char, double> GetConflictingModMasses(Modification[] modifications) {
            var count = new Dictionary<char, int>();
            var mass = new Dictionary<char, double>();
            foreach (Modification mod in modifications.Where(m => m.IsInternal)) {
                for (int i = 0; i < mod.AaCount; i++) {
                    char aa = mod.GetAaAt(i);
                    count[aa] = count.TryGetValue(aa, out int c) ? c + 1 : 1;
                    mass[aa] = (mass.TryGetValue(aa, out double m) ? m : 0) + mod.DeltaMass;
                }
            }
            return mass.Where(kv => count[kv.Key] > 1).ToDictionary(kv => kv.Key, kv => kv.Value);
        }

        /// <summary>Whether two masses agree within the tolerance, given in ppm of m1 or in Da.</summary>
        public static bool MassMatch(double m1, double m2, double tolerance, bool inPpm) {
            return Math.Abs(m1 - m2) <= (inPpm ? tolerance * m1 * 1e-6 : tolerance);
        }

        /// <summary>
        /// The relative correction of an m/z value by the m/z-dependent calibration of its mass
        /// range: the spline gives the measured minus the true value (in ppm or Da), so the
        /// correction is its negative, relative to the m/z. 0 without a calibration for the range.
        /// </summary>
        public static double RelativeCorrectionSpline(double mz, CubicSpline[] calibration, int rangeIndex, bool isPpm) {
            if (calibration == null || rangeIndex < 0 || rangeIndex >= calibration.Length || calibration[rangeIndex].Length == 0) {
                return 0;
            }
            double deviation = calibration[rangeIndex].Interpolate(mz);
            return isPpm ? -1e-6 * deviation : -deviation / mz;
        }

        /// <summary>
        /// The monoisotopic m/z of an isotope cluster as the intensity-weighted mean over its
        /// peaks, each shifted back by its isotope number (startInd for the first peak) times the
        /// isotope spacing over the charge.
        /// </summary>
        public static double GetFullIsotopePatternMzEstimate(IList<double> masses, IList<float> intensities, int[] cluster,
            int startInd, int charge) {
            double sum = 0, weight = 0;
            for (int j = 0; j < cluster.Length; j++) {
                double mono = masses[cluster[j]] - (startInd + j) * isotopePatternDiff / charge;
                sum += mono * intensities[cluster[j]];
                weight += intensities[cluster[j]];
            }
            return weight > 0 ? sum / weight : masses[cluster[0]] - startInd * isotopePatternDiff / charge;
        }

        /// <summary>Those of the given modifications that sit on residues rather than on a terminus.</summary>
        public static ushort[] GetInternalModifications(this ushort[] mods) {
            return mods.Where(m => Tables.ModificationList[m].IsInternal).ToArray();
        }

        /// <summary>Residues targeted by more than one of the given internal modifications.</summary>
        public static char[] GetConflictingAas(string[] modifications) {
            char[] aas = GetConflictingModMasses(modifications).Keys.ToArray();
            Array.Sort(aas);
            return aas;
        }

        /// <summary>The first N- and C-terminal modification among the given ones, or null.</summary>
        public static void GetTerminalModifications(string[] modifications, out Modification nterm, out Modification cterm) {
            GetTerminalModifications(Tables.FromStrings(modifications), out nterm, out cterm);
        }

        /// <summary>As for the modifications by name.</summary>
        public static void GetTerminalModifications(Modification[] mods, out Modification nterm, out Modification cterm) {
            nterm = mods.FirstOrDefault(m => !m.IsInternal && m.IsNterminal);
            cterm = mods.FirstOrDefault(m => !m.IsInternal && !m.IsNterminal);
        }

        /// <summary>
        /// The amino acids carrying a label in any of the label sets, in the order they first
        /// appear (the order of the multiplets' residue counts); terminal labels carry none.
        /// </summary>
        public static AminoAcid[] CalcAllAas(string[][] labels) {
            return labels.SelectMany(l => l).Select(LabelModification.GetAminoAcidFromLabel).Where(aa => aa != null)
                .Distinct().ToArray();
        }

        public static int CountAas(string sequence, char aa) {
            return sequence.Count(c => c == aa);
        }

        /// <summary>
        /// Distance of the mass from the nearest nominal peptide mass, where the nominal mass is
        /// scaled by the average mass excess of peptides (about 0.00048 Da per Da).
        /// </summary>
        public static double GetMassDeficit(double mass) {
            double nominal = mass / 1.000482;
            return mass - Math.Round(nominal) * 1.000482;
        }

        /// <summary>
        /// Expected distance of isotope peak index (0 = monoisotopic) from the monoisotopic peak of
        /// a peptide of the given mass.
        /// </summary>
        public static double GetAverageDifferenceToMonoisotope(double mass, int index) {
            return index * isotopePatternDiff;
        }

        /// <summary>
        /// Isotope pattern of an averagine peptide of the given mass: [0] holds the peak masses
        /// relative to the monoisotope, [1] the intensities normalized to sum 1. With neutronSpacing
        /// the peaks are spaced by the average isotope spacing, else by the 13C-12C difference.
        /// </summary>
        public static double[][] GetAverageIsotopePattern(double mass, bool neutronSpacing) {
            double units = mass / averagineMass;
            // Poisson approximation of the heavy-isotope count: lambda per shift of one neutron.
            double lambda1 = 0, lambda2 = 0;
            for (int i = 0; i < averagineAtoms.Length; i++) {
                double l = averagineAtoms[i] * units * heavyAbundance[i];
                if (heavyShift[i] < 1.5) {
                    lambda1 += l;
                } else {
                    lambda2 += l;
                }
            }
            int n = Math.Max(3, (int) Math.Ceiling(lambda1 + 2 * lambda2 + 4 * Math.Sqrt(lambda1 + lambda2 + 1)));
            var p1 = Poisson(lambda1, n);
            var p2 = Poisson(lambda2, n);
            var intens = new double[n];
            for (int i = 0; i < n; i++) {
                for (int j = 0; 2 * j <= i; j++) {
                    intens[i] += p1[i - 2 * j] * p2[j];
                }
            }
            double sum = intens.Sum();
            double spacing = neutronSpacing ? isotopePatternDiff : Molecule.c13C12Diff;
            var masses = new double[n];
            for (int i = 0; i < n; i++) {
                masses[i] = i * spacing;
                intens[i] /= sum;
            }
            return new[] { masses, intens };
        }

        private static double[] Poisson(double lambda, int n) {
            var p = new double[n];
            p[0] = Math.Exp(-lambda);
            for (int k = 1; k < n; k++) {
                p[k] = p[k - 1] * lambda / k;
            }
            return p;
        }
    }
}
