using System.Collections.Generic;
using System.Linq;

namespace DorleRaLibS.Data {
    /// <summary>
    /// An undirected graph on item indices built pair by pair; its clusters are the connected
    /// components, each with its members in ascending order.
    /// </summary>
    public class NeighbourList {
        private readonly Dictionary<int, List<int>> neighbours = new Dictionary<int, List<int>>();

        public void Add(int i, int j) {
            AddDirected(i, j);
            AddDirected(j, i);
        }

        private void AddDirected(int i, int j) {
            if (!neighbours.TryGetValue(i, out List<int> list)) {
                neighbours.Add(i, list = new List<int>());
            }
            list.Add(j);
        }

        public int Count => neighbours.Count;

        public bool Contains(int i) {
            return neighbours.ContainsKey(i);
        }

        public int[] Keys => neighbours.Keys.ToArray();

        /// <summary>The component of i, which is taken out of the list.</summary>
        public int[] RemoveCluster(int i) {
            var result = new List<int>();
            var stack = new Stack<int>();
            stack.Push(i);
            var seen = new HashSet<int> {i};
            while (stack.Count > 0) {
                int k = stack.Pop();
                result.Add(k);
                if (!neighbours.TryGetValue(k, out List<int> list)) {
                    continue;
                }
                foreach (int l in list) {
                    if (seen.Add(l)) {
                        stack.Push(l);
                    }
                }
                neighbours.Remove(k);
            }
            result.Sort();
            return result.ToArray();
        }

        /// <summary>All components; the list is empty afterwards.</summary>
        public int[][] GetAllClusters() {
            var result = new List<int[]>();
            foreach (int k in neighbours.Keys.OrderBy(k => k).ToArray()) {
                if (neighbours.ContainsKey(k)) {
                    result.Add(RemoveCluster(k));
                }
            }
            return result.ToArray();
        }
    }

    /// <summary>
    /// A graph between two sets of items (low and high), each set with its own indices; a cluster
    /// is a connected component given as its members of either set.
    /// </summary>
    public class NeighbourListBipartite {
        private readonly NeighbourList list = new NeighbourList();

        public void Add(int low, int high) {
            list.Add(2 * low, 2 * high + 1);
        }

        public void GetAllClusters(out int[][] clusters1, out int[][] clusters2) {
            int[][] all = list.GetAllClusters();
            clusters1 = all.Select(c => c.Where(k => k % 2 == 0).Select(k => k / 2).ToArray()).ToArray();
            clusters2 = all.Select(c => c.Where(k => k % 2 == 1).Select(k => k / 2).ToArray()).ToArray();
        }
    }
}
