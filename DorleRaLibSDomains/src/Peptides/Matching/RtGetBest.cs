/*
 * Picks one candidate mass list for a feature, either the one nearest in calibrated time or the
 * one with the highest bivariate normal density over time and ion mobility distance.
 */
using System.Collections.Generic;
using BaseLibS.Num;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Matching
{
    internal class RtOnlyGetBest : IGetBest
    {
        public int GetBest(IList<int> candidates, MassListSet massLists, double t, double im)
        {
            double[] distances = new double[candidates.Count];
            for (int j = 0; j < distances.Length; j++)
            {
                MassList massList = massLists[candidates[j]];
                double distT = System.Math.Abs(t - massList.AvCalibTime);
                distances[j] = distT;
            }
            int minInd = ArrayUtils.MinInd(distances);
            return candidates[minInd];
        }
    }

    internal class RtIonMobGetBest : IGetBest
    {
        private readonly double imSigma;
        private readonly double tSigma;

        public RtIonMobGetBest(double timeWindow, double ionMobilityWindow)
        {
            // Stores variances, treating each window as three standard deviations: a window of 0.6
            // gives (0.6/3)^2 = 0.04.
            tSigma = timeWindow * timeWindow / 9;
            imSigma = ionMobilityWindow * ionMobilityWindow / 9;
        }

        internal static double BivarNorm(double x1, double x2, double sigma1, double sigma2)
        {
            // The sigma arguments are variances; the leading factor is the same for every
            // candidate, so the choice depends only on the exponent.
            double quadratic = x1 * x1 / (sigma1) + x2 * x2 / (sigma2);
            return 1 / (2 * System.Math.PI * sigma1 * sigma2) * System.Math.Exp(-quadratic / 2);
        }

        public int GetBest(IList<int> candidates, MassListSet massLists, double t, double im)
        {
            var p = new double[candidates.Count];
            for (int j = 0; j < p.Length; j++)
            {
                MassList massList = massLists[candidates[j]];
                double distT = System.Math.Abs(t - massList.AvCalibTime);
                double distIm = System.Math.Abs(im - massList.AvIonMob);
                p[j] = BivarNorm(distT, distIm, tSigma, imSigma);
            }

            // Highest density wins, i.e. the smallest variance-weighted distance.
            int minInd = ArrayUtils.MaxInd(p);
            return candidates[minInd];
        }
    }
}
