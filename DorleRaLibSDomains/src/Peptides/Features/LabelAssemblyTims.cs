/*
 * Groups label pairs into clusters that tie label channels to isotope cluster indices. A
 * LabelCluster keeps a triangular table of pair lists, indexed by two channel positions, plus the
 * set of isotope indices it touches. A cluster starts from one pair, can grow through TryAdd, or
 * can be built by merging two clusters with a connecting pair. CheckIfFits and Fits decide whether
 * such a merge is consistent, and LinkCount and IsConnected measure how fully the channels are
 * linked. CollidesWith tests for overlap with isotope indices that are already taken.
 */
using System.Collections.Generic;
using System.Linq;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Data.Pdetect;
using MsLib.Raw;

namespace DorleRaLibS.Domains.Peptides.Features
{
    public static class LabelAssemblyTims
    {
        /// <summary>
        /// Materializes the multiplet list and then sets the result's Intensities to null; mqpar
        /// and rawFile are not read here.
        /// </summary>
        internal static void RegisterMultiplets(BasicParams mqpar, RawLayer rawFile,
            IPeakDetection4DResult peakList)
        {
            var multiplets = (from t in peakList.Multiplets select t).ToList();
            peakList.Intensities = null;
        }
    }

    /// <summary>
    /// Row i of the pair table holds i lists, one for each lower channel j &lt; i, so a cell [i][j]
    /// exists only when i &gt; j and label indices must be given as (higher, lower).
    /// </summary>
    public class LabelCluster
    {
        /// <summary>
        /// Taken from the founding pair, or from the connecting pair when two clusters are merged;
        /// TryAdd does not change it.
        /// </summary>
        private readonly int[] labelCounts;
        private readonly HashSet<int> isotopeIndices = new HashSet<int>();
        /// <summary>
        /// Triangular table where pairs[i][j] (j &lt; i) lists the pairs linking channel i to
        /// channel j. With nlabels 3, row 0 is empty, row 1 has cell [1][0] and row 2 has cells
        /// [2][0] and [2][1].
        /// </summary>
        private readonly List<LabelPair>[][] pairs;

        /// <summary>
        /// Starts a cluster from one pair. labelInd1 must be greater than labelInd2, because row
        /// labelInd1 has only labelInd1 cells and the final Add would index out of range otherwise.
        /// </summary>
        public LabelCluster(LabelPair pair, int labelInd1, int labelInd2, int nlabels)
        {
            labelCounts = pair.LabelCounts;
            isotopeIndices.Add(pair.Index1);
            isotopeIndices.Add(pair.Index2);
            pairs = new List<LabelPair>[nlabels][];
            for (var i = 0; i < nlabels; i++)
            {
                pairs[i] = new List<LabelPair>[i];
                for (var j = 0; j < pairs[i].Length; j++)
                {
                    pairs[i][j] = new List<LabelPair>();
                }
            }
            pairs[labelInd1][labelInd2].Add(pair);
        }

        /// <summary>
        /// Merges two clusters and adds lp as the link between them. The isotope indices become the
        /// union of both sets and lp's two indices, with duplicates collapsing in the HashSet. Each
        /// cell concatenates lc1's list and then lc2's. Rows are sized from lc1.pairs, so both
        /// clusters are expected to have been built with the same nlabels.
        /// </summary>
        public LabelCluster(LabelCluster lc1, LabelCluster lc2, LabelPair lp, int labelInd1, int labelInd2, int nlabels)
        {
            labelCounts = lp.LabelCounts;
            isotopeIndices.Add(lp.Index1);
            isotopeIndices.Add(lp.Index2);
            foreach (var i in lc1.isotopeIndices)
            {
                isotopeIndices.Add(i);
            }
            foreach (var i in lc2.isotopeIndices)
            {
                isotopeIndices.Add(i);
            }
            pairs = new List<LabelPair>[nlabels][];
            for (var i = 0; i < lc1.pairs.Length; i++)
            {
                pairs[i] = new List<LabelPair>[i];
                for (var j = 0; j < pairs[i].Length; j++)
                {
                    pairs[i][j] = new List<LabelPair>();
                    pairs[i][j].AddRange(lc1.pairs[i][j]);
                    pairs[i][j].AddRange(lc2.pairs[i][j]);
                }
            }
            pairs[labelInd1][labelInd2].Add(lp);
        }

        public IList<int> LabelCounts => labelCounts;

        public IEnumerable<int> IsotopeIndices => isotopeIndices;

        /// <summary>
        /// Counts the channel cells that hold at least one pair, not the total number of pairs;
        /// with 3 labels the maximum is 3.
        /// </summary>
        public int LinkCount
        {
            get
            {
                var c = 0;
                foreach (var p1 in pairs)
                {
                    foreach (var p2 in p1)
                    {
                        if (p2.Count > 0)
                        {
                            c++;
                        }
                    }
                }
                return c;
            }
        }

