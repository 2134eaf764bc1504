/*
 * Derives retention-time and mass calibrations for DIA results by reading each processed slice
 * (range 0 to nranges-1) from a LibraryDia and keeping only matches at or below a q-value cutoff.
 * The retention-time methods all rely on GetRtCalibrationData, which collects library RT, measured
 * scan RT and decoy flag for one library index. On that data they build a constant offset (most
 * frequent difference), a robust linear fit (Medfit) or a density-based residual region; the array
 * overloads call the per-library version with the loop index as the library index. The mass
 * methods collect signed ppm deviations against log apex intensity and pass them to MovingMassTol,
 * which turns them into an intensity-dependent tolerance. DetermineDeltaRt takes a finished RT
 * recalibration, so it runs after one of the fits.
 */
using BaseLibS.Num;
using DorleRaLibS.Domains.Peptides.Dia.Data;
using DorleRaLibS.Domains.Peptides.Dia.DataSimple;
using DorleRaLibS.Domains.Peptides.Dia.Library;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorleRaLibS.Domains.Peptides.Dia.Activities
{
    public static class DiaRecal
    {
        /// <summary>
        /// Factor applied to the full width at half maximum in the single-library DetermineDeltaRt;
        /// for example a width of 0.6 gives a tolerance of 3.3 * 0.6 = 1.98.
        /// </summary>
        public static readonly double recalNwindows = 3.3;
        /// <summary>
        /// Target number of points per bin in MovingMassTol, which sets the bin count to n /
        /// minBinsize rounded, but never below 1.
        /// </summary>
        public static readonly int minBinsize = 500;
        /// <summary>
        /// Maps each intensity to 1 / ln(intensity); for example 10000 gives ln about 9.21 and a
        /// result of about 0.109.
        /// </summary>
        internal static double[] TransformIntensities(double[] intens)
        {
            var resultScale = new double[intens.Length];
            for (int i = 0; i < resultScale.Length; i++)
            {
                resultScale[i] = 1.0 / Math.Log(intens[i]);
            }
            return resultScale;
        }

        internal static CubicSpline GetMzDepCalibration(double[] mz, double[] dmmz)
        {
            // Both arrays are replaced by the outputs of RemoveRedundancy, deviations first, so
            // the sorting below works on the reduced pairs.
            Matching.Recalibration.RemoveRedundancy(out dmmz, out mz, dmmz, mz);
            // One permutation, taken from mz, is applied to both arrays so each deviation stays
            // paired with its m/z, and the spline receives ascending x values.
            var order = ArrayUtils.Order(mz);
            dmmz = ArrayUtils.SubArray(dmmz, order);
            mz = ArrayUtils.SubArray(mz, order);
            for (int i = 0; i < dmmz.Length; i++)
            {
                // The spline is fitted to the negated deviations, so its values have the opposite
                // sign to the measured error.
                dmmz[i] = -dmmz[i];
            }
            return Peptides.Data.PlistData.GenericPeakListLayerData.GetSpline(mz, dmmz);
        }

        /// <summary>
        /// Fits a LinearInterpolator to (rt, dmrt) after the same reduction and sort as the m/z
        /// version, then evaluates it at every entry of rts; the result has the length of rts.
        /// </summary>
        internal static double[] GetTimeDepCalibration(double[] rt, double[] dmrt, double[] rts)
        {
            Matching.Recalibration.RemoveRedundancy(out dmrt, out rt, dmrt, rt);
            var order = ArrayUtils.Order(rt);
            dmrt = ArrayUtils.SubArray(dmrt, order);
            rt = ArrayUtils.SubArray(rt, order);
            var spline = new LinearInterpolator(rt, dmrt);
            spline.FlattenEnds();
            var result = new double[rts.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = spline.Get(rts[i]);
            }
            return result;
        }        

        /// <summary>
        /// values and controlValues are parallel lists. Points are sorted by control value and cut
        /// into bins of nearly equal count. Each bin yields the median control value as x and
        /// recalNwindows1 times the FWHM of its values as y. For n = 1250, 1250 / 500 = 2.5, which
        /// Math.Round turns into 2 bins: [0, 625) and [625, 1250). For n = 200 the count rounds to
        /// 0 and Math.Max lifts it to 1.
        /// </summary>
        internal static LinearInterpolator MovingMassTol(
            IList<double> values,
            IList<double> controlValues, 
            double recalNwindows1)
        {

            int n = values.Count;
            // With no points, a LinearInterpolator built from the single value 10.0 is returned
            // instead of a binned one.
            if (n == 0)
            {
                return new LinearInterpolator(10.0);
            }
            int bins = Math.Max(1, (int)Math.Round((double)n / minBinsize));
            var order = ArrayUtils.Order(controlValues);
            var intensities = new double[bins];
            var recalWidths = new double[bins];
            for (int i = 0; i < bins; i++)
            {
                // The upper bound of bin i equals the lower bound of bin i+1, and the last upper
                // bound is n, so every sorted index falls into exactly one bin.
                int upper = (int)Math.Round(((double)(i + 1)) / bins * n);
                int lower = (int)Math.Round(((double)i) / bins * n);
                int[] indices = new int[upper - lower];
                Array.Copy(order, lower, indices, 0, upper - lower);
                var sliceMasses = ArrayUtils.SubArray(values, indices);
                var sliceIntensities = ArrayUtils.SubArray(controlValues, indices);
                intensities[i] = ArrayUtils.Median(sliceIntensities);
                recalWidths[i] = recalNwindows1 * ArrayUtils.FullWidthHalfMaximum(sliceMasses);
            }
            // Because bins follow the sorted order, the median x values do not decrease from bin
            // to bin. The x axis is in whatever units the control values had; both callers use the
            // natural log of intensity.
            return new LinearInterpolator(intensities, recalWidths);
        }

        /// <summary>
        /// Collects one precursor deviation per accepted match and turns them into a tolerance that
        /// depends on log precursor intensity. The stored deviations keep their sign: a measured
        /// mass of 1000.005 against a calculated 1000 gives +5 ppm.
        /// </summary>
        internal static LinearInterpolator DetermineMovingPrecMassAccuracy(
            LibraryDia ld,
            int nranges,
            string basePath,
            double qvalue,
            IDiaMzRecalibrationData precMzRecalData,
            double recalNwindows1)
        {
            var absDeviations = new List<double>();
            var intensities = new List<double>();
            for (int i = 0; i < nranges; i++)
            {
                // The cast requires ReadDiaDataProcessed to return a DiaSliceDataSimple here,
                // because Precursors is read from it; any other type throws InvalidCastException.
                DiaSliceDataSimple data = (DiaSliceDataSimple)ld.ReadDiaDataProcessed(basePath, i);
                foreach (var match in data.Matches)
                {
                    if (match.Qvalue <= qvalue)
                    {
                        // A negative profile index cannot address Precursors, so such matches add
                        // nothing to the lists.
                        if (match.PrecMatchProfileInd < 0)
                        {
                            continue;
                        }
                        var profile = data.Precursors[match.PrecMatchProfileInd];
                        double m = profile.GetMass(precMzRecalData, 2);
                        double dppm = 1e6 * (m - match.CalcPrecMass) / match.CalcPrecMass;
                        absDeviations.Add(dppm);
                        // The natural log of the apex intensity is the control value, so
                        // MovingMassTol bins by log intensity, and the result must be queried with
                        // log intensities.
                        intensities.Add(Math.Log(match.ApexPrecIntensity));
                    }
                }
            }

            return MovingMassTol(absDeviations, intensities, recalNwindows1);
        }        

        /// <summary>
        /// Fragment counterpart of the precursor method. FragMatchProfileInds, CalcFragMasses and
        /// ApexFragIntensities are read with the same index j, so they must have equal lengths per
        /// match. Every matched fragment of an accepted match contributes one ppm deviation.
        /// </summary>
        internal static LinearInterpolator DetermineMovingFragMassAccurary(
            LibraryDia ld,
            int nranges,
            string basePath,
            double qvalue,
            IDiaMzRecalibrationData fragMzRecalData,
            double recalNwindows1)
        {
            var absDeviations = new List<double>();
            var intensities = new List<double>();
            for (int i = 0; i < nranges; i++)
            {
                DiaSliceDataSimple data = (DiaSliceDataSimple)ld.ReadDiaDataProcessed(basePath, i);
                foreach (DiaLibraryMatch match in data.Matches)
                {
                    if (match.Qvalue <= qvalue)
                    {
                        for (int j = 0; j < match.FragMatchProfileInds.Length; j++)
                        {
                            if (match.FragMatchProfileInds[j] < 0)
                            {
                                continue;
                            }
                            var profile = data.Fragments[match.FragMatchProfileInds[j]];
                            var calcMass = match.CalcFragMasses[j];
                            double m = profile.GetMass(fragMzRecalData, 1);
                            double dppm = 1e6 * (m - calcMass) / calcMass;
                            absDeviations.Add(dppm);
                            intensities.Add(Math.Log(match.ApexFragIntensities[j]));
                        }
                    }
                }
            }

            return MovingMassTol(absDeviations, intensities, recalNwindows1);
        }

        /// <summary>
        /// Returns recalNwindows times the FWHM of the residuals (recalibrated measured RT minus
        /// library RT) for one library. Only target-or-decoy matches with the given LibraryInd and
        /// q-value at or below the cutoff count; decoys are not excluded here.
        /// </summary>
        internal static double DetermineDeltaRt(
            LibraryDia ld,
            int nranges,
            string rawFilePath,
            double[] rts,
            double qvalue,
            LinearRecalibration rtRecalData,
            int lib)
        {
            var dRtUncal = new List<double>();
            for (int i = 0; i < nranges; i++)
            {
                DiaSliceData data = ld.ReadDiaDataProcessed(rawFilePath, i);
                foreach (DiaLibraryMatch match in data.Matches)
                {
                    if (match.LibraryInd != lib || match.Qvalue > qvalue)
                    {
                        continue;
                    }
                    // rts is indexed by ScanInd, so it must cover every scan index that a match
                    // can carry. Residuals that come out NaN are dropped before the width is
                    // measured.
                    double dRt = rtRecalData.Recalibrate(rts[match.ScanInd]) - match.LibraryRt;
                    if (!double.IsNaN(dRt))
                    {
                        dRtUncal.Add(dRt);
                    }
                }
            }
            return recalNwindows * ArrayUtils.FullWidthHalfMaximum(dRtUncal);
        }

        /// <summary>
        /// Position i in rtRecalData is used as the library index, so the array must be ordered by
        /// library.
        /// </summary>
        internal static double[] DetermineDeltaRt(
            LibraryDia ld,
            int nranges,
            string rawFilePath,
            double[] rts,
            double qvalue,
            LinearRecalibration[] rtRecalData)
        {
            var deltaRtUncal = new double[rtRecalData.Length];
            for (int i = 0; i < deltaRtUncal.Length; i++)
            {
                deltaRtUncal[i] = DetermineDeltaRt(ld, nranges, rawFilePath, rts, qvalue, rtRecalData[i], i);
            }
            return deltaRtUncal;
        }




        /// <summary>
        /// Fits a pure offset with slope 1.0, using the most frequent difference between library RT
        /// and measured RT over non-decoy matches, so isolated far-off matches do not move it.
        /// </summary>
        internal static LinearRecalibration PerformConstantRtCalibrationSingleLib(
            LibraryDia ld,
            int nranges, 
            string basePath,
            double[] rts,
            double qvalue,
            int lib)
        {
            var rtData = GetRtCalibrationData(ld, nranges, basePath, rts, qvalue, lib);
            var rtsLib = rtData.Item1;
            var rtsCalib = rtData.Item2;
            var isDecoy = rtData.Item3;
            var deltaRts = new List<double>();
            for (int i = 0; i < rtsLib.Length; i++)
            {
                if (isDecoy[i])
                {
                    continue;
                }
                deltaRts.Add(rtsLib[i] - rtsCalib[i]);
            }
            var deltaRt = ArrayUtils.MostFrequentValue(deltaRts);
            return new LinearRecalibration(1.0, deltaRt);
        }

        /// <summary>
        /// Robust straight-line fit of library RT against measured RT for one library, using only
        /// non-decoy points where both values are finite.
        /// </summary>
        internal static LinearRecalibration PerformLinearRtCalibrationSingleLib(
            LibraryDia ld,
            int nranges,
            string basePath,
            double[] rts,
            double qvalue,
            int lib)
        {
            var rtData = GetRtCalibrationData(ld, nranges, basePath, rts, qvalue, lib);
            var rtsLib = rtData.Item1;
            var rtsCalib = rtData.Item2;
            var isDecoy = rtData.Item3;
            var logicalMask = new List<int>();
            for (int i = 0; i < rtsLib.Length; i++)
            {
                if(!(isDecoy[i] || double.IsNaN(rtsCalib[i]) || double.IsInfinity(rtsCalib[i]) || double.IsNaN(rtsLib[i]) || double.IsInfinity(rtsLib[i])))
                {
                    logicalMask.Add(i);
                }
            }
            var rtsCalib1 = ArrayUtils.SubArray(rtsCalib, logicalMask);
            var rtsLib1 = ArrayUtils.SubArray(rtsLib, logicalMask);
            // Medfit's outputs are passed as (b, a), the same argument order as the constant fit's
            // (1.0, offset); absd is not used.
            NumUtils.Medfit(rtsCalib1, rtsLib1, out double a, out double b, out double absd);
            return new LinearRecalibration(b, a);
        }

        internal static LinearRecalibration[] PerformLinearRtCalibration(
            LibraryDia ld,
            int nranges,
            string basePath,
            double[] rts,
            double qvalue,
            int nlibs)
        {
            var rtRecals = new LinearRecalibration[nlibs];
            for (int i = 0; i < rtRecals.Length; i++)
            {
                rtRecals[i] = PerformLinearRtCalibrationSingleLib(ld, nranges, basePath, rts, qvalue, i);
            }
            return rtRecals;
        }

        internal static LinearRecalibration[] PerformConstantRtCalibration(
            LibraryDia ld,
            int nranges,
            string basePath,
            double[] rts,
            double qvalue,
            int nlibs)
        {
            var rtRecals = new LinearRecalibration[nlibs];
            for (int i = 0; i < rtRecals.Length; i++)
            {
                rtRecals[i] = PerformConstantRtCalibrationSingleLib(ld, nranges, basePath, rts, qvalue, i);
            }
            return rtRecals;
        }

        /// <summary>
        /// One region per library, with the array position again serving as the library index.
        /// </summary>
        internal static RecalRegion[] DetermineRtRegion(
            LibraryDia ld,
            int nranges,
            string basePath,
            double[] rts,
            double qvalue,
            LinearRecalibration[] rtRecalData)
        {
            var result = new RecalRegion[rtRecalData.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = DetermineRtRegion(ld, nranges, basePath, rts, qvalue, rtRecalData[i], i);
            }
            return result;
        }

        /// <summary>
        /// Residuals are library RT minus recalibrated measured RT for every match, but only
        /// non-decoy rows are passed to the regression. This gives a band of residuals as a
        /// function of measured RT, which is wrapped in a RecalRegion together with the constant
        /// 0.5.
        /// </summary>
        internal static RecalRegion DetermineRtRegion(
            LibraryDia ld,
            int nranges,
            string basePath,
            double[] rts,
            double qvalue,
            LinearRecalibration rtRecalData, int lib)
        {
            var rtData = GetRtCalibrationData(ld, nranges, basePath, rts, qvalue, lib);
            var rtsLib = rtData.Item1;
            var rtsCalib = rtData.Item2;
            var isDecoy = rtData.Item3;
            var delta = new double[rtsLib.Length];
            for (int i = 0; i < delta.Length; i++)
            {
                delta[i] = rtsLib[i] - rtRecalData.Recalibrate(rtsCalib[i]);
            }
            var logicalMask = new List<int>();
            for (int i = 0; i < isDecoy.Length; i++)
            {
                if (!(isDecoy[i]))
                {
                    logicalMask.Add(i);
                }
            }

            var (x, low, high, xval) = DensityEstimation.Regression(
                ArrayUtils.SubArray(rtsCalib, logicalMask), 
                ArrayUtils.SubArray(delta, logicalMask));
            return new RecalRegion(x, low, high, xval, 0.5);
        }

        /// <summary>
        /// Every call reads all nranges slices again, so each per-library caller repeats that I/O.
        /// The three returned arrays are parallel, with one entry per match of this library whose
        /// q-value is at or below the cutoff, and they include decoys, which callers filter
        /// themselves.
        /// </summary>
        private static (double[], double[], bool[]) GetRtCalibrationData(
            LibraryDia ld,
            int nranges,
            string rawFilePath,
            double[] rts,
            double qvalue, int lib)
        {
            var rtLib = new List<double>();
            var rtCal = new List<double>();
            var isDecoy = new List<bool>();
            for (int i = 0; i < nranges; i++)
            {
                DiaSliceData data = ld.ReadDiaDataProcessed(rawFilePath, i);
                foreach (DiaLibraryMatch match in data.Matches)
                {
                    if (match.LibraryInd != lib)
                    {
                        continue;
                    }
                    if (match.Qvalue <= qvalue)
                    {
                        rtLib.Add(match.LibraryRt);
                        rtCal.Add(rts[match.ScanInd]);
                        isDecoy.Add(match.IsDecoy);
                    }
                }
            }            
            return (rtLib.ToArray(), rtCal.ToArray(), isDecoy.ToArray());
        }
   }
}
