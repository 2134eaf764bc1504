using System;
using System.Collections.Generic;

namespace Utils.Num
{
	public static class NumUtil
	{
		/// <summary>
		/// Consecutive pieces of at most size elements; e.g. 5 elements by 2 give pieces of 2, 2 and 1.
		/// </summary>
		public static T[][] Cut<T>(T[] array, int size)
		{
			var result = new T[(array.Length + size - 1) / size][];
			for (var i = 0; i < result.Length; i++)
			{
				result[i] = new T[Math.Min(size, array.Length - i * size)];
				Array.Copy(array, i * size, result[i], 0, result[i].Length);
			}
			return result;
		}

		/// <summary>
		/// Indices of the entries that are finite numbers.
		/// </summary>
		public static int[] ValidEntries(IList<double> values)
		{
			var result = new List<int>();
			for (var i = 0; i < values.Count; i++)
			{
				if (!double.IsNaN(values[i]) && !double.IsInfinity(values[i])) result.Add(i);
			}
			return result.ToArray();
		}

		/// <summary>
		/// Solves a x = b by Gaussian elimination with partial pivoting; a singular matrix gives
		/// non-finite entries.
		/// </summary>
		public static double[] SolveLinearEquation(double[,] a, double[] b)
		{
			var n = b.Length;
			var m = (double[,]) a.Clone();
			var x = (double[]) b.Clone();
			for (var c = 0; c < n; c++)
			{
				var p = c;
				for (var r = c + 1; r < n; r++)
				{
					if (Math.Abs(m[r, c]) > Math.Abs(m[p, c])) p = r;
				}
				for (var j = 0; j < n; j++)
				{
					(m[c, j], m[p, j]) = (m[p, j], m[c, j]);
				}
				(x[c], x[p]) = (x[p], x[c]);
				for (var r = c + 1; r < n; r++)
				{
					var f = m[r, c] / m[c, c];
					for (var j = c; j < n; j++) m[r, j] -= f * m[c, j];
					x[r] -= f * x[c];
				}
			}
			for (var r = n - 1; r >= 0; r--)
			{
				for (var j = r + 1; j < n; j++) x[r] -= m[r, j] * x[j];
				x[r] /= m[r, r];
			}
			return x;
		}
	}
}
