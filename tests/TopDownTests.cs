/*
 * Writes synthetic profile MS1 files of one protein's isotope envelopes at chosen charges and runs
 * the command-line program with --topdown on a JSON parameter file. It then checks the
 * isotopicClusters.txt table that the program writes under combined/txt in the test folder. The
 * JSON names the raw files without a folder, next to the JSON itself. Each instance owns a fresh
 * temporary folder, created in the constructor and removed recursively in Dispose.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The top-down job list, run by the command-line start on a Thermo raw file in the stand-in's
    /// layout.
    /// </summary>
    public class TopDownTests : IDisposable
    {
        /// <summary>
        /// One folder per test instance, so the two tests' params.json files and combined tables
        /// never meet.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "topdowntests-" + Guid.NewGuid().ToString("N"));

        public TopDownTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Profile peaks (0.002 m/z apart, zero at their ends) of a protein's isotope envelope
        /// (Poisson in the number of 13C atoms) at the given charges, in MS1 scans 0.1 min apart.
        /// </summary>
        private static void WriteProteinRaw(string path, double monoMass, int[] charges, int scans)
        {
            // Mean number of heavy isotopes grows with mass; for 8559.6163 Da λ ≈ 5.19.
            double lambda = monoMass / 1650;
            // Poisson probabilities for k = 0..24, computed in log space so that λ^k and k! are
            // never formed as products.
            double[] p = Enumerable.Range(0, 25).Select(k => Math.Exp(-lambda + k * Math.Log(lambda) - Enumerable.Range(1, k).Sum(i => Math.Log(i)))).ToArray();
            var lines = Enumerable.Range(0, scans).Select(s =>
            {
                // Keeps isotopes above 2% of the tallest and places each at (M + k·1.0033548378)/z
                // plus the proton mass, with the tallest at 1e6.
                var peaks = charges.SelectMany(z => Enumerable.Range(0, p.Length).Where(k => p[k] > 0.02 * p.Max())
                    .Select(k => ((monoMass + k * 1.0033548378) / z + 1.00727646688, 1e6 * p[k] / p.Max())))
                    .SelectMany(c => Enumerable.Range(-4, 9).Select(j => (c.Item1 + j * 0.002, Math.Abs(j) == 4 ? 0 : c.Item2 * Math.Exp(-j * j / 2.0))))
                    .OrderBy(x => x.Item1).ToArray();
                // Scans numbered from 1 at 1.0, 1.1, 1.2 … min. "R" formatting writes each double
                // so it reads back exactly.
                return "scan=" + (s + 1) + "\trt=" + (1 + 0.1 * s).ToString(CultureInfo.InvariantCulture) +
                       "\torder=Ms\tpolarity=Positive\tanalyzer=MassAnalyzerFTMS\tdata=Profile\tmasses=" +
                       string.Join(",", peaks.Select(x => x.Item1.ToString("R", CultureInfo.InvariantCulture))) + "\tintensities=" +
                       string.Join(",", peaks.Select(x => x.Item2.ToString("R", CultureInfo.InvariantCulture)));
            });
            File.WriteAllLines(path, lines);
        }

        [Fact]
        public void DeconvolutionTableGivesTheMonoisotopicMassOfAProteinAtTwoCharges()
        {
            const double mass = 8559.6163;
            // The same envelope at charges 10 and 12 in each of 3 scans.
            WriteProteinRaw(Path.Combine(dir, "protein.raw"), mass, new[] { 10, 12 }, 3);
            string parameters = Path.Combine(dir, "params.json");
            // One parameter group with an empty list of deconvolution plugins, used by the single
            // raw file.
            File.WriteAllText(parameters, "{ \"GroupParams\": [ { \"DeconvolutionPluginJsonStrings\": [] } ],\n" +
                                          "  \"DefaultGroupParams\": { \"DeconvolutionPluginJsonStrings\": [] },\n" +
                                          "  \"RawFileParams\": [ { \"FileName\": \"protein.raw\", \"ParameterGroup\": 0 } ], \"NumThreads\": 2, \"useDotNetCore\": false }");
            int code = ProgramRunner.Run("DorleRaCmd.exe", "--topdown \"" + parameters + "\"", out string output);
            // On a nonzero exit code the program's output becomes the failure message.
            Assert.True(code == 0, output);
            string[][] rows = File.ReadAllLines(Path.Combine(dir, "combined", "txt", "isotopicClusters.txt")).Select(l => l.Split('\t')).ToArray();
            int massCol = Array.IndexOf(rows[0], "Mass"), chargeCol = Array.IndexOf(rows[0], "Charge");
            // The header row gives the column indices. Both charges must appear, and no other.
            Assert.Equal(new[] { "10", "12" }, rows.Skip(1).Select(r => r[chargeCol]).Distinct().OrderBy(c => c));
            // Every cluster's mass within ±10 ppm, about ±0.086 Da here.
            Assert.All(rows.Skip(1), r => Assert.InRange(double.Parse(r[massCol], CultureInfo.InvariantCulture), mass * (1 - 10e-6), mass * (1 + 10e-6)));
        }

        [Fact]
        public void TwoRawFilesGiveOneTableWithTheClustersOfEach()
        {
            // Same protein, charge 10 only in the first file and 12 only in the second, so each
            // cluster's charge shows which file it came from.
            WriteProteinRaw(Path.Combine(dir, "first.raw"), 8559.6163, new[] { 10 }, 3);
            WriteProteinRaw(Path.Combine(dir, "second.raw"), 8559.6163, new[] { 12 }, 3);
            string parameters = Path.Combine(dir, "params.json");
            File.WriteAllText(parameters, "{ \"GroupParams\": [ { \"DeconvolutionPluginJsonStrings\": [] } ],\n" +
                                          "  \"DefaultGroupParams\": { \"DeconvolutionPluginJsonStrings\": [] },\n" +
                                          "  \"RawFileParams\": [ { \"FileName\": \"first.raw\", \"ParameterGroup\": 0 }, { \"FileName\": \"second.raw\", \"ParameterGroup\": 0 } ],\n" +
                                          "  \"NumThreads\": 2, \"useDotNetCore\": false }");
            int code = ProgramRunner.Run("DorleRaCmd.exe", "--topdown \"" + parameters + "\"", out string output);
            Assert.True(code == 0, output);
            string[][] rows = File.ReadAllLines(Path.Combine(dir, "combined", "txt", "isotopicClusters.txt")).Select(l => l.Split('\t')).ToArray();
            int fileCol = Array.IndexOf(rows[0], "Raw File"), chargeCol = Array.IndexOf(rows[0], "Charge");
            // The clusters of the first file must all be at charge 10, and those of the second all
            // at 12.
            Assert.Equal(new[] { "10" }, rows.Skip(1).Where(r => r[fileCol].StartsWith("first")).Select(r => r[chargeCol]).Distinct());
            Assert.Equal(new[] { "12" }, rows.Skip(1).Where(r => r[fileCol].StartsWith("second")).Select(r => r[chargeCol]).Distinct());
        }
    }
}
