/*
 * Derives the properties of isotope clusters and multiplets from a 4D peak detection result, whose
 * points carry retention-time frame, ion-mobility slice and centroid m/z. IterateMultipletData
 * pairs each isotope cluster with the multiplet at the same index and resolves the member peaks.
 * FillIsotopeCluster then sums the member points into retention-time and mobility profiles, and
 * derives apex, width, mass and CCS values from them. FillMultipletTims picks the isotope pattern
 * start by correlating against average isotope patterns, then computes a bootstrap mass error and
 * a mass estimate that depend on that start. The methods typed on IsotopeCluster and GenericPeak
 * build retention-time profiles and patterns for multiplets of one or more clusters. Bootstrap
 * resampling draws from one static Random seeded with 7.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Graph;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Num;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data.Pdetect;
using MsLib.Raw;
using MsLib.Util;
using Utils.Num;
using Utils.Num.Test.Univariate;

namespace DorleRaLibS.Domains.Peptides.Features {
    public static class DeisotopingTimsUtil {
        /// <summary>
        /// Lazily yields one MultipletData per isotope cluster index i, using multiplet i from the
        /// parallel Multiplets array. Each result holds exactly one IsotopeClusterData. Its peaks
        /// are resolved through GetPeak in member order, so peaks[j] belongs to Members[j], which
        /// the other methods here rely on.
        /// </summary>
        public static IEnumerable<MultipletData<IsotopeClusterTims, TimsPeak>> IterateMultipletData(IPeakDetection4DResult peakList) {
            var icArr = peakList.IsotopeClusters;
            var multipletArr = peakList.Multiplets;
            for (int i = 0; i < icArr.Length; i++) {
                var ic = icArr[i];
                var multiplet = multipletArr[i];
                var members = ic.Members;
                var ps = new TimsPeak[members.Length];
                for (int j = 0; j < ps.Length; j++) {
                    ps[j] = peakList.GetPeak(members[j]);
                }
                yield return new MultipletData<IsotopeClusterTims, TimsPeak>(i, multiplet, new IsotopeClusterData<IsotopeClusterTims, TimsPeak>[] { new IsotopeClusterData<IsotopeClusterTims, TimsPeak>(ic, ps) });
            }
        }

        /// <summary>
        /// Only the first isotope cluster data is read. The order matters: maxCorrInd must be
        /// stored in IsotopePatternStarts[0] before GetMassErrorEstimate reads it, and in
        /// ic.IsotopePatternStart before the mass estimate reads it.
        /// </summary>
        public static void FillMultipletTims(IPeakDetection4DResult peakList, IMultipletData<IsotopeClusterTims, TimsPeak> multipletData) {
            var multiplet = multipletData.Multiplet;
            var icd = multipletData.IsotopeClusterDatas[0];
            var ic = multipletData.IsotopeClusterDatas[0].IsotopeCluster;
            var peaks = multipletData.IsotopeClusterDatas[0].Peaks;
            double correlation;
            int maxCorrInd = CalcMaxCorrInd(ic, peaks, peakList, out correlation);
            multiplet.TheorIsotopeCorr = correlation;
            multiplet.IsotopePatternStarts[0] = maxCorrInd;
            // Copies whatever ic.Intensity holds when this runs.
            multiplet.Intensities[0] = ic.Intensity;
            multiplet.MassError = GetMassErrorEstimate(multipletData);
            ic.IsotopePatternStart = maxCorrInd;
            double avMass;
            // The intensity-weighted uncorrected mass returned through avMass is not kept.
            ic.Mass = GetFullIsotopePatternMassEstimateNoBootstrapBothTims(icd, out avMass);
        }

        /// <summary>
        /// Finds the member with the highest peak-list intensity and the (scan, frame) point where
        /// that member peaks. It reads every member's value at that same point. Each value goes
        /// through (value − proton mass) × charge, together with its peak-list intensity as weight
        /// and its isotope index i + IsotopePatternStart. Only the first collected value is passed
        /// on, with all the weights and indices. Members with NaN intensity are skipped, and if
        /// every member is NaN the intensity is 0.
        /// </summary>
        public static void CalcIntensity(IPeakDetection4DResult peakList, IIsotopeClusterData<IsotopeClusterTims, TimsPeak> isotopeClusterData) {
            var intensities = peakList.Intensities;
            var ic = isotopeClusterData.IsotopeCluster;
            var peaks = isotopeClusterData.Peaks;
            var members = ic.Members;
            var isotopeIntensities = intensities.SubArray(members);
            // The index into isotopeIntensities also indexes peaks, because both follow member
            // order.
            var peak = peaks[ArrayUtils.MaxInd(isotopeIntensities)];
            int frameNum;
            int scanIndex = peak.GetMaxIntensityScanIndex(out frameNum);
            int charge = ic.Charge;
            int isoStart = ic.IsotopePatternStart;
            var ints = new List<double>();
            var weights = new List<double>();
            var ms = new List<int>();
            for (int i = 0; i < peaks.Length; i++) {
                var p = peaks[i];
                double oInt = isotopeIntensities[i];
                double pInt;
                p.GetIntensityAtIndex(scanIndex, frameNum, out pInt);
                if (!Double.IsNaN(oInt)) {
                    ints.Add((pInt - Molecule.massProton) * charge);
                    weights.Add(oInt);
                    ms.Add(i + isoStart);
                }
            }
            ic.Intensity = ints.Count > 0 ? Deisotoping.CalcIntensity(ints[0], weights, ms) : 0;
        }

        /// <summary>
        /// Passes the peak list's centroid m/z and intensity arrays along with the cluster.
        /// </summary>
        public static void FitIsotopeClusterDistribution(IPeakDetection4DResult peakList, IIsotopeClusterData<IsotopeClusterTims, TimsPeak> isotopeClusterData) {
            var cmz = peakList.CenterMz;
            var intens = peakList.Intensities;
            DeisotopingTims.FitIsotopeClusterDistribution(isotopeClusterData.IsotopeCluster, cmz, intens);
        }
        
        /// <summary>
        /// Accumulates every point of every member sub-peak into two profiles: summed intensity per
        /// frame and per mobility slice. From them it sets retention time, FWHM, mobility apex and
        /// bounds, 1/K0 and CCS. IsotopePatternStart must already be set, because the mass estimate
        /// reads it and the CCS values use that mass.
        /// </summary>
        public static void FillIsotopeCluster(GroupParams param, double[] rt, RawFileLayer rawFile, IIsotopeClusterData<IsotopeClusterTims, TimsPeak> isotopeClusterData) {
            var numScans = rawFile.Ms1MaxNumIms;
            var scanIndToMobility = new Dictionary<int, double[]>();
            double rtmin = double.MaxValue;
            double rtmax = double.MinValue;
            var isotopeCluster = isotopeClusterData.IsotopeCluster;
            var peaks = isotopeClusterData.Peaks;
            int minFrameNum = int.MaxValue;
            int maxFrameNum = int.MinValue;
            int minTimsNum = int.MaxValue;
            int maxTimsNum = int.MinValue;
            // The first pass only finds the bounding frame range, from the sub-peaks' first and
            // last scan index, and the bounding slice range. The profile arrays are sized from
            // these.
            foreach (var peak in peaks) {
                foreach (var subPeak in peak.Peaks) {
                    minFrameNum = Math.Min(minFrameNum, subPeak.FirstScanIndex);
                    maxFrameNum = Math.Max(maxFrameNum, subPeak.LastScanIndex);
                }
                minTimsNum = Math.Min(minTimsNum, peak.MinTimsScanInd);
                maxTimsNum = Math.Max(maxTimsNum, peak.MaxTimsScanInd);
            }
            // One bin per frame in the range. For example, frames 10 to 14 give 5 bins, and frame
            // 12 goes to bin 2.
            var intensityProfile = new double[maxFrameNum - minFrameNum + 1];
            var mobilityProfile = new double[maxTimsNum - minTimsNum + 1];
            int numPoints = 0;
            foreach (var peak in peaks) {
                for (int i = 0; i < peak.Peaks.Count; i++) {
                    var subPeak = peak.Peaks[i];
                    int timsInd = peak.SliceInds[i];
                    for (int j = 0; j < subPeak.Count; j++) {
                        // numPoints grows by one on each inner iteration, so a sub-peak of n
                        // points adds n.
                        numPoints++;
                        double intensity = subPeak.OrigIntensityProfile[j];
                        int scIdx = subPeak.ScanIndices[j];
                        double t = rt[scIdx];
                        if (t > rtmax) {
                            rtmax = t;
                        }
                        if (t < rtmin) {
                            rtmin = t;
                        }
                        intensityProfile[scIdx - minFrameNum] += intensity;
                        mobilityProfile[timsInd - minTimsNum] += intensity;
                    }
                }
            }
            // The retention time is the time of the frame with the largest summed intensity, not
            // an intensity-weighted mean.
            isotopeCluster.RetentionTime = rt[minFrameNum + ArrayUtils.MaxInd(intensityProfile)];
            isotopeCluster.RetentionTimeMin = rtmin;
            isotopeCluster.RetentionTimeMax = rtmax;
            // The end argument is one past maxFrameNum, so the time axis covers the same frames as
            // intensityProfile.
            var timeArr = rt.SubArray(minFrameNum, maxFrameNum + 1);
            isotopeCluster.RetentionTimeFwhm = LabelAssembly.CalcFwhm(timeArr, intensityProfile);
            // The dip statistic measures how far the mobility profile is from unimodal.
            // CalcTimsInd uses it to choose between the simple apex and the smoothed-maximum
            // search.
            isotopeCluster.IonMobilityIndDip = HartigansDipTest.CalcDipFromDensity(mobilityProfile).Item1;
            // CalcTimsInd returns an offset within the profile, so minTimsNum is added back.
            // Multiplying by timsStep turns a slice index into a raw scan index: slice 7 with step
            // 2 gives 14.
            double timsInd1 = (minTimsNum + CalcTimsInd(mobilityProfile, isotopeCluster.IonMobilityIndDip));
            isotopeCluster.IonMobilityInd = timsInd1 * param.timsStep;
            isotopeCluster.IonMobilityIndMin = minTimsNum * param.timsStep;
            isotopeCluster.IonMobilityIndMax = maxTimsNum * param.timsStep;
            var ar = ArrayUtils.ToDoubles(ArrayUtils.ConsecutiveInts(minTimsNum, maxTimsNum + 1));
            // The FWHM bounds come back in slice units, because the x axis is the consecutive
            // slice indices.
            LabelAssembly.CalcFwhm(ar, mobilityProfile, out var minInt, out var maxInt);
            isotopeCluster.IonMobilityIndFwhmMin = minInt * param.timsStep;
            isotopeCluster.IonMobilityIndFwhmMax = maxInt * param.timsStep;
            double avMass;
            isotopeCluster.Mass = GetFullIsotopePatternMassEstimateNoBootstrapBothTims(isotopeClusterData, out avMass);
            double[] frameK0;
            if (!scanIndToMobility.TryGetValue(minFrameNum, out frameK0)) {
                // Converts every scan index 0 to numScans − 1 of frame minFrameNum into K0. The
                // result serves as a lookup table for all of this cluster's mobility values.
                frameK0 = rawFile.Index2K0Ms1(minFrameNum, Enumerable.Range(0, numScans).Select(x => (double) x).ToArray());
                scanIndToMobility[minFrameNum] = frameK0;
            }
            // The indices are integer-valued, since slice indices are multiplied by an integer
            // step. The cast only changes the type.
            isotopeCluster.K0InvMean = 1 / frameK0[(int) isotopeCluster.IonMobilityInd];
            // The largest scan index gives K0InvMin and the smallest gives K0InvMax. These bounds
            // are ordered only if 1/K0 falls as the scan index rises.
            isotopeCluster.K0InvMin = 1 / frameK0[(int) isotopeCluster.IonMobilityIndMax];
            isotopeCluster.K0InvMax = 1 / frameK0[(int) isotopeCluster.IonMobilityIndMin];
            // The ion mass passed in is neutral mass plus charge × proton mass, the charged mass
            // that matches the 1/K0 value.
            isotopeCluster.CcsMean = DeisotopingTims.Transform(isotopeCluster.K0InvMean, isotopeCluster.Charge, isotopeCluster.Mass + isotopeCluster.Charge * Molecule.massProton);
            isotopeCluster.CcsMin = DeisotopingTims.Transform(isotopeCluster.K0InvMin, isotopeCluster.Charge, isotopeCluster.Mass + isotopeCluster.Charge * Molecule.massProton);
            isotopeCluster.CcsMax = DeisotopingTims.Transform(isotopeCluster.K0InvMax, isotopeCluster.Charge, isotopeCluster.Mass + isotopeCluster.Charge * Molecule.massProton);
            isotopeCluster.Niso = isotopeCluster.Members.Length;
            isotopeCluster.Npoints = numPoints;
            isotopeCluster.Nframes = maxFrameNum - minFrameNum + 1;
            // ProfileIntensities is the mobilityProfile array itself, so the reversal acts on that
            // array. ProfileK0Inv and ProfileIndices are built in the same reversed order.
            if (DorleRaConstants.writeIonMobilityProfiles) {
                isotopeCluster.ProfileIntensities = mobilityProfile;
                Array.Reverse(isotopeCluster.ProfileIntensities);
                isotopeCluster.ProfileK0Inv = GetK0InvValues(frameK0, minTimsNum, maxTimsNum, param.timsStep, out var profInd);
                isotopeCluster.ProfileIndices = profInd;
            }
        }

        /// <summary>
        /// Returns an offset within the profile. If advanced calculation is off, or the dip is
        /// below dipLimit, it uses the plain maximum bin. Otherwise it uses the last maximum found
        /// in the smoothed profile.
        /// </summary>
        private static int CalcTimsInd(double[] timsIntensProfile, double dip) {
            if (!DorleRaConstants.advancedIonMobilityCalc || dip < DorleRaConstants.dipLimit) {
                return ArrayUtils.MaxInd(timsIntensProfile);
            } else {
                var maxPos = GetMaxPos(timsIntensProfile);
                return ArrayUtils.Max(maxPos);
            }
        }

        /// <summary>
        /// The loop reads the filtered output as a first derivative: a change from positive to
        /// negative between i and i + 1 marks a local maximum. Of the two samples, it reports the
        /// one closer to zero. For example, 0.3 followed by −0.1 reports i + 1.
        /// </summary>
        public static int[] GetMaxPos(double[] intensProfile) {
            double[] intensProfileSmoothed;
            NumericalRecipes.Sgfilter(intensProfile, out intensProfileSmoothed, 6, 6, 1, 4);
            var maxPos = new List<int>();
            for (int i = 0; i < intensProfileSmoothed.Length - 1; i++) {
                if (intensProfileSmoothed[i] > 0 && intensProfileSmoothed[i + 1] < 0) {
                    if (Math.Abs(intensProfileSmoothed[i]) < Math.Abs(intensProfileSmoothed[i + 1])) {
                        maxPos.Add(i);
                    } else {
                        maxPos.Add(i + 1);
                    }
                } else if (i > 0 && intensProfileSmoothed[i] == 0 && intensProfileSmoothed[i - 1] > 0 && intensProfileSmoothed[i + 1] < 0) {
                    maxPos.Add(i);
                }
            }
            return maxPos.ToArray();
        }
        
        private static double[] GetK0InvValues(double[] frameK0, int minTimsSliceInd, int maxTimsSliceInd, int timsStep, out int[] profileIndices) {
            var numInds = maxTimsSliceInd - minTimsSliceInd + 1;
            profileIndices = new int[numInds];
            // Slice i maps to raw scan index (min + i) * timsStep, listed from the last slice, in
            // the order of the reversed profile. Example: min 3, max 5, step 2 gives scan indices
            // 10, 8 and 6.
            for (int i = numInds - 1; i >= 0; i--) {
                profileIndices[numInds - 1 - i] = (minTimsSliceInd + i) * timsStep;
            }
            // Each value is 1/K0 looked up in the table for frame minFrameNum. This needs
            // maxTimsSliceInd × timsStep to be below the table length.
            var k0Values = new double[profileIndices.Length];
            for (int i = 0; i < profileIndices.Length; i++) {
                k0Values[i] = 1 / frameK0[profileIndices[i]];
            }
            return k0Values;
        }

        /// <summary>
        /// Stamps the multiplet's index on each of its isotope clusters.
        /// </summary>
        public static void CalcMultipletProperties(IMultipletData<IsotopeCluster, GenericPeak> multipletData) {
            foreach (var icData in multipletData.IsotopeClusterDatas) {
                var ic = icData.IsotopeCluster;
                ic.MultipletIndex = multipletData.MultpletIndex;
            }
        }

        /// <summary>
        /// Without profiles, the placeholder is one empty array per label state: 1 for multiplicity
        /// 1, 2 for 2, and 3 for any other value, including 0.
        /// </summary>
        public static void CalcIsotopePattern(IPeakDetection4DResult peakList, byte multiplicity, bool calcProfiles, IMultipletData<IsotopeCluster, GenericPeak> multipletData) {
            var intensities = peakList.Intensities;
            double[][] ps;
            if (calcProfiles) {
                ps = CalcIsotopePatterns(multipletData, intensities);
            } else {
                ps = new double[multiplicity == 1 ? 1 : multiplicity == 2 ? 2 : 3][];
                for (int i = 0; i < ps.Length; i++) {
                    ps[i] = new double[0];
                }
            }
            multipletData.Multiplet.IsotopePatterns = ps;
        }

        /// <summary>
        /// The profiles are computed unsmoothed, and their common start index is not kept. The
        /// placeholder rule is the same as in CalcIsotopePattern.
        /// </summary>
        public static void CalcMultipletSingleProfiles(int multiplicity, bool calcProfiles, IMultipletData<IsotopeCluster, GenericPeak> multipletData) {
            double[][] ps;
            if (calcProfiles) {
                ps = CalcMultipletProfilesSeparate(multipletData, out var minIndex, false);
            } else {
                ps = new double[multiplicity == 1 ? 1 : multiplicity == 2 ? 2 : 3][];
                for (int i = 0; i < ps.Length; i++) {
                    ps[i] = new double[0];
                }
            }
            multipletData.Multiplet.Profiles = ps;
        }

        /// <summary>
        /// Computes the intensity-weighted mean of the cluster retention times, with the span from
        /// the smallest RetentionTimeMin to the largest RetentionTimeMax. For example, intensities
        /// 2 and 1 at times 10 and 13 give (20 + 13) / 3 = 11. With zero total intensity the mean
        /// is 0/0, which is NaN.
        /// </summary>
        public static void CalcMultipletRetentionTimes(RawLayer rawFile, bool calcPeakProperties, IMultipletData<IsotopeCluster, GenericPeak> multipletData) {
            var multiplet = multipletData.Multiplet;
            double rt = 0;
            double sumIntens = 0;
            double rtmin = double.MaxValue;
            double rtmax = double.MinValue;
            foreach (var icd in multipletData.IsotopeClusterDatas) {
                var ic = icd.IsotopeCluster;
                rt += ic.Intensity * ic.RetentionTime;
                sumIntens += ic.Intensity;
                if (ic.RetentionTimeMin < rtmin) {
                    rtmin = ic.RetentionTimeMin;
                }
                if (ic.RetentionTimeMax > rtmax) {
                    rtmax = ic.RetentionTimeMax;
                }
            }
            rt /= sumIntens;
            multiplet.RetentionTime = rt;
            multiplet.RetentionTimeMax = rtmax;
            multiplet.RetentionTimeMin = rtmin;
            if (calcPeakProperties) {
                multiplet.RetentionTimeFwhm = CalcFwhm(multipletData, rawFile);
            }
        }

        /// <summary>
        /// Computes one isotope pattern per cluster data, from the peak-list intensities.
        /// </summary>
        private static double[][] CalcIsotopePatterns(IMultipletData<IsotopeCluster, GenericPeak> multipletData, double[] intensities) {
            var multiplet = multipletData.Multiplet;
            var isotopeClusterDatas = multipletData.IsotopeClusterDatas;
            var ics = multiplet.IsotopeClusterIndices;
            int numIsotopePatterns = ics.Length;
            double[][] isotopePatterns = new double[numIsotopePatterns][];
            for (int i = 0; i < isotopeClusterDatas.Length; i++) {
                isotopePatterns[i] = LabelAssembly.CalcIsotopePattern(isotopeClusterDatas[i].IsotopeCluster, intensities);
            }
            return isotopePatterns;
        }

        /// <summary>
        /// Estimates the monoisotopic mass from the first member's centroid m/z. For each frame in
        /// the members' combined range, it fits the per-member intensities against two average
        /// isotope patterns, and keeps the offset of whichever correlates better; on a tie it keeps
        /// the second. Only frames whose summed intensity is at least 40% of the apex frame's are
        /// used: sums 2, 10, 5, 3 give a threshold of 4 and keep frames 1 and 2. The result is the
        /// median of their offsets. The correlation reported is the apex frame's.
        /// </summary>
        private static int CalcMaxCorrInd(IsotopeClusterTims ict, TimsPeak[] peaks, IPeakDetection4DResult peakList, out double maxCorr) {
            double monoMass = ict.Charge * (peakList.CenterMz[ict.Members[0]] - Molecule.massProton);
            int startFrame = peaks.Min(p => p.MinFrameInd);
            int endFrame = peaks.Max(p => p.MaxFrameInd);
            int[] indices = new int[endFrame - startFrame + 1];
            double[] correlations = new double[endFrame - startFrame + 1];
            double[] ints = new double[endFrame - startFrame + 1];
            double[] averagePatternNeutron = MolUtil.GetAverageIsotopePattern(monoMass, true)[1];
            double[] averagePatternC12 = MolUtil.GetAverageIsotopePattern(monoMass, false)[1];
            for (int f = startFrame; f <= endFrame; f++) {
                var ints1 = new double[ict.Members.Length];
                for (int k = 0; k < ints1.Length; k++) {
                    // peaks[k] pairs with Members[k], so peaks must be in member order.
                    ints1[k] = peaks[k].GetIntensityForFrame(f);
                }
                ints[f - startFrame] = ArrayUtils.Sum(ints1);

                int indNA;
                double corrNA;
                indNA = NumUtils.Fit(averagePatternNeutron, ints1, out corrNA);
                int indC;
                double corrC;
                indC = NumUtils.Fit(averagePatternC12, ints1, out corrC);
                if (corrNA > corrC) {
                    indices[f - startFrame] = indNA;
                    correlations[f - startFrame] = corrNA;
                } else {
                    indices[f - startFrame] = indC;
                    correlations[f - startFrame] = corrC;
                }
            }
            int maxInt = ArrayUtils.MaxInd(ints);
            var thres = 0.4 * ints[maxInt];
            int[] indicesGT40 = Enumerable.Range(0, ints.Length).Where(i => ints[i] >= thres).ToArray();
            var position = indices.SubArray(indicesGT40);
            maxCorr = correlations[maxInt];
            return Median(position);
        }

        /// <summary>
        /// Resolves the two middle values of a sorted even-length array. Equal values return that
        /// value. A negative value paired with a non-negative one returns the non-negative one: −1
        /// and 3 give 3. A gap larger than one returns the rounded mean, and Math.Round rounds
        /// halves to even, so 1 and 4 give 2. Adjacent values return the one nearer zero: 2 and 3
        /// give 2, and −3 and −2 give −2.
        /// </summary>
        private static int Median(int v1, int v2) {
            if (v1 == v2) {
                return v1;
            } else if (v1 < 0 && v2 >= 0) {
                return v2;
            } else if (v2 > v1 + 1) {
                return (int) Math.Round((v1 + v2) * 0.5);
            } else {
                if (Math.Abs(v1) < Math.Abs(v2)) {
                    return v1;
                } else {
                    return v2;
                }
            }
        }

        /// <summary>
        /// Sorts the array in place. An empty array gives 0 and an odd length gives the middle
        /// element.
        /// </summary>
        private static int Median(int[] mci) {
            if (mci.Length == 0) {
                return 0;
            } else if (mci.Length == 1) {
                return mci[0];
            }
            Array.Sort(mci);
            if (mci.Length % 2 == 1) {
                return mci[mci.Length / 2];
            } else {
                return Median(mci[mci.Length / 2 - 1], mci[mci.Length / 2]);
            }
        }

        /// <summary>
        /// Draws 150 bootstrap replicates of the intensity-weighted mean mass difference. It
        /// returns their standard deviation, dividing by 150 rather than 149.
        /// </summary>
        private static double GetMassErrorEstimate(IMultipletData<IsotopeClusterTims, TimsPeak> multipletData) {
            var outlier = new double[150];
            var (diffs, weights) = GetFullIsotopePatternMassEstimateBootstrap(multipletData);
            for (int i = 0; i < 150; i++) {
                outlier[i] = BootstrapWeightedMean(diffs, weights);
            }
            double meanOutlier = 0;
            for (int i = 0; i < 150; i++) {
                meanOutlier += outlier[i];
            }
            meanOutlier /= 150;
            double massError = 0;
            for (int i = 0; i < 150; i++) {
                massError += (meanOutlier - outlier[i]) * (meanOutlier - outlier[i]);
            }
            massError /= 150;
            massError = Math.Sqrt(massError);
            return massError;
        }

        /// <summary>
        /// Resamples count indices with replacement and returns the weighted mean of the sampled
        /// values. Each call advances the shared Random, so results depend on the order of calls.
        /// An empty input gives 0/0, which is NaN.
        /// </summary>
        private static double BootstrapWeightedMean(double[] x, double[] weights) {
            int count = x.Length;
            double numer = 0;
            double denom = 0;
            for (int i = 0; i < count; i++) {
                int index = random.Next(count);
                double weight = weights[index];
                numer += x[index] * weight;
                denom += weight;
            }
            return numer / denom;
        }

        /// <summary>
        /// Converts each centroid point to an uncorrected neutral mass, (m/z − proton mass) ×
        /// charge. It subtracts the average distance to the monoisotope for that member's isotope
        /// index, and returns the intensity-weighted mean of the results. Members with a negative
        /// isotope index, which lie before the pattern start, are skipped, and so are NaN
        /// centroids. avMass receives the weighted mean of the uncorrected masses.
        /// </summary>
        private static double GetFullIsotopePatternMassEstimateNoBootstrapBothTims(IIsotopeClusterData<IsotopeClusterTims, TimsPeak> icData, out double avMass) {
            double hotsum = 0;
            double sum = 0;
            avMass = 0;
            var ic = icData.IsotopeCluster;
            var peaks = icData.Peaks;
            int charge = ic.Charge;
            for (int i = 0; i < peaks.Length; i++) {
                int isoInd = i + ic.IsotopePatternStart;
                if (isoInd < 0) {
                    continue;
                }
                var peak = peaks[i];
                foreach (var p in peak.Peaks) {
                    for (int j = 0; j < p.Count; j++) {
                        var cmz = p.MzCentroid[j];
                        if (Double.IsNaN(cmz)) {
                            continue;
                        }
                        var intensity = p.OrigIntensityProfile[j];
                        sum += intensity;
                        double massUncorr = (cmz - Molecule.massProton) * charge;
                        double averageDiffToMono = MolUtil.GetAverageDifferenceToMonoisotope(massUncorr, isoInd);
                        hotsum += intensity * (massUncorr - averageDiffToMono);
                        avMass += intensity * massUncorr;
                    }
                }
            }
            avMass /= sum;
            return hotsum / sum;
        }

        /// <summary>
        /// Collects one mass difference per centroid point: the monoisotope-corrected mass minus
        /// the multiplet's MassDiffs entry for that cluster. Each point is weighted by its original
        /// intensity. The first pass skips members before the pattern start and empty peaks.
        /// </summary>
        private static (double[] diffs, double[] weights) GetFullIsotopePatternMassEstimateBootstrap(IMultipletData<IsotopeClusterTims, TimsPeak> multipletData) {
            var massDiffs = new List<double>();
            var weights = new List<double>();
            var multiplet = multipletData.Multiplet;
            var isoStarts = multiplet.IsotopePatternStarts;
            var massDiffM = multiplet.MassDiffs;
            for (int i = 0; i < multipletData.IsotopeClusterDatas.Length; i++) {
                var ic = multipletData.IsotopeClusterDatas[i].IsotopeCluster;
                var peaks = multipletData.IsotopeClusterDatas[i].Peaks;
                int charge = ic.Charge;
                for (int j = 0; j < peaks.Length; j++) {
                    if (j + isoStarts[i] < 0) {
                        continue;
                    }
                    var peak = peaks[j];
                    if (peak.Count == 0) {
                        continue;
                    }
                    foreach (var p in peak.Peaks) {
                        for (int k = 0; k < p.Count; k++) {
                            weights.Add(p.GetOriginalIntensity(k));
                            var cmz = p.GetCenterMz(k);
                            double massUncorr = (cmz - Molecule.massProton) * charge;
                            massDiffs.Add(massUncorr - MolUtil.GetAverageDifferenceToMonoisotope(massUncorr, j + isoStarts[i]) - massDiffM[i]);
                        }
                    }
                }
            }
            if (massDiffs.Count > 0) {
                return (massDiffs.ToArray(), weights.ToArray());
            }
            // Runs only if the first pass found nothing. It then takes every point and scales the
            // average one-step isotope distance by the isotope index, so a negative index adds
            // mass: index −1 gives mass + step.
            for (int i = 0; i < multipletData.IsotopeClusterDatas.Length; i++) {
                var ic = multipletData.IsotopeClusterDatas[i].IsotopeCluster;
                var peaks = multipletData.IsotopeClusterDatas[i].Peaks;
                int charge = ic.Charge;
                for (int j = 0; j < peaks.Length; j++) {
                    var peak = peaks[j];
                    foreach (var p in peak.Peaks) {
                        for (int k = 0; k < p.Count; k++) {
                            weights.Add(p.GetOriginalIntensity(k));
                            var cmz = p.GetCenterMz(k);
                            double massUncorr = (cmz - Molecule.massProton) * charge;
                            massDiffs.Add(massUncorr - (j + isoStarts[i]) * MolUtil.GetAverageDifferenceToMonoisotope(massUncorr, 1) - massDiffM[i]);
                        }
                    }
                }
            }
            return (massDiffs.ToArray(), weights.ToArray());
        }

        /// <summary>
        /// Places each cluster profile on a common scan axis, from the smallest start to the
        /// largest end, zero-filling outside each profile. With a single cluster, that cluster's
        /// profile is returned directly.
        /// </summary>
        private static double[][] CalcMultipletProfilesSeparate(IMultipletData<IsotopeCluster, GenericPeak> multipletData, out int minIndex, bool smooth) {
            var isotopeClusterDatas = multipletData.IsotopeClusterDatas;
            int numPatterns = isotopeClusterDatas.Length;
            if (numPatterns == 1) {
                return new double[][] { CalcIsotopeClusterProfile(isotopeClusterDatas[0], out minIndex, smooth) };
            }
            var profiles = new double[numPatterns][];
            var startIndices1 = new int[numPatterns];
            var endIndices1 = new int[numPatterns];
            int i;
            for (i = 0; i < isotopeClusterDatas.Length; i++) {
                profiles[i] = CalcIsotopeClusterProfile(isotopeClusterDatas[i], out startIndices1[i], smooth);
                endIndices1[i] = startIndices1[i] + profiles[i].Length;
            }
            minIndex = ArrayUtils.Min(startIndices1);
            int maxIndex = ArrayUtils.Max(endIndices1);
            int numBins = maxIndex - minIndex;
            double[][] profilesSeparate = new double[numPatterns][];
            for (i = 0; i < numPatterns; i++) {
                profilesSeparate[i] = new double[numBins];
            }
            for (i = 0; i < isotopeClusterDatas.Length; i++) {
                for (int j = 0; j < profiles[i].Length; j++) {
                    profilesSeparate[i][j + startIndices1[i] - minIndex] = profiles[i][j];
                }
            }
            return profilesSeparate;
        }

        /// <summary>
        /// The time of bin i is the time of scan minIndex + i. Because of the padding in
        /// CalcIsotopeClusterProfile, the first bin is one scan before the earliest point.
        /// </summary>
        private static double CalcFwhm(IMultipletData<IsotopeCluster, GenericPeak> multipletData, RawLayer rawFile) {
            int minIndex;
            var intensities = CalcMultipletProfileNoSmooth(multipletData, out minIndex);
            var times = new double[intensities.Length];
            for (int i = 0; i < times.Length; i++) {
                times[i] = rawFile.GetTime(minIndex + i);
            }
            return LabelAssembly.CalcFwhm(times, intensities);
        }

        /// <summary>
        /// Merges cluster profiles into one, weighting each by its total intensity. For example,
        /// totals 3 and 1 give (3a + 1b) / 4 in each bin.
        /// </summary>
        private static double[] CalcMultipletProfileNoSmooth(IMultipletData<IsotopeCluster, GenericPeak> multipletData, out int minIndex) {
            var isotopeClusterDatas = multipletData.IsotopeClusterDatas;
            int numPatterns = isotopeClusterDatas.Length;
            if (numPatterns == 1) {
                return CalcIsotopeClusterProfile(isotopeClusterDatas[0], out minIndex, false);
            }
            double[][] profiles = new double[numPatterns][];
            int[] startIndices = new int[numPatterns];
            int[] endIndices = new int[numPatterns];
            var ints = new double[numPatterns];
            for (int i = 0; i < isotopeClusterDatas.Length; i++) {
                profiles[i] = CalcIsotopeClusterProfile(isotopeClusterDatas[i], out startIndices[i], false);
                ints[i] = ArrayUtils.Sum(profiles[i]);
                endIndices[i] = startIndices[i] + profiles[i].Length;
            }
            minIndex = ArrayUtils.Min(startIndices);
            int maxIndex = ArrayUtils.Max(endIndices);
            int numBins = maxIndex - minIndex;
            double[] profile = new double[numBins];
            double ints1 = 0;
            for (int i = 0; i < isotopeClusterDatas.Length; i++) {
                ints1 += ints[i];
                for (int j = 0; j < profiles[i].Length; j++) {
                    profile[j + startIndices[i] - minIndex] += profiles[i][j] * ints[i];
                }
            }
            for (int i = 0; i < numBins; i++) {
                profile[i] /= ints1;
            }
            return profile;
        }

        /// <summary>
        /// Builds a scan-indexed profile with one zero bin at each end. Members' ScanIndices must
        /// run in ascending order, since the first and last entries are taken as the bounds. For
        /// example, members spanning scans 5–8 and 6–10 give 6 bins plus 2. Scan 5 lands in bin 1,
        /// and the returned minIndex is 4, the scan of bin 0.
        /// </summary>
        private static double[] CalcIsotopeClusterProfile(IIsotopeClusterData<IsotopeCluster, GenericPeak> isotopeClusterData, out int minIndex, bool smooth) {
            var ic = isotopeClusterData.IsotopeCluster;
            var peaks = isotopeClusterData.Peaks;
            var members = ic.Members;
            int n = members.Length;
            var indicesByMember = new int[n][];
            var startIndices = new int[n];
            var endIndices = new int[n];
            for (int i = 0; i < n; i++) {
                var p = peaks[i];
                indicesByMember[i] = p.ScanIndices;
                startIndices[i] = indicesByMember[i][0];
                endIndices[i] = indicesByMember[i][indicesByMember[i].Length - 1];
            }
            minIndex = ArrayUtils.Min(startIndices);
            int maxIndex = ArrayUtils.Max(endIndices);
            int numBins = maxIndex - minIndex + 1;
            double[] profile = new double[numBins + 2];
            for (int i = 0; i < n; i++) {
                int[] inds = indicesByMember[i];
                double[] intensities = new double[inds.Length];
                for (int j = 0; j < intensities.Length; j++) {
                    intensities[j] = smooth ? peaks[i].GetSmoothIntensity(j) : peaks[i].GetOriginalIntensity(j);
                }
                // The interpolation works on its own copy of the intensities and may replace the
                // index array too, so the profile is filled from the interpolated values.
                LabelAssembly.Interpolate(ref inds, ref intensities);
                for (int j = 0; j < indicesByMember[i].Length; j++) {
                    profile[inds[j] - minIndex + 1] += intensities[j];
                }
            }
            minIndex--;
            return profile;
        }


        /// <summary>
        /// A fixed seed makes the bootstrap sequence repeatable for the same order of calls. All
        /// bootstrap calls share this one instance.
        /// </summary>
        private static readonly Random random = new Random(7);
    }
}
