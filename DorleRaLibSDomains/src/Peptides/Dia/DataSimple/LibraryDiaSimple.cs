/*
 * Runs the staged library search for runs without ion mobility. Each stage fits calibrations from
 * the matches that the previous search left in the processed slices, then searches again with
 * them. ProcessImpl2 fits a retention-time calibration and window, then constant precursor and
 * fragment mass shifts with their tolerances. ProcessImpl3 adds a retention-time region, nonlinear
 * mass calibrations and, optionally, moving mass accuracies before the last search. ProcessImpl3
 * reads calibration fields that ProcessImpl2 sets, so it depends on that stage having run. All
 * calibration data come from GetMatchedProfiles, which rereads every processed slice and keeps
 * matches at or below a q-value.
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

namespace DorleRaLibS.Domains.Peptides.Dia.DataSimple
{
    /// <summary>
    /// The library search of runs without ion mobility: each round searches every slice, then
    /// fits the retention-time and mass calibrations and tolerances that narrow the next round.
    /// </summary>
    [Serializable]
    public class LibraryDiaSimple : LibraryDia
    {
        /// <summary>
        /// Only searches and fits nothing, so it sets none of the calibration fields that the later
        /// stages read.
        /// </summary>
        public override void ProcessImpl1(GroupParams gp, int nthreads, int nranges, int nlibs,
            string basePath, Modification[] fixedMods, IDiaScoringMethod scoringMethod, double[] rts,
            Func<int, double> ind2K0Inv, double recalNwindowsMass1)
        {
            // First pass: no calibration, unbounded retention-time window, initial mass
            // tolerances and a fixed score cutoff of 2.5, only to gather matches for the next
            // stage.
            FindBestMatches(nranges, null, ArrayUtils.FillArray(double.MaxValue, nlibs), null, null, null,
                gp.diaInitialPrecMassTolPpm, gp.diaInitialFragMassTolPpm, null, ArrayUtils.FillArray(double.MaxValue, nlibs), null,
                2.5, rts, ind2K0Inv, scoringMethod, fixedMods, nthreads, basePath, gp, false, null, null);
        }

        public override void ProcessImpl2(GroupParams gp, int nthreads, int nranges, int nlibs,
            string basePath, Modification[] fixedMods, IDiaScoringMethod scoringMethod, double[] rts,
            Func<int, double> ind2K0Inv, double recalNwindowsMass1)
        {
            // With different gradient lengths the retention times are mapped linearly, otherwise
            // by a constant shift; both read the matches currently stored for the slices at
            // q-value recalQvalue.
            linearRtRecalData = differentGradientLengths ? DiaRecal.PerformLinearRtCalibration(this,
                nranges, basePath, rts, recalQvalue, nlibs) : DiaRecal.PerformConstantRtCalibration(this,
                nranges, basePath, rts, recalQvalue, nlibs);
            // DetermineDeltaRt takes the calibration just fitted as input, so it must follow it.
            linearDeltaRt = DiaRecal.DetermineDeltaRt(this, nranges, basePath, rts, recalQvalue, linearRtRecalData);
            // Second search: calibrated retention times within linearDeltaRt, but still
            // uncalibrated masses at the initial tolerances and the 2.5 cutoff; the mass
            // calibrations below are fitted on its matches.
            FindBestMatches(nranges, linearRtRecalData, linearDeltaRt, null, null, null,
                gp.diaInitialPrecMassTolPpm, gp.diaInitialFragMassTolPpm, null, ArrayUtils.FillArray(double.MaxValue, nlibs), null, 2.5,
                rts, ind2K0Inv, scoringMethod, fixedMods, nthreads, basePath, gp, false, null, null);

            // The mass calibrations read the matches of the search just before.
            linearPrecMzRecalData = PerformConstantMassCalibration(nranges, basePath, recalQvalue, true);
            linearFragMzRecalData = PerformConstantMassCalibration(nranges, basePath, recalQvalue, false);
            // Each tolerance is measured with its own calibration applied, so the calibration must
            // be fitted first.
            linearPrecMassTolPpm = DetermineMassTol(nranges, basePath, recalQvalue, linearPrecMzRecalData, recalNwindowsMass1, true);
            linearFragMassTolPpm = DetermineMassTol(nranges, basePath, recalQvalue, linearFragMzRecalData, recalNwindowsMass1, false);
            // Third search with the calibrated masses and the fitted tolerances; the score cutoff
            // drops to 1.01.
            FindBestMatches(nranges, linearRtRecalData, linearDeltaRt, null, linearPrecMzRecalData, linearFragMzRecalData,
                linearPrecMassTolPpm, linearFragMassTolPpm, null, ArrayUtils.FillArray(double.MaxValue, nlibs),
                null, 1.01, rts, ind2K0Inv, scoringMethod, fixedMods, nthreads, basePath, gp, false, null, null);
        }

        public override void ProcessImpl3(GroupParams gp, int nthreads, int nranges, int nlibs,
            string basePath, Modification[] fixedMods, IDiaScoringMethod scoringMethod, double[] rts,
            Func<int, double> ind2K0Inv, double recalNwindowsMass1)
        {
            // The region uses regionQvalue rather than recalQvalue and reads the matches of the
            // last search of ProcessImpl2.
            rtRegion = DiaRecal.DetermineRtRegion(this, nranges, basePath, rts, regionQvalue, linearRtRecalData);
            // Search restricted to that region, now with the configured minimum score; the
            // nonlinear calibrations below are fitted on its matches.
            FindBestMatches(nranges, linearRtRecalData, linearDeltaRt, rtRegion, linearPrecMzRecalData, linearFragMzRecalData,
                linearPrecMassTolPpm, linearFragMassTolPpm, null, ArrayUtils.FillArray(double.MaxValue, nlibs),
                null, gp.diaMinScore, rts, ind2K0Inv, scoringMethod, fixedMods, nthreads, basePath, gp, false, null, null);

            // These calibrations depend on m/z and retention time; the tolerances that follow come
            // from the deviations left after applying them.
            nonlinearPrecMzRecalData = PerformNonlinearMassCalibration(nranges, basePath, recalQvalue, gp, rts, true);
            nonlinearFragMzRecalData = PerformNonlinearMassCalibration(nranges, basePath, recalQvalue, gp, rts, false);
            nonlinearPrecMassTolPpm = DetermineMassTol(nranges, basePath, recalQvalue, nonlinearPrecMzRecalData, recalNwindowsMass1, true);
            nonlinearFragMassTolPpm = DetermineMassTol(nranges, basePath, recalQvalue, nonlinearFragMzRecalData, recalNwindowsMass1, false);

            // Calibrated tolerances filter hard only without adaptive accuracy; otherwise the
            // initial tolerances are passed and the moving accuracies narrow them.
            double precTol = hardPrecMzFilter && !gp.diaAdaptiveMassAccuracy ? nonlinearPrecMassTolPpm : gp.diaInitialPrecMassTolPpm;
            double fragTol = hardFragMzFilter && !gp.diaAdaptiveMassAccuracy ? nonlinearFragMassTolPpm : gp.diaInitialFragMassTolPpm;
            // The moving accuracies need matches found under the nonlinear calibrations and their
            // fitted tolerances, so one more search runs before they are determined.
            if (gp.diaAdaptiveMassAccuracy)
            {
                FindBestMatches(nranges, linearRtRecalData, linearDeltaRt, rtRegion, nonlinearPrecMzRecalData, nonlinearFragMzRecalData,
                    nonlinearPrecMassTolPpm, nonlinearFragMassTolPpm, null, ArrayUtils.FillArray(double.MaxValue, nlibs), null, gp.diaMinScore,
                    rts, ind2K0Inv, scoringMethod, fixedMods, nthreads, basePath, gp, false, null, null);
                movingPrecMassAccuracy = DiaRecal.DetermineMovingPrecMassAccuracy(this, nranges, basePath, recalQvalue,
                    nonlinearPrecMzRecalData, recalNwindowsMass1);
                movingFragMassAccuracy = DiaRecal.DetermineMovingFragMassAccurary(this, nranges, basePath, recalQvalue,
                    nonlinearFragMzRecalData, recalNwindowsMass1);
            }
            // The last search is the only call in this class that passes true for the boolean and
            // passes the moving accuracies; without adaptive accuracy these are the fields as they
            // stand.
            FindBestMatches(nranges, linearRtRecalData, linearDeltaRt, rtRegion, nonlinearPrecMzRecalData, nonlinearFragMzRecalData,
                precTol, fragTol, null, ArrayUtils.FillArray(double.MaxValue, nlibs), null, gp.diaMinScore,
                rts, ind2K0Inv, scoringMethod, fixedMods, nthreads, basePath, gp, true, movingPrecMassAccuracy, movingFragMassAccuracy);
        }

        public override DiaSliceData ReadDiaDataUnprocessed(string rawFilePath, int i)
        {
            // Unprocessed slice data are kept beside the processed ones, under the raw file path
            // with the _tmp suffix.
            return DiaDataFactorySimple.Read(rawFilePath + "_tmp", i);
        }

        public override DiaSliceData ReadDiaDataProcessed(string rawFilePath, int i)
        {
            return DiaDataFactorySimple.Read(rawFilePath, i);
        }

        /// <summary>
        /// The matched profiles of the confident matches with the masses calculated for them:
        /// precursors at charge 2 or fragments at charge 1.
        /// </summary>
        private IEnumerable<(PeakProfileSimple, double)> GetMatchedProfiles(int nranges, string basePath, double qvalue, bool precursors)
        {
            // The method yields lazily, so every enumeration reads all nranges processed slices
            // from disk again.
            for (int j = 0; j < nranges; j++)
            {
                var diaData = (DiaSliceDataSimple)ReadDiaDataProcessed(basePath, j);
                foreach (var match in diaData.Matches)
                {
                    // Matches with a q-value above the threshold are skipped; matches with an
                    // equal q-value are kept.
                    if (match.Qvalue > qvalue)
                        continue;
                    if (precursors)
                    {
                        // A negative profile index marks an ion without a matched profile, and
                        // such an ion yields nothing.
                        if (match.PrecMatchProfileInd >= 0)
                            yield return (diaData.Precursors[match.PrecMatchProfileInd], match.CalcPrecMass);
                        // In precursor mode the fragments of a match are never looked at.
                        continue;
                    }
                    // Fragment profile indices and calculated fragment masses are parallel arrays:
                    // position i of one belongs to position i of the other.
                    for (int i = 0; i < match.FragMatchProfileInds.Length; i++)
                    {
                        if (match.FragMatchProfileInds[i] >= 0)
                            yield return (diaData.Fragments[match.FragMatchProfileInds[i]], match.CalcFragMasses[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Tolerance in ppm: the full width at half maximum of the deviations of the calibrated
        /// masses from the calculated ones, times the window count given.
        /// </summary>
        private double DetermineMassTol(int nranges, string basePath, double qvalue, IDiaMzRecalibrationData recalData,
            double recalNwindows1, bool precursors)
        {
            var deltaMassesPpm = new List<double>();
            foreach (var (profile, calcMass) in GetMatchedProfiles(nranges, basePath, qvalue, precursors))
            {
                // The mass is taken at charge 2 for precursors and at charge 1 for fragments, the
                // same choice as the calculated masses yielded.
                double mass = profile.GetMass(recalData, precursors ? 2 : 1);
                // Deviation in ppm: a calibrated 1000.01 against a calculated 1000 gives 10 ppm.
                deltaMassesPpm.Add((mass - calcMass) / calcMass * 1e6);
            }
            // A half-maximum width of 4 ppm with recalNwindows1 of 3 gives a tolerance of 12 ppm.
            return recalNwindows1 * ArrayUtils.FullWidthHalfMaximum(deltaMassesPpm);
        }

        /// <summary>
        /// Per point of the matched profiles: the deviation in ppm of its m/z from the m/z
        /// calculated for it, its m/z, retention-time index and intensity.
        /// </summary>
        private (double[], double[], int[], double[]) GetMassCalibrationData(int nranges, string basePath, double qvalue,
            bool intensDependentRecal, bool precursors)
        {
            var deltaMzsPpm = new List<double>();
            var mzs = new List<double>();
            var rtInds = new List<int>();
            var ints = new List<double>();
            foreach (var (profile, calcMass) in GetMatchedProfiles(nranges, basePath, qvalue, precursors))
            {
                // Each profile contributes one point per measured m/z, with the prediction made
                // from the calculated mass at the same charge choice as DetermineMassTol.
                var (mzs0, mzPreds0, rtInds0, ints0) = profile.GetMzRecalData(calcMass, precursors ? 2 : 1);
                for (int i = 0; i < mzs0.Length; i++)
                    deltaMzsPpm.Add((mzs0[i] - mzPreds0[i]) / mzPreds0[i] * 1e6);
                mzs.AddRange(mzs0);
                rtInds.AddRange(rtInds0);
                // Intensities are collected only for intensity-dependent calibration.
                if (intensDependentRecal)
                    ints.AddRange(ints0);
            }
            return (deltaMzsPpm.ToArray(), mzs.ToArray(), rtInds.ToArray(), ints.ToArray());
        }

        /// <summary>
        /// A constant shift: the most frequent mass deviation of the confident matches.
        /// </summary>
        private IDiaMzRecalibrationData PerformConstantMassCalibration(int nranges, string basePath, double qvalue, bool precursors)
        {
            var (deltaMzsPpm, _, _, _) = GetMassCalibrationData(nranges, basePath, qvalue, false, precursors);
            // Intensities are not requested because a single shift does not use them; the shift in
            // ppm is the mode of the deviations, not their mean.
            return new ConstantMzRecalibration(ArrayUtils.MostFrequentValue(deltaMzsPpm));
        }

        private IDiaMzRecalibrationData PerformNonlinearMassCalibration(int nranges, string basePath, double qvalue,
            GroupParams gp, double[] rts, bool precursors)
        {
            var (deltaMzsPpm, mzs, rtInds, ints) =
                GetMassCalibrationData(nranges, basePath, qvalue, gp.intensityDependentCalibration, precursors);
            // The retention time of each point is looked up in rts through its index before the
            // recalibration fit.
            var (calTimeMzs, calTimeIms, calMzMzs, calImsWeights, timeLs, mzLs) =
                Recalibration.FirstSearchRecalibration(gp.centroidMatchTol, gp.intensityDependentCalibration, false, false,
                    deltaMzsPpm, ArrayUtils.SubArray(rts, rtInds), mzs, DiaRecal.TransformIntensities(ints), null);
            // The m/z-dependent part is a cubic spline, and the time-dependent part is computed
            // over rts from the time calibration points and their weights.
            CubicSpline mzRecalFun = DiaRecal.GetMzDepCalibration(calTimeMzs, calMzMzs);
            double[] timeRecalFun = DiaRecal.GetTimeDepCalibration(calTimeIms, calImsWeights, rts);
            // The two parts are passed together with timeLs and mzLs from the fit and gp.timsStep.
            return new NonlinearMzRecalibration(mzRecalFun, timeRecalFun, timeLs, mzLs, gp.timsStep);
        }
    }
}