        /// <summary>
        /// Depth-first search from channel 0 over the symmetric connection matrix, true only when
        /// every channel is reached. With 3 labels and only cell [1][0] filled, 0 reaches 1 but 2
        /// is never visited, so used.Count is 2, not 3, and the result is false.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                var connectionMatrix = ConnectionMatrix;
                var stack = new Stack<int>();
                var used = new HashSet<int>();
                stack.Push(0);
                while (stack.Count > 0)
                {
                    var i = stack.Pop();
                    // A channel can be pushed twice before it is popped; the HashSet keeps the
                    // final count correct.
                    used.Add(i);
                    for (var j = 0; j < connectionMatrix.GetLength(0); j++)
                    {
                        if (connectionMatrix[j, i])
                        {
                            if (!used.Contains(j))
                            {
                                stack.Push(j);
                            }
                        }
                    }
                }
                return used.Count == connectionMatrix.GetLength(0);
            }
        }

        /// <summary>
        /// Each non-empty lower cell is mirrored into both [i, j] and [j, i], so the search can
        /// follow a link in either direction.
        /// </summary>
        private bool[,] ConnectionMatrix
        {
            get
            {
                var con = new bool[pairs.Length, pairs.Length];
                for (var i = 0; i < pairs.Length; i++)
                {
                    for (var j = 0; j < pairs[i].Length; j++)
                    {
                        if (pairs[i][j].Count > 0)
                        {
                            con[i, j] = true;
                            con[j, i] = true;
                        }
                    }
                }
                return con;
            }
        }

        public bool CheckIfFits(LabelCluster other, LabelPair lp, int labelInd1, int labelInd2)
        {
            // Tries both argument orders, because Fits treats its two clusters asymmetrically.
            return Fits(this, other, lp, labelInd1, labelInd2) || Fits(other, this, lp, labelInd1, labelInd2);
        }

        /// <summary>
        /// Requires four conditions. First, cluster1 has a pair in column labelInd2 whose Index1
        /// equals lp.Index1. Second, every pair of cluster2 in that column has lp.Index1. Third,
        /// cluster2 has a pair in row labelInd1 whose Index2 equals lp.Index2. Fourth, every pair
        /// of cluster1 in that row has lp.Index2. An empty column or row leaves check2 or check4
        /// true but makes check1 or check3 false.
        /// </summary>
        public static bool Fits(LabelCluster cluster1, LabelCluster cluster2, LabelPair lp, int labelInd1, int labelInd2)
        {
            var check1 = false;
            for (var i = labelInd2 + 1; i < cluster1.pairs.Length; i++)
            {
                var pairList = cluster1.pairs[i][labelInd2];
                foreach (var p in pairList)
                {
                    if (p.Index1 == lp.Index1)
                    {
                        check1 = true;
                        break;
                    }
                }
            }
            var check2 = true;
            for (var i = labelInd2 + 1; i < cluster2.pairs.Length; i++)
            {
                var pairList = cluster2.pairs[i][labelInd2];
                foreach (var p in pairList)
                {
                    if (p.Index1 != lp.Index1)
                    {
                        check2 = false;
                        break;
                    }
                }
            }
            var check3 = false;
            for (var j = 0; j < labelInd1; j++)
            {
                var pairList = cluster2.pairs[labelInd1][j];
                foreach (var p in pairList)
                {
                    if (p.Index2 == lp.Index2)
                    {
                        check3 = true;
                        break;
                    }
                }
            }
            var check4 = true;
            for (var j = 0; j < labelInd1; j++)
            {
                var pairList = cluster1.pairs[labelInd1][j];
                foreach (var p in pairList)
                {
                    if (p.Index2 != lp.Index2)
                    {
                        check4 = false;
                        break;
                    }
                }
            }
            return check1 && check2 && check3 && check4;
        }

        /// <summary>
        /// The pair goes into pairs[labelInd2][labelInd1], so labelInd2 is the row here and
        /// labelInd1 the column. The pair is added only if every pair already in column labelInd1
        /// shares lp.Index1 and every pair already in row labelInd2 shares lp.Index2; an empty row
        /// or column passes. On rejection the cluster is left unchanged.
        /// </summary>
        public bool TryAdd(LabelPair lp, int labelInd2, int labelInd1)
        {
            var check1 = true;
            for (var i = labelInd1 + 1; i < pairs.Length; i++)
            {
                var pairList = pairs[i][labelInd1];
                foreach (var p in pairList)
                {
                    if (p.Index1 != lp.Index1)
                    {
                        check1 = false;
                        break;
                    }
                }
            }
            var check2 = true;
            for (var j = 0; j < labelInd2; j++)
            {
                var pairList = pairs[labelInd2][j];
                foreach (var p in pairList)
                {
                    if (p.Index2 != lp.Index2)
                    {
                        check2 = false;
                        break;
                    }
                }
            }
            var check = check1 && check2;
            if (!check)
            {
                return false;
            }
            pairs[labelInd2][labelInd1].Add(lp);
            isotopeIndices.Add(lp.Index1);
            isotopeIndices.Add(lp.Index2);
            return true;
        }

        /// <summary>
        /// Returns true at the first isotope index of this cluster found in the set; an empty set
        /// or an empty cluster gives false.
        /// </summary>
        public bool CollidesWith(HashSet<int> isotopeClusters)
        {
            foreach (var i in isotopeIndices)
            {
                if (isotopeClusters.Contains(i))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a table of the same triangular shape, keeping only the first pair of each cell;
        /// cells without pairs stay null.
        /// </summary>
        public LabelPair[][] GetPairs()
        {
            var pairA = new LabelPair[pairs.Length][];
            for (var i = 0; i < pairs.Length; i++)
            {
                pairA[i] = new LabelPair[i];
                for (var j = 0; j < pairA[i].Length; j++)
                {
                    if (pairs[i][j].Count > 0)
                    {
                        pairA[i][j] = pairs[i][j][0];
                    }
                }
            }
            return pairA;
        }
    }
}
