/*
 * Fits mass-deviation corrections for one LC-MS run from first-search identifications and stores
 * them in the run's peak-list calibration. FirstSearchRecalibration reads deviations from
 * recal.txt, may subsample them, and on TIMS runs removes an ion-mobility trend first. It then
 * fits smooth retention-time and m/z curves (plus an intensity term when requested), dropping
 * points outside the tolerance, and writes mobility-, time-, m/z- and intensity-dependent
 * corrections to the peak list before writing and disposing the run. The deviation arrays are
 * corrected in place from step to step, so the order of the steps matters. NeuCode runs get an
 * all-zero calibration instead.
 */
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Data.RunTypes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorleRaLibS.Domains.Peptides.Basic;
using BaseLibS.Ms;

namespace DorleRaLibS.Domains.Peptides.Matching
{
    /// <summary>
    /// Stateless helpers; every result is passed through arguments and return values.
    /// </summary>
    public static class Recalibration
    {
        /// <summary>
        /// Entry point for one run: fileIndex selects both the raw file path and its group
        /// parameters from the parameter file.
        /// </summary>
        public static void FirstSearchRecalibration(int fileIndex, string mqparFile)
        {
            DorleRaParams par = DorleRaParams.Read(mqparFile);

            string runFile = par.FilePaths[fileIndex];
            GroupParams groupPar = par.GetGroupParamsForFile(fileIndex);

            bool isPpm = groupPar.recalibrationInPpm;
            IntensityDetermination idet = groupPar.intensityDetermination;
            double tol = groupPar.centroidMatchTol;
            bool intensityDependent = groupPar.intensityDependentCalibration;
            // The run type decides the run class (TimsRun or Run), whether a mobility correction
            // is fitted, and the knot spacing used by the fits.
            bool isTims = object.Equals(groupPar.lcmsRunType, LcmsRunTypes.timsDda);
            bool isBoxCar = object.Equals(groupPar.lcmsRunType, LcmsRunTypes.boxCar);
            bool isNeuCode = object.Equals(groupPar.lcmsRunType, LcmsRunTypes.neuCode);
            GenericRun run;
            if (isTims)
            {
                run = new TimsRun(runFile);
            }
            else
            {
                run = new Run(runFile);
            }
            GenericRunLayer posLayer = run.GetPosLayerGeneric();

            // Deviations are read from recal.txt inside a "p0" folder next to the raw file, named
            // after the file without its extension.
            string baseFolder = runFile.Substring(0, runFile.LastIndexOf('.')) + Path.DirectorySeparatorChar + "p0";
            GenericPeakListLayerData peakList = posLayer.GenericPeakListLayer;

            // NeuCode runs skip fitting; WriteEmptyCalibration also disposes the run, so returning
            // right away is required.
            if (isNeuCode)
            {
                WriteEmptyCalibration(run, peakList, isPpm, idet, isTims);
                return;
            }

            (double[] dm, double[] rt, double[] mz, double[] inten, double[] ionMob) = ReadData(baseFolder, peakList, intensityDependent, isTims);


            (double[] mzVals, double[] rtVals, double[] dmmz, double[] dmrt, BaseLibS.Num.LinearInterpolator li, BaseLibS.Num.LinearInterpolator mobLi) = FirstSearchRecalibration(tol, intensityDependent, isTims, isBoxCar, dm, rt, mz, inten, ionMob);
            // mobLi is null only when the run is not TIMS; with fewer than 10 points the fit
            // returns an empty interpolator instead, which still reaches this call on TIMS runs.
            if (mobLi != null && isTims)
            {
                SetMobDepCalibration(mobLi.Minus(), peakList);
            }
            BaseLibS.Ms.RawFileLayer rawFile = posLayer.RawFileLayer;
            // Time-dependent correction also calls CorrectMasses on the peak list, before the m/z-
            // and intensity-dependent corrections are set.
            SetTimeDepCalibration(rtVals, dmrt, rawFile, peakList, isPpm, idet);

            SetMzDepCalibration(mzVals, dmmz, rawFile, peakList);

            SetIntensityDepCalibration(li, peakList);

            peakList.WriteCalibration();

            // Disposal comes after WriteCalibration, because the peak list belongs to this run.
            run.DeepDispose();
        }

