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
    // A whole "BoxCar" run of DorleRaCmd on one Thermo raw file (in the stand-in's text layout) of the
    // peptides of WorkflowRunTests' proteins A and B: each cycle is a full MS1 scan and two SIM scans
    // whose boxes of 25 m/z take turns, which the run sums into one MS1 spectrum.
    public class BoxcarRunTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "BoxcarRunTests_" + Guid.NewGuid().ToString("N"));

        public BoxcarRunTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private static string Scan(int scan, double rt, string fields, IEnumerable<(double, double)> peaks) =>
            "scan=" + scan + "\trt=" + F(rt) + "\torder=" + fields + "\tpolarity=Positive\tanalyzer=MassAnalyzerFTMS\tmasses=" +
            string.Join(",", peaks.Select(p => F(p.Item1))) + "\tintensities=" + string.Join(",", peaks.Select(p => F(p.Item2)));

        private static string Ms2(int scan, double rt, string seq, IEnumerable<(double, double)> peaks)
        {
            string mz = F((seq.Sum(c => Residues[c]) + Water) / 2 + Proton);
            return Scan(scan, rt, "Ms2\tdata=Centroid\tprecursors=" + mz + "\tactivations=HigherEnergyCollisionalDissociation\tenergies=28\t" +
                "trailer=Monoisotopic M/Z:=" + mz + "|MS2 Isolation Width:=1.4", peaks.OrderBy(p => p.Item1));
        }

        // Each peptide elutes as a doubly charged isotope envelope, at 0.3 of its SIM intensity in the
        // full scans, except the peptide hidden, which only the SIM scans hold. One MS/MS at its apex
        // holds its b and y ions, and every cycle has a noise MS/MS with a few fragments of a decoy or
        // third-protein peptide.
        private static void WriteRawFile(string path, string[] peptides, int hidden)
        {
            var lines = new List<string>();
            int scan = 1;
            var done = new HashSet<int>();
            var random = new Random(7);
            for (double rt = 0.5; rt < 3 * peptides.Length + 1.5; rt += 0.18)
            {
                for (int box = -1; box < 2; box++)
                {
                    var ms1 = new List<(double, double)>();
                    for (int i = 0; i < peptides.Length; i++)
                    {
                        double elution = Math.Exp(-0.5 * Math.Pow((rt - 1 - 3 * i) / 0.5, 2)) * (box >= 0 ? 1 : i == hidden ? 0 : 0.3);
                        double mass = peptides[i].Sum(c => Residues[c]) + Water, lambda = 0.000555 * mass;
                        for (int k = 0; k < 5 && elution >= 0.01; k++)
                            for (int j = -6; j <= 6; j++)
                                ms1.Add(((mass + k * Neutron) / 2 + Proton + j * 0.0015, 1e7 * elution * Math.Exp(-lambda) * Math.Pow(lambda, k) /
                                    new[] { 1, 1, 2, 6, 24 }[k] * Math.Exp(-0.5 * Math.Pow(j / 2.0, 2))));
                    }
                    lines.Add(Scan(scan++, rt + 0.0005 * (box + 1), "Ms\tdata=Profile\tmode=" + (box < 0 ? "Full" : "Sim"),
                        ms1.Where(p => box < 0 || (int) ((p.Item1 - 400) / 25) % 2 == box).OrderBy(p => p.Item1)));
                }
                string decoy = NoisePeptides[scan % NoisePeptides.Length];
                lines.Add(Ms2(scan++, rt + 0.002, decoy, Enumerable.Range(0, 40).Select(x => (100 + 1400 * random.NextDouble(), 1e4 * (1 + random.NextDouble())))
                    .Concat(Fragments(decoy).Where((f, x) => x % 5 == 1).Select(f => (f.Item1, 1.5e4)))));
                for (int i = 0; i < peptides.Length; i++)
                {
                    if (rt >= 1 + 3 * i - 0.18 && done.Add(i)) lines.Add(Ms2(scan++, rt + 0.003, peptides[i], Fragments(peptides[i])));
                }
            }
            File.WriteAllLines(path, lines);
        }

        [Fact]
        public void BoxcarRunQuantifiesThePeptidesFromTheFullAndSimScansSummed()
        {
            string fasta = Path.Combine(dir, "proteins.fasta"), raw = Path.Combine(dir, "run1.raw"), mqpar = Path.Combine(dir, "mqpar.xml");
            File.WriteAllLines(fasta, new[]
            {
                ">sp|PROTA|PROTA_TEST Protein A", Protein(PeptidesA),
                ">sp|PROTB|PROTB_TEST Protein B", Protein(PeptidesB),
                ">sp|PROTC|PROTC_TEST Protein C", Protein(PeptidesC)
            });
            string[] peptides = PeptidesA.Concat(PeptidesB).ToArray();
            WriteRawFile(raw, peptides, 9);
            Assert.Equal(0, ProgramRunner.Run("DorleRaCmd.exe", "--create \"" + mqpar + "\"", out string output));
            XDocument doc = XDocument.Load(mqpar);
            XElement root = doc.Root;
            void SetList(string name, string tag, string value) => root.Element(name).ReplaceNodes(new XElement(tag, value));
            SetList("filePaths", "string", raw);
            SetList("experiments", "string", "e1");
            SetList("fractions", "short", "32767");
            SetList("ptms", "boolean", "False");
            SetList("paramGroupIndices", "int", "0");
            SetList("referenceChannel", "string", "");
            root.Element("numThreads").Value = "2";
            SetFasta(root, fasta);
            // The template's boxCarMode "all" sums each full scan with the SIM scans that follow it.
            root.Element("parameterGroups").Element("parameterGroup").Element("lcmsRunType").Value = "BoxCar";
            doc.Save(mqpar);
            RunOnThreads(mqpar);
            string evidence = Path.Combine(dir, "combined", "txt", "evidence.txt");
            var sequences = Column(evidence, "Sequence");
            var intensities = Column(evidence, "Intensity").Select(x => x.Length == 0 ? 0 : double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            var byPeptide = peptides.ToDictionary(p => p, p => intensities[Array.IndexOf(sequences, p)]);
            // The peptide that only the SIM scans hold is quantified, at 1 / 1.3 of the others, which
            // the full scans add 0.3 to (the first peptide elutes from the start of the run).
            foreach (string p in peptides.Skip(1).Take(8))
            {
                Assert.InRange(byPeptide[peptides[9]] / byPeptide[p], 0.74, 0.8);
            }
        }
    }
}
