using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Search;
using MsLib.Util;
using Xunit;

namespace Tests
{
    // A cross-link run of DorleRaCmd with a non-cleavable linker (DSS, K to K) on one Thermo raw file
    // (in the stand-in's text layout): the tryptic peptides of two proteins and two linked pairs, one
    // between the proteins and one within the second.
    public class CrosslinkRunTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "CrosslinkRunTests_" + Guid.NewGuid().ToString("N"));

        public CrosslinkRunTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private static readonly string[] PeptidesA = { "ELTGAVPDLFR", "SAEGYLQTNVK", "TPHEIWDLGAR", "GLSDYNAVEPK", "VFQELANSGTPDR" };
        private static readonly string[] PeptidesB = { "AYVEGLTPFDSK", "NLQEPSWGAVIR", "DTAFLGNYEVK", "HGSPEAVTLDYR", "QFNEVLSGADPTK" };
        private static readonly string[] PeptidesC = { "IPEGLYDSWANR", "FTDVAGSLEHQK", "LYSPNEQDGAFR", "WEVSLTGADNPK" };

        // The linked peptides (a protein N-terminus and a protein C-terminus, where trypsin leaves the
        // linked K uncleaved) and the index of the linked K in each.
        private static readonly (string, int, string, int)[] Pairs =
        {
            ("MKELTGAVPDLFR", 1, "QFNEVLSGADPTKGG", 12),
            ("MKAYVEGLTPFDSK", 1, "QFNEVLSGADPTKGG", 12)
        };

        private static string Protein(string[] peptides) => "MK" + string.Concat(peptides) + "GG";

        private static readonly Dictionary<char, double> Residues = new Dictionary<char, double>
        {
            {'G', 57.02146}, {'A', 71.03711}, {'S', 87.03203}, {'P', 97.05276}, {'V', 99.06841}, {'T', 101.04768},
            {'L', 113.08406}, {'I', 113.08406}, {'N', 114.04293}, {'D', 115.02694}, {'Q', 128.05858}, {'K', 128.09496},
            {'E', 129.04259}, {'H', 137.05891}, {'F', 147.06841}, {'R', 156.10111}, {'Y', 163.06333}, {'W', 186.07931},
            {'M', 131.04049}
        };
        private const double Proton = 1.007276, Water = 18.010565, Neutron = 1.003355, Linker = 138.06808; // C8H10O2

        private static double Mass(string seq) => seq.Sum(c => Residues[c]) + Water;

        // b and y ions of one peptide, singly charged; in a linked pair those holding the linked K carry
        // the other peptide and the linker, and all come doubly charged too.
        private static IEnumerable<(double, double)> Fragments(string seq, int link, double linked)
        {
            for (int n = 1; n < seq.Length; n++)
            {
                double b = seq.Take(n).Sum(c => Residues[c]) + (n > link ? linked : 0);
                double y = seq.Skip(n).Sum(c => Residues[c]) + Water + (n > link ? 0 : linked);
                foreach (var (m, intensity) in new[] { (b, 3e4 + 1e3 * n), (y, 8e4 + 2e3 * n) })
                {
                    if (m < 1900) yield return (m + Proton, intensity);
                    if (linked > 0) yield return ((m + 2 * Proton) / 2, intensity);
                }
            }
        }

        private static string F(double x) => WorkflowRunTests.F(x);

        private static string Ms2(int scan, double rt, double mz, IEnumerable<(double, double)> peaks)
        {
            var sorted = peaks.OrderBy(p => p.Item1).ToArray();
            return "scan=" + scan + "\trt=" + F(rt) + "\torder=Ms2\tpolarity=Positive\tanalyzer=MassAnalyzerFTMS\tdata=Centroid\tprecursors=" +
                F(mz) + "\tactivations=HigherEnergyCollisionalDissociation\tenergies=28\ttrailer=Monoisotopic M/Z:=" + F(mz) +
                "|MS2 Isolation Width:=1.4\tmasses=" + string.Join(",", sorted.Select(p => F(p.Item1))) + "\tintensities=" +
                string.Join(",", sorted.Select(p => F(p.Item2)));
        }

        // Each precursor (mass, charge, fragments) elutes at its own time as an isotope envelope in
        // profile MS1 scans, with two MS/MS scans near its apex, the second with every other fragment;
        // every cycle has a noise MS/MS scan with a few fragments of a decoy peptide.
        private void WriteRawFile(string path)
        {
            var precursors = PeptidesA.Concat(PeptidesB).Select(p => (Mass(p), 2, Fragments(p, p.Length, 0).ToArray()))
                .Concat(Pairs.Select(x => (Mass(x.Item1) + Mass(x.Item3) + Linker, 3,
                    Fragments(x.Item1, x.Item2, Mass(x.Item3) + Linker).Concat(Fragments(x.Item3, x.Item4, Mass(x.Item1) + Linker)).ToArray()))).ToArray();
            string[] decoys = new[] { PeptidesA, PeptidesB, PeptidesC }.SelectMany(p => System.Text.RegularExpressions.Regex
                .Split(new string(Protein(p).Reverse().ToArray()), "(?<=[KR])(?!P)").Where(x => x.Length >= 7)).ToArray();
            var lines = new List<string>();
            var random = new Random(7);
            var ms2Done = new HashSet<int>();
            int scan = 1;
            const double width = 0.4, cycle = 0.15, spacing = 2.5;
            for (double rt = 0.5; rt < 1.5 + spacing * precursors.Length; rt += cycle)
            {
                var peaks = new List<(double, double)>();
                for (int i = 0; i < precursors.Length; i++)
                {
                    var (mass, charge, _) = precursors[i];
                    double elution = Math.Exp(-0.5 * Math.Pow((rt - 1 - spacing * i) / width, 2));
                    if (elution < 0.01) continue;
                    double lambda = 0.000555 * mass;
                    for (int k = 0; k < 8; k++)
                    {
                        double isotope = Math.Exp(-lambda) * Math.Pow(lambda, k) / Enumerable.Range(1, k).Aggregate(1, (a, b) => a * b);
                        for (int j = -6; j <= 6; j++)
                            peaks.Add(((mass + k * Neutron) / charge + Proton + j * 0.0015, 1e7 * elution * isotope * Math.Exp(-0.5 * Math.Pow(j / 2.0, 2))));
                    }
                }
                peaks.Sort();
                lines.Add("scan=" + scan++ + "\trt=" + F(rt) + "\torder=Ms\tpolarity=Positive\tanalyzer=MassAnalyzerFTMS\tdata=Profile\tmasses=" +
                    string.Join(",", peaks.Select(p => F(p.Item1))) + "\tintensities=" + string.Join(",", peaks.Select(p => F(p.Item2))));
                string decoy = decoys[scan % decoys.Length];
                lines.Add(Ms2(scan++, rt + 0.001, Mass(decoy) / 2 + Proton, Enumerable.Range(0, 40)
                    .Select(x => (100 + 1400 * random.NextDouble(), 1e4 * (1 + random.NextDouble())))
                    .Concat(Fragments(decoy, decoy.Length, 0).Where((f, x) => x % 5 == 1).Select(f => (f.Item1, 1e4 * (1 + random.NextDouble())))).ToArray()));
                for (int i = 0; i < precursors.Length; i++)
                {
                    if (rt < 1 + spacing * i - cycle || !ms2Done.Add(i)) continue;
                    var (mass, charge, fragments) = precursors[i];
                    lines.Add(Ms2(scan++, rt + 0.002, mass / charge + Proton, fragments));
                    lines.Add(Ms2(scan++, rt + 0.004, mass / charge + Proton, fragments.Where((f, x) => x % 2 == 1)));
                }
            }
            File.WriteAllLines(path, lines);
        }

        // The template of --create, naming the raw file and the FASTA file, with the cross-link
        // settings the desktop program starts from.
        private string WriteParameterFile()
        {
            string fasta = Path.Combine(dir, "proteins.fasta");
            File.WriteAllLines(fasta, new[]
            {
                ">sp|PROTA|PROTA_TEST Protein A", Protein(PeptidesA),
                ">sp|PROTB|PROTB_TEST Protein B", Protein(PeptidesB),
                ">sp|PROTC|PROTC_TEST Protein C", Protein(PeptidesC)
            });
            WriteRawFile(Path.Combine(dir, "run1.raw"));
            string path = Path.Combine(dir, "mqpar.xml");
            Assert.Equal(0, ProgramRunner.Run("DorleRaCmd.exe", "--create \"" + path + "\"", out string output));
            XDocument doc = XDocument.Load(path);
            XElement root = doc.Root;
            void SetList(string name, string tag, string value) => root.Element(name).ReplaceNodes(new XElement(tag, value));
            SetList("filePaths", "string", Path.Combine(dir, "run1.raw"));
            SetList("experiments", "string", "e1");
            SetList("fractions", "short", "32767");
            SetList("ptms", "boolean", "False");
            SetList("paramGroupIndices", "int", "0");
            SetList("referenceChannel", "string", "");
            root.Element("numThreads").Value = "2";
            // Each search first tabulates its score function up to the top peaks kept per 100 Da;
            // six keep the run short, and no linear second peptides are searched.
            foreach (XElement topx in root.Descendants("topx")) topx.Value = "6";
            root.Element("secondPeptide").Value = "False";
            WorkflowRunTests.SetFasta(root, fasta);
            XElement group = root.Element("parameterGroups").Element("parameterGroup");
            foreach (var (name, value) in new[] { ("crossLinkingType", "1"), ("crossLinker", "DSS"), ("crosslinkMaxMonoUnsaturated", "1"),
                ("crosslinkMaxMonoSaturated", "1"), ("crosslinkMaxDiUnsaturated", "2"), ("crosslinkMaxDiSaturated", "2"), ("minMatchXl", "2") })
                group.Element(name).Value = value;
            doc.Save(path);
            return path;
        }

        [Fact]
        public void NoncleavableRunListsTheLinkedPairsInTheCrosslinkTable()
        {
            string mqpar = WriteParameterFile();
            WorkflowRunTests.RunOnThreads(mqpar);
            string[] lines = File.ReadAllLines(Path.Combine(dir, "combined", "txt", "crosslinkMsms.txt"));
            string[] header = lines[0].Split('\t');
            var rows = lines.Skip(1).Select(l => header.Zip(l.Split('\t'), (h, v) => (h, v)).ToDictionary(x => x.h, x => x.v)).ToArray();
            // Alpha is the longer peptide of a pair.
            Assert.Contains(rows, r => r["Sequence1"] == Pairs[0].Item3 && r["Sequence2"] == Pairs[0].Item1 && r["Proteins1"] == "PROTB" &&
                r["Proteins2"] == "PROTA" && r["Crosslink Product Type"] == "InterProXL" && r["Decoy"] == "forward" && r["Search Mode"] == "Cross");
            Assert.Contains(rows, r => r["Sequence1"] == Pairs[1].Item3 && r["Sequence2"] == Pairs[1].Item1 && r["Crosslink Product Type"] == "IntraProXL");
            Assert.All(rows.Where(r => r["Sequence2"] != "-"), r => Assert.True(r["Annotation"].Contains("alpha-y") && r["Annotation"].Contains("beta-")));
        }

        [Fact]
        public void SeparateFdrPassesRunOverARunOfLinkedPairsOnly()
        {
            string mqpar = WriteParameterFile();
            WorkflowRunTests.RunOnThreads(mqpar);
            string combined = Path.Combine(dir, "combined");
            int Count() => new Run(Path.Combine(dir, "run1.raw")).GetPosLayer().GetIdentificationsCross(QueryType.Multiplet).Count;
            // The split-spectrum pass, with limits for every type, over a run without split-spectrum hits.
            for (int type = 0; type < 3; type++) File.WriteAllLines(Path.Combine(combined, "pepLimitCross" + type), new[] { "0.01", "10", "1", "0", "0", "1" });
            int n = Count();
            AndromedaEnhancementCrossSeparateFDR.FdrThresholdingSpCross(mqpar, 1, combined);
            Assert.True(n > 0);
            Assert.Equal(n, Count());
            // The cross-link pass over hits that are all linked pairs, so with none of the linear type.
            AndromedaEnhancementCrossSeparateFDR.FdrThresholdingCross(mqpar, 1, combined);
        }
    }
}