        /// <summary>
        /// Core fit, separate from file I/O. It returns m/z and rt sample points with their fitted
        /// corrections, the intensity interpolator, and the mobility interpolator (null unless
        /// isTims).
        /// </summary>
        public static (double[] mz, double[] rt, double[] dmmz, double[] dmrt, LinearInterpolator li, LinearInterpolator mobLi) FirstSearchRecalibration(double tol, bool intensityDependent, bool isTims, bool isBoxCar, double[] dm, double[] rt, double[] mz, double[] inten, double[] ionMob)
        {
            double[] dmReduced, rtReduced, mzReduced, intenReduced, ionMobReduced;
            bool wasReduced = false;
            // Above 7500 points the fits run on an evenly spaced subsample, and the full arrays
            // are kept for the fine retention-time stage.
            if (dm.Length > 7500)
            {
                Reduce(7500, dm, rt, mz, inten, ionMob, out dmReduced, out rtReduced, out mzReduced, out intenReduced, out ionMobReduced, intensityDependent, isTims);
                wasReduced = true;
            }
            else
            {
                // Without reduction, dmReduced and dm are the same array, so in-place corrections
                // to one also change the other.
                dmReduced = dm;
                rtReduced = rt;
                mzReduced = mz;
                intenReduced = inten;
                ionMobReduced = ionMob;
            }

            // Fewer than 10 points leaves nothing to fit. Empty arrays make the time calibration
            // write zeros, and the zero-point interpolators carry no correction.
            if (dmReduced.Length < 10)
            {
                return (new double[0], new double[0], new double[0], new double[0], new BaseLibS.Num.LinearInterpolator(0), new BaseLibS.Num.LinearInterpolator(0));
            }
            else
            {
                LinearInterpolator mobLi = null;
                if (isTims)
                {
                    // Deviations are ordered by ion mobility, and a running median over 70
                    // neighbours gives the mobility trend that mobLi interpolates.
                    int[] ordermob = ionMobReduced.Order();
                    double[] ionMobReducedOrdered = ionMobReduced.SubArray(ordermob);
                    double[] dmReducedOrderedMob = dmReduced.SubArray(ordermob);

                    double[] windowMob;
                    windowMob = dmReducedOrderedMob.SmoothMedian(70);
                    mobLi = new LinearInterpolator(ionMobReducedOrdered, windowMob);
                    for (int i = 0; i < dmReduced.Length; i++)
                    {
                        dmReduced[i] -= mobLi.Get(ionMobReduced[i]);
                    }

                    // Only a separate full array needs this second pass. Without reduction dm
                    // already received the subtraction through dmReduced, and repeating it would
                    // subtract the trend twice.
                    if (wasReduced)
                    {
                        for (int i = 0; i < dm.Length; i++)
                        {
                            dm[i] -= mobLi.Get(ionMob[i]);
                        }
                    }
                }

                // BoxCar runs require gaps of at least 0.9 in rt and 90 in m/z between knots
                // instead of 0.1 and 10, and pass a maxCount of 100000 instead of 1000.
                double dx = isBoxCar ? .9 : .1;
                double dy = isBoxCar ? 90 : 10;

                double[] xvel;
                double[] yvel;
                // Initial knots need more than 25 unique values between neighbours; the fits
                // recompute them after removing outliers.
                xvel = GetVals(rtReduced, 25, dx);
                yvel = GetVals(mzReduced, 25, dy);
                int valCount1 = xvel.Length;
                int valCount2 = yvel.Length;
                int len = isBoxCar ? 100000 : 1000;

                double[] mzVals;
                double[] rtVals;
                double[] dmmz;
                double[] dmrt;
                LinearInterpolator li;
                // Arguments fix fineRecalibration to true, with 25 values per rt and m/z knot in
                // the main fits and 10 per rt knot in the fine stage.
                if (intensityDependent)
                {
                    (mzVals, rtVals, dmmz, dmrt, li) = Recalibration3D(rtReduced, mzReduced, intenReduced, dmReduced, tol, dm, rt, mz, inten, wasReduced, true, 25, 10, 25, dx, dy, xvel, yvel, valCount1, valCount2, len);
                }
                else
                {
                    (mzVals, rtVals, dmmz, dmrt) = Recalibration2D(rtReduced, mzReduced, dmReduced, tol, dm, rt, mz, wasReduced, true, 25, 10, 25, dx, dy, xvel, yvel, valCount1, valCount2, len);
                    // A zero-point interpolator lets SetIntensityDepCalibration run the same way
                    // when intensity is not fitted.
                    li = new LinearInterpolator(0);
                }

                return (mzVals, rtVals, dmmz, dmrt, li, mobLi);
            }
        }

