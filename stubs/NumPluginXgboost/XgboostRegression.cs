// Stand-in for NumPluginXgboost.XgboostRegression and XgboostClassification: gradient boosted trees on feature vectors.
using System;
using System.IO;
using System.Linq;
using BaseLibS.Api;
using BaseLibS.Num.Vector;
using BaseLibS.Param;

namespace NumPluginXgboost
{
    public class XgboostRegression : RegressionMethod
    {
        /// <summary>"Learning objective": 0 squared error, 1 pseudo-Huber error (robust to outliers).</summary>
        public override Parameters Parameters => BoostedTrees.CreateParameters("Sub sample", new[] {"Squared error", "Pseudo-Huber error"});

        public override RegressionModel Train(BaseVector[] x, double[] y, Parameters param, int nthreads)
        {
            bool huber = param.GetParam<int>("Learning objective").Value == 1;
            var trees = BoostedTrees.Fit(x.Select(v => v.ToArray()).ToArray(), param, "Sub sample",
                param.GetParam<double>("Base score").Value, (i, s) =>
                {
                    double d = s - y[i];
                    if (!huber) return (d, 1);
                    double q = Math.Sqrt(1 + d * d);
                    return (d / q, 1 / (q * q * q));
                });
            return new XgboostRegressionModel {trees = trees};
        }
    }

    public class XgboostRegressionModel : RegressionModel
    {
        internal BoostedTrees trees;
        public override double Predict(BaseVector x) => trees.Score(x.ToArray());
        protected override void WriteData(BinaryWriter writer) => trees.Write(writer);
        protected override void ReadData(BinaryReader reader) => trees = BoostedTrees.Read(reader);
    }

    /// <summary>One logistic booster per group (one-vs-rest); with two groups a single booster for group 0.</summary>
    public class XgboostClassification : ClassificationMethod
    {
        public override Parameters Parameters => BoostedTrees.CreateParameters("Sub Sample", new[] {"Logistic", "Logistic (raw score)"});

        public override ClassificationModel Train(BaseVector[] x, int[][] y, int ngroups, Parameters param, int nthreads)
        {
            double[][] xs = x.Select(v => v.ToArray()).ToArray();
            double b = param.GetParam<double>("Base score").Value;
            double baseLogit = Math.Log(b / (1 - b));
            int nboost = ngroups == 2 ? 1 : ngroups;
            var trees = Enumerable.Range(0, nboost).Select(gr => BoostedTrees.Fit(xs, param, "Sub Sample", baseLogit, (i, s) =>
            {
                double p = 1 / (1 + Math.Exp(-s));
                return (p - (y[i].Contains(gr) ? 1 : 0), Math.Max(p * (1 - p), 1e-16));
            })).ToArray();
            return new XgboostClassificationModel {trees = trees, ngroups = ngroups, raw = param.GetParam<int>("Learning objective").Value == 1};
        }
    }

    public class XgboostClassificationModel : ClassificationModel
    {
        internal BoostedTrees[] trees;
        internal int ngroups;
        internal bool raw;

        public override double[] PredictStrength(BaseVector x)
        {
            double[] v = x.ToArray();
            double[] s = trees.Select(t => t.Score(v)).Select(z => raw ? z : 1 / (1 + Math.Exp(-z))).ToArray();
            return ngroups == 2 ? new[] {s[0], raw ? -s[0] : 1 - s[0]} : s;
        }

        protected override void WriteData(BinaryWriter w)
        {
            w.Write(ngroups);
            w.Write(raw);
            w.Write(trees.Length);
            foreach (var t in trees) t.Write(w);
        }

        protected override void ReadData(BinaryReader r)
        {
            ngroups = r.ReadInt32();
            raw = r.ReadBoolean();
            trees = Enumerable.Range(0, r.ReadInt32()).Select(_ => BoostedTrees.Read(r)).ToArray();
        }
    }
}
