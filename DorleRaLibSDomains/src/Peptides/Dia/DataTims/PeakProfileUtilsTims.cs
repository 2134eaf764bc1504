using System.Collections.Generic;
using DorleRaLibS.Domains.Peptides.Dia.Data;

namespace DorleRaLibS.Domains.Peptides.Dia.DataTims
{
    /// <summary>
    /// Matching of ion-mobility peak profiles, given as (mass, first retention-time index, first
    /// mobility index, intensities) tuples.
    /// </summary>
    public static class PeakProfileUtilsTims
    {
        /// <summary>
        /// Returns the index of the profile within tolPpm of profile's mass whose cosine to profile
        /// is highest and at least corrThreshold, or -1 with correlation 0 if none qualifies.
        /// profiles must be sorted by mass.
        /// </summary>
        internal static int BestMatch((double, int, int, float[,])[] profiles, (double, int, int, float[,]) profile,
            double tolPpm, double corrThreshold, out double correlation)
        {
            double delta = tolPpm * profile.Item1 * 1e-6;
            int best = -1;
            correlation = 0;
            for (int i = LowerBound(profiles, profile.Item1 - delta); i < profiles.Length && profiles[i].Item1 <= profile.Item1 + delta; i++)
            {
                var (_, rtInd, imsInd, ints) = profiles[i];
                double cosine = DiaNodeUtils.Cosine((profile.Item2, profile.Item3, profile.Item4), (rtInd, imsInd, ints));
                if (cosine >= corrThreshold && (best < 0 || cosine > correlation))
                {
                    best = i;
                    correlation = cosine;
                }
            }
            return best;
        }

        /// <summary>The first index whose mass is at least mass, or the length if there is none.</summary>
        private static int LowerBound(IList<(double, int, int, float[,])> profiles, double mass)
        {
            int lo = 0, hi = profiles.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (profiles[mid].Item1 < mass) lo = mid + 1;
                else hi = mid;
            }
            return lo;
        }
    }
}
