// Stand-in for the XGBoost engine behind NumPluginXgboost: second-order gradient boosting of regression trees.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Param;

namespace NumPluginXgboost
{
    internal class BoostedTrees
    {
        // Flattened trees: per node the split feature (-1 for a leaf), threshold, left/right child, leaf value.
        private readonly List<int[]> feature = new List<int[]>();
        private readonly List<double[]> threshold = new List<double[]>();
        private readonly List<int[]> left = new List<int[]>(), right = new List<int[]>();
        private readonly List<double[]> value = new List<double[]>();
        internal double baseScore;

        internal static Parameters CreateParameters(string subSampleName, string[] objectives) => new Parameters(
            new DoubleParam("Base score", 0.5), new SingleChoiceParam("Learning objective") {Values = objectives},
            new IntParam("Min child weight", 1), new IntParam("Maximum tree depth", 6), new DoubleParam(subSampleName, 1),
            new IntParam("Estimators", 100), new DoubleParam("Gamma", 0), new IntParam("Max delta step", 0),
            new DoubleParam("Learning rate", 0.3), new DoubleParam("Lambda", 1));

        /// <summary>Fits trees to a loss given by its gradient and hessian with respect to the raw score.</summary>
        internal static BoostedTrees Fit(double[][] x, Parameters p, string subSampleName, double baseScore,
            Func<int, double, (double g, double h)> loss)
        {
            var t = new BoostedTrees {baseScore = baseScore};
            int n = x.Length;
            double minChild = p.GetParam<int>("Min child weight").Value, gamma = p.GetParam<double>("Gamma").Value;
            double sub = p.GetParam<double>(subSampleName).Value, eta = p.GetParam<double>("Learning rate").Value;
            double lambda = p.GetParam<double>("Lambda").Value, maxDelta = p.GetParam<int>("Max delta step").Value;
            int depth = p.GetParam<int>("Maximum tree depth").Value;
            var score = Enumerable.Repeat(baseScore, n).ToArray();
            var rand = new Random(7);
            for (int e = 0; e < p.GetParam<int>("Estimators").Value; e++)
            {
                var g = new double[n];
                var h = new double[n];
                for (int i = 0; i < n; i++) (g[i], h[i]) = loss(i, score[i]);
                int[] rows = Enumerable.Range(0, n).Where(_ => sub >= 1 || rand.NextDouble() < sub).ToArray();
                var f = new List<int>();
                var th = new List<double>();
                var l = new List<int>();
                var r = new List<int>();
                var v = new List<double>();
                void Grow(int[] idx, int d)
                {
                    int node = f.Count;
                    f.Add(-1);
                    th.Add(0);
                    l.Add(-1);
                    r.Add(-1);
                    double G = idx.Sum(i => g[i]), H = idx.Sum(i => h[i]);
                    double w = -G / (H + lambda) * eta;
                    // The learning rate is applied before this clip here, whereas XGBoost clips
                    // the raw weight -G/(H + lambda) by max_delta_step and only then scales it by
                    // the learning rate.
                    if (maxDelta > 0) w = Math.Max(-maxDelta, Math.Min(maxDelta, w));
                    v.Add(w);
                    if (d >= depth || idx.Length < 2) return;
                    double bestGain = 0, bestTh = 0;
                    int bestF = -1;
                    for (int j = 0; j < x[0].Length; j++)
                    {
                        int[] o = idx.Where(i => !double.IsNaN(x[i][j])).OrderBy(i => x[i][j]).ToArray();
                        double gl = 0, hl = 0, gt = o.Sum(i => g[i]), ht = o.Sum(i => h[i]);
                        for (int k = 0; k < o.Length - 1; k++)
                        {
                            gl += g[o[k]];
                            hl += h[o[k]];
                            if (x[o[k]][j] == x[o[k + 1]][j] || hl < minChild || ht - hl < minChild) continue;
                            double gain = 0.5 * (gl * gl / (hl + lambda) + (gt - gl) * (gt - gl) / (ht - hl + lambda) - gt * gt / (ht + lambda)) - gamma;
                            if (gain > bestGain)
                            {
                                bestGain = gain;
                                bestF = j;
                                bestTh = 0.5 * (x[o[k]][j] + x[o[k + 1]][j]);
                            }
                        }
                    }
                    if (bestF < 0) return;
                    f[node] = bestF;
                    th[node] = bestTh;
                    // The left subtree, grown next, also takes every row whose value is missing;
                    // XGBoost instead learns for each split which side missing values go to,
                    // choosing the one with more gain.
                    l[node] = f.Count;
                    // Missing values go left.
                    Grow(idx.Where(i => !(x[i][bestF] > bestTh)).ToArray(), d + 1);
                    r[node] = f.Count;
                    Grow(idx.Where(i => x[i][bestF] > bestTh).ToArray(), d + 1);
                }
                Grow(rows, 0);
                t.feature.Add(f.ToArray());
                t.threshold.Add(th.ToArray());
                t.left.Add(l.ToArray());
                t.right.Add(r.ToArray());
                t.value.Add(v.ToArray());
                for (int i = 0; i < n; i++) score[i] += t.Tree(t.feature.Count - 1, x[i]);
            }
            return t;
        }

        private double Tree(int k, double[] x)
        {
            int node = 0;
            while (feature[k][node] >= 0) node = x[feature[k][node]] > threshold[k][node] ? right[k][node] : left[k][node];
            return value[k][node];
        }

        internal double Score(double[] x)
        {
            double s = baseScore;
            for (int k = 0; k < feature.Count; k++) s += Tree(k, x);
            return s;
        }

        internal void Write(BinaryWriter w)
        {
            w.Write(baseScore);
            w.Write(feature.Count);
            for (int k = 0; k < feature.Count; k++)
            {
                w.Write(feature[k].Length);
                for (int i = 0; i < feature[k].Length; i++)
                {
                    w.Write(feature[k][i]);
                    w.Write(threshold[k][i]);
                    w.Write(left[k][i]);
                    w.Write(right[k][i]);
                    w.Write(value[k][i]);
                }
            }
        }

        internal static BoostedTrees Read(BinaryReader r)
        {
            var t = new BoostedTrees {baseScore = r.ReadDouble()};
            int ntrees = r.ReadInt32();
            for (int k = 0; k < ntrees; k++)
            {
                int len = r.ReadInt32();
                var f = new int[len];
                var th = new double[len];
                var l = new int[len];
                var rr = new int[len];
                var v = new double[len];
                for (int i = 0; i < len; i++)
                {
                    f[i] = r.ReadInt32();
                    th[i] = r.ReadDouble();
                    l[i] = r.ReadInt32();
                    rr[i] = r.ReadInt32();
                    v[i] = r.ReadDouble();
                }
                t.feature.Add(f);
                t.threshold.Add(th);
                t.left.Add(l);
                t.right.Add(rr);
                t.value.Add(v);
            }
            return t;
        }
    }
}
