/*
 * Each data point becomes a sparse design row of (parameter index, weight) pairs built by Basis.
 * Solve fits the parameter vector, which is then cut into LinearInterpolators that are evaluated
 * back at every point. The parameters are laid out as the nx knot values of x, then ny-1 knot
 * values of y, then the degree polynomial coefficients. initParams sets the number of parameters,
 * so its length must match this layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Num;

namespace DorleRaLibS.Domains.Peptides.Matching
{
    /// <summary>
    /// Fits mass errors as a sum of smooth curves: a piecewise-linear function of retention time
    /// with its values at the knots xv, in 2D and 3D plus one of m/z with knots yv (its first
    /// knot fixed at 0, the two curves sharing the offset), and in 3D plus a polynomial without
    /// constant term in the intensity value. The least-squares problem is solved by conjugate
    /// gradients on the normal equations, starting from initParams, for at most maxCount steps.
    /// </summary>
    internal static class RecalibrationFit
    {
        public static void SmoothCurves1D(IList<double> x, IList<double> z, out double[] xcorr, out LinearInterpolator lix,
            double[] xv, double[] initParams, int maxCount)
        {
            // Without knots, every correction is zero.
            if (xv.Length == 0)
            {
                xcorr = new double[z.Count];
                lix = new LinearInterpolator(0);
                return;
            }
            var rows = new List<Tuple<int, double>>[z.Count];
            for (int i = 0; i < rows.Length; i++)
            {
                // Each row touches at most two parameters.
                rows[i] = Basis(x[i], xv, 0, true);
            }
            double[] p = Solve(rows, z, initParams, maxCount);
            lix = new LinearInterpolator(xv, p);
            xcorr = x.Select(lix.Get).ToArray();
        }

        public static void SmoothCurves2D(IList<double> x, IList<double> y, IList<double> z, out double[] xcorr, out double[] ycorr,
            out LinearInterpolator lix, out LinearInterpolator liy, double[] xv, double[] yv, double[] initParams, int maxCount)
        {
            // Degree 0 with a null w adds no polynomial terms, and the w outputs are discarded.
            SmoothCurves3D(x, y, null, z, out xcorr, out ycorr, out _, out lix, out liy, out _, xv, yv, initParams, 0, maxCount);
        }

        public static void SmoothCurves3D(IList<double> x, IList<double> y, IList<double> w, IList<double> z, out double[] xcorr,
            out double[] ycorr, out double[] wcorr, out LinearInterpolator lix, out LinearInterpolator liy, out LinearInterpolator liw,
            double[] xv, double[] yv, double[] initParams, int degree, int maxCount)
        {
            // If either knot set is empty, all corrections are zero.
            if (xv.Length == 0 || yv.Length == 0)
            {
                xcorr = new double[z.Count];
                ycorr = new double[z.Count];
                wcorr = new double[z.Count];
                lix = new LinearInterpolator(0);
                liy = new LinearInterpolator(0);
                liw = new LinearInterpolator(0);
                return;
            }
            int nx = xv.Length;
            int ny = yv.Length;
            var rows = new List<Tuple<int, double>>[z.Count];
            for (int i = 0; i < rows.Length; i++)
            {
                rows[i] = Basis(x[i], xv, 0, true);
                // Offset nx-1 with the first knot dropped maps y knot k to parameter nx-1+k. For
                // example, with nx=3 and ny=4, x uses parameters 0..2, y uses 3..5, and the
                // polynomial starts at 6.
                rows[i].AddRange(Basis(y[i], yv, nx - 1, false));
                for (int d = 0; d < degree; d++)
                {
                    // The power is d+1, so d=0 is the linear term. w must be non-null whenever
                    // degree is above 0.
                    rows[i].Add(Tuple.Create(nx + ny - 1 + d, Math.Pow(w[i], d + 1)));
                }
            }
            double[] p = Solve(rows, z, initParams, maxCount);
            lix = new LinearInterpolator(xv, p.Take(nx).ToArray());
            // The leading 0 restores the fixed first y knot.
            liy = new LinearInterpolator(yv, new[] { 0.0 }.Concat(p.Skip(nx).Take(ny - 1)).ToArray());
            double[] coefficients = p.Skip(nx + ny - 1).ToArray();
            double Poly(double v) => coefficients.Select((c, d) => c * Math.Pow(v, d + 1)).Sum();
            if (degree > 0 && w.Count > 0)
            {
                double min = w.Min(), max = w.Max();
                // Samples 21 evenly spaced points. For example, min 10 and max 30 give 10, 11, …,
                // 30. Distinct collapses them to a single point when all w are equal.
                double[] grid = Enumerable.Range(0, 21).Select(k => min + (max - min) * k / 20).Distinct().ToArray();
                liw = new LinearInterpolator(grid, grid.Select(Poly).ToArray());
                liw.FlattenEnds();
            }
            else
            {
                liw = new LinearInterpolator(0);
            }
            LinearInterpolator fx = lix, fy = liy;
            xcorr = x.Select(fx.Get).ToArray();
            ycorr = y.Select(fy.Get).ToArray();
            // wcorr evaluates the exact polynomial, not the grid interpolator liw.
            wcorr = w == null ? new double[z.Count] : w.Select(Poly).ToArray();
        }

        /// <summary>
        /// The weights of the two knots around v (one beyond the ends), as parameter indices
        /// from offset; without the first knot when it is fixed at 0.
        /// </summary>
        private static List<Tuple<int, double>> Basis(double v, double[] knots, int offset, bool withFirst)
        {
            var weights = new List<Tuple<int, double>>();
            void Add(int k, double weight)
            {
                if (k > 0 || withFirst)
                {
                    weights.Add(Tuple.Create(offset + k, weight));
                }
            }
            // A point at or below the first knot puts its full weight there. When the first knot
            // is fixed, that term is dropped and the row contributes nothing.
            if (knots.Length == 1 || v <= knots[0])
            {
                Add(0, 1);
            }
            else if (v >= knots[knots.Length - 1])
            {
                Add(knots.Length - 1, 1);
            }
            else
            {
                int k = Array.BinarySearch(knots, v);
                // An exact hit on the last knot is moved to the interval before it, so knot k+1
                // always exists. Otherwise the complement minus one gives the left knot. For
                // example, knots {0,10,20} and v=15 give k=1, f=0.5, and weight 0.5 on each of
                // knots 1 and 2.
                k = k >= 0 ? Math.Min(k, knots.Length - 2) : ~k - 1;
                double f = (v - knots[k]) / (knots[k + 1] - knots[k]);
                Add(k, 1 - f);
                Add(k + 1, f);
            }
            return weights;
        }

        /// <summary>Least squares for the sparse rows by conjugate gradients on the normal equations.</summary>
        private static double[] Solve(IList<List<Tuple<int, double>>> rows, IList<double> z, double[] init, int maxCount)
        {
            int n = init.Length;
            double[] p = (double[]) init.Clone();
            // The residual Ap−z at the start parameters.
            double[] ApMinusZ = rows.Select((r, i) => r.Sum(t => t.Item2 * p[t.Item1]) - z[i]).ToArray();
            // The gradient is Aᵀ(Ap−z), the normal-equations residual, and d starts as steepest
            // descent.
            double[] g = Transposed(rows, ApMinusZ, n);
            double[] d = g.Select(v => -v).ToArray();
            double gg = g.Sum(v => v * v);
            // Runs at most min(maxCount, n) steps, and stops once the squared gradient norm drops
            // to 1e-24.
            for (int iter = 0; iter < Math.Min(maxCount, n) && gg > 1e-24; iter++)
            {
                double[] ad = rows.Select(r => r.Sum(t => t.Item2 * d[t.Item1])).ToArray();
                double dd = ad.Sum(v => v * v);
                // A direction that changes no row value ends the search.
                if (dd <= 0)
                {
                    break;
                }
                // The step length gg/|Ad|² minimizes the residual along d.
                double alpha = gg / dd;
                for (int j = 0; j < n; j++)
                {
                    p[j] += alpha * d[j];
                }
                for (int i = 0; i < ApMinusZ.Length; i++)
                {
                    // The residual is updated by alpha·Ad instead of being recomputed.
                    ApMinusZ[i] += alpha * ad[i];
                }
                g = Transposed(rows, ApMinusZ, n);
                double ggNew = g.Sum(v => v * v);
                for (int j = 0; j < n; j++)
                {
                    // The new direction uses the ratio of the new to the old squared gradient
                    // norm.
                    d[j] = -g[j] + ggNew / gg * d[j];
                }
                gg = ggNew;
            }
            return p;
        }

        /// <summary>
        /// Computes Aᵀv for the sparse rows, with a result of length n.
        /// </summary>
        private static double[] Transposed(IList<List<Tuple<int, double>>> rows, IList<double> v, int n)
        {
            var result = new double[n];
            for (int i = 0; i < rows.Count; i++)
            {
                foreach (var t in rows[i])
                {
                    result[t.Item1] += t.Item2 * v[i];
                }
            }
            return result;
        }
    }
}
