/*
 * Computes one normalization coefficient per raw file for label-free protein quantification and
 * writes them to a binary file. The coefficients are fitted so that log ratios of peptide
 * intensities between pairs of experiments become as small as possible. CalcNormCoeffs dispatches
 * through CalcNormCoefficients to one of three paths: no normalization, the classic fit, or a
 * clustering check that can hand the work to MaxLfqClusterNorm. The classic path flattens positive
 * evidence intensities into one array indexed by peptide and experiment. It then picks the
 * experiment pairs (GetIndexPairs), the peptides compared per pair (GetFeatureSubsets) and the
 * pairs of files that share fraction and experiment (GetRedundantFiles), and runs a
 * Levenberg–Marquardt loop (FitNonlin, Mrqmin) whose normal equations are built by Mrqcof or
 * MrqcofMulti. Coefficients are natural-log factors: position 0 of the sorted fileInds array is
 * the reference and has none, so position p uses normCoeffs[p - 1].
 */
using BaseLibS.Num;
using BaseLibS.Num.Cluster;
using BaseLibS.Num.Matrix;
using BaseLibS.Util;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Search;
using NumPluginBase.Distance;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using static BaseLibS.Num.Cluster.HierarchicalClustering;

namespace MsLib.Data.Protein {
    public static class MaxLfqNorm {
        /// <summary>
        /// Writes one double per non-reference file, in fileInds order, to lfqNorm_ followed by
        /// lfqInd in combinedFolder. The max-intensity-per-experiment choice is taken from
        /// MaxLfq.prefracMaxIntensityConst, not from a parameter.
        /// </summary>
        public static void CalcNormCoeffs(IProteinQuantData pqd, string combinedFolder, int nthreads, int lfqInd, int maxFeatures, bool restrictFeatures, BaseLibS.Ms.LfqNormType lfqNormType, int minEdgesPerNode, int avEdgesPerNode, bool fastLfq, int nfiles, string[] exps, Func<int, short> getFraction, Func<int, string> getExperiment, Func<string, HashSet<int>> getFileIndices, Func<int, string> getFileName, int[] fileInds, int lfqNormClusterSize) {
            var normCoeffs = CalcNormCoefficients(pqd, fileInds, nthreads, MaxLfq.prefracMaxIntensityConst, maxFeatures, restrictFeatures, lfqNormType, minEdgesPerNode, avEdgesPerNode, fastLfq, nfiles, exps, getFraction, getExperiment, getFileIndices, getFileName, lfqNormClusterSize);

            var bw = FileUtils.GetBinaryWriter(combinedFolder + Path.DirectorySeparatorChar + "lfqNorm_" + lfqInd);
            FileUtils.Write(normCoeffs, bw);
            bw.Close();
        }

        /// <summary>
        /// we need to normalize across raw files and experiments, but not across fractions
        /// for this we only use redundant raw files (runs) from each fraction
        /// </summary>
        private static double[] CalcNormCoefficients(IProteinQuantData pqd, int[] fileInds, int nthreads, bool prefracMaxIntensity, int maxFeatures, bool restrictFeatures, BaseLibS.Ms.LfqNormType lfqNormType, int minEdgesPerNode, int avEdgesPerNode, bool fastLfq, int nfiles, string[] exps, Func<int, short> getFraction, Func<int, string> getExperiment, Func<string, HashSet<int>> getFileIndices, Func<int, string> getFileName, int lfqNormClusterSize) {
            // With no normalization every log coefficient is zero, which gives a factor exp(0) = 1
            // for every file.
            if (lfqNormType == BaseLibS.Ms.LfqNormType.None) {
                return CalcNormCoefficientsNone(fileInds);
            }
            var nexps = exps.Length;
            // ClusterAuto tries clustering only when there are more experiments than
            // lfqNormClusterSize; for example, 8 experiments with a size of 10 fall back to
            // Classic. Any type that is neither None nor Classic at this point reaches the
            // clustering branch.
            if (lfqNormType == BaseLibS.Ms.LfqNormType.ClusterAuto) {
                if (!(nexps > lfqNormClusterSize)) {
                    lfqNormType = BaseLibS.Ms.LfqNormType.Classic;
                }
            }
            if (lfqNormType == BaseLibS.Ms.LfqNormType.Classic) {
                return CalcNormCoefficientsClassic(pqd, fileInds, nthreads, prefracMaxIntensity, maxFeatures, restrictFeatures, minEdgesPerNode, avEdgesPerNode, fastLfq, nfiles, exps, getFraction, getExperiment, getFileIndices, getFileName);
            }
            // cluster
            var (root, matrix) = RunClustering(pqd, nfiles, exps, getFileIndices, fileInds);
            var cl = new HierarchicalClusterData(root);
            // The cluster-specific fit runs only when HasSubClusterGeThan reports true for
            // lfqNormClusterSize; otherwise the classic fit runs over all experiments.
            var hasMultipleClusters = cl.HasSubClusterGeThan(lfqNormClusterSize);
            if (!hasMultipleClusters) {
                return CalcNormCoefficientsClassic(pqd, fileInds, nthreads, prefracMaxIntensity, maxFeatures, restrictFeatures, minEdgesPerNode, avEdgesPerNode, fastLfq, nfiles, exps, getFraction, getExperiment, getFileIndices, getFileName);
            }
            return MaxLfqClusterNorm.CalcNormCoefficientsCluster(cl, pqd, fileInds, nthreads, prefracMaxIntensity, maxFeatures, restrictFeatures, minEdgesPerNode, avEdgesPerNode, fastLfq, nfiles, exps, getFraction, getExperiment, getFileIndices, getFileName, lfqNormClusterSize, matrix);
        }

