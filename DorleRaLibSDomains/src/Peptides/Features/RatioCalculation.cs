using System;
using System.Collections.Generic;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Features {
    /// <summary>
    /// Puts the peaks of isotope patterns of one peptide in several label states on a common
    /// grid, so that their intensities can be compared point by point for a ratio.
    /// </summary>
    public static class RatioCalculation {
        /// <summary>
        /// One sparse vector per state s: the key is (scan index + offsets[s], isotope position),
        /// the isotope position being the member's mass distance from the first member of state 0
        /// in isotope spacings; the value is the member's measured intensity in that scan, times
        /// the mean of its weights in diffDistr[s] (1 where there are none). masses are neutral
        /// masses, intens and ind the members' intensity profiles and scan indices.
        /// </summary>
        public static Dictionary<Tuple<int, int>, double>[] Vectorize(double[][] masses, float[][][] intens, int[][][] ind,
            int charge, double[][][] diffDistr, int[] offsets) {
            var result = new Dictionary<Tuple<int, int>, double>[masses.Length];
            double reference = masses.Length > 0 && masses[0].Length > 0 ? masses[0][0] : 0;
            for (int s = 0; s < masses.Length; s++) {
                result[s] = new Dictionary<Tuple<int, int>, double>();
                for (int i = 0; i < masses[s].Length; i++) {
                    int iso = (int) Math.Round((masses[s][i] - reference) / MolUtil.isotopePatternDiff);
                    double w = Weight(diffDistr?[s], i);
                    for (int j = 0; j < intens[s][i].Length; j++) {
                        var key = Tuple.Create(ind[s][i][j] + offsets[s], iso);
                        result[s].TryGetValue(key, out double v);
                        result[s][key] = v + w * intens[s][i][j];
                    }
                }
            }
            return result;
        }

        private static double Weight(double[][] weights, int i) {
            if (weights == null || i >= weights.Length || weights[i] == null || weights[i].Length == 0) {
                return 1;
            }
            double sum = 0;
            foreach (double d in weights[i]) sum += d;
            return sum / weights[i].Length;
        }
    }
}
