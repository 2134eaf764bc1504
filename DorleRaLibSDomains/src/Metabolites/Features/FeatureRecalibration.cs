/*
 * Recalibrates the m/z values of a metabolite peak list against library masses of small-molecule
 * ions over several passes with shrinking ppm search windows. Each pass collects calibrated
 * per-scan centroid m/z and intensity-weighted per-peak m/z. It estimates a global ppm shift by
 * scoring Gaussian-weighted nearest-library matches over a grid of shifts, drops points outside
 * the window and fits a smoothed m/z-dependent ppm curve. The curve, combined with the shift, is
 * written back to the peak list: the first pass replaces its calibration and later passes add to
 * it. Nearest-mass matching walks both arrays forward, so each must ascend.
 */
using BaseLibS.Num;
using BaseLibS.Ms;
using DorleRaLibS.Data;
using DorleRaLibS.Matching;
using DorleRaLibS.Masses;
using DorleRaLibS.Domains.Metabolites.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorleRaLibS.Domains.Metabolites.Features
{
    /// <summary>
    /// Every method is static and the class has no fields, so all state carried from one pass to
    /// the next lives on the peak list.
    /// </summary>
    public static class FeatureRecalibration
    {
        /// <summary>
        /// Runs nine passes with windows of 30, 12, 10, 8, 6, 4, 2, 1 and 0.5 ppm. Only the first
        /// passes firstPass true, so it installs a fresh calibration and each later pass adds its
        /// correction on top. Each pass finishes writing to the peak list before the next one reads
        /// it. lastPass is false on every call, so FitMzMain always runs the spline smoothing.
        /// </summary>
        internal static void Recalibration(PeakListLayerM peakList, RawFileLayer rawFile, bool positiveMode, double maxMz)
        {
            // An empty peak list returns before any pass, leaving the stored calibration
            // untouched.
            if (peakList.PeakCount == 0)
            {
                return;
            }
            RecalibrateStep(peakList, rawFile, positiveMode, maxMz, 30, true, false);
            RecalibrateStep(peakList, rawFile, positiveMode, maxMz, 12, false, false);
            RecalibrateStep(peakList, rawFile, positiveMode, maxMz, 10, false, false);
            RecalibrateStep(peakList, rawFile, positiveMode, maxMz, 8, false, false);
            RecalibrateStep(peakList, rawFile, positiveMode, maxMz, 6, false, false);
            RecalibrateStep(peakList, rawFile, positiveMode, maxMz, 4, false, false);
            RecalibrateStep(peakList, rawFile, positiveMode, maxMz, 2, false, false);
            RecalibrateStep(peakList, rawFile, positiveMode, maxMz, 1, false, false);
            RecalibrateStep(peakList, rawFile, positiveMode, maxMz, 0.5, false, false);
        }

        /// <summary>
        /// One pass gathers the run masses, aligns them to library masses within searchWindowPpm
        /// and writes the resulting correction. firstPass chooses between replacing and
        /// accumulating the stored calibration. lastPass only controls whether FitMzMain smooths
        /// its curve with a spline fit.
        /// </summary>
        private static void RecalibrateStep(PeakListLayerM peakList, RawFileLayer rawFile, bool positiveMode,
            double maxMz, double searchWindowPpm, bool firstPass, bool lastPass)
        {
            // get the precursors used for recalibration
            double[] log2CentroidIntensities;
            int[] centroidIndices;
            // Centroids are read through the peak list's current m/z and intensity calibration,
            // which earlier passes have reassigned. The cap of 100000000 limits how many centroids
            // are collected.
            double[] centroidMzFromRun = GetCentroidMzFromRun(peakList, maxMz, 100000000, out log2CentroidIntensities, out centroidIndices,
                                                          peakList.MzDependentCalibration,
                                                          peakList.intensDependentCalibration,
                                                          true,
                                                          rawFile.Ms1IonInjectionTimes);

            // get all the masses in the run that will be used for recalibration
            double[] peakMzFromRun = GetPeakMzFromRun(peakList, maxMz);

            // get a list of reliable database masses, used for recalibration later
            SmallMolecule[] smallMolecules;
            byte[] flags;
            // Library m/z for the chosen ion polarity; PassThrough walks this array forward, so
            // the matching below relies on it ascending.
            double[] mzFromLibrary = SmallMolecules.GetData(positiveMode, out smallMolecules, out flags, false);
              
            #region first correct for global shift

            // find out the global shift
            double globalShiftPpm = CalcGlobalShift(mzFromLibrary, peakMzFromRun, searchWindowPpm);

            // do the global correction to centroidMzFromRun and peakMzFromRun
            ApplyGlobalShift(centroidMzFromRun, peakMzFromRun, globalShiftPpm);

            // remove peaks further away from the universe than the global shift
            RemoveOutliers(mzFromLibrary, ref centroidMzFromRun, ref log2CentroidIntensities, ref centroidIndices, ref peakMzFromRun, searchWindowPpm);
            #endregion

            #region fit main mass bias
            // The bias curve is fitted on the per-peak masses after the global shift and outlier
            // removal. It is then applied to the per-scan centroids, which are re-sorted so later
            // matching can walk them in order.
            LinearInterpolator mzCorrection = FitMzMain(peakMzFromRun, mzFromLibrary, lastPass);
            ApplyCorrection(mzCorrection, ref centroidMzFromRun, ref log2CentroidIntensities, ref centroidIndices);
            #endregion

            #region fit scan dependency of mass bias
            // Estimates one ppm offset per MS1 scan from the already corrected centroids.
            double[] ppmErrsScanDependency = GetScanDependentCorrection(rawFile, mzFromLibrary, ref centroidMzFromRun, ref log2CentroidIntensities, ref centroidIndices);
            #endregion

            #region do recalibration correction. The intensity dependent correction (see above) is neglected here because of potential overfitting problems (see above)

            ppmErrsScanDependency = new double[ppmErrsScanDependency.Length];

            // Passed as the intensity-dependent term, so no intensity dependence is fitted in this
            // pass.
            LinearInterpolator fit2 = new LinearInterpolator(0);
            // Folds the negated global shift into the m/z curve, so the single curve written to
            // the peak list carries both the fitted bias and the shift found at the start of this
            // pass.
            mzCorrection.AddConstant(-globalShiftPpm);
            WriteScanDependentCalibration(rawFile, peakList, mzCorrection, ppmErrsScanDependency, fit2, firstPass);
            #endregion
        }

        /// <summary>
        /// On the first pass the three calibration terms are replaced. On later passes each is
        /// added to the stored one, which requires the first pass to have set them. Writing and
        /// mass correction run last, after all terms are assigned.
        /// </summary>
        private static void WriteScanDependentCalibration(RawFileLayer rawFile, PeakListLayerM peakList, LinearInterpolator mzCorrection, double[] scanDependentCorrection, LinearInterpolator intensDependentCorrection, bool firstPass)
        {
            if (firstPass)
            {
                // The m/z curve lives as the only element of a one-slot spline array; later passes
                // update it through index 0.
                peakList.MzDependentCalibration = new BaseLibS.Num.CubicSpline[] { mzCorrection.ToSpline() };
                peakList.scanDependentCalibration = scanDependentCorrection;
                peakList.intensDependentCalibration = intensDependentCorrection;
              
            }
            else
            {
                peakList.MzDependentCalibration[0] = Update(peakList.MzDependentCalibration[0], mzCorrection.ToSpline());
                // Adds in place to the array the peak list already holds; the new array must be at
                // least as long as the stored one (both are Ms1Count long when they come from
                // FitScan).
                Update(peakList.scanDependentCalibration, scanDependentCorrection);      
                peakList.intensDependentCalibration = Update(peakList.intensDependentCalibration, intensDependentCorrection);
            }
              peakList.MassRecalibrationInPpm = true;
            peakList.WriteCalibration();
             // Called only after the calibration terms are assigned and written; passes
             // monoisotopic intensity determination and the MS1 injection times through.
             peakList.CorrectMasses(IntensityDetermination.Monoisotopic, rawFile.Ms1IonInjectionTimes);
        }

        /// <summary>
        /// Sums two interpolators by sampling both at the base's x values only. The result keeps
        /// the base's knots, so detail in toBeAdded between those knots is lost. Example: base
        /// knots 100 and 200 with values 1 and 2, plus a toBeAdded returning 0.5 everywhere, gives
        /// 1.5 and 2.5 at the same knots.
        /// </summary>
        private static LinearInterpolator Update(LinearInterpolator baseArray, LinearInterpolator toBeAdded)
        {
            double[] xvals = baseArray.xvals;
            double[] yvals = new double[xvals.Length];
            for (int i = 0; i < xvals.Length; i++)
            {
                yvals[i] = baseArray.Get(xvals[i]) + toBeAdded.Get(xvals[i]);
            }
            return new LinearInterpolator(xvals, yvals);
        }

        /// <summary>
        /// Same knot-preserving sum for cubic splines. The base's boundary values yp1 and ypn are
        /// kept rather than summed, and CalcSpline runs before the new spline is returned for
        /// interpolation.
        /// </summary>
        private static CubicSpline Update(CubicSpline baseArray, CubicSpline toBeAdded)
        {
            double[] xvals = baseArray.x;
            double[] yvals = new double[xvals.Length];
            for (int i = 0; i < xvals.Length; i++)
            {
                yvals[i] = baseArray.Interpolate(xvals[i]) + toBeAdded.Interpolate(xvals[i]);
            }
            CubicSpline newSpline = new CubicSpline(xvals, yvals, baseArray.yp1, baseArray.ypn);
            newSpline.CalcSpline();
            return newSpline;
        }

        /// <summary>
        /// Element-wise in-place addition over baseArray's length, so toBeAdded must be at least
        /// that long.
        /// </summary>
        private static void Update(double[] baseArray, double[] toBeAdded)
        {
            for (int i = 0; i < baseArray.Length; i++)
            {
                baseArray[i] += toBeAdded[i];
            }
        }

        private static LinearInterpolator GetIntensDependentCorrection(double[] mzFromLibrary, double[] centroidMzFromRun, double[] centroidIntensities)
        {
        
            // calculate intensity dependent mass bias
            double[] ppmErrs = GetPpmErrs(mzFromLibrary, centroidMzFromRun);
            LinearInterpolator fit2 = FitIntensity(centroidIntensities, ppmErrs);
            for (int i = 0; i < centroidMzFromRun.Length; i++)
            {
                centroidMzFromRun[i] -= centroidMzFromRun[i] * fit2.Get(centroidIntensities[i]) / 1e6;
            }
            fit2.FlattenEnds();
            return fit2;
        }

        /// <summary>
        /// Computes the ppm error of each centroid against its nearest library mass and reduces
        /// them to one value per scan through FitScan. It then subtracts each centroid's scan value
        /// as mz*value/1e6. Centroids must ascend on entry for the matching. They are re-sorted
        /// afterwards because per-scan shifts can change their order, with intensities and scan
        /// indices permuted alongside.
        /// </summary>
        private static double[] GetScanDependentCorrection(RawFileLayer rawFile, double[] mzFromLibrary, ref double[] centroidMzFromRun, ref double[] centroidIntensities, ref int[] centroidIndices)
        {
            // calculate scan dependent mass bias
            double[] ppmErrs = GetPpmErrs(mzFromLibrary, centroidMzFromRun);
            double[] scanDependentCorrection = FitScan(centroidIndices, ppmErrs, rawFile.Ms1Count);
            for (int i = 0; i < centroidMzFromRun.Length; i++)
            {
                centroidMzFromRun[i] -= centroidMzFromRun[i] * scanDependentCorrection[centroidIndices[i]] / 1e6;
            }

            // reorder because fit3 changes ordering
            int[] order = centroidMzFromRun.Order();
            centroidMzFromRun = centroidMzFromRun.SubArray(order);
            centroidIntensities = centroidIntensities.SubArray(order);
            centroidIndices = centroidIndices.SubArray(order);
            return scanDependentCorrection;
        }

        /// <summary>
        /// Subtracts mz*correction(mz)/1e6 from each centroid; for example, 2 ppm at m/z 500
        /// subtracts 0.001. It then re-sorts all three arrays by the new m/z so they stay aligned
        /// and ascending.
        /// </summary>
        private static void ApplyCorrection(LinearInterpolator mzCorrection, ref double[] centroidMzFromRun, ref double[] centroidIntensities, ref int[] centroidIndices)
        {
            for (int j = 0; j < centroidMzFromRun.Length; j++)
            {
                centroidMzFromRun[j] -= centroidMzFromRun[j] * mzCorrection.Get(centroidMzFromRun[j]) / 1e6;
            }

            int[] order = centroidMzFromRun.Order<double>();
            centroidMzFromRun = centroidMzFromRun.SubArray(order);
            centroidIntensities = centroidIntensities.SubArray(order);
            centroidIndices = centroidIndices.SubArray(order);
        }

        /// <summary>
        /// Keeps only centroids and peak masses whose ppm error to the nearest library mass lies
        /// strictly inside ±searchWindowPpm; both inputs must ascend, and the centroid intensity
        /// and scan arrays are filtered with the same indices.
        /// </summary>
        private static void RemoveOutliers(double[] mzFromLibrary, ref double[] centroidMzFromRun,
             ref double[] centroidIntensities, ref int[] centroidIndices, ref double[] peakMzFromRun, double searchWindowPpm)
        {
            // remove outliers
            int[] valid = GetValidInds(mzFromLibrary, centroidMzFromRun, searchWindowPpm);
            centroidMzFromRun = centroidMzFromRun.SubArray(valid);
            centroidIntensities = centroidIntensities.SubArray(valid);
            centroidIndices = centroidIndices.SubArray(valid);

            valid = GetValidInds(mzFromLibrary, peakMzFromRun, searchWindowPpm);
            peakMzFromRun = peakMzFromRun.SubArray(valid);
        }

        /// <summary>
        /// Subtracts the same relative shift from both arrays: at 10 ppm, m/z 300.0030 becomes
        /// about 300.0000. A uniform relative shift keeps ascending order intact.
        /// </summary>
        private static void ApplyGlobalShift(double[] centroidMzFromRun, double[] peakMzFromRun, double globalShiftPpm)
        {         
            // apply global shift
            for (int i = 0; i < centroidMzFromRun.Length; i++)
            {
                centroidMzFromRun[i] -= centroidMzFromRun[i] * globalShiftPpm / 1e6;
            }
            for (int i = 0; i < peakMzFromRun.Length; i++)
            {
                peakMzFromRun[i] -= peakMzFromRun[i] * globalShiftPpm / 1e6;
            }
        }


        private static LinearInterpolator FitIntensity(double[] peakIntensities, double[] ppmErrs)
        {
            // order
            int[] order = peakIntensities.Order();
            peakIntensities = peakIntensities.SubArray(order);
            ppmErrs = ppmErrs.SubArray(order);

            // fit
            List<double> xs = new List<double>();
            List<double> ys = new List<double>();
            for (double x = peakIntensities[0] + 0.1; x < peakIntensities[peakIntensities.Length - 1] - 0.1; x += 0.1)
            {
                int start = peakIntensities.CeilIndex(x - 0.4);
                int end = peakIntensities.FloorIndex(x + 0.4) + 1;
                double y = Estimate(ppmErrs.SubArray(start, end));
                if (!double.IsNaN(x) && !double.IsNaN(y))
                {
                    xs.Add(x);
                    ys.Add(y);
                }
            }

            LinearInterpolator fit2 = new LinearInterpolator(xs.ToArray(), ys.ToArray());
            fit2.FlattenEnds();

            return fit2;
        }

        /// <summary>
        /// Builds one ppm value per scan. Errors beyond ±2 ppm are ignored, and scans with four or
        /// fewer remaining errors stay NaN; the rest take their median. Missing scans are then
        /// filled by InterpolateMissing. A scan index of nscans or more that collects over four
        /// errors throws at the median step.
        /// </summary>
        private static double[] FitScan(IList<int> peakIndices, IList<double> ppmErrs, int nscans)
        {

            // gather values
            Dictionary<int, List<double>> errSets = new Dictionary<int, List<double>>();
            for (int i = 0; i < peakIndices.Count; i++)
            {
                if (Math.Abs(ppmErrs[i]) > 2)
                {
                    continue;
                }
                if (!errSets.ContainsKey(peakIndices[i]))
                {
                    errSets.Add(peakIndices[i], new List<double>());
                }
                errSets[peakIndices[i]].Add(ppmErrs[i]);
            }

            // calc median for each
            double[] scanMedians = new double[nscans];
            for (int i = 0; i < nscans; i++)
            {
                scanMedians[i] = double.NaN;
            }
            foreach (KeyValuePair<int, List<double>> pair in errSets)
            {
                if (pair.Value.Count <= 4)
                {
                    continue;
                }
                scanMedians[pair.Key] = pair.Value.Median();
            }

            scanMedians = InterpolateMissing(scanMedians);
            return scanMedians;
        }

        /// <summary>
        /// Fills the NaN entries of a per-scan series and smooths it. An all-NaN input yields all
        /// zeros. Leading and trailing NaNs copy the nearest valid value, and interior NaN runs are
        /// bridged linearly by FillGap. A running median follows. The input array is modified in
        /// place before the smoothed copy is returned.
        /// </summary>
        private static double[] InterpolateMissing(double[] vals)
        {
            if (AllInvalid(vals))
            {
                return new double[vals.Length];
            }
            int firstValid = FirstValid(vals);
            int lastValid = LastValid(vals);

            // extend head
            for (int i = 0; i < firstValid; i++)
            {
                vals[i] = vals[firstValid];
            }
            // extend tail
            for (int i = vals.Length - 1; i > lastValid; i--)
            {
                vals[i] = vals[lastValid];
            }

            bool gap = false; int start = -1;
            // Walks from the first to the last valid value. start records where a NaN run began,
            // and the run is filled once the next valid value appears, so every filled gap has
            // valid neighbours on both sides.
            for (int i = firstValid + 1; i <= lastValid; i++)
            {
                if (gap)
                {
                    if (!double.IsNaN(vals[i]))
                    {
                        FillGap(vals, start, i - 1);
                        gap = false; start = -1;
                    }
                }
                else
                {
                    if (double.IsNaN(vals[i]))
                    {
                        gap = true;
                        start = i;
                    }
                }
            }

            return WindowMedian(vals);
        }

        /// <summary>
        /// Running median over indices i-6 to i+6 (up to 13 values), clipped at the ends, so index
        /// 0 uses indices 0 to 6; results go to a new array so smoothed values never feed later
        /// windows.
        /// </summary>
        private static double[] WindowMedian(double[] vals)
        {
            double[] newVals = new double[vals.Length];
            for (int i = 0; i < vals.Length; i++)
            {
                newVals[i] = vals.SubArray(Math.Max(0, i - 6), Math.Min(vals.Length, i + 6 + 1)).Median();
            }
            return newVals;
        }

        /// <summary>
        /// Linear interpolation between vals[start-1] and vals[end+1]. Example: left 1.0, gap at
        /// indices 3 and 4, right 4.0 gives a step of (4-1)/3 = 1, so the gap becomes 2.0 and 3.0.
        /// </summary>
        private static void FillGap(double[] vals, int start, int end)
        {
            double left = vals[start - 1];
            double right = vals[end + 1];
            for (int i = start; i <= end; i++)
            {
                vals[i] = (right - left) / (end - start + 2) * (i - start + 1) + left;
            }
        }

        /// <summary>
        /// Returns -1 when every value is NaN; InterpolateMissing checks AllInvalid first, so it
        /// never receives -1.
        /// </summary>
        private static int FirstValid(double[] vals)
        {
            for (int i = 0; i < vals.Length; i++)
            {
                if (!double.IsNaN(vals[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        private static int LastValid(double[] vals)
        {
            for (int i = vals.Length - 1; i >= 0; i--)
            {
                if (!double.IsNaN(vals[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        private static bool AllInvalid(double[] vals)
        {
            foreach (double v in vals)
            {
                if (!double.IsNaN(v))
                {
                    return false;
                }
            }
            return true;
        }

       

        /// <summary>
        /// Takes ppm errors of the per-peak masses against the library and reduces them to a curve
        /// sampled every 1 m/z by a windowed mode. Unless lastCall is set, the curve is replaced by
        /// a spline fit. It is returned as a linear interpolator after FlattenEnds.
        /// </summary>
        private static LinearInterpolator FitMzMain(double[] peakMzFromRun, double[] mzFromLibrary, bool lastCall)
        {
            double[] ppmErrs = GetPpmErrs(mzFromLibrary, peakMzFromRun);
            double[] curveMz, curveDelta;
            
            CalcWindowSmooth(peakMzFromRun, ppmErrs, out curveMz, out curveDelta);

            // fit too smooth the result
            if (!lastCall)
            {
                CalcFitfunc(curveMz, curveDelta);
            }
            LinearInterpolator fit = new LinearInterpolator(curveMz, curveDelta);
            fit.FlattenEnds();
            return fit;
        }

        /// <summary>
        /// Fits a cubic spline with knots at support points picked from the curve. The parameters
        /// are the knot values plus two boundary values, all starting at zero, with 1000 passed to
        /// the fitter as its limit. The fitted spline then overwrites curveDelta in place at every
        /// sampled m/z.
        /// </summary>
        private static void CalcFitfunc(double[] curveMz, double[] curveDelta)
        {
            // generate range of support between m/z for fit: at least 10 points and at least 80 apart from each other
            double[] mzSupport = GetMzSupport(curveMz, 10, 80);

            // perform fit on the smoothed curve
            int numPars = mzSupport.Length + 2;
            double[] fitPars = new double[numPars];

            // smooth the fit function
            CubicSpline s = SmoothCurve1D(curveMz, curveDelta, mzSupport, fitPars, 1000);

            // put all m/z, err pairs which were not selected on the fit function curve
            for (int i = 0; i < curveDelta.Length; i++)
            {
                curveDelta[i] = s.Interpolate(curveMz[i]);
            }
        }

        /// <summary>
        /// Calculates a range of support points for the fit function (at least minPoints points and at least minMzBin
        /// apart from each other in m/z).
        /// </summary>
        private static double[] GetMzSupport(double[] curveMz, int minPoints, double minMzBin)
        {
            List<double> support = new List<double>();
            double lastMz = 0;
            double curPoints = 0;

            if (curveMz.Length > 0)
            {
                support.Add(curveMz[0]);
                lastMz = curveMz[0];
                curPoints = 0;                
            }
            for (int i = 1; i < curveMz.Length; i++)
            {
                curPoints++;
                // A point becomes support only when both limits hold. For a curve sampled at 100,
                // 101, ..., 499, the 80 m/z spacing dominates and the support is 100, 180, 260,
                // 340 and 420; an empty curve gives no support.
                if (curveMz[i] >= lastMz + minMzBin && curPoints >= minPoints)
                {
                    support.Add(curveMz[i]);
                    lastMz = curveMz[i];
                    curPoints = 0;
                }
            }

            return support.ToArray();
        }

        /// <summary>
        /// Samples x from the first to the last peak m/z in steps of 1. The window is ±10 m/z below
        /// 200 and ±x/20 above it, for example ±20 at m/z 400. It is widened to at least 50 peaks
        /// on each side of the closest peak, then clipped to the array. The most frequent ppm error
        /// inside becomes the curve value; peaks must ascend.
        /// </summary>
        private static void CalcWindowSmooth(double[] peakMzFromRun, double[] ppmErrs, out double[] curveMz1, out double[] curveDelta1)
        {
            if (peakMzFromRun.Length == 0)
            {
                curveMz1 = new double[0];
                curveDelta1 = new double[0];
                return;
            }
            // Smooth bias
            List<double> curveMz = new List<double>();
            List<double> curveDelta = new List<double>();
            for (double x = peakMzFromRun[0]; x < peakMzFromRun[peakMzFromRun.Length - 1]; x++)
            {
                int before = peakMzFromRun.ClosestIndex(x - 10 * Math.Max(x / 200, 1));
                int after = peakMzFromRun.ClosestIndex(x + 10 * Math.Max(x / 200, 1));
                int middle = peakMzFromRun.ClosestIndex(x);
                if (before > middle - 50)
                {
                    before = middle - 50;
                }
                if (after < middle + 50)
                {
                    after = middle + 50;
                }
                int start = Math.Max(before, 0);
                int end = Math.Min(after + 1, peakMzFromRun.Length);
                double y = ppmErrs.SubArray(start, end).MostFrequentValue();
                if (!double.IsNaN(x) && !double.IsNaN(y))
                {
                    curveMz.Add(x);
                    curveDelta.Add(y);
                }
            }

            curveMz1 = curveMz.ToArray();
            curveDelta1 = curveDelta.ToArray();
        }

        private static double Estimate(IList<double> x)
        {
            return x.MostFrequentValue();
        }

        /// <summary>
        /// Ppm error of each run mass relative to its nearest library mass, library/run*1e6 - 1e6:
        /// library 200.0000 against run 200.0010 gives about -5 ppm. The output aligns index by
        /// index with peakMz because PassThrough calls back once per run mass in order.
        /// </summary>
        private static double[] GetPpmErrs(double[] mzsFromLibrary, IList<double> peakMz)
        {
            List<double> errs = new List<double>();
            PassThrough(mzsFromLibrary, peakMz, (closestInd, ind) =>
            {
                errs.Add(mzsFromLibrary[closestInd] / peakMz[ind] * 1e6 - 1e6);
            });
            return errs.ToArray();
        }

        /// <summary>
        /// Uses the same error formula as GetPpmErrs and returns, in ascending order, the indices
        /// of run masses whose error lies strictly between -searchWindowPpm and +searchWindowPpm.
        /// </summary>
        private static int[] GetValidInds(double[] mzFromLibrary, IList<double> peakMz, double searchWindowPpm)
        {
            List<int> inds = new List<int>();
            PassThrough(mzFromLibrary, peakMz, (closestInd, ind) =>
            {
                double errPpm = mzFromLibrary[closestInd] / peakMz[ind] * 1e6 - 1e6;
                if (errPpm > -searchWindowPpm && errPpm < searchWindowPpm)
                {
                    inds.Add(ind);
                }
            }); return inds.ToArray();
        }

        /// <summary>
        /// Selects a masss in Mz which has the smallest distance from the current query Mz.
        /// If the Mz's only differ by a small amount but there is a derivation in ppm the closest Mz in ppm is selected.
        /// </summary>
        private static void PassThrough(double[] mzFromLibrary, IList<double> mzFromRun, Action<int, int> apply)
        {
            if (mzFromRun.Count == 0)
            {
                return;
            }
            // Only the first run mass gets a full ClosestIndex search; each later one resumes from
            // the previous library index and moves only forward, so both arrays must ascend.
            // Distances are absolute m/z differences. An empty run list makes no callbacks.
            int closestInd = mzFromLibrary.ClosestIndex(mzFromRun[0]);
            apply(closestInd, 0);
            for (int i = 1; i < mzFromRun.Count; i++)
            {
                closestInd = GetNextClosestInd(mzFromLibrary, mzFromRun[i], closestInd);
                apply(closestInd, i);
            }
        }

        /// <summary>
        /// Stays at prevClosestInd unless the next library mass is at least as close; otherwise it
        /// walks forward while distances shrink and returns the last index before they grow.
        /// Example: library 100, 150, 200, previous index 0, mz 180: 80 versus 30 moves on, 200 is
        /// 20 away, the end is reached, so index 2.
        /// </summary>
        private static int GetNextClosestInd(IList<double> mzFromLibrary, double mz, int prevClosestInd)
        {
            if (mzFromLibrary.Count <= prevClosestInd + 1)
            {
                return prevClosestInd;
            }
            // get ind which is close in ppm space
            double prevDist = Math.Abs(mzFromLibrary[prevClosestInd] - mz);
            double nextDist = Math.Abs(mzFromLibrary[prevClosestInd + 1] - mz);
            if (prevDist < nextDist)
            {
                return prevClosestInd;
            }
            else
            {
                int i = prevClosestInd + 1;
                double prevDist2 = nextDist;
                while (i < mzFromLibrary.Count - 1)
                {
                    double nextDist2 = Math.Abs(mzFromLibrary[i + 1] - mz);

                    if (nextDist2 > prevDist2)
                    {
                        return i;
                    }
                    i++;
                    prevDist2 = nextDist2;
                }
                return i;
            }
        }

        /// <summary>
        /// Coarse-to-fine search for the shift that maximizes GetSum. It steps by 0.5 from
        /// -searchWindowPpm to +searchWindowPpm (121 shifts for 30 ppm), then by 0.02 between the
        /// coarse neighbours of the best, inset by 0.05. A best coarse shift of 2.0 scans 1.55 to
        /// about 2.45. The sign is opposite to GetPpmErrs: a run reading 5 ppm high scores best
        /// near +5.
        /// </summary>
        private static double CalcGlobalShift(double[] mzFromLibrary, IList<double> peakMzFromRun, double searchWindowPpm)
        { 
            List<double> scores = new List<double>();
            List<double> positions = new List<double>();
            for (double p = -searchWindowPpm; p <= searchWindowPpm; p += 0.5)
            {
                double score = GetSum(mzFromLibrary, peakMzFromRun, 1, p);
                scores.Add(score);
                positions.Add(p);
            }
            int maxInd = scores.MaxInd();
            int start = Math.Max(maxInd - 1, 0);
            int end = Math.Min(maxInd + 1, scores.Count - 1);
            List<double> scores2 = new List<double>();
            List<double> positions2 = new List<double>();
            for (double p = positions[start] + 0.05; p <= positions[end] - 0.05; p += 0.02)
            {
                double score = GetSum(mzFromLibrary, peakMzFromRun, 1, p);
                scores2.Add(score);
                positions2.Add(p);
            }
            int maxInd2 = scores2.MaxInd();
            return positions2[maxInd2];
        }

    /// <summary>
    /// Selects masses in the library (called mass universe) with high similaritiy to masses in the query (callled peaks in run).
    /// The ones ("matches") with high similarity are added up.
    /// The universe of masses in the library is iteratively shifted in ppm space to find the maximum of the sum of the the similarity scores.
    /// </summary>
    private static double GetSum(double[] mzFromLibrary, IList<double> mzFromRun, double maxDiffPpm, double ppmShift)
    {
        double sum = 0;
        PassThrough(mzFromLibrary, mzFromRun, (closestInd, ind) =>
        {
            // Each run mass adds a Gaussian weight of its shifted ppm error with width maxDiffPpm:
            // an exact match adds 1, 1 ppm off about 0.61 and 3 ppm off about 0.011, so the sum
            // counts close matches and nearly ignores far ones.
            double diffPpm = mzFromLibrary[closestInd] / mzFromRun[ind] * 1e6 + ppmShift - 1e6;
            double z = diffPpm / maxDiffPpm;
            sum += Math.Exp(-z * z / 2);
        });
        return sum;
    }

    /// <summary>
    /// Collects every centroid of every peak below maxMz, calibrated with the given terms, along
    /// with the natural log of its original intensity and its scan index. Peaks are visited in a
    /// permutation from a Random2 built with 7, which matters only if maxNumMasses stops collection
    /// early. In that case the arrays come back unsorted; otherwise all three are sorted together
    /// by m/z.
    /// </summary>
    private static double[] GetCentroidMzFromRun(PeakListLayerM peakList, double maxMz, int maxNumMasses, out double[] logCentroidIntensities, out int[] scanIndices,
      CubicSpline[] mzCalibrationPar, LinearInterpolator intensDependentCalibration, bool isPpm, double[] iit)
        {
            Peak[] peaks = peakList.GetPeaksBelowMz(maxMz).Values.ToArray();
            List<double> centroids = new List<double>();
            List<double> logCentroidIntens = new List<double>();
            List<int> scanInds = new List<int>();
            Random2 rand = new Random2(7);
            foreach (int p in rand.NextPermutation(peaks.Length))
            {
                Peak peak = peaks[p];
                for (int i = 0; i < peak.MzCentroid.Length; i++)
                {
                    double calibCentroid = peak.GetCenterMzCalibMetaboliteAt(i, mzCalibrationPar, intensDependentCalibration, isPpm, iit);
                    centroids.Add(calibCentroid);
                    logCentroidIntens.Add(Math.Log(peak.GetOriginalIntensity(i, iit)));
                    scanInds.Add(peak.ScanIndices[i]);
                    if (centroids.Count >= maxNumMasses)
                    {
                        logCentroidIntensities = logCentroidIntens.ToArray();
                        scanIndices = scanInds.ToArray();
                        return centroids.ToArray();
                    }
                }
            }
            logCentroidIntensities = logCentroidIntens.ToArray();
            scanIndices = scanInds.ToArray();

            int[] order = centroids.Order();
            logCentroidIntensities = logCentroidIntensities.SubArray(order);
            scanIndices = scanIndices.SubArray(order);
            return centroids.ToArray().SubArray(order);
        }

        /// <summary>
        /// One mass per peak below maxMz, its MzCentroidAvg, sorted ascending with intensities kept
        /// aligned and then merged by FilterNearbyMasses.
        /// </summary>
        private static double[] GetPeakMzFromRun(PeakListLayerM peakList, double maxMz)
        {
            Peak[] fragmentPeaks = peakList.GetPeaksBelowMz(maxMz).Values.ToArray();
            List<double> tofs = new List<double>();
            List<double> intens = new List<double>();
            foreach (Peak peak in fragmentPeaks)
            {
                tofs.Add(peak.MzCentroidAvg);
                intens.Add(peak.Intensity);
            }
            int[] order = tofs.Order();
            double[] iints = intens.SubArray(order);
            double[] tofSorted = tofs.SubArray(order);
            return FilterNearbyMasses(tofSorted, iints);
        }

        /// <summary>
        /// Merges runs of sorted masses whose consecutive gaps are below 0.001 into one
        /// intensity-weighted mean. Runs chain, so 100.0000, 100.0008 and 100.0016 form one cluster
        /// although they span 0.0016. The last cluster is flushed after the loop, and empty input
        /// returns an empty array.
        /// </summary>
        private static double[] FilterNearbyMasses(double[] mz, double[] intens)
        {
            if (mz.Length == 0)
            {
                return new double[0];
            }
            bool[] inCluster = new bool[mz.Length - 1];
            List<int> curCluster = new List<int>();
            curCluster.Add(0);
            List<double> newMz = new List<double>();
            for (int i = 1; i <= inCluster.Length; i++)
            {
                if (mz[i] - mz[i - 1] < 0.001)
                {
                    curCluster.Add(i);
                }
                else
                {
                    newMz.Add(CalcAverage(mz.SubArray(curCluster),intens.SubArray(curCluster)));
                    curCluster.Clear(); curCluster.Add(i);
                }
            }
            if (curCluster.Count > 0)
            {
                newMz.Add(CalcAverage(mz.SubArray(curCluster),intens.SubArray(curCluster)));
            }
            return newMz.ToArray();
        }

        /// <summary>
        /// Intensity-weighted mean of the cluster; a total intensity of zero gives NaN.
        /// </summary>
        private static double CalcAverage(double[] mz, double[] intens)
        {
            double sum1 = 0, sum2 = 0;
            for (int i = 0; i < mz.Length; i++) { sum1 += mz[i] * intens[i]; sum2 += intens[i]; }
            return sum1 / sum2;
        }

        /// <summary>
        /// Least-squares fit of a cubic spline to the points (x, z) through
        /// RecalibrationFit.FitNonlin. The parameter vector holds the values at knots xv followed
        /// by two boundary values, and every model evaluation builds a new spline. Dyda supplies
        /// central-difference derivatives with step 1e-5, costing two spline builds per parameter
        /// per point. The result is built from a after the fit.
        /// </summary>
        private static CubicSpline SmoothCurve1D(IList<double> x, IList<double> z, double[] xv, double[] a, int maxCount)
        {
            if (x.Count == 0) return new CubicSpline(0);
            int nx = xv.Length;
            Func<double, double[], double> q = delegate (double x1, double[] a1)
            {
                CubicSpline c = new CubicSpline(xv, a1.SubArray(nx), a1[nx], a1[nx + 1]);
                c.CalcSpline();
                return c.Interpolate(x1);
            };
            RecalibrationFit.FitNonlin(z, a, (int index, double[] aa, out double[] dyda) =>
            {
                double xx = x[index];
                double zz = q(xx, aa);
                dyda = new double[aa.Length];
                for (int i = 0; i < aa.Length; i++)
                    dyda[i] = Dyda(aa, a2 => q(xx, a2), i, 1e-5);
                return zz;
            }, maxCount);
            CubicSpline spline = new CubicSpline(xv, a.SubArray(nx), a[nx], a[nx + 1]);
            spline.CalcSpline();
            return spline;
        }

        /// <summary>
        /// Central-difference derivative of func with respect to parameter ind. It evaluates func
        /// at a[ind] ± epsilon/2 on two copies, leaving a unchanged, and divides the difference by
        /// epsilon.
        /// </summary>
        public static double Dyda(IList<double> a, Func<double[], double> func, int ind, double epsilon)
        {
            double[] a1 = new double[a.Count], a2 = new double[a.Count];
            for (int i = 0; i < a.Count; i++) { a1[i] = a[i]; a2[i] = a[i]; }
            a1[ind] += epsilon / 2; a2[ind] -= epsilon / 2;
            double y1 = func(a1), y2 = func(a2);
            return (y1 - y2) / epsilon;
        }
    }
}