        private static double[] CalcNormCoefficientsNone(int[] fileInds) {
            // There is one coefficient per file except the reference at position 0, and a zero log
            // coefficient leaves that file's intensities unscaled.
            return new double[fileInds.Length - 1];
        }

        private static double[] CalcNormCoefficientsClassic(IProteinQuantData pqd, int[] fileInds, int nthreads, bool prefracMaxIntensity, int maxFeatures, bool restrictFeatures, int minEdgesPerNode, int avEdgesPerNode, bool fastLfq, int nfiles, string[] exps, Func<int, short> getFraction, Func<int, string> getExperiment, Func<string, HashSet<int>> getFileIndices, Func<int, string> getFileName) {
            var normCoeffs = new double[fileInds.Length - 1];
            // These are positions of file pairs with the same fraction and experiment; the fit
            // uses them as weak regularization terms.
            var redundantFileInds = GetRedundantFiles(fileInds, nfiles, getFraction, getExperiment);

            var nmods = pqd.ModSpecificPeptideCount;
            var nexps = exps.Length;
            // This sorts the caller's array in place, so experiment j means the j-th name in
            // sorted order, both here and in GetMatrix, which sorts the same way.
            Array.Sort(exps);
            var fileIndsByExp = new int[exps.Length][];
            for (var i = 0; i < nexps; i++) {
                fileIndsByExp[i] = getFileIndices(exps[i]).ToArray();
            }

            // indices[i, j] lists positions in the flat intensities and rawFileLookup lists for
            // peptide i in experiment j. Both lists grow in step, so one position reads the same
            // evidence from each.
            var indices = new int[nmods, nexps][];
            var intensities = new List<double>();
            var rawFileLookup = new List<int>();

            for (var i = 0; i < nmods; i++) {
                var ip = pqd.GetModifiedPeptideAt(i);
                var evs = GetEvidenceByFile(ip, nfiles);

                for (var j = 0; j < nexps; j++) {
                    var evidence = evs.SubArray(fileIndsByExp[j]).Concat();
                    var myInds = new List<int>();
                    for (var t = 0; t < evidence.Length; t++) {
                        var w = evidence[t].GetIntensitySum();
                        // fileInds must be sorted for the binary search. Evidence from files
                        // outside fileInds, or with zero intensity, is not recorded and gets no
                        // entry in myInds.
                        var rawInd = Array.BinarySearch(fileInds, evidence[t].RawFileIndex);
                        if (w > 0 && rawInd >= 0) {
                            myInds.Add(intensities.Count);
                            intensities.Add(w);
                            // This stores the position in fileInds rather than the raw file index,
                            // because the position is what maps to normCoeffs[position - 1].
                            rawFileLookup.Add(rawInd);
                        }
                    }

                    indices[i, j] = myInds.ToArray();
                }
            }

            // These are the experiment pairs whose log ratios enter the fit: every pair, unless
            // fastLfq thins them.
            var expInd = GetIndexPairs(nexps, minEdgesPerNode, avEdgesPerNode, pqd, nfiles, fileIndsByExp, fastLfq);

            // Maps each experiment pair to an ascending subset of peptide indices, or to null,
            // which means all peptides.
            var fs = GetFeatureSubsets(restrictFeatures, maxFeatures, expInd, indices);

            // The factor 0.0001 weights the redundant-file terms, so they only nudge files of the
            // same fraction and experiment toward equal coefficients and barely compete with the
            // peptide ratios.
            FitNonlin(normCoeffs, indices, intensities.ToArray(), rawFileLookup.ToArray(), getFileName, nthreads, prefracMaxIntensity, redundantFileInds, 0.0001, fs);
            return normCoeffs;
        }