        /// <summary>
        /// Each tab-separated line of recal.txt holds a deviation, a precursor mass and a peak-list
        /// index. The returned arrays stay index-aligned, and inten and ionMob stay empty unless
        /// requested.
        /// </summary>
        private static (double[] dm, double[] rt, double[] mz, double[] inten, double[] ionMob) ReadData(string baseFolder, GenericPeakListLayerData peakList, bool intensityDependent, bool isTims)
        {
            StreamReader sr = new StreamReader(Path.Combine(baseFolder, "recal.txt"));
            List<double> dmz1 = new List<double>();
            List<double> rt1 = new List<double>();
            List<double> pmz1 = new List<double>();
            List<double> inten1 = new List<double>();
            List<double> ionMob1 = new List<double>();
            string line;
            var check = new HashSet<Tuple<double, double, double>>();
            while ((line = sr.ReadLine()) != null)
            {
                string[] t = line.Split('\t');
                double m = Parser.Double(t[0]);
                // Deviations beyond 40 in absolute value are discarded before any other lookup.
                if (Math.Abs(m) > 40) // Recalibration problem 40 Da
                {
                    continue;
                }
                double pre = Parser.Double(t[1]);
                int index = int.Parse(t[2]);
                // The peak list supplies retention time, charge, intensity and ion mobility for
                // the index; a NaN time skips the line.
                double r = peakList.GetRt(index, out int charge, out double intensity, out double ionMobDouble);
                // Example: a precursor mass of 1000 at charge 2 gives 500 + massProton, about
                // 501.007.
                double mz = pre / charge + Molecule.massProton;
                if (double.IsNaN(r)) // sometimes PASEF limits missing 
                {
                    continue;
                }
                // An exact repeat of deviation, rt and m/z is counted once, so a duplicated line
                // cannot weigh twice in the medians and fits.
                var tuple = new Tuple<double, double, double>(m, r, mz);
                if (check.Contains(tuple))
                {
                    continue;
                }
                dmz1.Add(m);
                rt1.Add(r);
                pmz1.Add(mz);
                check.Add(tuple);
                if (intensityDependent)
                {
                    // The fitted intensity coordinate is 1/ln(intensity). For example, 1e6 gives
                    // about 1/13.8 ≈ 0.072, while an intensity of 1 gives 1/0 = infinity, which is
                    // replaced by 0.
                    double inten = 1 / Math.Log(intensity);
                    if (double.IsNaN(inten) || double.IsInfinity(inten))
                    {
                        inten = 0.0;
                    }
                    inten1.Add(inten);
                }
                if (isTims)
                {
                    ionMob1.Add(ionMobDouble);
                }
            }
            sr.Close();
            double[] dm = dmz1.ToArray();
            double[] rt = rt1.ToArray();
            double[] mzs = pmz1.ToArray();
            double[] intens = inten1.ToArray();
            double[] ionMob = ionMob1.ToArray();

            return (dm, rt, mzs, intens, ionMob);
        }

