// Stand-in for BaseLibS.Num.Cluster.HierarchicalClusterData: a cluster tree with subtree queries and cutting.
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Graph;

namespace BaseLibS.Num.Cluster
{
    public class HierarchicalClusterData
    {
        public HierarchicalClusterNode[] nodes;

        /// <summary>Flat clusters from <see cref="DefineClusters"/>: each holds the child references (leaf index,
        /// or -1-node for a subtree) that make it up.</summary>
        public int[][] clusters = new int[0][];

        /// <summary>Display colours of named clusters.</summary>
        public Dictionary<string, Color2> clusterColors = new Dictionary<string, Color2>();

        public HierarchicalClusterData(HierarchicalClusterNode[] nodes) => this.nodes = nodes;

        public HierarchicalClusterData(HierarchicalClusterNode[] nodes, int[][] clusters, Dictionary<string, Color2> clusterColors)
        {
            this.nodes = nodes;
            this.clusters = clusters;
            this.clusterColors = clusterColors;
        }

        /// <summary>Number of leaves below each node.</summary>
        public int[] Sizes
        {
            get
            {
                var s = new int[nodes.Length];
                for (int i = 0; i < nodes.Length; i++) s[i] = Size(nodes[i].left, s) + Size(nodes[i].right, s);
                return s;
            }
        }

        private static int Size(int child, int[] s) => child >= 0 ? 1 : s[-1 - child];

        /// <summary>True if some node other than the root holds at least <paramref name="size"/> leaves.</summary>
        public bool HasSubClusterGeThan(int size) => Sizes.Take(nodes.Length - 1).Any(x => x >= size);

        /// <summary>The given node references (-1-index) and all node references below them.</summary>
        public int[] GetChildNodes(int[] refs)
        {
            var r = new List<int>();
            var stack = new Stack<int>(refs.Where(x => x < 0));
            while (stack.Count > 0)
            {
                int x = stack.Pop();
                r.Add(x);
                var node = nodes[-1 - x];
                if (node.left < 0) stack.Push(node.left);
                if (node.right < 0) stack.Push(node.right);
            }
            return r.ToArray();
        }

        /// <summary>Leaf indices below the given references; leaf references stand for themselves.</summary>
        public int[] GetChildLeaves(int[] refs) =>
            refs.SelectMany(x => x >= 0 ? new[] {x} : HierarchicalClustering.GetLeaves(-1 - x, nodes)).ToArray();

        public int[] DataIndicesFromCluster(int[] cluster) => GetChildLeaves(cluster);

        /// <summary>Cuts the tree at height <paramref name="threshold"/>: every maximal subtree whose merge distance
        /// does not exceed it, and every leaf not inside one, becomes a cluster.</summary>
        public void DefineClusters(double threshold)
        {
            var result = new List<int[]>();
            if (nodes.Length == 0)
            {
                clusters = new[] {new[] {0}};
                return;
            }
            var stack = new Stack<int>();
            stack.Push(-nodes.Length);
            while (stack.Count > 0)
            {
                int x = stack.Pop();
                if (x >= 0 || nodes[-1 - x].distance <= threshold)
                {
                    result.Add(new[] {x});
                    continue;
                }
                stack.Push(nodes[-1 - x].right);
                stack.Push(nodes[-1 - x].left);
            }
            clusters = result.ToArray();
        }
    }
}
