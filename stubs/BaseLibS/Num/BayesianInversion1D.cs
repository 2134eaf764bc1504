// Stand-in for BaseLibS.Num.BayesianInversion1D: posterior error probability from target and decoy densities over
// a score.
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Num
{
    public class BayesianInversion1D
    {
        private const int grid = 1000;
        private readonly double min, max;
        private readonly double[] pep;

        /// <summary><paramref name="correct"/>[i] is false for decoy hits. The densities of targets and decoys are
        /// smoothed with a Gaussian kernel whose width follows the score spread (Scott's rule). The PEP at a score
        /// is the decoy density over the target density, capped at 1.</summary>
        public BayesianInversion1D(IList<double> scores, IList<bool> correct)
        {
            int n = scores.Count;
            if (n == 0) return;
            min = scores.Min();
            max = scores.Max();
            if (max <= min) max = min + 1;
            double mean = scores.Average();
            double sd = Math.Sqrt(scores.Sum(s => (s - mean) * (s - mean)) / Math.Max(1, n - 1));
            double cell = (max - min) / (grid - 1);
            double h = Math.Max(1.06 * sd * Math.Pow(n, -0.2), cell);
            var t = new double[grid];
            var f = new double[grid];
            for (int i = 0; i < n; i++)
            {
                int a = (int) Math.Round((scores[i] - min) / cell);
                if (correct[i]) t[a]++;
                else f[a]++;
            }
            t = Smooth(t, h / cell);
            f = Smooth(f, h / cell);
            pep = new double[grid];
            for (int a = 0; a < grid; a++)
                pep[a] = t[a] <= 0 ? 1 : Math.Min(1, f[a] / t[a]);
        }

        /// <summary>Posterior error probability at the score, linear between grid points.</summary>
        public double GetValue(double score)
        {
            if (pep == null) return 1;
            double g = Math.Max(0, Math.Min(grid - 1, (score - min) / (max - min) * (grid - 1)));
            int a = Math.Min((int) g, grid - 2);
            double u = g - a;
            return (1 - u) * pep[a] + u * pep[a + 1];
        }

        private static double[] Smooth(double[] m, double s)
        {
            int w = (int) Math.Ceiling(3 * s);
            var kernel = Enumerable.Range(-w, 2 * w + 1).Select(k => Math.Exp(-0.5 * k * k / (s * s))).ToArray();
            var r = new double[m.Length];
            for (int a = 0; a < m.Length; a++)
            {
                if (m[a] == 0) continue;
                for (int k = 0; k < kernel.Length; k++)
                {
                    int aa = a + k - w;
                    if (aa >= 0 && aa < m.Length) r[aa] += kernel[k] * m[a];
                }
            }
            return r;
        }
    }
}
