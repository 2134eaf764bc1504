/*
 * Counts how crowded one LC-MS run is: its peaks, isotope patterns, label multiplets and MS/MS
 * scans are put into one-minute retention-time bins and 10-Th m/z bins. Each count becomes a rate
 * by dividing by the bin width in seconds or in Th, and durations are averaged per minute bin. The
 * run-layer constructor computes all nineteen functions at once from the peak list, the
 * identifications and the raw file layer. Write saves them to the path built from the run layer's
 * BasePath and Suffix.compl. Read, called on an instance made from a path alone, loads them back,
 * and both walk the functions in the fixed order of All.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Data {
    /// <summary>
    /// How crowded a run is, as functions of retention time (minutes; ...TInt) and of m/z
    /// (...MInt): peaks, peaks in no isotope pattern, isotope patterns, patterns in no label
    /// multiplet, multiplets, identified multiplets and MS/MS scans (all and identified) per
    /// second or per Th, and the mean length of peaks, patterns and multiplets in minutes. A
    /// function is null when there was nothing to count.
    /// </summary>
    public class ComplexityData {
        /// <summary>
        /// Retention-time bin width in minutes; histograms over time divide by 60 * timeBin, so
        /// their counts come out per second.
        /// </summary>
        private const double timeBin = 1;
        /// <summary>
        /// m/z bin width in Th; m/z histograms divide by this same width, giving counts per Th.
        /// </summary>
        private const double mzBin = 10;
        /// <summary>
        /// File that Write creates and Read loads.
        /// </summary>
        private readonly string path;

        public LinearInterpolator peakLengthTInt, isoLengthTInt, silLengthTInt;
        public LinearInterpolator peakHistTInt, peakNoIsoHistTInt, isoHistTInt, isoNoSilHistTInt, silHistTInt,
            silHistIdenTInt, msmsHistTInt, msmsIdenHistTInt;
        public LinearInterpolator peakHistMInt, peakNoIsoHistMInt, isoHistMInt, isoNoSilHistMInt, silHistMInt,
            silHistIdenMInt, msmsHistMInt, msmsIdenHistMInt;

        /// <summary>
        /// Leaves every function null; call Read to fill them from path.
        /// </summary>
        public ComplexityData(string path) {
            this.path = path;
        }

        /// <summary>Counts what the run layer's peak list and identifications hold.</summary>
        public ComplexityData(GenericRunLayer runLayer) : this(runLayer.BasePath + Suffix.compl) {
            GenericPeakListLayerData pl = runLayer.GenericPeakListLayer;
            // Missing arrays count as no peaks, so every later loop over cmz runs zero times.
            double[] cmz = pl.CenterMz ?? new double[0];
            double[] minT = pl.MinTimes ?? new double[0];
            double[] maxT = pl.MaxTimes ?? new double[0];
            int[] icl = pl.IsotopeClusterIndices;
            // Peaks outside any isotope pattern are those with a negative cluster index, or every
            // peak when no index array exists. Example: indices {0, -1, 0, -1} select peaks 1 and
            // 3.
            int[] single = Enumerable.Range(0, cmz.Length).Where(i => icl == null || icl[i] < 0).ToArray();
            // A peak's retention time is the midpoint of its start and end times; 20.0 and 20.4
            // give 20.2.
            double[] peakRt = Enumerable.Range(0, cmz.Length).Select(i => 0.5 * (minT[i] + maxT[i])).ToArray();
            // Example: 120 peaks centred between minute 20 and 21 fall in bin 20, plotted at 20.5
            // as 120 / 60 = 2 peaks per second.
            peakHistTInt = Histogram(peakRt, timeBin, 60 * timeBin);
            peakNoIsoHistTInt = Histogram(peakRt.SubArray(single), timeBin, 60 * timeBin);
            peakHistMInt = Histogram(cmz, mzBin, mzBin);
            peakNoIsoHistMInt = Histogram(cmz.SubArray(single), mzBin, mzBin);
            peakLengthTInt = BinnedMean(peakRt, Enumerable.Range(0, cmz.Length).Select(i => maxT[i] - minT[i]).ToArray());

            // Isotope clusters must exist before the loop below reads IsotopeClusterCount and the
            // clusters.
            pl.EnsureIsotopeClusters();
            var isoRt = new List<double>();
            var isoMz = new List<double>();
            var isoLength = new List<double>();
            var isoNoSilRt = new List<double>();
            var isoNoSilMz = new List<double>();
            int nMultiplets = pl.MultipletCount;
            for (int i = 0; i < pl.IsotopeClusterCount; i++) {
                IsotopeCluster ic = pl.GetGenericIsotopeCluster(i);
                // A pattern's m/z is that of its first member peak. It is NaN when the pattern has
                // no member or the member lies beyond the peak arrays, and Histogram drops NaN
                // values.
                double mz = ic.Members.Length > 0 && ic.Members[0] < cmz.Length ? cmz[ic.Members[0]] : double.NaN;
                isoRt.Add(ic.RetentionTime);
                isoMz.Add(mz);
                isoLength.Add(ic.RetentionTimeLength);
                Multiplet m = ic.MultipletIndex >= 0 && ic.MultipletIndex < nMultiplets ? pl.GetMultiplet(ic.MultipletIndex) : null;
                // A pattern counts as unlabelled when it has no valid multiplet, or when its
                // multiplet holds fewer than two real cluster indices (entries >= 0).
                if (m == null || m.IsotopeClusterIndices.Count(x => x >= 0) < 2) {
                    isoNoSilRt.Add(ic.RetentionTime);
                    isoNoSilMz.Add(mz);
                }
            }
            isoHistTInt = Histogram(isoRt, timeBin, 60 * timeBin);
            isoHistMInt = Histogram(isoMz, mzBin, mzBin);
            isoNoSilHistTInt = Histogram(isoNoSilRt, timeBin, 60 * timeBin);
            isoNoSilHistMInt = Histogram(isoNoSilMz, mzBin, mzBin);
            isoLengthTInt = BinnedMean(isoRt, isoLength);

            var identifiedScans = new HashSet<int>(runLayer.MultiIdentifications?.ScanNumbers ?? new int[0]);
            var identifiedMultiplets = new HashSet<int>();
            // Each identified MS/MS scan is mapped to a multiplet; info[0] is the index matched
            // against i below, and scans without info are skipped. The HashSet counts a multiplet
            // hit by several scans only once.
            foreach (int scan in identifiedScans) {
                int[] info = pl.GetMultipletInfoForMsmsScanNumber(scan);
                if (info != null) {
                    identifiedMultiplets.Add(info[0]);
                }
            }
            var silRt = new List<double>();
            var silMz = new List<double>();
            var silLength = new List<double>();
            var silIdenRt = new List<double>();
            var silIdenMz = new List<double>();
            for (int i = 0; i < nMultiplets; i++) {
                Multiplet m = pl.GetMultiplet(i);
                // FirstOrDefault returns 0 when no index is >= 0, so such a multiplet takes its
                // m/z from cluster 0; a null cluster gives NaN.
                int first = m.IsotopeClusterIndices.FirstOrDefault(x => x >= 0);
                IsotopeCluster ic = pl.GetGenericIsotopeCluster(first);
                double mz = ic != null && ic.Members.Length > 0 && ic.Members[0] < cmz.Length ? cmz[ic.Members[0]] : double.NaN;
                silRt.Add(m.RetentionTime);
                silMz.Add(mz);
                silLength.Add(m.RetentionTimeLength);
                if (identifiedMultiplets.Contains(i)) {
                    silIdenRt.Add(m.RetentionTime);
                    silIdenMz.Add(mz);
                }
            }
            silHistTInt = Histogram(silRt, timeBin, 60 * timeBin);
            silHistMInt = Histogram(silMz, mzBin, mzBin);
            silHistIdenTInt = Histogram(silIdenRt, timeBin, 60 * timeBin);
            silHistIdenMInt = Histogram(silIdenMz, mzBin, mzBin);
            silLengthTInt = BinnedMean(silRt, silLength);

            RawFileLayer raw = runLayer.RawFileLayer;
            // These are positions, not scan numbers, of the MS2 scans whose scan number was
            // identified; SubArray uses them to pick the matching times and m/z values.
            int[] idenMs2 = Enumerable.Range(0, raw.Ms2Count).Where(i => identifiedScans.Contains(raw.Ms2ScanNumbers[i])).ToArray();
            msmsHistTInt = Histogram(raw.Ms2Rt, timeBin, 60 * timeBin);
            msmsHistMInt = Histogram(raw.Ms2Mz, mzBin, mzBin);
            msmsIdenHistTInt = Histogram(raw.Ms2Rt.SubArray(idenMs2), timeBin, 60 * timeBin);
            msmsIdenHistMInt = Histogram(raw.Ms2Mz.SubArray(idenMs2), mzBin, mzBin);
        }

        /// <summary>
        /// Counts per bin of the given width, divided by norm, as a function of the bin centers;
        /// zero everywhere when there are no values (a run without identified MS/MS).
        /// </summary>
        private static LinearInterpolator Histogram(IList<double> values, double binWidth, double norm) {
            // NaN and infinite values are dropped before binning, so items without an m/z only
            // vanish from the histogram.
            double[] v = values.Where(x => !double.IsNaN(x) && !double.IsInfinity(x)).ToArray();
            if (v.Length == 0) {
                return new LinearInterpolator(0);
            }
            var counts = new SortedDictionary<long, int>();
            foreach (double x in v) {
                // Floor keeps negative values in the right bin: -0.5 with width 1 goes to bin -1,
                // not 0.
                long bin = (long) Math.Floor(x / binWidth);
                counts.TryGetValue(bin, out int c);
                counts[bin] = c + 1;
            }
            long min = counts.Keys.First(), max = counts.Keys.Last();
            var xs = new List<double>();
            var ys = new List<double>();
            // Every bin between the lowest and highest occupied one is emitted, with 0 for empty
            // ones, so the interpolation drops to zero across gaps. Example, width 1 and norm 60:
            // values 3.2, 3.7 and 5.1 give points (3.5, 2/60), (4.5, 0) and (5.5, 1/60).
            for (long b = min; b <= max; b++) {
                counts.TryGetValue(b, out int c);
                xs.Add((b + 0.5) * binWidth);
                ys.Add(c / norm);
            }
            var li = new LinearInterpolator(xs, ys);
            li.FlattenEnds();
            return li;
        }

        /// <summary>The mean of y in bins of retention time x, as a function of the bin centers.</summary>
        private static LinearInterpolator BinnedMean(IList<double> x, IList<double> y) {
            var sums = new SortedDictionary<long, (double, int)>();
            for (int i = 0; i < x.Count; i++) {
                // Pairs with a NaN in either value are skipped; y must have at least as many
                // entries as x.
                if (double.IsNaN(x[i]) || double.IsNaN(y[i])) continue;
                long bin = (long) Math.Floor(x[i] / timeBin);
                sums.TryGetValue(bin, out var s);
                sums[bin] = (s.Item1 + y[i], s.Item2 + 1);
            }
            // Unlike Histogram, this returns null when no pair survived, and Write then stores
            // only a false flag.
            if (sums.Count == 0) {
                return null;
            }
            // Only occupied bins become points, so gaps are bridged by interpolation rather than
            // filled with zeros. Example: times 10.2 and 10.8 with lengths 0.4 and 0.6 give one
            // point, (10.5, 0.5).
            var li = new LinearInterpolator(sums.Keys.Select(b => (b + 0.5) * timeBin).ToArray(),
                sums.Values.Select(s => s.Item1 / s.Item2).ToArray());
            li.FlattenEnds();
            return li;
        }

        /// <summary>
        /// This order is the file layout. Read assigns the fields in the same order, so a new
        /// function must be added at matching places in both.
        /// </summary>
        private LinearInterpolator[] All => new[] {
            peakLengthTInt, isoLengthTInt, silLengthTInt, peakHistTInt, peakNoIsoHistTInt, isoHistTInt, isoNoSilHistTInt,
            silHistTInt, silHistIdenTInt, msmsHistTInt, msmsIdenHistTInt, peakHistMInt, peakNoIsoHistMInt, isoHistMInt,
            isoNoSilHistMInt, silHistMInt, silHistIdenMInt, msmsHistMInt, msmsIdenHistMInt
        };

        /// <summary>Each function in the order of All, preceded by whether it is there.</summary>
        public void Write() {
            BinaryWriter writer = FileUtils.GetBinaryWriter(path);
            foreach (LinearInterpolator li in All) {
                // A presence flag comes before each function, so null entries keep the sequence
                // aligned.
                writer.Write(li != null);
                li?.Write(writer);
            }
            writer.Close();
        }

        /// <summary>Reads what Write wrote; without a file all functions stay null.</summary>
        public void Read() {
            // Without the file nothing is read, and the fields keep their current values.
            if (!File.Exists(path)) {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(path);
            // Reads one presence flag and, if it is true, one interpolator from the stream.
            LinearInterpolator Next() => reader.ReadBoolean() ? new LinearInterpolator(reader) : null;
            peakLengthTInt = Next();
            isoLengthTInt = Next();
            silLengthTInt = Next();
            peakHistTInt = Next();
            peakNoIsoHistTInt = Next();
            isoHistTInt = Next();
            isoNoSilHistTInt = Next();
            silHistTInt = Next();
            silHistIdenTInt = Next();
            msmsHistTInt = Next();
            msmsIdenHistTInt = Next();
            peakHistMInt = Next();
            peakNoIsoHistMInt = Next();
            isoHistMInt = Next();
            isoNoSilHistMInt = Next();
            silHistMInt = Next();
            silHistIdenMInt = Next();
            msmsHistMInt = Next();
            msmsIdenHistMInt = Next();
            reader.Close();
        }
    }
}