        /// <summary>
        /// Runs the damped least-squares fit in place on normCoeffs. The first Mrqmin call
        /// initializes the fit, the loop refines it, and a last call with zero damping finishes it.
        /// </summary>
        internal static void FitNonlin(double[] normCoeffs, int[,][] indices, double[] intensities, int[] rawFileIds, Func<int, string> getFileName, int nthreads, bool prefracMaxIntensity, Tuple<int, int>[] redundantFileInds, double redundantFilesFactor, Dictionary<Tuple<int, int>, int[]> expInd) {
            var normCoeffCount = normCoeffs.Length;
            var covar = new double[normCoeffCount, normCoeffCount];
            var alpha = new double[normCoeffCount, normCoeffCount];

            // This local is passed into Mrqmin's damping-factor slot (alamda), not its chi-square
            // slot, and the starting value -1 makes the first call set lambda to 0.001 and build
            // alpha and beta. Likewise, the local chisq is passed as Mrqmin's ochisq, the best
            // chi-square so far.
            var ochisq = -1.0;
            var chisq = 0.0d;

            var atry = new double[normCoeffCount];
            var beta = new double[normCoeffCount];
            var da = new double[normCoeffCount];
            var oneda = new double[normCoeffCount, 1];

            try {
                Mrqmin(normCoeffs, normCoeffCount, covar, alpha, out var mrqminChisq, ref ochisq, ref chisq, oneda, atry, beta, da, indices, intensities, rawFileIds, nthreads, prefracMaxIntensity, redundantFileInds, redundantFilesFactor, expInd);
            } catch (Exception e) {
                // After a failure during initialization, the first row of oneda holding zero is
                // named in the message, with that row's coefficient mapped to position i + 1 and
                // the original exception kept as the inner one. If no row is zero, the exception
                // is rethrown unchanged.
                for (var i = 0; i < oneda.GetLength(0); i++) {
                    if (oneda[i, 0] == 0) {
                        var j = i + 1;
                        throw new Exception("There are problems with normalizing file " + getFileName(j), e);
                    }
                }

                throw;
            }

            var l = 0;
            // Iterates until the damping factor leaves the range 1e-20 to 1e20 or 100 steps are
            // taken. Each accepted step divides it by 10 and each rejected step multiplies it by
            // 10, so starting from 0.001 about 17 accepted steps in a row end the loop.
            while (ochisq > 1e-20 && ochisq < 1e+20 && l < 100) {
                Mrqmin(normCoeffs, normCoeffCount, covar, alpha, out var mrqminChisq, ref ochisq, ref chisq, oneda, atry, beta, da, indices, intensities, rawFileIds, nthreads, prefracMaxIntensity, redundantFileInds, redundantFilesFactor, expInd);
                l++;
            }
            // A damping factor of zero makes Mrqmin solve once more and run Covsrt on covar
            // without trying a step, so normCoeffs keep the last accepted values.
            ochisq = 0; //EXIT
            Mrqmin(normCoeffs, normCoeffCount, covar, alpha, out var mrqminChisq2, ref ochisq, ref chisq, oneda, atry, beta, da, indices, intensities, rawFileIds, nthreads, prefracMaxIntensity, redundantFileInds, redundantFilesFactor, expInd);
        }

        /// <summary>
        /// Performs one Levenberg–Marquardt step on the log coefficients. alpha and beta hold the
        /// curvature matrix and the gradient term at the current normCoeffs, while covar, da, oneda
        /// and atry are scratch space. The step solves the system of alpha, with its diagonal
        /// scaled by 1 + alamda, and beta, then evaluates the trial point and keeps it only if
        /// chi-square drops.
        /// </summary>
        private static void Mrqmin(double[] normCoeffs, int ma, double[,] covar, double[,] alpha, out double chisq, ref double alamda, ref double ochisq, double[,] oneda, double[] atry, double[] beta, double[] da, int[,][] indices, double[] intensities, int[] rawFileIds, int nthreads, bool prefracMaxIntensity, Tuple<int, int>[] redundantFileInds, double redundantFilesFactor, Dictionary<Tuple<int, int>, int[]> expInd) {
            // A negative alamda marks the first call: the normal equations are built at the
            // starting coefficients, and their chi-square becomes the value to beat.
            if (alamda < 0.0) {
                alamda = 0.001;
                if (nthreads > 1) {
                    MrqcofMulti(normCoeffs, ma, alpha, beta, out chisq, indices, intensities, rawFileIds, nthreads, prefracMaxIntensity, redundantFileInds, redundantFilesFactor, expInd);
                } else {
                    Mrqcof(normCoeffs, alpha, beta, out chisq, indices, intensities, rawFileIds, prefracMaxIntensity, redundantFileInds, redundantFilesFactor, expInd);
                }
                ochisq = chisq;
                for (var c = 0; c < ma; c++) {
                    atry[c] = normCoeffs[c];
                }
            }
            for (var j = 0; j < ma; j++) {
                for (var k = 0; k < ma; k++) {
                    covar[j, k] = alpha[j, k];
                }
                // A larger alamda inflates the diagonal and shrinks the step toward a short
                // gradient-direction move, while an alamda near zero gives a plain Gauss–Newton
                // step.
                covar[j, j] = alpha[j, j] * (1.0 + alamda);
                oneda[j, 0] = beta[j];
            }

            // After Gaussj, oneda is read back as the step da.
            NumUtils.Gaussj(covar, ma, oneda, 1);
            for (var j = 0; j < ma; j++) {
                da[j] = oneda[j, 0];
            }
            // Zero damping is the final call from FitNonlin: no trial step is taken, and chisq
            // reports the best value reached.
            if (alamda == 0.0) {
                NumUtils.Covsrt(covar);
                chisq = ochisq;
            } else {
                for (var j = 0; j < ma; j++) {
                    atry[j] = normCoeffs[j] + da[j];
                }

                // The trial evaluation reuses covar and da as output buffers for alpha and beta at
                // atry, so an accepted step can copy them straight into alpha and beta without
                // recomputing.
                if (nthreads > 1) {
                    MrqcofMulti(atry, ma, covar, da, out chisq, indices, intensities, rawFileIds, nthreads, prefracMaxIntensity, redundantFileInds, redundantFilesFactor, expInd);
                } else {
                    Mrqcof(atry, covar, da, out chisq, indices, intensities, rawFileIds, prefracMaxIntensity, redundantFileInds, redundantFilesFactor, expInd);
                }

                // Acceptance lowers the damping tenfold and moves normCoeffs, alpha and beta to
                // the trial point.
                if (chisq < ochisq) {
                    alamda = alamda * 0.1;
                    ochisq = chisq;
                    for (var j = 0; j < ma; j++) {
                        for (var k = 0; k < ma; k++) {
                            alpha[j, k] = covar[j, k];
                        }
                        beta[j] = da[j];
                        normCoeffs[j] = atry[j];
                    }
                } else {
                    // On rejection, normCoeffs, alpha and beta stay at the last accepted point,
                    // and the next call rebuilds covar and oneda from them with heavier damping.
                    alamda = alamda * 10.0;
                    chisq = ochisq;
                }
            }
        }