        /// <summary>
        /// Writes a calibration with no correction: the empty arrays send SetTimeDepCalibration
        /// into its zero branch. It disposes run, so callers must not touch run or peakList
        /// afterwards.
        /// </summary>
        internal static void WriteEmptyCalibration(GenericRun run, GenericPeakListLayerData peakList, bool isPpm, IntensityDetermination idet, bool isTims)
        {
            BaseLibS.Ms.RawFileLayer rawFile = run.GetPosLayerGeneric().RawFileLayer;
            SetTimeDepCalibration(new double[0], new double[0],
                rawFile, peakList, isPpm, idet);

            SetMzDepCalibration(new double[0], new double[0], rawFile, peakList);

            SetIntensityDepCalibration(new LinearInterpolator(0), peakList);

            if (isTims)
            {
                SetMobDepCalibration(new LinearInterpolator(0), peakList);
            }

            peakList.WriteCalibration();

            run.DeepDispose();
        }

        /// <summary>
        /// Three stages: a joint rt/m/z/intensity fit to find outliers, a 2D rt/m/z refit on the
        /// survivors after removing the intensity part, and, when data was subsampled, a finer
        /// rt-only fit on the full data.
        /// </summary>
        private static (double[] mz, double[] rt, double[] dmmz, double[] dmrt, LinearInterpolator li) Recalibration3D(double[] rtReduced, double[] mzReduced, double[] intenReduced, double[] dmReduced, double tol, double[] dm, double[] rt, IList<double> mz, IList<double> inten, bool reduced, bool fineRecalibration, int lenx, int lenx2, int leny, double dx, double dy, double[] xv, double[] yv, int nx, int ny, int maxCount)
        {
            // The parameter count is nx + ny - 1 plus 2 for the intensity term, matching the
            // degree argument 2 given to SmoothCurves3D.
            double[] initParams = InitParams3D(nx, ny, 2);

            RecalibrationFit.SmoothCurves3D(rtReduced, mzReduced, intenReduced, dmReduced, out double[] rtcorrections, out double[] mzcorrections, out double[] incorrections, out LinearInterpolator lirt, out LinearInterpolator limz, out LinearInterpolator li, xv, yv, initParams, 2, maxCount);
            List<int> indicesTolerable = new List<int>();
            for (int i = 0; i < dmReduced.Length; i++)
            {
                // A point survives only if its residual after all three fitted corrections is
                // below tol.
                if (Math.Abs(dmReduced[i] - mzcorrections[i] - rtcorrections[i] - incorrections[i]) < tol)
                {
                    indicesTolerable.Add(i);
                }
            }
            double[] dmmzboundedbytol = dmReduced.SubArray(indicesTolerable);
            double[] rtboundedbytol = rtReduced.SubArray(indicesTolerable);
            double[] validrawintensity = intenReduced.SubArray(indicesTolerable);
            double[] validrawmz = mzReduced.SubArray(indicesTolerable);

            // Knots are rebuilt from the surviving points so they only span retained data.
            xv = GetVals(rtboundedbytol, lenx, dx);
            yv = GetVals(validrawmz, leny, dy);

            nx = xv.Length;
            ny = yv.Length;

            initParams = InitParams2D(nx, ny);

            // The stage-one intensity curve is kept fixed and subtracted, so the 2D refit sees
            // only rt- and m/z-dependent deviation.
            for (int i = 0; i < dmmzboundedbytol.Length; i++)
            {
                dmmzboundedbytol[i] -= li.Get(validrawintensity[i]);
            }
            RecalibrationFit.SmoothCurves2D(rtboundedbytol, validrawmz, dmmzboundedbytol, out rtcorrections, out mzcorrections, out lirt, out limz, xv, yv, initParams, maxCount);

            // This modifies the caller's full dm array in place; only subsampled data runs the
            // fine stage.
            if (reduced && fineRecalibration)
            {
                for (int i = 0; i < dm.Length; i++)
                {
                    dm[i] -= lirt.Get(rt[i]) + limz.Get(mz[i]) + li.Get(inten[i]);
                }

                List<int> indicesTolerable2 = new List<int>();
                for (int i = 0; i < dm.Length; i++)
                {
                    // Full-data points still outside tol after the correction are excluded from
                    // the fine fit.
                    if (Math.Abs(dm[i]) < tol)
                    {
                        indicesTolerable2.Add(i);
                    }
                }
                dm = dm.SubArray(indicesTolerable2);
                rt = rt.SubArray(indicesTolerable2);
                // lenx2 (10) allows denser rt knots than the main fit, and there are more points
                // to support them.
                xv = GetVals(rt, lenx2, dx);
                nx = xv.Length;

                initParams = InitParams1D(nx);

                RecalibrationFit.SmoothCurves1D(rt, dm, out double[] dm1, out LinearInterpolator lit, xv, initParams, maxCount);
                for (int i = 0; i < dm1.Length; i++)
                {
                    // The 1D fit models only what is left after lirt, so adding lirt back gives
                    // the total rt correction at each retained full-data rt.
                    dm1[i] += lirt.Get(rt[i]);
                }
                rtboundedbytol = rt;
                rtcorrections = dm1;
            }

            // m/z values and their corrections come from the filtered subsample. When the fine
            // stage ran, rt values and their corrections come from full data, so the two pairs can
            // differ in length.
            return (validrawmz, rtboundedbytol, mzcorrections, rtcorrections, li);
        }

