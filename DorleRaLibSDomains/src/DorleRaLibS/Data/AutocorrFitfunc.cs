using System;
using System.IO;
using BaseLibS.Util;

namespace DorleRaLibS.Data {
    /// <summary>
    /// The factor by which estimated mass errors are scaled to match the scatter seen between
    /// charge pairs, as a function of the estimated error: linear between knots, constant beyond
    /// the outer ones. A single value makes it constant.
    /// </summary>
    public class AutocorrFitfunc {
        private readonly double[] xs;
        private readonly double[] ys;

        public AutocorrFitfunc(double value) : this(new[] {0.0}, new[] {value}) { }

        public AutocorrFitfunc(double[] xs, double[] ys) {
            if (xs.Length != ys.Length || xs.Length == 0) {
                throw new ArgumentException("Knots and values must be given in equal, non-zero numbers.");
            }
            this.xs = (double[]) xs.Clone();
            this.ys = (double[]) ys.Clone();
        }

        public AutocorrFitfunc(BinaryReader reader) {
            xs = FileUtils.ReadDoubleArray(reader);
            ys = FileUtils.ReadDoubleArray(reader);
        }

        public void Write(BinaryWriter writer) {
            FileUtils.Write(xs, writer);
            FileUtils.Write(ys, writer);
        }

        public double Interpolate(double x) {
            int n = xs.Length;
            if (n == 1 || x <= xs[0]) {
                return ys[0];
            }
            if (x >= xs[n - 1]) {
                return ys[n - 1];
            }
            int i = 0;
            while (xs[i + 1] < x) {
                i++;
            }
            double dx = xs[i + 1] - xs[i];
            return dx == 0 ? ys[i] : ys[i] + (ys[i + 1] - ys[i]) * (x - xs[i]) / dx;
        }
    }
}
