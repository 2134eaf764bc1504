using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Num;
using DorleRaLibS.Data;

namespace DorleRaLibS.Domains.Peptides.Features {
    /// <summary>
    /// Joins isotope clusters into multiplets (FindLabelPartners), with the profile and intensity
    /// calculations that joining and the later steps read.
    /// </summary>
    public static partial class LabelAssembly {
        /// <summary>
        /// The cluster's precalculated intensity; before that is set, the summed intensity of its
        /// members, taken from intensities or else from the peaks.
        /// </summary>
        public static double GetIsotopeClusterIntensity(IsotopeCluster ic, double[] intensities, Func<int, GenericPeak> getPeak) {
            if (ic.Intensity > 0) {
                return ic.Intensity;
            }
            double sum = 0;
            foreach (int m in ic.Members) {
                sum += intensities != null ? intensities[m] : (getPeak(m) as Peak)?.Intensity ?? 0;
            }
            return sum;
        }

        /// <summary>The intensities of the members, in member order.</summary>
        public static double[] CalcIsotopePattern(IsotopeCluster ic, double[] intensities) {
            return ic.Members.Select(m => intensities[m]).ToArray();
        }

        /// <summary>
        /// The summed (smoothed if smooth) intensity of the members per scan, from the scan index
        /// returned in minIndex to the last scan of any member.
        /// </summary>
        public static double[] CalcIsotopeClusterProfile(IsotopeCluster ic, out int minIndex, Func<int, GenericPeak> getPeak,
            bool smooth) {
            GenericPeak[] peaks = ic.Members.Select(getPeak).ToArray();
            minIndex = peaks.Min(p => p.FirstScanIndex);
            int maxIndex = peaks.Max(p => p.LastScanIndex);
            var profile = new double[maxIndex - minIndex + 1];
            foreach (GenericPeak p in peaks) {
                for (int j = 0; j < p.Count; j++) {
                    profile[p.ScanIndices[j] - minIndex] += smooth ? p.SmoothIntensities[j] : p.OrigIntensityProfile[j];
                }
            }
            return profile;
        }

        /// <summary>
        /// Pearson correlation of two profiles that start at the given scan indices, over the
        /// scans of either, a scan outside a profile counting as zero there.
        /// </summary>
        public static double Correlate(double[] profile1, int index1, double[] profile2, int index2) {
            int start = Math.Min(index1, index2);
            int end = Math.Max(index1 + profile1.Length, index2 + profile2.Length);
            var x = new double[end - start];
            var y = new double[end - start];
            for (int i = 0; i < profile1.Length; i++) {
                x[i + index1 - start] = profile1[i];
            }
            for (int i = 0; i < profile2.Length; i++) {
                y[i + index2 - start] = profile2[i];
            }
            double c = ArrayUtils.Correlation(x, y);
            return double.IsNaN(c) ? 0 : c;
        }

        /// <summary>Full width at half maximum of the profile over x.</summary>
        public static double CalcFwhm(double[] x, double[] profile) {
            return CalcFwhm(x, profile, out _, out _);
        }

        /// <summary>
        /// Full width at half maximum: from where the profile, linear between its points, first
        /// reaches half its maximum left of the apex to where it last does right of it. The two
        /// positions go to min and max.
        /// </summary>
        public static double CalcFwhm(double[] x, double[] profile, out double min, out double max) {
            if (profile.Length == 0) {
                min = max = double.NaN;
                return double.NaN;
            }
            int apex = profile.MaxInd();
            double half = profile[apex] / 2;
            int left = apex;
            while (left > 0 && profile[left - 1] >= half) {
                left--;
            }
            int right = apex;
            while (right < profile.Length - 1 && profile[right + 1] >= half) {
                right++;
            }
            min = left > 0 ? Cross(x[left - 1], profile[left - 1], x[left], profile[left], half) : x[left];
            max = right < profile.Length - 1 ? Cross(x[right], profile[right], x[right + 1], profile[right + 1], half) : x[right];
            return max - min;
        }

        private static double Cross(double x1, double y1, double x2, double y2, double y) {
            return y1 == y2 ? x1 : x1 + (y - y1) * (x2 - x1) / (y2 - y1);
        }

        /// <summary>
        /// Replaces zero intensities between non-zero ones by linear interpolation over the scan
        /// indices; the points themselves stay as they are.
        /// </summary>
        public static void Interpolate(ref int[] inds, ref double[] intensities) {
            int last = -1;
            for (int i = 0; i < intensities.Length; i++) {
                if (intensities[i] <= 0) {
                    continue;
                }
                if (last >= 0 && i - last > 1) {
                    for (int k = last + 1; k < i; k++) {
                        intensities[k] = intensities[last] + (intensities[i] - intensities[last]) *
                                         (inds[k] - inds[last]) / (double) (inds[i] - inds[last]);
                    }
                }
                last = i;
            }
        }
    }
}