        /// <summary>
        /// Same as Recalibration3D without the intensity term: a 2D fit, outlier rejection by tol,
        /// a 2D refit, then the optional fine rt fit.
        /// </summary>
        private static (double[] mz, double[] rt, double[] dmmz, double[] dmrt) Recalibration2D(double[] rtReduced, double[] mzReduced, double[] dmReduced, double tol, double[] dm, double[] rt, IList<double> mz, bool reduced, bool fineRecalibration, int lenx, int lenx2, int leny, double dx, double dy, double[] xv, double[] yv, int nx, int ny, int maxCount)
        {
            double[] initParams = InitParams2D(nx, ny);
            RecalibrationFit.SmoothCurves2D(rtReduced, mzReduced, dmReduced, out double[] rtcorrections, out double[] mzcorrections, out LinearInterpolator lirt, out LinearInterpolator limz, xv, yv, initParams, maxCount);
            List<int> indicesTolerable = new List<int>();
            for (int i = 0; i < dmReduced.Length; i++)
            {
                // Residual after the rt and m/z corrections only; tol is applied the same way as
                // in the 3D path.
                if (Math.Abs(dmReduced[i] - mzcorrections[i] - rtcorrections[i]) < tol)
                {
                    indicesTolerable.Add(i);
                }
            }
            double[] dmmzboundedbytol = dmReduced.SubArray(indicesTolerable);
            double[] rtboundedbytol = rtReduced.SubArray(indicesTolerable);
            double[] validrawmz = mzReduced.SubArray(indicesTolerable);

            xv = GetVals(rtboundedbytol, lenx, dx);
            yv = GetVals(validrawmz, leny, dy);

            nx = xv.Length;
            ny = yv.Length;

            initParams = InitParams2D(nx, ny);

            RecalibrationFit.SmoothCurves2D(rtboundedbytol, validrawmz, dmmzboundedbytol, out rtcorrections, out mzcorrections, out lirt, out limz, xv, yv, initParams, maxCount);

            if (reduced && fineRecalibration)
            {
                for (int i = 0; i < dm.Length; i++)
                {
                    dm[i] -= lirt.Get(rt[i]) + limz.Get(mz[i]);
                }

                List<int> indicesTolerable2 = new List<int>();
                for (int i = 0; i < dm.Length; i++)
                {
                    if (Math.Abs(dm[i]) < tol)
                    {
                        indicesTolerable2.Add(i);
                    }
                }
                dm = dm.SubArray(indicesTolerable2);
                rt = rt.SubArray(indicesTolerable2);
                xv = GetVals(rt, lenx2, dx);
                nx = xv.Length;

                initParams = InitParams1D(nx);

                RecalibrationFit.SmoothCurves1D(rt, dm, out double[] dm1, out LinearInterpolator lit, xv, initParams, maxCount);
                for (int i = 0; i < dm1.Length; i++)
                {
                    dm1[i] += lirt.Get(rt[i]);
                }
                rtboundedbytol = rt;
                rtcorrections = dm1;
            }

            return (validrawmz, rtboundedbytol, mzcorrections, rtcorrections);
        }

