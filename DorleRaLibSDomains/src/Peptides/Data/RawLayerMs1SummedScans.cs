using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Ms;
using MsLib.Raw;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Data {
    /// <summary>
    /// MS1 scans read in groups: each group of MS1 indices (a run of consecutive SIM scans, or a
    /// single scan) is one spectrum, the union of its scans' peaks with equal m/z summed, at the
    /// time of its first scan. Without groups every MS1 scan is its own group.
    /// </summary>
    public class RawLayerMs1SummedScans : RawLayer {
        protected readonly RawFileLayer rawFile;
        protected int[][] groups;

        public RawLayerMs1SummedScans(RawFileLayer rawFile, int[][] groups) {
            this.rawFile = rawFile;
            this.groups = groups != null && groups.Length > 0
                ? groups
                : Enumerable.Range(0, rawFile.Ms1Count).Select(i => new[] {i}).ToArray();
        }

        public override int Count => groups.Length;
        public override int MassRangeCount => 1;

        public override double[] GetMassRange(int i) {
            double min = double.MaxValue, max = double.MinValue;
            foreach (int k in groups[i]) {
                rawFile.GetMs1MassRange(k, out double lo, out double hi);
                min = Math.Min(min, lo);
                max = Math.Max(max, hi);
            }
            return new[] {min, max};
        }

        public override Spectrum GetSpectrum(int j, bool readCentroids) {
            return GetBuffered(j, k => Sum(groups[k].Select(i => rawFile.GetMs1Spectrum(i, readCentroids))));
        }

        private static Spectrum Sum(IEnumerable<Spectrum> spectra) {
            var map = new SortedDictionary<double, float>();
            foreach (Spectrum s in spectra) {
                for (int i = 0; i < s.Count; i++) {
                    map.TryGetValue(s.Masses[i], out float v);
                    map[s.Masses[i]] = v + s.Intensities[i];
                }
            }
            return new Spectrum(map.Keys.ToArray(), map.Values.ToArray());
        }

        public override bool HasProfile(int j) => groups[j].All(rawFile.HasMs1Profile);
        public override byte GetMassRangeIndex(int i) => 0;

        public override double[] GetTimeSpan(int i) {
            int[] g = groups[i];
            return new[] {rawFile.GetMs1TimeSpan(g[0])[0], rawFile.GetMs1TimeSpan(g[g.Length - 1])[1]};
        }

        public override double GetTime(int i) => rawFile.GetMs1Time(groups[i][0]);

        public override int GetIndexFromRt(double time) {
            int best = -1;
            for (int i = 0; i < groups.Length; i++) {
                if (best < 0 || Math.Abs(GetTime(i) - time) < Math.Abs(GetTime(best) - time)) {
                    best = i;
                }
            }
            return best;
        }
    }

    /// <summary>
    /// The MS1 scans of a BoxCar run: full scans (indsFullScan) and runs of SIM scans covering
    /// the boxes. FullScans reads the full scans, BoxCarScans each run of SIM scans summed into one
    /// spectrum, All each full scan summed with the SIM scans that follow it.
    /// </summary>
    public class RawLayerMs1BoxCarScans : RawLayerMs1SummedScans {
        public readonly int[] indsFullScan;

        public RawLayerMs1BoxCarScans(RawFileLayer rawFile, int[][] simRuns, BoxCarMode mode) : base(rawFile, simRuns) {
            var sim = new HashSet<int>(simRuns.SelectMany(r => r));
            indsFullScan = Enumerable.Range(0, rawFile.Ms1Count).Where(i => !sim.Contains(i)).ToArray();
            switch (mode) {
                case BoxCarMode.FullScans:
                    groups = indsFullScan.Select(i => new[] {i}).ToArray();
                    break;
                case BoxCarMode.BoxCarScans:
                    groups = simRuns;
                    break;
                default:
                    groups = indsFullScan.Select(i => new[] {i}.Concat(simRuns.FirstOrDefault(r => r[0] == i + 1) ?? new int[0]).ToArray())
                        .ToArray();
                    break;
            }
        }
    }
}