        /// <summary>
        /// Builds the Gauss–Newton normal equations on one thread. For each experiment pair and
        /// each peptide present in both experiments, the residual r = ln(A / B) uses the normalized
        /// experiment intensities, and its gradient is dc = dida / A − didb / B. The loop then adds
        /// dc·dcᵀ to alpha, subtracts r·dc from beta and adds r² to chisq. Only the lower triangle
        /// is accumulated, and it is mirrored at the end.
        /// </summary>
        private static void Mrqcof(double[] normCoeffs, double[,] alpha, double[] beta, out double chisq, int[,][] indices, double[] intensities, int[] rawFileIds, bool prefracMaxIntensity, IEnumerable<Tuple<int, int>> redundantFileInds, double redundantFilesFactor, Dictionary<Tuple<int, int>, int[]> expInd) {
            var ma = normCoeffs.Length;
            for (var i = 0; i < ma; i++) {
                for (var j = 0; j <= i; j++) {
                    alpha[i, j] = 0.0;
                }
                beta[i] = 0.0;
            }

            chisq = 0.0;
            var csmods = indices.GetLength(0);

            var expNorm = Exp(normCoeffs);

            foreach (var item in expInd.Keys) {
                // A null subset means every peptide; a non-null subset is iterated as given.
                var expIndvs = expInd[item] ?? ArrayUtils.ConsecutiveInts(csmods);
                foreach (var i in expIndvs) {
                    var expA = item.Item1;
                    var expB = item.Item2;

                    // A peptide missing from either experiment gives no ratio and adds nothing.
                    if (indices[i, expA].Length == 0) {
                        continue;
                    }

                    if (indices[i, expB].Length == 0) {
                        continue;
                    }

                    double[] dc = new double[ma];
                    double[] dida = new double[ma];
                    double[] didb = new double[ma];

                    var denominatorA = GetMpIntensity(indices[i, expA], intensities, rawFileIds, expNorm, dida, prefracMaxIntensity);
                    var denominatorB = GetMpIntensity(indices[i, expB], intensities, rawFileIds, expNorm, didb, prefracMaxIntensity);

                    for (var c = 0; c < ma; c++) {
                        // Example: A sums to 100 from the reference file only, and B is 50 from
                        // one file at position 2 with coefficient 0. Then dida stays zero and
                        // didb[1] = 50, so dc[1] = 0 − 50/50 = −1 and r = ln 2 ≈ 0.693. That makes
                        // beta[1] = 0.693 and alpha[1,1] = 1, giving a step of 0.693 that scales B
                        // up to 100.
                        dc[c] = dida[c] / denominatorA - didb[c] / denominatorB;
                    }

                    var intensityRatio = Math.Log(denominatorA / denominatorB);

                    for (var j = 0; j < ma; j++) {
                        var wt = dc[j];
                        for (var k = 0; k <= j; k++) {
                            alpha[j, k] += wt * dc[k];
                        }

                        beta[j] -= intensityRatio * wt;
                    }

                    chisq += intensityRatio * intensityRatio;
                }
            }

            // Each redundant pair adds a linear residual redundantFilesFactor · (c_A − c_B) with
            // constant gradient entries of ±redundantFilesFactor. For example, a factor of 0.0001
            // with coefficients 0.5 and 0.2 gives r = 0.00003, which pulls the two coefficients
            // toward each other.
            foreach (var (redundantRawFileA, redundantRawFileB) in redundantFileInds) {
                var dc = new double[ma];
                var intensityRatio = 0.0;
                if (redundantRawFileA > 0) {
                    intensityRatio += normCoeffs[redundantRawFileA - 1] * redundantFilesFactor;
                    dc[redundantRawFileA - 1] = redundantFilesFactor;
                } else {
                    intensityRatio += redundantFilesFactor;
                }

                if (redundantRawFileB > 0) {
                    intensityRatio -= normCoeffs[redundantRawFileB - 1] * redundantFilesFactor;
                    dc[redundantRawFileB - 1] = -redundantFilesFactor;
                } else {
                    intensityRatio -= redundantFilesFactor;
                }

                for (var j = 0; j < ma; j++) {
                    var wt = dc[j];
                    for (var k = 0; k <= j; k++) {
                        alpha[j, k] = alpha[j, k] + wt * dc[k];
                    }

                    beta[j] -= intensityRatio * wt;
                }

                chisq += intensityRatio * intensityRatio;
            }

            // Copies the lower triangle into the upper one, so the solver receives a full
            // symmetric matrix.
            for (var j = 1; j < ma; j++) {
                for (var k = 0; k < j; k++) {
                    alpha[k, j] = alpha[j, k];
                }
            }
        }

