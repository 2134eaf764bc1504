using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using MsLib.Util;

namespace DorleRaLibS.Data {
    /// <summary>
    /// Finds the isotope clusters of one centroided spectrum (MS/MS), where peaks have no
    /// elution profile: series of peaks one isotope spacing of some charge apart, whose
    /// intensities correlate with the averagine pattern.
    /// </summary>
    public class SpectrumDeIsotoping {
        /// <summary>
        /// Starting from the most intense peak not yet taken (and not flagged), the longest series
        /// over the charges is taken (ties to the higher charge); a series stops at a valley,
        /// where intensities had been falling and rise above valleyFactor times the last peak.
        /// Series of three or more peaks must correlate with the averagine pattern at least
        /// minCorrelation. masses must be ascending; tol holds each peak's tolerance in Da.
        /// clusterCh gets the charge of each cluster returned.
        /// </summary>
        public List<int[]> FindIsotopeClusters(byte minCharge, byte maxCharge, double minCorrelation, double valleyFactor,
            out byte[] clusterCh, double[] masses, bool[] flagged, double[] tol, float[] intensities) {
            var taken = new bool[masses.Length];
            var clusters = new List<int[]>();
            var charges = new List<byte>();
            int[] byIntensity = intensities.Order();
            Array.Reverse(byIntensity);
            foreach (int seed in byIntensity) {
                if (taken[seed] || flagged != null && flagged[seed]) {
                    continue;
                }
                int[] best = null;
                byte bestCharge = 0;
                for (byte z = maxCharge; z >= minCharge && z > 0; z--) {
                    int[] series = Series(seed, z, masses, tol, intensities, taken, flagged, valleyFactor);
                    if (series.Length < 2 || best != null && series.Length <= best.Length) {
                        continue;
                    }
                    if (series.Length >= 3) {
                        double mass = (masses[series[0]] - Molecule.massProton) * z;
                        double[] theor = MolUtil.GetAverageIsotopePattern(mass, true)[1];
                        NumUtils.Fit(theor, series.Select(i => (double) intensities[i]).ToArray(), out double corr);
                        if (!(corr >= minCorrelation)) {
                            continue;
                        }
                    }
                    best = series;
                    bestCharge = z;
                }
                if (best == null) {
                    continue;
                }
                foreach (int i in best) {
                    taken[i] = true;
                }
                clusters.Add(best);
                charges.Add(bestCharge);
            }
            clusterCh = charges.ToArray();
            return clusters;
        }

        private static int[] Series(int seed, byte z, double[] masses, double[] tol, float[] intensities, bool[] taken,
            bool[] flagged, double valleyFactor) {
            var result = new List<int> {seed};
            foreach (int direction in new[] {1, -1}) {
                int cur = seed;
                bool falling = false;
                while (true) {
                    double target = masses[cur] + direction * MolUtil.isotopePatternDiff / z;
                    int k = masses.ClosestIndex(target);
                    if (k < 0 || k == cur || taken[k] || flagged != null && flagged[k] ||
                        Math.Abs(masses[k] - target) > tol[k] + tol[cur] ||
                        falling && intensities[k] > valleyFactor * intensities[cur]) {
                        break;
                    }
                    falling |= intensities[k] < intensities[cur];
                    result.Add(k);
                    cur = k;
                }
            }
            result.Sort();
            return result.ToArray();
        }
    }
}
