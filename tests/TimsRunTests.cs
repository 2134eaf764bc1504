/*
 * Builds two simulated ion-mobility DDA runs, each a folder holding a text peak list and a SQLite
 * analysis.tdf. It then runs the command-line program on them with a parameter file made from its
 * --create template and checks the tables the program writes. WriteRun simulates the frames,
 * precursors and peaks, AddPeak bins each peak into a dictionary keyed by frame and scan, and
 * WriteTdf turns that dictionary and the frame and precursor lists into the two files. The test
 * reads peptides, evidence, protein groups and all peptides back from combined/txt and checks the
 * sequences, the proteins and the shape of the mobility data.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using static Tests.WorkflowRunTests;

namespace Tests
{
    // A whole TIMS-DDA run of DorleRaCmd on two Bruker .d folders in the stand-in's layout (analysis.tdf
    // SQLite and the analysis.tdf_bin peak list) with the peptides and proteins of WorkflowRunTests.
    public class TimsRunTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test works in its own randomly named
        /// folder, which Dispose removes with everything in it.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "TimsRunTests_" + Guid.NewGuid().ToString("N"));

        public TimsRunTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Sums the residue masses of the sequence and adds one water; below, the m/z of a charge-2
        /// ion is (Mass + k·Neutron)/2 + Proton.
        /// </summary>
        private static double Mass(string seq) => seq.Sum(c => Residues[c]) + Water;

        // m/z = 0.0005 index and 1/K0 = 1.45 - 0.02 scan, 40 scans a frame, an MS1 frame a second. Each
        // peptide elutes as a doubly charged isotope envelope over a few scans of mobility, and two PASEF
        // MS/MS near its apex hold its b and y ions; features of decoy and third-protein peptides each get
        // one MS/MS of random peaks and a few of their fragments, whose hits fall below the FDR threshold.
        private static void WriteRun(string path, double scale, double shift, double stretch)
        {
            // Peaks keyed by (frame, scan), each a map from m/z index to summed intensity; Add is
            // AddPeak bound to this dictionary.
            var peaks = new Dictionary<(int, int), Dictionary<int, int>>();
            void Add(int frame, int scan, double mz, double intensity) => AddPeak(peaks, frame, scan, mz, intensity);
            // Peptide feature i has its apex at 20 + 15i s and its scan at 6 + (i·7 mod 10), so
            // scans run from 6 to 15 (i = 2 gives 6 + 4 = 10). The 40 noise features cycle through
            // NoisePeptides every 3.7 s from 10 s, at scans 26 to 35. With the ±4 scan spread, the
            // two kinds never share a scan. msms is how many MS/MS spectra a feature gets.
            var features = PeptidesA.Concat(PeptidesB).Select((s, i) => (s, t: 20 + 15.0 * i, scan: 6 + i * 7 % 10, msms: 2))
                .Concat(Enumerable.Range(0, 40).Select(j => (s: NoisePeptides[j % NoisePeptides.Length], t: 10 + 3.7 * j, scan: 26 + j * 3 % 10, msms: 1)))
                .ToArray();
            var frames = new List<(int, double, int)>();
            var precursors = new List<object[]>();
            var rows = new List<(string, object[])>();
            // Holds the (feature, repetition) pairs already fragmented, so each MS/MS fires once
            // even though its trigger time stays passed in later seconds.
            var done = new HashSet<(int, int)>();
            // A fixed seed gives both runs the same noise spectra and gives every test run the
            // same data.
            var random = new Random(7);
            int id = 0;
            // Adds one MS1 frame per second until 20 s past the latest apex after stretching and
            // shifting; in run2, an apex at 100 s moves to 100·1.03 + 2 = 105 s.
            for (double t = 0; t < features.Max(f => f.t) * stretch + shift + 20; t++)
            {
                // The MS1 frame's id is the parent of the MS/MS frames added in this second and
                // the base of their time offsets.
                int ms1 = ++id;
                frames.Add((id, t, 0));
                foreach (var f in features)
                {
                    // Gaussian elution of width 3 s around the stretched, shifted apex; lambda
                    // grows with mass and sets how the isotopes share the signal.
                    double elution = Math.Exp(-0.5 * Math.Pow((t - f.t * stretch - shift) / 3, 2)), lambda = 0.000555 * Mass(f.s);
                    // Elution above 0.01 keeps only frames within about 9.1 s of the apex
                    // (exp(-0.5·(9.1/3)²) ≈ 0.01); k covers the first four isotopes, over nine
                    // scans.
                    for (int k = 0; k < 4 && elution > 0.01; k++)
                        for (int ds = -4; ds <= 4; ds++)
                        {
                            // Each isotope gets its Poisson share exp(-λ)λ^k/k! (the array holds
                            // k!), multiplied by a mobility Gaussian of width 1.5 scans; noise
                            // features get 0.4 of the height. For a mass of 1000, λ = 0.555, so
                            // the monoisotopic peak at the apex is 3000·0.574 ≈ 1722 and the one
                            // four scans off is about 49.
                            double intensity = 3000 * scale * (f.msms == 2 ? 1 : 0.4) * elution * Math.Exp(-lambda) * Math.Pow(lambda, k) /
                                new[] { 1, 1, 2, 6 }[k] * Math.Exp(-0.5 * Math.Pow(ds / 1.5, 2));
                            // Peaks under 30 are left out, which trims the edges of faint
                            // envelopes.
                            if (intensity >= 30) Add(id, f.scan + ds, (Mass(f.s) + k * Neutron) / 2 + Proton, intensity);
                        }
                }
                for (int n = 0; n < features.Length; n++)
                    for (int r = 0; r < features[n].msms; r++)
                    {
                        var f = features[n];
                        // A two-MS/MS feature fires repetition 0 at the first whole second at or
                        // after apex − 1.5, and repetition 1 at or after the apex; a one-MS/MS
                        // feature fires at the apex.
                        if (done.Contains((n, r)) || t < f.t * stretch + shift - 1.5 * (f.msms - 1 - r)) continue;
                        done.Add((n, r));
                        // Type 8 marks an MS/MS frame; adding 0.01 s per frame since the MS1 frame
                        // keeps the frames of one second in order after their MS1.
                        frames.Add((++id, t + 0.01 * (id - ms1), 8));
                        // The isolated m/z is the monoisotopic peak (k = 0) of the charge-2
                        // envelope.
                        double mz = Mass(f.s) / 2 + Proton;
                        // Fields 0–7 form the Precursors row: id, parent frame, largest, average
                        // and monoisotopic m/z, charge, scan and intensity. Fields 8–10 are the
                        // MS/MS frame and the isolated scan range, from 3 below to 4 above the
                        // feature's scan.
                        precursors.Add(new object[] { precursors.Count + 1, ms1, mz, mz + 0.5, mz, 2, f.scan, 1e4, id, f.scan - 3, f.scan + 4 });
                        // Real features get their fragments scaled with the run. Noise features
                        // get 40 random peaks between 100 and 1500 m/z with intensities of 100 to
                        // 200, plus every fifth fragment (indices 1, 6, 11, …) at 150.
                        var fragments = f.msms == 2 ? Fragments(f.s).Select(x => (x.Item1, x.Item2 / 100 * scale))
                            : Enumerable.Range(0, 40).Select(x => (100 + 1400 * random.NextDouble(), 100 * (1 + random.NextDouble())))
                                .Concat(Fragments(f.s).Where((x, q) => q % 5 == 1).Select(x => (x.Item1, 150.0)));
                        // Each fragment spreads over seven scans with the same 1.5-scan Gaussian,
                        // divided by 2.5.
                        foreach (var (x, y) in fragments)
                            for (int ds = -3; ds <= 3; ds++)
                                Add(id, f.scan + ds, x, y * Math.Exp(-0.5 * Math.Pow(ds / 1.5, 2)) / 2.5);
                    }
            }
            foreach (object[] p in precursors)
            {
                // Only the first eight fields belong in the Precursors table.
                rows.Add(("INSERT INTO Precursors VALUES (?, ?, ?, ?, ?, ?, ?, ?)", p.Take(8).ToArray()));
                // Orders the fields as Frame, Precursor, ScanNumBegin, ScanNumEnd and IsolationMz;
                // isolation width 2 and collision energy 30 are fixed in the statement.
                rows.Add(("INSERT INTO PasefFrameMsMsInfo VALUES (?, ?, ?, ?, ?, 2, 30)", new[] { p[8], p[0], p[9], p[10], p[2] }));
            }
            // The extra SQL creates the two precursor tables whose rows were gathered above.
            WriteTdf(path, peaks, frames, "CREATE TABLE Precursors (Id INTEGER, Parent INTEGER, LargestPeakMz REAL, AverageMz REAL, " +
                "MonoisotopicMz REAL, Charge INTEGER, ScanNumber REAL, Intensity REAL); CREATE TABLE PasefFrameMsMsInfo (Frame INTEGER, " +
                "Precursor INTEGER, ScanNumBegin INTEGER, ScanNumEnd INTEGER, IsolationMz REAL, IsolationWidth REAL, CollisionEnergy REAL)", rows);
        }

        // Sums a peak into the peaks of a frame's mobility scan, at its m/z index.
        internal static void AddPeak(Dictionary<(int, int), Dictionary<int, int>> peaks, int frame, int scan, double mz, double intensity)
        {
            // Creates the dictionary for a (frame, scan) when its first peak arrives.
            if (!peaks.TryGetValue((frame, scan), out var d)) peaks[(frame, scan)] = d = new Dictionary<int, int>();
            // Bins m/z by 0.0005, so 500.25 gives index 1000500; peaks that round to the same
            // index in one scan add up.
            int index = (int)Math.Round(mz / 0.0005);
            d.TryGetValue(index, out int old);
            // The intensity is truncated to whole counts before it is added, so 30.9 adds 30.
            d[index] = old + (int)intensity;
        }

        // A .d folder: the peaks in analysis.tdf_bin; in analysis.tdf the frames (id, time, MS/MS type) of 40
        // scans and the acquisition's own tables with their rows.
        internal static void WriteTdf(string path, Dictionary<(int, int), Dictionary<int, int>> peaks, List<(int, double, int)> frames,
            string tables, List<(string, object[])> rows)
        {
            Directory.CreateDirectory(path);
            // The first line gives the same 0.0005 m/z step and 1/K0 = 1.45 − 0.02·scan as the
            // simulation. Then comes one line per peak, "frame scan index intensity", sorted by
            // frame, then scan, then index.
            File.WriteAllLines(Path.Combine(path, "analysis.tdf_bin"), new[] { "calibration 0 0.0005 1.45 -0.02" }.Concat(
                peaks.OrderBy(p => p.Key).SelectMany(p => p.Value.OrderBy(x => x.Key).Select(x => $"{p.Key.Item1} {p.Key.Item2} {x.Key} {x.Value}"))));
            using (var connection = new SQLiteConnection("Data Source=" + Path.Combine(path, "analysis.tdf")))
            {
                connection.Open();
                // One command serves every statement; Run swaps its text and its unnamed
                // parameters, which fill the ? placeholders in order.
                var cmd = new SQLiteCommand(connection);
                void Run(string sql, params object[] values)
                {
                    cmd.CommandText = sql;
                    cmd.Parameters.Clear();
                    foreach (object v in values) cmd.Parameters.AddWithValue(null, v);
                    cmd.ExecuteNonQuery();
                }
                // The statement ends by opening a transaction, so all the inserts are committed
                // together at the end.
                Run("CREATE TABLE GlobalMetadata (Key TEXT, Value TEXT); CREATE TABLE Frames (Id INTEGER, Time REAL, Polarity TEXT, MsMsType INTEGER, " +
                    "TimsId INTEGER, MaxIntensity REAL, SummedIntensities REAL, NumScans INTEGER); " + tables + "; BEGIN");
                foreach (var (frame, time, type) in frames)
                {
                    // DefaultIfEmpty(0) gives a frame with no peaks a maximum and a sum of 0,
                    // instead of letting Max throw on an empty sequence.
                    var ints = peaks.Where(p => p.Key.Item1 == frame).SelectMany(p => p.Value.Values).DefaultIfEmpty(0).ToArray();
                    // Every frame is written with positive polarity and 40 scans.
                    Run("INSERT INTO Frames VALUES (?, ?, '+', ?, 0, ?, ?, 40)", frame, time, type, ints.Max(), ints.Sum());
                }
                foreach (var (sql, values) in rows) Run(sql, values);
                // Closes the transaction that was opened with the tables.
                Run("COMMIT");
            }
        }

        [Fact]
        public void TimsDdaRunWritesTheTablesOfTheMeasuredProteins()
        {
            // run2 has 0.7 of run1's intensity, and its times are stretched by 3 % and shifted by
            // 2 s.
            WriteRun(Path.Combine(dir, "run1.d"), 1, 0, 1);
            WriteRun(Path.Combine(dir, "run2.d"), 0.7, 2, 1.03);
            string fasta = Path.Combine(dir, "proteins.fasta");
            File.WriteAllLines(fasta, new[]
            {
                ">sp|PROTA|PROTA_TEST Protein A", Protein(PeptidesA), ">sp|PROTB|PROTB_TEST Protein B", Protein(PeptidesB),
                ">sp|PROTC|PROTC_TEST Protein C", Protein(PeptidesC)
            });
            // The template of --create, edited as a user does for Bruker TIMS data: the run type, the
            // instrument and the TIMS settings the desktop program gives.
            string mqpar = Path.Combine(dir, "mqpar.xml");
            // --create writes the default parameter file, which is then loaded, edited and saved
            // back.
            Assert.Equal(0, ProgramRunner.Run("DorleRaCmd.exe", "--create \"" + mqpar + "\"", out string output));
            XDocument doc = XDocument.Load(mqpar);
            // Takes the first parameter group, which both files use through paramGroupIndices 0.
            XElement root = doc.Root, group = root.Element("parameterGroups").Element("parameterGroup");
            void SetList(string name, string tag, params string[] values) =>
                root.Element(name).ReplaceNodes(values.Select(v => new XElement(tag, v)));
            // Each per-file list holds one entry per file, in the order of filePaths.
            SetList("filePaths", "string", Path.Combine(dir, "run1.d"), Path.Combine(dir, "run2.d"));
            SetList("experiments", "string", "e1", "e2");
            SetList("fractions", "short", "32767", "32767");
            SetList("ptms", "boolean", "False", "False");
            SetList("paramGroupIndices", "int", "0", "0");
            SetList("referenceChannel", "string", "", "");
            root.Element("numThreads").Value = "2";
            group.Element("lcmsRunType").Value = "TIMS-DDA";
            group.Element("msInstrument").Value = "2";
            group.Element("timsHalfWidth").Value = "6";
            group.Element("timsStep").Value = "3";
            group.Element("timsResolution").Value = "32000";
            group.Element("timsMinMsmsIntensity").Value = "1.5";
            WorkflowRunTests.SetFasta(root, fasta);
            doc.Save(mqpar);
            // Runs the whole processing on the saved file; the outputs read below are under
            // combined in the test folder.
            WorkflowRunTests.RunOnThreads(mqpar);
            // The main search takes the PASEF spectra as collision-induced, as the first search does.
            string andromeda = Path.Combine(dir, "combined", "andromeda");
            Assert.Contains("fragmentation type=HCD", File.ReadAllLines(Path.Combine(andromeda, "allSpectra.apar")));
            Assert.Contains("fragmentation=HCD", File.ReadAllLines(Path.Combine(andromeda, "allSpectra.iso_0.apl")));
            string txt = Path.Combine(dir, "combined", "txt");
            var peptides = Column(Path.Combine(txt, "peptides.txt"), "Sequence");
            // The identified peptides must be exactly those of proteins A and B, in any order, so
            // no noise peptide and no protein C peptide may pass.
            Assert.Equal(PeptidesA.Concat(PeptidesB).OrderBy(s => s), peptides.OrderBy(s => s));
            var evidence = Column(Path.Combine(txt, "evidence.txt"), "Sequence");
            Assert.Contains(PeptidesA[1], evidence);
            Assert.DoesNotContain(PeptidesC[0], evidence);
            // Every evidence row must have a 1/K0 value.
            Assert.DoesNotContain("", Column(Path.Combine(txt, "evidence.txt"), "1/K0"));
            // The mobility profile of each evidence lists its 1/K0 values rising, with their own indices.
            double[][] Lists(string name) => Column(Path.Combine(txt, "evidence.txt"), name).Select(x =>
                x.Split(';').Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray()).ToArray();
            // 1/K0 falls by 0.02 per scan, so rising 1/K0 values go with falling indices; scans 10
            // and 9 give 1.25 and 1.27.
            Assert.All(Lists("1/K0 values"), k0 => Assert.All(Enumerable.Range(1, k0.Length - 1), j => Assert.True(k0[j] > k0[j - 1])));
            Assert.All(Lists("Ion mobility indices"), ind => Assert.All(Enumerable.Range(1, ind.Length - 1), j => Assert.True(ind[j] < ind[j - 1])));
            var proteins = string.Join(";", Column(Path.Combine(txt, "proteinGroups.txt"), "Protein IDs"));
            Assert.Contains("PROTA", proteins);
            Assert.Contains("PROTB", proteins);
            Assert.DoesNotContain("PROTC", proteins);
            // Each data point of a feature is one frame of one mobility slice of one isotopic peak.
            string all = Path.Combine(txt, "allPeptides.txt");
            // Reads an integer column of allPeptides.txt.
            int[] Ints(string name) => Column(all, name).Select(int.Parse).ToArray();
            int[] points = Ints("Number of data points"), frames = Ints("Number of frames"), isotopes = Ints("Number of isotopic peaks");
            double[] mobility = Column(all, "Ion mobility index length").Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            Assert.NotEmpty(points);
            // With slices every 3 indices, as timsStep sets, a feature with an index length of 12
            // over 5 frames and 2 isotopes has at most 2·5·(12/3 + 1) = 50 points.
            Assert.All(Enumerable.Range(0, points.Length), i => Assert.InRange<double>(points[i], 1, isotopes[i] * frames[i] * (mobility[i] / 3 + 1)));
        }
    }
}
