/*
 * Finds sequence tags in a list of peak profiles by linking each profile to the one that lies one
 * amino-acid mass higher in m/z. FindTags gets amino-acid masses with fixed modifications added,
 * then asks GetBestIndex for each profile's best-correlated successor. GetBestIndex tries every
 * mass through BestMatch, which searches a ppm window and applies a cosine threshold. The
 * resulting edges form a graph whose paths become tags, ordered longest first and kept
 * non-overlapping. Profiles must be sorted ascending by m/z because the searches are binary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using DorleRaLibS.Domains.Peptides.Dia.Data;
using DorleRaLibS.Domains.Peptides.Dia.Old.Util;

namespace DorleRaLibS.Domains.Peptides.Dia.DataSimple {
    // The Utils library's namespace would hide the Utils class at the outer level.
    using Utils = Old.Util.Utils;

    public static class PeakProfileUtilsSimple {
        /// <summary>
        /// Orders profile tuples by m/z alone, so a search can probe with a tuple whose other items
        /// are -1 and null.
        /// </summary>
        private class ProfileMzComparer : IComparer<(double, int, float[])> {
            public int Compare((double, int, float[]) x, (double, int, float[]) y) {
                return x.Item1.CompareTo(y.Item1);
            }
        }

        private static readonly ProfileMzComparer profileMzComparer = new ProfileMzComparer();

        /// <summary>
        /// Returns the first index whose m/z is at least the probe, or -1 when the array is empty
        /// or every entry is smaller. On a miss, -1 - result is the first larger entry: for [1, 3,
        /// 5] and probe 4, BinarySearch gives -3 and this returns 2.
        /// </summary>
        private static int CeilIndex<T>(T[] array, T value, IComparer<T> comparer) where T : IComparable<T> {
            int length = array.Length;
            if (length == 0) {
                return -1;
            }
            if (comparer.Compare(value, array[length - 1]) > 0) {
                return -1;
            }
            if (comparer.Compare(value, array[0]) < 0) {
                return 0;
            }
            int result = Array.BinarySearch(array, value, comparer);
            if (result >= 0) {
                // An exact hit can land anywhere in a run of equal entries, so step back to the
                // first one.
                while (result > 0 && array[result - 1].Equals(array[result])) {
                    result--;
                }
                return result;
            }
            return -1 - result;
        }

        /// <summary>
        /// Returns the last index whose m/z is at most the probe, or -1 when the array is empty or
        /// every entry is larger. On a miss, -2 - result is the insertion point minus one: for [1,
        /// 3, 5] and probe 4, -3 becomes 1.
        /// </summary>
        private static int FloorIndex<T>(T[] array, T value, IComparer<T> comparer) where T : IComparable<T> {
            int length = array.Length;
            if (length == 0) {
                return -1;
            }
            if (comparer.Compare(value, array[length - 1]) > 0) {
                return length - 1;
            }
            if (comparer.Compare(value, array[0]) < 0) {
                return -1;
            }
            int result = Array.BinarySearch(array, value, comparer);
            if (result >= 0) {
                while (result < array.Length - 1 && array[result + 1].Equals(array[result])) {
                    result++;
                }
                return result;
            }
            return -2 - result;
        }

        /// <summary>
        /// Returns the index of the profile within tolPpm whose intensities correlate best with the
        /// given profile, and passes that cosine out. It returns -1 and 0 when nothing reaches
        /// corrThreshold.
        /// </summary>
        internal static int BestMatch((double, int, float[])[] profiles, (double, int, float[]) profile, double tolPpm,
                                      double corrThreshold, out double correlation) {
            // The tolerance scales with m/z: at 500 and 10 ppm the half-width is 0.005, so the
            // window runs from 499.995 to 500.005.
            double ppm = tolPpm * profile.Item1 * 0.000001;
            double ppmMin = profile.Item1 - ppm;
            double ppmMax = profile.Item1 + ppm;
            int ceil = CeilIndex(profiles, (ppmMin, -1, null), profileMzComparer);
            int floor = FloorIndex(profiles, (ppmMax, -1, null), profileMzComparer);
            // A window that falls between two entries gives ceil greater than floor, so the loop
            // runs zero times and the empty-list check returns -1.
            if (ceil < 0 || floor < 0) {
                correlation = 0;
                return -1;
            }
            List<int> ind = new List<int>();
            List<double> correlations = new List<double>();
            for (int i = ceil; i <= floor; i++) {
                (double _, int isoInd1, float[] ints1) = profiles[i];
                double cosine = DiaNodeUtils.Cosine((profile.Item2, profile.Item3), (isoInd1, ints1));
                if (cosine >= corrThreshold) {
                    ind.Add(i);
                    correlations.Add(cosine);
                }
            }
            if (ind.Count == 0) {
                correlation = 0;
                return -1;
            }
            if (ind.Count == 1) {
                correlation = correlations[0];
                return ind[0];
            }
            int maxInd = ArrayUtils.MaxInd(correlations);
            correlation = correlations[maxInd];
            return ind[maxInd];
        }

        public static (int[] path, string sequence)[] FindTags((double mz, int isoInd, float[] ints)[] profiles,
                                                               double tolPpm, double corrThreshold,
                                                               Dictionary<char, double> fixedModificationMasses) {
            (char[] aas, double[] deltaMasses) =
                Utils.UnZip(TagUtils.AminoAcidsMassesWithFixedModifications(
                    AminoAcids.standardAminoAcids, fixedModificationMasses));
            // Edges are keyed by (source, target) profile index and labelled with the amino acid
            // that separates them, so each profile adds at most one outgoing edge.
            Dictionary<(int i, int d), char> graph = new Dictionary<(int i, int d), char>();
            for (int i = 0; i < profiles.Length; i++) {
                (double mz, int isoInd, float[] ints) = profiles[i];
                (int ind, int d) = GetBestIndex(profiles, (mz, isoInd, ints), deltaMasses, tolPpm, corrThreshold);
                if (ind < 0) {
                    continue;
                }
                char aa = aas[d];
                graph[(i, ind)] = aa;
            }
            // Sorting longest first means NonOverlapping sees longer paths before shorter ones
            // that share indices.
            IOrderedEnumerable<(int[] path, string sequence)> orderedPaths =
                TagUtils.FindPaths(graph).OrderByDescending(path => path.path.Length);
            (int[] path, string sequence)[] sorted =
                orderedPaths.NonOverlapping(path => path.path).ToArray();
            return sorted;
        }

        /// <summary>
        /// Tries every amino-acid mass as a step up from the profile's m/z and returns (target
        /// index, delta index) for the best correlation, or (-1, -1) if none matches. The delta
        /// index also indexes the parallel aas array in FindTags.
        /// </summary>
        private static (int ind, int deltaInd) GetBestIndex((double mz, int isoInd, float[] ints)[] profiles,
                                                            (double mz, int isoInd, float[] ints) profile,
                                                            double[] deltaMasses, double tolPpm,
                                                            double corrThreshold) {
            List<(int ind, int deltaInd)> indices = new List<(int ind, int deltaInd)>();
            List<double> corrs = new List<double>();
            for (int i = 0; i < deltaMasses.Length; i++) {
                double deltaMass = deltaMasses[i];
                // The shifted probe keeps the source's isotope index and intensities, so the
                // cosine compares shapes at the target.
                int ind = BestMatch(profiles, (profile.mz + deltaMass, profile.isoInd, profile.ints), tolPpm,
                                    corrThreshold, out double cor);
                if (ind < 0) {
                    continue;
                }
                indices.Add((ind, i));
                corrs.Add(cor);
            }
            if (indices.Count == 0) {
                return (-1, -1);
            }
            if (indices.Count == 1) {
                return indices[0];
            }
            return indices[ArrayUtils.MaxInd(corrs)];
        }
    }
}
