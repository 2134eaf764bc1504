using System;
using System.Collections.Generic;
using BaseLibS.Num;

namespace DorleRaLibS.Matching
{
    /// <summary>
    /// The model value of data point index for the parameters a, with its derivatives by each
    /// parameter.
    /// </summary>
    public delegate double FitFunction(int index, double[] a, out double[] dyda);

    public static class RecalibrationFit
    {
        /// <summary>
        /// Levenberg-Marquardt least-squares fit of the data z[i] by func(i, a). a holds the start
        /// values and receives the fitted parameters; at most maxCount steps are taken, and the fit
        /// stops earlier when a step lowers the squared error by less than a billionth, or not at all.
        /// </summary>
        public static void FitNonlin(IList<double> z, double[] a, FitFunction func, int maxCount)
        {
            int n = z.Count, ma = a.Length;
            double chi2 = Chi2(z, a, func);
            double lambda = 0.001;
            for (int iter = 0; iter < maxCount; iter++)
            {
                double[,] alpha = new double[ma, ma];
                double[,] beta = new double[ma, 1];
                for (int i = 0; i < n; i++)
                {
                    double r = z[i] - func(i, a, out double[] dyda);
                    for (int j = 0; j < ma; j++)
                    {
                        beta[j, 0] += r * dyda[j];
                        for (int k = 0; k < ma; k++)
                        {
                            alpha[j, k] += dyda[j] * dyda[k];
                        }
                    }
                }
                bool improved = false, converged = false;
                while (!improved && lambda < 1e10)
                {
                    double[,] cov = (double[,])alpha.Clone();
                    double[,] da = (double[,])beta.Clone();
                    for (int j = 0; j < ma; j++)
                    {
                        cov[j, j] = alpha[j, j] * (1 + lambda) + 1e-300;
                    }
                    double[] trial = new double[ma];
                    try
                    {
                        NumUtils.Gaussj(cov, ma, da, 1);
                        for (int j = 0; j < ma; j++)
                        {
                            trial[j] = a[j] + da[j, 0];
                        }
                    }
                    catch (Exception)
                    {
                        lambda *= 10;
                        continue;
                    }
                    double c = Chi2(z, trial, func);
                    if (c < chi2)
                    {
                        converged = chi2 - c <= 1e-9 * chi2;
                        Array.Copy(trial, a, ma);
                        chi2 = c;
                        lambda *= 0.1;
                        improved = true;
                    }
                    else
                    {
                        lambda *= 10;
                    }
                }
                if (!improved || converged)
                {
                    return;
                }
            }
        }

        private static double Chi2(IList<double> z, double[] a, FitFunction func)
        {
            double sum = 0;
            for (int i = 0; i < z.Count; i++)
            {
                double r = z[i] - func(i, a, out _);
                sum += r * r;
            }
            return sum;
        }
    }
}
