/*
 * Links the ordinary MS1 peak list to the NeuCode peak list, then replaces the ordinary peak files
 * on disk with one merged peak per linked group. RewirePeaks builds a low and a high raw-data
 * view. GetNeighborList pairs an ordinary peak with a NeuCode peak when their m/z and time boxes
 * overlap and their outline polygons intersect. The bipartite list then splits into connected
 * groups on each side. The NeuCode groups and a peak-to-group lookup are stored on the peak list.
 * The ordinary groups are merged, written to temporary files and moved over the existing peak
 * files.
 */
using BaseLibS.Data;
using BaseLibS.Num;
using BaseLibS.Ms;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;

using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using MsLib.Raw;
using MsLib.Util;


using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DorleRaLibS.Domains.Peptides.Neucode
{
    public static class NeucodeCluster
    {
        /// <summary>
        /// Ordinary-peak polygons are drawn on the low view and the merged peaks are written
        /// against it; NeuCode-peak polygons are drawn on the high view.
        /// </summary>
        internal static void RewirePeaks(RunLayer runLayer, PeakListLayerData pl, RawFileLayer rf, GroupParams param)
        {
            // With more than one MS1 resolution value, the scans are split by resolution index 0
            // and 1; otherwise every MS1 scan feeds both views.
            bool hasMs1ResolutionValues = rf.Ms1ResolutionValues.Length > 1;
            RawLayer rfLow;
            if (hasMs1ResolutionValues)
            {
                // In-silico mode builds the low view from the same index-1 scans as the high view,
                // applying the configured neucodeResolution settings; otherwise the index-0 scans
                // are used as they are.
                if (param.neucodeInSilicoLowRes)
                {
                    rfLow = new RawLayerMs1(rf, rf.GetMs1IndsForResolution(1), param.neucodeResolution, param.neucodeResolutionInMda)
                    {
                        Buffered = true
                    };
                }
                else
                {
                    rfLow = new RawLayerMs1(rf, rf.GetMs1IndsForResolution(0)) { Buffered = true };
                }
            }
            else
            {
                // With a single resolution, the low view applies the configured resolution
                // settings to all MS1 scans.
                rfLow = new RawLayerMs1(rf, param.neucodeResolution, param.neucodeResolutionInMda) { Buffered = true };
            }

            RawLayer rfHigh = hasMs1ResolutionValues ? new RawLayerMs1(rf, rf.GetMs1IndsForResolution(1)) : new RawLayerMs1(rf);
            // Edges run from ordinary peak indices to NeuCode peak indices, both in their
            // original, unsorted numbering.
            NeighbourListBipartite nl = GetNeighborList(pl, rfLow, rfHigh);
            // As their use below shows, clusters1 holds groups of ordinary-peak indices and
            // clusters2 holds groups of NeuCode-peak indices.
            nl.GetAllClusters(out var clusters1, out var clusters2);
            pl.NeucodeClusters = clusters2;
            pl.NeucodePeakToCluster = PeakToCluster(clusters2, pl.PeakCountNeucode);
            string basePath = runLayer.BasePath;
            MergePeaks(clusters1, pl, rfLow, param.intensityDetermination, basePath);
        }

        /// <summary>
        /// Inverts the grouping: entry j gets the index of the group that lists NeuCode peak j, and
        /// a peak listed in two groups keeps the later one. Example: groups {{2,0},{1}} with n = 3
        /// give [0,1,0].
        /// </summary>
        private static int[] PeakToCluster(int[][] hiResClusters, int n)
        {
            int[] peakInd = new int[n];
            for (int i = 0; i < hiResClusters.Length; i++)
            {
                foreach (int j in hiResClusters[i])
                {
                    peakInd[j] = i;
                }
            }

            return peakInd;
        }

        /// <summary>
        /// Writes one peak per group, in clusters1 order, to files named with a trailing "1", then
        /// moves them over the originals. The index stream starts with a placeholder count because
        /// the real count is only written after the loop.
        /// </summary>
        private static void MergePeaks(int[][] clusters1, PeakListLayerData pl, RawLayer rfLow, IntensityDetermination intensityDetermination, string basePath)
        {
            string name = basePath + Suffix.peaks;
            BinaryWriter writer = PeakDetection.InitializeWriter(name + "1");
            BinaryWriter writerI = PeakDetection.InitializeWriter(name + Suffix.I + "1");
            BinaryWriter writerT1 = PeakDetection.InitializeWriter(name + Suffix.t1 + "1");
            BinaryWriter writerT2 = PeakDetection.InitializeWriter(name + Suffix.t2 + "1");
            writerI.Write(0);
            List<WritablePeak> p = new List<WritablePeak>();
            foreach (int[] cluster1 in clusters1)
            {
                Peak peak = MergePeaks(cluster1, pl, intensityDetermination);
                WritablePeak wPeak = new WritablePeak(peak, rfLow);
                p.Add(wPeak);
                // Peaks are passed to PeakDetection.Write once 10000 have accumulated; the call
                // after the loop covers whatever the list still holds.
                if (p.Count >= 10000)
                {
                    PeakDetection.Write(p, writer, writerI, writerT1, writerT2, writeIsotopeCluster: true);
                }
            }

            if (p.Count > 0)
            {
                PeakDetection.Write(p, writer, writerI, writerT1, writerT2, writeIsotopeCluster: true);
            }

            // Back to the start of the index file to overwrite the placeholder 0 with the number
            // of groups.
            writerI.BaseStream.Seek(0L, SeekOrigin.Begin);
            writerI.Write(clusters1.Length);
            // All writers are closed before the moves so that the temporary files are complete.
            writer.Close();
            writerI.Close();
            writerT1.Close();
            writerT2.Close();
            // Readers on the old peak files are released before those files are deleted.
            pl.DisposeDataReaders();
            Mv(name, "1");
            Mv(name + Suffix.I, "1");
            Mv(name + Suffix.t1, "1");
            Mv(name + Suffix.t2, "1");
            pl.SetIndexData(true);
            pl.WriteCount();
            pl.PeakCount = -1;
        }

        /// <summary>
        /// Replaces path with path + tmpSuffix. File.Delete does not throw when path is absent, so
        /// a missing original is fine, whereas File.Move fails if the temporary file is missing.
        /// </summary>
        private static void Mv(string path, string tmpSuffix)
        {
            File.Delete(path);
            File.Move(path + tmpSuffix, path);
        }

        /// <summary>
        /// A single-member group keeps its peak object as it is; larger groups are combined by the
        /// Peak constructor using the chosen intensity rule.
        /// </summary>
        private static Peak MergePeaks(int[] cluster, PeakListLayerData pl, IntensityDetermination intensityDetermination)
        {
            Peak[] peaks = new Peak[cluster.Length];
            for (int i = 0; i < peaks.Length; i++)
            {
                peaks[i] = pl.GetPeak(cluster[i]);
            }

            return (cluster.Length == 1) ? peaks[0] : new Peak(peaks, intensityDetermination);
        }

        /// <summary>
        /// Sweeps every ordinary peak over a slice of NeuCode peaks sorted by centre m/z, and
        /// applies cheap box tests before the costly polygon test. Example: an ordinary peak
        /// spanning 500.00–500.02 with a local width of 0.03 visits NeuCode centres in [499.97,
        /// 500.05].
        /// </summary>
        private static NeighbourListBipartite GetNeighborList(PeakListLayerData pl, RawLayer rfLow, RawLayer rfHigh)
        {
            // Polygons are cached per original peak index because one peak is tested against many
            // partners; each cache is capped at a million entries.
            Cache<int, double[][]> polyCacheLow = new Cache<int, double[][]> { MaxEntries = 1000000 };
            Cache<int, double[][]> polyCacheHigh = new Cache<int, double[][]> { MaxEntries = 1000000 };
            double[] minTlow = pl.MinTimes;
            double[] maxTlow = pl.MaxTimes;
            double[] minMlow = pl.MinMz;
            double[] maxMlow = pl.MaxMz;
            double[] minThigh = pl.MinTimesNeucode;
            double[] maxThigh = pl.MaxTimesNeucode;
            double[] minMhigh = pl.MinMzNeucode;
            double[] maxMhigh = pl.MaxMzNeucode;
            // NeuCode peaks are keyed by the centre of their m/z range so that a binary search can
            // pick the candidate slice.
            double[] mhigh = new double[minMhigh.Length];
            for (int i = 0; i < mhigh.Length; i++)
            {
                mhigh[i] = 0.5 * (maxMhigh[i] + minMhigh[i]);
            }

            // Every NeuCode array is reordered by the same permutation, so highInd names one peak
            // across all of them; inds maps it back to the original index.
            int[] inds = ArrayUtils.Order(mhigh);
            minThigh = ArrayUtils.SubArray(minThigh, inds);
            maxThigh = ArrayUtils.SubArray(maxThigh, inds);
            minMhigh = ArrayUtils.SubArray(minMhigh, inds);
            maxMhigh = ArrayUtils.SubArray(maxMhigh, inds);
            mhigh = ArrayUtils.SubArray(mhigh, inds);
            // Ordinary peaks are sorted by minimum m/z, and indsLow maps each sorted position back
            // to its original index.
            int[] indsLow = ArrayUtils.Order(minMlow);
            minTlow = ArrayUtils.SubArray(minTlow, indsLow);
            maxTlow = ArrayUtils.SubArray(maxTlow, indsLow);
            minMlow = ArrayUtils.SubArray(minMlow, indsLow);
            maxMlow = ArrayUtils.SubArray(maxMlow, indsLow);
            LinearInterpolator lin = GetWidthMap(minMhigh, maxMhigh);
            NeighbourListBipartite nl = new NeighbourListBipartite();
            for (int lowInd = 0; lowInd < minTlow.Length; lowInd++)
            {
                double minMasslow = minMlow[lowInd];
                double maxMasslow = maxMlow[lowInd];
                // winalf widens the search by the largest NeuCode width near this m/z. This way a
                // NeuCode peak whose centre lies outside the ordinary range, but whose extent
                // overlaps it, is still visited.
                double winalf = lin.Get(minMasslow);
                int trueLowIndlow = indsLow[lowInd];
                int lowerBound = ArrayUtils.CeilIndex(mhigh, minMasslow - winalf);
                int upperBound = ArrayUtils.FloorIndex(mhigh, maxMasslow + winalf);
                // A negative result from either binary search is taken as an empty slice.
                if (lowerBound < 0 || upperBound < 0)
                {
                    continue;
                }

                for (int highInd = lowerBound; highInd <= upperBound; highInd++)
                {
                    // Box test: the two peaks must overlap strictly in both retention time and m/z
                    // before any polygon is fetched.
                    if (minTlow[lowInd] < maxThigh[highInd] && maxTlow[lowInd] > minThigh[highInd] && minMasslow < maxMhigh[highInd] && maxMasslow > minMhigh[highInd])
                    {
                        int trueHighIndHigh = inds[highInd];
                        GetPolygonLow(trueLowIndlow, pl, rfLow, out var xlow, out var ylow, polyCacheLow);
                        GetPolygonHigh(trueHighIndHigh, pl, rfHigh, out var xhigh, out var yhigh, polyCacheHigh);
                        if (PolygonsIntersect(xlow, ylow, xhigh, yhigh))
                        {
                            nl.Add(trueLowIndlow, trueHighIndHigh);
                        }
                    }
                }
            }
            return nl;
        }

        /// <summary>
        /// Groups NeuCode m/z widths by their centre rounded to the nearest integer, keeps the
        /// widest in each group and interpolates linearly between those integer centres. Example:
        /// ranges 500.20–500.21 and 499.90–499.92 both round to 500, with widths 0.01 and 0.02, so
        /// 500 maps to 0.02.
        /// </summary>
        private static LinearInterpolator GetWidthMap(double[] minMhigh, double[] maxMhigh)
        {
            Dictionary<int, List<double>> width = new Dictionary<int, List<double>>();
            for (int i = 0; i < minMhigh.Length; i++)
            {
                double v = maxMhigh[i] - minMhigh[i];
                int k = (int)Math.Round(0.5 * (maxMhigh[i] + minMhigh[i]));
                if (!width.ContainsKey(k))
                {
                    width.Add(k, new List<double>());
                }

                width[k].Add(v);
            }

            Dictionary<int, double> map = new Dictionary<int, double>();
            foreach (KeyValuePair<int, List<double>> item in width)
            {
                map.Add(item.Key, ArrayUtils.Max(item.Value));
            }

            int[] keys = map.Keys.ToArray();
            Array.Sort(keys);
            double[] values = new double[keys.Length];
            for (int k = 0; k < values.Length; k++)
            {
                values[k] = map[keys[k]];
            }

            LinearInterpolator linearInterpolator = new LinearInterpolator(ArrayUtils.ToDoubles(keys), values);
            linearInterpolator.FlattenEnds();
            return linearInterpolator;
        }

        /// <summary>
        /// Returns the outline of NeuCode peak indHigh drawn on rf; it is computed once per index,
        /// and repeat requests are served from the cache.
        /// </summary>
        private static void GetPolygonHigh(int indHigh, PeakListLayerData pl, RawLayer rf, out double[] x, out double[] y, Cache<int, double[][]> polyCacheHigh)
        {
            Peak peakHigh;
            if (polyCacheHigh.ContainsKey(indHigh))
            {
                double[][] cache = polyCacheHigh[indHigh];
                x = cache[0];
                y = cache[1];
            }
            else
            {
                peakHigh = pl.GetPeakNeucode(indHigh);
                peakHigh.GetPolygon(rf, out x, out y);
                polyCacheHigh.Add(indHigh, new double[2][] { x, y });
            }
        }

        /// <summary>
        /// Same as GetPolygonHigh, but for the ordinary peak list.
        /// </summary>
        private static void GetPolygonLow(int indLow, PeakListLayerData pl, RawLayer rf, out double[] x, out double[] y, Cache<int, double[][]> polyCacheLow)
        {
            Peak peakLow;
            if (polyCacheLow.ContainsKey(indLow))
            {
                double[][] cache = polyCacheLow[indLow];
                x = cache[0];
                y = cache[1];
            }
            else
            {
                peakLow = pl.GetPeak(indLow);
                peakLow.GetPolygon(rf, out x, out y);
                polyCacheLow.Add(indLow, new double[2][] { x, y });
            }
        }

        /// <summary>
        /// Two closed polygons overlap if any edge of one crosses any edge of the other. If no
        /// edges cross, they still overlap when one lies wholly inside the other, which the
        /// vertex-0 containment checks detect. Both polygons need at least one vertex, and the edge
        /// loops cost n1 times n2 segment tests.
        /// </summary>
        private static bool PolygonsIntersect(double[] p1X, double[] p1Y, double[] p2X, double[] p2Y)
        {
            int n1 = p1X.Length;
            int n2 = p2X.Length;
            for (int i = 0; i < n1; i++)
            {
                // j wraps to 0 so that the last vertex connects back to the first, closing the
                // polygon.
                int j = ((i != n1 - 1) ? (i + 1) : 0);
                double min1X = p1X[i];
                double min1Y = p1Y[i];
                double max1X = p1X[j];
                double max1Y = p1Y[j];
                for (int k = 0; k < n2; k++)
                {
                    int l = ((k != n2 - 1) ? (k + 1) : 0);
                    double min2X = p2X[k];
                    double min2Y = p2Y[k];
                    double max2X = p2X[l];
                    double max2Y = p2Y[l];
                    bool intersects = LineSegmentsIntersect(min1X, min1Y, max1X, max1Y, min2X, min2Y, max2X, max2Y);
                    if (intersects)
                    {
                        return true;
                    }
                }
            }
            if (PolygonContains(p1X, p1Y, p2X[0], p2Y[0]))
            {
                return true;
            }
            if (PolygonContains(p2X, p2Y, p1X[0], p1Y[0]))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Point-in-polygon test by ray casting. After a bounding-box reject, it counts the edges
        /// crossed by a ray running from the point towards +x; an odd count means inside. Edge
        /// coordinates are shifted so that the point sits at the origin.
        /// </summary>
        private static bool PolygonContains(double[] p1X, double[] p1Y, double p2X, double p2Y)
        {
            ArrayUtils.MinMax(p1X, out var xMin, out var xMax);
            if (p2X < xMin || p2X > xMax)
            {
                return false;
            }
            ArrayUtils.MinMax(p1Y, out var yMin, out var yMax);
            if (p2Y < yMin || p2Y > yMax)
            {
                return false;
            }
            int intersections = 0;
            int n = p1X.Length;
            for (int i = 0; i < n; i++)
            {
                int j = ((i != n - 1) ? (i + 1) : 0);
                double min1X = p1X[i];
                double min1Y = p1Y[i];
                double max1X = p1X[j];
                double max1Y = p1Y[j];
                bool intersects = LineSegmentIntersectsRay(min1X - p2X, min1Y - p2Y, max1X - p2X, max1Y - p2Y);
                if (intersects)
                {
                    intersections++;
                    // Only parity is kept, so the counter toggles between 0 and 1.
                    intersections %= 2;
                }
            }
            return intersections == 1;
        }

        /// <summary>
        /// Tests a segment, given relative to the point, against the ray along positive x from the
        /// origin. Example: (-1,-1) to (3,1) crosses y = 0 at x = -1 - (-1)(4)/2 = 1, which is
        /// positive, so the edge counts.
        /// </summary>
        private static bool LineSegmentIntersectsRay(double p1X, double p1Y, double p2X, double p2Y)
        {
            // Both endpoints strictly on the same side of y = 0 means there is no crossing.
            if (p1Y * p2Y > 0.0)
            {
                return false;
            }
            // With both endpoints left of the origin, any crossing lies on the negative x axis.
            if (p1X < 0.0 && p2X < 0.0)
            {
                return false;
            }
            double x = p1X - p1Y * (p2X - p1X) / (p2Y - p1Y);
            return x > 0.0;
        }

        /// <summary>
        /// Finds the parameter along q at which q meets the line through p, and accepts it within
        /// [0,1] with a 1e-10 tolerance. The parameter along p is bounded the same way, so this
        /// tests segment q against segment p. Parallel segments count only when
        /// collinear.
        /// </summary>
        private static bool LineSegmentsIntersect(double p1X, double p1Y, double p2X, double p2Y, double q1X, double q1Y, double q2X, double q2Y)
        {
            double epsilon = 1E-10;
            double u1 = p2X - p1X;
            double v1 = p2Y - p1Y;
            double v2 = q2Y - q1Y;
            double u2 = q2X - q1X;
            double ua = -v1;
            double va = u1;
            // uu is the 2D cross product of the two directions, and a value near zero means
            // parallel. Example: p (0,0)-(2,2) and q (0,2)-(2,0) give uu = -8 and udet = -4, so
            // the parameter along q is 0.5 and along p is also 0.5; both are in range, so the
            // segments intersect.
            double uu = u1 * v2 - v1 * u2;
            double udet = (p1X - q1X) * ua + (p1Y - q1Y) * va;
            if (Math.Abs(uu) < epsilon)
            {
                return Math.Abs(udet) < epsilon;
            }
            double udetDet = udet / uu;
            double sdetDet = (u2 * (p1Y - q1Y) - v2 * (p1X - q1X)) / uu;
            return udetDet > 0.0 - epsilon && udetDet < 1.0 + epsilon && sdetDet > 0.0 - epsilon && sdetDet < 1.0 + epsilon;
        }
    }
}
