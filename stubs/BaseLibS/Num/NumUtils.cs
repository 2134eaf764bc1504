// Stand-in for BaseLibS.Num.NumUtils: fitting, linear algebra and combinatorics helpers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Num
{
    public static class NumUtils
    {
        public static double RoundSignificantDigits(this double d, int digits)
        {
            if (d == 0 || double.IsNaN(d) || double.IsInfinity(d)) return d;
            double scale = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(d))) + 1);
            return scale * Math.Round(d / scale, Math.Max(0, Math.Min(15, digits)));
        }

        /// <summary>All k-subsets of 0..n-1 in lexicographic order, at most <paramref name="max"/> of them.</summary>
        public static int[][] GetCombinations(int n, int k, int max, out bool tooMany)
        {
            tooMany = false;
            var r = new List<int[]>();
            if (k > n || k < 0) return new int[0][];
            int[] c = ArrayUtils.ConsecutiveInts(k);
            while (true)
            {
                if (r.Count >= max)
                {
                    tooMany = true;
                    break;
                }
                r.Add((int[]) c.Clone());
                int i = k - 1;
                while (i >= 0 && c[i] == n - k + i) i--;
                if (i < 0) break;
                c[i]++;
                for (int j = i + 1; j < k; j++) c[j] = c[j - 1] + 1;
            }
            return r.ToArray();
        }

        /// <summary>Covariance matrix (n - 1 in the denominator) of the columns of <paramref name="data"/> (rows are samples).</summary>
        public static double[,] CalcCovariance(double[,] data)
        {
            int n = data.GetLength(0), p = data.GetLength(1);
            var mean = new double[p];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < p; j++) mean[j] += data[i, j] / n;
            var cov = new double[p, p];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < p; j++)
                    for (int k = 0; k < p; k++) cov[j, k] += (data[i, j] - mean[j]) * (data[i, k] - mean[k]) / (n - 1);
            return cov;
        }

        public static double[,] InvertSymmMatrix(double[,] m)
        {
            int n = m.GetLength(0);
            var a = (double[,]) m.Clone();
            Gaussj(a, n, new double[n, 0], 0);
            return a;
        }

        /// <summary>Gauss-Jordan elimination with full pivoting: a (n x n) is replaced by its inverse and
        /// b (n x m) by the solutions of a x = b.</summary>
        public static void Gaussj(double[,] a, int n, double[,] b, int m)
        {
            var indxc = new int[n];
            var indxr = new int[n];
            var ipiv = new int[n];
            for (int i = 0; i < n; i++)
            {
                double big = 0;
                int irow = 0, icol = 0;
                for (int j = 0; j < n; j++)
                {
                    if (ipiv[j] == 1) continue;
                    for (int k = 0; k < n; k++)
                        if (ipiv[k] == 0 && Math.Abs(a[j, k]) >= big)
                        {
                            big = Math.Abs(a[j, k]);
                            irow = j;
                            icol = k;
                        }
                }
                ipiv[icol]++;
                if (irow != icol)
                {
                    for (int l = 0; l < n; l++) (a[irow, l], a[icol, l]) = (a[icol, l], a[irow, l]);
                    for (int l = 0; l < m; l++) (b[irow, l], b[icol, l]) = (b[icol, l], b[irow, l]);
                }
                indxr[i] = irow;
                indxc[i] = icol;
                if (a[icol, icol] == 0) throw new Exception("Singular matrix.");
                double pivinv = 1 / a[icol, icol];
                a[icol, icol] = 1;
                for (int l = 0; l < n; l++) a[icol, l] *= pivinv;
                for (int l = 0; l < m; l++) b[icol, l] *= pivinv;
                for (int ll = 0; ll < n; ll++)
                {
                    if (ll == icol) continue;
                    double dum = a[ll, icol];
                    a[ll, icol] = 0;
                    for (int l = 0; l < n; l++) a[ll, l] -= a[icol, l] * dum;
                    for (int l = 0; l < m; l++) b[ll, l] -= b[icol, l] * dum;
                }
            }
            for (int l = n - 1; l >= 0; l--)
            {
                if (indxr[l] == indxc[l]) continue;
                for (int k = 0; k < n; k++) (a[k, indxr[l]], a[k, indxc[l]]) = (a[k, indxc[l]], a[k, indxr[l]]);
            }
        }

        /// <summary>Spreads the covariance of the fitted parameters (the leading block) over the full
        /// parameter set, with zero rows and columns for parameters held fixed. Without
        /// <paramref name="fitted"/> all parameters are fitted and the matrix stays as it is.</summary>
        public static void Covsrt(double[,] covar, bool[] fitted = null)
        {
            int ma = covar.GetLength(0);
            if (fitted == null) return;
            int mfit = fitted.Count(x => x);
            for (int i = mfit; i < ma; i++)
                for (int j = 0; j <= i; j++) covar[i, j] = covar[j, i] = 0;
            int k = mfit - 1;
            for (int j = ma - 1; j >= 0; j--)
            {
                if (!fitted[j]) continue;
                for (int i = 0; i < ma; i++) (covar[i, k], covar[i, j]) = (covar[i, j], covar[i, k]);
                for (int i = 0; i < ma; i++) (covar[k, i], covar[j, i]) = (covar[j, i], covar[k, i]);
                k--;
            }
        }

        /// <summary>Linear least squares: y ~ sum_j a[j] * f_j(x), where <paramref name="funcs"/> fills the
        /// basis values f_j(x) into its second argument.</summary>
        public static void LinFit2(IList<double> x, IList<double> y, double[] a, Action<double, double[]> funcs)
        {
            int ma = a.Length;
            var ata = new double[ma, ma];
            var atb = new double[ma, 1];
            var f = new double[ma];
            for (int i = 0; i < x.Count; i++)
            {
                funcs(x[i], f);
                for (int j = 0; j < ma; j++)
                {
                    atb[j, 0] += f[j] * y[i];
                    for (int k = 0; k < ma; k++) ata[j, k] += f[j] * f[k];
                }
            }
            Gaussj(ata, ma, atb, 1);
            for (int j = 0; j < ma; j++) a[j] = atb[j, 0];
        }

        /// <summary>Straight line y = a + b x by least squares.</summary>
        public static void LinearFit(IList<double> x, IList<double> y, out double a, out double b)
        {
            var c = new double[2];
            LinFit2(x, y, c, (x1, f) =>
            {
                f[0] = 1;
                f[1] = x1;
            });
            a = c[0];
            b = c[1];
        }

        /// <summary>Straight line y = slope x + intercept: through the origin (intercept 0) or not, by least squares
        /// or, when robust, by least absolute deviations.</summary>
        public static void LinearFit(IList<double> x, IList<double> y, bool throughOrigin, bool robust, out double slope,
            out double intercept)
        {
            if (throughOrigin)
            {
                double sxy = 0, sxx = 0;
                for (int i = 0; i < x.Count; i++)
                {
                    sxy += x[i] * y[i];
                    sxx += x[i] * x[i];
                }
                slope = sxy / sxx;
                intercept = 0;
            }
            else if (robust)
            {
                Medfit(x, y, out intercept, out slope, out _);
            }
            else
            {
                LinearFit(x, y, out intercept, out slope);
            }
        }

        /// <summary>Straight line y = a + b x minimizing the sum of absolute deviations; absd is the mean
        /// absolute deviation.</summary>
        public static void Medfit(IList<double> x, IList<double> y, out double a, out double b, out double absd)
        {
            LinearFit(x, y, out a, out b);
            double step = 0.1 * Math.Max(Math.Abs(b), 1e-3);
            double best = AbsDev(x, y, b, out double abest);
            // Golden-section-free refinement: coarse-to-fine search over the slope; the intercept is the
            // median residual for each slope.
            for (int iter = 0; iter < 60 && step > 1e-12 * Math.Max(1, Math.Abs(b)); iter++)
            {
                double up = AbsDev(x, y, b + step, out double aup), down = AbsDev(x, y, b - step, out double adown);
                if (up < best) { best = up; b += step; abest = aup; }
                else if (down < best) { best = down; b -= step; abest = adown; }
                else step /= 2;
            }
            a = abest;
            absd = best / Math.Max(1, x.Count);
        }

        private static double AbsDev(IList<double> x, IList<double> y, double b, out double a)
        {
            double[] res = Enumerable.Range(0, x.Count).Select(i => y[i] - b * x[i]).ToArray();
            a = ArrayUtils.Median(res);
            double aa = a;
            return res.Sum(r => Math.Abs(r - aa));
        }

        /// <summary>The isotope index of the first point of <paramref name="data"/> at which <paramref name="pattern"/> fits it
        /// best (highest Pearson correlation of data with the pattern shifted by it, zero outside the pattern): data[j] is
        /// pattern[j + result], so a negative result puts points before the pattern's first. The correlation goes to
        /// <paramref name="corr"/>.</summary>
        public static int Fit(IList<double> pattern, IList<double> data, out double corr)
        {
            corr = double.NaN;
            int best = 0;
            for (int s = 1 - data.Count; s < pattern.Count; s++)
            {
                double[] e = Enumerable.Range(0, data.Count).Select(j => j + s >= 0 && j + s < pattern.Count ? pattern[j + s] : 0).ToArray();
                double c = ArrayUtils.Correlation(e, data);
                if (!double.IsNaN(c) && !(c <= corr))
                {
                    corr = c;
                    best = s;
                }
            }
            return best;
        }

        /// <summary>Levenberg-Marquardt fit of y ~ f(x, a) with weights 1/sig^2 and numeric derivatives.
        /// The fitted parameters are written back into <paramref name="a"/>; lb/ub (may be null) bound them.</summary>
        public static void FitNonlin(double[] x, double[] y, double[] sig, IList<double> a, double[] lb, double[] ub,
            out double chi2, Func<double, double[], double> f, double epsilon, int nthreads)
        {
            int n = x.Length, ma = a.Count;
            double[] p = a.ToArray();
            double Chi(double[] q)
            {
                double s = 0;
                for (int i = 0; i < n; i++)
                {
                    double w = sig == null ? 1 : sig[i];
                    double r = (y[i] - f(x[i], q)) / w;
                    s += r * r;
                }
                return s;
            }
            void Clamp(double[] q)
            {
                for (int j = 0; j < ma; j++)
                {
                    if (lb != null) q[j] = Math.Max(lb[j], q[j]);
                    if (ub != null) q[j] = Math.Min(ub[j], q[j]);
                }
            }
            Clamp(p);
            chi2 = Chi(p);
            double lambda = 0.001;
            for (int iter = 0; iter < 200; iter++)
            {
                var alpha = new double[ma, ma];
                var beta = new double[ma, 1];
                var dyda = new double[ma];
                for (int i = 0; i < n; i++)
                {
                    double w = sig == null ? 1 : sig[i];
                    double fi = f(x[i], p);
                    for (int j = 0; j < ma; j++)
                    {
                        double h = 1e-7 * Math.Max(1, Math.Abs(p[j]));
                        double old = p[j];
                        p[j] = old + h;
                        dyda[j] = (f(x[i], p) - fi) / h;
                        p[j] = old;
                    }
                    for (int j = 0; j < ma; j++)
                    {
                        beta[j, 0] += (y[i] - fi) * dyda[j] / (w * w);
                        for (int k = 0; k < ma; k++) alpha[j, k] += dyda[j] * dyda[k] / (w * w);
                    }
                }
                bool improved = false;
                while (lambda < 1e10)
                {
                    var cov = (double[,]) alpha.Clone();
                    var da = (double[,]) beta.Clone();
                    for (int j = 0; j < ma; j++) cov[j, j] = alpha[j, j] * (1 + lambda) + 1e-300;
                    try
                    {
                        Gaussj(cov, ma, da, 1);
                    }
                    catch (Exception)
                    {
                        lambda *= 10;
                        continue;
                    }
                    var trial = new double[ma];
                    for (int j = 0; j < ma; j++) trial[j] = p[j] + da[j, 0];
                    Clamp(trial);
                    double c = Chi(trial);
                    if (c < chi2)
                    {
                        bool small = chi2 - c < epsilon * Math.Max(c, 1e-300);
                        p = trial;
                        chi2 = c;
                        lambda *= 0.1;
                        improved = !small;
                        break;
                    }
                    lambda *= 10;
                }
                if (!improved) break;
            }
            for (int j = 0; j < ma; j++) a[j] = p[j];
        }
    }
}
