using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static Tests.WorkflowRunTests;

namespace Tests
{
    // Whole "Reporter ion MS2" and "Reporter ion MS3" runs of DorleRaCmd on one Thermo raw file (in the
    // stand-in's text layout) of TMT 6-plex labelled peptides of WorkflowRunTests' proteins A and B, whose
    // MS/MS (or MS3) hold the six reporter ions in the ratios 1:2:3:4:5:6 (protein A) and 6:5:4:3:2:1 (protein B).
    public class ReporterRunTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "ReporterRunTests_" + Guid.NewGuid().ToString("N"));

        public ReporterRunTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private const double Tmt = 229.162932;
        private static readonly double[] Reporters = { 126.127726, 127.124761, 128.134436, 129.131471, 130.141145, 131.13818 };

        // The label sits on the N-terminus and on each K.
        private static double Labelled(IEnumerable<char> seq, bool nterm) => seq.Sum(c => Residues[c] + (c == 'K' ? Tmt : 0)) + (nterm ? Tmt : 0);

        private static List<(double, double)> LabelledFragments(string seq)
        {
            var fragments = new List<(double, double)>();
            for (int n = 1; n < seq.Length; n++)
            {
                fragments.Add((Labelled(seq.Take(n), true) + Proton, 3e4 + 1e3 * n));
                fragments.Add((Labelled(seq.Skip(seq.Length - n), false) + Water + Proton, 8e4 + 2e3 * n));
            }
            return fragments;
        }

        private static string F(double x) => WorkflowRunTests.F(x);

        private static string Ms2(int scan, double rt, double mz, IEnumerable<(double, double)> peaks) =>
            "scan=" + scan + "\trt=" + F(rt) + "\torder=Ms2\tpolarity=Positive\tanalyzer=MassAnalyzerFTMS\tdata=Centroid\tprecursors=" + F(mz) +
            "\tactivations=HigherEnergyCollisionalDissociation\tenergies=28\ttrailer=Monoisotopic M/Z:=" + F(mz) + "|MS2 Isolation Width:=1.4\tmasses=" +
            string.Join(",", peaks.OrderBy(p => p.Item1).Select(p => F(p.Item1))) + "\tintensities=" + string.Join(",", peaks.OrderBy(p => p.Item1).Select(p => F(p.Item2)));

        // As WorkflowRunTests' raw files: each peptide elutes as a doubly charged isotope envelope, two
        // MS/MS near its apex hold its b and y ions and the reporters, and every cycle has a noise MS/MS
        // with a few fragments of a decoy or third-protein peptide. With ms3 the reporters are left out
        // of the MS/MS and sit in an MS3 scan after each, of a y ion of the MS/MS.
        private static void WriteRawFile(string path, string[] peptides, bool ms3)
        {
            var lines = new List<string>();
            int scan = 1;
            var done = new HashSet<int>();
            var random = new Random(7);
            for (double rt = 0.5; rt < 3 * peptides.Length + 1.5; rt += 0.18)
            {
                var ms1 = new List<(double, double)>();
                for (int i = 0; i < peptides.Length; i++)
                {
                    double elution = Math.Exp(-0.5 * Math.Pow((rt - 1 - 3 * i) / 0.5, 2)), mass = Labelled(peptides[i], true) + Water, lambda = 0.000555 * mass;
                    for (int k = 0; k < 5 && elution >= 0.01; k++)
                        for (int j = -6; j <= 6; j++)
                            ms1.Add(((mass + k * Neutron) / 2 + Proton + j * 0.0015, 1e7 * elution * Math.Exp(-lambda) * Math.Pow(lambda, k) /
                                new[] { 1, 1, 2, 6, 24 }[k] * Math.Exp(-0.5 * Math.Pow(j / 2.0, 2))));
                }
                ms1.Sort();
                lines.Add("scan=" + scan++ + "\trt=" + F(rt) + "\torder=Ms\tpolarity=Positive\tanalyzer=MassAnalyzerFTMS\tdata=Profile\tmasses=" +
                    string.Join(",", ms1.Select(p => F(p.Item1))) + "\tintensities=" + string.Join(",", ms1.Select(p => F(p.Item2))));
                string decoy = NoisePeptides[scan % NoisePeptides.Length];
                lines.Add(Ms2(scan++, rt + 0.001, (Labelled(decoy, true) + Water) / 2 + Proton, Enumerable.Range(0, 40)
                    .Select(x => (100 + 1400 * random.NextDouble(), 1e4 * (1 + random.NextDouble())))
                    .Concat(LabelledFragments(decoy).Where((f, x) => x % 5 == 1).Select(f => (f.Item1, 1.5e4)))));
                for (int i = 0; i < peptides.Length; i++)
                {
                    if (rt < 1 + 3 * i - 0.18 || !done.Add(i)) continue;
                    bool a = PeptidesA.Contains(peptides[i]);
                    var reporters = Reporters.Select((m, c) => (m, 5e3 * (a ? c + 1 : 6 - c))).ToArray();
                    var peaks = LabelledFragments(peptides[i]).Concat(ms3 ? new (double, double)[0] : reporters).ToArray();
                    double mz = (Labelled(peptides[i], true) + Water) / 2 + Proton;
                    for (int repeat = 0; repeat < 2; repeat++)
                    {
                        lines.Add(Ms2(scan++, rt + 0.002 * (repeat + 1), mz, peaks));
                        if (ms3)
                            lines.Add("scan=" + scan++ + "\trt=" + F(rt + 0.002 * (repeat + 1) + 0.0005) + "\torder=Ms3\tpolarity=Positive\tanalyzer=MassAnalyzerFTMS" +
                                "\tdata=Centroid\tprecursors=" + F(mz) + "," + F(LabelledFragments(peptides[i])[5].Item1) +
                                "\tactivations=HigherEnergyCollisionalDissociation,HigherEnergyCollisionalDissociation\tenergies=28,65\tmasses=" +
                                string.Join(",", reporters.Select(p => F(p.Item1))) + "\tintensities=" + string.Join(",", reporters.Select(p => F(p.Item2))));
                    }
                }
            }
            File.WriteAllLines(path, lines);
        }

        [Fact]
        public void ReporterIonMs2RunWritesTheReporterIntensitiesOfEachProtein()
        {
            RunAndAssertReporterIntensities("Reporter ion MS2");
        }

        // The MS/MS hold no reporters: the proteins' reporter intensities come from the MS3 scans.
        [Fact]
        public void ReporterIonMs3RunWritesTheReporterIntensitiesOfTheMs3Scans()
        {
            RunAndAssertReporterIntensities("Reporter ion MS3");
        }

        private void RunAndAssertReporterIntensities(string runType)
        {
            string fasta = Path.Combine(dir, "proteins.fasta"), raw = Path.Combine(dir, "run1.raw"), mqpar = Path.Combine(dir, "mqpar.xml");
            File.WriteAllLines(fasta, new[]
            {
                ">sp|PROTA|PROTA_TEST Protein A", Protein(PeptidesA),
                ">sp|PROTB|PROTB_TEST Protein B", Protein(PeptidesB),
                ">sp|PROTC|PROTC_TEST Protein C", Protein(PeptidesC)
            });
            WriteRawFile(raw, PeptidesA.Concat(PeptidesB).ToArray(), runType == "Reporter ion MS3");
            Assert.Equal(0, ProgramRunner.Run("DorleRaCmd.exe", "--create \"" + mqpar + "\"", out string output));
            XDocument doc = XDocument.Load(mqpar);
            XElement root = doc.Root;
            void SetList(XElement e, string tag, params object[] values) => e.ReplaceNodes(values.Select(v => new XElement(tag, v)));
            SetList(root.Element("filePaths"), "string", raw);
            SetList(root.Element("experiments"), "string", "e1");
            SetList(root.Element("fractions"), "short", "32767");
            SetList(root.Element("ptms"), "boolean", "False");
            SetList(root.Element("paramGroupIndices"), "int", "0");
            SetList(root.Element("referenceChannel"), "string", "");
            root.Element("numThreads").Value = "2";
            WorkflowRunTests.SetFasta(root, fasta);
            // The run type with the six channels, and the reporter settings the desktop program gives
            // it (the template leaves them NaN): 0.003 Da, no PIF filter, no reporter fraction or base
            // peak ratio threshold.
            XElement group = root.Element("parameterGroups").Element("parameterGroup");
            group.Element("lcmsRunType").Value = runType;
            SetList(group.Element("isobaricLabels"), "IsobaricLabelInfo", Enumerable.Range(126, 6).Select(c => new object[]
            {
                new XElement("internalLabel", "TMT6plex-Lys" + c), new XElement("terminalLabel", "TMT6plex-Nter" + c),
                new XElement("correctionFactorM2", 0), new XElement("correctionFactorM1", 0), new XElement("correctionFactorP1", 0),
                new XElement("correctionFactorP2", 0), new XElement("tmtLike", "True")
            }).ToArray());
            group.Element("reporterMassTolerance").Value = "0.003";
            group.Element("reporterPif").Value = "0";
            group.Element("reporterFraction").Value = "0";
            group.Element("reporterBasePeakRatio").Value = "0";
            doc.Save(mqpar);
            WorkflowRunTests.RunOnThreads(mqpar);
            // Each protein sums five peptides of two MS/MS (or MS3) each.
            string groups = Path.Combine(dir, "combined", "txt", "proteinGroups.txt");
            var ids = Column(groups, "Protein IDs");
            for (int c = 0; c < 6; c++)
            {
                var intensities = Column(groups, "Reporter intensity corrected " + (c + 1) + " e1").Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                Assert.Equal(5e4 * (c + 1), intensities[Array.IndexOf(ids, "PROTA")], 3);
                Assert.Equal(5e4 * (6 - c), intensities[Array.IndexOf(ids, "PROTB")], 3);
            }
        }
    }
}
