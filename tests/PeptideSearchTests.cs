using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BaseLibS.Num;
using DorleRaLibS.Domains.Peptides.Search;
using MsLib.Search;
using Xunit;

namespace Tests
{
    // The merge of the per-run peak lists for the main search, and the PEP that ranks its hits.
    public class PeptideSearchTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "PeptideSearchTests_" + Guid.NewGuid().ToString("N"));

        public PeptideSearchTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // One peak-list block per precursor m/z, charge 2, as the runs write them.
        private static void WriteApl(string path, params double[] mzs)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, mzs.SelectMany(mz => new[]
                { "peaklist start", "mz=" + WorkflowRunTests.F(mz), "fragmentation=HCD", "charge=2", "header=" + mz, "147.1128\t82000", "peaklist end" }));
        }

        [Fact]
        public void CombinedPeakListHoldsEveryBlockOfAllRunsInAscendingMass()
        {
            string run1 = Path.Combine(dir, "run1.raw"), run2 = Path.Combine(dir, "run2.raw");
            string mqpar = Path.Combine(dir, "mqpar.xml");
            WorkflowRunTests.CreateParameterFile(mqpar, run1, run2).Save(mqpar);
            // run1's multiplet list runs out first, after one block.
            WriteApl(MsmsFileWriting.LayerBase(run1) + ".HCD.FTMS.sil0.apl", 450);
            WriteApl(MsmsFileWriting.LayerBase(run1) + ".HCD.FTMS.peak.apl", 400, 600, 800, 1000);
            WriteApl(MsmsFileWriting.LayerBase(run2) + ".HCD.FTMS.peak.apl", 420, 610, 790, 1100, 1200);

            MsmsFileWriting.WriteCombinedFiles(mqpar, Path.Combine(dir, "combined"), 1);

            var mzs = File.ReadAllLines(Path.Combine(dir, "combined", "andromeda", "allSpectra.HCD.FTMS.iso_0.apl"))
                .Where(l => l.StartsWith("mz=")).Select(l => double.Parse(l.Substring(3), CultureInfo.InvariantCulture));
            Assert.Equal(new double[] { 400, 420, 450, 600, 610, 790, 800, 1000, 1100, 1200 }, mzs);
        }

        [Fact]
        public void MainSearchPreparationPastTheLastFileDoesNothing()
        {
            string mqpar = Path.Combine(dir, "mqpar.xml");
            WorkflowRunTests.CreateParameterFile(mqpar, Path.Combine(dir, "run1.raw"), Path.Combine(dir, "run2.raw")).Save(mqpar);
            MsmsFileWriting.PrepareMsmsMainSearch(2, mqpar);
        }

        [Fact]
        public void PepNeverRisesWithTheScoreAtOneLength()
        {
            // Forward hits over the scores at lengths 7 and 12; decoys at low scores and a few at high ones,
            // whose density alone lets the decoy-to-target ratio rise again. Collected as the PEP step does.
            var data = new DataCollector();
            var covariance = new CovarianceCollector();
            void Add(bool correct, double score, int length)
            {
                data.Add(correct, score, Math.Log(length));
                covariance.Add(score, Math.Log(length));
            }
            for (int s = 0; s <= 40; s++) Add(true, s, s % 2 == 0 ? 7 : 12);
            for (int s = 0; s < 10; s++) Add(false, s, 7);
            for (int s = 26; s < 36; s += 3) Add(false, s, 7);

            BayesianInversion2D inversion = data.GetResult(1, data.Count, covariance.GetCovariance(), false);

            double[] peps = Enumerable.Range(0, 61).Select(s => inversion.GetValue(s, Math.Log(7))).ToArray();
            Assert.All(Enumerable.Range(1, 60), s => Assert.True(peps[s] <= peps[s - 1], s + ": " + peps[s] + " > " + peps[s - 1]));
            Assert.True(peps[60] < peps[0]);
        }
    }
}
