using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DorleRaLibS.Domains.Peptides.Dia.Data;
using DorleRaLibS.Domains.Peptides.Dia.DataSimple;
using DorleRaLibS.Domains.Peptides.Dia.Old.Search;
using DorleRaLibS.Domains.Peptides.Dia.Old.Util;

namespace DorleRaLibS.Domains.Peptides.Dia.Old.Util
{
        public static class Utils
        {
            public static IEnumerable<IDiaNode> Nodes(this DirectDiaData data) {
                var ms1 = data.singleMsmsPeaks.Select(p => new DiaNode(p, null));
                var tags = data.tags.Select(t => new DiaNode(t, null));
                return ms1.Concat(tags);
            }

            public static IEnumerable<(int source, int target, double cosine)> Edges(this IList<AbstractPeakProfileSimple> nodes)
            {
                foreach (var (i, j) in OverlappingProfiles(nodes))
                {
                    var nodeI = nodes[i];
                    var nodeJ = nodes[j];
                    var cosine = DiaNodeUtils.Cosine(nodeI, nodeJ);
                    yield return (i, j, cosine);
                }
            }

            /// <summary>
            /// Finds the pairs of profiles whose retention time index ranges overlap.
            /// A range starts at MinRtInd and spans the length of the profile.
            /// The end index is not inclusive.
            /// </summary>
            /// <param name="nodes">Nodes, sorted by MinRtInd</param>
            public static IEnumerable<(int i, int j)> OverlappingProfiles(IList<AbstractPeakProfileSimple> nodes)
            {
                var endTimes = new List<(int index, int endTime, AbstractPeakProfileSimple profile)>();
                for (int i = 0; i < nodes.Count; i++)
                {
                    var node = nodes[i];
                    var currentTime = node.MinRtInd;
                    // prunes the entries with endTime <= currentTime
                    endTimes = endTimes.Where(entry => entry.endTime > currentTime).ToList();
                    foreach (var other in endTimes)
                    {
                        yield return (i, other.index);
                    }

                    var endTime = currentTime + node.GetProfile().Length;
                    endTimes.Add((i, endTime, node));
                }
            }


            /// <summary>
            /// Fills the Dictionary source -> targets, where source -> target are given in edges.
            /// If directed is false the inverse relation target -> source is also added.
            /// </summary>
            /// <param name="edges">Edges</param>
            /// <param name="directed">If true, only source -> target is added, otherwise the reverse is added as well.</param>
            public static Dictionary<int, HashSet<int>> CreateAdjacency(IEnumerable<(int source, int target)> edges,
                bool directed = false)
            {
                var dict = new Dictionary<int, HashSet<int>>();
                foreach (var (source, target) in edges)
                {
                    AddOrCreate(dict, source, target);
                    if(!directed) AddOrCreate(dict, target, source);
                }

                return dict;
            }

            private static void AddOrCreate(Dictionary<int, HashSet<int>> adjacency, int source, int target)
            {
                if (adjacency.TryGetValue(source, out var targets))
                {
                    targets.Add(target);
                }
                else
                {
                    adjacency[source] = new HashSet<int> { target };
                }
            }

            public static IEnumerable<int> Neighbors(Dictionary<int, HashSet<int>> adjacency, IEnumerable<int> nodes) {
                return nodes.SelectMany(node => adjacency[node]).Distinct();
            }

            public static void UpdateTopMatches<TScore>(TScore[] matches, Func<TScore, double> getMatchScore, TopN<TScore>[] topMatches) {
                if(matches.Length != topMatches.Length)
                    throw new ArgumentException("matches and topMatches have to be of same length.");
                
                for (int matchIndex = 0; matchIndex < matches.Length; matchIndex++) {
                    var match = matches[matchIndex];
                    var score = getMatchScore(match);
                    // Scores of zero or below are never added to the top list.
                    if (score > 0) {
                        var top = topMatches[matchIndex];
                        top.Add(score, match);    
                    }
                }
            }

            
            public static IEnumerable<TEntry> NonOverlapping<TEntry, TNode>(this IEnumerable<TEntry> entries, Func<TEntry, TNode[]> key)
            {
                var visited = new HashSet<TNode>();
                foreach (var entry in entries)
                {
                    var entryKey = key(entry);
                    // An entry is taken only if none of its nodes has been claimed by an entry
                    // already taken. Input order decides priority.
                    if (!entryKey.Any(visited.Contains))
                    {
                        foreach (var node in entryKey)
                        {
                            visited.Add(node);
                        }

                        yield return entry;
                    }
                }
            }

