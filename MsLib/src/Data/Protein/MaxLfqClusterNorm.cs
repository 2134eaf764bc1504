/*
 * Computes per-file intensity normalization coefficients by walking a hierarchical clustering of
 * experiments. CalcNormCoefficientsCluster repeatedly picks the first non-root node whose size
 * reaches lfqNormClusterSize, fits coefficients for that subtree's files, collapses the subtree
 * into one representative leaf, and finally fits what remains under the root. Each fit
 * (CalcNormCoefficients) gathers positive peptide intensities per experiment and holds files found
 * in the map from CombinedClusterNormResult.GetNormMap at the factor it gives. It solves for the
 * other files with a Levenberg–Marquardt loop (FitNonlin, Mrqmin), whose curvature matrix,
 * gradient and chi-square come from Mrqcof or its threaded twin MrqcofMulti. Residuals are log
 * ratios of a peptide's scaled intensity between two experiments, plus a weak penalty pulling the
 * coefficients of redundant file pairs together.
 */
using BaseLibS.Num;
using BaseLibS.Num.Cluster;
using BaseLibS.Num.Matrix;
using MsLib.Data;
using MsLib.Data.Evidence;
using MsLib.Search;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MsLib.Data.Protein
{
    public class MaxLfqClusterNorm
    {

        /// <summary>
        /// Runs the subcluster loop and returns one coefficient per file after the first, relative
        /// to the first. fileInds must be sorted ascending, because ExtractExpAndFiles and
        /// CalcNormCoefficients look files up in it with binary search. cdata is replaced each
        /// round by the collapsed tree that UpdateClusterTree returns, so node indices from an
        /// earlier round are not valid in a later one.
        /// </summary>
        internal static double[] CalcNormCoefficientsCluster(HierarchicalClusterData cdata, IProteinQuantData pqd, int[] fileInds
            , int nthreads, bool prefracMaxIntensity, int maxFeatures, bool restrictFeatures, int minEdgesPerNode, int avEdgesPerNode
            , bool fastLfq, int nfiles, string[] exps, Func<int, short> getFraction, Func<int, string> getExperiment
            , Func<string, HashSet<int>> getFileIndices, Func<int, string> getFileName, int lfqNormClusterSize, MatrixIndexer clusterData)
        {
            // Sort here because when getting differential results from the final dendrogram node the order of exp's will be ascendingly sorted.
            Array.Sort(exps);
            // Collects every subcluster's coefficients; later fits read the factors of files
            // already solved through GetNormMap.
            var result = new CombinedClusterNormResult(fileInds);
            while (true)
            {
                // A negative index means no non-root node is still large enough, so only the root
                // tree is left to fit.
                var nextSubClusterInd = GetNextSubClusterIndex(cdata, lfqNormClusterSize);
                if (nextSubClusterInd < 0)
                {
                    // The root tree now contains the representative leaves of the collapsed
                    // subclusters, so its fit ties the earlier groups together.
                    NormalizeFinalSubCluster(result, cdata, pqd, fileInds, nthreads, prefracMaxIntensity, maxFeatures
                        , restrictFeatures, minEdgesPerNode, avEdgesPerNode, fastLfq, nfiles, exps, getFraction, getExperiment
                        , getFileIndices, getFileName);
                    break;
                }
                else
                {
                    // Reassignment is required: the returned tree is renumbered and no longer
                    // contains the normalized subtree.
                    cdata = NormalizeAnyButFinalSubCluster(result, cdata, nextSubClusterInd, pqd, fileInds, nthreads, prefracMaxIntensity, maxFeatures
                        , restrictFeatures, minEdgesPerNode, avEdgesPerNode, fastLfq, nfiles, exps, getFraction, getExperiment
                        , getFileIndices, getFileName, clusterData);
                }
            }
            // Each entry is a difference from norm[0], so the result is one shorter than norm. For
            // example, norm {0.2, 0.5, 0.1} gives {0.3, -0.1}.
            var res = new double[result.norm.Length - 1];
            for (var i = 0; i < res.Length; i++)
            {
                res[i] = result.norm[i + 1] - result.norm[0];
            }
            return res;
        }


        /// <summary>
        /// Fits one intermediate subcluster rooted at nodeInd, then collapses that subtree into a
        /// representative leaf and returns the smaller tree. Extraction and fitting must come
        /// before UpdateClusterTree, because nodeInd refers to the numbering of the tree passed in.
        /// </summary>
        private static HierarchicalClusterData NormalizeAnyButFinalSubCluster(CombinedClusterNormResult cresult, HierarchicalClusterData cdata
            , int nodeInd, IProteinQuantData pqd, int[] fileInds, int nthreads, bool prefracMaxIntensity, int maxFeatures
            , bool restrictFeatures, int minEdgesPerNode, int avEdgesPerNode, bool fastLfq, int nfiles, string[] exps
            , Func<int, short> getFraction, Func<int, string> getExperiment, Func<string, HashSet<int>> getFileIndices
            , Func<int, string> getFileName, MatrixIndexer clusterData)
        {
            var extracted = ExtractExpAndFiles(cdata, fileInds, exps, nodeInd, getFileIndices);
            var fileIndsSub = extracted.Item1;
            var expsSub = extracted.Item2;
            // Files already solved in an earlier round get fixed factors here and are left out of
            // the free parameters.
            var map = cresult.GetNormMap(fileIndsSub);
            var normCoeffs = CalcNormCoefficients(pqd, fileIndsSub, nthreads, prefracMaxIntensity, maxFeatures
                , restrictFeatures, minEdgesPerNode, avEdgesPerNode, fastLfq, nfiles, expsSub, getFraction, getExperiment
                , getFileIndices, getFileName, map);
            var prevNodeIndsUpdated = UpdateClusterTree(cdata, nodeInd, clusterData);
            cdata = prevNodeIndsUpdated.Item1;
            var representativeLeaf = prevNodeIndsUpdated.Item2;
            // Records the fitted coefficients together with the leaf that now stands in for this
            // subcluster.
            cresult.Add(new SubClusterNormResult(normCoeffs, fileIndsSub, representativeLeaf));
            return cdata;

        }


        /// <summary>
        /// Fits the files under the root of the tree that remains after every large subcluster has
        /// been collapsed.
        /// </summary>
        private static void NormalizeFinalSubCluster(CombinedClusterNormResult cresult, HierarchicalClusterData cdata, IProteinQuantData pqd
            , int[] fileInds, int nthreads, bool prefracMaxIntensity, int maxFeatures, bool restrictFeatures
            , int minEdgesPerNode, int avEdgesPerNode, bool fastLfq, int nfiles, string[] exps
            , Func<int, short> getFraction, Func<int, string> getExperiment, Func<string, HashSet<int>> getFileIndices
            , Func<int, string> getFileName)
        {
            // A node index of -1 makes ExtractExpAndFiles take the leaves of the last node, the
            // root.
            var extracted = ExtractExpAndFiles(cdata, fileInds, exps, -1, getFileIndices);
            var fileIndsSub = extracted.Item1;
            var expsSub = extracted.Item2;
            var map = cresult.GetNormMap(fileIndsSub);
            var normCoeffs = CalcNormCoefficients(pqd, fileIndsSub, nthreads, prefracMaxIntensity, maxFeatures
                , restrictFeatures, minEdgesPerNode, avEdgesPerNode, fastLfq, nfiles, expsSub, getFraction, getExperiment
                , getFileIndices, getFileName, map);
          // -1 marks a result that has no representative leaf.
          cresult.Add(new SubClusterNormResult(normCoeffs, fileIndsSub, -1));
        }


        /// <summary>
        /// Removes the subtree rooted at nodeInd from the tree, renumbers the remaining nodes, and
        /// rewires any parent that pointed at that node so it points at the chosen representative
        /// leaf. Negative child values are node references (-1 - index); non-negative ones are leaf
        /// indices. Returns the new tree and the representative leaf.
        /// </summary>
        private static (HierarchicalClusterData, int) UpdateClusterTree(HierarchicalClusterData cdata, int nodeInd, MatrixIndexer clusterData)
        {
            var leaves = cdata.nodes;

            // GetChildNodes yields references, which ToIndices turns back into node positions.
            var childNodes = ToIndices(cdata.GetChildNodes(new int[] { -1 - nodeInd }));
            Array.Sort(childNodes);
            // The complement contains the nodes that survive; its sorted order gives their new
            // positions.
            var complementChildNodes = ArrayUtils.Complement(childNodes, leaves.Length);
            Array.Sort(complementChildNodes);
            var childLeaves = cdata.GetChildLeaves(new int[] { -1 - nodeInd });
            var representativeChildLeaf = GetRepresentativeChildLeaf(clusterData, childLeaves);

            // Maps each surviving node's old reference to the reference for its new position. For
            // example, if nodes {0, 1} are removed from 0..4, then -3 becomes -1, -4 becomes -2
            // and -5 becomes -3.
            var inv = ArrayUtils.InverseMap(complementChildNodes);
            var map = new Dictionary<int, int>();
            foreach (var item in inv)
            {
                map.Add(-1 - item.Key, -1 - item.Value);
            }
            // The collapsed node must not be among the survivors; otherwise this second Add of the
            // same key would throw.
            map.Add(-1 - nodeInd, representativeChildLeaf);
            var subclean = ArrayUtils.SubArray(leaves, complementChildNodes);
            foreach (var item in subclean)
            {
                var citem = (MaxLfqClusterNode)item;
                // The flags are set before renumbering, because afterwards the child is a leaf
                // index and can no longer be told apart from an ordinary leaf.
                if (citem.left == -1 - nodeInd)
                {
                    citem.leftIsRepresentative = true;
                }
                if (citem.right == -1 - nodeInd)
                {
                    citem.rightIsRepresentative = true;
                }
                // Leaf indices keep their values, since leaves index experiments and are not
                // renumbered.
                citem.left = citem.left < 0 ? map[citem.left] : citem.left;
                citem.right = citem.right < 0 ? map[citem.right] : citem.right;
            }
            return (new HierarchicalClusterData(subclean), representativeChildLeaf);
        }

        /// <summary>
        /// Picks the child leaf whose column in clusterData has the largest sum. A lone leaf is
        /// returned without reading clusterData.
        /// </summary>
        private static int GetRepresentativeChildLeaf(MatrixIndexer clusterData, int[] childLeafInds)
        {
            if(childLeafInds.Length == 1)
            {
                return childLeafInds[0];
            }
            var colSums = new double[childLeafInds.Length];
            for(var i=0; i<colSums.Length; i++)
            {
                colSums[i] = CalcColSum(clusterData, childLeafInds[i]);
            }
            var repInd = ArrayUtils.MaxInd(colSums);
            return childLeafInds[repInd];
        }

        /// <summary>
        /// Sums every row of one column of clusterData; the column index is a leaf index.
        /// </summary>
        private static double CalcColSum(MatrixIndexer clusterData, int childLeafInd)
        {
            var s = 0.0;
            for(var i=0; i<clusterData.RowCount; i++)
            {
                s += clusterData[i, childLeafInd];
            }
            return s;
        }

        /// <summary>
        /// Converts between node references and node indices (-1 - x), which is its own inverse.
        /// For example, -1 becomes 0 and -3 becomes 2.
        /// </summary>
        private static int[] ToIndices(int[] x)
        {
            var res = new int[x.Length];
            for(var i=0; i<res.Length; i++)
            {
                res[i] = -1 - x[i];
            }
            return res;
        }

        /// <summary>
        /// Returns the experiments under a node, or under the root when nodeInd is negative,
        /// together with the sorted and distinct file indices that belong to those experiments and
        /// also appear in fileInds.
        /// </summary>
        private static (int[], string[]) ExtractExpAndFiles(HierarchicalClusterData cresult, int[] fileInds
            , string[] exps, int nodeInd, Func<string, HashSet<int>> getFileIndices)
        {
            var leaves = nodeInd < 0 ? HierarchicalClustering.GetLeaves(cresult.nodes.Length - 1, cresult.nodes)
                : HierarchicalClustering.GetLeaves(nodeInd, cresult.nodes);
            // Leaf numbers index exps directly, so exps must be the sorted array used when the
            // clustering was built.
            var expsSub = ArrayUtils.SubArray(exps, leaves);
            var fileIndsSub = new HashSet<int>();
            foreach (var exp in expsSub)
            {
                var tmp = getFileIndices(exp);
                foreach(var fileInd in tmp)
                {
                    // Binary search needs fileInds sorted ascending; files outside it are dropped.
                    if (Array.BinarySearch(fileInds, fileInd) >= 0)
                    {
                        fileIndsSub.Add(fileInd);
                    }
                }
            }
            // The HashSet removes files shared by several experiments. Sorting is needed for the
            // binary searches in CalcNormCoefficients.
            var fileIndsSubArr = fileIndsSub.ToArray();
            Array.Sort(fileIndsSubArr);
            return (fileIndsSubArr, expsSub);
        }

        /// <summary>
        /// Returns the first node, in array order, with at least lfqNormClusterSize leaves. The
        /// last node (the root) is never returned, and -1 means none was found.
        /// </summary>
        private static int GetNextSubClusterIndex(HierarchicalClusterData cresult, int lfqNormClusterSize)
        {
            for (var i = 0; i < cresult.nodes.Length - 1; i++)
            {
                if (cresult.Sizes[i] >= lfqNormClusterSize)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Fits log-space coefficients for the files of fileInds that are not keys of fileInd2Norm.
        /// Returns an array aligned with fileInds in which positions of fixed files stay 0. The
        /// parameter count matches GetMap only when every key of fileInd2Norm is one of fileInds.
        /// </summary>
        private static double[] CalcNormCoefficients(IProteinQuantData pqd, int[] fileInds, int nthreads, bool prefracMaxIntensity
            , int maxFeatures, bool restrictFeatures, int minEdgesPerNode, int avEdgesPerNode, bool fastLfq, int nfiles, string[] exps
            , Func<int, short> getFraction, Func<int, string> getExperiment, Func<string, HashSet<int>> getFileIndices
            , Func<int, string> getFileName, Dictionary<int, double> fileInd2Norm)
        {
            var normCoeffs = new double[fileInds.Length - fileInd2Norm.Count];
            var redundantFileInds = MaxLfqNorm.GetRedundantFiles(fileInds, nfiles, getFraction, getExperiment);
            var mpCount = pqd.ModSpecificPeptideCount;
            var nexps = exps.Length;
            // The experiments must be sorted since they are converted to file indices with binary searched arrays in a loop etc.
            Array.Sort(exps);
            var exp2Files = new int[exps.Length][];
            for (var i = 0; i < nexps; i++)
            {
                // These lists are not filtered by fileInds; the filtering happens per intensity
                // below.
                exp2Files[i] = getFileIndices(exps[i]).ToArray();
            }
            // ims[peptide, experiment] holds positions in imss of that peptide's usable
            // intensities in that experiment; files holds the matching position in fileInds.
            var ims = new int[mpCount, nexps][];
            var imss = new List<double>();
            var files = new List<int>();
            for (var mpInd = 0; mpInd < mpCount; mpInd++)
            {
                var mop = pqd.GetModifiedPeptideAt(mpInd);
                var mopf = MaxLfqNorm.GetEvidenceByFile(mop, nfiles);
                for (var expi = 0; expi < nexps; expi++)
                {
                    //Filter ims and exps by fileInds, the subset of files required here.
                    var imi = ArrayUtils.Concat(ArrayUtils.SubArray(mopf, exp2Files[expi]));
                    var imisubs = new List<int>();
                    for (var expiInd = 0; expiInd < imi.Length; expiInd++)
                    {
                        var x = imi[expiInd].GetIntensitySum();
                        // ii is a position in fileInds, not a raw file index; Exp and GetMap use
                        // the same positions.
                        var ii = Array.BinarySearch(fileInds, imi[expiInd].RawFileIndex);
                        // Non-positive intensities are dropped, so the log ratios in Mrqcof never
                        // see a zero from a single file.
                        if (x > 0 && ii >= 0)
                        {
                            imisubs.Add(imss.Count);
                            // Files with a fixed factor are scaled once here; their Exp entry
                            // stays 1 during the fit.
                            if (fileInd2Norm.ContainsKey(fileInds[ii]))
                            {
                                x *= fileInd2Norm[fileInds[ii]];
                            }
                            imss.Add(x);
                            files.Add(ii);
                        }
                    }
                    ims[mpInd, expi] = imisubs.ToArray();
                }
            }

            var expInd = MaxLfqNorm.GetIndexPairs(nexps, minEdgesPerNode, avEdgesPerNode, pqd, nfiles, exp2Files, fastLfq);
            var experimentFeatureSubsets = MaxLfqNorm.GetFeatureSubsets(restrictFeatures, maxFeatures, expInd, ims);
            var fileInd2NormInd = GetMap(fileInds, fileInd2Norm);
            // normCoeffs starts at all zeros, so the first pass scales every free file by exp(0) =
            // 1.
            FitNonlin(normCoeffs, ims, imss.ToArray(), files.ToArray(), getFileName, nthreads,
                prefracMaxIntensity, redundantFileInds, 1e-4, experimentFeatureSubsets, fileInds, fileInd2NormInd);
            var allNormCoeffs = new double[fileInds.Length];
            // Copies each free parameter back to its position in fileInds.
            foreach (var pair in fileInd2NormInd)
            {
                allNormCoeffs[pair.Key] = normCoeffs[pair.Value];
            }
            return allNormCoeffs;

        }

        /// <summary>
        /// Levenberg–Marquardt driver. The first Mrqmin call initializes lambda and the matrices,
        /// the loop refines the coefficients, and a last call with lambda 0 ends the fit.
        /// normCoeffs is updated in place.
        /// </summary>
        internal static void FitNonlin(double[] normCoeffs, int[,][] indices, double[] intensities, int[] rawFileIds, Func<int, string> getFileName, int nthreads, bool prefracMaxIntensity, Tuple<int, int>[] redundantFileInds, double redundantFilesFactor, Dictionary<Tuple<int, int>, int[]> expInd, int[] fileInds, Dictionary<int, int> map)
        {
            var ma = normCoeffs.Length;
            var covar = new double[ma, ma];
            var alpha = new double[ma, ma];
            // A negative lambda tells Mrqmin to compute the first curvature matrix and chi-square.
            var alamda = -1.0;
            double ochisq = 0;
            var atry = new double[ma];
            var beta = new double[ma];
            var delta = new double[ma];
            var onedda = new double[ma, 1];
            double chisq;

            try
            {
                Mrqmin(normCoeffs, ma, covar, alpha, out chisq, ref alamda, ref ochisq
                    , onedda, atry, beta, delta, indices, intensities, rawFileIds, nthreads, prefracMaxIntensity, redundantFileInds
                    , redundantFilesFactor, expInd, fileInds, map);
            }
            catch (Exception e)
            {
                // If the first step fails, the first row with a zero right-hand side is reported
                // through getFileName(i + 1), wrapping the original exception. If no such row
                // exists, the exception is rethrown unchanged.
                for (var i = 0; i < onedda.GetLength(0); i++)
                {
                    if (onedda[i, 0] == 0)
                    {
                        var ind = i + 1;
                        throw new Exception("There are problems with normalizing file " + getFileName(ind), e);
                    }
                }
                throw;
            }
            var n = 0;
            // Lambda shrinks tenfold on each accepted step and grows tenfold on each rejected one.
            // From 0.001, the loop therefore stops after about 17 consecutive accepted steps,
            // about 23 consecutive rejected ones, or 100 iterations.
            while (alamda > 1e-20 && alamda < 1e20 && n < 100)
            {
                Mrqmin(normCoeffs, ma, covar, alpha, out chisq, ref alamda, ref ochisq
                    , onedda, atry, beta, delta, indices, intensities, rawFileIds, nthreads, prefracMaxIntensity, redundantFileInds
                    , redundantFilesFactor, expInd, fileInds, map);
                n++;
            }
            // A lambda of 0 makes Mrqmin run Covsrt on covar and keep the last accepted chi-square
            // without taking another step.
            alamda = 0;
            Mrqmin(normCoeffs, ma, covar, alpha, out chisq, ref alamda, ref ochisq
                , onedda, atry, beta, delta, indices, intensities, rawFileIds, nthreads, prefracMaxIntensity, redundantFileInds
                , redundantFilesFactor, expInd, fileInds, map);

        }



        /// <summary>
        /// Performs one damped step. Accepted coefficients, curvature (alpha) and gradient (beta)
        /// persist across calls in the caller's arrays, and ochisq holds the best chi-square so
        /// far.
        /// </summary>
        private static void Mrqmin(double[] normCoeffs, int ma, double[,] covar, double[,] alpha, out double chisq
            , ref double alamda, ref double ochisq, double[,] oneda, double[] atry, double[] beta, double[] da
            , int[,][] indices, double[] intensities, int[] rawFileIds, int nthreads, bool prefracMaxIntensity
            , Tuple<int, int>[] redundantFileInds, double redundantFilesFactor, Dictionary<Tuple<int, int>, int[]> expInd
            , int[] fileInds, Dictionary<int, int> map)
        {
            int j;

            // Runs on the first call only: it sets the starting lambda and evaluates the fit at
            // the current coefficients.
            if (alamda < 0)
            {
                alamda = 0.001;
                if (nthreads > 1)
                {
                    MrqcofMulti(normCoeffs, ma, alpha, beta, out chisq, indices, intensities, rawFileIds, nthreads
                        , prefracMaxIntensity, redundantFileInds, redundantFilesFactor, expInd, fileInds, map);
                }
                else
                {
                    Mrqcof(normCoeffs, alpha, beta, out chisq, indices, intensities, rawFileIds, prefracMaxIntensity
                        , redundantFileInds, redundantFilesFactor, expInd, fileInds, map);
                }

                ochisq = chisq;

                for (j = 0; j < ma; j++)
                {
                    atry[j] = normCoeffs[j];
                }
            }
            for (var i = 0; i < ma; i++)
            {
                for (var k = 0; k < ma; k++)
                {
                    covar[i, k] = alpha[i, k];
                }

                // Scaling the diagonal by 1 + lambda blends the Gauss–Newton step with gradient
                // descent; a larger lambda gives a shorter, safer step.
                covar[i, i] = alpha[i, i] * (1 + alamda);
                oneda[i, 0] = beta[i];
            }
            // Solves the damped system; the step ends up in oneda and is copied to da.
            NumUtils.Gaussj(covar, ma, oneda, 1);
            for (j = 0; j < ma; j++)
            {
                da[j] = oneda[j, 0];
            }
            if (alamda == 0)
            {
                NumUtils.Covsrt(covar);
                chisq = ochisq;
            }
            else
            {
                for (j = 0; j < ma; j++)
                {
                    atry[j] = normCoeffs[j] + da[j];
                }
                if (nthreads > 1)
                {
                    // covar and da are reused as output buffers for the trial curvature and
                    // gradient, which is why they are copied into alpha and beta only when the
                    // step is accepted.
                    MrqcofMulti(atry, ma, covar, da, out chisq, indices, intensities, rawFileIds, nthreads
                        , prefracMaxIntensity, redundantFileInds, redundantFilesFactor, expInd, fileInds, map);
                }
                else
                {
                    Mrqcof(atry, covar, da, out chisq, indices, intensities, rawFileIds, prefracMaxIntensity
                        , redundantFileInds, redundantFilesFactor, expInd, fileInds, map);
                }
                // On improvement, the trial point and its matrices become current and damping is
                // reduced.
                if (chisq < ochisq)
                {
                    alamda *= 0.1;
                    ochisq = chisq;
                    for (var i = 0; i < ma; i++)
                    {
                        for (var k = 0; k < ma; k++)
                        {
                            alpha[i, k] = covar[i, k];
                        }
                        beta[i] = da[i];
                        normCoeffs[i] = atry[i];
                    }
                }
                else
                {
                    // On rejection, alpha, beta and normCoeffs stay as they were, so the next call
                    // retries from the same point with more damping.
                    alamda *= 10;
                    chisq = ochisq;
                }
            }

        }
        /// <summary>
        /// Single-threaded evaluation of chi-square, the Gauss–Newton curvature (alpha) and the
        /// negative gradient (beta). Only the lower triangle is accumulated; it is mirrored at the
        /// end.
        /// </summary>
        private static void Mrqcof(double[] normCoeffs, double[,] alpha, double[] beta, out double chisq, int[,][] indices
            , double[] intensities, int[] rawFileIds, bool prefracMaxIntensity, IEnumerable<Tuple<int, int>> redundantFileInds
            , double redundantFilesFactor, Dictionary<Tuple<int, int>, int[]> expInd, int[] fileInds, Dictionary<int, int> map)
        {
            var ma = normCoeffs.Length;
            for (var j = 0; j < ma; j++)
            {
                for (var k = 0; k <= j; k++)
                {
                    alpha[j, k] = 0;
                }
                beta[j] = 0;
            }
            chisq = 0;
            var totmps = indices.GetLength(0);
            var expNormalized = Exp(normCoeffs, fileInds, map);
            foreach (var pair in expInd.Keys)
            {
                var ii = pair.Item1;
                var jj = pair.Item2;
                // A null peptide list for an experiment pair means every modified peptide is used.
                var mpind = expInd[pair] ?? ArrayUtils.ConsecutiveInts(totmps);
                foreach (var i in mpind)
                {
                    // A peptide counts for a pair only if it has intensities in both experiments.
                    if (indices[i, ii].Length == 0 || indices[i, jj].Length == 0)
                    {
                        continue;
                    }
                    // Fresh arrays are needed per peptide because GetMpIntensity adds into dida
                    // and didb.
                    var dfdat = new double[ma];
                    var dida = new double[ma];
                    var didb = new double[ma];
                    var a = GetMpIntensity(indices[i, ii], intensities, rawFileIds, expNormalized, dida, prefracMaxIntensity, map);
                    var b = GetMpIntensity(indices[i, jj], intensities, rawFileIds, expNormalized, didb, prefracMaxIntensity, map);
                    for (var k = 0; k < ma; k++)
                    {
                        // Since dy/dc = exp(c)·I, dida[k] / a is the derivative of log a with
                        // respect to coefficient k, so dfdat is the derivative of the residual.
                        dfdat[k] = dida[k] / a - didb[k] / b;
                    }
                    // The residual is the log ratio. For example, a = 200 and b = 100 give about
                    // 0.693 and add about 0.48 to chi-square.
                    var el3 = Math.Log(a / b);
                    for (var l = 0; l < ma; l++)
                    {
                        var wt = dfdat[l];
                        for (var m = 0; m <= l; m++)
                        {
                            alpha[l, m] += wt * dfdat[m];
                        }
                        beta[l] -= el3 * wt;
                    }
                    chisq += el3 * el3;
                }
            }
            // Adds a residual for each redundant pair that is redundantFilesFactor times the
            // difference of the two coefficients. A file without a free coefficient contributes
            // the constant redundantFilesFactor in its place.
            foreach (var p in redundantFileInds)
            {
                var a = p.Item1;
                var b = p.Item2;
                var dfdat = new double[ma];
                var el3 = 0.0;
                if (map.ContainsKey(a))
                {
                    el3 += normCoeffs[map[a]] * redundantFilesFactor;
                    dfdat[map[a]] = redundantFilesFactor;
                }
                else
                {
                    el3 += redundantFilesFactor;
                }
                if (map.ContainsKey(b))
                {
                    el3 -= normCoeffs[map[b]] * redundantFilesFactor;
                    dfdat[map[b]] = -redundantFilesFactor;
                }
                else
                {
                    el3 -= redundantFilesFactor;
                }
                for (var l = 0; l < ma; l++)
                {
                    var wt = dfdat[l];
                    for (var m = 0; m <= l; m++)
                    {
                        alpha[l, m] += wt * dfdat[m];
                    }
                    beta[l] -= el3 * wt;
                }
                chisq += el3 * el3;
            }

            // Copies the lower triangle into the upper one so alpha is a full symmetric matrix for
            // Gaussj.
            for (var j = 1; j < ma; j++)
            {
                for (var k = 0; k < j; k++)
                {
                    alpha[k, j] = alpha[j, k];
                }
            }
        }

        /// <summary>
        /// Same result as Mrqcof, with the peptide range split into contiguous chunks. Each thread
        /// writes only its own alpha, beta and chi-square slot, and the slots are summed after all
        /// threads are joined.
        /// </summary>
        private static void MrqcofMulti(double[] normCoeffs, int ma, double[,] alpha, double[] beta
            , out double chisq, int[,][] indices, double[] intensities, int[] rawFileIds
            , int nthreads, bool prefracMaxIntensity, IEnumerable<Tuple<int, int>> redundantFileInds
            , double redundantFilesFactor, Dictionary<Tuple<int, int>, int[]> expInd, int[] fileInds, Dictionary<int, int> map)
        {
            for (var j = 0; j < ma; j++)
            {
                for (var k = 0; k <= j; k++)
                {
                    alpha[j, k] = 0;
                }
                beta[j] = 0;
            }
            chisq = 0;
            var totmps = indices.GetLength(0);
            // Capping by totmps keeps the number of threads at or below the number of peptides.
            nthreads = Math.Min(nthreads, totmps);
            var inds = new int[nthreads + 1];
            for (var i = 0; i < nthreads + 1; i++)
            {
                // Gives rounded chunk bounds. For example, 10 peptides on 3 threads give bounds 0,
                // 3, 7, 10.
                inds[i] = (int)Math.Round((double)i / nthreads * totmps);
            }
            var alphaX = new double[nthreads][,];
            var betaX = new double[nthreads][];
            var chisqX = new double[nthreads];
            for (var i = 0; i < nthreads; i++)
            {
                alphaX[i] = new double[ma, ma];
                betaX[i] = new double[ma];
            }
            var threads = new Thread[nthreads];
            var expNorm = Exp(normCoeffs, fileInds, map);
            for (var i = 0; i < nthreads; i++)
            {
                // A per-iteration copy is needed because the lambda would otherwise capture the
                // shared loop variable i, which may change before the thread reads it.
                var i0 = i;
                threads[i] = new Thread(() => chisqX[i0] = MrqcofCalc(expNorm, ma, alphaX[i0], betaX[i0]
                    , indices, intensities, rawFileIds, inds[i0], inds[i0 + 1], prefracMaxIntensity, expInd, map));
                threads[i].Start();
            }
            for (var i = 0; i < nthreads; i++)
            {
                threads[i].Join();
            }
            for (var ii = 0; ii < nthreads; ii++)
            {
                for (var j = 0; j < ma; j++)
                {
                    for (var k = 0; k <= j; k++)
                    {
                        alpha[j, k] += alphaX[ii][j, k];
                    }
                    beta[j] += betaX[ii][j];
                }
                chisq += chisqX[ii];
            }

            // The redundant-pair penalty is added once, after merging the threads, so it is not
            // counted per chunk.
            foreach (var p in redundantFileInds)
            {
                var a = p.Item1;
                var b = p.Item2;
                var dfdat = new double[ma];
                var el3 = 0.0;
                if (map.ContainsKey(a))
                {
                    el3 += normCoeffs[map[a]] * redundantFilesFactor;
                    dfdat[map[a]] = redundantFilesFactor;
                }
                else
                {
                    el3 += redundantFilesFactor;
                }
                if (map.ContainsKey(b))
                {
                    el3 -= normCoeffs[map[b]] * redundantFilesFactor;
                    dfdat[map[b]] = -redundantFilesFactor;
                }
                else
                {
                    el3 -= redundantFilesFactor;
                }
                for (var l = 0; l < ma; l++)
                {
                    var wt = dfdat[l];
                    for (var m = 0; m <= l; m++)
                    {
                        alpha[l, m] += wt * dfdat[m];
                    }
                    beta[l] -= el3 * wt;
                }
                chisq += el3 * el3;
            }
            for (var j = 1; j < ma; j++)
            {
                for (var k = 0; k < j; k++)
                {
                    alpha[k, j] = alpha[j, k];
                }
            }
        }

        /// <summary>
        /// Accumulates the pair residuals for peptides in [mpMin, mpMax) into private alpha and
        /// beta arrays and returns this chunk's chi-square. Only the lower triangle is filled.
        /// </summary>
        private static double MrqcofCalc(double[] expNorm, int ma, double[,] alpha, double[] beta
            , int[,][] indices, double[] intensities, int[] rawFileIds, int mpMin, int mpMax
            , bool prefracMaxIntensity, Dictionary<Tuple<int, int>, int[]> expInd, Dictionary<int, int> map)
        {
            var chisq = 0.0;
            foreach (var p in expInd.Keys)
            {
                var tmp = expInd[p];
                for (var i = mpMin; i < mpMax; i++)
                {
                    // A non-null peptide list must be sorted ascending for this binary search; a
                    // null list lets every peptide in the range through.
                    if (tmp != null && Array.BinarySearch(tmp, i) < 0) continue;
                    var ii = p.Item1;
                    var jj = p.Item2;
                    if (indices[i, ii].Length == 0 || indices[i, jj].Length == 0)
                    {
                        continue;
                    }
                    var dfdat = new double[ma];
                    var dida = new double[ma];
                    var didb = new double[ma];
                    var a = GetMpIntensity(indices[i, ii], intensities, rawFileIds, expNorm, dida, prefracMaxIntensity, map);
                    var b = GetMpIntensity(indices[i, jj], intensities, rawFileIds, expNorm, didb, prefracMaxIntensity, map);
                    for (var k = 0; k < ma; k++)
                    {
                        dfdat[k] = dida[k] / a - didb[k] / b;
                    }
                    var el3 = Math.Log(a / b);

                    for (var l = 0; l < ma; l++)
                    {
                        var wt = dfdat[l];
                        for (var m = 0; m <= l; m++)
                        {
                            alpha[l, m] += wt * dfdat[m];
                        }
                        beta[l] -= el3 * wt;
                    }
                    chisq += el3 * el3;
                }
            }
            return chisq;
        }

        /// <summary>
        /// Builds a scale factor for every position in fileInds: exp of its coefficient for free
        /// files, and 1 for files whose factor was already applied to their intensities.
        /// </summary>
        private static double[] Exp(double[] x, int[] fileInds, Dictionary<int, int> map)
        {
            var res = ArrayUtils.FillArray(1.0, fileInds.Length);
            foreach(var pair in map)
            {
                res[pair.Key] = Math.Exp(x[pair.Value]);
            }
            return res;
        }

        /// <summary>
        /// Maps positions in fileInds that have no fixed factor to consecutive parameter indices.
        /// For example, fileInds {3, 5, 8} with 5 fixed gives {0→0, 2→1}.
        /// </summary>
        private static Dictionary<int, int> GetMap(int[] fileInds, Dictionary<int, double> fileInd2Norm)
        {
            var map = new Dictionary<int, int>();
            var tmp = 0;
            for(var i=0; i<fileInds.Length; i++)
            {
                if (!fileInd2Norm.ContainsKey(fileInds[i]))
                {
                    map.Add(i, tmp);
                    tmp++;
                }
            }
            return map;
        }

        internal static double GetMpIntensity(IEnumerable<int> ind, double[] intensities, int[] rawFileIds
            , double[] expNorm, double[] dida, bool prefracMaxIntensity, Dictionary<int, int> map)
        {
            if (prefracMaxIntensity)
            {
                var ii = -1;
                var ss = double.MinValue;
                foreach (var i in ind)
                {
                    var f = rawFileIds[i];
                    var intensity = intensities[i];
                    var normCoeff = expNorm[f];
                    var s = normCoeff * intensity;
                    // The strict comparison keeps the first entry on ties. ind must not be empty
                    // here; callers skip empty lists, since otherwise ii would stay -1.
                    if (s > ss)
                    {
                        ss = s;
                        ii = i;
                    }
                }
                var y = 0.0;
                var f2 = rawFileIds[ii];
                var intensity2 = intensities[ii];
                var normCoeff2 = expNorm[f2];
                if (map.ContainsKey(f2))
                {
                    // In max mode only the winning file gets a derivative; the other entries do
                    // not affect the residual.
                    dida[map[f2]] += normCoeff2 * intensity2;
                }
                y += normCoeff2 * intensity2;
                return y;
            }
            else
            {
                var d = 0.0;
                foreach (var i in ind)
                {
                    var fileInd = rawFileIds[i];
                    var intensity = intensities[i];
                    var normCoeff = expNorm[fileInd];
                    if (map.ContainsKey(fileInd))
                    {
                        dida[map[fileInd]] += normCoeff * intensity;
                    }
                    d += normCoeff * intensity;
                }
                return d;
            }
        }


    }
}
