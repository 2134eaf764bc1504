/*
 * Generates a NeuCode duplex run as a text raw file, plus a FASTA and a parameter file from the
 * shared workflow template. It runs the whole workflow on threads and checks the K3410/K6020 ratio
 * of each protein group in proteinGroups.txt. The raw file is built from isotope envelopes of
 * every target peptide in both labels and of decoy peptides cut from the reversed proteins. Each
 * cycle writes two profile MS1 scans and a noise MS2 for the current decoy, and each target gets
 * one MS2 of its fragments computed with the mean label.
 */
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
    // A whole NeuCode run of DorleRaCmd on one Thermo raw file (in the stand-in's text layout): peptides
    // ending in K, each with both lysines K6020 (+8.0142) and K3410 (+8.0322) co-eluting, K3410/K6020
    // 0.5 for protein A and 2 for protein B. Each cycle has a low-resolution MS1 scan, where the
    // partners merge, and a high-resolution one, where they are resolved.
    public class NeucodeRunTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "NeucodeRunTests_" + Guid.NewGuid().ToString("N"));

        public NeucodeRunTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private static readonly string[] PepsA = { "SAEGYLQTNVK", "GLSDYNAVEPK", "ELTGAVPDLFK" };
        private static readonly string[] PepsB = { "AYVEGLTPFDSK", "DTAFLGNYEVK", "WEVSLTGADNPK" };
        /// <summary>
        /// The two labels differ by 0.018 Da, and the fragments are computed with their mean,
        /// 8.0232035.
        /// </summary>
        private const double K6020 = 8.014199, K3410 = 8.032208, KAverage = (K6020 + K3410) / 2;

        /// <summary>
        /// This is the neutral residue sum. Each K adds the given label mass, so a peptide with one
        /// lysine gains exactly one label.
        /// </summary>
        private static double Mass(IEnumerable<char> seq, double label) => seq.Sum(c => Residues[c] + (c == 'K' ? label : 0));

        // b and y ions of the peptide with the average label, as the search takes it.
        private static List<(double, double)> LabelledFragments(string seq)
        {
            var fragments = new List<(double, double)>();
            // n runs from 1 to length - 1. b ions are the first n residues plus a proton, and y
            // ions are the last n residues plus water and a proton. Heights grow with n, and y
            // ions are higher.
            for (int n = 1; n < seq.Length; n++)
            {
                fragments.Add((Mass(seq.Take(n), KAverage) + Proton, 3e4 + 1e3 * n));
                fragments.Add((Mass(seq.Skip(seq.Length - n), KAverage) + Water + Proton, 8e4 + 2e3 * n));
            }
            // Tuples sort by mass first, which gives the ascending m/z order the scan line needs.
            fragments.Sort();
            return fragments;
        }

        private static string F(double x) => WorkflowRunTests.F(x);

        private static string Ms2(int scan, double rt, string seq, IEnumerable<(double, double)> peaks)
        {
            // The precursor m/z at charge 2 with the mean label is (M + water) / 2 + proton. The
            // same value also goes into the monoisotopic trailer field.
            double mz = (Mass(seq, KAverage) + Water) / 2 + Proton;
            return "scan=" + scan + "\trt=" + F(rt) + "\torder=Ms2\tpolarity=Positive\tanalyzer=MassAnalyzerFTMS\tdata=Centroid\tprecursors=" + F(mz) +
                "\tactivations=HigherEnergyCollisionalDissociation\tenergies=28\ttrailer=Monoisotopic M/Z:=" + F(mz) + "|MS2 Isolation Width:=1.4\tmasses=" +
                string.Join(",", peaks.Select(p => F(p.Item1))) + "\tintensities=" + string.Join(",", peaks.Select(p => F(p.Item2)));
        }

        // Profile points summed on a grid of the scan's step, with zeros at the edges of each peak. The
        // decoy peptides (of the reversed proteins) elute in pairs of partners too, each cycle with a
        // noise spectrum holding a few of their fragments, for the score distribution.
        private static void WriteRawFile(string path, string[] peptides, double[] ratios, string[] decoys)
        {
            var lines = new List<string>();
            int scan = 1;
            const double cycle = 0.18, spacing = 4;
            // Targets elute 4 min apart starting at 1 min, so the six peptides have apexes up to
            // 21 min and the run ends at 4 * 6 + 1.5 = 25.5. The decoys split that span into equal
            // slots.
            double end = spacing * peptides.Length + 1.5, decoySpacing = end / decoys.Length;
            var envelopes = new List<(double mass, double scale, double apex, double width)>();
            for (int i = 0; i < peptides.Length; i++)
            {
                // Each peptide's total of 1.5 is split by its ratio. For ratio 0.5, K6020 gets 1.0
                // and K3410 gets 0.5; for ratio 2, K6020 gets 0.5 and K3410 gets 1.0.
                envelopes.Add((Mass(peptides[i], K6020) + Water, 1.5 / (1 + ratios[i]), 1 + spacing * i, 0.5));
                envelopes.Add((Mass(peptides[i], K3410) + Water, 1.5 * ratios[i] / (1 + ratios[i]), 1 + spacing * i, 0.5));
            }
            for (int i = 0; i < decoys.Length; i++)
            {
                // Decoy pairs are weak (0.1) and broad, each centred in its own slot with a width
                // of half the slot.
                envelopes.Add((Mass(decoys[i], K6020) + Water, 0.1, decoySpacing * (i + 0.5), decoySpacing / 2));
                envelopes.Add((Mass(decoys[i], K3410) + Water, 0.1, decoySpacing * (i + 0.5), decoySpacing / 2));
            }
            var ms2Done = new HashSet<int>();
            // The fixed seed makes the noise spectra the same on every run.
            var random = new Random(7);
            for (double rt = 0.5; rt < end; rt += cycle)
            {
                // Both MS1 scans of a cycle hold the same envelopes. The partners' m/z gap at
                // charge 2 is 0.009: with sigma 0.008 on a 0.002 grid it merges, and with sigma
                // 0.0006 on a 0.0002 grid it is resolved.
                foreach ((double sigma, double step, int resolution) in new[] { (0.008, 0.002, 30000), (0.0006, 0.0002, 480000) })
                {
                    var points = new SortedDictionary<long, double>();
                    // This is the half-width in grid points covering three sigma: 3 * 0.008 /
                    // 0.002 = 12 and 3 * 0.0006 / 0.0002 = 9.
                    int n = (int) Math.Round(3 * sigma / step);
                    foreach ((double mass, double scale, double apex, double w) in envelopes)
                    {
                        double elution = Math.Exp(-0.5 * Math.Pow((rt - apex) / w, 2));
                        if (elution < 0.01) continue;
                        // Isotopes follow a Poisson model whose mean grows with mass: isotope k
                        // gets e^-λ λ^k / k!, and the aggregate over an empty range gives 0! = 1.
                        // A 1500 Da peptide has λ ≈ 0.83.
                        double lambda = 0.000555 * mass;
                        for (int k = 0; k < 5; k++)
                        {
                            double mz = (mass + k * Neutron) / 2 + Proton;
                            double isotope = Math.Exp(-lambda) * Math.Pow(lambda, k) / Enumerable.Range(1, k).Aggregate(1, (a, b) => a * b);
                            long c = (long) Math.Round(mz / step);
                            // The loop spans one grid point past each side of the peak, and those
                            // points get 0 added, which leaves the zero edges. TryGetValue sums
                            // overlapping peaks on the shared grid.
                            for (long j = c - n - 1; j <= c + n + 1; j++)
                            {
                                double d = j * step - mz;
                                points.TryGetValue(j, out double y);
                                points[j] = y + (Math.Abs(d) > n * step ? 0 : 1e7 * scale * elution * isotope * Math.Exp(-0.5 * Math.Pow(d / sigma, 2)));
                            }
                        }
                    }
                    // The high-resolution scan is stamped 0.0005 min later, so the two MS1 scans
                    // of a cycle have distinct, increasing times.
                    lines.Add("scan=" + scan++ + "\trt=" + F(rt + (resolution > 100000 ? 0.0005 : 0)) + "\torder=Ms\tpolarity=Positive\t" +
                        "analyzer=MassAnalyzerFTMS\tdata=Profile\ttrailer=FT Resolution:=" + resolution + "\tmasses=" +
                        string.Join(",", points.Keys.Select(j => F(j * step))) + "\tintensities=" + string.Join(",", points.Values.Select(F)));
                }
                // The last cycle writes only its MS1 scans, so every MS2 has a later MS1 after it.
                if (rt + cycle >= end) break;
                // rt stays below end, so rt / decoySpacing stays below decoys.Length and the index
                // is in range.
                string decoy = decoys[(int) (rt / decoySpacing)];
                // The noise MS2 holds 40 random masses from 100 to 1500 plus every fifth labelled
                // fragment of the decoy, starting at the second. They are sorted and given random
                // heights from 1e4 to 2e4.
                lines.Add(Ms2(scan++, rt + 0.001, decoy, Enumerable.Range(0, 40).Select(x => 100 + 1400 * random.NextDouble())
                    .Concat(LabelledFragments(decoy).Where((f, x) => x % 5 == 1).Select(f => f.Item1)).OrderBy(x => x).ToArray()
                    .Select(x => (x, 1e4 * (1 + random.NextDouble())))));
                for (int i = 0; i < peptides.Length; i++)
                {
                    // Each target gets one MS2, in the first cycle that is no more than one cycle
                    // before its apex. For later cycles HashSet.Add returns false, so no second
                    // MS2 is written.
                    if (rt < 1 + spacing * i - cycle || !ms2Done.Add(i)) continue;
                    lines.Add(Ms2(scan++, rt + 0.002, peptides[i], LabelledFragments(peptides[i])));
                }
            }
            File.WriteAllLines(path, lines);
        }

        // The template of --create with the NeuCode run type, its two lysines and the NeuCode settings
        // the template leaves at 0: 3 ppm, 4 mDa, and the low-resolution scans as measured.
        private string WriteParameterFile()
        {
            string fasta = Path.Combine(dir, "proteins.fasta");
            File.WriteAllLines(fasta, new[] { ">sp|PROTA|PROTA_TEST Protein A", Protein(PepsA), ">sp|PROTB|PROTB_TEST Protein B", Protein(PepsB) });
            // Decoy peptides come from each protein reversed and cut after K or R unless P
            // follows, keeping pieces of 7 to 25 residues.
            string[] decoys = new[] { PepsA, PepsB }.SelectMany(p => System.Text.RegularExpressions.Regex.Split(new string(Protein(p).Reverse().ToArray()),
                "(?<=[KR])(?!P)")).Where(p => p.Length >= 7 && p.Length <= 25).ToArray();
            // The ratio is 0.5 for the three peptides of A and 2 for those of B, which the test
            // expects back at the protein level.
            WriteRawFile(Path.Combine(dir, "run1.raw"), PepsA.Concat(PepsB).ToArray(), new[] { 0.5, 0.5, 0.5, 2, 2, 2 }, decoys);
            string path = Path.Combine(dir, "mqpar.xml");
            XDocument doc = WorkflowRunTests.CreateParameterFile(path, Path.Combine(dir, "run1.raw"));
            XElement root = doc.Root;
            root.Element("includeContaminants").Value = "False";
            XElement group = root.Element("parameterGroups").Element("parameterGroup");
            group.Element("lcmsRunType").Value = "NeuCode";
            group.Element("neucodeLabels").ReplaceNodes(new XElement("string", "K6020"), new XElement("string", "K3410"));
            group.Element("neucodeMaxPpm").Value = "3";
            group.Element("neucodeResolution").Value = "4";
            group.Element("neucodeResolutionInMda").Value = "True";
            group.Element("neucodeInSilicoLowRes").Value = "False";
            group.Element("maxLabeledAa").Value = "3";
            WorkflowRunTests.SetFasta(root, fasta);
            doc.Save(path);
            return path;
        }

        [Fact]
        public void DuplexRunGivesTheProteinsTheirNeucodeRatio()
        {
            string mqpar = WriteParameterFile();
            WorkflowRunTests.RunOnThreads(mqpar);
            string groups = Path.Combine(dir, "combined", "txt", "proteinGroups.txt");
            string[] ids = Column(groups, "Protein IDs");
            double[] k6020 = Column(groups, "Neucode K6020").Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            double[] k3410 = Column(groups, "Neucode K3410").Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            // The ranges are ±0.03 around 0.5 and ±0.1 around 2, that is 6 and 5 percent.
            Assert.InRange(k3410[Array.IndexOf(ids, "PROTA")] / k6020[Array.IndexOf(ids, "PROTA")], 0.47, 0.53);
            Assert.InRange(k3410[Array.IndexOf(ids, "PROTB")] / k6020[Array.IndexOf(ids, "PROTB")], 1.9, 2.1);
        }
    }
}
