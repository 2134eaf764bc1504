/*
 * Holds per-element lookup tables of feature column names and indices, and computes peak-shape
 * statistics from a spectrum. The sulfur, oxygen and hydrogen tables give the tab-separated header
 * columns, the column index of each named feature, and which features apply to each element. Each
 * index map lines up with the column order of the matching header string. FeatureCalc finds a
 * centroid mass near the most intense point of an index range. It then computes spread, skewness
 * and kurtosis about a given center mass over the whole spectrum, plus a mass deficit and an
 * intensity ratio.
 */
using BaseLibS.Param;
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Num;

namespace MsLib.Peaks
{
    public static class ElementSpecificFeatures
    {
        /// <summary>
        /// Each value is one header line with a tab after every column, including the last, so
        /// splitting on tab gives an extra empty last field. Column positions match the element's
        /// feature2Index map: sulfur has 21 columns (0 to 20), oxygen 26 (0 to 25) and hydrogen 6
        /// (0 to 5).
        /// </summary>
        public static readonly Dictionary<string, string> element2IndependentFeatureHeader = new Dictionary<string, string>()
        {
            {
                "S",
                "sequence\t" +
                "atomic composition\t" +
                "charge\t" +
                "scan number\t" +
                "mass center pm\t" +
                "stddev pm\t" +
                "height pm\t" +
                "skewness pm\t" +
                "kurtosis pm\t" +
                "mass center pm+2\t" +
                "stddev pm+2\t" +
                "height pm+2\t" +
                "skewness pm+2\t" +
                "kurtosis pm+2\t" +
                "D mass center pmpm+2\t" +
                "D stddev pmpm+2\t" +
                "D height pmpm+2\t" +
                "D skewness pmpm+2\t" +
                "D kurtosis pmpm+2\t" +
                "MDF\t" +
                "X+2/X+1\t"},
            {
                "O",
                "sequence\t" +
                "atomic composition\t" +
                "charge\t" +
                "scan number\t" +
                "mass center pm\t" +
                "stddev pm\t" +
                "height pm\t" +
                "skewness pm\t" +
                "kurtosis pm\t" +
                "mass center pm+1\t" +
                "stddev pm+1\t" +
                "D height pmpm+1\t" +
                "D skewness pmpm+1\t" +
                "D kurtosis pmpm+1\t" +
                "mass center pm+2\t" +
                "stddev pm+2\t" +
                "height pm+2\t" +
                "skewness pm+2\t" +
                "kurtosis pm+2\t" +
                "D mass center pmpm+2\t" +
                "D stddev pmpm+2\t" +
                "D height pmpm+2\t" +
                "D skewness pmpm+2\t" +
                "D kurtosis pmpm+2\t" +
                "MDF\t" +
                "X+2/X+1\t"
            },
            {
                "H",
                "sequence\t" +
                "atomic composition\t" +
                "charge\t" +
                "scan number\t" +
                "mass center pm\t" +
                "MDF\t"
            }
        };
        /// <summary>
        /// Union of feature names across elements: the 22 oxygen features from mass center pm
        /// through X+2/X+1 in oxygen order, then the three per-element "/mass center pm" entries
        /// and charge, 26 names in all.
        /// </summary>
        public static readonly List<string> featureList = new List<string>()
        {
            "mass center pm",
            "stddev pm",
            "height pm",
            "skewness pm",
            "kurtosis pm",
            "mass center pm+1",
            "stddev pm+1",
            "D height pmpm+1",
            "D skewness pmpm+1",
            "D kurtosis pmpm+1",
            "mass center pm+2",
            "stddev pm+2",
            "height pm+2",
            "skewness pm+2",
            "kurtosis pm+2",
            "D mass center pmpm+2",
            "D stddev pmpm+2",
            "D height pmpm+2",
            "D skewness pmpm+2",
            "D kurtosis pmpm+2",
            "MDF",
            "X+2/X+1",
            "#S/mass center pm",
            "#O/mass center pm",
            "#H/mass center pm",
            "charge"
        };
        /// <summary>
        /// Indices 0 to 20 follow the sulfur header column for column; the entries from 21 on lie
        /// beyond that header.
        /// </summary>
        public static readonly Dictionary<string, int> feature2IndexForSulfur = new Dictionary<string, int>()
        {
            { "sequence", 0 },
            { "atomic composition", 1 },
            { "charge", 2 },
            { "scan number", 3 },
            { "mass center pm", 4 },
            { "stddev pm", 5 },
            { "height pm", 6 },
            { "skewness pm", 7 },
            { "kurtosis pm", 8 },
            { "mass center pm+2", 9 },
            { "stddev pm+2", 10 },
            { "height pm+2", 11 },
            { "skewness pm+2", 12 },
            { "kurtosis pm+2", 13 },
            { "D mass center pmpm+2", 14 },
            { "D stddev pmpm+2", 15 },
            { "D height pmpm+2", 16 },
            { "D skewness pmpm+2", 17 },
            { "D kurtosis pmpm+2", 18 },
            { "MDF", 19 },
            { "X+2/X+1", 20 },
            { "#S/mass center pm", 21 },
            { "#S", 22 },
            { "#O/mass center pm", 21 },
            { "#O", 22 }
        };
        /// <summary>
        /// Indices 0 to 25 follow the oxygen header column for column, and 26 to 29 continue past
        /// it with the #S and #O entries.
        /// </summary>
        public static readonly Dictionary<string, int> feature2IndexForOxygen = new Dictionary<string, int>()
        {
            { "sequence", 0 },
            { "atomic composition", 1 },
            { "charge", 2 },
            { "scan number", 3 },
            { "mass center pm", 4 },
            { "stddev pm", 5 },
            { "height pm", 6 },
            { "skewness pm", 7 },
            { "kurtosis pm", 8 },
            { "mass center pm+1", 9 },
            { "stddev pm+1", 10 },
            { "D height pmpm+1", 11 },
            { "D skewness pmpm+1", 12 },
            { "D kurtosis pmpm+1", 13 },
            { "mass center pm+2", 14 },
            { "stddev pm+2", 15 },
            { "height pm+2", 16 },
            { "skewness pm+2", 17 },
            { "kurtosis pm+2", 18 },
            { "D mass center pmpm+2", 19 },
            { "D stddev pmpm+2", 20 },
            { "D height pmpm+2", 21 },
            { "D skewness pmpm+2", 22 },
            { "D kurtosis pmpm+2", 23 },
            { "MDF", 24 },
            { "X+2/X+1", 25 },
            { "#S/mass center pm", 26 },
            { "#S", 27 },
            { "#O/mass center pm", 28 },
            { "#O", 29 }
        };
        /// <summary>
        /// Indices 0 to 5 follow the hydrogen header; 6 and 7 lie beyond it.
        /// </summary>
        public static readonly Dictionary<string, int> feature2IndexForHydrogen = new Dictionary<string, int>()
        {
            { "sequence", 0 },
            { "atomic composition", 1 },
            { "charge", 2 },
            { "scan number", 3 },
            { "mass center pm", 4 },
            { "MDF", 5 },
            { "#H/mass center pm", 6},
            { "#H", 7 },
        };
        /// <summary>
        /// Each subset is the element's header columns after the four leading identifier columns,
        /// plus that element's own "/mass center pm" entry, so charge is left out. Sulfur has 18
        /// entries, oxygen 23 and hydrogen 3.
        /// </summary>
        public static readonly Dictionary<string, List<string>> element2Feature = new Dictionary<string, List<string>>()
        {
            {
                "S",
                new List<string>()
                {
                    "mass center pm",
                    "stddev pm",
                    "height pm",
                    "skewness pm",
                    "kurtosis pm",
                    "mass center pm+2",
                    "stddev pm+2",
                    "height pm+2",
                    "skewness pm+2",
                    "kurtosis pm+2",
                    "D mass center pmpm+2",
                    "D stddev pmpm+2",
                    "D height pmpm+2",
                    "D skewness pmpm+2",
                    "D kurtosis pmpm+2",
                    "MDF",
                    "X+2/X+1",
                    "#S/mass center pm"
                }
            },
            {
                "O",
                new List<string>()
                {
                    "mass center pm",
                    "stddev pm",
                    "height pm",
                    "skewness pm",
                    "kurtosis pm",
                    "mass center pm+1",
                    "stddev pm+1",
                    "D height pmpm+1",
                    "D skewness pmpm+1",
                    "D kurtosis pmpm+1",
                    "mass center pm+2",
                    "stddev pm+2",
                    "height pm+2",
                    "skewness pm+2",
                    "kurtosis pm+2",
                    "D mass center pmpm+2",
                    "D stddev pmpm+2",
                    "D height pmpm+2",
                    "D skewness pmpm+2",
                    "D kurtosis pmpm+2",
                    "MDF",
                    "X+2/X+1",
                    "#O/mass center pm"
                }
            },
            {
                "H",
                new List<string>()
                {
                    "mass center pm",
                    "MDF",
                    "#H/mass center pm"
                }
            }
        };
    }

