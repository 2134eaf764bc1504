// Stand-in for NumPluginBase.NumPluginUtils: cross-validation helpers for the learning plug-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Api;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Num.Vector;
using BaseLibS.Param;

namespace NumPluginBase
{
    public enum ValidationMethod
    {
        None,
        CrossValidation
    }

    public static class NumPluginUtils
    {
        public const int defaultFolds = 5;

        /// <summary>Splits 0..n-1 at random (fixed seed) into <paramref name="nfolds"/> groups of near-equal size;
        /// <paramref name="index2TestGroup"/> maps each index to its group.</summary>
        public static int[][] GetNfoldSubGroups(int n, int nfolds, out Dictionary<int, int> index2TestGroup)
        {
            int[] perm = new Random2(7).NextPermutation(n);
            var groups = ArrayUtils.FillArray(_ => new List<int>(), nfolds);
            index2TestGroup = new Dictionary<int, int>();
            for (int i = 0; i < n; i++)
            {
                groups[i % nfolds].Add(perm[i]);
                index2TestGroup[perm[i]] = i % nfolds;
            }
            return groups.Select(g => g.OrderBy(i => i).ToArray()).ToArray();
        }

        /// <summary>Spearman and Pearson correlation between the targets and their out-of-fold predictions.</summary>
        public static (double, double) RegressionPerformanceValidation(IList<string> seqs, IList<PeptideModificationState> mods,
            IList<BaseVector> meta, IList<double> y, SequenceRegressionMethod method, Parameters param, int nthreads,
            AllModifications allMods, ValidationMethod validationMethod)
        {
            if (validationMethod == ValidationMethod.None) return (double.NaN, double.NaN);
            int[][] folds = GetNfoldSubGroups(seqs.Count, Math.Min(defaultFolds, Math.Max(2, seqs.Count)), out _);
            var pred = new double[seqs.Count];
            for (int f = 0; f < folds.Length; f++)
            {
                int[] train = ArrayUtils.RemoveAtIndex(folds, f).Concat();
                var model = method.Train(seqs.SubArray(train), mods?.SubArray(train), meta?.SubArray(train), y.SubArray(train),
                    allMods, param, nthreads, null);
                double[] p = model.Predict(seqs.SubArray(folds[f]), mods?.SubArray(folds[f]), meta?.SubArray(folds[f]))[0];
                for (int i = 0; i < p.Length; i++) pred[folds[f][i]] = p[i];
            }
            double[] yy = y.ToArray();
            return (ArrayUtils.Correlation(ArrayUtils.Rank(yy), ArrayUtils.Rank(pred)), ArrayUtils.Correlation(yy, pred));
        }

        /// <summary>Writes the two correlations to <paramref name="path"/> + ".validation.txt".</summary>
        public static void WriteValidation(double spearman, double pearson, string path) =>
            File.WriteAllText(path + ".validation.txt", "Spearman\t" + spearman + "\nPearson\t" + pearson + "\n");
    }
}
