/*
 * Builds two raw files of the same peptides, a FASTA with three proteins and a parameter file from
 * the shared template, then runs the whole workflow on threads. The first test checks that only
 * run1 has MS/MS identifications, that run2 gets every peptide by matching, and that run2's
 * protein intensities are half of run1's. The second test swaps the fraction order, so the
 * quantification-only run is run1.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    // A whole run of DorleRaCmd on threads of two Thermo raw files (in the stand-in's text layout): run1
    // in a Standard parameter group, run2 in a "Quantification only" group. run2 holds the MS/MS of its
    // peptides too, but it is not searched: its peptides are quantified by matching between runs.
    public class QuantificationOnlyRunTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "QuantificationOnlyRunTests_" + Guid.NewGuid().ToString("N"));

        public QuantificationOnlyRunTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Only the peptides of proteins A and B go into the raw files. Protein C therefore has
        /// nothing to identify, and proteinGroups is expected to hold two groups.
        /// </summary>
        private static readonly string[] Peptides = WorkflowRunTests.PeptidesA.Concat(WorkflowRunTests.PeptidesB).ToArray();

        private string WriteParameterFile(bool fractionated = false)
        {
            string fasta = Path.Combine(dir, "proteins.fasta");
            File.WriteAllLines(fasta, new[]
            {
                ">sp|PROTA|PROTA_TEST Protein A", WorkflowRunTests.Protein(WorkflowRunTests.PeptidesA),
                ">sp|PROTB|PROTB_TEST Protein B", WorkflowRunTests.Protein(WorkflowRunTests.PeptidesB),
                ">sp|PROTC|PROTC_TEST Protein C", WorkflowRunTests.Protein(WorkflowRunTests.PeptidesC)
            });
            WorkflowRunTests.WriteRawFile(Path.Combine(dir, "run1.raw"), Peptides, 1, 1, 6, -1);
            // The 0.5 here against 1 for run1 is the factor the first test expects back as the
            // intensity ratio.
            WorkflowRunTests.WriteRawFile(Path.Combine(dir, "run2.raw"), Peptides, 0.5, 1.1, 6.3, -1);
            string path = Path.Combine(dir, "mqpar.xml");
            XDocument doc = WorkflowRunTests.CreateParameterFile(path, Path.Combine(dir, "run1.raw"), Path.Combine(dir, "run2.raw"));
            XElement root = doc.Root;
            // Index 1 is the quantification-only group added below. It goes to run2 normally and
            // to run1 in the fractionated case.
            root.Element("paramGroupIndices").Elements().ElementAt(fractionated ? 0 : 1).Value = "1";
            if (fractionated)
            {
                // run1, quantification only, is fraction 2 and run2 fraction 1, so the runs are
                // matched in the order run2, run1.
                root.Element("fractions").Elements().First().Value = "2";
                root.Element("fractions").Elements().Last().Value = "1";
            }
            root.Element("includeContaminants").Value = "False";
            // Matching between runs is the only way the quantification-only run can get evidence.
            root.Element("matchBetweenRuns").Value = "True";
            root.Element("matchingTimeWindow").Value = "0.7";
            root.Element("alignmentTimeWindow").Value = "20";
            XElement groups = root.Element("parameterGroups");
            // The XElement copy constructor clones the first group, so the new group differs from
            // the standard one only in its run type.
            XElement quantOnly = new XElement(groups.Element("parameterGroup"));
            quantOnly.Element("lcmsRunType").Value = "Quantification only";
            groups.Add(quantOnly);
            WorkflowRunTests.SetFasta(root, fasta);
            doc.Save(path);
            return path;
        }

        [Fact]
        public void QuantificationOnlyRunIsNotSearchedAndGetsItsPeptidesByMatching()
        {
            string mqpar = WriteParameterFile();
            WorkflowRunTests.RunOnThreads(mqpar);
            string txt = Path.Combine(dir, "combined", "txt");
            // Every MS/MS row belongs to run1, which shows run2 was not searched even though it
            // holds MS/MS scans.
            Assert.All(WorkflowRunTests.Column(Path.Combine(txt, "msms.txt"), "Raw file"), file => Assert.Equal("run1", file));
            string evidence = Path.Combine(txt, "evidence.txt");
            var sequences = WorkflowRunTests.Column(evidence, "Sequence");
            var files = WorkflowRunTests.Column(evidence, "Raw file");
            var types = WorkflowRunTests.Column(evidence, "Type");
            var run2 = Enumerable.Range(0, files.Length).Where(i => files[i] == "run2").ToArray();
            // Both sides are sorted, so the order of evidence rows does not matter, and a missing
            // or repeated peptide would make the sequences differ.
            Assert.Equal(Peptides.OrderBy(s => s), run2.Select(i => sequences[i]).OrderBy(s => s));
            // StartsWith accepts any type that begins with MULTI-MATCH.
            Assert.All(run2, i => Assert.StartsWith("MULTI-MATCH", types[i]));
            string groups = Path.Combine(txt, "proteinGroups.txt");
            var e1 = WorkflowRunTests.Column(groups, "Intensity e1").Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            var e2 = WorkflowRunTests.Column(groups, "Intensity e2").Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            Assert.Equal(2, e1.Length);
            // The range 0.45 to 0.55 is ±10 percent around the expected 0.5.
            Assert.All(Enumerable.Range(0, 2), i => Assert.InRange(e2[i] / e1[i], 0.45, 0.55));
        }

        [Fact]
        public void QuantificationOnlyRunOfTheHigherFractionGetsItsPeptidesByMatching()
        {
            // With fractions swapped, run1 is the quantification-only run and is matched after
            // run2.
            WorkflowRunTests.RunOnThreads(WriteParameterFile(true));
            string evidence = Path.Combine(dir, "combined", "txt", "evidence.txt");
            var sequences = WorkflowRunTests.Column(evidence, "Sequence");
            var files = WorkflowRunTests.Column(evidence, "Raw file");
            var types = WorkflowRunTests.Column(evidence, "Type");
            var run1 = Enumerable.Range(0, files.Length).Where(i => files[i] == "run1").ToArray();
            Assert.Equal(Peptides.OrderBy(s => s), run1.Select(i => sequences[i]).OrderBy(s => s));
            Assert.All(run1, i => Assert.StartsWith("MULTI-MATCH", types[i]));
        }
    }
}
