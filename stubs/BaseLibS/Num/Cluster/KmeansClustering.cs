// Stand-in for the k-means clustering of BaseLibS.Num.Cluster.
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Num.Cluster
{
    public static class KmeansClustering
    {
        /// <summary>Lloyd's k-means with k-means++ seeding (fixed seed); the best of <paramref name="restarts"/>
        /// runs by total distance is kept. Returns the cluster index of each item.</summary>
        public static int[] Cluster(double[][] x, int k, int restarts, int maxIter, IDistance distance, out double[][] centres)
        {
            var rand = new Random(7);
            int[] best = null;
            centres = null;
            double bestCost = double.PositiveInfinity;
            for (int r = 0; r < Math.Max(1, restarts); r++)
            {
                double[][] c = Seed(x, k, distance, rand);
                var assign = new int[x.Length];
                for (int iter = 0; iter < Math.Max(1, maxIter); iter++)
                {
                    bool changed = false;
                    for (int i = 0; i < x.Length; i++)
                    {
                        int a = Nearest(x[i], c, distance);
                        changed |= a != assign[i];
                        assign[i] = a;
                    }
                    for (int j = 0; j < k; j++)
                    {
                        var members = Enumerable.Range(0, x.Length).Where(i => assign[i] == j).ToArray();
                        if (members.Length == 0) continue;
                        c[j] = Enumerable.Range(0, x[0].Length).Select(d => members.Average(i => x[i][d])).ToArray();
                    }
                    if (!changed && iter > 0) break;
                }
                double cost = Enumerable.Range(0, x.Length).Sum(i => distance.Get(x[i], c[assign[i]]));
                if (cost < bestCost)
                {
                    bestCost = cost;
                    best = assign;
                    centres = c;
                }
            }
            return best;
        }

        private static double[][] Seed(double[][] x, int k, IDistance distance, Random rand)
        {
            var c = new List<double[]> {x[rand.Next(x.Length)]};
            while (c.Count < k)
            {
                double[] w = x.Select(p => c.Min(q => distance.Get(p, q))).Select(dd => dd * dd).ToArray();
                double total = w.Sum(), u = rand.NextDouble() * total;
                int i = 0;
                while (i < x.Length - 1 && (u -= w[i]) > 0) i++;
                c.Add(total > 0 ? x[i] : x[rand.Next(x.Length)]);
            }
            return c.Select(p => (double[]) p.Clone()).ToArray();
        }

        private static int Nearest(double[] p, double[][] c, IDistance distance)
        {
            int best = 0;
            for (int j = 1; j < c.Length; j++)
                if (distance.Get(p, c[j]) < distance.Get(p, c[best])) best = j;
            return best;
        }
    }
}
