// Stand-in for NumPluginBase.Regression.KnnRegression: k-nearest-neighbour regression (Euclidean distance).
using System.IO;
using System.Linq;
using BaseLibS.Api;
using BaseLibS.Num;
using BaseLibS.Num.Vector;
using BaseLibS.Param;
using NumPluginBase.Distance;

namespace NumPluginBase.Regression
{
    public class KnnRegression : RegressionMethod
    {
        public override Parameters Parameters => new Parameters(new IntParam("Number of neighbours", 5));

        public override RegressionModel Train(BaseVector[] x, double[] y, Parameters param, int nthreads) =>
            new KnnRegressionModel(x.Select(v => v.ToArray()).ToArray(), (double[]) y.Clone(), param.GetParam<int>("Number of neighbours").Value);
    }

    /// <summary>Predicts the mean target of the k training points closest to the query.</summary>
    public class KnnRegressionModel : RegressionModel
    {
        private double[][] x;
        private double[] y;
        private int k;

        public KnnRegressionModel() { }

        public KnnRegressionModel(double[][] x, double[] y, int k)
        {
            this.x = x;
            this.y = y;
            this.k = k;
        }

        public override double Predict(BaseVector v)
        {
            double[] q = v.ToArray();
            var dist = new EuclideanDistance();
            double[] d = x.Select(p => dist.Get(p, q)).ToArray();
            return ArrayUtils.Order(d).Take(k).Average(i => y[i]);
        }

        protected override void WriteData(BinaryWriter w)
        {
            w.Write(k);
            w.Write(x.Length);
            for (int i = 0; i < x.Length; i++)
            {
                w.Write(y[i]);
                w.Write(x[i].Length);
                foreach (double d in x[i]) w.Write(d);
            }
        }

        protected override void ReadData(BinaryReader r)
        {
            k = r.ReadInt32();
            int n = r.ReadInt32();
            x = new double[n][];
            y = new double[n];
            for (int i = 0; i < n; i++)
            {
                y[i] = r.ReadDouble();
                x[i] = new double[r.ReadInt32()];
                for (int j = 0; j < x[i].Length; j++) x[i][j] = r.ReadDouble();
            }
        }
    }
}