        /// <summary>
        /// Takes maxPoints evenly spaced entries in file order, always including the first and last
        /// entries.
        /// </summary>
        private static void Reduce(int maxPoints, IList<double> dm1, IList<double> rt1, IList<double> mz1, IList<double> intens1, IList<double> ionMob1, out double[] dm, out double[] rt, out double[] mz, out double[] intens, out double[] ionMob, bool intensityDependent, bool tims)
        {
            int len = dm1.Count;
            dm = new double[maxPoints];
            rt = new double[maxPoints];
            mz = new double[maxPoints];
            intens = new double[intensityDependent ? maxPoints : 0];
            ionMob = new double[tims ? maxPoints : 0];
            for (int j = 0; j < maxPoints; j++)
            {
                // Example: maxPoints 7500 and len 15000 give index round(j·14999/7499), so j=1
                // maps to 2 and j=7499 maps to 14999.
                int index = (int)Math.Round((j / (maxPoints - 1.0)) * (len - 1.0));
                dm[j] = dm1[index];
                rt[j] = rt1[index];
                mz[j] = mz1[index];
                if (intensityDependent)
                {
                    intens[j] = intens1[index];
                }
                if (tims)
                {
                    ionMob[j] = ionMob1[index];
                }
            }
        }

        private static void SetIntensityDepCalibration(LinearInterpolator li, GenericPeakListLayerData peakList)
        {
            peakList.Recalibrate3(li);
        }

        /// <summary>
        /// The cast requires a TIMS peak list; both callers guard the call with isTims.
        /// </summary>
        private static void SetMobDepCalibration(LinearInterpolator li, GenericPeakListLayerData peakList)
        {
            ((PeakListLayerDataTims)peakList).Recalibrate4(li);
        }

        private static void SetMzDepCalibration(double[] mz, double[] dmmz, BaseLibS.Ms.RawFileLayer rawFile, GenericPeakListLayerData peakList)
        {
            // Repeated m/z values are collapsed to their median correction, so the spline gets
            // distinct x values.
            RemoveRedundancy(out dmmz, out mz, dmmz, mz);

            int ms1MassRangeCount = rawFile.Ms1MassRangeCount;

            // Sort to be sure of being ordered
            int[] order = mz.Order(); // xs
            dmmz = dmmz.SubArray(order); // ys
            mz = mz.SubArray(order); // xs

            for (int i = 0, n = dmmz.Length; i < n; i++)
            {
                // Corrections are negated before the spline is built, while the time-dependent
                // values below are passed on without negation.
                dmmz[i] = -dmmz[i];
            }
            // The spline built over sorted m/z is applied together with the raw file's MS1 mass
            // range count.
            peakList.Recalibrate2(ms1MassRangeCount, GenericPeakListLayerData.GetSpline(mz, dmmz)); // xs, ys
        }

        private static void SetTimeDepCalibration(double[] rt, double[] dmrt, BaseLibS.Ms.RawFileLayer rawFile, GenericPeakListLayerData peakList, bool isPpm, IntensityDetermination intensityDetermination)
        {
            RemoveRedundancy(out dmrt, out rt, dmrt, rt);

            int[] order = rt.Order(); // xs
            dmrt = dmrt.SubArray(order); // ys
            rt = rt.SubArray(order); // xs

            // Interpolation needs at least two distinct retention times; otherwise every MS1 scan
            // gets a zero correction and CorrectMasses is not called.
            if (dmrt.Length > 1)
            {
                LinearInterpolator rtli = new LinearInterpolator(rt, dmrt); // xs, ys
                rtli.FlattenEnds();
                // One correction per MS1 scan, taken from the interpolated curve at that scan's
                // time.
                double[] rtValues = new double[rawFile.Ms1Count];
                for (int i = 0; i < rtValues.Length; i++)
                {
                    rtValues[i] = rtli.Get(rawFile.GetMs1Time(i));
                }
                peakList.SetTimeDependentMassCorrection(rtValues, isPpm);
                peakList.CorrectMasses(rtValues, isPpm, intensityDetermination);
            }
            else
            {
                double[] rtValues = new double[rawFile.Ms1Count];
                peakList.SetTimeDependentMassCorrection(rtValues, isPpm);
            }
        }

