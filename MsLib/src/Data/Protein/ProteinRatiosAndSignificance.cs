/*
 * Computes protein-level quantities from peptide evidence: reporter-ion intensities per channel,
 * pairwise ratios between labeled channels, summed and iBAQ-style intensities, and connected
 * blocks of samples linked by valid log ratios. GetRatio first drops evidence with unusable
 * ratios. It then takes either medians of per-sequence medians or a pooled log-ratio estimate,
 * which may choose between a linear and a plateau fit against log intensity. GetBlocks groups
 * sample indices that a ratio matrix connects, and CalcResultIntensitiesWeights turns the pairwise
 * log ratios within one block into per-sample intensities. All methods are static and share no
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Num.Test;
using BaseLibS.Num;
using BaseLibS.Mol;
using MsLib.Data.Evidence;

namespace MsLib.Data.Protein {
    public static class ProteinRatiosAndSignificance {
        /// <summary>
        /// Aggregates reporter intensities over all evidence into one value per channel.
        /// intensCorrected comes from the corrected reporter arrays and intens from the uncorrected
        /// ones, and counts holds how many corrected values fed each channel. A reporter is skipped
        /// when it is off the monoisotope (if onMonoisotopeOnly), when it is below the PIF
        /// threshold (if filterPif), or when it is below the reporter-fraction or
        /// base-peak-fraction threshold, unless that threshold is NaN.
        /// </summary>
        public static void GetReporterIntensities(bool filterPif, double pifThreshold, double repFracThreshold,
            double bpfThreshold, int mult, IMsmsEvidence[] msmsEvidence, int[][] normChannels,
            out double[] intensCorrected, out double[] intens, out int[] counts, bool onMonoisotopeOnly,
            ReporterNormalization normalization, double isobaricWeightExponent, bool useFillTime) {
            var full = new List<double>[mult];
            var leftOut = new List<double>[mult];
            List<double>[] fullCorrFactors = null;
            List<double>[] leftOutCorrFactors = null;
            for (int i = 0; i < mult; i++) {
                full[i] = new List<double>();
                leftOut[i] = new List<double>();
            }
            // Weights are collected only in the weighted-median mode; in the other modes these
            // lists stay null and are never read.
            if (normalization == ReporterNormalization.WeightedMedianOfRatioToReference) {
                fullCorrFactors = new List<double>[mult];
                leftOutCorrFactors = new List<double>[mult];
                for (int i = 0; i < mult; i++) {
                    fullCorrFactors[i] = new List<double>();
                    leftOutCorrFactors[i] = new List<double>();
                }
            }
            // msmsEvidence and normChannels are indexed in parallel; normChannels[k] lists the
            // reference channel indices for evidence k.
            for (int k = 0; k < msmsEvidence.Length; k++) {
                IMsmsEvidence pep = msmsEvidence[k];
                // Pseudo evidence already carries one corrected and one uncorrected value per
                // channel, and these are taken as they are, with no filtering, normalization or
                // zero skipping.
                if (pep is IPseudoMsmsEvidence) {
                    var pepsm = (IPseudoMsmsEvidence)pep;
                    for (int i = 0; i < mult; i++) {
                        full[i].Add(pepsm.ReporterIntensitiesCorrected[i]);
                        leftOut[i].Add(pepsm.ReporterIntensities[i]);
                    }
                    continue;
                }
                int[] normChanList = normChannels[k];
                ReporterResult[] reporters = pep.GetReporterResults();
                foreach (var reporter in reporters) {
                    if (onMonoisotopeOnly && reporter.IsotopeIndex != 0) continue;
                    // The check is written as a negated >= so that a NaN PIF is rejected too.
                    if (filterPif && !(reporter.ReporterPif >= pifThreshold)) continue;
                    // A NaN threshold disables its filter; when a filter is enabled, a NaN
                    // fraction fails it.
                    if (!double.IsNaN(repFracThreshold) && !(reporter.ReporterFraction >= repFracThreshold)) continue;
                    if (!double.IsNaN(bpfThreshold) && !(reporter.BasePeakFraction >= bpfThreshold)) continue;
                    double[] complete = reporter.ReporterIntensities;
                    if (complete != null) {
                        // With normalization, each intensity is divided by the sum of this
                        // reporter's reference channels. For example, reference channels {0,1} at
                        // 200 and 300 give a factor of 500, so a channel at 1000 contributes 2.0.
                        // Without normalization the raw value is kept.
                        double completeNormFactor = normalization == ReporterNormalization.None ? 1 : ArrayUtils.Sum(ArrayUtils.SubArray(complete, normChanList));
                        for (int ch = 0; ch < complete.Length; ch++) {
                            // Zero intensities and a zero reference sum are skipped, so a channel
                            // with no signal adds no value and no division by zero occurs.
                            if (complete[ch] == 0 || completeNormFactor == 0) continue;
                            full[ch].Add(complete[ch] / completeNormFactor);
                            if (normalization == ReporterNormalization.WeightedMedianOfRatioToReference) {
                                // The weight is the precursor intensity, multiplied by injection
                                // time when useFillTime is set, raised to the weight exponent;
                                // each value added to full here gets a matching weight.
                                double val = reporter.PrecursorIntensity;
                                if (useFillTime)
                                    val *= reporter.InjectionTime;
                                fullCorrFactors[ch].Add(GetWeight(val, isobaricWeightExponent));
                            }
                        }
                    }
                    double[] leftOuts = reporter.ReporterIntensitiesNoCorrection;
                    if (leftOuts != null) {
                        // The uncorrected values are divided by the sum over their own reference
                        // channels, so they do not depend on the corrected array.
                        double leftOutNormFactor = normalization == ReporterNormalization.None ? 1 : ArrayUtils.Sum(ArrayUtils.SubArray(leftOuts, normChanList));
                        for (int ch = 0; ch < leftOuts.Length; ch++) {
                            if (leftOuts[ch] == 0 || leftOutNormFactor == 0) continue;
                            leftOut[ch].Add(leftOuts[ch] / leftOutNormFactor);
                            if (normalization == ReporterNormalization.WeightedMedianOfRatioToReference) {
                                double val = reporter.PrecursorIntensity;
                                if (useFillTime)
                                    val *= reporter.InjectionTime;
                                leftOutCorrFactors[ch].Add(GetWeight(val, isobaricWeightExponent));
                            }
                        }
                    }
                }
            }
            intensCorrected = new double[mult];
            intens = new double[mult];
            counts = new int[mult];
            // Channels with no values report 0 rather than NaN. Otherwise, None sums the values,
            // the median mode takes the median in log space, and the weighted mode takes the
            // median weighted by the collected weights.
            for (int ch = 0; ch < mult; ch++) {
                counts[ch] = full[ch].Count;
                if (counts[ch] > 0) {
                    switch (normalization) {
                        case ReporterNormalization.None:
                            intensCorrected[ch] = ArrayUtils.Sum(full[ch]);
                            break;
                        case ReporterNormalization.MedianOfRatioToReference:
                            intensCorrected[ch] = ArrayUtils.MedianLogspace(full[ch]);
                            break;
                        case ReporterNormalization.WeightedMedianOfRatioToReference:
                            intensCorrected[ch] = ArrayUtils.WeightedMedian(full[ch], fullCorrFactors[ch], true);
                            break;
                    }
                } else {
                    intensCorrected[ch] = 0;
                }
                if (leftOut[ch].Count > 0) {
                    switch (normalization) {
                        case ReporterNormalization.None:
                            intens[ch] = ArrayUtils.Sum(leftOut[ch]);
                            break;
                        case ReporterNormalization.MedianOfRatioToReference:
                            intens[ch] = ArrayUtils.MedianLogspace(leftOut[ch]);
                            break;
                        case ReporterNormalization.WeightedMedianOfRatioToReference:
                            intens[ch] = ArrayUtils.WeightedMedian(leftOut[ch], leftOutCorrFactors[ch], true);
                            break;
                    }
                } else {
                    intens[ch] = 0;
                }
            }
        }

        /// <summary>
        /// Non-finite inputs get weight 0. For example, val 1e6 with exponent 0.5 gives 1000.
        /// </summary>
        private static double GetWeight(double val, double isobaricWeightExponent) {
            if (double.IsNaN(val) || double.IsInfinity(val)) return 0;
            return Math.Pow(val, isobaricWeightExponent);
        }

        /// <summary>
        /// Overload for callers that do not need to know which estimation path produced the ratio.
        /// </summary>
        public static void GetRatio(int ind1, int ind2, MultipletEvidence[] multiEvidence, IsotopeMsmsEvidence[] isoEvidence,
            int minRatioCount, out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev,
            bool advancedRatio, double pvalThres) {
            RatioEstimation estimationType;
            GetRatio(ind1, ind2, multiEvidence, isoEvidence, minRatioCount, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatio, pvalThres, out estimationType);
        }

        /// <summary>
        /// Estimates the ratio of channel ind1 to ind2, and its normalized counterpart, from
        /// multiplet and isotope evidence. dev is 100 times the standard deviation of the
        /// normalized natural-log ratios. count and isoCount give how many evidences contributed
        /// after filtering.
        /// </summary>
        public static void GetRatio(int ind1, int ind2, MultipletEvidence[] multiEvidence, IsotopeMsmsEvidence[] isoEvidence,
            int minRatioCount, out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev,
            bool advancedRatio, double pvalThres, out RatioEstimation ratioEstimation) {
            ratioEstimation = RatioEstimation.Normal;
            // Evidence with a zero, negative, infinite or NaN raw ratio is dropped first, so the
            // log of the raw ratio below is finite; all counts refer to the filtered sets.
            multiEvidence = FilterValid(multiEvidence, ind1, ind2);
            isoEvidence = FilterValid(isoEvidence, ind1, ind2);            
            // The advanced path groups multiplets by sequence and uses the median of per-sequence
            // median log ratios; isotope evidence adds to count but not to the estimate.
            if (advancedRatio) {
                var bySeq = SortBySequence(multiEvidence);
                // With three or more sequence groups, this result is always used.
                if (bySeq.Length > 2) {
                    EstimateLogRatio(bySeq, ind1, ind2, out double[] crossValEstimates, out double[] crossValEstimatesNorm);
                    // Medians are taken in log space, so Exp returns a ratio; for example,
                    // per-sequence log ratios 0.1, 0.3 and 0.7 give exp(0.3), about 1.35.
                    ratio = Math.Exp(ArrayUtils.Median(crossValEstimates));
                    normalizedRatio = Math.Exp(ArrayUtils.Median(crossValEstimatesNorm));
                    ratioEstimation = RatioEstimation.LeaveOutIso;
                    count = multiEvidence.Length + isoEvidence.Length;
                    isoCount = isoEvidence.Length;
                    dev = 100 * Math.Sqrt(ArrayUtils.Variance(crossValEstimatesNorm));
                    return;
                }
                // With exactly two sequence groups and at least four multiplets, the per-sequence
                // result is kept only when dev is below 50; otherwise control falls through to the
                // pooled estimate.
                if (bySeq.Length == 2 && multiEvidence.Length > 3) {
                    EstimateLogRatio(bySeq, ind1, ind2, out double[] crossValEstimates, out double[] crossValEstimatesNorm);
                    dev = 100 * Math.Sqrt(ArrayUtils.Variance(crossValEstimatesNorm));
                    if (dev < 50) {
                        ratio = Math.Exp(ArrayUtils.Median(crossValEstimates));
                        normalizedRatio = Math.Exp(ArrayUtils.Median(crossValEstimatesNorm));
                        ratioEstimation = RatioEstimation.LeaveOutIso;
                        count = multiEvidence.Length + isoEvidence.Length;
                        isoCount = isoEvidence.Length;
                        return;
                    }
                }
            }
            // The pooled path takes the natural logs of the raw ratio, the normalized ratio and
            // the intensity for each multiplet and then for each isotope evidence. The three
            // arrays are concatenated in the same order, so they stay aligned by index.
            var lr = new double[multiEvidence.Length];
            var lrNorm = new double[multiEvidence.Length];
            var lInt = new double[multiEvidence.Length];
            for (int i = 0; i < lr.Length; i++) {
                var multiEvi = multiEvidence[i];
                lr[i] = Math.Log(multiEvi.GetRatio(ind1, ind2));
                lrNorm[i] = Math.Log(multiEvi.GetNormalizedRatio(ind1, ind2));
                lInt[i] = Math.Log(multiEvi.GetIntensitySum());
            }
            var lrIso = new double[isoEvidence.Length];
            var lrNormIso = new double[isoEvidence.Length];
            var lIntIso = new double[isoEvidence.Length];
            for (int i = 0; i < lrIso.Length; i++) {
                var isoEvi = isoEvidence[i];
                lrIso[i] = Math.Log(isoEvi.GetRatio(ind1, ind2));
                lrNormIso[i] = Math.Log(isoEvi.GetNormalizedRatio(ind1, ind2));
                lIntIso[i] = Math.Log(isoEvi.Intensity);
            }
            var lrAll = ArrayUtils.Concat(lr, lrIso);
            var lrNormAll = ArrayUtils.Concat(lrNorm, lrNormIso);
            var lIntAll = ArrayUtils.Concat(lInt, lIntIso);
            count = lrAll.Length;
            isoCount = lrIso.Length;
            // Below minRatioCount, all three estimates are NaN while count and isoCount are still
            // reported. dev needs at least two values and is NaN for a single one.
            if (count < minRatioCount) {
                ratio = double.NaN;
                normalizedRatio = double.NaN;
                dev = double.NaN;
            } else {
                // Both calls share ratioEstimation, so the label left afterwards comes from the
                // normalized-ratio call, unless that call falls back to the median and keeps the
                // label set by the raw-ratio call.
                ratio = Math.Exp(EstimateLogRatio(lrAll, lIntAll, advancedRatio, pvalThres, ref ratioEstimation));
                normalizedRatio = Math.Exp(EstimateLogRatio(lrNormAll, lIntAll, advancedRatio, pvalThres, ref ratioEstimation));
                dev = count > 1 ? 100 * Math.Sqrt(ArrayUtils.Variance(lrNormAll)) : double.NaN;
            }
        }

        /// <summary>
        /// Produces one median log ratio and one median normalized log ratio per sequence group, in
        /// the order SortBySequence returned the groups.
        /// </summary>
        private static void EstimateLogRatio(MultipletEvidence[][] mEvBySequence, int ind1, int ind2,
            out double[] lr, out double[] lrNorm) {
            lr = new double[mEvBySequence.Length];
            lrNorm = new double[mEvBySequence.Length];
            for (int i = 0; i < mEvBySequence.Length; i++) {
                EstimateLogRatio(mEvBySequence[i], out lr[i], out lrNorm[i], ind1, ind2);
            }
        }

        private static void EstimateLogRatio(MultipletEvidence[] ev, out double lr, out double lrNorm, int ind1, int ind2) {
            var lrWoIsos = new double[ev.Length];
            var lrNormWoIsos = new double[ev.Length];
            for (int i = 0; i < lrWoIsos.Length; i++) {
                var multiEvi = ev[i];
                lrWoIsos[i] = Math.Log(multiEvi.GetRatio(ind1, ind2));
                lrNormWoIsos[i] = Math.Log(multiEvi.GetNormalizedRatio(ind1, ind2));
            }
            lr = ArrayUtils.Median(lrWoIsos);
            lrNorm = ArrayUtils.Median(lrNormWoIsos);
        }

        /// <summary>
        /// Groups multiplets by peptide sequence; evidence with a null sequence is left out
        /// entirely, so it appears in no group.
        /// </summary>
        private static MultipletEvidence[][] SortBySequence(MultipletEvidence[] multiEvidence) {
            var dic = new Dictionary<string, List<MultipletEvidence>>();
            foreach (var multiEvi in multiEvidence) {
                var peptide = multiEvi.GetSequence();
                if (peptide == null) continue;
                if (!dic.ContainsKey(peptide)) {
                    dic.Add(peptide, new List<MultipletEvidence>());
                }
                dic[peptide].Add(multiEvi);
            }
            string[] peps = dic.Keys.ToArray();
            var ret = new MultipletEvidence[peps.Length][];
            for (int i = 0; i < peps.Length; i++) {
                ret[i] = dic[peps[i]].ToArray();
            }
            return ret;
        }

        /// <summary>
        /// Returns the median log ratio unless advancedRatio is set and the ranks of log ratio and
        /// log intensity have a positive correlation with a p-value below pvalThres. In that case,
        /// a straight line and a line with a plateau are fitted to log ratio versus log intensity,
        /// and the smaller reduced chi-square decides the model. ratioEstimation changes only on
        /// those two paths.
        /// </summary>
        private static double EstimateLogRatio(double[] lr, double[] lIntens, bool advancedRatio, double pvalThres, ref RatioEstimation ratioEstimation) {
            if (!advancedRatio) return ArrayUtils.Median(lr);
            var lrRank = ArrayUtils.Rank(lr);
            var lIntensRank = ArrayUtils.Rank(lIntens);
            var corr = ArrayUtils.Correlation(lrRank, lIntensRank);
            double pval;
            PearsonCorrelationTest.Test(corr, lrRank.Length, out pval, out double tval, out double df);
            if (corr <= 0 || pval >= pvalThres) return ArrayUtils.Median(lr);
            // Unit sigmas make both fits unweighted least squares.
            double[] x = lIntens, y = lr;
            var sig = new double[x.Length];
            for (int i = 0; i < x.Length; i++)
                sig[i] = 1;
            double min = ArrayUtils.Min(lIntens);
            double max = ArrayUtils.Max(lIntens);
            var chi2LinearFit = FitLinear(x, y, sig, 5e-5, out double[] l);
            var chi2PlateauFit = FitPlateau(x, y, sig, min, max, 5e-5, l, out double[] q);
            // The chi-square values are divided by their degrees-of-freedom terms; the plateau
            // model has one more parameter, so its divisor is one smaller. With 10 points, the
            // divisors are 7 and 6.
            chi2LinearFit /= x.Length - 3;
            chi2PlateauFit /= x.Length - 4;
            // A failed plateau fit (NaN) or a linear fit that is equal or better selects the
            // linear model.
            if (double.IsNaN(chi2PlateauFit) || chi2LinearFit <= chi2PlateauFit) {
                ratioEstimation = RatioEstimation.Linear;
                // The inverse regression of log intensity on log ratio is fitted as well. The
                // result averages the forward line at the highest log intensity with the ratio at
                // which the inverse line reaches that intensity, (max - r[1]) / r[0].
                FitLinear(y, x, sig, 5e-5, out double[] r);
                double ratioMaxIntens = max * l[0] + l[1];
                double ratioMinIntens = max / r[0] - r[1] / r[0];
                return 0.5 * (ratioMaxIntens + ratioMinIntens);
            }
            if (!double.IsNaN(chi2PlateauFit)) {
                ratioEstimation = RatioEstimation.Plateau;
                // The plateau level is slope times breakpoint plus intercept, the value the model
                // holds from the breakpoint q[2] upward.
                return q[0] * q[2] + q[1];
            }
            return double.NaN;
        }

        /// <summary>
        /// Fits y = a1[0]*x + a1[1], starting from slope 1 and intercept 0, with no bounds. Any
        /// exception from the fitter becomes a NaN chi-square, which callers treat as a failed fit.
        /// </summary>
        private static double FitLinear(double[] x, double[] y, double[] sig, double epsilon, out double[] a1) {
            a1 = new double[] { 1, 0 };
            double chi2;
            try {
                NumUtils.FitNonlin(x, y, sig, a1, null, null, out chi2, cx, epsilon, 1);
            } catch (Exception) {
                chi2 = double.NaN;
            }
            return chi2;
        }

        /// <summary>
        /// Starts from the linear fit's slope and intercept, with the breakpoint midway between the
        /// lowest and highest log intensity. Only the breakpoint is bounded, to the observed
        /// intensity range.
        /// </summary>
        private static double FitPlateau(double[] x, double[] y, double[] sig, double minIntens, double maxIntens, double epsilon, IList<double> a1, out double[] a2) {
            a2 = new double[] { a1[0], a1[1], (minIntens + maxIntens) * 0.5 };
            var lb = new double[] { double.MinValue, double.MinValue, minIntens };
            var ub = new double[] { double.MaxValue, double.MaxValue, maxIntens };
            double chi2;
            try {
                NumUtils.FitNonlin(x, y, sig, a2, lb, ub, out chi2, cy, epsilon, 1);
            } catch (Exception) {
                chi2 = double.NaN;
            }
            return chi2;
        }

        /// <summary>
        /// Plateau model: linear below the breakpoint aa[2], and constant at the breakpoint's value
        /// from there on. For example, aa = {0.5, 1, 4} gives 2 at x=2, and 3 at both x=4 and x=6.
        /// </summary>
        internal static double cy(double x1, double[] aa) {
            return x1 >= aa[2] ? aa[0] * aa[2] + aa[1] : aa[0] * x1 + aa[1];
        }
        internal static double cx(double x1, double[] aa) {
            return aa[0] * x1 + aa[1];
        }

        /// <summary>
        /// Keeps only isotope evidence whose raw ratio is finite and positive, so its logarithm is
        /// defined.
        /// </summary>
        private static IsotopeMsmsEvidence[] FilterValid(IEnumerable<IsotopeMsmsEvidence> multiEvidence, int ind1, int ind2) {
            var ret = new List<IsotopeMsmsEvidence>();
            foreach (var e in multiEvidence) {
                var r = e.GetRatio(ind1, ind2);
                if (r <= 0 || double.IsInfinity(r) || double.IsNaN(r)) continue;
                ret.Add(e);
            }
            return ret.ToArray();
        }

        private static MultipletEvidence[] FilterValid(IEnumerable<MultipletEvidence> multiEvidence, int ind1, int ind2) {
            var ret = new List<MultipletEvidence>();
            foreach (var e in multiEvidence) {
                var r = e.GetRatio(ind1, ind2);
                if (r <= 0 || double.IsInfinity(r) || double.IsNaN(r)) continue;
                ret.Add(e);
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Sums channel which over all multiplet evidence, plus the isotope-evidence share given by
        /// GetIsoMsmsIntensity.
        /// </summary>
        public static double GetIntensity(ILfqEvidence[] multiEvidence, IList<AbstractEvidence> isoEvidence, int which) {
            double intens = 0;
            foreach (var e in multiEvidence) {
                intens += e.GetIntensity(which);
            }
            foreach (var e in isoEvidence) {
                intens += GetIsoMsmsIntensity(e, which);
            }
            return intens;
        }

        /// <summary>
        /// Requantified evidence has per-channel intensities. Otherwise, the whole intensity
        /// belongs to the channel listed first in the best hit's multiplet index array, and other
        /// channels get 0. The cast throws if the evidence is not IsotopeMsmsEvidence.
        /// </summary>
        public static double GetIsoMsmsIntensity(AbstractEvidence abstractEvidence, int which) {
            var e = (IsotopeMsmsEvidence)abstractEvidence;
            if (e.IsRequantified) return e.GetIntensity(which);
            if (e.GetBestPepMsmsHit().MultipletIndexArray[0] == which) return e.Intensity;
            return 0;
        }

        /// <summary>
        /// Total over all channels; isotope evidence uses its channel sum only when it is
        /// requantified and the sum is positive, and its single intensity otherwise.
        /// </summary>
        public static double GetIntensity(IList<ILfqEvidence> multiEvidence, IList<AbstractEvidence> isoEvidence) {
            double intens = 0;
            foreach (var e in multiEvidence) {
                intens += e.GetIntensitySum();
            }
            foreach (var e in isoEvidence) {
                var isoMsms = (IsotopeMsmsEvidence)e;
                var intensSum = isoMsms.GetIntensitySum();
                if (intensSum > 0 && isoMsms.IsRequantified) {
                    intens += intensSum;
                } else {
                    intens += isoMsms.Intensity;
                }
            }
            return intens;
        }

        public static double[] GetNeucodeIntensities(MultipletEvidence[] me, int len, int minRatioCount) {
            return CalcNeucodeIntensities(me, len, minRatioCount);
        }

        /// <summary>
        /// Sums neucode intensities per channel over the evidence that has them. If fewer than
        /// minRatioCount evidences have a positive sum, an all-zero array is returned instead. Each
        /// non-empty array must have at least len entries.
        /// </summary>
        private static double[] CalcNeucodeIntensities(MultipletEvidence[] me, int len, int minRatioCount) {
            var ret = new double[len];
            int minRatiosOk = 0;
            foreach (var e in me) {
                if (e.neucodeIntensities == null || e.neucodeIntensities.Length == 0) continue;
                if (ArrayUtils.Sum(e.neucodeIntensities) > 0) minRatiosOk++;
                for (int i = 0; i < len; i++) {
                    ret[i] += e.neucodeIntensities[i];
                }
            }
            if (minRatiosOk < minRatioCount) {
                return new double[len];
            }
            return ret;
        }

        /// <summary>
        /// Turns pairwise log ratios within one connected block of samples into per-sample
        /// intensities, indexed by sample over nexp entries; samples outside the block stay 0. Each
        /// pair uses lratios[block[i]][block[j]] with i &gt; j. That value is added to the weight
        /// of i and subtracted from the weight of j.
        /// </summary>
        public static double[] CalcResultIntensitiesWeights(IList<int> block, int nexp,
            IList<double[]> lratios, IList<double> totalIntensities) {
            var intensities = new double[nexp];
            // A single-sample block keeps its total intensity unchanged.
            if (block.Count == 1)
                intensities[block[0]] = totalIntensities[block[0]];
            else {
                var weights = new double[block.Count];
                var weightCounts = new int[block.Count];
                var indices = GetIndices(block, lratios);
                foreach (var inds in indices) {
                    var weight = lratios[block[inds[0]]][block[inds[1]]];
                    weights[inds[0]] += weight;
                    weightCounts[inds[0]]++;
                    weights[inds[1]] -= weight;
                    weightCounts[inds[1]]++;
                }
                // Dividing by the pair count plus one shrinks the weights; for example, two
                // samples with log ratio 0.6 get weights 0.3 and -0.3.
                for (int i = 0; i < weights.Length; i++) {
                    weights[i] /= weightCounts[i] + 1;
                }
                var resultIntens = 0.0;
                foreach (var i in block)
                    resultIntens += totalIntensities[i];
                resultIntens /= block.Count;
                var intens = new double[block.Count];
                for (int i = 0; i < block.Count; i++) {
                    intens[i] = weights[i];
                }
                var avw = 0.0;
                for (int i = 0; i < block.Count; i++) {
                    avw += Math.Exp(intens[i]);
                }
                avw /= block.Count;
                // The exponentiated weights are rescaled so their mean equals the block's mean
                // total intensity. For example, weights 0.3 and -0.3 with totals 100 and 200 give
                // exp values 1.350 and 0.741, mean 1.045, and intensities of about 193.7 and
                // 106.3.
                for (int i = 0; i < block.Count; i++) {
                    intens[i] = Math.Exp(intens[i]);
                    intens[i] *= resultIntens / avw;
                }
                for (int i = 0; i < block.Count; i++) {
                    intensities[block[i]] = intens[i];
                }
            }
            return intensities;
        }

        /// <summary>
        /// Collects position pairs (i, j) in the block with i &gt; j whose lower-triangle entry is
        /// not NaN.
        /// </summary>
        private static IEnumerable<int[]> GetIndices(IList<int> block, IList<double[]> lratios) {
            var ret = new List<int[]>();
            for (int i = 0; i < block.Count; i++)
                for (int j = 0; j < i; j++) {
                    if (!double.IsNaN(lratios[block[i]][block[j]]))
                        ret.Add(new[] { i, j });
                }
            return ret.ToArray();
        }

        /// <summary>
        /// Returns every block that ties for the greatest length; blocks is enumerated twice, so it
        /// must yield the same items both times. Empty input gives an empty result.
        /// </summary>
        public static int[][] GetLargestBlocks(IEnumerable<int[]> blocks) {
            int maxBlockSize = 0;
            foreach (var block in blocks)
                if (block.Length > maxBlockSize)
                    maxBlockSize = block.Length;
            var ret = new List<int[]>();
            foreach (var block in blocks)
                if (block.Length == maxBlockSize)
                    ret.Add(block);
            return ret.ToArray();
        }

        /// <summary>
        /// Partitions sample indices 0..n-1 into connected components, where two samples are linked
        /// when their lower-triangle ratio is not NaN; each block is returned sorted ascending.
        /// </summary>
        public static int[][] GetBlocks(IList<double[]> lratios) {
            var blocks = new List<int[]>();
            var remainder = new HashSet<int>();
            for (int i = 0; i < lratios.Count; i++)
                remainder.Add(i);
            while (remainder.Count > 0) {
                var cur = GetBlock(lratios, GetAny(remainder));
                foreach (var i in cur)
                    remainder.Remove(i);
                Array.Sort(cur);
                blocks.Add(cur);
            }
            return blocks.ToArray();
        }

        /// <summary>
        /// Returns some element of the set, or the default value for an empty set; the set is
        /// copied to an array on each call.
        /// </summary>
        public static T GetAny<T>(HashSet<T> set) {
            return set.Count == 0 ? default(T) : set.ToArray()[0];
        }

        /// <summary>
        /// Depth-first search from x that reads only the lower triangle, as
        /// lratios[larger][smaller]. Every index reachable through non-NaN entries ends up in the
        /// result, including x itself.
        /// </summary>
        private static int[] GetBlock(IList<double[]> lratios, int x) {
            var ret = new HashSet<int>();
            var stack = new Stack<int>();
            ret.Add(x);
            stack.Push(x);

            while (stack.Count > 0) {
                int i = stack.Pop();
                for (int j = 0; j < lratios.Count; j++) {
                    if (j == i) continue;
                    double r = j < i ? lratios[i][j] : lratios[j][i];
                    if (double.IsNaN(r)) continue;
                    if (!ret.Contains(j)) {
                        ret.Add(j);
                        stack.Push(j);
                    }
                }
            }

            return ret.ToArray();
        }

        /// <summary>
        /// Takes the median of each list in the jagged grid, or NaN where a list holds fewer than
        /// minRatioCount values; rows may differ in length.
        /// </summary>
        public static double[][] GetRatios(List<double>[][] v, int minRatioCount) {
            var ratios = new double[v.Length][];
            for (int i = 0; i < ratios.Length; i++) {
                ratios[i] = new double[v[i].Length];
                for (int j = 0; j < v[i].Length; j++) {
                    var e = v[i][j];
                    if (e.Count < minRatioCount) {
                        ratios[i][j] = double.NaN;
                        continue;
                    }
                    ratios[i][j] = ArrayUtils.Median(e);
                }
            }
            return ratios;
        }

        /// <summary>
        /// Sums the intensity for channel which, optionally multiplying each evidence by its
        /// intensity correction, divides by pepCount, then maps the result by a*x + b (in log space
        /// when logFit is set). A non-positive pepCount returns NaN. A non-positive average skips
        /// the mapping and is returned as it is.
        /// </summary>
        public static double GetIbaq(IList<ILfqEvidence> multiEvidences, IList<AbstractEvidence> isoEvidences,
            int which, int pepCount, double a, double b, bool logFit, bool enhanced) {
            if (pepCount <= 0) return double.NaN;
            double intens = 0;
            foreach (var e in multiEvidences) {
                double tmp = e.GetIntensity(which);
                if (enhanced) {
                    tmp *= e.IntensityCorrection;
                }
                intens += tmp;
            }
            foreach (var e in isoEvidences) {
                var isoMsms = (IsotopeMsmsEvidence)e;
                double tmp = 0;
                if (isoMsms.IsRequantified) {
                    tmp = isoMsms.GetIntensity(which);
                } else if (isoMsms.GetBestPepMsmsHit().MultipletIndexArray[0] == which) {
                    tmp = isoMsms.Intensity;
                }
                if (enhanced) {
                    tmp *= isoMsms.IntensityCorrection;
                }
                intens += tmp;
            }
            // Example with logFit: a sum of 1000 over 10 peptides gives 100; with a=0.9 and b=0.5,
            // ln 100 = 4.605 maps to 4.645, which is about 104.1 after Exp.
            intens /= pepCount;
            if (intens > 0) {
                if (logFit) {
                    intens = Math.Log(intens);
                }
                intens = a * intens + b;
                if (logFit) {
                    intens = Math.Exp(intens);
                }
            }
            return intens;
        }
    }
}