        /// <summary>
        /// Builds the same normal equations as Mrqcof, but splits the peptide terms across threads
        /// by contiguous peptide ranges. Each thread writes only to its own alphaX, betaX and
        /// chisqX slot, so no two threads write the same array. The sums are added into alpha and
        /// beta afterwards, and the redundant-file terms are then added on the calling thread.
        /// </summary>
        private static void MrqcofMulti(double[] normCoeffs, int ma, double[,] alpha, double[] beta, out double chisq, int[,][] indices, double[] intensities, int[] rawFileIds, int nthreads, bool prefracMaxIntensity, IEnumerable<Tuple<int, int>> redundantFileInds, double redundantFilesFactor, Dictionary<Tuple<int, int>, int[]> expInd) {
            for (var i = 0; i < ma; i++) {
                for (var j = 0; j <= i; j++) {
                    alpha[i, j] = 0.0;
                }

                beta[i] = 0.0;
            }

            chisq = 0.0;
            var csmods = indices.GetLength(0);

            // The thread count is capped at the number of peptides, so no thread gets an empty
            // range.
            nthreads = Math.Min(nthreads, csmods);
            var inds = new int[nthreads + 1];
            for (var i = 0; i < nthreads + 1; i++) {
                // Range boundaries come from rounding; for example, 10 peptides over 3 threads
                // give 0, 3, 7 and 10, so the threads take 3, 4 and 3 peptides.
                inds[i] = (int)Math.Round((double)i / nthreads * csmods);
            }

            var alphaX = new double[nthreads][,];
            var betaX = new double[nthreads][];
            var chisqX = new double[nthreads];
            for (var i = 0; i < nthreads; i++) {
                alphaX[i] = new double[ma, ma];
                betaX[i] = new double[ma];
            }

            var threads = new Thread[nthreads];
            var expNorm = Exp(normCoeffs);
            for (var ti = 0; ti < nthreads; ti++) {
                // The loop index is copied so that each lambda captures its own thread index
                // rather than the shared loop variable.
                var i0 = ti;
                threads[ti] = new Thread(() => {
                    chisqX[i0] = MrqcofCalc(expNorm, ma, alphaX[i0], betaX[i0], indices, intensities, rawFileIds, inds[i0], inds[i0 + 1], prefracMaxIntensity, expInd);
                });
                threads[ti].Start();
            }

            // All threads must finish before their per-thread sums are read.
            for (var ti = 0; ti < nthreads; ti++) {
                threads[ti].Join();
            }
            for (var i = 0; i < nthreads; i++) {
                for (var j = 0; j < ma; j++) {
                    for (var k = 0; k <= j; k++) {
                        alpha[j, k] += alphaX[i][j, k];
                    }

                    beta[j] += betaX[i][j];
                }
                chisq += chisqX[i];
            }

            foreach (var (redundantRawFileA, redundantRawFileB) in redundantFileInds) {
                var dc = new double[ma];
                var intensityRatio = 0.0;
                if (redundantRawFileA > 0) {
                    intensityRatio += normCoeffs[redundantRawFileA - 1] * redundantFilesFactor;
                    dc[redundantRawFileA - 1] = redundantFilesFactor;
                } else {
                    intensityRatio += redundantFilesFactor;
                }

                if (redundantRawFileB > 0) {
                    intensityRatio -= normCoeffs[redundantRawFileB - 1] * redundantFilesFactor;
                    dc[redundantRawFileB - 1] = -redundantFilesFactor;
                } else {
                    intensityRatio -= redundantFilesFactor;
                }

                for (var j = 0; j < ma; j++) {
                    var wt = dc[j];
                    for (var k = 0; k <= j; k++) {
                        alpha[j, k] += wt * dc[k];
                    }

                    beta[j] -= intensityRatio * wt;
                }
                chisq += intensityRatio * intensityRatio;
            }

            for (var j = 1; j < ma; j++) {
                for (var k = 0; k < j; k++) {
                    alpha[k, j] = alpha[j, k];
                }
            }
        }

        /// <summary>
        /// Accumulates the peptide terms only for peptides in [mpMin, mpMax) into the given
        /// lower-triangle alpha and beta, and returns that range's share of chi-square. A non-null
        /// subset is tested with a binary search, so it must be ascending, which GetFeatureSubsets
        /// guarantees.
        /// </summary>
        private static double MrqcofCalc(double[] expNorm, int ma, double[,] alpha, double[] beta, int[,][] indices, double[] intensities, int[] rawFileIds, int mpMin, int mpMax, bool prefracMaxIntensity, Dictionary<Tuple<int, int>, int[]> expInd) {
            double chi = 0;
            foreach (var item in expInd.Keys) {
                var expIndives = expInd[item];

                for (var i = mpMin; i < mpMax; i++) {
                    if (expIndives != null && Array.BinarySearch(expIndives, i) < 0) {
                        continue;
                    }

                    var expA = item.Item1;
                    var expB = item.Item2;

                    if (indices[i, expA].Length == 0) {
                        continue;
                    }

                    if (indices[i, expB].Length == 0) {
                        continue;
                    }

                    double[] dc = new double[ma];
                    double[] dida = new double[ma];
                    double[] didb = new double[ma];

                    var denominatorA = GetMpIntensity(indices[i, expA], intensities, rawFileIds, expNorm, dida, prefracMaxIntensity);
                    var denominatorB = GetMpIntensity(indices[i, expB], intensities, rawFileIds, expNorm, didb, prefracMaxIntensity);

                    for (var c = 0; c < ma; c++) {
                        dc[c] = dida[c] / denominatorA - didb[c] / denominatorB;
                    }

                    var intensityRatio = Math.Log(denominatorA / denominatorB);

                    for (var j = 0; j < ma; j++) {
                        var wt = dc[j];
                        for (var k = 0; k <= j; k++) {
                            alpha[j, k] += wt * dc[k];
                        }

                        beta[j] -= intensityRatio * wt;
                    }

                    chi += intensityRatio * intensityRatio;
                }
            }

            return chi;
        }


