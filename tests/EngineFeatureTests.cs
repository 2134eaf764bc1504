using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BaseLibS.Num;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using Xunit;

namespace Tests
{
    // Feature detection and de-isotoping of a Thermo raw file (in the stand-in's layout) through the
    // command-line runner, stopped after the de-isotoping job.
    public class EngineFeatureTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "EngineFeatureTests_" + Guid.NewGuid().ToString("N"));

        public EngineFeatureTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private const double Proton = 1.007276, Water = 18.010565, Neutron = 1.003355;

        private static readonly Dictionary<char, double> Residues = new Dictionary<char, double>
        {
            {'G', 57.02146}, {'A', 71.03711}, {'S', 87.03203}, {'P', 97.05276}, {'V', 99.06841}, {'T', 101.04768},
            {'L', 113.08406}, {'I', 113.08406}, {'N', 114.04293}, {'D', 115.02694}, {'Q', 128.05858}, {'K', 128.09496},
            {'E', 129.04259}, {'F', 147.06841}, {'R', 156.10111}, {'Y', 163.06333}, {'W', 186.07931}
        };

        private static double Mass(string sequence) => sequence.Sum(c => Residues[c]) + Water;

        /// <summary>
        /// The isotope envelope of a peptide (Poisson-shaped as for an average peptide) at a charge,
        /// eluting around a scan; isotopes is how many of them are written.
        /// </summary>
        private static IEnumerable<(double, double)> Envelope(int scan, double mass, int charge, double apex, double height,
            int isotopes = 4, double spacing = Neutron)
        {
            double lambda = 0.000555 * mass;
            double factorial = 1;
            for (int k = 0; k < isotopes; k++)
            {
                if (k > 0) factorial *= k;
                double isotope = Math.Exp(-lambda) * Math.Pow(lambda, k) / factorial;
                yield return ((mass + k * spacing) / charge + Proton, EngineDataTests.Elution(scan, apex, 3, height) * isotope);
            }
        }

        /// <summary>
        /// The template of --create, edited to name the raw file and a FASTA file, as a user does.
        /// </summary>
        private string WriteParameterFile(string raw, int minPeakLength = 2)
        {
            string fasta = Path.Combine(dir, "proteins.fasta");
            File.WriteAllLines(fasta, new[] {">sp|PROTA|PROTA_TEST Protein A", "MKSAEGYLQTNVKNLQEPSWGAVIRGG"});
            string path = Path.Combine(dir, "mqpar.xml");
            Assert.Equal(0, DorleRaLibS.Base.CommandLine.Run(new[] {"--create", path}, new WorkflowModel()));
            XDocument doc = XDocument.Load(path);
            XElement root = doc.Root;
            void Set(string name, string tag, string value) => root.Element(name).ReplaceNodes(new XElement(tag, value));
            Set("filePaths", "string", raw);
            Set("experiments", "string", "e1");
            // The task runner is started with mono rather than dotnet.
            root.Element("useDotNetCore").Value = "False";
            root.Element("parameterGroups").Descendants("minPeakLen").Single().Value = minPeakLength.ToString();
            root.Element("fastaFiles").ReplaceNodes(new XElement("FastaFileInfo",
                new XElement("fastaFilePath", fasta), new XElement("identifierParseRule", ">.*\\|(.*)\\|"),
                new XElement("descriptionParseRule", ">(.*)"), new XElement("taxonomyParseRule"), new XElement("variationParseRule"),
                new XElement("modificationParseRule"), new XElement("taxonomyId")));
            doc.Save(path);
            return path;
        }

        /// <summary>
        /// Runs the jobs of the parameter file up to and including de-isotoping, then opens the
        /// run's peak list.
        /// </summary>
        private static PeakListLayerData RunThroughDeisotoping(string mqpar, string raw)
        {
            var model = new WorkflowModel();
            model.ReadParameterFile(mqpar, out _);
            var names = model.GetAllJobs(1, mqpar).Select(j => j.GetMessagePrefix()).ToList();
            int end = names.IndexOf("Deisotoping") + 1;
            Assert.True(end > names.IndexOf("Feature detection") + 1, string.Join(", ", names));
            Assert.Equal(0, DorleRaLibS.Base.CommandLine.Run(new[] {mqpar, "-e", end.ToString()}, new WorkflowModel()));
            return new Run(raw).GetPosLayer().PeakListLayer;
        }

        private static (double mz, int charge, int count)[] Clusters(PeakListLayerData peaks)
        {
            return Enumerable.Range(0, peaks.IsotopeClusterCount).Select(i =>
            {
                var members = peaks.GetIsotopeClusterMembers(i);
                return (members.Min(p => peaks.GetMz(p)), peaks.GetIsotopeClusterCharge(i), members.Length);
            }).ToArray();
        }

        /// <summary>40 scans with a doubly charged envelope of massA and a triply charged one of massB.</summary>
        private string WriteRawOfTwoPeptides(double massA, double massB)
        {
            var scans = new List<IList<(double, double)>>();
            for (int s = 0; s < 40; s++)
            {
                scans.Add(Envelope(s, massA, 2, 15, 2e7).Concat(Envelope(s, massB, 3, 22, 1e7)).ToList());
            }
            return EngineDataTests.WriteRaw(Path.Combine(dir, "run1.raw"), scans);
        }

        [Fact]
        public void FeatureDetectionAndDeisotopingFindTheIsotopeClustersOfTwoPeptides()
        {
            double massA = Mass("SAEGYLQTNVK"), massB = Mass("NLQEPSWGAVIR");
            string raw = WriteRawOfTwoPeptides(massA, massB);
            var clusters = Clusters(RunThroughDeisotoping(WriteParameterFile(raw), raw));

            Assert.Contains(clusters, c => c.charge == 2 && Math.Abs(c.mz - (massA / 2 + Proton)) < 0.005 && c.count == 4);
            Assert.Contains(clusters, c => c.charge == 3 && Math.Abs(c.mz - (massB / 3 + Proton)) < 0.005 && c.count == 4);
        }

        [Fact]
        public void DeisotopingTakesTheChargeFromTheIsotopeSpacingAndLeavesOutClustersBelowTheMinimumLength()
        {
            // At charge 4 every second isotope also lies 1/2 apart, as at charge 2; a third
            // peptide is measured in two scans only, one fewer than the minimum peak length.
            double massA = Mass("SAEGYLQTNVK"), massB = Mass("NLQEPSWGAVIR");
            var scans = new List<IList<(double, double)>>();
            for (int s = 0; s < 40; s++)
            {
                var points = Envelope(s, massB, 4, 15, 2e7, 5).ToList();
                if (s == 25 || s == 26)
                {
                    points.AddRange(Envelope(s, massA, 2, 25.5, 2e7));
                }
                scans.Add(points);
            }
            string raw = EngineDataTests.WriteRaw(Path.Combine(dir, "run1.raw"), scans);
            var clusters = Clusters(RunThroughDeisotoping(WriteParameterFile(raw, 3), raw));

            Assert.Equal((4, 5), clusters.Where(c => Math.Abs(c.mz - (massB / 4 + Proton)) < 0.005).Select(c => (c.charge, c.count)).Single());
            Assert.DoesNotContain(clusters, c => c.charge == 2);
        }

        [Fact]
        public void APeakListReadAgainKeepsItsPeakCountAndItsStoredMultiplets()
        {
            double massA = Mass("SAEGYLQTNVK"), massB = Mass("NLQEPSWGAVIR");
            string raw = WriteRawOfTwoPeptides(massA, massB);
            var peaks = RunThroughDeisotoping(WriteParameterFile(raw), raw);
            int peakCount = peaks.PeakCount, multipletCount = peaks.MultipletCount;

            // The MS/MS matches of the multiplets are stored one per multiplet, not per peak.
            var layer = new Run(raw).GetPosLayer().PeakListLayer;
            Assert.Empty(layer.GetMsmsIdsForMultiplet(0));
            Assert.Equal(peakCount, layer.PeakCount);

            // Writing the multiplets of a layer that has not read them yet keeps the stored ones.
            new Run(raw).GetPosLayer().PeakListLayer.WriteMultiplets();
            Assert.Equal(multipletCount, new Run(raw).GetPosLayer().PeakListLayer.MultipletCount);
        }

        [Fact]
        public void APeakListWithoutStoredFractionsGivesNoneAndReadsItsChargePairsWithoutItsStoredCalibration()
        {
            string raw = WriteRawOfTwoPeptides(Mass("SAEGYLQTNVK"), Mass("NLQEPSWGAVIR"));
            var peaks = RunThroughDeisotoping(WriteParameterFile(raw), raw);
            // A peak list whose intensity fractions were never written, as after DIA feature detection.
            File.Delete(Directory.GetFiles(dir, "*.if", SearchOption.AllDirectories).Single());
            Assert.True(double.IsNaN(peaks.GetMs2ParentIntensityFractionWindow(0)));

            peaks.Recalibrate2(1, new CubicSpline(0));
            peaks.Recalibrate3(new LinearInterpolator(0));
            peaks.SetTimeDependentMassCorrection(new[] {0.0}, false);
            peaks.WriteCalibration();
            var layer = new Run(raw).GetPosLayer().PeakListLayer;
            layer.SetTimeDependentMassCorrection(new[] {2.0}, true);
            layer.GetMultipletCluster2ChargePair();
            Assert.True(layer.MassRecalibrationInPpm);
            Assert.Equal(new[] {2.0}, layer.ScanDependentCalibration);
        }
    }
}
