/*
 * Builds amino-acid letter/mass tables and spells tags along a directed graph whose edges carry
 * letters. FindPaths walks every path from each node with no incoming edges to a node with no
 * outgoing ones, copying the path and letters at each step. LongestPathPerProfile takes node-index
 * arrays, such as those paths, and picks for each node the longest path through it.
 */
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;

namespace DorleRaLibS.Domains.Peptides.Dia.Old.Util
{
    public static class TagUtils
    {
        public static (char letter, double mass)[] AminoAcidsMassesWithFixedModifications(IEnumerable<AminoAcid> aminoAcids, Dictionary<char, double> fixedModificationMasses) {
            var massToLetter = new Dictionary<double, char>();
            foreach (var a in aminoAcids) {
                var mass = a.MonoIsotopicMass;
                // Letters without a fixed modification entry keep the plain monoisotopic mass.
                if (fixedModificationMasses.ContainsKey(a.Letter)) {
                    mass += fixedModificationMasses[a.Letter];
                }
                // Keyed by total mass, so amino acids with exactly equal modified masses collapse
                // and only the last letter seen is kept.
                massToLetter[mass] = a.Letter;
            }
            
            var letterMasses = massToLetter.Select(kv => (kv.Value, kv.Key)).ToArray();
            return letterMasses;
        }

        /// <summary>
        /// Finds all paths from each start node (a node without incoming edges)
        /// to the end nodes (nodes without outgoing edges).
        /// </summary>
        /// <param name="letters">Edges of the graph given as a dictionary (startNodeIndex, endNodeIndex) => letter</param>
        /// <returns>Paths from each start node together with the tag spelled by their letters</returns>
        public static IEnumerable<(int[] path, string tag)> FindPaths(Dictionary<(int, int), char> letters) {
            var adj = Utils.CreateAdjacency(letters.Keys, true);
            // reverse
            var adjReverse = Utils.CreateAdjacency(letters.Keys.Select(edge => (edge.Item2, edge.Item1)), true);
            // Start nodes have outgoing edges but no incoming ones.
            var startNodes = adj.Keys.Except(adjReverse.Keys).ToArray();

            return startNodes.SelectMany(AllFrom);


            IEnumerable<(int[] path, string tag)> AllFrom(int start) {
                return IerateAll(start, new List<(List<int> path, List<char> tag)> { (new List<int>{start}, new List<char>()) });
            }
            
            // depth first search.
            IEnumerable<(int[] path, string tag)> IerateAll(int current, List<(List<int> path, List<char> tag)> tags) {

                // A node missing from adj has no outgoing edges, so the walk ends here and the
                // accumulated path and letters are emitted.
                if (!adj.TryGetValue(current, out var nextNodes))
                    return tags.Select(tag => (tag.path.ToArray(), new string(tag.tag.ToArray())));

                return nextNodes.SelectMany(SearchNext);
                
                IEnumerable<(int[] path, string tag)> SearchNext(int next) {
                    var letter = letters[(current, next)];
                    // Lists are copied rather than extended in place, so sibling branches leaving
                    // the same node never share a path.
                    var nextTag = tags.Select(tag => {
                        var tagLetters = tag.tag.ToList();
                        tagLetters.Add(letter);
                        var path = tag.path.ToList();
                        path.Add(next);
                        return (path, tagLetters);
                    }).ToList();
                    return IerateAll(next, nextTag);
                }
            }
        }

        public static IEnumerable<int> LongestPathPerProfile(int[][] paths, int numberOfProfiles) { 
            // Node values index this array directly, so every node must be below numberOfProfiles.
            var longestPath = new (int, int)[numberOfProfiles]; // (index to path, path length)
            for (var id = 0; id < paths.Length; id++) {
                var path = paths[id];
                var length = path.Length;
                foreach (var node in path) {
                    var longest = longestPath[node];
                    // Strictly greater, so on equal lengths the earlier path keeps the node.
                    if (length > longest.Item2)
                        longestPath[node] = (id, length);
                }
            }
            
            // For paths [[0,1],[1,2,3]] and five profiles this yields 0,1,1,1,-1; a node on no
            // path keeps length 0 and gets -1.
            return longestPath.Select(longest => longest.Item2 > 0 ? longest.Item1 : -1);
        }
    }
}