        /// <summary>
        /// Turns log coefficients into the multiplicative factors that GetMpIntensity applies.
        /// </summary>
        private static double[] Exp(double[] x) {
            var ma = x.Length;
            var res = new double[ma];
            for (var i = 0; i < ma; i++) {
                res[i] = Math.Exp(x[i]);
            }

            return res;
        }


        /// <summary>
        /// Returns the intensity of one peptide in one experiment after normalization, and adds its
        /// derivative with respect to each log coefficient into dida, since d(e^c·I)/dc = e^c·I.
        /// Position 0 has a factor of 1 and no derivative entry.
        /// </summary>
        internal static double GetMpIntensity(IEnumerable<int> ind, double[] intensities, int[] rawFileIds, double[] expNorm, double[] dida, bool prefracMaxIntensity) {
            // Max mode uses only the single evidence with the highest normalized intensity, and
            // the first one wins ties; ind must not be empty, because cind would stay -1. Example:
            // 10 at position 0 and 20 at position 3 with factor 2 give 40 and add 40 to dida[2].
            // Sum mode gives 50 with the same dida[2] entry.
            if (prefracMaxIntensity) {
                var cind = -1;
                var mi = double.MinValue;
                foreach (var i in ind) {
                    var rfi = rawFileIds[i];
                    var i0 = intensities[i];
                    var c = rfi > 0 ? expNorm[rfi - 1] : 1.0;
                    var ii = c * i0;
                    if (ii > mi) {
                        mi = ii;
                        cind = i;
                    }
                }
                var res = 0.0;
                var rfiX = rawFileIds[cind];
                var i0X = intensities[cind];

                double cx = 1;
                if (rfiX > 0) {
                    cx = expNorm[rfiX - 1];
                    dida[rfiX - 1] += cx * i0X;
                }
                res += cx * i0X;
                return res;
            } else {
                var totalIntensity = 0.0;
                foreach (var i in ind) {
                    var rfi = rawFileIds[i];
                    var i0 = intensities[i];
                    double c = 1;
                    if (rfi > 0) {
                        c = expNorm[rfi - 1];
                        dida[rfi - 1] += c * i0;
                    }
                    totalIntensity += c * i0;
                }
                return totalIntensity;
            }
        }

        /// <summary>
        /// For each experiment pair, finds the peptides present in both experiments. If there are
        /// more than maxFeatures of them and restrictFeatures is set, it keeps maxFeatures evenly
        /// spaced ones; otherwise it stores null, meaning all peptides.
        /// </summary>
        internal static Dictionary<Tuple<int, int>, int[]> GetFeatureSubsets(bool restrictFeatures, int maxFeatures, IEnumerable<Tuple<int, int>> expInd, int[,][] indices) {
            var nmods = indices.GetLength(0);
            var res = new Dictionary<Tuple<int, int>, int[]>();
            foreach (var item in expInd) {
                if (restrictFeatures) {
                    var expA = item.Item1;
                    var expB = item.Item2;
                    var am = new List<int>();
                    for (var i = 0; i < nmods; i++) {
                        if (indices[i, expA].Length == 0) {
                            continue;
                        }

                        if (indices[i, expB].Length == 0) {
                            continue;
                        }

                        am.Add(i);
                    }

                    if (am.Count <= maxFeatures) {
                        res.Add(item, null);
                    } else {
                        var fs = new int[maxFeatures];
                        for (var i = 0; i < fs.Length; i++) {
                            // Example: with 10 shared peptides and maxFeatures of 4, the picks are
                            // positions 0, 3, 6 and 9 of am. Since am is ascending, the subset is
                            // ascending as well.
                            fs[i] = am[(int)Math.Round(i * (am.Count - 1.0) / (fs.Length - 1.0))];
                        }

                        res.Add(item, fs);
                    }
                } else {
                    res.Add(item, null);
                }
            }
            return res;
        }

        /// <summary>
        /// Groups all nfiles files by fraction and experiment, and returns every pair within a
        /// group of two or more files, as positions in the sorted fileInds array. Files outside
        /// fileInds are skipped.
        /// </summary>
        internal static Tuple<int, int>[] GetRedundantFiles(int[] fileInds, int nfiles, Func<int, short> getFraction, Func<int, string> getExperiment) {
            var redundantFiles = new Dictionary<Tuple<short, string>, List<int>>();

            for (var i = 0; i < nfiles; i++) {
                var key = new Tuple<short, string>(getFraction(i), getExperiment(i));
                if (!redundantFiles.ContainsKey(key)) {
                    redundantFiles.Add(key, new List<int>());
                }
                redundantFiles[key].Add(i);
            }

            var rawFileInds = new List<Tuple<int, int>>();
            foreach (var list in redundantFiles.Values.Where(w => w.Count > 1)) {
                for (var i = 0; i < list.Count; i++) {
                    var i0 = Array.BinarySearch(fileInds, list[i]);
                    if (i0 < 0) {
                        continue;
                    }

                    for (var j = 0; j < i; j++) {
                        var j0 = Array.BinarySearch(fileInds, list[j]);
                        if (j0 < 0) {
                            continue;
                        }

                        // The group lists are in ascending file order and fileInds is sorted, so
                        // i0 > j0. For example, files 4, 7 and 9 in one group with fileInds {2, 4,
                        // 7, 9} give the pairs (2,1), (3,1) and (3,2).
                        rawFileInds.Add(new Tuple<int, int>(i0, j0));
                    }
                }
            }
            var rfi = rawFileInds.ToArray();
            return rfi;
        }

