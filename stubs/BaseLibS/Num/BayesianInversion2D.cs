// Stand-in for BaseLibS.Num.BayesianInversion2D: posterior error probability from target and decoy densities over
// (score, second dimension).
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Num
{
    public class BayesianInversion2D
    {
        private const int grid = 100;
        private readonly double minX, maxX, minY, maxY;
        private readonly double[,] pep;
        private readonly bool valid;

        /// <summary><paramref name="correct"/>[i] is false for decoy hits. The densities of targets and decoys are
        /// smoothed with Gaussian kernels whose widths follow the data spread (taken from <paramref name="cov"/>
        /// when given) and the number of data <paramref name="ndata"/> (the count of points when 0).
        /// The PEP of a target at a point is the decoy density over the target density, capped at 1, made
        /// non-increasing in the score at each second dimension, as the callers rank hits by it.</summary>
        public BayesianInversion2D(IList<double> scores, IList<double> second, IList<bool> correct, int nthreads, int ndata,
            double[,] cov, bool debug)
        {
            int n = scores.Count;
            int ntrue = correct.Count(c => c), nfalse = n - ntrue;
            valid = ntrue > 0 && nfalse > 0;
            if (n == 0) return;
            minX = scores.Min();
            maxX = scores.Max();
            minY = second.Min();
            maxY = second.Max();
            if (maxX <= minX) maxX = minX + 1;
            if (maxY <= minY) maxY = minY + 1;
            if (cov == null)
            {
                var d = new double[n, 2];
                for (int i = 0; i < n; i++)
                {
                    d[i, 0] = scores[i];
                    d[i, 1] = second[i];
                }
                cov = n > 1 ? NumUtils.CalcCovariance(d) : new double[,] {{1, 0}, {0, 1}};
            }
            // Scott's rule for two dimensions.
            double f = Math.Pow(ndata > 0 ? ndata : n, -1.0 / 6);
            double hx = Math.Max(f * Math.Sqrt(cov[0, 0]), (maxX - minX) / grid);
            double hy = Math.Max(f * Math.Sqrt(cov[1, 1]), (maxY - minY) / grid);
            var t = new double[grid, grid];
            var fl = new double[grid, grid];
            for (int i = 0; i < n; i++)
            {
                var (a, b) = Cell(scores[i], second[i]);
                if (correct[i]) t[a, b]++;
                else fl[a, b]++;
            }
            t = Smooth(t, hx / ((maxX - minX) / (grid - 1)), hy / ((maxY - minY) / (grid - 1)));
            fl = Smooth(fl, hx / ((maxX - minX) / (grid - 1)), hy / ((maxY - minY) / (grid - 1)));
            pep = new double[grid, grid];
            // Pool adjacent violators along the score: neighbouring cells whose decoy-to-target ratio rises
            // are pooled, their densities summed, until the ratio falls with the score. Cells with neither
            // density carry no evidence and join the pool below them.
            var start = new int[grid];
            var sf = new double[grid];
            var st = new double[grid];
            for (int b = 0; b < grid; b++)
            {
                int k = -1;
                for (int a = 0; a < grid; a++)
                {
                    start[++k] = a;
                    sf[k] = fl[a, b];
                    st[k] = t[a, b];
                    for (; k > 0 && (sf[k] == 0 && st[k] == 0 || sf[k] * st[k - 1] > sf[k - 1] * st[k]); k--)
                    {
                        sf[k - 1] += sf[k];
                        st[k - 1] += st[k];
                    }
                }
                for (int a = grid - 1; a >= 0; a--)
                {
                    while (start[k] > a) k--;
                    pep[a, b] = st[k] <= 0 ? 1 : Math.Min(1, sf[k] / st[k]);
                }
            }
        }

        public bool IsValid() => valid && pep != null;

        /// <summary>Posterior error probability at (score, second dimension), bilinear between grid points.</summary>
        public double GetValue(double score, double secondDim)
        {
            if (pep == null) return 1;
            double gx = Math.Max(0, Math.Min(grid - 1, (score - minX) / (maxX - minX) * (grid - 1)));
            double gy = Math.Max(0, Math.Min(grid - 1, (secondDim - minY) / (maxY - minY) * (grid - 1)));
            int a = Math.Min((int) gx, grid - 2), b = Math.Min((int) gy, grid - 2);
            double u = gx - a, v = gy - b;
            return (1 - u) * ((1 - v) * pep[a, b] + v * pep[a, b + 1]) + u * ((1 - v) * pep[a + 1, b] + v * pep[a + 1, b + 1]);
        }

        private (int, int) Cell(double x, double y) =>
            ((int) Math.Round((x - minX) / (maxX - minX) * (grid - 1)), (int) Math.Round((y - minY) / (maxY - minY) * (grid - 1)));

        /// <summary>Separable Gaussian smoothing with widths given in grid cells.</summary>
        private static double[,] Smooth(double[,] m, double sx, double sy)
        {
            double[] Kernel(double s) => Enumerable.Range(-(int) Math.Ceiling(3 * s), 2 * (int) Math.Ceiling(3 * s) + 1)
                .Select(k => Math.Exp(-0.5 * k * k / (s * s))).ToArray();
            double[] kx = Kernel(sx), ky = Kernel(sy);
            var r1 = new double[grid, grid];
            var r2 = new double[grid, grid];
            for (int a = 0; a < grid; a++)
                for (int b = 0; b < grid; b++)
                    for (int k = 0; k < kx.Length; k++)
                    {
                        int aa = a + k - kx.Length / 2;
                        if (aa >= 0 && aa < grid) r1[a, b] += kx[k] * m[aa, b];
                    }
            for (int a = 0; a < grid; a++)
                for (int b = 0; b < grid; b++)
                    for (int k = 0; k < ky.Length; k++)
                    {
                        int bb = b + k - ky.Length / 2;
                        if (bb >= 0 && bb < grid) r2[a, b] += ky[k] * r1[a, bb];
                    }
            return r2;
        }
    }
}
