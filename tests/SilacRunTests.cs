/*
 * Builds a SILAC doublet dataset, runs the whole peptide workflow on it in this process, and
 * checks the heavy-to-light ratio of each protein. WriteParameterFile writes a FASTA file of two
 * proteins and one raw file through WriteRawFile. It then edits the template from
 * WorkflowRunTests.CreateParameterFile to two label states, with Arg10 and Lys8 on the heavy one.
 * WriteRawFile puts the light and heavy envelopes of every peptide, and the decoy envelopes, on
 * one retention-time axis. It then writes MS1, noise MS/MS and peptide MS/MS lines cycle by cycle.
 * Each test instance owns a fresh temporary folder, created in the constructor and deleted with
 * all its contents in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    // A whole SILAC doublet run (light, and heavy Arg10 and Lys8) through the command line's entry, on
    // threads, of one Thermo raw file in the stand-in's text layout and a FASTA file of two proteins.
    public class SilacRunTests : IDisposable
    {
        /// <summary>
        /// xUnit makes one instance per test, so the GUID suffix gives each test its own inputs and
        /// its own combined output folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "SilacRunTests_" + Guid.NewGuid().ToString("N"));

        public SilacRunTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // Recursive, so the combined/txt tables written by the run go with the inputs.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Every peptide ends in R or K and holds no other K or R, so a tryptic digest of the
        /// protein gives them back unchanged.
        /// </summary>
        private static readonly string[] PeptidesA = { "ELTGAVPDLFR", "SAEGYLQTNVK", "TPHEIWDLGAR", "GLSDYNAVEPK" };
        private static readonly string[] PeptidesB = { "AYVEGLTPFDSK", "NLQEPSWGAVIR", "DTAFLGNYEVK", "HGSPEAVTLDYR" };

        /// <summary>
        /// Framed by MK and GG, two-residue ends that fall outside a 7-to-25 residue length range.
        /// </summary>
        private static string Protein(string[] peptides) => "MK" + string.Concat(peptides) + "GG";

        /// <summary>
        /// Shared with WorkflowRunTests, so both tests compute peptide, fragment and envelope
        /// masses from the same tables.
        /// </summary>
        private static readonly Dictionary<char, double> Residues = WorkflowRunTests.Residues;
        /// <summary>
        /// Mass shifts added once per K (Lys8) or R (Arg10) in a heavy peptide.
        /// </summary>
        private const double Proton = WorkflowRunTests.Proton, Water = WorkflowRunTests.Water, Neutron = WorkflowRunTests.Neutron,
            Lys8 = 8.014199, Arg10 = 10.008269;

        /// <summary>
        /// Singly charged b and y ions for every cleavage n = 1 … length-1; an 11-residue peptide
        /// such as ELTGAVPDLFR gives 10 b and 10 y, 20 peaks.
        /// </summary>
        private static List<(double, double)> Fragments(string seq)
        {
            var fragments = new List<(double, double)>();
            for (int n = 1; n < seq.Length; n++)
            {
                // b ion: the first n residues plus a proton, intensity 3e4 + 1e3·n.
                fragments.Add((seq.Take(n).Sum(c => Residues[c]) + Proton, 3e4 + 1e3 * n));
                // y ion: the last n residues plus water and a proton, at a higher intensity of 8e4
                // + 2e3·n.
                fragments.Add((seq.Skip(seq.Length - n).Sum(c => Residues[c]) + Water + Proton, 8e4 + 2e3 * n));
            }
            // Tuples compare by their first item first, so the peaks end up in ascending m/z.
            fragments.Sort();
            return fragments;
        }

        // The tryptic peptides of the reversed proteins.
        private static readonly string[] NoisePeptides = new[] { PeptidesA, PeptidesB }
            .SelectMany(p => System.Text.RegularExpressions.Regex.Split(new string(Protein(p).Reverse().ToArray()), "(?<=[KR])(?!P)"))
            .Where(p => p.Length >= 7 && p.Length <= 25).ToArray();

        /// <summary>
        /// Up to five decimals in the invariant culture, so the file does not depend on the
        /// machine's locale.
        /// </summary>
        private static string F(double x) => WorkflowRunTests.F(x);

        // Every peptide elutes as a doubly charged light envelope with its heavy partner at half the
        // intensity, and one MS/MS scan at its apex holds the b and y ions of the light form. Each cycle
        // has a noise spectrum too, with a few fragments of a decoy peptide whose light envelope (without
        // partner) elutes then: its random hits give the score distribution of the error probabilities.
        private static void WriteRawFile(string path, string[] peptides)
        {
            var lines = new List<string>();
            int scan = 1;
            // width is the Gaussian sigma of an elution peak in minutes, cycle the time between
            // MS1 scans, spacing the time between peptide apices.
            const double width = 0.5, cycle = 0.18, spacing = 4;
            // With the 8 peptides given here, end = 4·8 + 1.5 = 33.5 min, 4.5 min past the last
            // apex at 29. decoySpacing splits the run into one equal time slot per noise peptide.
            double end = spacing * peptides.Length + 1.5, decoySpacing = end / NoisePeptides.Length;
            // mass is the neutral monoisotopic mass, scale the relative intensity, apex the
            // retention time of the top, width the sigma.
            var envelopes = new List<(double mass, double scale, double apex, double width)>();
            for (int i = 0; i < peptides.Length; i++)
            {
                double light = peptides[i].Sum(c => Residues[c]) + Water;
                // The heavy form adds 8.014199 per K and 10.008269 per R. ELTGAVPDLFR has one R,
                // so its doubly charged heavy envelope lies 5.004 m/z above the light one.
                double heavy = light + peptides[i].Count(c => c == 'K') * Lys8 + peptides[i].Count(c => c == 'R') * Arg10;
                // Light and heavy share one apex and one width, so they coelute. Scales 1 and 0.5
                // make the H/L ratio that the test expects to be 0.5.
                envelopes.Add((light, 1, 1 + spacing * i, width));
                envelopes.Add((heavy, 0.5, 1 + spacing * i, width));
            }
            for (int i = 0; i < NoisePeptides.Length; i++)
            {
                // Each decoy peaks in the middle of its own slot with sigma half the slot, at 0.2
                // scale and without a heavy partner.
                envelopes.Add((NoisePeptides[i].Sum(c => Residues[c]) + Water, 0.2, decoySpacing * (i + 0.5), decoySpacing / 2));
            }
            // Records which peptides already have their MS/MS scan, so each gets exactly one.
            var ms2Done = new HashSet<int>();
            // Fixed seed: the noise peaks, and so the file, are the same on every run.
            var random = new Random(7);
            for (double rt = 0.5; rt < end; rt += cycle)
            {
                var masses = new List<double>();
                var intensities = new List<double>();
                foreach ((double mass, double scale, double apex, double w) in envelopes)
                {
                    // Gaussian elution factor of this envelope at the current retention time.
                    double elution = Math.Exp(-0.5 * Math.Pow((rt - apex) / w, 2));
                    // A factor below 0.01 means more than about 3 sigma from the apex, so the
                    // envelope adds no peaks to this scan.
                    if (elution < 0.01) continue;
                    // Poisson parameter of the isotope distribution, growing with mass: 1200 Da
                    // gives λ ≈ 0.666.
                    double lambda = 0.000555 * mass;
                    for (int k = 0; k < 5; k++)
                    {
                        // Doubly charged m/z of isotope k, (M + k·Neutron)/2 + Proton.
                        double mz = (mass + k * Neutron) / 2 + Proton;
                        // Poisson probability e^-λ·λ^k/k!. The factorial is the product over 1..k,
                        // and the empty range at k = 0 leaves the seed 1.
                        double isotope = Math.Exp(-lambda) * Math.Pow(lambda, k) / Enumerable.Range(1, k).Aggregate(1, (a, b) => a * b);
                        // 13 profile points 0.0015 m/z apart, ±0.009 around the centre, shaped by
                        // a Gaussian of sigma 0.003, so the outermost points sit at 3 sigma.
                        for (int j = -6; j <= 6; j++)
                        {
                            masses.Add(mz + j * 0.0015);
                            intensities.Add(1e7 * scale * elution * isotope * Math.Exp(-0.5 * Math.Pow(j * 0.0015 / 0.003, 2)));
                        }
                    }
                }
                // Envelopes are appended one after another and overlap in m/z, so the points are
                // sorted by index order to write the masses in ascending order.
                var order = Enumerable.Range(0, masses.Count).OrderBy(x => masses[x]).ToArray();
                lines.Add("scan=" + scan++ + "\trt=" + F(rt) + "\torder=Ms\tpolarity=Positive\tanalyzer=MassAnalyzerFTMS\tdata=Profile\tmasses=" +
                    string.Join(",", order.Select(x => F(masses[x]))) + "\tintensities=" + string.Join(",", order.Select(x => F(intensities[x]))));
                // The last MS1 scan is left without noise spectrum, which would follow no envelope.
                if (rt + cycle >= end) break;
                // The decoy whose slot holds this time. If decoySpacing were 1.5, rt 4.1 would
                // give index 2, whose apex lies at 3.75.
                string decoy = NoisePeptides[(int) (rt / decoySpacing)];
                double decoyMz = (decoy.Sum(c => Residues[c]) + Water) / 2 + Proton;
                // 40 random m/z between 100 and 1500, plus every fifth fragment of the decoy
                // starting at index 1 (1, 6, 11, …). This gives weak random matches.
                var noise = Enumerable.Range(0, 40).Select(x => 100 + 1400 * random.NextDouble())
                    .Concat(Fragments(decoy).Where((f, x) => x % 5 == 1).Select(f => f.Item1)).OrderBy(x => x).ToArray();
                // The noise scan follows its MS1 scan 0.001 min later, with the decoy's doubly
                // charged m/z as precursor.
                lines.Add("scan=" + scan++ + "\trt=" + F(rt + 0.001) + "\torder=Ms2\tpolarity=Positive\tanalyzer=MassAnalyzerFTMS\tdata=Centroid\t" +
                    "precursors=" + F(decoyMz) + "\tactivations=HigherEnergyCollisionalDissociation\tenergies=28\ttrailer=Monoisotopic M/Z:=" + F(decoyMz) +
                    "|MS2 Isolation Width:=1.4\tmasses=" + string.Join(",", noise.Select(F)) + "\tintensities=" +
                    string.Join(",", noise.Select(x => F(1e4 * (1 + random.NextDouble())))));
                for (int i = 0; i < peptides.Length; i++)
                {
                    // HashSet.Add is false for a peptide seen before, so the scan is written in
                    // the first cycle whose time is within one cycle before the apex or later.
                    if (rt < 1 + spacing * i - cycle || !ms2Done.Add(i)) continue;
                    string seq = peptides[i];
                    double mz = (seq.Sum(c => Residues[c]) + Water) / 2 + Proton;
                    // Only the light form gets fragments; the heavy form is known only from its
                    // MS1 envelope.
                    var fragments = Fragments(seq);
                    // Placed 0.002 min after the MS1 scan, behind the noise scan.
                    lines.Add("scan=" + scan++ + "\trt=" + F(rt + 0.002) + "\torder=Ms2\tpolarity=Positive\tanalyzer=MassAnalyzerFTMS\t" +
                        "data=Centroid\tprecursors=" + F(mz) + "\tactivations=HigherEnergyCollisionalDissociation\tenergies=28\t" +
                        "trailer=Monoisotopic M/Z:=" + F(mz) + "|MS2 Isolation Width:=1.4\tmasses=" + string.Join(",", fragments.Select(f => F(f.Item1))) +
                        "\tintensities=" + string.Join(",", fragments.Select(f => F(f.Item2))));
                }
            }
            File.WriteAllLines(path, lines);
        }

        private string WriteParameterFile()
        {
            string fasta = Path.Combine(dir, "proteins.fasta");
            // UniProt-style headers, from which the parse rule set by SetFasta takes the accession
            // between the pipes, PROTA or PROTB.
            File.WriteAllLines(fasta, new[] { ">sp|PROTA|PROTA_TEST Protein A", Protein(PeptidesA), ">sp|PROTB|PROTB_TEST Protein B", Protein(PeptidesB) });
            // Both proteins' peptides in one raw file, apices 4 min apart.
            WriteRawFile(Path.Combine(dir, "run1.raw"), PeptidesA.Concat(PeptidesB).ToArray());
            string path = Path.Combine(dir, "mqpar.xml");
            XDocument doc = WorkflowRunTests.CreateParameterFile(path, Path.Combine(dir, "run1.raw"));
            XElement root = doc.Root;
            // Without contaminants, proteinGroups.txt lists only the two proteins in the FASTA
            // file.
            root.Element("includeContaminants").Value = "False";
            XElement group = root.Element("parameterGroups").Element("parameterGroup");
            // Two label states, light and heavy.
            group.Element("multiplicity").Value = "2";
            // One entry per label state: none for light, Arg10 and Lys8 together for heavy.
            group.Element("labelMods").ReplaceNodes(new XElement("string", ""), new XElement("string", "Arg10;Lys8"));
            WorkflowRunTests.SetFasta(root, fasta);
            doc.Save(path);
            return path;
        }

        [Fact]
        public void DoubletRunGivesTheProteinsTheirHeavyToLightRatio()
        {
            string mqpar = WriteParameterFile();
            // Runs the command-line entry in this process on threads.
            WorkflowRunTests.RunOnThreads(mqpar);
            string[] lines = File.ReadAllLines(Path.Combine(dir, "combined", "txt", "proteinGroups.txt"));
            string[] header = lines[0].Split('\t');
            // Keyed by Protein IDs. ToDictionary throws on a repeated key, so each protein must
            // sit in its own row.
            var ratios = lines.Skip(1).Select(l => l.Split('\t')).ToDictionary(
                f => f[Array.IndexOf(header, "Protein IDs")], f => double.Parse(f[Array.IndexOf(header, "Ratio H/L")], CultureInfo.InvariantCulture));
            // The 0.5 heavy-to-light scale of every envelope, within ±0.02.
            Assert.InRange(ratios["PROTA"], 0.48, 0.52);
            Assert.InRange(ratios["PROTB"], 0.48, 0.52);
        }
    }
}
