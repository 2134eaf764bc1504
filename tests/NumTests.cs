/*
 * Checks two numeric helpers against values that can be worked out by hand: the 2x2 covariance of
 * score and length pairs, and the centre estimate of a sampled Gaussian peak.
 */
using System;
using System.Linq;
using MsLib.Peaks;
using MsLib.Search;
using Xunit;

namespace Tests
{
    public class NumTests
    {
        [Fact]
        public void CovarianceOfScoresAndLengthsIsTheSampleCovariance()
        {
            var c = new CovarianceCollector();
            double[] s = {10, 20, 30, 40}, l = {7, 9, 8, 12};
            for (int i = 0; i < s.Length; i++) c.Add(s[i], l[i]);
            // Scores have mean 25 and squared deviations summing to 500, so 500 / 3 ≈ 166.667.
            // Lengths have mean 9 and 4 + 0 + 1 + 9 = 14, so 14 / 3 ≈ 4.667. The cross terms give
            // 30 + 0 - 5 + 45 = 70, and 70 / 3 ≈ 23.333.
            double[,] cov = c.GetCovariance();
            // Sample covariance with n - 1 in the denominator.
            Assert.Equal(166.6667, cov[0, 0], 3);
            Assert.Equal(4.6667, cov[1, 1], 3);
            Assert.Equal(23.3333, cov[0, 1], 3);
            Assert.Equal(cov[0, 1], cov[1, 0]);
        }

        [Fact]
        public void EstimateNFindsTheCentreOfAGaussianProfile()
        {
            double[] x = {100.0, 100.1, 100.2, 100.3, 100.4};
            double[] y = x.Select(v => 1000 * Math.Exp(-(v - 100.23) * (v - 100.23) / (2 * 0.05 * 0.05))).ToArray();
            // The centre 100.23 lies off the 0.1 grid, so taking the highest sample (100.2) would
            // fail the six-digit check.
            Assert.Equal(100.23, FeatureCalc.EstimateN(x, y, 2), 6);
        }
    }
}
