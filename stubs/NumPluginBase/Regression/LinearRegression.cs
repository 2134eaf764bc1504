// Stand-in for NumPluginBase.Regression.LinearRegression: ordinary least squares with an intercept.
using System.IO;
using System.Linq;
using BaseLibS.Api;
using BaseLibS.Num;
using BaseLibS.Num.Vector;
using BaseLibS.Param;

namespace NumPluginBase.Regression
{
    public class LinearRegression : RegressionMethod
    {
        public override Parameters Parameters => new Parameters();

        public override RegressionModel Train(BaseVector[] x, double[] y, Parameters param, int nthreads)
        {
            int p = x.Length == 0 ? 0 : x[0].Length;
            var a = new double[p + 1, p + 1];
            var b = new double[p + 1, 1];
            foreach (var (v, t) in x.Select((v, i) => (v.ToArray().Concat(new[] {1.0}).ToArray(), y[i])))
            {
                for (int j = 0; j <= p; j++)
                {
                    b[j, 0] += v[j] * t;
                    for (int k = 0; k <= p; k++) a[j, k] += v[j] * v[k];
                }
            }
            // A tiny ridge keeps collinear features solvable.
            for (int j = 0; j < p; j++) a[j, j] += 1e-9;
            NumUtils.Gaussj(a, p + 1, b, 1);
            return new LinearRegressionModel(Enumerable.Range(0, p + 1).Select(j => b[j, 0]).ToArray());
        }
    }

    public class LinearRegressionModel : RegressionModel
    {
        private double[] coef;
        public LinearRegressionModel() { }
        public LinearRegressionModel(double[] coef) => this.coef = coef;

        public override double Predict(BaseVector x)
        {
            double s = coef[coef.Length - 1];
            for (int j = 0; j < coef.Length - 1; j++) s += coef[j] * x[j];
            return s;
        }

        protected override void WriteData(BinaryWriter w)
        {
            w.Write(coef.Length);
            foreach (double c in coef) w.Write(c);
        }

        protected override void ReadData(BinaryReader r) => coef = Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadDouble()).ToArray();
    }
}