        /// <summary>
        /// Groups by exact rt value and keeps the median dm of each group. Example: rt [1,1,1,2]
        /// with dm [0.1,0.4,0.3,0.5] gives rt [1,2] and dm [0.3,0.5].
        /// </summary>
        public static void RemoveRedundancy(out double[] dm, out double[] rt, double[] dmIn, double[] rtIn)
        {
            Dictionary<double, List<double>> dictionary2 = new Dictionary<double, List<double>>();
            for (int i = 0; i < rtIn.Length; i++)
            {
                if (!dictionary2.ContainsKey(rtIn[i]))
                {
                    dictionary2.Add(rtIn[i], new List<double>());
                }
                dictionary2[rtIn[i]].Add(dmIn[i]);
            }
            // Dictionary key order is not guaranteed, which is why both callers sort the result
            // afterwards.
            rt = dictionary2.Keys.ToArray();
            dm = new double[rt.Length];
            for (int j = 0; j < rt.Length; j++)
            {
                dm[j] = dictionary2[rt[j]].Median();
            }
        }

        /// <summary>
        /// An empty array comes back when either axis has no knots; otherwise there are nx + ny - 1
        /// start values.
        /// </summary>
        private static double[] InitParams2D(int nx, int ny)
        {
            if (nx == 0 || ny == 0)
            {
                return new double[0];
            }
            // The fixed seed 7 gives the same start values on every call, so fits are
            // reproducible.
            Random2 rnd = new Random2(7);
            double[] initParams = new double[nx + ny - 1];
            for (int i = 0; i < initParams.Length; i++)
            {
                initParams[i] = rnd.NextGaussian();
            }
            return initParams;
        }

        private static double[] InitParams3D(int nx, int ny, int degree)
        {
            if (nx == 0 || ny == 0)
            {
                return new double[0];
            }
            Random2 rnd = new Random2(7);
            double[] initParams = new double[nx + ny - 1 + degree];
            for (int i = 0; i < initParams.Length; i++)
            {
                initParams[i] = rnd.NextGaussian();
            }
            return initParams;
        }

        /// <summary>
        /// With nx 0 this returns an empty array, just as the zero check in the other initialisers
        /// does.
        /// </summary>
        private static double[] InitParams1D(int nx)
        {
            Random2 rnd = new Random2(7);
            double[] initParams = new double[nx];
            for (int i = 0; i < initParams.Length; i++)
            {
                initParams[i] = rnd.NextGaussian();
            }
            return initParams;
        }

        /// <summary>
        /// Chooses knot positions from the unique values: a new knot needs more than len values
        /// since the previous knot and a gap larger than dx. Example: values 0..100 in steps of 1,
        /// with len 25 and dx 0.1, give knots 0, 25, 51 and 77, and the last one becomes 100.
        /// </summary>
        internal static double[] GetVals(IList<double> x, int len, double dx)
        {
            x = x.UniqueValues();
            if (x.Count == 0)
            {
                return new double[0];
            }

            List<double> values3 = new List<double>();

            int counter = 0;
            values3.Add(x[0]);
            foreach (double val in x)
            {
                counter++;
                // counter also counts x[0], so the first added knot is x[len] when gaps exceed dx.
                if (counter > len && val - values3[values3.Count - 1] > dx)
                {
                    values3.Add(val);
                    counter = 0;
                }
            }

            // The last knot is swapped for the final value so the knots reach the end of the
            // range. If only x[0] was added, the result is just the final value.
            values3.RemoveAt(values3.Count - 1);
            values3.Add(x[x.Count - 1]);

            return values3.ToArray();
        }
    }
}