            /// <summary>
            /// Selects only non overlapping nodes. The better matches are preferred.
            /// </summary>
            /// <param name="cliques">Nodes that are in the same clique as another one</param>
            /// <param name="matches">matches of the corresponding nodes</param>
            /// <param name="matchScore">Lambda that returns the score of a match</param>
            /// <returns>non overlapping clique id's sorted by descending matchScore</returns>
            public static IEnumerable<(int index, T match)> BestMatchesForNonOverlappingCliques<T>(
                IList<int[]> cliques, T[] matches, Func<T, double> matchScore) {
                var scoredCliques = OrderByDescending(matches, matchScore);
                // The cliques are visited in descending score order, so a higher-scoring clique
                // claims its nodes first.
                foreach (var (index, match) in NonOverlapping(scoredCliques, clique => cliques[clique.index])) {
                    yield return (index, match);
                }
            }
            /// <summary>
            /// Returns an descending sorted sequence of tuples (index, element), where element is the element at index index.
            /// </summary>
            public static IEnumerable<(int index, T element)> OrderByDescending<T>(T[] element, Func<T, double> elementScore) {
                var index = Enumerable.Range(0, element.Length).ToArray();
                var score = element.Select(elementScore).ToArray();
                // Array.Sort is not stable, so the order among equal scores is not defined.
                Array.Sort(score, index);
                // Reverse turns the ascending sort into descending order.
                return Enumerable.Reverse(index).Select(ind => (ind, element[ind]));
            }


            /// <summary>
            /// Unzips an array of tuples to a tuple of arrays
            /// </summary>
            /// <param name="spectrum">tuples</param>
            public static (T1[], T2[]) UnZip<T1, T2>(this (T1 f1, T2 f2)[] spectrum)
            {
                var v1 = new T1[spectrum.Length];
                var v2 = new T2[spectrum.Length];
                
                for (int i = 0; i < spectrum.Length; i++)
                {
                    var (s1, s2) = spectrum[i];
                    v1[i] = s1;
                    v2[i] = s2;
                }
                return (v1, v2);
            }
            /// <summary>
            /// Unzips an array of triples to a triple of arrays
            /// </summary>
            /// <param name="spectrum">triples</param>
            public static (T1[], T2[], T3[]) UnZip<T1, T2, T3>(this (T1 f1, T2 f2, T3 f3)[] spectrum)
            {
                var v1 = new T1[spectrum.Length];
                var v2 = new T2[spectrum.Length];
                var v3 = new T3[spectrum.Length];
                
                for (int i = 0; i < spectrum.Length; i++)
                {
                    var (s1, s2, s3) = spectrum[i];
                    v1[i] = s1;
                    v2[i] = s2;
                    v3[i] = s3;
                }
                return (v1, v2, v3);
            }
            

            /// <summary>
            /// Returns the index: The indices of the array toMatch of values
            /// that have a match (absolute difference within tolerance) in
            /// the reference enumerable.
            /// Note: the reference is assumed to be sorted in ascending order.
            /// </summary>
            /// <param name="toMatch">Sorted for ascending order</param>
            /// <param name="reference">a reference enumerable</param>
            /// <param name="getTolerance">absolute tolerance</param>
            /// <returns>The indices of toMatch: index, where toMatch[index] has a match.</returns>
            public static IEnumerable<int> MatchSorted(double[] toMatch, IEnumerable<double> reference,
                Func<double, double> getTolerance)
            {
                using (var referenceEnum = reference.GetEnumerator()) {
                    // An empty reference yields no matches.
                    if(!referenceEnum.MoveNext()) yield break;
                    var referenceExhausted = false;
                    
                    for (var match = 0; match < toMatch.Length; match++)
                    {
                        var candidate = toMatch[match];
                        var tolerance = getTolerance(candidate);
                        // passes the references until the reference is larger
                        while (!referenceExhausted) {
                            var current = referenceEnum.Current;
                            var difference = candidate - current;
                            // The tolerance is strict: a difference exactly equal to the tolerance
                            // is not a match.
                            if (Math.Abs(difference) < tolerance) {
                                yield return match;
                                break;
                            }

                            // The reference is above the candidate by at least the tolerance. The
                            // candidate is left without advancing, so the same reference value can
                            // still match the next, larger candidate.
                            if (difference < 0) {
                                // Match is behind us in the reference
                                // try next match
                                break;
                            }

                            // discard current and try next reference
                            referenceExhausted = !referenceEnum.MoveNext();
                        }
                    }
                }
            }

            public static Library.DiaLibrary[] FilterPrecursors(Library.DiaLibrary[] x, DiaRangeCombination range, BaseLibS.Mol.Modification[] fixedMods) {
                var filtered = new Library.DiaLibrary[x.Length];
                
                for (int index = 0; index < filtered.Length; index++)
                {
                    // The result is a new array with one entry per input library, in the same
                    // order.
                    filtered[index] = x[index].FilterPrecursors(range, fixedMods);
                }

                return filtered;
            }


        }

    
    }
