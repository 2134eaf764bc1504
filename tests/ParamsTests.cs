/*
 * Round-trips the parameter file. A DorleRaParams object is written and read back, and a template
 * made by the command line is edited as XML and read into a workflow model. It also checks a
 * group's label sets and runs the external MqparConverter on an old-layout file, a valid file and
 * a malformed one. Each test instance makes its own GUID-named directory in the constructor and
 * deletes it in Dispose, so no two tests share files. BrokenFile is shared by the two failure
 * tests of the converter's test verb.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BaseLibS.Mol;
using DorleRaLibS.Domains.Peptides.Basic;
using Xunit;

namespace Tests
{
    // The parameter file: DorleRaParams written and read back, and MqparConverter's convert and test verbs.
    public class ParamsTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives the GUID as 32 hex digits without hyphens, so the name is a single
        /// path segment.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "ParamsTests_" + Guid.NewGuid().ToString("N"));

        public ParamsTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // The delete is recursive, so files written by the converter and the workflow model go
            // too.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// The path is returned so it can be handed straight to the converter on its command line.
        /// </summary>
        private string WriteFile(string name, string content)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// numThreads holds "many", which cannot be parsed as a number, so reading fails with the
        /// .NET format message the failure tests look for.
        /// </summary>
        private const string BrokenFile =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<DorleRaParams>\n   <dorleRaVersion>2.0.0.0</dorleRaVersion>\n" +
            "   <numThreads>many</numThreads>\n</DorleRaParams>\n";

        [Fact]
        public void WrittenParametersReadBackWithValuesGroupsAndFastaFiles()
        {
            // The values test edge cases: one fraction is short.MaxValue, and the reference
            // channels are one empty and one "1;2" entry. The assertions expect "1;2" to read back
            // as the indices 0 and 1, and the empty string as no channels.
            var mqpar = new DorleRaParams
            {
                name = "session", numThreads = 4, matchBetweenRuns = true, peptideFdr = 0.05,
                FilePaths = new[] { "/data/a.raw", "/data/b.raw" }, Experiments = new[] { "e1", "e2" },
                Fractions = new short[] { 1, short.MaxValue }, Ptms = new[] { false, true },
                ParamGroupIndices = new[] { 0, 1 }, ReferenceChannel = new[] { "", "1;2" },
                fastaFiles = new[] { new FastaFileInfo("/db/human.fasta", ">.*\\|(.*)\\|", ">(.*)", "", "9606", "", "") }
            };
            // The second group sets no minTime, and the read-back check expects NaN for it. Its
            // label is given as seven strings; the assertions take the second as the terminal
            // label, the fourth as correctionFactorM1 and the seventh as tmtLike.
            mqpar.groups = new[]
            {
                new GroupParams { maxCharge = 5, enzymes = new[] { "Trypsin/P", "LysC" }, minTime = 10 },
                new GroupParams
                {
                    multiplicity = 2,
                    isobaricLabels = new[] { new IsobaricLabelInfo(new[] { "TMT-126", "TMT-126n", "0", "1.5", "0", "0", "True" }) }
                }
            };
            string path = Path.Combine(dir, "mqpar.xml");
            mqpar.Write(path, new Version(2, 1, 0, 0));

            var read = new DorleRaParams(path);

            Assert.Equal("2.1.0.0", read.dorleRaVersion);
            Assert.Equal("session", read.name);
            Assert.Equal(4, read.numThreads);
            Assert.True(read.matchBetweenRuns);
            Assert.Equal(0.05, read.peptideFdr);
            Assert.Equal(mqpar.FilePaths, read.FilePaths);
            Assert.Equal(mqpar.Fractions, read.Fractions);
            Assert.Equal(mqpar.Ptms, read.Ptms);
            Assert.Equal(new[] { new int[0], new[] { 0, 1 } }, read.ReferenceChannels);
            Assert.Equal(2, read.groups.Length);
            Assert.Equal(5, read.groups[0].maxCharge);
            Assert.Equal(new[] { "Trypsin/P", "LysC" }, read.groups[0].enzymes);
            Assert.Equal(10, read.groups[0].minTime);
            Assert.True(double.IsNaN(read.groups[1].minTime));
            Assert.Equal(2, read.groups[1].multiplicity);
            IsobaricLabelInfo label = Assert.Single(read.groups[1].isobaricLabels);
            Assert.Equal("TMT-126n", label.terminalLabel);
            Assert.Equal(1.5, label.correctionFactorM1);
            Assert.True(label.tmtLike);
            FastaFileInfo fasta = Assert.Single(read.fastaFiles);
            Assert.Equal("/db/human.fasta", fasta.fastaFilePath);
            Assert.Equal(">.*\\|(.*)\\|", fasta.identifierParseRule);
            Assert.Equal("9606", fasta.taxonomyId);

            // The file written by this class must also pass the converter's test verb with exit
            // code 0.
            Assert.Equal(0, ProgramRunner.Run("MqparConverter.exe", "test \"" + path + "\"", out string output));
        }

        [Fact]
        public void AGroupReadIntoTheFormKeepsItsRestrictionOfTheLfqFeatures()
        {
            string path = Path.Combine(dir, "mqpar.xml");
            // The template from --create is the starting point; only the three LFQ elements of its
            // first parameter group are changed.
            Assert.Equal(0, DorleRaLibS.Base.CommandLine.Run(new[] { "--create", path }, new WorkflowModel()));
            XDocument doc = XDocument.Load(path);
            XElement stored = doc.Root.Element("parameterGroups").Element("parameterGroup");
            stored.Element("lfqMode").Value = "1";
            stored.Element("lfqRestrictFeatures").Value = "True";
            stored.Element("lfqMaxFeatures").Value = "500";
            doc.Save(path);

            var model = new WorkflowModel();
            // The group is read back through the form the model fills, not by reading the file
            // directly.
            model.ReadParameterFile(path, out var form);
            var group = (GroupParams) model.GetGroupParams(form[0]);

            Assert.True(group.lfqRestrictFeatures);
            Assert.Equal(500, group.lfqMaxFeatures);
        }

        [Fact]
        public void LabelSetsGiveTheirResiduesAndTwoLabelsOfEqualMassFailTheCountFilter()
        {
            // The first label set is empty and the second holds the heavy lysine and arginine, so
            // GetAllAas is expected to give K and R.
            var group = new GroupParams { multiplicity = 2, labelMods = new[] { "", "Lys8;Arg10" } };

            Assert.Equal(new[] { 'K', 'R' }, group.GetAllAas().Select(aa => aa.Letter).OrderBy(c => c));
            Assert.True(group.FilterAacounts);
            // Both modifications in the heavy set are deamidations, which have equal mass, and the
            // count filter is then expected to be off.
            group.labelMods = new[] { "", "Deamidation (NQ);Deamidation (N)" };
            Assert.False(group.FilterAacounts);
        }

        [Fact]
        public void ConvertRewritesAnOldFileAsElementsThatReadBack()
        {
            // The old layout keeps name and numThreads as root attributes, msmsParams settings as
            // attributes and FASTA files as bare path strings.
            string input = WriteFile("old.xml",
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
                "<DorleRaParams xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" name=\"old session\" numThreads=\"3\">\n" +
                "   <dorleRaVersion>1.5.8.3</dorleRaVersion>\n" +
                "   <fastaFiles>\n      <string>/db/yeast.fasta</string>\n   </fastaFiles>\n" +
                "   <msmsParamsArray>\n      <msmsParams name=\"FTMS\" matchTolerance=\"20\" />\n   </msmsParamsArray>\n" +
                "</DorleRaParams>\n");
            string output = Path.Combine(dir, "new.xml");

            Assert.Equal(0, ProgramRunner.Run("MqparConverter.exe", "convert \"" + input + "\" \"" + output + "\"", out string text));

            XElement root = XDocument.Load(output).Root;
            // After conversion the root has no attributes. The name becomes an element, and the
            // version is rewritten to 1.6.1.0.
            Assert.Empty(root.Attributes());
            Assert.Equal("old session", root.Element("name").Value);
            Assert.Equal("1.6.1.0", root.Element("dorleRaVersion").Value);
            Assert.Equal("20", root.Element("msmsParamsArray").Element("msmsParams").Element("matchTolerance").Value);
            // Still the old layout, so it is read with the oldest reader: sequence files by path.
            var read = new DorleRaParams(output);
            Assert.Equal(3, read.numThreads);
            Assert.Equal("/db/yeast.fasta", Assert.Single(read.fastaFiles).fastaFilePath);
            Assert.Equal(20, read.msmsParams["FTMS"].MatchTolerance);
        }

        [Fact]
        public void TestOfABrokenFileExitsOneWithItsCause()
        {
            string path = WriteFile("broken.xml", BrokenFile);

            // A file that fails to read gives exit code 1, and the output carries the exception's
            // message.
            Assert.Equal(1, ProgramRunner.Run("MqparConverter.exe", "test \"" + path + "\"", out string output));
            Assert.Contains("not in a correct format", output);
        }

        [Fact]
        public void TestWithTeamcityReportsTheFailureAsServiceMessages()
        {
            string path = WriteFile("broken.xml", BrokenFile);

            // With --teamcity the same failure is written as started, failed and finished service
            // messages named by the file path. In the details, "|n" is TeamCity's escape for a
            // line break.
            Assert.Equal(1, ProgramRunner.Run("MqparConverter.exe", "test --teamcity \"" + path + "\"", out string output));
            Assert.Contains("##teamcity[testStarted name='" + path + "']", output);
            Assert.Contains("##teamcity[testFailed name='" + path + "' message='Failed to deserialize " + path + "' details='Input string was not in a correct format.|n", output);
            Assert.Contains("##teamcity[testFinished name='" + path + "'", output);
        }
    }
}
