/*
 * Finds groups of peaks in a peak list that split a single isotope peak, and joins each group
 * through JoinPeaks. Peaks are sorted by centroid m/z. Peaks of nearly the same m/z that follow
 * one another within a short scan gap are chained into clusters, and each cluster is replaced by
 * one element with its median m/z and combined scan span. Elements are grouped into isotope
 * patterns from the highest to the lowest charge, and each pattern is split by integer mass
 * offset. The resulting groups are mapped back through the cluster codes and the sort order to
 * original peak indices.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Ms;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using MsLib.Raw;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Features
{
    public static class PeakRefinement
    {
        public static void RefinePeaks(PeakListLayerData peakList, int minCharge, int maxCharge,
            IntensityDetermination intensDetermination, RawLayer rl)
        {
            // The fixed arguments are a 5 ppm tolerance for chaining same-m/z peaks, 5 ppm for
            // isotope spacing, and a gap of at most 8 scans.
            int[][][] regions = DetectRegions(peakList, minCharge, maxCharge, 5, 5, 8);
            int[][] peaksToChange = GetPeaksToChange(regions);
            peakList.JoinPeaks(peaksToChange, intensDetermination, false, rl);
            peakList.DisposeDataReaders();
        }

        /// <summary>
        /// Only isotope groups with more than one peak need joining; single peaks are left
        /// unchanged.
        /// </summary>
        private static int[][] GetPeaksToChange(int[][][] regions)
        {
            List<int[]> l = new List<int[]>();
            foreach (int[][] r in regions)
            {
                foreach (int[] cl in r)
                {
                    if (cl.Length > 1) l.Add(cl);
                }
            }

            return l.ToArray();
        }

        private static int[][][] DetectRegions(PeakListLayerData peakList, int minCharge,
            int maxCharge, double sameMzTolPpm, double diffMzTolPpm, int gap)
        {
            double avLen;
            double[] mz;
            int[] firstInds, lastInds;
            GetAverageLengths(peakList, out avLen, out mz, out firstInds, out lastInds);
            // ind maps each sorted position back to an original peak index, and TransformBack2
            // applies it as the last step.
            int[] ind = mz.Order();
            mz = mz.SubArray(ind);
            firstInds = firstInds.SubArray(ind);
            lastInds = lastInds.SubArray(ind);

            int[][] cl = GetSameMzClusters(mz, firstInds, lastInds, sameMzTolPpm, gap);
            Dictionary<int, int> ind2Cluster = GetInd2Cluster(cl);
            int[] elementInds;
            // From here, mz, firstInds and lastInds describe elements. elementInds holds a sorted
            // peak position when the value is 0 or more, or -1 − c for same-m/z cluster c.
            UpdateLists(cl, ind2Cluster, ref mz, ref firstInds, ref lastInds, out elementInds);

            int[] charges;
            int[][] regions = GetRegions(minCharge, maxCharge, mz, firstInds, lastInds, diffMzTolPpm, out charges, elementInds);
            int[][][] regionsSplit = SplitIntoPeaks(regions, mz, charges);
            regionsSplit = TransformBack(regionsSplit, elementInds, cl);
            regionsSplit = TransformBack2(regionsSplit, ind);
            return regionsSplit;
        }

        private static int[][][] SplitIntoPeaks(int[][] regions, double[] mz, int[] charges)
        {
            int[][][] peaks = new int[regions.Length][][];
            for (int i = 0; i < peaks.Length; i++)
            {
                peaks[i] = SplitIntoPeaks(regions[i], mz, charges[i]);
            }
            return peaks;
        }

        /// <summary>
        /// Converts each element to a mass (m/z × charge) and buckets elements by their rounded
        /// offset from the lightest one. For example, at charge 2, m/z 500.00, 500.50 and 501.01
        /// give 1000.00, 1001.00 and 1002.02, so offsets 0, 1 and 2. Buckets are indexed by offset
        /// and there are as many as distinct offsets, so the offsets are expected to run 0, 1, 2…
        /// without gaps.
        /// </summary>
        private static int[][] SplitIntoPeaks(int[] regions, double[] mz, int charge)
        {
            double[] mass = new double[regions.Length];
            for (int i = 0; i < regions.Length; i++)
            {
                mass[i] = mz[regions[i]] * charge;
            }

            double minMass = mass.Min();
            int[] massD1 = new int[mass.Length];
            for (int i = 0; i < massD1.Length; i++)
            {
                massD1[i] = (int)Math.Round(mass[i] - minMass);
            }
            int peakCount = massD1.UniqueValues().Length;

            List<int>[] peaksList = new List<int>[peakCount];
            for (int i = 0; i < peaksList.Length; i++)
            {
                peaksList[i] = new List<int>();
            }
            for (int i = 0; i < massD1.Length; i++)
            {
                peaksList[massD1[i]].Add(regions[i]);
            }

            int[][] peaks = new int[peaksList.Length][];
            for (int i = 0; i < peaksList.Length; i++)
            {
                peaks[i] = peaksList[i].ToArray();
            }
            return peaks;
        }

        /// <summary>
        /// Replaces each sorted position with the original peak index at that position in o,
        /// keeping the nesting of regions and groups.
        /// </summary>
        private static int[][][] TransformBack2(int[][][] regions, int[] o)
        {
            int[][][] clusters = new int[regions.Length][][];
            for (int i = 0; i < clusters.Length; i++)
            {
                clusters[i] = TransformBack2(regions[i], o);
            }
            return clusters;
        }

        private static int[][] TransformBack2(int[][] regions, int[] o)
        {
            int[][] clusters = new int[regions.Length][];
            for (int i = 0; i < clusters.Length; i++)
            {
                clusters[i] = TransformBack2(regions[i], o);
            }
            return clusters;
        }

        private static int[] TransformBack2(int[] regions, int[] o)
        {
            int[] results = new int[regions.Length];
            for (int i = 0; i < results.Length; i++)
            {
                results[i] = o[regions[i]];
            }
            return results;
        }

        private static int[][][] TransformBack(int[][][] regions, int[] elementInds, int[][] cl)
        {
            List<int[][]> l = new List<int[][]>();
            foreach (int[][] r in regions)
            {
                l.Add(TransformBack(r, elementInds, cl));
            }

            return l.ToArray();
        }

        private static int[][] TransformBack(int[][] region, int[] elementInds, int[][] cl)
        {
            int[][] clusters = new int[region.Length][];
            for (int i = 0; i < clusters.Length; i++)
            {
                clusters[i] = TransformBack(region[i], elementInds, cl);
            }
            return clusters;
        }

        /// <summary>
        /// An element index of 0 or more is kept as a sorted peak position. A negative one expands
        /// to all members of its same-m/z cluster; for example, -3 expands to cl[2].
        /// </summary>
        private static int[] TransformBack(int[] region, int[] elementInds, int[][] cl)
        {
            List<int> l = new List<int>();
            foreach (int element in region)
            {
                int ind = elementInds[element];
                if (ind >= 0) l.Add(ind);
                else
                {
                    foreach (int i in cl[-1 - ind])
                    {
                        l.Add(i);
                    }
                }
            }

            return l.ToArray();
        }

        /// <summary>
        /// Charges are tried from maxCharge down, and the shared taken set keeps elements used at a
        /// higher charge out of lower charges. charges gets one entry per region, so the two arrays
        /// stay aligned.
        /// </summary>
        private static int[][] GetRegions(int minCharge, int maxCharge, double[] mz,
            int[] firstInds, int[] lastInds, double diffMzTolPpm, out int[] charges, int[] elemInds)
        {
            HashSet<int> taken = new HashSet<int>();
            List<int[]> regions = new List<int[]>();
            List<int> charges2 = new List<int>();

            for (int charge = maxCharge; charge >= minCharge; charge--)
            {
                int[][] clCharge = FindRegions(charge, taken, mz, firstInds, lastInds, elemInds, diffMzTolPpm);
                regions.AddRange(clCharge);

                for (int i = 0; i < clCharge.Length; i++) charges2.Add(charge);
            }
            charges = charges2.ToArray();

            return regions.ToArray();
        }

        /// <summary>
        /// Builds the element list: first every peak in no cluster, then one element per cluster,
        /// and finally re-sorts everything by m/z. elementInds is permuted in the same way, so each
        /// position keeps its code.
        /// </summary>
        private static void UpdateLists(int[][] cl, Dictionary<int, int> ind2Cluster, ref double[] mz,
            ref int[] firstInds, ref int[] lastInds, out int[] elementInds)
        {
            List<double> mz2 = new List<double>();
            List<int> firstInds2 = new List<int>();
            List<int> lastInds2 = new List<int>();
            List<int> elemInds = new List<int>();

            //add peaks not included in any cluster
            for (int i = 0; i < mz.Length; i++)
            {
                if (!ind2Cluster.ContainsKey(i))
                {
                    mz2.Add(mz[i]);
                    firstInds2.Add(firstInds[i]);
                    lastInds2.Add(lastInds[i]);
                    elemInds.Add(i);
                }
            }

            //add new clusters
            for (int i = 0; i < cl.Length; i++)
            {
                int[] ints = cl[i];
                // Clusters are sorted by first scan, so the first member gives the start scan and
                // the last member gives the end scan of the merged element.
                mz2.Add(mz.SubArray(ints).Median());
                firstInds2.Add(firstInds[ints[0]]);
                lastInds2.Add(lastInds[ints[ints.Length - 1]]);
                elemInds.Add(-1 - i);
            }

            mz = mz2.ToArray();
            firstInds = firstInds2.ToArray();
            lastInds = lastInds2.ToArray();
            elementInds = elemInds.ToArray();

            int[] ind = mz.Order();
            mz = mz.SubArray(ind);
            firstInds = firstInds.SubArray(ind);
            lastInds = lastInds.SubArray(ind);
            elementInds = elementInds.SubArray(ind);
        }

        /// <summary>
        /// Maps each peak position to its cluster number. Dictionary.Add throws on a repeated key,
        /// so a peak must belong to at most one cluster.
        /// </summary>
        private static Dictionary<int, int> GetInd2Cluster(int[][] cl)
        {
            Dictionary<int, int> ind2Cluster = new Dictionary<int, int>();
            for (int i = 0; i < cl.Length; i++)
            {
                foreach (int ind in cl[i])
                {
                    ind2Cluster.Add(ind, i);
                }
            }
            return ind2Cluster;
        }

        /// <summary>
        /// Links peak i to peak j when j's m/z is within the ppm tolerance of i's and j starts
        /// after i ends, with at most gap scans in between. For example, with end 100 and gap 8, j
        /// must start between 101 and 109. At m/z 800, 5 ppm is 0.004.
        /// </summary>
        private static int[][] GetSameMzClusters(double[] mz, int[] firstInds, int[] lastInds,
            double sameMzTolPpm, int gap)
        {
            NeighbourList nl = new NeighbourList();
            for (int i = 0; i < mz.Length; i++)
            {
                double mass = mz[i];
                int end = lastInds[i];
                double tol = sameMzTolPpm * mass * 1e-6;
                double lower = mass - tol;
                double upper = mass + tol;

                int lowerInd = mz.CeilIndex(lower);
                int upperInd = mz.FloorIndex(upper);
                // lowerInd greater than upperInd means no sorted m/z falls inside the tolerance
                // window.
                if (lowerInd < 0 || upperInd < 0 || lowerInd > upperInd) continue;

                for (int j = lowerInd; j <= upperInd; j++)
                {
                    if (j == i) continue;
                    int start = firstInds[j];
                    if (start <= end) continue;
                    if (start > end + gap + 1) continue;

                    nl.Add(i, j);
                }
            }

            int[][] cl = nl.GetAllClusters();
            // Members of each cluster are ordered by first scan index, which UpdateLists relies on
            // to take the start and end scans.
            SortClusters(cl, firstInds);
            return cl;
        }

        private static void SortClusters(int[][] cl, int[] firstInds)
        {
            for (int i = 0; i < cl.Length; i++)
            {
                cl[i] = SortClusters(cl[i], firstInds);
            }
        }

        /// <summary>
        /// Reorders the cluster's positions by ascending first scan index.
        /// </summary>
        private static int[] SortClusters(int[] cl, int[] firstInds)
        {
            int[] keys = new int[cl.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i] = firstInds[cl[i]];
            }
            return cl.SubArray(keys.Order());
        }

        /// <summary>
        /// Gathers each peak's centroid m/z, first and last scan index, and point count; avLen is
        /// the most frequent point count.
        /// </summary>
        private static void GetAverageLengths(PeakListLayerData peakList, out double avLen,
            out double[] mz, out int[] firstInds, out int[] lastInds)
        {
            int peakCount = peakList.PeakCount;
            double[] lens = new double[peakCount];
            mz = new double[peakCount];
            firstInds = new int[peakCount];
            lastInds = new int[peakCount];
            for (int i = 0; i < peakCount; i++)
            {
                Peak peak = peakList.GetPeak(i);
                lens[i] = peak.Count;
                mz[i] = peak.MzCentroidAvg;
                firstInds[i] = peak.FirstScanIndex;
                lastInds[i] = peak.LastScanIndex;
            }
            avLen = lens.MostFrequentValue();
        }

        /// <summary>
        /// taken is filled after the three-isotope filter but before the merged-element and mass
        /// filters. Elements of patterns that those later filters drop therefore stay unavailable
        /// to lower charges.
        /// </summary>
        private static int[][] FindRegions(int charge, HashSet<int> taken, double[] mz, int[] firstInds,
            int[] lastInds, int[] elemInds, double diffMzTolPpm)
        {
            int[][] clusters = GetClustersForCharge(charge, taken, mz, firstInds, lastInds, diffMzTolPpm);
            clusters = FilterAtLeastThreeIsotopicPeaks(clusters, mz, charge);
            foreach (int[] cl in clusters)
            {
                foreach (int ind in cl)
                {
                    taken.Add(ind);
                }
            }
            clusters = FilterAtLeastOneMonomassCluster(clusters, elemInds);
            // The pattern mass is the median of m/z × charge over its elements, which must be at
            // least 2000.
            clusters = FilterMinMass(clusters, mz, charge, 2000);
            return clusters;
        }

        private static int[][] FilterMinMass(int[][] clusters, double[] mz, int charge, double minMass)
        {
            List<int[]> l = new List<int[]>();
            foreach (int[] cl in clusters)
                {
                    if (CalcMass(cl, mz, charge) >= minMass)
                    {
                        l.Add(cl);
                    }
                }

            return l.ToArray();
        }

        private static double CalcMass(int[] c, double[] mz, int charge)
        {
            List<double> masses = new List<double>();
            foreach (int i in c)
            {
                masses.Add(mz[i] * charge);
            }
            return masses.Median();
        }

        private static int[][] FilterAtLeastThreeIsotopicPeaks(int[][] clusters, double[] mz, int charge)
        {
            List<int[]> l = new List<int[]>();
            foreach (int[] cl in clusters)
            {
                if (CountIsotopicPeaks(cl, mz, charge) >= 3)
                {
                    l.Add(cl);
                }
            }

            return l.ToArray();
        }

        /// <summary>
        /// Counts distinct rounded mass offsets from the lightest element; for example, offsets 0,
        /// 1, 1 and 2 count as 3 isotopic positions.
        /// </summary>
        private static int CountIsotopicPeaks(int[] ints, double[] mz, int charge)
        {
            List<double> masses = new List<double>();
            foreach (int i in ints)
            {
                masses.Add(mz[i] * charge);
            }
            double minMass = masses.Min();

            List<int> deltaMasses = new List<int>();
            foreach (double mass in masses)
            {
                deltaMasses.Add((int)Math.Round(mass - minMass));
            }

            return deltaMasses.ToArray().UniqueValues().Length;
        }

        /// <summary>
        /// Keeps only patterns containing at least one negative element code, that is, at least one
        /// merged same-m/z cluster.
        /// </summary>
        private static int[][] FilterAtLeastOneMonomassCluster(int[][] clusters, int[] elemInds)
        {
            List<int[]> l = new List<int[]>();
            foreach (int[] cl in clusters)
            {
                if (AllNonnegative(elemInds.SubArray(cl))) continue;

                l.Add(cl);
            }

            return l.ToArray();
        }

        private static bool AllNonnegative(int[] ints)
        {
            foreach (int i in ints)
            {
                if (i < 0) return false;
            }
            return true;
        }

        /// <summary>
        /// For each element not yet taken, looks for untaken elements near m/z plus the isotope
        /// spacing divided by the charge. The tolerance is the larger of the ppm tolerance and the
        /// sulphur shift divided by the charge. The scan ranges must also overlap. The pairs are
        /// linked in a NeighbourList and the clusters it returns are the candidate patterns.
        /// </summary>
        private static int[][] GetClustersForCharge(int charge, HashSet<int> taken, double[] mz,
            int[] firstInds, int[] lastInds, double diffMzTolPpm)
        {
            double isotopeMass = MolUtil.isotopePatternDiff / charge;
            double sulfurMass = Molecule.sulphurShift / charge;
            NeighbourList nl = new NeighbourList();
            for (int i = 0; i < mz.Length; i++)
            {
                if (taken.Contains(i)) continue;

                double secondMass = mz[i] + isotopeMass;
                int start = firstInds[i];
                int end = lastInds[i];

                double tol = Math.Max(diffMzTolPpm * secondMass * 1e-6, sulfurMass);
                double lower = secondMass - tol;
                double upper = secondMass + tol;

                int lowerInd = mz.CeilIndex(lower);
                int upperInd = mz.FloorIndex(upper);
                if (lowerInd < 0 || upperInd < 0 || lowerInd > upperInd) continue;

                for (int j = lowerInd; j <= upperInd; j++)
                {
                    if (taken.Contains(j)) continue;

                    int start2 = firstInds[j];
                    int end2 = lastInds[j];
                    // The ranges overlap when each starts no later than the other ends; for
                    // example, scans 10–20 and 18–30 overlap, but 10–20 and 21–30 do not.
                    bool proceed = start2 <= end && end2 >= start;

                    if (proceed) nl.Add(i, j);
                }
            }
            int[][] cl = nl.GetAllClusters();
            return cl;
        }
    }
}
