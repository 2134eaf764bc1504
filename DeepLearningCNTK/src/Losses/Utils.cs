/*
 * Provides regression metrics over paired arrays of actual and predicted values, where y must be
 * at least as long as x.
 */
using System;

namespace DeepLearningCNTK.Losses
{
    public static class Utils
    {
        /// <summary>
        /// Returns the squared Pearson correlation from running sums; x = {1,2,3} and y = {2,4,6}
        /// give numerator 28 − 24 = 4 and denominators √2 and √8, so r = 1.
        /// </summary>
        public static double RSquared(double[] x, double[] y)
        {
            var num = x.Length;
            var sumX = 0.0;
            var sumY = 0.0;
            var sumXy = 0.0;
            var sumXx = 0.0;
            var sumYy = 0.0;
            for (var i = 0; i < num; i++)
            {
                sumX += x[i];
                sumY += y[i];
                sumXy += x[i] * y[i];
                sumXx += x[i] * x[i];
                sumYy += y[i] * y[i];
            }
            var meanX = sumX / num;
            var meanY = sumY / num;
            var r = (sumXy - num * meanX * meanY) / Math.Sqrt(sumXx - num * meanX * meanX) / Math.Sqrt(sumYy - num * meanY * meanY);
            return r * r;
        }

        public static double MeanAbsoluteError(double[] x, double[] y)
        {
            var mab = 0.0;
            for (var i = 0; i < x.Length; i++)
            {
                mab += Math.Abs(x[i] - y[i]);
            }
            return mab / x.Length;
        }

        /// <summary>
        /// Takes the upper middle element for even lengths, e.g. index 2 of 4, and throws on empty
        /// input.
        /// </summary>
        public static double MedianAbsoluteError(double[] x, double[] y)
        {
            var mdab = new double[x.Length];
            for (var i = 0; i < x.Length; i++)
            {
                mdab[i] = Math.Abs(x[i] - y[i]);
            }
            Array.Sort(mdab);
            return mdab[x.Length / 2];
        }
    }
}
