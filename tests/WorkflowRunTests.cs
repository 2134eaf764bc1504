using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    // A whole peptide run of DorleRaCmd on two Thermo raw files (in the stand-in's text layout) and a
    // FASTA file of three proteins, of which the raw files hold the peptides of two.
    public class WorkflowRunTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "WorkflowRunTests_" + Guid.NewGuid().ToString("N"));

        public WorkflowRunTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // Tryptic peptides without C and M, so that no modification is needed to explain them.
        internal static readonly string[] PeptidesA = { "ELTGAVPDLFR", "SAEGYLQTNVK", "TPHEIWDLGAR", "GLSDYNAVEPK", "VFQELANSGTPDR" };
        internal static readonly string[] PeptidesB = { "AYVEGLTPFDSK", "NLQEPSWGAVIR", "DTAFLGNYEVK", "HGSPEAVTLDYR", "QFNEVLSGADPTK" };
        internal static readonly string[] PeptidesC = { "IPEGLYDSWANR", "FTDVAGSLEHQK", "LYSPNEQDGAFR", "WEVSLTGADNPK" };

        internal static string Protein(string[] peptides) => "MK" + string.Concat(peptides) + "GG";

        internal static readonly Dictionary<char, double> Residues = new Dictionary<char, double>
        {
            {'G', 57.02146}, {'A', 71.03711}, {'S', 87.03203}, {'P', 97.05276}, {'V', 99.06841}, {'T', 101.04768},
            {'L', 113.08406}, {'I', 113.08406}, {'N', 114.04293}, {'D', 115.02694}, {'Q', 128.05858}, {'K', 128.09496},
            {'E', 129.04259}, {'H', 137.05891}, {'F', 147.06841}, {'R', 156.10111}, {'Y', 163.06333}, {'W', 186.07931}
        };
        internal const double Proton = 1.007276, Water = 18.010565, Neutron = 1.003355;

        // b and y ions, singly charged, with their intensities; y ions the higher.
        internal static List<(double, double)> Fragments(string seq)
        {
            var fragments = new List<(double, double)>();
            for (int n = 1; n < seq.Length; n++)
            {
                fragments.Add((seq.Take(n).Sum(c => Residues[c]) + Proton, 3e4 + 1e3 * n));
                fragments.Add((seq.Skip(seq.Length - n).Sum(c => Residues[c]) + Water + Proton, 8e4 + 2e3 * n));
            }
            fragments.Sort();
            return fragments;
        }

        // Tryptic peptides of 7 to 25 residues.
        private static IEnumerable<string> Digest(string protein) =>
            System.Text.RegularExpressions.Regex.Split(protein, "(?<=[KR])(?!P)").Where(p => p.Length >= 7 && p.Length <= 25);

        // The decoy peptides (of the reversed proteins) and those of the third protein.
        internal static readonly string[] NoisePeptides = new[] { PeptidesA, PeptidesB, PeptidesC }
            .SelectMany(p => Digest(new string(Protein(p).Reverse().ToArray()))).Concat(PeptidesC).ToArray();

        internal static string F(double x) => x.ToString("0.#####", CultureInfo.InvariantCulture);

        // One raw file: every peptide elutes at its own time as a doubly charged isotope envelope in
        // profile MS1 scans, and two MS/MS scans near its apex hold its b and y ions, except for the
        // peptide noMs2, which matching between runs must find.
        internal static void WriteRawFile(string path, string[] peptides, double scale, double start, double spacing, int noMs2)
        {
            var lines = new List<string>();
            int scan = 1;
            const double width = 0.5, cycle = 0.18;
            double end = start + spacing * peptides.Length;
            var ms2Done = new HashSet<int>();
            var random = new Random(7);
            for (double rt = 0.5; rt < end + 0.5; rt += cycle)
            {
                var masses = new List<double>();
                var intensities = new List<double>();
                for (int i = 0; i < peptides.Length; i++)
                {
                    double apex = start + spacing * i;
                    double elution = Math.Exp(-0.5 * Math.Pow((rt - apex) / width, 2));
                    if (elution < 0.01) continue;
                    double mass = peptides[i].Sum(c => Residues[c]) + Water;
                    double lambda = 0.000555 * mass;
                    for (int k = 0; k < 5; k++)
                    {
                        double mz = (mass + k * Neutron) / 2 + Proton;
                        double isotope = Math.Exp(-lambda) * Math.Pow(lambda, k) / Enumerable.Range(1, k).Aggregate(1, (a, b) => a * b);
                        for (int j = -6; j <= 6; j++)
                        {
                            masses.Add(mz + j * 0.0015);
                            intensities.Add(1e7 * scale * elution * isotope * Math.Exp(-0.5 * Math.Pow(j * 0.0015 / 0.003, 2)));
                        }
                    }
                }
                var order = Enumerable.Range(0, masses.Count).OrderBy(x => masses[x]).ToArray();
                lines.Add("scan=" + scan++ + "\trt=" + F(rt) + "\torder=Ms\tpolarity=Positive\tanalyzer=MassAnalyzerFTMS\tdata=Profile\tmasses=" +
                    string.Join(",", order.Select(x => F(masses[x]))) + "\tintensities=" + string.Join(",", order.Select(x => F(intensities[x]))));
                // A spectrum of noise with a few fragments of a decoy peptide or of a peptide of the
                // third protein: these random hits give the score distribution that the posterior
                // error probabilities are estimated from, and fall below the FDR threshold.
                string decoy = NoisePeptides[scan % NoisePeptides.Length];
                double decoyMz = (decoy.Sum(c => Residues[c]) + Water) / 2 + Proton;
                var noise = Enumerable.Range(0, 40).Select(x => 100 + 1400 * random.NextDouble())
                    .Concat(Fragments(decoy).Where((f, x) => x % 5 == 1).Select(f => f.Item1)).OrderBy(x => x).ToArray();
                lines.Add("scan=" + scan++ + "\trt=" + F(rt + 0.001) + "\torder=Ms2\tpolarity=Positive\tanalyzer=MassAnalyzerFTMS\tdata=Centroid\t" +
                    "precursors=" + F(decoyMz) + "\tactivations=HigherEnergyCollisionalDissociation\tenergies=28\ttrailer=Monoisotopic M/Z:=" + F(decoyMz) +
                    "|MS2 Isolation Width:=1.4\tmasses=" + string.Join(",", noise.Select(F)) + "\tintensities=" +
                    string.Join(",", noise.Select(x => F(1e4 * (1 + random.NextDouble())))));
                for (int i = 0; i < peptides.Length; i++)
                {
                    double apex = start + spacing * i;
                    if (rt < apex - cycle || ms2Done.Contains(i) || i == noMs2) continue;
                    ms2Done.Add(i);
                    string seq = peptides[i];
                    double mz = (seq.Sum(c => Residues[c]) + Water) / 2 + Proton;
                    var fragments = Fragments(seq);
                    for (int repeat = 0; repeat < 2; repeat++)
                    {
                        lines.Add("scan=" + scan++ + "\trt=" + F(rt + 0.002 * (repeat + 1)) + "\torder=Ms2\tpolarity=Positive\tanalyzer=MassAnalyzerFTMS\t" +
                            "data=Centroid\tprecursors=" + F(mz) + "\tactivations=HigherEnergyCollisionalDissociation\tenergies=28\t" +
                            "trailer=Monoisotopic M/Z:=" + F(mz) + "|MS2 Isolation Width:=1.4\tmasses=" + string.Join(",", fragments.Select(f => F(f.Item1))) +
                            "\tintensities=" + string.Join(",", fragments.Select(f => F(f.Item2 * scale))));
                    }
                }
            }
            File.WriteAllLines(path, lines);
        }

        // The template of --create, edited to name the raw files and the FASTA file, as a user does.
        private string WriteParameterFile()
        {
            string fasta = Path.Combine(dir, "proteins.fasta");
            File.WriteAllLines(fasta, new[]
            {
                ">sp|PROTA|PROTA_TEST Protein A", Protein(PeptidesA),
                ">sp|PROTB|PROTB_TEST Protein B", Protein(PeptidesB),
                ">sp|PROTC|PROTC_TEST Protein C", Protein(PeptidesC)
            });
            var all = PeptidesA.Concat(PeptidesB).ToArray();
            // The second run elutes later and later, so that the retention times must be aligned.
            WriteRawFile(Path.Combine(dir, "run1.raw"), all, 1, 1, 6, -1);
            WriteRawFile(Path.Combine(dir, "run2.raw"), all, 0.7, 1.1, 6.3, 3);
            string path = Path.Combine(dir, "mqpar.xml");
            XDocument doc = CreateParameterFile(path, Path.Combine(dir, "run1.raw"), Path.Combine(dir, "run2.raw"));
            XElement root = doc.Root;
            // Matching between runs with the windows the desktop program gives it, and iBAQ.
            root.Element("matchBetweenRuns").Value = "True";
            root.Element("matchingTimeWindow").Value = "0.7";
            root.Element("alignmentTimeWindow").Value = "20";
            root.Element("ibaq").Value = "True";
            SetFasta(root, fasta);
            doc.Save(path);
            return path;
        }

        // The template of --create, naming the raw files, each its own experiment e1, e2, … in
        // parameter group 0, run on two threads.
        internal static XDocument CreateParameterFile(string path, params string[] rawFiles)
        {
            Assert.Equal(0, ProgramRunner.Run("DorleRaCmd.exe", "--create \"" + path + "\"", out _));
            XDocument doc = XDocument.Load(path);
            void SetList(string name, string tag, Func<int, string> value) =>
                doc.Root.Element(name).ReplaceNodes(rawFiles.Select((f, i) => new XElement(tag, value(i))));
            SetList("filePaths", "string", i => rawFiles[i]);
            SetList("experiments", "string", i => "e" + (i + 1));
            SetList("fractions", "short", i => "32767");
            SetList("ptms", "boolean", i => "False");
            SetList("paramGroupIndices", "int", i => "0");
            SetList("referenceChannel", "string", i => "");
            doc.Root.Element("numThreads").Value = "2";
            return doc;
        }

        // The FASTA file, with the parse rules of its UniProt-style headers.
        internal static void SetFasta(XElement root, string fasta)
        {
            root.Element("fastaFiles").ReplaceNodes(new XElement("FastaFileInfo",
                new XElement("fastaFilePath", fasta), new XElement("identifierParseRule", ">.*\\|(.*)\\|"),
                new XElement("descriptionParseRule", ">(.*)"), new XElement("taxonomyParseRule"), new XElement("variationParseRule"),
                new XElement("modificationParseRule"), new XElement("taxonomyId")));
        }

        // A whole run of the command-line start, in this process on threads.
        internal static void RunOnThreads(string mqpar)
        {
            Utils.BuildType.calculationType = BaseLibS.Util.CalculationType.Thread;
            try
            {
                Assert.Equal(0, DorleRaLibS.Base.CommandLine.Run(new[] { mqpar }, new DorleRaLibS.Domains.Peptides.Basic.WorkflowModel()));
            }
            finally
            {
                Utils.BuildType.calculationType = BaseLibS.Util.CalculationType.ExternalProcess;
            }
        }

        internal static string[] Column(string table, string name)
        {
            string[] lines = File.ReadAllLines(table);
            int col = Array.IndexOf(lines[0].Split('\t'), name);
            Assert.True(col >= 0, name + " in " + table);
            return lines.Skip(1).Select(l => l.Split('\t')[col]).ToArray();
        }

        private void AssertTables()
        {
            string txt = Path.Combine(dir, "combined", "txt");
            var peptides = Column(Path.Combine(txt, "peptides.txt"), "Sequence");
            Assert.Contains(PeptidesA[0], peptides);
            Assert.Contains(PeptidesB[0], peptides);
            Assert.DoesNotContain(PeptidesC[0], peptides);
            var evidence = Column(Path.Combine(txt, "evidence.txt"), "Sequence");
            Assert.Contains(PeptidesA[1], evidence);
            Assert.NotEmpty(Column(Path.Combine(txt, "msms.txt"), "Sequence"));
            var proteins = string.Join(";", Column(Path.Combine(txt, "proteinGroups.txt"), "Protein IDs"));
            Assert.Contains("PROTA", proteins);
            Assert.Contains("PROTB", proteins);
            Assert.DoesNotContain("PROTC", proteins);
            // The peptide without MS/MS in run2 is matched there from run1.
            var types = Column(Path.Combine(txt, "evidence.txt"), "Type");
            var files = Column(Path.Combine(txt, "evidence.txt"), "Raw file");
            Assert.Contains(Enumerable.Range(0, evidence.Length), i => evidence[i] == PeptidesA[3] && files[i] == "run2" && types[i] == "MULTI-MATCH");
            // iBAQ: the intensity over the five tryptic peptides of each protein.
            string groups = Path.Combine(txt, "proteinGroups.txt");
            double intensity = double.Parse(Column(groups, "Intensity")[0], CultureInfo.InvariantCulture);
            Assert.InRange(double.Parse(Column(groups, "iBAQ")[0], CultureInfo.InvariantCulture), intensity / 5 * 0.999, intensity / 5 * 1.001);
        }

        [Fact]
        public void RunOnThreadsAndAsTaskProcessesWritesTheTablesOfTheMeasuredProteins()
        {
            string mqpar = WriteParameterFile();
            RunOnThreads(mqpar);
            AssertTables();

            Directory.Delete(Path.Combine(dir, "combined"), true);
            Assert.Equal(0, ProgramRunner.Run("DorleRaCmd.exe", "\"" + mqpar + "\"", out string output));
            AssertTables();
        }
    }
}
