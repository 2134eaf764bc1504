using System;
using System.Collections.Generic;
using System.Linq;

namespace DorleRaLibS.Domains.Peptides.Dia.Old.Util
{
    public static class Cliques
    {
        /// <summary>
        /// Edges are made undirected before the search, so a pair given in either direction, or in
        /// both, yields the same adjacency. Nodes that appear in no edge are absent and never
        /// reported, not even as single-node cliques.
        /// </summary>
        public static IEnumerable<int[]> FindCliques(this IEnumerable<(int source, int target)> edges) {
            var adj = Utils.CreateAdjacency(edges, false);
            foreach (var clique in FindCliques(adj)) {
                yield return clique;
            }
        }

        /// <summary>
        /// Finds all maximal cliques with the given algorithm.
        /// Several optimizations are implemented to speed up the search:
        /// Candidates (nodes which are neighbors of all nodes of the current clique) are stored
        /// explicitly. They are only reevaluated if a node is included into or removed from the
        /// current clique. Otherwise the candidates are cached.
        /// The next node which is included into the clique is chosen greedily to be the
        /// one which has the most neighbors among the candidates.
        /// The algorithm is non-recursive and completely on the heap.
        /// </summary>
        /// <param name="adj">Adjacency</param>
        /// <returns>All maximal cliques.</returns>
        public static IEnumerable<int[]> FindCliques(Dictionary<int, HashSet<int>> adj) {
            // An empty adjacency yields no cliques. Without this guard, HighestDegree would call
            // First() on an empty set and throw.
            if(!adj.Any()) yield break;

            // currently considered clique
            var Q = new List<int> { -1 };

            var subg = new HashSet<int>(adj.Keys);
            var cand = new HashSet<int>(subg);

            // The pivot u is chosen to maximize its neighbors in cand. Only the nodes of cand
            // outside u's neighborhood become branch starts, which prunes branches that would
            // repeat cliques already found.
            int u = HighestDegree(subg, cand, adj);
            var extU = new HashSet<int>(cand.Except(adj[u]));

            // Store branch points for backtracking.
            // Branch points store the candidate list and extU before appending a new member
            // to the current clique
            var stack = new Stack<(HashSet<int> subg, HashSet<int> cand, HashSet<int> extU)>();
            // Sets taken from the pool are cleared and trimmed on return, so a set reused from the
            // pool always starts empty.
            var pool = new Pool<HashSet<int>>(() => new HashSet<int>(), set => {
                set.Clear();
                set.TrimExcess();
            });

            while (true) {
                if (extU.Any()) {
                    // "advance": if neighbors were left in extU, continue with next one
                    int q = extU.First();    // next clique member
                    // q is removed from both extU and cand before descending. After backtracking
                    // to this level, later branches then never rebuild a clique that contains q.
                    extU.Remove(q);          // not checking it again as it is in extU
                    cand.Remove(q);          // Not checking it when backtracking
                    Q[Q.Count - 1] = q;      // Append q to current clique

                    var adjQ = adj[q];
                    var subgQ = pool.Get();
                    // subgQ keeps every node adjacent to q, including ones already explored. If it
                    // is empty, no node at all can extend Q, so Q is maximal.
                    subgQ.UnionWith(subg.Intersect(adjQ));

                    if (!subgQ.Any()) {
                        // if there is no node which could extend the clique, the current
                        // clique is maximal
                        yield return Q.ToArray();
                        pool.Free(subgQ);
                    } else {
                        var candQ = pool.Get();
                        candQ.UnionWith(cand.Intersect(adjQ));
                        // If candQ is empty but subgQ is not, every possible extension has already
                        // been explored, so Q is neither reported nor descended into.
                        if (candQ.Any()) {
                            // The parent's sets are pushed by reference and are not freed while on
                            // the stack. subg, cand and extU are modified only after they are
                            // popped back.
                            stack.Push((subg, cand, extU));
                            Q.Add(-1);  // reserve space for the node to be appended next

                            // q is added to the clique
                            subg = subgQ;
                            cand = candQ;
                            u = HighestDegree(subg, cand, adj);
                            extU = pool.Get();
                            var adjU = adj[u];
                            foreach (var i in cand) {
                                if(!adjU.Contains(i)) extU.Add(i);
                            }
                        } else {
                            pool.Free(subgQ);
                            pool.Free(candQ);
                        }
                    }
                } else {
                    // This drops the last reserved slot. After the pop, the next advance at the
                    // parent level overwrites what is now the last slot, the member chosen at that
                    // level.
                    Q.RemoveAt(Q.Count-1);
                    // no neighbours left either a new clique is found or backtracking is to be done
                    if (stack.Any()) {
                        // The exhausted child sets go back to the pool. The first-level sets are
                        // never pushed, so they are not freed here.
                        pool.Free(subg);
                        pool.Free(cand);
                        pool.Free(extU);
                        // retrieve candidates before last append to clique
                        (subg, cand, extU) = stack.Pop();
                    } else {
                        yield break;
                    }
                }
            }
        }

        /// <summary>
        /// Set intersection of hashsets.
        /// </summary>
        public static IEnumerable<int> Intersect(this HashSet<int> a, HashSet<int> b) {
            // The loop always runs over the smaller set and probes the larger one, so the cost is
            // bounded by the smaller set's size.
            if (b.Count > a.Count) {
                foreach (int i in a) {
                    if (b.Contains(i)) yield return i;
                }
            } else {
                foreach (int i in b) {
                    if (a.Contains(i)) yield return i;
                }
            }
        }

        /// <summary>
        /// Finds the node to append to the current clique.
        /// Chosen is the node with the most neighbors among the candidates.
        /// cand has to be a subset of subg.
        /// </summary>
        /// <param name="subg">graph</param>
        /// <param name="cand">candidates</param>
        /// <param name="adj">Adjacency</param>
        /// <returns>
        /// The node of maximum degree
        /// </returns>
        private static int HighestDegree(HashSet<int> subg, HashSet<int> cand, Dictionary<int, HashSet<int>> adj) {
            // Ties keep the first node found. If no node has a neighbor in cand, the first node of
            // subg is returned. subg must be non-empty.
            int maxDegree = 0;
            int next = subg.First();
            foreach (var node in subg) {
                var neighbors = adj[node];
                int degree = 0;
                foreach (var c in neighbors) {
                    if (cand.Contains(c)) degree++;
                }
                if (degree > maxDegree) {
                    next = node;
                    maxDegree = degree;
                }
            }
            return next;
        }
    }

    /// <summary>
    /// Items are tracked in hash sets, so T's equality decides identity. Each item must be returned
    /// by Free only once while it is in use.
    /// </summary>
    public class Pool<T>
        {
            private readonly HashSet<T> inUse;
            private readonly HashSet<T> free;
            private readonly Func<T> create;
            private readonly Action<T> clear;

            public Pool(Func<T> create, Action<T> clear)
            {
                inUse = new HashSet<T>();
                free = new HashSet<T>();
                this.create = create;
                this.clear = clear;
            }

            public T Get()
            {
                T item;
                // Reuse takes any free item. With HashSet<int> and reference equality, distinct
                // sets never collide.
                if (free.Any())
                {
                    item = free.First();
                    free.Remove(item);
                }
                else
                {
                    item = create();
                }


                inUse.Add(item);
                return item;
            }

            public void Free(T item)
            {
                inUse.Remove(item);
                clear(item);
                free.Add(item);
            }
        }
        

    
}
