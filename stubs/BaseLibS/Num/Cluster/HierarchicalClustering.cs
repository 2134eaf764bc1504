// Stand-in for BaseLibS.Num.Cluster.HierarchicalClustering: agglomerative clustering and its k-means variant.
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Num.Matrix;

namespace BaseLibS.Num.Cluster
{
    public static class HierarchicalClustering
    {
        /// <summary>Clusters the items of a symmetric distance matrix. With <paramref name="preserveOrder"/> only
        /// neighbouring clusters merge; <paramref name="periodic"/> also makes the first and last neighbours.
        /// Returns n - 1 nodes, the root last.</summary>
        public static HierarchicalClusterNode[] TreeCluster(MatrixIndexer distMatrix, HierarchicalClusterLinkage linkage,
            bool preserveOrder = false, bool periodic = false, int nthreads = 1, Action<int> progress = null,
            Func<HierarchicalClusterNode> factory = null)
        {
            int n = distMatrix.RowCount;
            var d = new double[n, n];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++) d[i, j] = distMatrix[i, j];
            return Agglomerate(d, n, linkage, preserveOrder, periodic, progress, factory ?? (() => new HierarchicalClusterNode()));
        }

        /// <summary>Clusters the rows or columns of <paramref name="data"/> under <paramref name="distance"/>.</summary>
        public static HierarchicalClusterNode[] TreeCluster(MatrixIndexer data, MatrixAccess access, IDistance distance,
            HierarchicalClusterLinkage linkage, bool preserveOrder, bool periodic, int nthreads, Action<int> progress,
            Func<HierarchicalClusterNode> factory)
        {
            double[][] v = Enumerable.Range(0, data.Count(access)).Select(i => data.GetVector(access, i)).ToArray();
            return Agglomerate(DistanceMatrix(v, distance), v.Length, linkage, preserveOrder, periodic, progress, factory);
        }

        /// <summary>Runs k-means with <paramref name="nmeans"/> centres first, builds a tree inside every k-means
        /// cluster and joins the clusters by a tree over their centres, so the leaves are still all items.</summary>
        public static HierarchicalClusterNode[] TreeClusterKmeans(MatrixIndexer data, MatrixAccess access, IDistance distance,
            HierarchicalClusterLinkage linkage, bool preserveOrder, bool periodic, int nthreads, int nmeans, int restarts,
            int maxIter, Action<int> progress, Func<HierarchicalClusterNode> factory)
        {
            double[][] v = Enumerable.Range(0, data.Count(access)).Select(i => data.GetVector(access, i)).ToArray();
            int[] assign = KmeansClustering.Cluster(v, Math.Min(nmeans, v.Length), restarts, maxIter, distance, out double[][] centres);
            var nodes = new List<HierarchicalClusterNode>();
            var roots = new List<int>();
            var usedCentres = new List<double[]>();
            for (int c = 0; c < centres.Length; c++)
            {
                int[] members = Enumerable.Range(0, v.Length).Where(i => assign[i] == c).ToArray();
                if (members.Length == 0) continue;
                usedCentres.Add(centres[c]);
                if (members.Length == 1)
                {
                    roots.Add(members[0]);
                    continue;
                }
                var sub = Agglomerate(DistanceMatrix(members.Select(i => v[i]).ToArray(), distance), members.Length, linkage,
                    preserveOrder, periodic, null, factory);
                int offset = nodes.Count;
                nodes.AddRange(Remap(sub, l => members[l], offset));
                roots.Add(-1 - (nodes.Count - 1));
            }
            if (roots.Count > 1)
            {
                var top = Agglomerate(DistanceMatrix(usedCentres.ToArray(), distance), roots.Count, linkage, preserveOrder,
                    periodic, null, factory);
                nodes.AddRange(Remap(top, l => roots[l], nodes.Count));
            }
            return nodes.ToArray();
        }

        private static IEnumerable<HierarchicalClusterNode> Remap(HierarchicalClusterNode[] sub, Func<int, int> leaf, int offset)
        {
            foreach (var node in sub)
            {
                node.left = node.left >= 0 ? leaf(node.left) : node.left - offset;
                node.right = node.right >= 0 ? leaf(node.right) : node.right - offset;
                yield return node;
            }
        }

        private static double[,] DistanceMatrix(double[][] v, IDistance distance)
        {
            var d = new double[v.Length, v.Length];
            for (int i = 0; i < v.Length; i++)
                for (int j = 0; j < i; j++) d[i, j] = d[j, i] = distance.Get(v[i], v[j]);
            return d;
        }

        private static HierarchicalClusterNode[] Agglomerate(double[,] d, int n, HierarchicalClusterLinkage linkage,
            bool preserveOrder, bool periodic, Action<int> progress, Func<HierarchicalClusterNode> factory)
        {
            // active holds the slots (row/column of d) of the current clusters in item order.
            var active = Enumerable.Range(0, n).ToList();
            int[] refs = Enumerable.Range(0, n).ToArray();
            int[] sizes = Enumerable.Repeat(1, n).ToArray();
            var result = new HierarchicalClusterNode[Math.Max(0, n - 1)];
            for (int step = 0; step < n - 1; step++)
            {
                int bi = -1, bj = -1;
                double best = double.PositiveInfinity;
                for (int x = 0; x < active.Count; x++)
                {
                    for (int y = x + 1; y < active.Count; y++)
                    {
                        if (preserveOrder && y != x + 1 && !(periodic && x == 0 && y == active.Count - 1)) continue;
                        double dist = d[active[x], active[y]];
                        if (bi < 0 || dist < best)
                        {
                            best = dist;
                            bi = x;
                            bj = y;
                        }
                    }
                }
                int a = active[bi], b = active[bj];
                var node = factory();
                node.left = refs[a];
                node.right = refs[b];
                node.distance = best;
                result[step] = node;
                foreach (int c in active)
                {
                    if (c == a || c == b) continue;
                    double nd = linkage == HierarchicalClusterLinkage.Single ? Math.Min(d[a, c], d[b, c])
                        : linkage == HierarchicalClusterLinkage.Maximum ? Math.Max(d[a, c], d[b, c])
                        : (sizes[a] * d[a, c] + sizes[b] * d[b, c]) / (sizes[a] + sizes[b]);
                    d[a, c] = d[c, a] = nd;
                }
                sizes[a] += sizes[b];
                refs[a] = -1 - step;
                active.RemoveAt(bj);
                progress?.Invoke(step);
            }
            return result;
        }

        /// <summary>Leaf indices below node <paramref name="nodeInd"/>, left to right.</summary>
        public static int[] GetLeaves(int nodeInd, IList<HierarchicalClusterNode> nodes)
        {
            var r = new List<int>();
            var stack = new Stack<int>();
            stack.Push(-1 - nodeInd);
            while (stack.Count > 0)
            {
                int x = stack.Pop();
                if (x >= 0)
                {
                    r.Add(x);
                    continue;
                }
                stack.Push(nodes[-1 - x].right);
                stack.Push(nodes[-1 - x].left);
            }
            return r.ToArray();
        }
    }
}
