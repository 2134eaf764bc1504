/*
 * Fits a template peak shape to a spectrum given as parallel mass and intensity arrays, with
 * widths taken from an FWHM interpolator of mass. GetPeakIndices picks seed indices by descending
 * intensity and marks the caller's doNotUse list. SinglePeakFit finds the shift and height of the
 * template around one index by least squares. SubtractSinglePeak removes a scaled template from
 * the intensities in place. The template is evaluated in FWHM units relative to a centre, so one
 * shape serves all masses.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Num;
using Utils.Num;

namespace DorleRaLibS.Data
{
    public static class PeakTemplateMatching
    {
        /// <summary>
        /// Writes into intens: each point inside the scaled shape's x-range loses the template
        /// value there, clamped at zero so intensities never go negative.
        /// </summary>
        private static void SubtractSinglePeak(double[] masses, IList<double> intens, LinearInterpolator peakShape,
            double centroidMz, double intensity, double fwhm)
        {
            var peakShapeScaled = peakShape.Scale(centroidMz, fwhm, intensity);
            var start = ArrayUtils.CeilIndex(masses, peakShapeScaled.MinX);
            var end = ArrayUtils.FloorIndex(masses, peakShapeScaled.MaxX);
            for (var i = start; i <= end; i++)
            {
                var m = masses[i];
                var intensOld = peakShapeScaled.Get(m);
                intens[i] = Math.Max(0, intens[i] - intensOld);
            }
        }

        /// <summary>
        /// Returns true only when the root finder succeeds, the fitted height is positive and more
        /// than half of the window's area is explained.
        /// </summary>
        private static bool SinglePeakFit(int index, double[] masses, IList<double> intens, LinearInterpolator peakFwhm,
            LinearInterpolator peakShape, out double centroidMz, out double intensity)
        {
            var centerMass = masses[index];
            var fwhm = peakFwhm.Get(centerMass);
            var start = ArrayUtils.CeilIndex(masses, centerMass-fwhm*0.65);
            var end = ArrayUtils.FloorIndex(masses, centerMass+fwhm*0.65);
            var m1 = ArrayUtils.SubArray(masses, start, end+1);
            var i1 = ArrayUtils.SubArray(intens, start, end+1);
            // Rescales the masses to FWHM units around the centre, matching the coordinates the
            // template is evaluated in.
            for (var i = 0; i < m1.Length; i++) m1[i] = (m1[i] - centerMass) / fwhm;

            var x1 = m1[0];
            var x2 = m1[m1.Length - 1];
            var dx = x2 - x1;
            // Brackets the shift by the middle half of the window; for example, a window from -0.6
            // to 0.6 gives a bracket of -0.3 to 0.3.
            x1 += dx / 4;
            x2 -= dx / 4;

            var n = m1.Length;
            RtsaveFunc fFunc = (double x, out double y, out double dy) =>
            {
                var g1 = new double[n];
                var dg1 = new double[n];
                for (var i = 0; i < n; i++)
                    g1[i] = peakShape.Get(m1[i] - x, out dg1[i]);
                var g1I = 0d;
                var g1Dg1 = 0d;
                var i1Dg1 = 0d;
                var g1G1 = 0d;
                var dg1Dg1 = 0d;
                for (var i = 0; i < n; i++)
                {
                    g1I += i1[i] * g1[i];
                    g1Dg1 += g1[i] * dg1[i];
                    i1Dg1 += i1[i] * dg1[i];
                    g1G1 += g1[i] * g1[i];
                    dg1Dg1 += dg1[i] * dg1[i];
                }
                // y is zero where the least-squares fit of height times the shape shifted by x is
                // stationary in x; dy is its derivative with the shape's second-derivative terms
                // dropped.
                y = g1I * g1Dg1 - i1Dg1 * g1G1;
                dy = g1Dg1 * i1Dg1 - g1I * dg1Dg1;
            };
            double xR;
            try
            {
                xR = NumericalRecipes.Rtsafe(fFunc, x1, x2, 1e-3);
            }
            catch (Exception)
            {
                intensity = Double.NaN;
                centroidMz = Double.NaN;
                return false;
            }
            var gI1 = 0d;
            var gG = 0d;
            var g = new double[n];
            for (var i = 0; i < n; i++) g[i] = peakShape.Get(m1[i] - xR);
            for (var i = 0; i < n; i++)
            {
                gI1 = gI1 + i1[i]*g[i];
                gG = gG + g[i]*g[i];
            }
            // This is the closed-form least-squares height for the found shift. Centroid example:
            // a centre of 500.0, an FWHM of 0.01 and a shift of 0.2 give 500.002.
            intensity = gI1 / gG;
            centroidMz = centerMass + xR * fwhm;
            if (intensity <= 0) return false;
            var explainedAreaFraction = CalcExplainedAreaFraction(intensity, g, i1);
            return explainedAreaFraction > 0.5;
        }

        private static double CalcExplainedAreaFraction(double intensity, IList<double> g1, IList<double> i1)
        {
            var a = 0d;
            var sum = 0d;
            for (var i = 0; i < g1.Count; i++)
            {
                // Sums the absolute residuals relative to the total intensity; for example,
                // residuals of 30 against an intensity of 100 give 0.7.
                a += Math.Abs(i1[i] - g1[i]*intensity);
                sum += i1[i];
            }
            var fract = a/sum;
            return 1 - fract;
        }

        private static IEnumerable<int> GetPeakIndices(double[] masses, IList<double> intens,
            LinearInterpolator fwhm, double intensThreshold, IList<bool> doNotUse)
        {
            var alreadyFittedMask = new bool[masses.Length];
            var result = new List<int>();
            var indexOfIntensOrderedDescending = ArrayUtils.Order(intens);
            // Orders by descending intensity, so the threshold break below also excludes every
            // remaining index.
            Array.Reverse(indexOfIntensOrderedDescending);
            foreach (var index in indexOfIntensOrderedDescending)
            {
                if (alreadyFittedMask[index])
                    continue;
                if (doNotUse[index])
                    continue;
                var intensity = intens[index];
                if (intensity <= intensThreshold)
                    break;
                var mass = masses[index];
                var fwhmHere = fwhm.Get(mass);

                var startPeak = ArrayUtils.CeilIndex(masses, mass - 1.0 * fwhmHere);
                var endPeak = ArrayUtils.FloorIndex(masses, mass + 1.0 * fwhmHere);
                var alreadyFitted = false;
                // Rejects a seed whose ±1 FWHM index range touches any earlier seed's range, which
                // keeps those ranges disjoint.
                for (var j = startPeak; j <= endPeak; j++)
                    if (alreadyFittedMask[j])
                    {
                        alreadyFitted = true;
                        break;
                    }
                if (alreadyFitted)
                    continue;
                result.Add(index);

                for (var j = startPeak; j <= endPeak; j++)
                    alreadyFittedMask[j] = true;
                // Also flags ±0.5 FWHM in the caller's doNotUse list, a change that persists after
                // return.
                var startBin = ArrayUtils.CeilIndex(masses, mass - 0.5 * fwhmHere);
                var endBin = ArrayUtils.FloorIndex(masses, mass + 0.5 * fwhmHere);
                for (var j = startBin; j <= endBin; j++)
                    doNotUse[j] = true;
            }
            return result;
        }
    }
}
