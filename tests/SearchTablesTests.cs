/*
 * Runs search results through the pipeline's own steps. A FASTA of three proteins and a one-run
 * parameter file are written, then identification stores of hand-made Andromeda hits, plus for the
 * tables test a raw file, MS/MS spectra and scan information. The FDR filter, the protein assembly
 * steps and the table writer then run in the order the pipeline uses, and their output is read
 * back. WriteParameters must come first in each test, because the FASTA, protein indices and
 * folder paths of the later steps all come from the parameter file it returns. Each test gets its
 * own temporary directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Ms.Data.Protein;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.ProteinTasks;
using DorleRaLibS.Domains.Peptides.Search;
using DorleRaLibS.Domains.Peptides.Table;
using MsLib.Data.Protein;
using MsLib.Fragment;
using MsLib.Search;
using MsLib.Util;
using Xunit;

namespace Tests
{
    // Search results through the pipeline's own steps: the FDR filter on the identification
    // stores of a run, the protein grouping of the assembly, and the result tables.
    public class SearchTablesTests : IDisposable
    {
        /// <summary>
        /// A new class instance per test gives each test its own directory, created and deleted
        /// around it.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "SearchTablesTests_" + Guid.NewGuid().ToString("N"));

        public SearchTablesTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Each sequence ends in K or R, so a Trypsin/P digest of the proteins below cuts each one
        /// out whole.
        /// </summary>
        private static readonly string[] Shared = { "ELTGAVPDLFR", "SAEGYLQTNVK" };
        private static readonly string[] Third = { "AYVEGLTPFDSK", "NLQEPSWGAVIR" };

        // P1 and P2 hold both shared peptides, P2 also one that is never identified; P3 its own two.
        private DorleRaParams WriteParameters(string mqparPath, double peptideFdr)
        {
            // The identifier rule takes the text between the two pipes: for ">sp|P1|P1_TEST One",
            // the first .* matches "sp" and the group captures "P1", the name GetIndex is later
            // called with.
            string fasta = Path.Combine(dir, "proteins.fasta");
            File.WriteAllLines(fasta, new[]
            {
                ">sp|P1|P1_TEST One", "MK" + string.Concat(Shared) + "GG",
                ">sp|P2|P2_TEST Two", "MR" + string.Concat(Shared) + "WEVSLTGADNPKGG",
                ">sp|P3|P3_TEST Three", "MK" + string.Concat(Third) + "GG"
            });
            // One run, one experiment, an unfractionated fraction (short.MaxValue), parameter
            // group 0 and no reference channel: the smallest consistent set of per-file lists.
            var mqpar = new DorleRaParams
            {
                FilePaths = new[] { Path.Combine(dir, "run1.raw") }, Experiments = new[] { "" }, Fractions = new[] { short.MaxValue },
                Ptms = new[] { false }, ParamGroupIndices = new[] { 0 }, ReferenceChannel = new[] { "" }, peptideFdr = peptideFdr,
                fastaFiles = new[] { new FastaFileInfo(fasta, ">.*\\|(.*)\\|", ">(.*)", "", "", "", "") }
            };
            // Every other group setting stays at the GroupParams defaults.
            mqpar.groups = new[] { new GroupParams { enzymes = new[] { "Trypsin/P" } } };
            // The Orbitrap MS/MS settings: 12 peaks per 100 Da, 20 ppm matching.
            mqpar.msmsParams["FTMS"] = new FragmentSpectrumSettings("FTMS", 12, 100, 20, true, 10, true, 7, true, true, true,
                true, true, false, true);
            // The file is written and read again, so the test sees the settings as the pipeline's
            // reader sees them. The file must stay at mqparPath because the steps load it by path.
            mqpar.Write(mqparPath, new Version(2, 0, 0, 0));
            return DorleRaParams.Read(mqparPath);
        }

        /// <summary>
        /// A single-protein hit: the peptide is mapped to the given protein index at position 0,
        /// its mass comes from the sequence, and score and PEP are passed through. The other
        /// constructor arguments are the same for every hit.
        /// </summary>
        private static AndromedaPeptide Hit(string sequence, int protein, double score, double pep)
        {
            var p = new AndromedaMonoPeptide(sequence, null);
            p.AddProtein(protein, 0, "");
            return new AndromedaPeptide(p, AminoAcids.CalcMonoisotopicMass(sequence), 2, 0.0005, pep, score, null, null);
        }

        // One MS/MS scan per hit, numbered from 1, in the run's store of the given kind.
        private static string WriteIdentifications(string rawFile, QueryType type, IList<AndromedaPeptide> hits, bool[] isDecoy)
        {
            // The store lies beside the run's positive layer, named by its base path and the
            // suffix of the query type, where the pipeline steps look for it.
            RunLayer layer = new Run(rawFile).GetPosLayer();
            string path = layer.BasePath + Suffix.Iden(type);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var queries = hits.Select((h, i) =>
            {
                var q = new AndromedaQueryStandard(rawFile, i + 1, type, new ushort[0]);
                q.Add(1, h);
                return q;
            }).ToList();
            var iden = new Identifications(queries, path, type);
            // The flags are given per protein index, not per hit. The FDR test passes six flags
            // for 67 hits, with indices 3 to 5 set, and its hits on proteins 3 and 4 are the ones
            // its comment calls decoys.
            iden.SetIsHighestScoringCorrect(isDecoy);
            iden.Write();
            return path;
        }

        [Fact]
        public void FdrOfOnePercentKeepsTheForwardHitsUpToTheThresholdAndDropsTheRest()
        {
            // The forward hits have PEP i × 0.001, from 0.001 to 0.060, and scores 99.5 down to
            // 70. After them, one decoy against 60 forward hits already gives 1/60 ≈ 1.7 %.
            DorleRaParams mqpar = WriteParameters(Path.Combine(dir, "mqpar.xml"), 0.01);
            // 60 forward hits with rising PEP, then two decoys and five poorer forward hits: the
            // first decoy already lifts the decoy-to-forward ratio above 1 %.
            var hits = Enumerable.Range(1, 60).Select(i => Hit(Shared[i % 2], 0, 100 - i * 0.5, i * 0.001)).ToList();
            hits.Add(Hit("GGDLPVAGTLER", 3, 40, 0.3));
            hits.Add(Hit("KVNTQLYGEASR", 4, 39, 0.31));
            hits.AddRange(Enumerable.Range(0, 5).Select(i => Hit(Third[i % 2], 2, 30, 0.4 + i * 0.01)));
            bool[] isDecoy = { false, false, false, true, true, true };
            string path = WriteIdentifications(mqpar.FilePaths[0], QueryType.Multiplet, hits, isDecoy);

            // The filter rewrites the store at path, which is then read back.
            AndromedaEnhancement.FdrThresholding(Path.Combine(dir, "mqpar.xml"), 1, mqpar.CombinedFolder);

            var kept = new Identifications(path);
            Assert.Equal(60, kept.Count);
            for (int i = 0; i < kept.Count; i++)
            {
                // No kept hit may be a decoy, and none may lie past the 60th hit's PEP of 0.060.
                Assert.True(kept.IsHighestScoringCorrect(i));
                Assert.True(kept.GetPeptidesAt(i)[0].Pep <= 0.06);
            }
        }

        [Fact]
        public void AssemblyGroupsProteinsSharingAllPeptidesAndSeparatesAThird()
        {
            string mqparPath = Path.Combine(dir, "mqpar.xml");
            DorleRaParams mqpar = WriteParameters(mqparPath, 0.01);
            ProteinSet proteins = mqpar.GetProteinSet();
            // Both shared peptides are mapped to P1 and, by the loop, also to P2. P2's own third
            // peptide gets no hit, yet P1 and P2 are expected in one group.
            var hits = Shared.Select(s => Hit(s, proteins.GetIndex("P1"), 120, 0.001)).ToList();
            foreach (AndromedaPeptide h in hits)
            {
                h.Peptide1.AddProtein(proteins.GetIndex("P2"), 0, "");
            }
            hits.AddRange(Third.Select(s => Hit(s, proteins.GetIndex("P3"), 110, 0.002)));
            WriteIdentifications(mqpar.FilePaths[0], QueryType.Multiplet, hits, new bool[proteins.Count]);
            // The combined folder has to exist before the assembly step writes its temporary
            // protein groups.
            Directory.CreateDirectory(mqpar.CombinedFolder);

            ProteinAssembly.PrepareProteinAssembly(mqpar.CombinedFolder, mqparPath, 1);

            // The identifiers within each group and the groups themselves are sorted, so the
            // comparison does not depend on output order.
            var groups = ProtAssembly.ReadTmpProteinGroups(mqpar.CombinedFolder)
                .Select(g => string.Join(";", g.ProteinIds.OrderBy(p => p))).OrderBy(g => g).ToArray();
            Assert.Equal(new[] { "P1;P2", "P3" }, groups);
        }

        // A Thermo raw file in the stand-in's layout with one MS scan and, for each sequence, one
        // MS/MS scan (numbered 2, 3, ...) holding its singly charged b and y ions.
        private static void WriteRawFile(string path, IList<string> sequences)
        {
            var lines = new List<string> { "scan=1\trt=1\torder=Ms\tpolarity=Positive\tanalyzer=MassAnalyzerFTMS\tdata=Centroid\tmasses=400,500\tintensities=10,20" };
            for (int i = 0; i < sequences.Count; i++)
            {
                // The precursor is written as doubly charged: (M + 2 × proton) / 2, e.g. (1000 +
                // 2.01456) / 2 ≈ 501.007 for M = 1000. Invariant culture keeps the decimal point a
                // dot.
                string mz = ((AminoAcids.CalcMonoisotopicMass(sequences[i]) + 2 * Molecule.massProton) / 2).ToString(System.Globalization.CultureInfo.InvariantCulture);
                double[] ions = Fragments(sequences[i]);
                // MS/MS scans are numbered from 2, after the single MS scan, at retention times
                // 1.1, 1.2 and so on. Every ion has intensity 1000.
                lines.Add("scan=" + (i + 2) + "\trt=" + (1 + 0.1 * (i + 1)).ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    "\torder=Ms2\tpolarity=Positive\tanalyzer=MassAnalyzerFTMS\tdata=Centroid\tprecursors=" + mz +
                    "\tactivations=HigherEnergyCollisionalDissociation\tenergies=28\ttrailer=Monoisotopic M/Z:=" + mz +
                    "\tmasses=" + string.Join(",", ions.Select(m => m.ToString(System.Globalization.CultureInfo.InvariantCulture))) +
                    "\tintensities=" + string.Join(",", ions.Select(m => "1000")));
            }
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// For each cut after residue n, the b ion is the prefix mass less one water plus a proton,
        /// and the y ion is the suffix mass plus a proton. An 11-residue peptide gives 10 cuts and
        /// 20 ions, sorted by mass.
        /// </summary>
        private static double[] Fragments(string sequence)
        {
            var ions = new List<double>();
            for (int n = 1; n < sequence.Length; n++)
            {
                ions.Add(AminoAcids.CalcMonoisotopicMass(sequence.Substring(0, n)) - Molecule.massWater + Molecule.massProton);
                ions.Add(AminoAcids.CalcMonoisotopicMass(sequence.Substring(n)) + Molecule.massProton);
            }
            return ions.OrderBy(m => m).ToArray();
        }

        [Fact]
        public void EvidencePeptidesAndProteinGroupsTablesHaveTheirHeadersAndOneRowPerItem()
        {
            string mqparPath = Path.Combine(dir, "mqpar.xml");
            DorleRaParams mqpar = WriteParameters(mqparPath, 0.01);
            string[] sequences = Shared.Concat(Third).ToArray();
            WriteRawFile(mqpar.FilePaths[0], sequences);
            // The workflow's first step: the combined folder with the settings of all groups.
            DorleRaTasks.Configure(mqparPath, mqpar.CombinedFolder);
            ProteinSet proteins = mqpar.GetProteinSet();
            // The first two sequences, the shared ones, are mapped to P1 only, not P2, so
            // proteinGroups is expected to hold P1 and P3.
            var hits = sequences.Select((s, i) => Hit(s, proteins.GetIndex(i < 2 ? "P1" : "P3"), 120, 0.001)).ToList();
            // Peak hits of scans 2 to 5, with the prepared MS/MS spectra of the run beside them.
            var queries = hits.Select((h, i) =>
            {
                var q = new AndromedaQueryStandard(mqpar.FilePaths[0], i + 2, QueryType.Peak, new ushort[0]);
                q.Add(1, h);
                return q;
            }).ToList();
            RunLayer layer = new Run(mqpar.FilePaths[0]).GetPosLayer();
            Directory.CreateDirectory(Path.GetDirectoryName(layer.BasePath));
            var iden = new Identifications(queries, layer.BasePath + Suffix.Iden(QueryType.Peak), QueryType.Peak);
            iden.SetIsHighestScoringCorrect(new bool[proteins.Count]);
            iden.Write();
            // Flush fills the offsets. They are handed to MsmsData with scan numbers 2 to 5, in
            // the same order as the spectra were added.
            var offsets = new List<long>();
            using (var writer = BaseLibS.Util.FileUtils.GetBinaryWriter(layer.BasePath + Suffix.aplBin))
            {
                var buffer = new SpecBuffer();
                foreach (string s in sequences)
                {
                    double[] ions = Fragments(s);
                    // Every ion gets intensity 1000 and the value 1 in the third array.
                    buffer.Add(new MsmsSpectrum(ions, ions.Select(m => 1000f).ToArray(), ions.Select(m => 1).ToArray(), "FTMS", "HCD"), "FTMS", "HCD");
                }
                buffer.Flush(writer, offsets);
            }
            new MsmsData(layer.BasePath + Suffix.aplBin, layer.BasePath + Suffix.aplInd, offsets.ToArray(), new[] { 2, 3, 4, 5 });
            // What feature detection leaves for the MS/MS scans when it ends: the scan times, no
            // precursor intensity fractions and no precursor full scans.
            var rawLayer = layer.RawFileLayer;
            layer.PeakListLayer.SetRawInfo(rawLayer.Ms2ScanNumbers, rawLayer.Ms1Rt, rawLayer.Ms2Rt);
            layer.PeakListLayer.WriteMzrtInfo();
            layer.PeakListLayer.FillIntensityPercentage(sequences.Length);
            layer.PeakListLayer.FillPrecursorIntensity(sequences.Length);
            // The layer is disposed once its files are written, before the pipeline steps run.
            layer.Dispose();
            string combined = mqpar.CombinedFolder;
            Directory.CreateDirectory(combined);
            // The table writer writes into the txt and serialisation folders, so both are made
            // first.
            Directory.CreateDirectory(mqpar.TxtFolder);
            Directory.CreateDirectory(mqpar.SerFolder);

            // The assembly steps run in the pipeline's order, prepare, process, finish, and the
            // tables are written only after them.
            ProteinAssembly.PrepareProteinAssembly(combined, mqparPath, 1);
            ProteinAssembly.ProcessPeptidesX(combined, mqparPath, 0);
            ProteinAssembly.FinishProteinAssembly(combined, mqparPath, 1);
            TableUtilsP.WriteTables(combined, mqparPath, 0);
            TableUtilsP.WriteTables(combined, mqparPath, 5);
            TableUtilsP.WriteTables(combined, mqparPath, 7);

            string[] evidence = File.ReadAllLines(Path.Combine(mqpar.TxtFolder, "evidence.txt"));
            Assert.Contains("Sequence", evidence[0].Split('\t'));
            Assert.Contains("MS/MS scan number", evidence[0].Split('\t'));
            // Row order is not fixed, so the sequences are compared after sorting.
            Assert.Equal(sequences.OrderBy(s => s), Column(evidence, "Sequence").OrderBy(s => s));
            Assert.All(Column(evidence, "Modifications"), m => Assert.Equal("Unmodified", m));
            string[] peptides = File.ReadAllLines(Path.Combine(mqpar.TxtFolder, "peptides.txt"));
            Assert.Equal(sequences.OrderBy(s => s), Column(peptides, "Sequence").OrderBy(s => s));
            // Each peptide names the protein whose digest holds it.
            string[] peptideSequences = Column(peptides, "Sequence"), peptideProteins = Column(peptides, "Proteins");
            for (int i = 0; i < peptideSequences.Length; i++)
            {
                Assert.Equal(Shared.Contains(peptideSequences[i]) ? "P1" : "P3", peptideProteins[i]);
            }
            // ELTGAVPDLFR starts P1 after MK: its window of 15 residues before and 15 from it pads
            // the missing 13 with underscores.
            Assert.Equal("_____________MKELTGAVPDLFRSAEG",
                Column(peptides, "N-term cleavage window")[Array.IndexOf(peptideSequences, Shared[0])]);
            string[] groups = File.ReadAllLines(Path.Combine(mqpar.TxtFolder, "proteinGroups.txt"));
            Assert.Equal(new[] { "P1", "P3" }, Column(groups, "Protein IDs").OrderBy(s => s));
        }

        [Fact]
        public void ParametersTableWritesTheEpsilonScoreAndTheMassDifferenceModifications()
        {
            string mqparPath = Path.Combine(dir, "mqpar.xml");
            DorleRaParams mqpar = WriteParameters(mqparPath, 0.01);
            // The modifications are set on the read-back object and written again, so the file the
            // table writer loads holds them.
            mqpar.massDifferenceMods = new[] { "Oxidation (M)", "Acetyl (K)" };
            mqpar.Write(mqparPath, new Version(2, 0, 0, 0));
            DorleRaTasks.Configure(mqparPath, mqpar.CombinedFolder);
            Directory.CreateDirectory(mqpar.TxtFolder);
            Directory.CreateDirectory(mqpar.SerFolder);

            TableUtilsP.WriteTables(mqpar.CombinedFolder, mqparPath, 4);

            string[][] rows = File.ReadAllLines(Path.Combine(mqpar.TxtFolder, "parameters.txt")).Select(l => l.Split('\t')).ToArray();
            // The epsilon score setting is never set in this class, so its row shows the value the
            // written parameters hold without it.
            Assert.Equal("True", rows.Single(r => r[0] == "Epsilon score for mutations")[1]);
            // The modifications are expected joined by semicolons in the order they were given.
            Assert.Equal("Oxidation (M);Acetyl (K)", rows.Single(r => r[0] == "Mass difference search modifications")[1]);
        }

        /// <summary>
        /// The column is found by its header in the first line. The name is the assertion message
        /// if it is missing, and every later line must have at least that many tab-separated
        /// fields.
        /// </summary>
        private static string[] Column(string[] lines, string name)
        {
            int col = Array.IndexOf(lines[0].Split('\t'), name);
            Assert.True(col >= 0, name);
            return lines.Skip(1).Select(l => l.Split('\t')[col]).ToArray();
        }
    }
}
