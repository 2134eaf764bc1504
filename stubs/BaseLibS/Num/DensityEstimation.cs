// Stand-in for BaseLibS.Num.DensityEstimation: a local-quantile regression band of y over x.
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Num
{
    public static class DensityEstimation
    {
        /// <summary>At up to <paramref name="nsamples"/> points spread over the range of x, the median of the y values
        /// of the nearest points in x (a tenth of the data, at least 10), with their 10% and 90% quantiles as the band.
        /// Returns (sample x values, centre, lower bound, upper bound).</summary>
        public static (double[], double[], double[], double[]) Regression(IList<double> x, IList<double> y, int nsamples = 100)
        {
            int n = x.Count;
            if (n == 0) return (new double[0], new double[0], new double[0], new double[0]);
            int[] o = ArrayUtils.Order(x);
            double[] xs = x.SubArray(o), ys = y.SubArray(o);
            int m = Math.Min(nsamples, n), window = Math.Min(n, Math.Max(10, n / 10));
            var sample = new double[m];
            var centre = new double[m];
            var lower = new double[m];
            var upper = new double[m];
            for (int k = 0; k < m; k++)
            {
                sample[k] = m == 1 ? xs[0] : xs[0] + (xs[n - 1] - xs[0]) * k / (m - 1);
                int c = Math.Max(0, Math.Min(n - 1, ArrayUtils.ClosestIndex(xs, sample[k])));
                int start = Math.Max(0, Math.Min(n - window, c - window / 2));
                double[] local = ys.SubArray(start, start + window);
                centre[k] = local.Median();
                lower[k] = local.Quantile(0.1);
                upper[k] = local.Quantile(0.9);
            }
            return (sample, centre, lower, upper);
        }
    }
}
