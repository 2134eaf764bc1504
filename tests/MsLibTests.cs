/*
 * Exercises MsLib through xUnit tests that cover several areas: FASTA digestion into peptide sets,
 * reading indexed mzML, standalone searches of mzML and APL peak lists, binary round trips of
 * evidence types, Andromeda result lines, fragment masses and scoring, and rank prediction. Each
 * test writes its inputs into a temporary directory, which the constructor creates and Dispose
 * removes. Searches write their output files into that same directory. Helpers build the inputs:
 * Digest writes a FASTA and lists its peptides, WriteMzMl uses Array and Binary to assemble an
 * mzML whose index offsets point at its spectra, and RoundTrip serialises an evidence and reads it
 * back. Residue masses, fragment ladders and the test protein come from WorkflowRunTests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using BaseLibS.Mol;
using BaseLibS.Ms.Search;
using BaseLibS.Util;
using MsLib.Annot;
using MsLib.Data.Evidence;
using MsLib.Data.Evidence.Dia;
using MsLib.Data.Psm;
using MsLib.Data.Peptide;
using MsLib.Fragment;
using MsLib.Predict.Rank;
using MsLib.Search;
using MsLib.Util;
using Xunit;

namespace Tests {
    public class MsLibTests : IDisposable {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so every test gets its own
        /// directory. The GUID in "N" form (32 hex digits) keeps separate tests and runs from
        /// sharing files.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "mslibtests_" + Guid.NewGuid().ToString("N"));

        public MsLibTests() {
            Directory.CreateDirectory(dir);
        }

        public void Dispose() {
            try {
                // An IOException while removing the directory, such as one caused by a file still
                // held open, is swallowed so that cleanup cannot fail a test that passed.
                Directory.Delete(dir, true);
            } catch (IOException) {
            }
        }

        // ---- peptide database ----

        private const string protein1 = "MAGKPEPTIDERSAMPLEKWWWKLLQEK";
        /// <summary>
        /// Both proteins hold PEPTIDER between tryptic sites, so the digest tests can check that a
        /// peptide shared by two proteins appears once. With Trypsin/P, protein1 splits after every
        /// K and R into MAGK, PEPTIDER, SAMPLEK, WWWK and LLQEK, even where P follows, as after
        /// MAGK. protein2 splits into GGGGR, PEPTIDER and TTTTK.
        /// </summary>
        private const string protein2 = "GGGGRPEPTIDERTTTTK";

        /// <summary>
        /// Digests the two test proteins and returns the first sequence of every peptide in the
        /// set, sorted ordinally so that assertions do not depend on iteration order. cacheName
        /// picks the subdirectory where the controller keeps its peptide database.
        /// </summary>
        private string[] Digest(int missedCleavages, string cacheName) {
            string fasta = Path.Combine(dir, "test.fasta");
            File.WriteAllText(fasta, ">P1 first\n" + protein1 + "\n>P2 second\n" + protein2 + "\n");
            // The two patterns take the identifier as the header text after > up to the first
            // space, and the description as the rest of the line, so the proteins are named P1 and
            // P2.
            var info = new FastaFileInfo(fasta, ">([^ ]*)", ">[^ ]* (.*)", "", "", "", "");
            string cache = Path.Combine(dir, cacheName);
            Directory.CreateDirectory(cache);
            var controller = new PeptideListController(cache);
            // Only missedCleavages differs between callers; every other argument is the same for
            // each call.
            PeptideSet set = controller.GetPeptideSet(cache, new[] { info }, new FastaFileInfo[0], null, false,
                new[] { "Trypsin/P" }, EnzymeMode.Specific, false, missedCleavages, new string[0], 7, 25, 2, dir,
                CalculationType.Thread, false, false, VariationMode.none, false);
            var result = new List<string>();
            // Reset places the set before its first peptide; HasNext and Next then walk every
            // peptide once.
            set.Reset();
            while (set.HasNext()) {
                result.Add(set.Next().Peptide1.Sequence);
            }
            set.Dispose();
            result.Sort(StringComparer.Ordinal);
            return result.ToArray();
        }

        /// <summary>
        /// MAGK and WWWK, four residues each, are dropped by the same length limit as the peptides
        /// named in the test.
        /// </summary>
        [Fact]
        public void GetPeptideSetDigestsFastaWithTrypsin() {
            // Specific digestion keeps peptides of at least 7 residues (LLQEK, TTTTK and GGGGR are
            // too short); PEPTIDER occurs in both proteins and is stored once.
            Assert.Equal(new[] { "PEPTIDER", "SAMPLEK" }, Digest(0, "c0"));
        }

        [Fact]
        public void GetPeptideSetWithMissedCleavageAddsJoinedPeptides() {
            // With one missed cleavage, neighbouring pieces are joined: PEPTIDER with SAMPLEK
            // gives 15 residues, WWWK with LLQEK gives 9, and in protein2 PEPTIDER with TTTTK
            // gives 13, all long enough to keep. MAGK alone stays too short.
            string[] peptides = Digest(1, "c1");
            Assert.Contains("PEPTIDERSAMPLEK", peptides);
            Assert.Contains("WWWKLLQEK", peptides);
            Assert.Contains("PEPTIDERTTTTK", peptides);
            Assert.DoesNotContain("MAGK", peptides);
        }

        [Fact]
        public void GetModPeptideSetKeepsEachAdditionalModificationWithItsProteins() {
            string fasta = Path.Combine(dir, "test.fasta");
            File.WriteAllText(fasta, ">P1 first\n" + protein1 + "\n>P2 second\n" + protein2 + "\n");
            var info = new FastaFileInfo(fasta, ">([^ ]*)", ">[^ ]* (.*)", "", "", "", "");
            string cache = Path.Combine(dir, "m");
            Directory.CreateDirectory(cache);
            var controller = new PeptideListController(cache);
            // Oxidation (M) applies to P1 only, Acetyl (K) to P2 only: of PEPTIDER and SAMPLEK, only
            // SAMPLEK (P1) gains a variant.
            var set = controller.GetModPeptideSet(cache, new[] { info }, new FastaFileInfo[0], null, false,
                new[] { "Trypsin/P" }, EnzymeMode.Specific, false, 0, new string[0], new string[0], new string[0],
                new string[0][], true, new[] { new[] { "Oxidation (M)" }, new[] { "Acetyl (K)" } },
                new[] { new[] { "P1" }, new[] { "P2" } }, 4600, 3, 7, 25, 2, dir,
                CalculationType.Thread, false, false, VariationMode.none, false);
            // Each modification group is paired with the protein list at the same position. The
            // expected count of 3 is PEPTIDER, SAMPLEK, and SAMPLEK with its methionine oxidised.
            // PEPTIDER has no K to acetylate, and TTTTK, the only P2 piece with a K, is below the
            // length limit. The wide range asks for every peptide in the set.
            int count = set.GetPeptidesInRange(0, 10000).Length;
            set.Dispose();
            Assert.Equal(3, count);
        }

        // ---- mzML ----

        private static string Binary(double[] values, bool bits64, bool zlib) {
            // Each value becomes 8 bytes as a double or 4 as a float, so values stored with bits64
            // false keep only float precision.
            byte[] data = bits64
                ? values.SelectMany(BitConverter.GetBytes).ToArray()
                : values.SelectMany(v => BitConverter.GetBytes((float) v)).ToArray();
            if (zlib) {
                // Builds a zlib stream: the two header bytes, the raw deflate data, then the
                // Adler-32 checksum of the uncompressed bytes.
                var ms = new MemoryStream();
                ms.WriteByte(0x78);
                ms.WriteByte(0x9C);
                // leaveOpen keeps ms usable after the deflate stream is disposed. Disposing it
                // first flushes the last compressed block, so the checksum lands after complete
                // deflate data.
                using (var d = new DeflateStream(ms, CompressionMode.Compress, true)) {
                    d.Write(data, 0, data.Length);
                }
                // Adler-32 over the uncompressed bytes, modulo 65521. For the bytes 1 and 2: a=2,
                // b=2, then a=4, b=6, giving the checksum 0x00060004.
                uint a = 1, b = 0;
                foreach (byte x in data) {
                    a = (a + x) % 65521;
                    b = (b + a) % 65521;
                }
                uint adler = (b << 16) | a;
                // The checksum is appended most significant byte first.
                ms.Write(new[] { (byte) (adler >> 24), (byte) (adler >> 16), (byte) (adler >> 8), (byte) adler }, 0, 4);
                data = ms.ToArray();
            }
            // The encoded bytes go into the <binary> element as Base64.
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// Builds one binaryDataArray element. Its cvParams give the value width (chosen by
        /// bits64), the compression (chosen by zlib) and the axis. Callers pass MS:1000514 for the
        /// m/z values and MS:1000515 for the intensities.
        /// </summary>
        private static string Array(string axis, double[] values, bool bits64, bool zlib) {
            return "<binaryDataArray encodedLength=\"0\">\n" +
                   "  <cvParam cvRef=\"MS\" accession=\"" + (bits64 ? "MS:1000523" : "MS:1000521") + "\" name=\"float\" value=\"\"/>\n" +
                   "  <cvParam cvRef=\"MS\" accession=\"" + (zlib ? "MS:1000574" : "MS:1000576") + "\" name=\"compression\" value=\"\"/>\n" +
                   "  <cvParam cvRef=\"MS\" accession=\"" + axis + "\" name=\"array\" value=\"\"/>\n" +
                   "<binary>" + Binary(values, bits64, zlib) + "</binary>\n</binaryDataArray>\n";
        }

        /// <summary>Writes an indexed mzML file with one MS1 and one zlib-compressed MS2 spectrum, which holds the
        /// b and y ions of peptide, fragmented by CID, if one is given.</summary>
        private string WriteMzMl(string peptide = null, string indent = "  ", string id = "controllerType=0 controllerNumber=1 scan=") {
            // Without a peptide, the MS2 spectrum holds two fixed peaks, with precursor 450.75 and
            // ETD. With a peptide, its peaks are the peptide's fragments, its precursor is the
            // doubly charged m/z, (residue sum + water) / 2 + proton, and the fragmentation is
            // CID.
            var ions = peptide == null ? new List<(double, double)> { (101.5, 7), (202.25, 9) } : WorkflowRunTests.Fragments(peptide);
            double mz = peptide == null ? 450.75 : (peptide.Sum(c => WorkflowRunTests.Residues[c]) + WorkflowRunTests.Water) / 2 + WorkflowRunTests.Proton;
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<indexedmzML>\n<mzML>\n<run>\n<spectrumList count=\"2\">\n");
            var offsets = new List<long>();
            // Each offset records where a <spectrum> element starts, for the index written after
            // the run.
            offsets.Add(sb.Length);
            // Scan 5 is an MS1 spectrum whose m/z values are not in ascending order, stored as
            // uncompressed 64-bit values.
            sb.Append("<spectrum index=\"0\" id=\"" + id + "5\">\n" +
                      "  <cvParam cvRef=\"MS\" accession=\"MS:1000511\" name=\"ms level\" value=\"1\"/>\n" +
                      "  <cvParam cvRef=\"MS\" accession=\"MS:1000127\" name=\"centroid spectrum\" value=\"\"/>\n" +
                      "  <cvParam cvRef=\"MS\" accession=\"MS:1000016\" name=\"scan start time\" value=\"12.5\"/>\n" +
                      indent + "<binaryDataArrayList count=\"2\">\n" +
                      Array("MS:1000514", new[] { 500.25, 300.5, 400.125 }, true, false) +
                      Array("MS:1000515", new[] { 10.0, 30.0, 20.0 }, true, false) +
                      "</binaryDataArrayList>\n</spectrum>\n");
            offsets.Add(sb.Length);
            // Scan 6 is the MS2 spectrum, stored as zlib-compressed 32-bit floats.
            sb.Append("<spectrum index=\"1\" id=\"" + id + "6\">\n" +
                      "  <cvParam cvRef=\"MS\" accession=\"MS:1000511\" name=\"ms level\" value=\"2\"/>\n" +
                      "  <cvParam cvRef=\"MS\" accession=\"MS:1000580\" name=\"MSn spectrum\" value=\"\"/>\n" +
                      "  <cvParam cvRef=\"MS\" accession=\"MS:1000744\" name=\"selected ion m/z\" value=\"" + WorkflowRunTests.F(mz) + "\"/>\n" +
                      "  <cvParam cvRef=\"MS\" accession=\"MS:1000041\" name=\"charge state\" value=\"2\"/>\n" +
                      "  <cvParam cvRef=\"MS\" accession=\"" + (peptide == null ? "MS:1000598\" name=\"ETD" : "MS:1000133\" name=\"CID") + "\" value=\"\"/>\n" +
                      indent + "<binaryDataArrayList count=\"2\">\n" +
                      Array("MS:1000514", ions.Select(i => i.Item1).ToArray(), false, true) +
                      Array("MS:1000515", ions.Select(i => i.Item2).ToArray(), false, true) +
                      "</binaryDataArrayList>\n</spectrum>\n");
            sb.Append("</spectrumList>\n</run>\n</mzML>\n");
            // indexListOffset points at the start of <indexList>.
            long indexOffset = sb.Length;
            sb.Append("<indexList count=\"1\">\n<index name=\"spectrum\">\n");
            // With indent empty, the newline between the two offset elements is left out too.
            sb.Append("<offset idRef=\"" + id + "5\">" + offsets[0] + "</offset>" + (indent == "" ? "" : "\n"));
            sb.Append("<offset idRef=\"" + id + "6\">" + offsets[1] + "</offset>\n");
            sb.Append("</index>\n</indexList>\n<indexListOffset>" + indexOffset + "</indexListOffset>\n</indexedmzML>\n");
            string path = Path.Combine(dir, "test.mzML");
            // UTF-8 without a byte order mark: since the whole text is ASCII, the character
            // positions stored in offsets and indexOffset equal the byte positions a reader seeks
            // to. A BOM would shift each of them by three.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            return path;
        }

        [Fact]
        public void MzMlReturnsSpectraSortedByMass() {
            var mzml = new MzMl(WriteMzMl());
            Assert.Equal(2, mzml.GetNumSpectra());
            Assert.Equal(5, mzml.GetFirstSpectrumNumber());
            Assert.Equal(6, mzml.GetLastSpectrumNumber());
            var spectrum = mzml.GetSpectrumFromScanNum(5);
            // The peaks come back in ascending m/z, with each intensity kept with its mass: 300.5
            // had 30, 400.125 had 20 and 500.25 had 10.
            Assert.Equal(new[] { 300.5, 400.125, 500.25 }, spectrum.Masses);
            Assert.Equal(new[] { 30f, 20f, 10f }, spectrum.Intensities);
        }

        [Fact]
        public void MzMlInflatesZlibArraysAndReadsHeader() {
            var mzml = new MzMl(WriteMzMl());
            // Row 0 holds the m/z values and row 1 the intensities. The 4-digit tolerance allows
            // for the 32-bit storage of scan 6.
            double[,] list = mzml.GetMassListFromScanNum(6);
            Assert.Equal(101.5, list[0, 0], 4);
            Assert.Equal(202.25, list[0, 1], 4);
            Assert.Equal(9.0, list[1, 1], 4);
            MzMl.ScanHeader header = mzml.GetScanHeader(6);
            Assert.Equal(2, header.MsLevel);
            // 450.75 and ETD are the values WriteMzMl uses when no peptide is given.
            Assert.Equal(450.75, header.PrecursorMz, 6);
            Assert.Equal(2, header.PrecursorCharge);
            Assert.Equal(BaseLibS.Ms.FragmentationTypeEnum.Etd, header.FragmentationType);
        }

        [Fact]
        public void MzMlReadsHeaderOfFileWithoutIndentation() {
            // The binary array list follows the last cvParam's closing bracket directly, and the
            // second offset the first.
            MzMl.ScanHeader header = new MzMl(WriteMzMl(indent: "")).GetScanHeader(6);
            Assert.Equal(2, header.PrecursorCharge);
            Assert.Equal(450.75, header.PrecursorMz, 6);
        }

        [Fact]
        public void MzMlWithoutScanTokensNumbersSpectraByTheirPlaceInTheIndex() {
            // Ids of the form spectrum=5 and spectrum=6 carry no scan= token, so the spectra are
            // expected as 1 and 2 rather than 5 and 6.
            var mzml = new MzMl(WriteMzMl(id: "spectrum="));
            Assert.Equal(1, mzml.GetFirstSpectrumNumber());
            Assert.Equal(2, mzml.GetLastSpectrumNumber());
            MzMl.ScanHeader header = mzml.GetScanHeader(2);
            Assert.Equal(2, header.ScanNumber);
            Assert.Equal(2, header.PrecursorCharge);
        }

        [Fact]
        public void MzMlRejectsScanOutsideIndex() {
            var mzml = new MzMl(WriteMzMl());
            // Scan 7 lies past the last scan, 6.
            Assert.ThrowsAny<Exception>(() => mzml.GetSpectrumFromScanNum(7));
        }

        // ---- standalone search ----

        [Fact]
        public void StandaloneSearchOfMzMlFindsTheProteinOfItsLastScan() {
            // The last scan is the MS/MS spectrum of the protein's first peptide (the search scores a spectrum once a
            // heavier database peptide follows its candidates); one top peak a window keeps the score table small.
            string fasta = Path.Combine(dir, "proteins.fasta");
            File.WriteAllText(fasta, ">PROTA\n" + WorkflowRunTests.Protein(WorkflowRunTests.PeptidesA) + "\n");
            string apar = Path.Combine(dir, "search.apar");
            // One key=value setting per line. The fasta file path ties the search to the protein
            // just written, and decoy mode=reverse adds reversed sequences.
            File.WriteAllLines(apar, new[] {
                "enzymes=Trypsin/P", "enzyme mode=specific", "decoy mode=reverse", "fixed modifications=", "variable modifications=",
                "multi modifications=", "max combinations=60", "max peptide mass=4000", "peptide mass tolerance=20",
                "peptide mass tolerance unit=ppm", "fragment mass tolerance=20", "fragment mass tolerance unit=ppm", "top peaks=1",
                "number of candidates=10", "internal fragment aas=", "import intensity predictions=", "fasta file path=" + fasta
            });
            var errors = new List<string>();
            // Start returns 0 on success and sends each error message to errors.Add, which must
            // stay empty. The mzML's MS2 spectrum is built from the first peptide of PeptidesA.
            Assert.Equal(0, new SearchFileStandalone().Start(2, new[] { WriteMzMl(WorkflowRunTests.PeptidesA[0]) }, new[] { apar }, null,
                true, 0, null, errors.Add, CalculationType.Thread, false, false));
            Assert.Empty(errors);
            // The protein summary is written into the test directory, and its Proteins column
            // holds the name in double quotes.
            string summary = Path.Combine(dir, "proteinSummary.txt");
            Assert.Equal(new[] { "\"PROTA\"" }, WorkflowRunTests.Column(summary, "Proteins"));
            Assert.Equal(new[] { WorkflowRunTests.PeptidesA[0] }, WorkflowRunTests.Column(summary, "Peptides"));
        }

        [Fact]
        public void StandaloneSearchOfTwoEtdSpectraOfOnePeptideScoresBoth() {
            // The second spectrum scores the candidates of the first again, through their cached mass lists.
            string fasta = Path.Combine(dir, "proteins.fasta");
            File.WriteAllText(fasta, ">PROTA\n" + WorkflowRunTests.Protein(WorkflowRunTests.PeptidesA) + "\n");
            string apar = Path.Combine(dir, "search.apar");
            // Unlike the mzML search, these settings add fragmentation type=ETD and a cache size.
            File.WriteAllLines(apar, new[] {
                "enzymes=Trypsin/P", "enzyme mode=specific", "decoy mode=reverse", "fixed modifications=", "variable modifications=",
                "multi modifications=", "max combinations=60", "max peptide mass=4000", "peptide mass tolerance=20",
                "peptide mass tolerance unit=ppm", "fragment mass tolerance=20", "fragment mass tolerance unit=ppm", "top peaks=1",
                "number of candidates=10", "internal fragment aas=", "import intensity predictions=", "fragmentation type=ETD", "cache size=350000",
                "fasta file path=" + fasta
            });
            string peptide = WorkflowRunTests.PeptidesA[0];
            var ions = WorkflowRunTests.Fragments(peptide);
            // The doubly charged precursor m/z, computed the same way as in WriteMzMl.
            double mz = (peptide.Sum(c => WorkflowRunTests.Residues[c]) + WorkflowRunTests.Water) / 2 + WorkflowRunTests.Proton;
            string apl = Path.Combine(dir, "run1.apl");
            // Two identical ETD blocks that differ only in the Index of their header form the APL
            // peak list. The using closes the writer, so the file is complete before the search
            // reads it.
            using (var writer = new StreamWriter(apl)) {
                for (int i = 1; i <= 2; i++) {
                    AplParser.WriteBlock(writer, mz, BaseLibS.Ms.FragmentationTypeEnum.Etd, 2, "RawFile: run1 Index: " + i + " Precursor: 0",
                        ions.Select(x => x.Item1).ToArray(), ions.Select(x => (float) x.Item2).ToArray());
                }
            }
            var errors = new List<string>();
            Assert.Equal(0, new SearchFileStandalone().Start(2, new[] { apl }, new[] { apar }, null,
                true, 0, null, errors.Add, CalculationType.Thread, false, false));
            Assert.Empty(errors);
            // Each spectrum's hit, scored by its y ions in the series types that hold them.
            string[] hits = File.ReadAllLines(Path.Combine(dir, "run1.res")).Where(l => !l.StartsWith(">") && !l.StartsWith("FixedMods=")).ToArray();
            Assert.Equal(2, hits.Length);
            // The second tab-separated field is parsed with the invariant culture, so the decimal
            // point reads the same under any locale.
            Assert.All(hits, h => Assert.True(double.Parse(h.Split('\t')[1], System.Globalization.CultureInfo.InvariantCulture) > 0));
        }

        [Fact]
        public void StandaloneSearchRejectsPeakListOfUnknownExtension() {
            // An empty .mgf file is enough, and search.apar is never written here. The expected
            // outcome is the return value 1 and this exact message naming the file.
            string mgf = Path.Combine(dir, "run1.mgf");
            File.WriteAllText(mgf, "");
            string message = null;
            Assert.Equal(1, new SearchFileStandalone().Start(1, new[] { mgf }, new[] { Path.Combine(dir, "search.apar") }, null, true, 0,
                null, m => message = m, CalculationType.Thread, false, false));
            Assert.Equal("Unrecognized extension .mgf in peakList file " + mgf, message);
        }

        // ---- evidence files ----

        private static AbstractEvidence RoundTrip(AbstractEvidence evidence) {
            // Writes the evidence into memory and reads it back as AbstractEvidence. Flush pushes
            // buffered bytes into the stream, and Position 0 makes Read start at the first byte.
            // Read has only the stream, so the concrete types checked by Assert.IsType must be
            // recovered from the written data.
            var ms = new MemoryStream();
            var writer = new BinaryWriter(ms);
            evidence.Write(writer);
            writer.Flush();
            ms.Position = 0;
            return AbstractEvidence.Read(new BinaryReader(ms));
        }

        [Fact]
        public void EvidenceReadsBackAsItsOwnTypeWithHits() {
            // As the assertions show, the first two arguments come back as RawFileIndex 2 and
            // Charge 3.
            var evidence = new PeakMsmsEvidence(2, 3, 10.0, 10.5);
            evidence.MsmsHits.Add(new MsmsHit { Id = 7, Score = 80, Pep = 0.01, ScanNumber = 100, MultipletIndexArray = new[] { 1 } });
            evidence.MsmsHits.Add(new MsmsHit { Id = 8, Score = 95, Pep = 0.05, ScanNumber = 101 });
            AbstractEvidence read = RoundTrip(evidence);
            Assert.IsType<PeakMsmsEvidence>(read);
            Assert.Equal(2, read.RawFileIndex);
            Assert.Equal(3, read.Charge);
            Assert.Equal(new[] { 7, 8 }, read.MsmsHitIds);
            // The best score is the higher one, 95 of scan 101. The best Pep is the lower one,
            // 0.01 of scan 100.
            Assert.Equal(101, read.GetBestScoreMsmsHit().ScanNumber);
            Assert.Equal(100, read.GetBestPepMsmsHit().ScanNumber);
            Assert.Equal(new[] { 0, 1 }, read.GetMultipletIndices());
        }

        [Fact]
        public void PseudoEvidenceKeepsItsTagAndReporters() {
            var evidence = new PseudoPeakMsmsEvidence(1, 2, 5.0, 5.0, new[] { 1.0, 2.0 }, new[] { 1.5, 2.5 });
            var read = Assert.IsType<PseudoPeakMsmsEvidence>(RoundTrip(evidence));
            // The last constructor array comes back as ReporterIntensitiesCorrected.
            Assert.Equal(new[] { 1.5, 2.5 }, read.ReporterIntensitiesCorrected);
        }

        [Fact]
        public void DiaEvidenceKeepsItsPrecursorAndFragmentIntensities() {
            var evidence = new NoLibrarySimpleDiaEvidence(0, 20.0, 20.5, 2, 1000, new[] { 1000f }, 300f, 700f, 0.01, 50, 0.001,
                1000.5, 1000.51, true, 3, 0.9f);
            var read = Assert.IsType<NoLibrarySimpleDiaEvidence>(RoundTrip(evidence));
            // Of the constructor's many values, 300 and 700 must come back as the precursor and
            // summed fragment intensities, and 0.9 as the intensity correlation.
            Assert.Equal(300f, read.precursorIntensity);
            Assert.Equal(700f, read.summedFragmentIntensity);
            Assert.Equal(0.9f, read.intensityCorrelation);
        }

        [Fact]
        public void TimsEvidenceKeepsItsCalibratedCcs() {
            var e = new double[0];
            // Empty arrays and nulls fill the fields this test does not check. 0.951 and the last
            // argument, 411.25, must survive as CalibratedK0Inv and CalibratedCcs.
            var evidence = new TimsMultipletMsmsEvidence(1, 0, 2, 20.0, 20.0, 19.9, 20.1, e, new int[0], e, e, 1, 1000.5, 1000.51, e, 10, 3,
                5, e, 400, 400, 390, 410, 0.95, 0.94, 0.96, 410.5, 409, 412, 0.951, null, null, null, null, e, 411.25);
            var read = Assert.IsType<TimsMultipletMsmsEvidence>(RoundTrip(evidence));
            Assert.Equal(411.25, read.CalibratedCcs);
            Assert.Equal(0.951, read.CalibratedK0Inv);
        }

        // ---- search results ----

        [Fact]
        public void AndromedaPeptideReadsTheResultLineItsWriterProduces() {
            var mods = new PeptideModificationState(7);
            // Counting from 0, position 3 of PEPMIDE is its M, where the oxidation is placed.
            mods.SetModificationAt(3, Tables.Modifications["Oxidation (M)"].Index);
            // Joins two protein names with per-protein flags 0 and 2 and the base peptides "" and
            // PEPMIDE into one string. The reader recovers the flags as IsMutated and the second
            // base peptide.
            string proteins = AndromedaAnalysisResults.CombinedProteinNames(new[] { "P1", "P2" }, new byte[] { 0, 2 }, new[] { "", "PEPMIDE" });
            // The line is parsed back, so score 87.5, mass 820.25, charge 2 and the modification
            // state must all survive the text format.
            string line = AndromedaAnalysisResults.StandardPeptideToString("PEPMIDE", 87.5, 820.25, 0.003, mods, proteins, 2, false);
            AndromedaPeptide p = AndromedaPeptide.FromString(line, null);
            Assert.Equal("PEPMIDE", p.Peptide1.Sequence);
            Assert.Equal(87.5, p.Score);
            Assert.Equal(820.25, p.Mass);
            Assert.Equal(2, p.Charge);
            Assert.Equal(mods, p.Peptide1.Modifications);
            Assert.Equal(new byte[] { 0, 2 }, p.Peptide1.IsMutated);
            Assert.Equal("PEPMIDE", p.Peptide1.BasePeptides[1]);
            Assert.Null(p.Peptide2);
        }

        // ---- fragment series ----

        [Fact]
        public void HcdQueryMassesHoldBAndYLadders() {
            var args = new ScoreArgs(20, true, false, false, false, false, 100000, 12, false, 1, 1, 1);
            const string sequence = "PEPTIDEK";
            // With EmptyRankPredictionModel, the ranks array comes back null, as asserted below.
            double[] masses = FragmentationType.hcd.GetQueryMasses(args, new EmptyRankPredictionModel(), sequence,
                null, null, null, null, new PeptideModificationInfo(new Modification2[0], sequence, false, false),
                new PeptideModificationState(sequence.Length), FragmentationType.hcd, 2, true, false, false,
                new double[0], new char[0], null, null, null, out PeakAnnotation[] annotation, out short[] dependent,
                out short[] ranks, out short[] left, out short[] right, null);
            // y1 = K 128.09496 + water 18.01056 + proton 1.00728 = 147.11280. b2 = P 97.05276 + E
            // 129.04259 + proton = 227.10263. a2 subtracts CO, 27.99491, leaving 199.10772.
            string[] names = PeakAnnotation.ToStrings(annotation);
            // y1 of a C-terminal lysine, b2 of PE and a2 = b2 - CO.
            Assert.Equal(147.11280, masses[System.Array.IndexOf(names, "y1")], 4);
            Assert.Equal(227.10263, masses[System.Array.IndexOf(names, "b2")], 4);
            Assert.Equal(199.10772, masses[System.Array.IndexOf(names, "a2")], 4);
            // Eight residues give y1 to y7, which makes seven y ions.
            Assert.Equal(7, names.Count(n => n.StartsWith("y")));
            Assert.Null(ranks);
            Assert.Equal(-1, left[0]);
            Assert.Equal(0, left[1]);
        }

        [Fact]
        public void FixedModificationShiftsOnlyItsResidue() {
            var args = new ScoreArgs(20, true, false, false, false, false, 100000, 12, false, 1, 1, 1);
            const string sequence = "PECK";
            // Carbamidomethyl (C) is passed as the fixed modification, with an empty variable
            // state.
            var fixedMods = new PeptideModificationInfo(new[] { new Modification2("Carbamidomethyl (C)") }, sequence, false, false);
            double[] masses = FragmentationType.cid.GetQueryMasses(args, null, sequence, null, null, null, null, fixedMods,
                new PeptideModificationState(sequence.Length), FragmentationType.cid, 1, false, false, false,
                new double[0], new char[0], null, null, null, out PeakAnnotation[] annotation, out _, out _, out _, out _, null);
            string[] names = PeakAnnotation.ToStrings(annotation);
            // y1 holds only the K and stays at 147.11280. y2 adds C at 103.00919 plus 57.02146 for
            // the modification, giving 307.14345, checked to 3 decimals.
            Assert.Equal(147.11280, masses[System.Array.IndexOf(names, "y1")], 4);
            Assert.Equal(147.11280 + 103.00919 + 57.02146, masses[System.Array.IndexOf(names, "y2")], 3);
        }

        [Fact]
        public void ZeroCountModificationKeepsTheOtherPlacements() {
            var mods = new[] { new Modification2("Oxidation (M)"), new Modification2("Phospho (STY)") };
            // PEMMK has methionines at positions 2 and 3, counting from 0. It has no S, T or Y for
            // phospho in any case.
            PeptideModificationState[] states = AndromedaScorePositioning.ApplyVariableModificationsFixedNumbers("PEMMK", mods,
                new[] { 1, 0 }, out _, 100);
            // One oxidation on either methionine; the phospho count of zero leaves both as they are.
            Assert.Equal(2, states.Length);
        }

        [Fact]
        public void EthcdFastScoreWonByCidReportsTheCidAnnotation() {
            var args = new ScoreArgs(20, true, false, false, false, false, 100000, 12, false, 1, 1, 1);
            const string sequence = "PEPTIDEK";
            // The HCD query masses of PEPTIDEK at charge 1 serve as the spectrum, each peak with
            // intensity 100.
            double[] masses = FragmentationType.hcd.GetQueryMasses(args, null, sequence, null, null, null, null,
                new PeptideModificationInfo(new Modification2[0], sequence, false, false),
                new PeptideModificationState(sequence.Length), FragmentationType.hcd, 1, false, false, false,
                new double[0], new char[0], null, null, null, out _, out _, out _, out _, out _, null);
            // Sorted into ascending m/z, the order in which the mzML reader above returns peaks.
            System.Array.Sort(masses);
            float[] intensities = masses.Select(m => 100f).ToArray();
            // Scoring is run as ETHcD against peaks built only from HCD ions. The expected winner
            // is the CID series type, and the reported annotation is that series' own, which
            // contains b2.
            AndromedaScorePositioning.CalcAndromedaScoreFast(args, null, 20, true, new CachedAndromedaScoreDynamic(100), sequence,
                new Modification2[0], new Modification2[0], new int[0], masses, intensities, 2, 0, out _, out _, out _,
                out PeakAnnotation[] annotation, FragmentationType.ethcd, null, AminoAcids.CalcMonoisotopicMass(sequence),
                new double[0], new char[0], null, null, out _, out EthcdSeriesType ethcdType, false, null, null);
            Assert.Equal(EthcdSeriesType.Cid, ethcdType);
            Assert.Contains("b2", PeakAnnotation.ToStrings(annotation));
        }

        [Fact]
        public void RankPredictionRanksByPredictedValue() {
            // CreateAnnot fills the series annotation tables, so it must run before ySeriesAnnot
            // and bSeriesAnnot are indexed.
            FragmentSeries.CreateAnnot();
            var values = new Dictionary<PeakAnnotation, double> {
                { FragmentSeries.ySeriesAnnot[0], 5 }, { FragmentSeries.ySeriesAnnot[1], 50 }
            };
            // Ranks follow descending predicted value: y2 with 50 gets rank 0, y1 with 5 gets rank
            // 1, and b1, which has no value, comes last with rank 2.
            short[] ranks = new RankProbe().Ranks(values, new[] {
                FragmentSeries.ySeriesAnnot[0], FragmentSeries.bSeriesAnnot[0], FragmentSeries.ySeriesAnnot[1]
            });
            Assert.Equal(new short[] { 1, 2, 0 }, ranks);
        }

        /// <summary>
        /// Makes GetRank callable from the test through Ranks. GetRanks returns null because only
        /// GetRank is used here.
        /// </summary>
        private class RankProbe : RankPredictionModel {
            public override short[] GetRanks(FragmentationType fragType, int charge, string sequence,
                PeptideModificationState varMods, PeakAnnotation[] annotation, MsLib.Analyzer.MsmsMassAnalyzer massAnalyzer) {
                return null;
            }

            public short[] Ranks(Dictionary<PeakAnnotation, double> values, PeakAnnotation[] annotation) {
                return GetRank(values, annotation);
            }
        }
    }
}