    /// <summary>
    /// The moment functions weight every point of the whole spectrum by its intensity. CenterMass
    /// looks only at the given index range and at no more than five points around its apex.
    /// </summary>
    public static class FeatureCalc
    {
        /// <summary>
        /// Calculates of center of mass for a given spectrum and parameters.
        /// </summary>
        /// <param name="minInd">Minimum index.</param>
        /// <param name="centerInd">Center index.</param>
        /// <param name="maxInd">Maximum index.</param>
        /// <param name="spectrum">A Spectrum object.</param>
        /// <param name="npoints">Number of points.</param>
        /// <param name="centroidPosition">The choice of Centroid method.</param>
        /// <param name="scanNumber">A scan number.</param>
        /// <returns>The center of mass.</returns>
        public static double CenterMass(int minInd, int centerInd, int maxInd, BaseLibS.Ms.Spectrum spectrum, 
            int npoints, BaseLibS.Ms.CentroidPosition centroidPosition, int scanNumber)
        {
            double centerMass;
            double sumIntensity = 0;
            double maxIntensity = 0;
            int maxIntensityInd = 0;
            // Scans the inclusive range minInd..maxInd for the most intense point. The strict
            // comparison keeps the first of equal maxima. If no intensity is above zero, the index
            // stays 0 even when minInd is larger.
            for (int i = minInd; i <= maxInd; i++)
            {
                var intensity = spectrum.GetIntensity(i);
                sumIntensity += intensity;
                if (spectrum.GetIntensity(i) > maxIntensity)
                {
                    {
                        maxIntensity = spectrum.GetIntensity(i);
                        maxIntensityInd = i;
                    }
                }
            }
            var maxIntensityInd_minOne = new List<double>();
            var intensity2_maxIntensityInd_minOne_plusOne = new List<double>();
            // Collects up to five points at offsets -2 to +2 around the apex and drops any outside
            // the spectrum, so an apex near either end yields three or four points.
            for (int i = 0; i < 5; i++)
            {
                if ((maxIntensityInd - 2 + i) >= 0 && (maxIntensityInd - 2 + i) < spectrum.CopyMasses().Length)
                {
                    maxIntensityInd_minOne.Add(spectrum.GetMass(maxIntensityInd - 2 + i));
                    intensity2_maxIntensityInd_minOne_plusOne.Add(Convert.ToDouble(spectrum.GetIntensity(maxIntensityInd - 2 + i)));
                }
            }
            var mas1 = maxIntensityInd_minOne.ToArray();
            var intensity1 = intensity2_maxIntensityInd_minOne_plusOne.ToArray();
            switch (centroidPosition)
            {
                case BaseLibS.Ms.CentroidPosition.Center:
                    // Integer division picks the middle slot, so 5 points give slot 2, the apex
                    // itself. For an apex at index 1, only indices 0 to 3 survive, giving 4 points
                    // and slot 2, which is the point after the apex.
                    var midR1 = Convert.ToInt32(Math.Floor(Convert.ToDouble(mas1.Length / 2)));
                    // EstimateN overwrites the arrays it receives; here they are the new arrays
                    // made by ToArray.
                    centerMass = EstimateN(mas1, intensity1, midR1);
                    return centerMass;
                case BaseLibS.Ms.CentroidPosition.Weight:
                    centerMass = EstimateWeightedMean(mas1, intensity1);
                    return centerMass;
                default:
                    // Only Center and Weight are handled. Any other CentroidPosition value throws.
                    throw new Exception("Never get here.");
            }
        }
        /// <summary>
        /// Returns sum(x*y)/sum(y) over the length of x, so y needs at least as many entries, and a
        /// zero intensity sum gives NaN or infinity. Example: masses 100 and 101 with intensities 1
        /// and 3 give 403/4 = 100.75.
        /// </summary>
        public static double EstimateWeightedMean(IList<double> x, IList<double> y)
        {
            var sumXY = 0d;
            var sumY = 0d;
            for (int i = 0; i < x.Count; i++)
            {
                sumXY += x[i] * y[i];
                sumY += y[i];
            }
            return sumXY / sumY;
        }
        /// <summary>
        /// Fits a parabola to log intensity against mass; for a Gaussian peak, its vertex lies at
        /// the peak center. Both arrays are changed in place: x is shifted so x[ic] becomes 0, and
        /// y is replaced by its logarithm. A zero intensity therefore becomes negative infinity,
        /// and a negative one becomes NaN.
        /// </summary>
        public static double EstimateN(double[] x, double[] y, int ic)
        {
            var xc = x[ic];
            for (int i = 0; i < y.Length; i++)
            {
                x[i] -= xc;
                y[i] = Math.Log(y[i]);
            }
            const int order = 2;
            var coef = new double[order + 1];
            // The lambda fills the basis row 1, x, x squared, so coef receives the constant,
            // linear and quadratic terms in that order.
            NumUtils.LinFit2(x, y, coef, (x1, a1) =>
            {
                a1[0] = 1;
                a1[1] = x1;
                a1[2] = x1 * x1;
            });
            // Vertex of c0 + c1*x + c2*x^2, measured from xc. For example, c1 = 0.4 and c2 = -0.5
            // give 0.4, which is then added back to xc. A zero c2 divides by zero.
            var x0C = -(coef[1] / (2 * coef[2]));
            return xc + x0C;
        }
        /// <summary>
        /// Calculates the standard deviation of the mass distribution.
        /// Makes use of the Variance function.
        /// </summary>
        /// <param name="spectrum">A Spectrum object.</param>
        /// <param name="centerMass">The center of mass.</param>
        /// <returns>The standard deviation.</returns>
        public static double StandardDeviation(BaseLibS.Ms.Spectrum spectrum, double centerMass)
        {
            // Square root of Variance, so it uses the same whole-spectrum intensity weighting.
            double variance = Variance(spectrum, centerMass);
            var standardDeviation = Math.Sqrt(variance);
            return standardDeviation;
        }
        /// <summary>
        /// Calculates the variance of the mass distribution.
        /// </summary>
        /// <param name="spectrum">A Spectrum object.</param>
        /// <param name="centerMass">The center of mass.</param>
        /// <returns>The variance.</returns>
        public static double Variance(BaseLibS.Ms.Spectrum spectrum, double centerMass)
        {
            double totalIntensity = 0;
            double sumIntensity = 0;
            // Computes the same intensity-weighted second moment as CentralMoment with order 2,
            // over every point of the spectrum rather than a peak range. Zero total intensity
            // gives NaN or infinity.
            for (int i = 0; i < spectrum.CopyMasses().Length; i++)
            {
                sumIntensity += Math.Pow((spectrum.GetMass(i) - centerMass), 2) * spectrum.GetIntensity(i);
                totalIntensity += spectrum.GetIntensity(i);
            }
            double variance = sumIntensity / Convert.ToDouble(totalIntensity);
            return variance;
        }
        /// <summary>
        /// Calculates the maximum intensity.
        /// </summary>
        /// <param name="spectrum">A Spectrum object.</param>
        /// <returns>The max intensity.</returns>
        public static double Height(BaseLibS.Ms.Spectrum spectrum)
        {
            // Starts at zero, so an empty spectrum, or one with no positive intensity, returns 0.
            var height = 0d;
            for (int i = 0; i < spectrum.CopyMasses().Length; i++)
            {
                if (spectrum.GetIntensity(i) > height)
                {
                    height = spectrum.GetIntensity(i);
                }
            }
            return height;
        }
        /// <summary>
        /// Calculates the skewness of the mass distribution.
        /// </summary>
        /// <param name="spectrum">A Spectrum object.</param>
        /// <param name="centerMass">The center of mass.</param>
        /// <returns>The skewness.</returns>
        public static double Skewness(BaseLibS.Ms.Spectrum spectrum, double centerMass)
        {
            double mu2 = CentralMoment(spectrum, 2, centerMass);
            double mu3 = CentralMoment(spectrum, 3, centerMass);
            // Standardized third moment: a distribution symmetric about centerMass gives 0, and a
            // zero second moment divides by zero.
            var skewness = mu3 / (Math.Pow(mu2, 1.5));
            return skewness;
        }
        public static double Kurtosis(BaseLibS.Ms.Spectrum spectrum, double centerMass)
        {
            double mu2 = CentralMoment(spectrum, 2, centerMass);
            double mu4 = CentralMoment(spectrum, 4, centerMass);
            // Subtracting 3 gives excess kurtosis, which is 0 for a Gaussian distribution.
            var kurtosis = (mu4 / (Math.Pow(mu2, 2))) - 3;
            return kurtosis;
        }
        /// <summary>
        /// Calculates the central moment of the distribution.
        /// </summary>
        /// <param name="spectrum">The Spectrum object.</param>
        /// <param name="momentNumber">The order of the moment that is looked for.</param>
        /// <param name="centerMass">The center of mass of the spectrum.</param>
        /// <returns>The central moment value.</returns>
        public static double CentralMoment(BaseLibS.Ms.Spectrum spectrum, int momentNumber, double centerMass)
        {
            double totalIntensity = 0;
            double sumIntensity = 0;
            // Each point adds (mass - centerMass)^momentNumber weighted by its intensity, and the
            // sum is divided by the total intensity. Example: masses 99 and 101 with intensity 1
            // each, about a center of 100, give 1 for order 2 and 0 for order 3.
            for (int i = 0; i < spectrum.CopyMasses().Length; i++)
            {
                sumIntensity += Math.Pow((spectrum.GetMass(i) - centerMass), momentNumber) * spectrum.GetIntensity(i);
                totalIntensity += spectrum.GetIntensity(i);
            }
            double moment = sumIntensity / totalIntensity;
            return moment;
        }
        public static double MassDeficit(double centerMass1)
        {
            // Scales the mass by 0.99955 and rounds to the nearest integer before subtracting.
            // Example: 1000.5 scales to 1000.049775, which rounds to 1000, giving 0.5. Math.Round
            // with no mode rounds midpoints to the nearest even integer.
            var massDeficit1 = centerMass1 - Math.Round(centerMass1 * 0.99955);
            return massDeficit1;
        }
        public static double PeakFactorProportion(double intensity1, double intensity2, double intensity3)
        {
            double baseIntensity = intensity1;
            double intensityB1 = intensity2 / baseIntensity * 100;
            double intensityC1 = intensity3 / baseIntensity * 100;
            // Both percentages share the same base, so the result reduces to
            // intensity3/intensity2. For example, 200, 50 and 20 give 25 and 10, and then 0.4. A
            // zero intensity1 with positive intensity2 and intensity3 gives infinity over
            // infinity, which is NaN.
            var peakFactorProportion = Convert.ToDouble(intensityC1 / intensityB1);
            return peakFactorProportion;
        }
    }
}
