// Stand-in for NumPluginBase.NNRegression: a fully connected network with one tanh hidden layer, trained by Adam.
using System;
using System.IO;
using System.Linq;
using BaseLibS.Api;
using BaseLibS.Num.Vector;
using BaseLibS.Param;

namespace NumPluginBase
{
    public class NNRegression : RegressionMethod
    {
        public override Parameters Parameters =>
            new Parameters(new IntParam("Hidden nodes", 32), new IntParam("Epochs", 300), new DoubleParam("Learning rate", 0.01));

        public override RegressionModel Train(BaseVector[] x, double[] y, Parameters param, int nthreads)
        {
            double[][] xs = x.Select(v => v.ToArray()).ToArray();
            int n = xs.Length, p = n == 0 ? 0 : xs[0].Length, h = param.GetParam<int>("Hidden nodes").Value;
            var m = new NNRegressionModel(p, h, new Random(7));
            // Inputs and target are standardized; the model keeps the scaling.
            for (int j = 0; j < p; j++)
            {
                m.mean[j] = xs.Average(r => r[j]);
                double sd = Math.Sqrt(xs.Average(r => (r[j] - m.mean[j]) * (r[j] - m.mean[j])));
                m.scale[j] = sd > 0 ? 1 / sd : 1;
            }
            m.yMean = y.Average();
            double ysd = Math.Sqrt(y.Average(t => (t - m.yMean) * (t - m.yMean)));
            m.ySd = ysd > 0 ? ysd : 1;
            double[][] z = xs.Select(m.Scale).ToArray();
            double[] w = m.Weights;
            var mom = new double[w.Length];
            var vel = new double[w.Length];
            double lr = param.GetParam<double>("Learning rate").Value;
            int epochs = param.GetParam<int>("Epochs").Value;
            for (int t = 1; t <= epochs; t++)
            {
                var grad = new double[w.Length];
                for (int i = 0; i < n; i++) m.Backprop(z[i], (y[i] - m.yMean) / m.ySd, grad, 1.0 / n);
                for (int k = 0; k < w.Length; k++)
                {
                    mom[k] = 0.9 * mom[k] + 0.1 * grad[k];
                    vel[k] = 0.999 * vel[k] + 0.001 * grad[k] * grad[k];
                    w[k] -= lr * (mom[k] / (1 - Math.Pow(0.9, t))) / (Math.Sqrt(vel[k] / (1 - Math.Pow(0.999, t))) + 1e-8);
                }
            }
            return m;
        }
    }

    public class NNRegressionModel : RegressionModel
    {
        private int p, h;
        internal double[] mean, scale;
        internal double yMean, ySd;

        /// <summary>Hidden weights (h x p), hidden biases (h), output weights (h), output bias.</summary>
        internal double[] Weights;

        public NNRegressionModel() { }

        internal NNRegressionModel(int p, int h, Random rand)
        {
            this.p = p;
            this.h = h;
            mean = new double[p];
            scale = new double[p];
            Weights = Enumerable.Range(0, h * p + 2 * h + 1).Select(_ => (rand.NextDouble() - 0.5) * 2 / Math.Sqrt(p + 1)).ToArray();
        }

        internal double[] Scale(double[] x) => x.Select((v, j) => (v - mean[j]) * scale[j]).ToArray();

        private double Forward(double[] z, double[] hidden)
        {
            double o = Weights[h * p + 2 * h];
            for (int k = 0; k < h; k++)
            {
                double s = Weights[h * p + k];
                for (int j = 0; j < p; j++) s += Weights[k * p + j] * z[j];
                hidden[k] = Math.Tanh(s);
                o += Weights[h * p + h + k] * hidden[k];
            }
            return o;
        }

        /// <summary>Adds the gradient of weight * (output - target)^2 / 2 to <paramref name="grad"/>.</summary>
        internal void Backprop(double[] z, double target, double[] grad, double weight)
        {
            var hidden = new double[h];
            double err = (Forward(z, hidden) - target) * weight;
            grad[h * p + 2 * h] += err;
            for (int k = 0; k < h; k++)
            {
                grad[h * p + h + k] += err * hidden[k];
                double dh = err * Weights[h * p + h + k] * (1 - hidden[k] * hidden[k]);
                grad[h * p + k] += dh;
                for (int j = 0; j < p; j++) grad[k * p + j] += dh * z[j];
            }
        }

        public override double Predict(BaseVector x) => yMean + ySd * Forward(Scale(x.ToArray()), new double[h]);

        protected override void WriteData(BinaryWriter w)
        {
            w.Write(p);
            w.Write(h);
            w.Write(yMean);
            w.Write(ySd);
            foreach (double d in mean.Concat(scale).Concat(Weights)) w.Write(d);
        }

        protected override void ReadData(BinaryReader r)
        {
            p = r.ReadInt32();
            h = r.ReadInt32();
            yMean = r.ReadDouble();
            ySd = r.ReadDouble();
            mean = Enumerable.Range(0, p).Select(_ => r.ReadDouble()).ToArray();
            scale = Enumerable.Range(0, p).Select(_ => r.ReadDouble()).ToArray();
            Weights = Enumerable.Range(0, h * p + 2 * h + 1).Select(_ => r.ReadDouble()).ToArray();
        }
    }
}
