// Stand-in for BaseLibS.Num.LinearInterpolator: piecewise linear function through sorted points, extrapolated by the end slopes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BaseLibS.Num
{
    [Serializable]
    public class LinearInterpolator : IDisposable
    {
        private double[] xs, ys;
        private bool flat;

        public double[] xvals => xs;
        public double MinX => xs[0];
        public double MaxX => xs[xs.Length - 1];

        /// <summary>The constant function <paramref name="value"/>.</summary>
        public LinearInterpolator(double value)
        {
            xs = new[] {0.0};
            ys = new[] {value};
        }

        /// <summary>Points are sorted by x; at least one is needed.</summary>
        public LinearInterpolator(IList<double> x, IList<double> y)
        {
            int[] o = ArrayUtils.Order(x);
            xs = x.SubArray(o);
            ys = y.SubArray(o);
        }

        public LinearInterpolator(BinaryReader reader)
        {
            int n = reader.ReadInt32();
            xs = Enumerable.Range(0, n).Select(_ => reader.ReadDouble()).ToArray();
            ys = Enumerable.Range(0, n).Select(_ => reader.ReadDouble()).ToArray();
            flat = reader.ReadBoolean();
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(xs.Length);
            foreach (double d in xs.Concat(ys)) writer.Write(d);
            writer.Write(flat);
        }

        /// <summary>From now on the function stays constant beyond the outermost points.</summary>
        public void FlattenEnds() => flat = true;

        public void AddConstant(double c)
        {
            for (int i = 0; i < ys.Length; i++) ys[i] += c;
        }

        /// <summary>The negated function.</summary>
        public LinearInterpolator Minus() => new LinearInterpolator(xs, ys.Select(y => -y).ToArray()) {flat = flat};

        /// <summary>The shape moved to <paramref name="center"/>, stretched by <paramref name="width"/> along x and by
        /// <paramref name="height"/> along y.</summary>
        public LinearInterpolator Scale(double center, double width, double height) =>
            new LinearInterpolator(xs.Select(x => center + x * width).ToArray(), ys.Select(y => y * height).ToArray()) {flat = flat};

        /// <summary>A natural cubic spline through the same points.</summary>
        public CubicSpline ToSpline() => new CubicSpline(xs, ys, 1e30, 1e30);

        public void Dispose()
        {
            xs = new double[0];
            ys = new double[0];
        }

        public double Get(double x)
        {
            int n = xs.Length;
            if (n == 0) return double.NaN;
            if (n == 1 || flat && (x <= xs[0] || x >= xs[n - 1])) return x <= xs[0] ? ys[0] : ys[n - 1];
            int i = Math.Max(0, Math.Min(n - 2, ArrayUtils.FloorIndex(xs, x)));
            double dx = xs[i + 1] - xs[i];
            return dx == 0 ? ys[i] : ys[i] + (ys[i + 1] - ys[i]) * (x - xs[i]) / dx;
        }

        /// <summary>The value at x, with the slope there in <paramref name="dydx"/> (0 where the function is flat).</summary>
        public double Get(double x, out double dydx)
        {
            int n = xs.Length;
            dydx = 0;
            if (n < 2 || flat && (x <= xs[0] || x >= xs[n - 1])) return Get(x);
            int i = Math.Max(0, Math.Min(n - 2, ArrayUtils.FloorIndex(xs, x)));
            double dx = xs[i + 1] - xs[i];
            dydx = dx == 0 ? 0 : (ys[i + 1] - ys[i]) / dx;
            return Get(x);
        }
    }
}
