// Stand-in for BaseLibS.Num.CubicSpline: interpolating cubic spline with given end slopes, linear beyond the ends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BaseLibS.Num
{
    [Serializable]
    public class CubicSpline
    {
        public double[] x, y;
        public double yp1, ypn;
        private double[] y2;

        public int Length => x.Length;

        /// <summary>The constant function <paramref name="value"/>.</summary>
        public CubicSpline(double value)
        {
            x = new[] {0.0};
            y = new[] {value};
            y2 = new[] {0.0};
        }

        /// <summary>Spline through the points (sorted by x) with first derivatives <paramref name="yp1"/> and
        /// <paramref name="ypn"/> at the ends; an end slope of 1e30 or more gives a natural end.</summary>
        public CubicSpline(IList<double> x, IList<double> y, double yp1, double ypn)
        {
            int[] o = ArrayUtils.Order(x);
            this.x = x.SubArray(o);
            this.y = y.SubArray(o);
            this.yp1 = yp1;
            this.ypn = ypn;
            CalcSpline();
        }

        /// <summary>Computes the second derivatives at the knots from the knots and end slopes.</summary>
        public void CalcSpline()
        {
            double[] xs = x, ys = y;
            int n = xs.Length;
            y2 = new double[n];
            if (n < 3) return;
            var u = new double[n];
            if (yp1 < 0.99e30)
            {
                y2[0] = -0.5;
                u[0] = 3 / (xs[1] - xs[0]) * ((ys[1] - ys[0]) / (xs[1] - xs[0]) - yp1);
            }
            for (int i = 1; i < n - 1; i++)
            {
                double sig = (xs[i] - xs[i - 1]) / (xs[i + 1] - xs[i - 1]);
                double p = sig * y2[i - 1] + 2;
                y2[i] = (sig - 1) / p;
                u[i] = (ys[i + 1] - ys[i]) / (xs[i + 1] - xs[i]) - (ys[i] - ys[i - 1]) / (xs[i] - xs[i - 1]);
                u[i] = (6 * u[i] / (xs[i + 1] - xs[i - 1]) - sig * u[i - 1]) / p;
            }
            double qn = 0, un = 0;
            if (ypn < 0.99e30)
            {
                qn = 0.5;
                un = 3 / (xs[n - 1] - xs[n - 2]) * (ypn - (ys[n - 1] - ys[n - 2]) / (xs[n - 1] - xs[n - 2]));
            }
            y2[n - 1] = (un - qn * u[n - 2]) / (qn * y2[n - 2] + 1);
            for (int k = n - 2; k >= 0; k--) y2[k] = y2[k] * y2[k + 1] + u[k];
        }

        public CubicSpline(BinaryReader reader)
        {
            int n = reader.ReadInt32();
            double[] Read() => Enumerable.Range(0, n).Select(_ => reader.ReadDouble()).ToArray();
            x = Read();
            y = Read();
            y2 = Read();
            yp1 = reader.ReadDouble();
            ypn = reader.ReadDouble();
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(x.Length);
            foreach (double d in x.Concat(y).Concat(y2)) writer.Write(d);
            writer.Write(yp1);
            writer.Write(ypn);
        }

        public double Interpolate(double v)
        {
            int n = x.Length;
            if (n == 0) return double.NaN;
            if (n == 1) return y[0];
            if (v < x[0]) return y[0] + (v - x[0]) * Slope(0);
            if (v > x[n - 1]) return y[n - 1] + (v - x[n - 1]) * Slope(n - 2, true);
            int lo = Math.Max(0, Math.Min(ArrayUtils.FloorIndex(x, v), n - 2)), hi = lo + 1;
            double h = x[hi] - x[lo];
            if (h == 0) return y[lo];
            double a = (x[hi] - v) / h, b = (v - x[lo]) / h;
            return a * y[lo] + b * y[hi] + ((a * a * a - a) * y2[lo] + (b * b * b - b) * y2[hi]) * h * h / 6;
        }

        /// <summary>First derivative of the spline at the left (or right) end of segment lo.</summary>
        private double Slope(int lo, bool right = false)
        {
            double h = x[lo + 1] - x[lo];
            if (h == 0) return 0;
            double d = (y[lo + 1] - y[lo]) / h;
            return right ? d + h * (y2[lo] + 2 * y2[lo + 1]) / 6 : d - h * (2 * y2[lo] + y2[lo + 1]) / 6;
        }
    }
}
