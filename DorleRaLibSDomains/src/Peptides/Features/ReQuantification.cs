using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Num;

namespace DorleRaLibS.Domains.Peptides.Features {
    /// <summary>
    /// Ratio normalization and the label arithmetic of multiplets; ReQuantify fills in the label
    /// states that feature detection did not pair, from the raw spectra.
    /// </summary>
    public static partial class ReQuantification {
        /// <summary>One number per combination of labeled residue counts, each count below n.</summary>
        public static int CountsKey(IList<int> counts, int n) {
            int key = 0, factor = 1;
            foreach (int c in counts ?? new int[0]) {
                key += c * factor;
                factor *= n;
            }
            return key;
        }

        /// <summary>
        /// The ratio divided by the median ratio of multiplets with the same labeled residue
        /// counts at this intensity (medians hold the log median ratio over log intensity); the
        /// ratio itself where no median is known.
        /// </summary>
        public static void GetRatioNorm(double r, double intens, out double rnorm, Dictionary<int, LinearInterpolator> medians,
            int[] counts, int n) {
            if (double.IsNaN(r) || medians == null || !(intens > 0) ||
                !medians.TryGetValue(CountsKey(counts, n), out LinearInterpolator li)) {
                rnorm = r;
                return;
            }
            rnorm = r / Math.Exp(li.Get(Math.Log(intens)));
        }

        public static int GetAaCount(char aa, string sequence) {
            return sequence.Count(c => c == aa);
        }

        /// <summary>The mass of each label state less that of state ind.</summary>
        public static double[] CalcDeltasForNplets(int ind, double[] addedMasses) {
            return addedMasses.Select(m => m - addedMasses[ind]).ToArray();
        }
    }
}
