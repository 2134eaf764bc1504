using System;

namespace Utils.Num.Test.Univariate {
    /// <summary>
    /// Hartigan's dip statistic of unimodality for a density given on equally spaced points: the
    /// largest distance between its cumulative distribution and the closest unimodal one, found
    /// among the unimodal densities that rise (isotonic fit) up to some mode and fall after it.
    /// 0 for a unimodal density; up to 0.25 for strongly bimodal ones.
    /// </summary>
    public static class HartigansDipTest {
        /// <summary>The dip and the mean position of the density, rounded to a point.</summary>
        public static (double dip, int mean) CalcDipFromDensity(double[] density) {
            int n = density.Length;
            double total = 0, weighted = 0;
            for (int i = 0; i < n; i++) {
                total += density[i];
                weighted += i * density[i];
            }
            if (n == 0 || total <= 0) {
                return (0, 0);
            }
            double[] p = new double[n];
            for (int i = 0; i < n; i++) p[i] = density[i] / total;
            double best = double.MaxValue;
            for (int mode = 0; mode < n; mode++) {
                double[] fit = new double[n];
                double[] up = Isotonic(p, 0, mode + 1, true);
                double[] down = Isotonic(p, mode + 1, n, false);
                Array.Copy(up, 0, fit, 0, up.Length);
                Array.Copy(down, 0, fit, mode + 1, down.Length);
                double c1 = 0, c2 = 0, dist = 0;
                for (int i = 0; i < n; i++) {
                    c1 += p[i];
                    c2 += fit[i];
                    dist = Math.Max(dist, Math.Abs(c1 - c2));
                }
                best = Math.Min(best, dist);
            }
            return (best / 2, (int) Math.Round(weighted / total));
        }

        /// <summary>The least-squares non-decreasing (or non-increasing) fit of x[start..end) by pooling adjacent violators.</summary>
        private static double[] Isotonic(double[] x, int start, int end, bool increasing) {
            int len = Math.Max(0, end - start);
            var values = new double[len];
            var weights = new int[len];
            int blocks = 0;
            for (int i = 0; i < len; i++) {
                values[blocks] = x[start + i];
                weights[blocks] = 1;
                blocks++;
                while (blocks > 1 && (increasing ? values[blocks - 2] > values[blocks - 1] : values[blocks - 2] < values[blocks - 1])) {
                    int w = weights[blocks - 2] + weights[blocks - 1];
                    values[blocks - 2] = (values[blocks - 2] * weights[blocks - 2] + values[blocks - 1] * weights[blocks - 1]) / w;
                    weights[blocks - 2] = w;
                    blocks--;
                }
            }
            var result = new double[len];
            int k = 0;
            for (int b = 0; b < blocks; b++) {
                for (int j = 0; j < weights[b]; j++) result[k++] = values[b];
            }
            return result;
        }
    }
}
