using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;
using MsLib.Raw;
using Xunit;

namespace Tests
{
    // The engine's data model: peak detection on raw files in the Thermo stand-in's layout.
    public class EngineDataTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "EngineDataTests_" + Guid.NewGuid().ToString("N"));

        public EngineDataTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Writes a Thermo .raw in the stand-in's layout: one centroided MS1 scan per entry, a
        /// second apart (in minutes), with the m/z and intensity pairs given.
        /// </summary>
        internal static string WriteRaw(string path, IList<IList<(double mz, double intensity)>> scans)
        {
            var lines = new List<string>();
            for (int i = 0; i < scans.Count; i++)
            {
                var points = scans[i].Where(p => p.intensity > 0).OrderBy(p => p.mz).ToArray();
                lines.Add("scan=" + (i + 1) + "\trt=" + F(10 + i / 60.0) + "\torder=Ms\tpolarity=Positive\tanalyzer=MassAnalyzerFTMS\t" +
                          "data=Centroid\tmasses=" + string.Join(",", points.Select(p => F(p.mz))) +
                          "\tintensities=" + string.Join(",", points.Select(p => F(p.intensity))));
            }
            File.WriteAllLines(path, lines);
            return path;
        }

        private static string F(double d) => d.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>A Gaussian elution profile: height at scan center, width in scans.</summary>
        internal static double Elution(int scan, double center, double width, double height) =>
            height * Math.Exp(-0.5 * (scan - center) * (scan - center) / (width * width));

        [Fact]
        public void PeakDetectionSplitsATraceOnlyAtADeepValley()
        {
            // At m/z 600.3 two elution maxima (scans 8 and 21) are separated by a valley far below
            // both; at m/z 700.4 the maxima (scans 10 and 16) dip only a little in between.
            var scans = new List<IList<(double, double)>>();
            for (int s = 0; s < 30; s++)
            {
                scans.Add(new List<(double, double)>
                {
                    (600.3, Elution(s, 8, 2.5, 1e6) + Elution(s, 21, 2.5, 8e5) + 2000),
                    (700.4, Elution(s, 10, 3, 5e5) + Elution(s, 16, 3, 5e5) + 2000)
                });
            }
            string raw = WriteRaw(Path.Combine(dir, "valley.raw"), scans);
            string peaks = Path.Combine(dir, "valley.peaks");
            PeakDetection.Detect(new GroupParams(), new RawLayerMs1(RawFileUtil.CreateRawFile(raw).GetPosLayer(0)), peaks,
                true, true, false, false, false);
            MsUtil.ReadData(out double[] mz, out _, out _, out _, out _, out int[] first, out int[] last, peaks + "i", false,
                out _, out _);

            int[] at600 = Enumerable.Range(0, mz.Length).Where(i => Math.Abs(mz[i] - 600.3) < 0.01).OrderBy(i => first[i]).ToArray();
            Assert.Equal(2, at600.Length);
            Assert.Equal(0, first[at600[0]]);
            Assert.InRange(last[at600[0]], 12, 16);
            Assert.Equal(last[at600[0]] + 1, first[at600[1]]);
            Assert.Equal(29, last[at600[1]]);
            int[] at700 = Enumerable.Range(0, mz.Length).Where(i => Math.Abs(mz[i] - 700.4) < 0.01).ToArray();
            Assert.Single(at700);
            Assert.Equal(0, first[at700[0]]);
            Assert.Equal(29, last[at700[0]]);
        }
    }
}
