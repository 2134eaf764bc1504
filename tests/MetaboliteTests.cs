/*
 * Runs the full metabolite job list in process on two generated text-format raw files, each
 * holding two molecules. It then checks the identified-features table: both compositions are
 * found, each has positive intensity in both experiments, and each sits at its elution time. xUnit
 * creates a new instance per test, so each test gets a fresh temporary folder from the
 * constructor, and Dispose removes that folder with everything in it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Metabolites.Basic;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The metabolite job list, run in this process on Thermo raw files in the stand-in's layout.
    /// </summary>
    public class MetaboliteTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "metabolitetests-" + Guid.NewGuid().ToString("N"));

        public MetaboliteTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// MS1 scans 0.05 min apart from 4 to 8 min with the monoisotopic, 13C and 13C2 peaks of
        /// [M+H]+ of each molecule (neutral mass, carbon count, apex time, height), eluting as a
        /// Gaussian of 0.15 min width.
        /// </summary>
        private static void WriteRaw(string path, (double mass, int carbons, double apex, double height)[] molecules)
        {
            // 81 scans at 0.05-min steps cover 4 to 8 min inclusive, since 4 + 0.05 * 80 = 8.
            var lines = Enumerable.Range(0, 81).Select(s =>
            {
                double rt = 4 + 0.05 * s;
                var peaks = molecules.SelectMany(m =>
                {
                    // This is the Gaussian elution factor. At 0.3 min from the apex g is exp(-2) ≈
                    // 0.135, and beyond about 0.455 min it drops under 0.01, where the next lines
                    // leave the molecule out of the scan.
                    double g = Math.Exp(-Math.Pow((rt - m.apex) / 0.15, 2) / 2);
                    // These are isotope heights relative to the monoisotopic peak: n * p for one
                    // 13C and n(n-1)/2 * p² for two, with p = 0.0107. For caffeine's 8 carbons
                    // that gives 0.0856 and about 0.0032.
                    double[] ratios = { 1, m.carbons * 0.0107, m.carbons * (m.carbons - 1) / 2.0 * 0.0107 * 0.0107 };
                    return g < 0.01 ? new (double, double)[0] : ratios.Select((r, k) => (m.mass + k * 1.0033548378 + 1.00727646688, m.height * g * r));
                }).OrderBy(p => p.Item1).DefaultIfEmpty((300.0, 10.0)).ToArray();
                // Numbers are written in the invariant culture with the round-trip format, so the
                // reader gets back the same doubles whatever the machine's locale.
                return "scan=" + (s + 1) + "\trt=" + rt.ToString(CultureInfo.InvariantCulture) +
                       "\torder=Ms\tpolarity=Positive\tanalyzer=MassAnalyzerFTMS\tdata=Centroid\ttrailer=Ion Injection Time (ms):=10\tmasses=" +
                       string.Join(",", peaks.Select(p => p.Item1.ToString("R", CultureInfo.InvariantCulture))) + "\tintensities=" +
                       string.Join(",", peaks.Select(p => p.Item2.ToString("R", CultureInfo.InvariantCulture)));
            });
            File.WriteAllLines(path, lines);
        }

        [Fact]
        public void EvidenceTableListsBothMoleculesInBothFiles()
        {
            // Caffeine C8H10N4O2 and tryptophan C11H12N2O2; the second file elutes 0.05 min later.
            string[] files = { Path.Combine(dir, "a.raw"), Path.Combine(dir, "b.raw") };
            for (int i = 0; i < 2; i++)
            {
                // The tuples are neutral mass, carbon count, apex and height. The second file is
                // shifted by one scan (0.05 min), which the alignment between files has to absorb.
                WriteRaw(files[i], new[] { (194.0803756, 8, 5 + 0.05 * i, 1e7), (204.0898776, 11, 7 + 0.05 * i, 4e6) });
            }
            var mqpar = new DorleRaMParams
            {
                FilePaths = files, Experiments = new[] { "A", "B" }, Fractions = new[] { short.MaxValue, short.MaxValue }, Ptms = new[] { false, false },
                ParamGroupIndices = new[] { 0, 0 }, ReferenceChannel = new[] { "", "" }, groups = new[] { new GroupParamsM() },
                matchingTimeWindow = 1, alignmentTimeWindow = 1, numThreads = 2
            };
            string parameterFile = Path.Combine(dir, "mqpar.xml");
            // The parameters go to disk and are read back through the workflow model, so the
            // folders used below come from the written file.
            mqpar.Write(parameterFile, null);
            var model = new WorkflowModelM();
            model.ReadParameterFile(parameterFile, out _);
            BasicParams read = model.BasicParams;
            var epar = new ExecutionParams(parameterFile, read.GlobalBaseFolder, read.CombinedFolder, read.ProcessFolder,
                new[] { "a", "b" }, 2, CalculationType.Thread, false, false);
            var workspace = new DorleRaWorkspace();
            // SetJobs must come before Work, which runs the jobs with the process folder read back
            // from the file.
            workspace.SetJobs(WorkflowModelM.GetAllJobs(epar));
            workspace.Work(read.ProcessFolder);
            string[][] rows = File.ReadAllLines(Path.Combine(read.TxtFolder, "identifiedFeatures.txt")).Select(l => l.Split('\t')).ToArray();
            // Columns are found by header name, so the checks do not depend on column order.
            int composition = Array.IndexOf(rows[0], "Composition"), a = Array.IndexOf(rows[0], "Intensity A"), b = Array.IndexOf(rows[0], "Intensity B");
            // Ordinal sorting puts C11H12N2O2 before C8H10N4O2 because '1' sorts before '8'.
            Assert.Equal(new[] { "C11H12N2O2", "C8H10N4O2" }, rows.Skip(1).Select(r => r[composition]).OrderBy(c => c, StringComparer.Ordinal));
            Assert.All(rows.Skip(1), r => Assert.True(double.Parse(r[a], CultureInfo.InvariantCulture) > 0 && double.Parse(r[b], CultureInfo.InvariantCulture) > 0));
            // Each at its elution time (aligned between the files), tryptophan at 7 min, caffeine at 5 min.
            int time = Array.IndexOf(rows[0], "Calibrated retention time");
            // The rows are sorted by composition in the same ordinal way, so 7 pairs with
            // tryptophan and 5 with caffeine. Rounding absorbs the 0.05-min shift of the second
            // file.
            Assert.Equal(new[] { 7.0, 5.0 }, rows.Skip(1).OrderBy(r => r[composition], StringComparer.Ordinal).Select(r => Math.Round(double.Parse(r[time], CultureInfo.InvariantCulture))));
        }
    }
}
