/*
 * Runs a timsTOF DIA library search as three calibration stages; each stage calls the inherited
 * FindBestMatches with tighter settings and then derives the next calibration from matches read
 * back per range through ReadDiaDataProcessed. The helpers share one pattern: loop over the
 * nranges slices, keep matches whose Qvalue is at or below a cutoff, collect parallel arrays, then
 * fit or summarise them. ProcessImpl3 reads linearRtRecalData, linearDeltaRt and the m/z fields
 * that ProcessImpl2 assigns, so the stages run in order. Retention time and m/z come first; ion
 * mobility (1/K0) is calibrated last, after nonlinear m/z calibration.
 */
using BaseLibS.Mol;
using BaseLibS.Num;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Dia.Activities;
using DorleRaLibS.Domains.Peptides.Dia.Data;
using DorleRaLibS.Domains.Peptides.Dia.Library;
using DorleRaLibS.Domains.Peptides.Matching;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorleRaLibS.Domains.Peptides.Dia.DataTims
{
    /// <summary>
    /// Adds per-library ion-mobility calibration and region fields to the retention-time and m/z
    /// state inherited from LibraryDia.
    /// </summary>
    [Serializable]
    public class LibraryDiaTims : LibraryDia
    {
        /// <summary>
        /// Per-library ion-mobility region from DetermineImsRegion. An entry is null when residuals
        /// are negligible or no target points remain. It is passed only to the final search.
        /// </summary>
        private RecalRegion[] imsRegion;
        /// <summary>
        /// Per-library linear map that takes a measured 1/K0 (from ind2K0Inv of a match's ImsInd)
        /// onto the library 1/K0 scale.
        /// </summary>
        private LinearRecalibration[] linearImsRecalData;
        /// <summary>
        /// Per-library 1/K0 window: DiaRecal.recalNwindows times the FWHM of recalibrated-measured
        /// minus library 1/K0. It is NaN for a library with no usable matches.
        /// </summary>
        private double[] linearDeltaIms;

        public override void ProcessImpl1(GroupParams gp, int nthreads, int nranges, int nlibs,
            string basePath, Modification[] fixedMods, IDiaScoringMethod scoringMethod, double[] rts,
            Func<int, double> ind2K0Inv, double recalNwindowsMass1)
        {
            // First search with initial ppm tolerances and no RT or ion-mobility calibration.
            // double.MaxValue as the per-library RT and ion-mobility windows leaves both
            // unrestricted. 2.5 sits in the slot where later searches pass gp.diaMinScore.
            FindBestMatches(nranges, null, ArrayUtils.FillArray(double.MaxValue, nlibs), null, null, null,
                gp.diaInitialPrecMassTolPpm, gp.diaInitialFragMassTolPpm, null, ArrayUtils.FillArray(double.MaxValue, nlibs), null,
                2.5, rts, ind2K0Inv, scoringMethod, fixedMods, nthreads, basePath, gp, false, null, null);
        }

        public override void ProcessImpl2(GroupParams gp, int nthreads, int nranges, int nlibs,
            string basePath, Modification[] fixedMods, IDiaScoringMethod scoringMethod, double[] rts,
            Func<int, double> ind2K0Inv, double recalNwindowsMass1)
        {
            // A linear RT fit is used only when gradient lengths differ; otherwise a constant
            // shift is fitted. Both read matches at or below recalQvalue.
            linearRtRecalData = differentGradientLengths ? DiaRecal.PerformLinearRtCalibration(this,
                nranges, basePath, rts, recalQvalue, nlibs) : DiaRecal.PerformConstantRtCalibration(this,
                nranges, basePath, rts, LibraryDia.recalQvalue, nlibs);
            // The RT window is measured against the fit just made, so it must follow it.
            linearDeltaRt = DiaRecal.DetermineDeltaRt(this, nranges, basePath, rts, LibraryDia.recalQvalue,
                linearRtRecalData);

            // Same initial mass tolerances as the first pass, but RT is now recalibrated and
            // windowed, which is what the mass calibration below is derived from.
            FindBestMatches(nranges, linearRtRecalData, linearDeltaRt, null, null, null,
                gp.diaInitialPrecMassTolPpm, gp.diaInitialFragMassTolPpm, null, ArrayUtils.FillArray(double.MaxValue, nlibs), null, 2.5,
                rts, ind2K0Inv, scoringMethod, fixedMods, nthreads, basePath, gp, false, null, null);

            // Both constant calibrations reduce to the most frequent ppm deviation of matched
            // peaks. The tolerances that follow are measured after applying these offsets.
            linearPrecMzRecalData = PerformConstantPrecMassCalibration(
                nranges, basePath, recalQvalue, gp.intensityDependentCalibration);
            linearFragMzRecalData = PerformConstantFragMassCalibration(
                nranges, basePath, recalQvalue, gp.intensityDependentCalibration);
            linearPrecMassTolPpm = DeterminePrecMassTols(nranges, basePath, recalQvalue,
                linearPrecMzRecalData, recalNwindowsMass1);
            linearFragMassTolPpm = DetermineFragMassTols(nranges, basePath, recalQvalue,
                linearFragMzRecalData, recalNwindowsMass1);

            // Search with constant m/z offsets and the learned ppm tolerances. The score slot
            // drops to 1.01.
            FindBestMatches(nranges, linearRtRecalData, linearDeltaRt, null, linearPrecMzRecalData, linearFragMzRecalData,
                linearPrecMassTolPpm, linearFragMassTolPpm, null, ArrayUtils.FillArray(double.MaxValue, nlibs),
                null, 1.01, rts, ind2K0Inv, scoringMethod, fixedMods, nthreads, basePath, gp, false, null, null);
        }

        public override void ProcessImpl3(GroupParams gp, int nthreads, int nranges, int nlibs,
            string basePath, Modification[] fixedMods, IDiaScoringMethod scoringMethod, double[] rts,
            Func<int, double> ind2K0Inv, double recalNwindowsMass1)
        {
            // The RT region uses regionQvalue rather than recalQvalue and is built on the linear
            // RT calibration.
            rtRegion = DiaRecal.DetermineRtRegion(
                this, nranges, basePath, rts, LibraryDia.regionQvalue, linearRtRecalData);
            FindBestMatches(nranges, linearRtRecalData, linearDeltaRt, rtRegion, linearPrecMzRecalData, linearFragMzRecalData,
                linearPrecMassTolPpm, linearFragMassTolPpm, null, ArrayUtils.FillArray(double.MaxValue, nlibs),
                null, gp.diaMinScore, rts, ind2K0Inv, scoringMethod, fixedMods, nthreads, basePath, gp, false, null, null);

            // Nonlinear m/z calibration is fitted on matches from the RT-region search just above.
            // The tolerances are then re-estimated against it.
            nonlinearPrecMzRecalData = PerformNonlinearPrecMassCalibration(
                nranges, basePath, LibraryDia.recalQvalue, gp, rts);
            nonlinearFragMzRecalData = PerformNonlinearFragMassCalibration(
                nranges, basePath, LibraryDia.recalQvalue, gp, rts);
            nonlinearPrecMassTolPpm = DeterminePrecMassTols(nranges, basePath, LibraryDia.recalQvalue,
                nonlinearPrecMzRecalData, recalNwindowsMass1);
            nonlinearFragMassTolPpm = DetermineFragMassTols(nranges, basePath, LibraryDia.recalQvalue,
                nonlinearFragMzRecalData, recalNwindowsMass1);

            FindBestMatches(nranges, linearRtRecalData, linearDeltaRt, rtRegion, nonlinearPrecMzRecalData, nonlinearFragMzRecalData,
                nonlinearPrecMassTolPpm, nonlinearFragMassTolPpm, null, ArrayUtils.FillArray(double.MaxValue, nlibs), null, gp.diaMinScore,
                rts, ind2K0Inv, scoringMethod, fixedMods, nthreads, basePath, gp, false, null, null);

            // Ion-mobility calibration is derived from matches of the nonlinear-mass search.
            // DetermineDeltaIms needs linearImsRecalData, so the two stay in this order.
            linearImsRecalData = PerformLinearImsCalibration(nranges, basePath, ind2K0Inv, LibraryDia.recalQvalue, nlibs);
            linearDeltaIms = DetermineDeltaIms(nranges, basePath, ind2K0Inv, LibraryDia.recalQvalue, linearImsRecalData);
            FindBestMatches(nranges, linearRtRecalData, linearDeltaRt, rtRegion, nonlinearPrecMzRecalData, nonlinearFragMzRecalData,
                nonlinearPrecMassTolPpm, nonlinearFragMassTolPpm, linearImsRecalData, linearDeltaIms, null, gp.diaMinScore,
                rts, ind2K0Inv, scoringMethod, fixedMods, nthreads, basePath, gp, false, null, null);
            // The region is computed after the search that already applies IMS calibration and
            // window, so it reflects those matches.
            imsRegion = DetermineImsRegion(nranges, basePath, ind2K0Inv, LibraryDia.regionQvalue, linearImsRecalData);

            // A learned tolerance is used only when the hard filter is on and adaptive accuracy is
            // off. Otherwise the initial tolerance is passed.
            double precTol = hardPrecMzFilter && !gp.diaAdaptiveMassAccuracy ? nonlinearPrecMassTolPpm : gp.diaInitialPrecMassTolPpm;
            double fragTol = hardFragMzFilter && !gp.diaAdaptiveMassAccuracy ? nonlinearFragMassTolPpm : gp.diaInitialFragMassTolPpm;

            // Without adaptive accuracy the inherited moving-accuracy fields are passed unchanged
            // to the final search.
            if (gp.diaAdaptiveMassAccuracy)
            {
                movingPrecMassAccuracy = DiaRecal.DetermineMovingPrecMassAccuracy(this, nranges,
                    basePath, recalQvalue, nonlinearPrecMzRecalData, recalNwindowsMass1);
                movingFragMassAccuracy = DiaRecal.DetermineMovingFragMassAccurary(this, nranges,
                    basePath, recalQvalue, nonlinearFragMzRecalData, recalNwindowsMass1);
            }
            // Final search with every calibration and region applied. This is the only call
            // passing true with the moving mass accuracies.
            FindBestMatches(nranges, linearRtRecalData, linearDeltaRt, rtRegion, nonlinearPrecMzRecalData, nonlinearFragMzRecalData,
                precTol, fragTol, linearImsRecalData, linearDeltaIms, imsRegion, gp.diaMinScore,
                rts, ind2K0Inv, scoringMethod, fixedMods, nthreads, basePath, gp, true, movingPrecMassAccuracy, movingFragMassAccuracy);
        }

        /// <summary>
        /// Produces one region per calibration entry, so the array length follows imsRecalData, not
        /// nlibs.
        /// </summary>
        internal RecalRegion[] DetermineImsRegion(int nranges, string basePath, Func<int, double> ind2K0Inv,
            double qvalue, LinearRecalibration[] imsRecalData)
        {
            RecalRegion[] imsRegion = new RecalRegion[imsRecalData.Length];
            for (int lib = 0; lib < imsRegion.Length; lib++)
            {
                imsRegion[lib] = DetermineImsRegion(nranges, basePath, ind2K0Inv,
                    qvalue, imsRecalData[lib], lib);
            }
            return imsRegion;
        }

        internal RecalRegion DetermineImsRegion(int nranges, string basePath, Func<int, double> ind2K0Inv,
            double qvalue, LinearRecalibration imsRecalData, int lib)
        {
            // k0Inv holds library 1/K0 and k0InvPred the measured 1/K0; the residual is library
            // minus recalibrated measured.
            var (k0Inv, k0InvPred, decoy) = GetImsCalibrationData(nranges, basePath, ind2K0Inv, qvalue, lib);
            double[] imsResiduals = new double[k0Inv.Length];
            double maxAbsResidual = 0;
            for (int i = 0; i < imsResiduals.Length; i++)
            {
                imsResiduals[i] = k0Inv[i] - imsRecalData.Recalibrate(k0InvPred[i]);
                maxAbsResidual = Math.Max(maxAbsResidual, Math.Abs(imsResiduals[i]));
            }
            // Empty data leaves maxAbsResidual at 0 and returns null. A NaN residual makes
            // Math.Max yield NaN, so this check fails and NaN points are dropped by the filter
            // below instead.
            if (maxAbsResidual < 1E-07)
                return null;

            // Only target points with a defined residual enter the regression; decoys are kept by
            // GetImsCalibrationData and removed here.
            var inds = new List<int>();
            for (int i = 0; i < decoy.Length; i++)
                if (!decoy[i] && !double.IsNaN(imsResiduals[i]))
                    inds.Add(i);
            if (inds.Count == 0)
                return null;
            // Regresses residual against measured 1/K0 to give the region's points, values, fitted
            // values and envelope.
            var (points, values, valuesFit, envelope) =
                DensityEstimation.Regression(ArrayUtils.SubArray(k0InvPred, inds),
                ArrayUtils.SubArray(imsResiduals, inds));
            RecalRegion region = new RecalRegion(points, values, valuesFit, envelope, 0.5);
            return region;
        }

        /// <summary>
        /// Per-library 1/K0 window. It takes every match of this library at or below qvalue, decoys
        /// included, and skips NaN deviations. For example, a deviation FWHM of 0.01 becomes 0.01 ×
        /// DiaRecal.recalNwindows.
        /// </summary>
        private double DetermineDeltaIms(int nranges, string rawFilePath, Func<int, double> ind2K0Inv,
            double qvalue, LinearRecalibration imsRecalData, int lib)
        {
            List<double> ks = new List<double>();
            for (int i = 0; i < nranges; i++)
            {
                DiaSliceData sliceData = ReadDiaDataProcessed(rawFilePath, i);
                foreach (var match in sliceData.Matches)
                {
                    if (match.LibraryInd != lib)
                        continue;
                    if (match.Qvalue > qvalue)
                        continue;
                    double k0 = imsRecalData.Recalibrate(ind2K0Inv(match.ImsInd));
                    double value = k0 - match.LibraryK0Inv;
                    if (!double.IsNaN(value))
                        ks.Add(value);
                }
            }
            if (ks.Count == 0)
                return double.NaN;
            return DiaRecal.recalNwindows * ArrayUtils.FullWidthHalfMaximum(ks);
        }

        private double[] DetermineDeltaIms(int nranges, string rawFilePath, Func<int, double> ind2K0Inv,
            double qvalue, LinearRecalibration[] imsRecalData)
        {
            double[] deltaIms = new double[imsRecalData.Length];
            for (int lib = 0; lib < deltaIms.Length; lib++)
            {
                deltaIms[lib] = DetermineDeltaIms(nranges, rawFilePath, ind2K0Inv, qvalue, imsRecalData[lib], lib);
            }
            return deltaIms;
        }

        /// <summary>
        /// Only target points where both the library and measured 1/K0 are finite are fitted. The
        /// variables named targetRts and realRts hold measured and library 1/K0 values.
        /// </summary>
        private LinearRecalibration PerformLinearImsCalibrationSingleLib(int nranges, string basePath,
            Func<int, double> ind2K0Inv, double qvalue, int lib)
        {
            var (k0Inv, k0InvPred, decoy) = GetImsCalibrationData(nranges, basePath, ind2K0Inv, qvalue, lib);
            List<int> inds = new List<int>();
            for (int i = 0; i < k0Inv.Length; i++)
                if (!decoy[i] && !double.IsNaN(k0InvPred[i]) && !double.IsInfinity(k0InvPred[i])
                    && !double.IsNaN(k0Inv[i]) && !double.IsInfinity(k0Inv[i]))
                    inds.Add(i);

            double[] targetRts = ArrayUtils.SubArray(k0InvPred, inds);
            double[] realRts = ArrayUtils.SubArray(k0Inv, inds);

            // Fits library 1/K0 against measured 1/K0 with NumUtils.Medfit; its intercept and
            // slope build the calibration.
            NumUtils.Medfit(targetRts, realRts, out double r0, out double r1, out double absd);
            LinearRecalibration imsRecalData = new LinearRecalibration(r1, r0);

            return imsRecalData;
        }

        /// <summary>
        /// Calibrates each library index 0..nlibs-1 independently from its own matches.
        /// </summary>
        private LinearRecalibration[] PerformLinearImsCalibration(int nranges, string basePath,
            Func<int, double> ind2K0Inv, double qvalue, int nlibs)
        {
            LinearRecalibration[] linearImsRecalData = new LinearRecalibration[nlibs];
            for (int lib = 0; lib < linearImsRecalData.Length; lib++)
            {
                linearImsRecalData[lib] = PerformLinearImsCalibrationSingleLib(
                    nranges, basePath, ind2K0Inv, qvalue, lib);
            }
            return linearImsRecalData;
        }

        public override DiaSliceData ReadDiaDataUnprocessed(string rawFilePath, int i)
        {
            // Unprocessed slice data is stored under the base path with "_tmp" appended; processed
            // data uses the path unchanged.
            return DiaDataFactoryTims.Read(rawFilePath + "_tmp", i);
        }

        public override DiaSliceData ReadDiaDataProcessed(string rawFilePath, int i)
        {
            return DiaDataFactoryTims.Read(rawFilePath, i);
        }

        /// <summary>
        /// Returns three parallel arrays for one library's matches at or below qvalue: library
        /// 1/K0, measured 1/K0 via ind2K0Inv(ImsInd), and the decoy flag. Decoys are included;
        /// callers filter them.
        /// </summary>
        private (double[], double[], bool[]) GetImsCalibrationData(int nranges, string rawFilePath,
            Func<int, double> ind2K0Inv, double qvalue, int lib)
        {
            List<double> ks = new List<double>();
            List<double> ksPred = new List<double>();
            List<bool> decoy = new List<bool>();
            for (int i = 0; i < nranges; i++)
            {
                DiaSliceData sliceData = ReadDiaDataProcessed(rawFilePath, i);
                foreach (var match in sliceData.Matches)
                {
                    if (match.LibraryInd != lib)
                        continue;
                    if (match.Qvalue <= qvalue)
                    {
                        ks.Add(match.LibraryK0Inv);
                        ksPred.Add(ind2K0Inv(match.ImsInd));
                        decoy.Add(match.IsDecoy);
                    }
                }
            }
            return (ks.ToArray(), ksPred.ToArray(), decoy.ToArray());
        }

        private IDiaMzRecalibrationData PerformConstantFragMassCalibration(int nranges, string basePath,
            double qvalue, bool intensDependentRecal)
        {
            // mzs here are already ppm deviations from DeltaMzsPpm, so the constant is the most
            // frequent ppm error. Only that array is used.
            var (mzs, mzPreds, mzCharges, ints0, ions) = GetFragMassCalibrationData(nranges, basePath, qvalue, intensDependentRecal);
            double constMass = ArrayUtils.MostFrequentValue(mzs);
            return new ConstantMzRecalibration(constMass);
        }

        /// <summary>
        /// Tolerance = recalNwindows1 × FWHM of precursor ppm deviations after calibration. For
        /// example, a calibrated mass of 1000.002 against CalcPrecMass 1000.000 gives +2 ppm.
        /// Matches without a precursor profile (index &lt; 0) are skipped.
        /// </summary>
        private double DeterminePrecMassTols(int nranges, string basePath, double qvalue,
            IDiaMzRecalibrationData precMzRecalData, double recalNwindows1)
        {
            List<double> deltaMassesTh = new List<double>();
            for (int j = 0; j < nranges; j++)
            {
                // The cast requires processed slices to be DiaSliceDataTims; any other type throws
                // InvalidCastException.
                DiaSliceDataTims diaData = (DiaSliceDataTims)ReadDiaDataProcessed(basePath, j);
                var matches = diaData.Matches;
                foreach (var match in matches)
                {
                    if (match.Qvalue > qvalue)
                        continue;
                    if (match.PrecMatchProfileInd < 0)
                        continue;

                    PeakProfileTims precProf = diaData.Precursors[match.PrecMatchProfileInd];
                    // 2 is the same argument GetPrecMassCalibrationData passes for precursors;
                    // fragments use 1.
                    double massTh = precProf.GetMass(precMzRecalData, 2);

                    double deltaMassPpmTh = (massTh - match.CalcPrecMass) / match.CalcPrecMass * 1000000;
                    deltaMassesTh.Add(deltaMassPpmTh);
                }
            }
            return recalNwindows1 * ArrayUtils.FullWidthHalfMaximum(deltaMassesTh);
        }

        private double DetermineFragMassTols(int nranges, string basePath, double qvalue,
            IDiaMzRecalibrationData fragMzRecalData, double recalNwindows1)
        {
            List<double> deltaMassesTh = new List<double>();
            for (int j = 0; j < nranges; j++)
            {
                DiaSliceDataTims diaData = (DiaSliceDataTims)ReadDiaDataProcessed(basePath, j);
                var matches = diaData.Matches;
                foreach (var match in matches)
                {
                    if (match.Qvalue > qvalue)
                        continue;

                    // FragMatchProfileInds and CalcFragMasses are indexed in parallel, one slot
                    // per fragment. Unmatched slots hold a negative index.
                    for (int i = 0; i < match.FragMatchProfileInds.Length; i++)
                    {
                        if (match.FragMatchProfileInds[i] < 0)
                            continue;

                        PeakProfileTims fragProf = diaData.Fragments[match.FragMatchProfileInds[i]];
                        double massTh = fragProf.GetMass(fragMzRecalData, 1);

                        double deltaMassPpmTh = (massTh - match.CalcFragMasses[i]) / match.CalcFragMasses[i] * 1000000;
                        deltaMassesTh.Add(deltaMassPpmTh);
                    }
                }
            }
            return recalNwindows1 * ArrayUtils.FullWidthHalfMaximum(deltaMassesTh);
        }

        private IDiaMzRecalibrationData PerformConstantPrecMassCalibration(int nranges, string basePath,
            double qvalue, bool intensDependentRecal)
        {
            // Same most-frequent-ppm-deviation reduction as the fragment version, over precursor
            // profiles.
            var (mzs, mzPreds, mzCharges, ints0, ionMobInds) = GetPrecMassCalibrationData(nranges, basePath, qvalue, intensDependentRecal);
            double constMass = ArrayUtils.MostFrequentValue(mzs);
            return new ConstantMzRecalibration(constMass);
        }

        private IDiaMzRecalibrationData PerformNonlinearPrecMassCalibration(int nranges, string basePath,
            double qvalue, GroupParams gp, double[] rts)
        {
            var (mzs, mzPreds, mzCharges, ints0, ionMobInds) =
                GetPrecMassCalibrationData(nranges, basePath, qvalue, gp.intensityDependentCalibration);

            // The mzCharges values are used as indices into rts to give each point a retention
            // time. Ion-mobility indices are scaled by timsStep first.
            var (calTimeMzs, calTimeIms, calMzMzs, calImsWeights, timeLs, mzLs) =
                Recalibration.FirstSearchRecalibration(
                    gp.centroidMatchTol, gp.intensityDependentCalibration, false, false,
                    mzs, ArrayUtils.SubArray(rts, mzCharges), mzPreds, DiaRecal.TransformIntensities(ints0),
                    TransformIonMobInds(ionMobInds, gp.timsStep));

            // Combines an m/z-dependent spline and a time-dependent correction array into one
            // nonlinear calibration.
            CubicSpline mzRecalFun = DiaRecal.GetMzDepCalibration(calTimeMzs, calMzMzs);
            double[] timeRecalFun = DiaRecal.GetTimeDepCalibration(calTimeIms, calImsWeights, rts);

            return new NonlinearMzRecalibration(mzRecalFun, timeRecalFun, timeLs, mzLs, gp.timsStep);
        }

        private IDiaMzRecalibrationData PerformNonlinearFragMassCalibration(int nranges, string basePath,
            double qvalue, GroupParams gp, double[] rts)
        {
            var (mzs, mzPreds, mzCharges, ints0, ionMobInds) =
                GetFragMassCalibrationData(nranges, basePath, qvalue, gp.intensityDependentCalibration);

            // Identical fitting path to the precursor version, fed with fragment data.
            var (calTimeMzs, calTimeIms, calMzMzs, calImsWeights, timeLs, mzLs) =
                Recalibration.FirstSearchRecalibration(
                    gp.centroidMatchTol, gp.intensityDependentCalibration, false, false,
                    mzs, ArrayUtils.SubArray(rts, mzCharges), mzPreds, DiaRecal.TransformIntensities(ints0),
                    TransformIonMobInds(ionMobInds, gp.timsStep));

            CubicSpline mzRecalFun = DiaRecal.GetMzDepCalibration(calTimeMzs, calMzMzs);
            double[] timeRecalFun = DiaRecal.GetTimeDepCalibration(calTimeIms, calImsWeights, rts);

            return new NonlinearMzRecalibration(mzRecalFun, timeRecalFun, timeLs, mzLs, gp.timsStep);
        }

        private static double[] TransformIonMobInds(int[] ionMobInds, int gpTimsStep)
        {
            double[] ims = new double[ionMobInds.Length];
            for (int i = 0; i < ims.Length; i++)
                ims[i] = ionMobInds[i] * gpTimsStep;
            return ims;
        }

        /// <summary>
        /// The deviations in ppm of the measured m/z from the m/z calculated for them.
        /// </summary>
        private static IEnumerable<double> DeltaMzsPpm(double[] mzs, double[] mzPreds)
        {
            // For example, a measured 500.001 against a calculated 500.000 gives 2 ppm.
            return mzs.Select((mz, i) => (mz - mzPreds[i]) / mzPreds[i] * 1e6);
        }

        private (double[], double[], int[], double[], int[]) GetFragMassCalibrationData(int nranges, string basePath,
            double qvalue, bool intensDependentRecal)
        {
            List<double> mzs = new List<double>();
            List<double> mzPreds = new List<double>();
            List<int> mzCharges = new List<int>();
            List<double> ints0 = new List<double>();
            List<int> ionMobInds = new List<int>();
            for (int j = 0; j < nranges; j++)
            {
                DiaSliceDataTims diaData = (DiaSliceDataTims)ReadDiaDataProcessed(basePath, j);
                var matches = diaData.Matches;
                foreach (DiaLibraryMatch match in matches)
                {
                    if (match.Qvalue > qvalue)
                        continue;
                    for (int i = 0; i < match.FragMatchProfileInds.Length; i++)
                    {
                        if (match.FragMatchProfileInds[i] < 0)
                            continue;
                        PeakProfileTims fragProfile = diaData.Fragments[match.FragMatchProfileInds[i]];
                        // GetMzRecalData returns parallel arrays for one profile. mzs is stored as
                        // ppm deviation, while mzPreds keeps the calculated values.
                        var (mzs0, mzPreds0, mzCharges0, ints00, ionMobInds0) =
                            fragProfile.GetMzRecalData(match.CalcFragMasses[i], 1);
                        mzs.AddRange(DeltaMzsPpm(mzs0, mzPreds0));
                        mzPreds.AddRange(mzPreds0);
                        mzCharges.AddRange(mzCharges0);
                        // Intensities are collected only when intensDependentRecal is set.
                        // Otherwise ints0 comes back empty while the other arrays keep their full
                        // length.
                        if (intensDependentRecal)
                            ints0.AddRange(ints00);
                        ionMobInds.AddRange(ionMobInds0);
                    }
                }
            }
            return (mzs.ToArray(), mzPreds.ToArray(), mzCharges.ToArray(), ints0.ToArray(), ionMobInds.ToArray());
        }

        /// <summary>
        /// Precursor counterpart of GetFragMassCalibrationData: one profile per match, skipped when
        /// PrecMatchProfileInd is negative, with 2 passed to GetMzRecalData.
        /// </summary>
        private (double[], double[], int[], double[], int[]) GetPrecMassCalibrationData(int nranges, string basePath,
            double qvalue, bool intensDependentRecal)
        {
            List<double> mzs = new List<double>();
            List<double> mzPreds = new List<double>();
            List<int> mzCharges = new List<int>();
            List<double> ints0 = new List<double>();
            List<int> ionMobInds = new List<int>();
            for (int j = 0; j < nranges; j++)
            {
                DiaSliceDataTims diaData = (DiaSliceDataTims)ReadDiaDataProcessed(basePath, j);
                var matches = diaData.Matches;
                foreach (var match in matches)
                {
                    if (match.Qvalue > qvalue)
                        continue;
                    if (match.PrecMatchProfileInd < 0)
                        continue;
                    PeakProfileTims precProfile = diaData.Precursors[match.PrecMatchProfileInd];
                    var (mzs0, mzPreds0, mzCharges0, ints00, ionMobInds0) =
                        precProfile.GetMzRecalData(match.CalcPrecMass, 2);
                    mzs.AddRange(DeltaMzsPpm(mzs0, mzPreds0));
                    mzPreds.AddRange(mzPreds0);
                    mzCharges.AddRange(mzCharges0);
                    if (intensDependentRecal)
                        ints0.AddRange(ints00);
                    ionMobInds.AddRange(ionMobInds0);
                }
            }
            return (mzs.ToArray(), mzPreds.ToArray(), mzCharges.ToArray(), ints0.ToArray(), ionMobInds.ToArray());
        }
    }
}
