// Stand-in for BaseLibS.Num.ArrayUtils: array and list helpers (sorting permutations, sub-arrays, statistics).
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Num
{
    public static class ArrayUtils
    {
        internal static int Cmp<T>(T a, T b) =>
            a is string s ? string.CompareOrdinal(s, b as string) : Comparer<T>.Default.Compare(a, b);

        // ---- index selection ----
        public static T[] SubArray<T>(this IList<T> a, IList<int> inds)
        {
            var r = new T[inds.Count];
            for (int i = 0; i < r.Length; i++) r[i] = a[inds[i]];
            return r;
        }

        public static T[] SubArray<T>(this IList<T> a, int len) => SubArray(a, 0, Math.Min(len, a.Count));

        public static T[] SubArrayFrom<T>(this IList<T> a, int start) => SubArray(a, start, a.Count);

        public static T[] SubArray<T>(this IList<T> a, int start, int end)
        {
            var r = new T[Math.Max(0, end - start)];
            for (int i = 0; i < r.Length; i++) r[i] = a[start + i];
            return r;
        }

        public static List<T> SubList<T>(this IList<T> a, IList<int> inds) => inds.Select(i => a[i]).ToList();

        public static T[] Concat<T>(this IList<T> a, IList<T> b)
        {
            var r = new T[a.Count + b.Count];
            a.CopyTo(r, 0);
            b.CopyTo(r, a.Count);
            return r;
        }

        public static T[] Concat<T>(this IList<T> a, T b) => Concat(a, new[] {b});
        public static T[] Concat<T>(this IList<T> a, IList<T> b, IList<T> c) => Concat(Concat(a, b), c);

        public static T[] Concat<T>(this T[][] arrays) => arrays.SelectMany(x => x).ToArray();

        public static T[] Concat<T>(this IList<T[]> arrays) => arrays.SelectMany(x => x).ToArray();

        public static int[] ConsecutiveInts(int n) => ConsecutiveInts(0, n);

        public static int[] ConsecutiveInts(int from, int to)
        {
            var r = new int[Math.Max(0, to - from)];
            for (int i = 0; i < r.Length; i++) r[i] = from + i;
            return r;
        }

        public static T[] FillArray<T>(T value, int n)
        {
            var r = new T[n];
            for (int i = 0; i < n; i++) r[i] = value;
            return r;
        }

        public static T[] FillArray<T>(Func<int, T> f, int n)
        {
            var r = new T[n];
            for (int i = 0; i < n; i++) r[i] = f(i);
            return r;
        }

        public static void Revert<T>(this IList<T> a)
        {
            for (int i = 0, j = a.Count - 1; i < j; i++, j--) (a[i], a[j]) = (a[j], a[i]);
        }

        public static T[] EveryNth<T>(this IList<T> a, int n)
        {
            var r = new List<T>();
            for (int i = 0; i < a.Count; i += Math.Max(1, n)) r.Add(a[i]);
            return r.ToArray();
        }

        /// <summary>Splits <paramref name="a"/> into <paramref name="n"/> contiguous parts of near-equal size.</summary>
        public static T[][] Split<T>(this IList<T> a, int n)
        {
            n = Math.Max(1, Math.Min(n, a.Count));
            var r = new T[n][];
            for (int i = 0, start = 0; i < n; i++)
            {
                int len = a.Count / n + (i < a.Count % n ? 1 : 0);
                r[i] = SubArray(a, start, start + len);
                start += len;
            }
            return r;
        }

        public static T[] Remove<T>(this IList<T> a, T value) => a.Where(x => !EqualityComparer<T>.Default.Equals(x, value)).ToArray();

        /// <summary>The elements whose positions are not in <paramref name="inds"/>.</summary>
        public static T[] Remove<T>(IList<T> a, IList<int> inds) => SubArray(a, Complement(inds, a.Count));

        public static T[] RemoveAtIndex<T>(IList<T> a, int index) => a.Where((x, i) => i != index).ToArray();

        public static int IndexOf<T>(this IList<T> a, T value) => a.IndexOf(value);

        public static int[] IndicesOf<T>(this IList<T> a, T value)
        {
            var r = new List<int>();
            for (int i = 0; i < a.Count; i++)
                if (EqualityComparer<T>.Default.Equals(a[i], value)) r.Add(i);
            return r.ToArray();
        }

        /// <summary>The indices in 0..n-1 that are not in <paramref name="inds"/>.</summary>
        public static int[] Complement(this IEnumerable<int> inds, int n)
        {
            var set = new HashSet<int>(inds);
            return Enumerable.Range(0, n).Where(i => !set.Contains(i)).ToArray();
        }

        /// <summary>Maps each value to its position in <paramref name="a"/>.</summary>
        public static Dictionary<T, int> InverseMap<T>(this IList<T> a)
        {
            var r = new Dictionary<T, int>();
            for (int i = 0; i < a.Count; i++) r[a[i]] = i;
            return r;
        }

        /// <summary>Linear index of the pair (i, j), j &lt; i, in a lower triangle stored row by row.</summary>
        public static int TriangleToLinearIndex(int i, int j) => i > j ? i * (i - 1) / 2 + j : j * (j - 1) / 2 + i;

        // ---- ordering ----
        /// <summary>Stable ascending sort permutation.</summary>
        public static int[] Order<T>(this IList<T> a) => OrderBy(a.Count, (i, j) => Cmp(a[i], a[j]));

        /// <summary>Stable ascending sort permutation by <paramref name="a"/>, ties broken by <paramref name="b"/>.</summary>
        public static int[] Order<T1, T2>(IList<T1> a, IList<T2> b) =>
            OrderBy(a.Count, (i, j) => { int c = Cmp(a[i], a[j]); return c != 0 ? c : Cmp(b[i], b[j]); });

        public static int[] Order<T1, T2, T3>(IList<T1> a, IList<T2> b, IList<T3> c) =>
            OrderBy(a.Count, (i, j) =>
            {
                int x = Cmp(a[i], a[j]);
                if (x == 0) x = Cmp(b[i], b[j]);
                return x != 0 ? x : Cmp(c[i], c[j]);
            });

        private static int[] OrderBy(int n, Func<int, int, int> cmp)
        {
            int[] o = ConsecutiveInts(n);
            Array.Sort(o, (i, j) => { int c = cmp(i, j); return c != 0 ? c : i.CompareTo(j); });
            return o;
        }

        /// <summary>Ranks starting at 0; tied values share their mean rank.</summary>
        public static double[] Rank<T>(IList<T> a)
        {
            int[] o = Order(a);
            var r = new double[a.Count];
            for (int i = 0; i < o.Length;)
            {
                int j = i;
                while (j + 1 < o.Length && Cmp(a[o[j + 1]], a[o[i]]) == 0) j++;
                for (int k = i; k <= j; k++) r[o[k]] = 0.5 * (i + j);
                i = j + 1;
            }
            return r;
        }

        /// <summary>Sorted by the default comparer, as the callers' Array.BinarySearch looks them up.</summary>
        public static T[] UniqueValues<T>(this IEnumerable<T> a)
        {
            T[] r = new HashSet<T>(a).ToArray();
            Array.Sort(r);
            return r;
        }

        public static T MostFrequentValue<T>(this IEnumerable<T> a) =>
            a.GroupBy(x => x).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, Comparer<T>.Create(Cmp)).First().Key;

        /// <summary>Indices of the <paramref name="n"/> largest values, largest first.</summary>
        public static int[] GetTopN<T>(IList<T> a, int n)
        {
            int[] o = Order(a);
            Revert(o);
            return o.Take(n).ToArray();
        }

        // ---- searching in sorted arrays ----
        /// <summary>Index of the last element &lt;= x, or -1.</summary>
        public static int FloorIndex<T>(this IList<T> a, T x)
        {
            int lo = 0, hi = a.Count;
            while (lo < hi)
            {
                int m = (lo + hi) / 2;
                if (Cmp(a[m], x) <= 0) lo = m + 1; else hi = m;
            }
            return lo - 1;
        }

        /// <summary>Index of the first element &gt;= x, or -1.</summary>
        public static int CeilIndex<T>(this IList<T> a, T x)
        {
            int lo = 0, hi = a.Count;
            while (lo < hi)
            {
                int m = (lo + hi) / 2;
                if (Cmp(a[m], x) < 0) lo = m + 1; else hi = m;
            }
            return lo == a.Count ? -1 : lo;
        }

        public static int ClosestIndex(this IList<double> a, double x) => Closest(a.Count, i => a[i], x);
        public static int ClosestIndex(this IList<float> a, double x) => Closest(a.Count, i => a[i], x);
        public static int ClosestIndex(this IList<int> a, int x) => Closest(a.Count, i => a[i], x);

        private static int Closest(int n, Func<int, double> a, double x)
        {
            if (n == 0) return -1;
            int lo = 0, hi = n;
            while (lo < hi)
            {
                int m = (lo + hi) / 2;
                if (a(m) < x) lo = m + 1; else hi = m;
            }
            if (lo == n) return n - 1;
            if (lo == 0) return 0;
            return x - a(lo - 1) <= a(lo) - x ? lo - 1 : lo;
        }

        /// <summary>Finds x in sorted <paramref name="a"/>; pos0..pos1 is the range of equal elements (both -1 if absent).</summary>
        public static bool BinarySearchWithTies<T>(this IList<T> a, T x, out int pos0, out int pos1)
        {
            pos0 = CeilIndex(a, x);
            if (pos0 < 0 || Cmp(a[pos0], x) != 0)
            {
                pos0 = pos1 = -1;
                return false;
            }
            pos1 = FloorIndex(a, x);
            return true;
        }

        // ---- extrema ----
        // A list of NaNs only has NaN as its extremum. An empty list has no minimum, and its
        // maximum is default(T), as for the empty slice map of a TIMS feature cluster.
        public static T Min<T>(this IList<T> a) => a[Math.Max(MinInd(a), 0)];
        public static T Max<T>(this IList<T> a) => a.Count == 0 ? default : a[Math.Max(MaxInd(a), 0)];

        public static int MinInd<T>(this IList<T> a)
        {
            int r = -1;
            for (int i = 0; i < a.Count; i++)
                if (!IsNaN(a[i]) && (r < 0 || Cmp(a[i], a[r]) < 0)) r = i;
            return r;
        }

        public static int MaxInd<T>(this IList<T> a)
        {
            int r = -1;
            for (int i = 0; i < a.Count; i++)
                if (!IsNaN(a[i]) && (r < 0 || Cmp(a[i], a[r]) > 0)) r = i;
            return r;
        }

        /// <summary>All indices where the maximum is reached.</summary>
        public static int[] MaxInds<T>(this IList<T> a)
        {
            int m = MaxInd(a);
            return m < 0 ? new int[0] : Enumerable.Range(0, a.Count).Where(i => Cmp(a[i], a[m]) == 0).ToArray();
        }

        public static void MinMax<T>(IList<T> a, out T min, out T max)
        {
            min = Min(a);
            max = Max(a);
        }

        private static bool IsNaN<T>(T x) => x is double d ? double.IsNaN(d) : x is float f && float.IsNaN(f);

        // ---- statistics ----
        public static double Sum(this IList<double> a)
        {
            double s = 0;
            foreach (double x in a) s += x;
            return s;
        }

        public static double Product(this IList<double> a)
        {
            double p = 1;
            foreach (double x in a) p *= x;
            return p;
        }

        public static float Sum(this IList<float> a) => (float) a.Sum(x => (double) x);
        public static int Sum(IList<int> a) => a.Sum();
        public static long Sum(IList<long> a) => a.Sum();

        public static double Mean(this IList<double> a) => a.Count == 0 ? double.NaN : Sum(a) / a.Count;
        public static double Mean(IList<float> a) => a.Count == 0 ? double.NaN : Sum(a) / a.Count;
        public static double Mean(IList<int> a) => a.Count == 0 ? double.NaN : (double) a.Sum(x => (long) x) / a.Count;

        /// <summary>Sample variance (n - 1 in the denominator).</summary>
        public static double Variance(IList<double> a)
        {
            if (a.Count < 2) return double.NaN;
            double m = Mean(a), s = 0;
            foreach (double x in a) s += (x - m) * (x - m);
            return s / (a.Count - 1);
        }

        public static double StandardDeviation(IList<double> a) => Math.Sqrt(Variance(a));

        public static double MeanAndStddev(this IList<double> a, out double stddev)
        {
            stddev = StandardDeviation(a);
            return Mean(a);
        }

        public static double Quantile(this IList<float> a, double q) => Quantile(ToDoubles(a), q);

        public static double Median(this IList<double> a) => Quantile(a, 0.5);
        public static double Median(this IList<float> a) => Quantile(a.Select(x => (double) x).ToArray(), 0.5);
        public static double Median(this IList<int> a) => Quantile(a.Select(x => (double) x).ToArray(), 0.5);

        /// <summary>Median of positive values taken in log space, returned on the linear scale.</summary>
        public static double MedianLogspace(IList<double> a)
        {
            double[] l = a.Where(x => x > 0).Select(x => Math.Log(x)).ToArray();
            return l.Length == 0 ? 0 : Math.Exp(Median(l));
        }

        /// <summary>Quantile with linear interpolation between order statistics, NaN values ignored.</summary>
        public static double Quantile(this IList<double> a, double q)
        {
            double[] s = a.Where(x => !double.IsNaN(x)).ToArray();
            if (s.Length == 0) return double.NaN;
            Array.Sort(s);
            double p = q * (s.Length - 1);
            int lo = (int) Math.Floor(p), hi = Math.Min(lo + 1, s.Length - 1);
            return s[lo] + (p - lo) * (s[hi] - s[lo]);
        }

        /// <summary>The value at which the cumulative weight first reaches half the total weight.
        /// With <paramref name="logspace"/> the positive values are compared in log space.</summary>
        public static double WeightedMedian(this IList<double> a, IList<double> w, bool logspace = false)
        {
            var inds = Enumerable.Range(0, a.Count).Where(i => !double.IsNaN(a[i]) && w[i] > 0 && (!logspace || a[i] > 0)).ToArray();
            if (inds.Length == 0) return logspace ? 0 : double.NaN;
            double[] v = inds.Select(i => logspace ? Math.Log(a[i]) : a[i]).ToArray();
            double[] ww = inds.Select(i => w[i]).ToArray();
            int[] o = Order(v);
            double total = ww.Sum(), cum = 0, result = v[o[o.Length - 1]];
            for (int k = 0; k < o.Length; k++)
            {
                cum += ww[o[k]];
                if (cum * 2 == total && k + 1 < o.Length)
                {
                    result = 0.5 * (v[o[k]] + v[o[k + 1]]);
                    break;
                }
                if (cum * 2 > total)
                {
                    result = v[o[k]];
                    break;
                }
            }
            return logspace ? Math.Exp(result) : result;
        }

        /// <summary>Pearson correlation.</summary>
        public static double Correlation(IList<double> x, IList<double> y)
        {
            double mx = Mean(x), my = Mean(y), sxy = 0, sxx = 0, syy = 0;
            for (int i = 0; i < x.Count; i++)
            {
                sxy += (x[i] - mx) * (y[i] - my);
                sxx += (x[i] - mx) * (x[i] - mx);
                syy += (y[i] - my) * (y[i] - my);
            }
            return sxy / Math.Sqrt(sxx * syy);
        }

        public static float Cosine(IList<float> x, IList<float> y) => (float) Cosine(ToDoubles(x), ToDoubles(y));

        public static double Cosine(IList<double> x, IList<double> y)
        {
            double sxy = 0, sxx = 0, syy = 0;
            for (int i = 0; i < x.Count; i++)
            {
                sxy += x[i] * y[i];
                sxx += x[i] * x[i];
                syy += y[i] * y[i];
            }
            return sxy / Math.Sqrt(sxx * syy);
        }

        /// <summary>Running mean over a window of 2*width+1 points, shrunk at the ends.</summary>
        public static double[] SmoothMean(IList<double> a, int width)
        {
            var r = new double[a.Count];
            for (int i = 0; i < a.Count; i++)
            {
                int lo = Math.Max(0, i - width), hi = Math.Min(a.Count - 1, i + width);
                double s = 0;
                for (int j = lo; j <= hi; j++) s += a[j];
                r[i] = s / (hi - lo + 1);
            }
            return r;
        }

        /// <summary>Running median over a window of 2*width+1 points, shrunk at the ends.</summary>
        public static double[] SmoothMedian(this IList<double> a, int width) =>
            Enumerable.Range(0, a.Count).Select(i => Median(SubArray(a, Math.Max(0, i - width), Math.Min(a.Count, i + width + 1)))).ToArray();

        /// <summary>Full width at half maximum of the distribution of the values, taken as that of a normal
        /// distribution with the robust spread 1.4826 * median absolute deviation.</summary>
        public static double FullWidthHalfMaximum(IList<double> a)
        {
            double m = Median(a);
            return 2 * Math.Sqrt(2 * Math.Log(2)) * 1.4826 * Median(a.Select(x => Math.Abs(x - m)).ToArray());
        }

        public static bool Or(this IList<bool> a) => a.Any(x => x);

        public static float[] SmoothMean(IList<float> a, int width) => ToFloats(SmoothMean(ToDoubles(a), width));

        // ---- equality and conversion ----
        public static bool EqualArrays<T>(this IList<T> a, IList<T> b)
        {
            if (a == null || b == null) return a == null && b == null;
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (!EqualityComparer<T>.Default.Equals(a[i], b[i])) return false;
            return true;
        }

        public static bool EqualArraysOfArrays<T>(IList<T[]> a, IList<T[]> b)
        {
            if (a == null || b == null) return a == null && b == null;
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (!EqualArrays(a[i], b[i])) return false;
            return true;
        }

        public static int GetArrayHashCode<T>(this IList<T> a)
        {
            int h = 17;
            foreach (T x in a) h = h * 31 + (x == null ? 0 : x.GetHashCode());
            return h;
        }

        public static double[] ToDoubles(this IList<float> a) => a.Select(x => (double) x).ToArray();
        public static double[] ToDoubles(this IList<int> a) => a.Select(x => (double) x).ToArray();
        public static float[] ToFloats(this IList<double> a) => a.Select(x => (float) x).ToArray();
        public static int[] ToInts(this IList<double> a) => a.Select(x => (int) x).ToArray();

        public static float[,] ToFloats(this bool[,] a)
        {
            var r = new float[a.GetLength(0), a.GetLength(1)];
            for (int i = 0; i < a.GetLength(0); i++)
                for (int j = 0; j < a.GetLength(1); j++) r[i, j] = a[i, j] ? 1 : 0;
            return r;
        }
    }
}
