using System;

namespace Utils.Num
{
	/// <summary>
	/// A function with its derivative at x.
	/// </summary>
	public delegate void RtsaveFunc(double x, out double y, out double dy);

	public static class NumericalRecipes
	{
		/// <summary>
		/// The root of func between x1 and x2 to within xacc, by Newton steps that fall back to
		/// bisection when they leave the bracket or converge too slowly. Throws when the values at
		/// x1 and x2 have the same sign or after 100 steps.
		/// </summary>
		public static double Rtsafe(RtsaveFunc func, double x1, double x2, double xacc)
		{
			func(x1, out var fl, out _);
			func(x2, out var fh, out _);
			if (fl > 0 && fh > 0 || fl < 0 && fh < 0) throw new ArgumentException("Root must be bracketed.");
			if (fl == 0) return x1;
			if (fh == 0) return x2;
			double xl = x1, xh = x2;
			if (fl > 0)
			{
				xl = x2;
				xh = x1;
			}
			var rts = 0.5 * (x1 + x2);
			var dxold = Math.Abs(x2 - x1);
			var dx = dxold;
			func(rts, out var f, out var df);
			for (var j = 0; j < 100; j++)
			{
				if (((rts - xh) * df - f) * ((rts - xl) * df - f) > 0 || Math.Abs(2 * f) > Math.Abs(dxold * df))
				{
					dxold = dx;
					dx = 0.5 * (xh - xl);
					rts = xl + dx;
				}
				else
				{
					dxold = dx;
					dx = f / df;
					rts -= dx;
				}
				if (Math.Abs(dx) < xacc) return rts;
				func(rts, out f, out df);
				if (f < 0) xl = rts;
				else xh = rts;
			}
			throw new ArithmeticException("Maximum number of iterations exceeded.");
		}

		/// <summary>
		/// Savitzky-Golay filter: at each point a polynomial of order m is fitted by least squares
		/// to nl points on the left and nr on the right, and its derivative of order ld (0 for the
		/// smoothed value) is taken. Points outside the data count as 0.
		/// </summary>
		public static void Sgfilter(double[] data, out double[] result, int nl, int nr, int ld, int m)
		{
			// Normal equations of the fit; the coefficients of the ld-th derivative at 0 are
			// ld! times the ld-th row of their inverse applied to the powers of each offset.
			var a = new double[m + 1, m + 1];
			for (var i = 0; i <= m; i++)
			{
				for (var j = 0; j <= m; j++)
				{
					for (var k = -nl; k <= nr; k++) a[i, j] += Math.Pow(k, i + j);
				}
			}
			var e = new double[m + 1];
			e[ld] = 1;
			var b = NumUtil.SolveLinearEquation(a, e);
			var fact = 1.0;
			for (var i = 2; i <= ld; i++) fact *= i;
			var c = new double[nl + nr + 1];
			for (var k = -nl; k <= nr; k++)
			{
				for (var j = 0; j <= m; j++) c[k + nl] += b[j] * Math.Pow(k, j) * fact;
			}
			result = new double[data.Length];
			for (var i = 0; i < data.Length; i++)
			{
				for (var k = -nl; k <= nr; k++)
				{
					if (i + k >= 0 && i + k < data.Length) result[i] += c[k + nl] * data[i + k];
				}
			}
		}
	}
}