        /// <summary>
        /// Builds a peptide-by-experiment presence matrix that counts only files in fileInds, as
        /// input for clustering experiments.
        /// </summary>
        private static MatrixIndexer GetMatrix(IProteinQuantData pqd, int nfiles, string[] exps, Func<string, HashSet<int>> getFileIndices, int[] fileInds) {
            var nmods = pqd.ModSpecificPeptideCount;
            var nexps = exps.Length;
            Array.Sort(exps);
            var fileIndsByExp = new int[exps.Length][];
            for (var i = 0; i < nexps; i++) {
                fileIndsByExp[i] = MaxLfq.Filter(getFileIndices(exps[i]), fileInds);
            }
            var keep = new bool[nmods, nexps];

            for (var i = 0; i < nmods; i++) {
                var ip = pqd.GetModifiedPeptideAt(i);
                var evs = GetEvidenceByFile(ip, nfiles);

                for (var j = 0; j < nexps; j++) {
                    var evidence = evs.SubArray(fileIndsByExp[j]).Concat();
                    keep[i, j] = evidence.Length != 0;
                }
            }

            // Rows are peptides and columns are experiments, so clustering by columns groups
            // experiments by which peptides they contain.
            var matrix = new FloatMatrixIndexer(keep.ToFloats());
            return matrix;
        }

        /// <summary>
        /// Returns which experiment pairs are compared. Every pair is returned unless fastLfq is
        /// set and there are more than avEdgesPerNode + 1 experiments. In that case, edges of the
        /// complete experiment graph are removed greedily while every node keeps more than
        /// minEdgesPerNode edges and both ends of each removed edge stay connected.
        /// </summary>
        internal static IEnumerable<Tuple<int, int>> GetIndexPairs(int nexp, int minEdgesPerNode, int avEdgesPerNode, IProteinQuantData pqd, int nfiles, int[][] rawFileIndices, bool fastLfq) {
            if (!fastLfq || nexp <= avEdgesPerNode + 1) {
                return GetIndexPairsComplete(nexp);
            }
            var pepCounts = GetPepCounts(nexp, pqd, nfiles, rawFileIndices);
            var counts = new List<int>();
            var indPairs = new List<Tuple<int, int>>();
            for (var i = 0; i < nexp; i++) {
                for (var j = 0; j < i; j++) {
                    indPairs.Add(new Tuple<int, int>(i, j));
                    counts.Add(pepCounts[i][j]);
                }
            }
            // Pairs are visited in the permutation given by counts.Order, so the removal order
            // follows the shared-peptide counts.
            var o = counts.Order();
            indPairs = indPairs.SubList(o);
            var keep = new bool[nexp][];
            for (var i = 0; i < nexp; i++) {
                keep[i] = new bool[i];
                for (var j = 0; j < i; j++) {
                    keep[i][j] = true;
                }
            }

            var n = nexp * (nexp - 1) / 2;
            // Example: 10 experiments with avEdgesPerNode of 3 start at n = 45 and stop at
            // nExpected = 45 − 7·6/2 = 24 edges.
            var nExpected = n - (nexp - avEdgesPerNode) * (nexp - avEdgesPerNode - 1) / 2;
            foreach (var (indA, indB) in indPairs) {
                var nA = CountNeighbors(keep, indA);
                var nB = CountNeighbors(keep, indB);

                // The edge is cleared before the path test, so the test sees the graph without it.
                // Removal is undone if either endpoint already has minEdgesPerNode or fewer edges,
                // or if no other path joins the two ends.
                var alreadyMinEdges = (nA <= minEdgesPerNode || nB <= minEdgesPerNode);
                keep[indA][indB] = false;
                var wouldDisconnect = alreadyMinEdges || IsDisconnected(keep, indA, indB);
                if (wouldDisconnect) {
                    keep[indA][indB] = true;
                } else {
                    n--;
                }
                // n counts the kept edges; the loop stops once the target is reached, and
                // otherwise every pair is tried once.
                if (n <= nExpected) {
                    break;
                }
            }
            var indList = new List<Tuple<int, int>>();
            for (var i = 0; i < nexp; i++) {
                for (var j = 0; j < i; j++) {
                    if (keep[i][j]) {
                        indList.Add(new Tuple<int, int>(i, j));
                    }
                }
            }
            return indList;
        }
        /// <summary>
        /// Runs a depth-first search from i1 over the kept edges and returns true when i2 cannot be
        /// reached.
        /// </summary>
        private static bool IsDisconnected(bool[][] keep, int i1, int i2) {
            var cluster = new HashSet<int>();
            var candidates = new Stack<int>();
            candidates.Push(i1);

            while (candidates.Count > 0) {
                var current = candidates.Pop();
                if (current == i2) {
                    return false;
                }
                cluster.Add(current);
                var neighbors = GetNeighbors(keep, cluster, candidates, current);
                foreach (var neighbor in neighbors) {
                    if (neighbor == i2) {
                        return false;
                    }
                    candidates.Push(neighbor);
                }
            }
            return true;
        }

