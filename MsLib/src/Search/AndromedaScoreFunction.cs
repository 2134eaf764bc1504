/*
 * Holds the binomial probability helpers used by the Andromeda peak-match score, built on a
 * log-gamma approximation.
 */
using System;

namespace MsLib.Search
{
    public static class AndromedaScoreFunction
    {
        /// <summary>
        /// Series approximation of the natural log of the gamma function for positive x, so
        /// Gammln(n + 1) equals ln(n!).
        /// </summary>
        private static double Gammln(double x)
        {
            double tmp = x + 5.5;
            tmp -= (x + 0.5)*Math.Log(tmp);
            double ser = 1.000000000190015;
            ser += 76.18009172947146/(x + 1);
            ser += -86.50532032941678/(x + 2);
            ser += 24.01409824083091/(x + 3);
            ser += -1.231739572450155/(x + 4);
            ser += 0.001208650973866179/(x + 5);
            ser += -0.000005395239384953/(x + 6);
            return -tmp + Math.Log(2.5066282746310007*ser/ x);
        }

        /// <summary>
        /// Integer form of the score: -10·log10 of P(X ≥ k) for n trials with p = min(topx /
        /// topxWindow, 0.5).
        /// </summary>
        public static double ScoreFuncImpl(int n, int k, int topx, double topxWindow)
        {
            double p = Math.Min(topx / topxWindow, 0.5);
            double lnp = Math.Log(p);
            double lnq = Math.Log(1 - p);
            double score2 = 0;
            for (int ki = k; ki <= n; ki++)
            {
                score2 += Math.Exp(-LnProb(n, ki, lnp, lnq));
            }
            score2 = -Math.Log(score2);
            return 10 * score2 / log10;
        }

        /// <summary>
        /// Negative natural log of the binomial probability C(n,k)·p^k·q^(n−k); gamma terms make it
        /// defined for fractional n and k.
        /// </summary>
        internal static double LnProb(double n, double k, double lnp, double lnq)
        {
            return -k * lnp - (n - k) * lnq - Gammln(n + 1) + Gammln(k + 1) + Gammln(n - k + 1);
        }

        public static readonly double log10 = Math.Log(10);
    }
}
