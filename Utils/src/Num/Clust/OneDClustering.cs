using System;
using System.Collections.Generic;
using System.Linq;

namespace Utils.Num.Clust
{
    /// <summary>
    /// Clusters values on a line: values inside one of the given fixed windows form that window's
    /// cluster (the first window that holds them), all others are single-linkage clustered, a
    /// cluster ending where the gap to the next value exceeds the bin width.
    /// </summary>
    public static class OneDClustering
    {
        /// <summary>
        /// Returns the members of each non-empty cluster as indices into values, the window
        /// clusters first, then the others in ascending order of value.
        /// </summary>
        public static int[][] Clustering(IList<double> values, double binWidth, int nThreads, IList<double> windowMins,
            IList<double> windowMaxs)
        {
            var windowMembers = new List<int>[windowMins.Count];
            for (int j = 0; j < windowMembers.Length; j++)
            {
                windowMembers[j] = new List<int>();
            }
            var free = new List<int>();
            for (int i = 0; i < values.Count; i++)
            {
                int window = -1;
                for (int j = 0; j < windowMins.Count && window < 0; j++)
                {
                    if (values[i] >= windowMins[j] && values[i] <= windowMaxs[j])
                    {
                        window = j;
                    }
                }
                if (window >= 0)
                {
                    windowMembers[window].Add(i);
                }
                else
                {
                    free.Add(i);
                }
            }
            var clusters = windowMembers.Where(m => m.Count > 0).Select(m => m.ToArray()).ToList();
            int[] sorted = free.OrderBy(i => values[i]).ToArray();
            int first = 0;
            for (int k = 1; k <= sorted.Length; k++)
            {
                if (k == sorted.Length || values[sorted[k]] - values[sorted[k - 1]] > binWidth)
                {
                    clusters.Add(sorted.Skip(first).Take(k - first).ToArray());
                    first = k;
                }
            }
            return clusters.ToArray();
        }
    }
}
