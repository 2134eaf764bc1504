// Stand-in for BaseLibS.Num.Test.PearsonCorrelationTest: significance of a Pearson correlation via Student's t.
namespace BaseLibS.Num.Test
{
    public static class PearsonCorrelationTest
    {
        /// <summary>Two-sided p-value of correlation <paramref name="r"/> over <paramref name="n"/> pairs:
        /// t = r sqrt(df / (1 - r^2)) with df = n - 2.</summary>
        public static void Test(double r, int n, out double pval, out double tval, out double df)
        {
            df = n - 2;
            tval = r * System.Math.Sqrt(df / System.Math.Max(1e-300, 1 - r * r));
            pval = df > 0 ? SpecialFunctions.IncompleteBeta(0.5 * df, 0.5, df / (df + tval * tval)) : double.NaN;
        }
    }

    internal static class SpecialFunctions
    {
        /// <summary>Regularized incomplete beta function I_x(a, b) by its continued fraction.</summary>
        internal static double IncompleteBeta(double a, double b, double x)
        {
            if (x <= 0) return 0;
            if (x >= 1) return 1;
            double bt = System.Math.Exp(LogGamma(a + b) - LogGamma(a) - LogGamma(b) + a * System.Math.Log(x) + b * System.Math.Log(1 - x));
            return x < (a + 1) / (a + b + 2) ? bt * Cf(a, b, x) / a : 1 - bt * Cf(b, a, 1 - x) / b;
        }

        private static double Cf(double a, double b, double x)
        {
            const double tiny = 1e-300;
            double c = 1, d = 1 - (a + b) * x / (a + 1);
            d = 1 / (System.Math.Abs(d) < tiny ? tiny : d);
            double h = d;
            for (int m = 1; m <= 300; m++)
            {
                for (int k = 0; k < 2; k++)
                {
                    double aa = k == 0 ? m * (b - m) * x / ((a + 2 * m - 1) * (a + 2 * m)) : -(a + m) * (a + b + m) * x / ((a + 2 * m) * (a + 2 * m + 1));
                    d = 1 + aa * d;
                    d = 1 / (System.Math.Abs(d) < tiny ? tiny : d);
                    c = 1 + aa / c;
                    if (System.Math.Abs(c) < tiny) c = tiny;
                    double del = c * d;
                    h *= del;
                    if (k == 1 && System.Math.Abs(del - 1) < 1e-14) return h;
                }
            }
            return h;
        }

        /// <summary>Lanczos approximation of ln Gamma(x), x &gt; 0.</summary>
        internal static double LogGamma(double x)
        {
            double[] g = {76.18009172947146, -86.50532032941677, 24.01409824083091, -1.231739572450155, 0.1208650973866179e-2, -0.5395239384953e-5};
            double y = x, tmp = x + 5.5, ser = 1.000000000190015;
            tmp -= (x + 0.5) * System.Math.Log(tmp);
            foreach (double c in g) ser += c / ++y;
            return -tmp + System.Math.Log(2.5066282746310005 * ser / x);
        }
    }
}