        /// <summary>
        /// keep is lower-triangular, with keep[i][j] only for j &lt; i, so a node's edges sit in
        /// its own row and in column current of every later row.
        /// </summary>
        private static int CountNeighbors(bool[][] keep, int current) {
            var count = 0;
            for (var i = 0; i < current; i++) {
                if (keep[current][i]) {
                    count++;
                }
            }

            for (var i = current + 1; i < keep.Length; i++) {
                if (keep[i][current]) {
                    count++;
                }
            }

            return count;
        }
        /// <summary>
        /// Returns the unvisited, not yet queued nodes adjacent to current, using the same
        /// lower-triangular layout as CountNeighbors.
        /// </summary>
        private static IEnumerable<int> GetNeighbors(bool[][] keep, ICollection<int> cluster, Stack<int> candidates, int current) {
            var list = new List<int>();
            for (var i = 0; i < current; i++) {
                if (keep[current][i]) {
                    if (!cluster.Contains(i) && !candidates.Contains(i)) {
                        list.Add(i);
                    }
                }
            }

            for (var i = current + 1; i < keep.Length; i++) {
                if (keep[i][current]) {
                    if (!cluster.Contains(i) && !candidates.Contains(i)) {
                        list.Add(i);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Counts, for each pair of experiments j &gt; k, the peptides with evidence in at least
        /// one listed file of both experiments.
        /// </summary>
        private static int[][] GetPepCounts(int nexp, IProteinQuantData pqd, int nfiles, int[][] rawFileIndices) {
            var res = new int[nexp][];
            for (var i = 0; i < nexp; i++) {
                res[i] = new int[i];
            }
            var nmods = pqd.ModSpecificPeptideCount;

            for (var i = 0; i < nmods; i++) {
                var ip = pqd.GetModifiedPeptideAt(i);
                var evs = GetEvidenceByFile(ip, nfiles);
                var keep = new bool[nexp];
                for (var j = 0; j < nexp; j++) {
                    var evidence = evs.SubArray(rawFileIndices[j]).Concat();
                    keep[j] = evidence.Length != 0;
                }
                for (var j = 0; j < nexp; j++) {
                    for (var k = 0; k < j; k++) {
                        if (keep[j] && keep[k]) {
                            res[j][k]++;
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Returns all nexp·(nexp − 1)/2 pairs with the larger index first; for example, 3
        /// experiments give (1,0), (2,0) and (2,1).
        /// </summary>
        private static IEnumerable<Tuple<int, int>> GetIndexPairsComplete(int nexp) {
            var res = new List<Tuple<int, int>>();
            for (var i = 0; i < nexp; i++) {
                for (var j = 0; j < i; j++) {
                    res.Add(new Tuple<int, int>(i, j));
                }
            }
            return res;
        }

        /// <summary>
        /// Bins the peptide's evidence by raw file, dropping entries with zero or lower intensity.
        /// RawFileIndex must lie in [0, nfiles).
        /// </summary>
        internal static ILfqEvidence[][] GetEvidenceByFile(ModificationSpecificPeptide ip, int nfiles) {
            var bins = new List<ILfqEvidence>[nfiles];
            for (var i = 0; i < bins.Length; i++) {
                bins[i] = new List<ILfqEvidence>();
            }
            var temp = ip.GetLfqEvidence();
            foreach (var v in temp) {
                if (v.GetIntensitySum() > 0) {
                    bins[v.RawFileIndex].Add(v);
                }
            }
            var res = new ILfqEvidence[bins.Length][];
            for (var i = 0; i < bins.Length; i++) {
                res[i] = bins[i].ToArray();
            }
            return res;
        }

        /// <summary>
        /// Clusters experiments hierarchically by the Euclidean distance of their peptide presence
        /// columns, using average linkage. It returns the tree nodes and the matrix so the cluster
        /// fit can reuse them.
        /// </summary>
        private static (HierarchicalClusterNode[] cl, MatrixIndexer matrix) RunClustering(IProteinQuantData pqd, int nfiles, string[] exps, Func<string, HashSet<int>> getFileIndices, int[] fileInds) {
            var matrix = GetMatrix(pqd, nfiles, exps, getFileIndices, fileInds);
            var distanceMetric = new EuclideanDistance();
            IEnumerable<HierarchicalClusterNode> TreeCluster;
            // Above 300 experiment columns, TreeClusterKmeans is used, and it receives 300 among
            // its arguments; smaller inputs use the direct tree clustering.
            if (matrix.ColumnCount > 300) {
                TreeCluster = TreeClusterKmeans(matrix, MatrixAccess.Columns, distanceMetric, HierarchicalClusterLinkage.Average, false, false, 1, 300, 1, 10, null, () => new MaxLfqClusterNode());
            } else {
                TreeCluster = HierarchicalClustering.TreeCluster(matrix, MatrixAccess.Columns, distanceMetric, HierarchicalClusterLinkage.Average, false, false, 1, null, () => new MaxLfqClusterNode());
            }
            var root = TreeCluster.ToArray();
            return (root, matrix);
        }
    }
}
