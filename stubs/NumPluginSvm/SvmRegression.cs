// Stand-in for NumPluginSvm.SvmRegression: epsilon support vector regression solved by dual coordinate descent.
using System;
using System.IO;
using System.Linq;
using BaseLibS.Api;
using BaseLibS.Num.Vector;
using BaseLibS.Param;

namespace NumPluginSvm
{
    public class SvmRegression : RegressionMethod
    {
        /// <summary>"Kernel": 0 linear, 1 rbf (Sigma), 2 polynomial (Degree, Gamma, Offset), 3 sigmoid (Gamma, Offset).</summary>
        public override Parameters Parameters => new Parameters(
            new SingleChoiceWithSubParams("Kernel", 1)
            {
                Values = new[] {"linear", "rbf", "polynomial", "sigmoid"},
                SubParams = new[]
                {
                    new Parameters(), new Parameters(new DoubleParam("Sigma", 1)),
                    new Parameters(new DoubleParam("Degree", 3), new DoubleParam("Gamma", 0.01), new DoubleParam("Offset", 0)),
                    new Parameters(new DoubleParam("Gamma", 0.01), new DoubleParam("Offset", 0))
                }
            },
            new DoubleParam("C", 10), new DoubleParam("Epsilon", 0.1));

        public override RegressionModel Train(BaseVector[] x, double[] y, Parameters param, int nthreads)
        {
            var kp = param.GetParamWithSubParams<int>("Kernel");
            Parameters sub = kp.GetSubParameters();
            double Get(string name, double dflt) => sub?.FindParameter(name) is Parameter<double> p ? p.Value : dflt;
            var m = new SvmRegressionModel
            {
                kernel = kp.Value, sigma = Get("Sigma", 1), degree = Get("Degree", 3), gamma = Get("Gamma", 0.01),
                offset = Get("Offset", 0), sv = x.Select(v => v.ToArray()).ToArray()
            };
            double c = param.GetParam<double>("C").Value;
            double eps = param.FindParameter("Epsilon") is Parameter<double> pe ? pe.Value : 0.1;
            int n = m.sv.Length;
            // Dual of epsilon-SVR without a separate bias (a constant 1 is added to the kernel instead):
            // minimize b'Kb/2 - y'b + eps|b|_1 with -C <= b_i <= C, one coordinate at a time.
            var beta = new double[n];
            var g = new double[n]; // g = K beta
            double[] diag = m.sv.Select(v => m.K(v, v)).ToArray();
            for (int epoch = 0; epoch < 1000; epoch++)
            {
                double maxChange = 0;
                for (int i = 0; i < n; i++)
                {
                    double r = y[i] - (g[i] - diag[i] * beta[i]);
                    double b = Math.Sign(r) * Math.Max(0, Math.Abs(r) - eps) / diag[i];
                    b = Math.Max(-c, Math.Min(c, b));
                    double delta = b - beta[i];
                    if (delta == 0) continue;
                    beta[i] = b;
                    for (int j = 0; j < n; j++) g[j] += delta * m.K(m.sv[i], m.sv[j]);
                    maxChange = Math.Max(maxChange, Math.Abs(delta) * diag[i]);
                }
                if (maxChange < 1e-6) break;
            }
            int[] keep = Enumerable.Range(0, n).Where(i => beta[i] != 0).ToArray();
            m.sv = keep.Select(i => m.sv[i]).ToArray();
            m.coef = keep.Select(i => beta[i]).ToArray();
            return m;
        }
    }

    public class SvmRegressionModel : RegressionModel
    {
        internal int kernel;
        internal double sigma, degree, gamma, offset;
        internal double[][] sv;
        internal double[] coef;

        internal double K(double[] a, double[] b)
        {
            double dot = 0, d2 = 0;
            for (int i = 0; i < a.Length; i++)
            {
                dot += a[i] * b[i];
                d2 += (a[i] - b[i]) * (a[i] - b[i]);
            }
            double k = kernel == 0 ? dot
                : kernel == 1 ? Math.Exp(-d2 / (2 * sigma * sigma))
                : kernel == 2 ? Math.Pow(gamma * dot + offset, degree)
                : Math.Tanh(gamma * dot + offset);
            return k + 1;
        }

        public override double Predict(BaseVector x)
        {
            double[] v = x.ToArray();
            double s = 0;
            for (int i = 0; i < sv.Length; i++) s += coef[i] * K(sv[i], v);
            return s;
        }

        protected override void WriteData(BinaryWriter w)
        {
            w.Write(kernel);
            foreach (double d in new[] {sigma, degree, gamma, offset}) w.Write(d);
            w.Write(sv.Length);
            w.Write(sv.Length == 0 ? 0 : sv[0].Length);
            for (int i = 0; i < sv.Length; i++)
            {
                w.Write(coef[i]);
                foreach (double d in sv[i]) w.Write(d);
            }
        }

        protected override void ReadData(BinaryReader r)
        {
            kernel = r.ReadInt32();
            sigma = r.ReadDouble();
            degree = r.ReadDouble();
            gamma = r.ReadDouble();
            offset = r.ReadDouble();
            int n = r.ReadInt32(), p = r.ReadInt32();
            sv = new double[n][];
            coef = new double[n];
            for (int i = 0; i < n; i++)
            {
                coef[i] = r.ReadDouble();
                sv[i] = Enumerable.Range(0, p).Select(_ => r.ReadDouble()).ToArray();
            }
        }
    }
}
