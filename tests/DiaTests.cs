/*
 * Builds DIA test inputs for two doubly charged peptides, edits the parameter template from
 * --create, runs the workflow and checks its results. The inputs are a tab-separated spectral
 * library, a text-layout Thermo raw file with profile MS1 and windowed MS2 scans, and a TIMS run
 * with DDA evidence and msms tables. The shared static tables Residues, Peptides, Windows and
 * MobilityScans drive both the library and the simulated data, so masses, isolation windows and
 * mobility scans agree. Results are read from evidence.txt (retention time, and 1/K0 difference
 * for TIMS) or from the per-window slice files. Each test instance works in its own temporary
 * directory, created in the constructor and deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Dia.Data;
using DorleRaLibS.Domains.Peptides.Dia.DataSimple;
using DorleRaLibS.Domains.Peptides.Dia.Library;
using DorleRaLibS.Domains.Peptides.Dia.Old;
using Xunit;

namespace Tests
{
    // The DIA library search: a spectral library in the tab-separated layout SimpleLibraryParser reads,
    // matched by the program's DIA steps against a Thermo raw file (in the stand-in's text layout) whose
    // MS2 scans cycle through two isolation windows; and on TIMS data, a library of DDA tables matched
    // against dia-PASEF frames.
    public class DiaTests : IDisposable
    {
        /// <summary>
        /// The Guid suffix gives every test instance its own directory, so fixed names inside it
        /// such as run.raw, library.tsv and mqpar.xml never collide between tests.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "DiaTests_" + Guid.NewGuid().ToString("N"));

        public DiaTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // The recursive delete also removes everything the workflow wrote under dir, such as
            // combined/txt.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// These are monoisotopic residue masses, looked up for every letter of a sequence; a
        /// letter missing here would throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<char, double> Residues = new Dictionary<char, double>
        {
            {'G', 57.02146}, {'A', 71.03711}, {'S', 87.03203}, {'P', 97.05276}, {'V', 99.06841}, {'T', 101.04768},
            {'L', 113.08406}, {'I', 113.08406}, {'N', 114.04293}, {'D', 115.02694}, {'Q', 128.05858}, {'K', 128.09496},
            {'E', 129.04259}, {'H', 137.05891}, {'F', 147.06841}, {'R', 156.10111}, {'Y', 163.06333}, {'W', 186.07931}
        };
        /// <summary>
        /// Neutron is the spacing between neighbouring isotope peaks of an envelope, before
        /// division by the charge.
        /// </summary>
        private const double Proton = 1.007276, Water = 18.010565, Neutron = 1.003355;

        // Each peptide is doubly charged, elutes at its own time and falls into its own isolation window.
        private static readonly (string Sequence, string Protein, double Rt)[] Peptides =
        {
            ("GLSDYNAVEPK", "PROTA", 2.0), ("NLQEPSWGAVIR", "PROTB", 3.0)
        };
        /// <summary>
        /// Windows are tested as half-open ranges [Min, Max), so a precursor at exactly 640 belongs
        /// to the second window.
        /// </summary>
        private static readonly (double Min, double Max)[] Windows = { (550, 640), (640, 730) };

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator on any locale; the format keeps
        /// at most six decimals and drops trailing zeros, so 2.0 is written as "2".
        /// </summary>
        private static string F(double x) => x.ToString("0.######", CultureInfo.InvariantCulture);

        /// <summary>
        /// Worked example: GLSDYNAVEPK has residues summing to 1173.56658; adding water and
        /// dividing by 2 gives 595.78857, and adding a proton gives 596.79585, inside Windows[0].
        /// NLQEPSWGAVIR gives 685.36476, inside Windows[1].
        /// </summary>
        private static double PrecursorMz(string seq) => (seq.Sum(c => Residues[c]) + Water) / 2 + Proton;

        // Six singly charged y ions of the peptide, y3 to y8, with their library intensities.
        private static (char Type, int Number, double Mz, double Intensity)[] Fragments(string seq) =>
            Enumerable.Range(3, 6).Select(n => ('y', n, seq.Skip(seq.Length - n).Sum(c => Residues[c]) + Water + Proton, 1000.0 * (9 - n)))
                .ToArray();

        /// <summary>
        /// One row is written per fragment, so twelve rows follow the header; TransitionGroupId
        /// seq_2 ties a precursor's six rows together, and Decoy 0 makes every row a target.
        /// </summary>
        private static void WriteLibrary(string path)
        {
            var lines = new List<string>
            {
                "TransitionGroupId\tPrecursorMz\tPrecursorCharge\tDecoy\tProteinId\tModifiedPeptideSequence\tNormalizedRetentionTime\t" +
                "ProductMz\tProductCharge\tLibraryIntensity\tFragmentType\tFragmentSeriesNumber"
            };
            foreach (var (seq, protein, rt) in Peptides)
            {
                foreach (var (type, number, mz, intensity) in Fragments(seq))
                {
                    // Worked example: the y3 ion of GLSDYNAVEPK is EPK, 354.19031 plus water plus
                    // a proton, giving 373.20815; its intensity is 1000 × (9 − 3) = 6000, falling
                    // to 1000 for y8.
                    lines.Add(string.Join("\t", seq + "_2", F(PrecursorMz(seq)), "2", "0", protein, seq, F(rt), F(mz), "1", F(intensity),
                        type.ToString(), number.ToString()));
                }
            }
            File.WriteAllLines(path, lines);
        }

        // An m/z peak in profile mode: 13 points 1.5 mDa apart.
        private static void AddPeak(List<(double, double)> peaks, double mz, double height)
        {
            // The Gaussian sigma is 3 mDa, so the outermost points at ±9 mDa keep exp(−4.5), about
            // 1.1 % of the height.
            for (int j = -6; j <= 6; j++)
            {
                peaks.Add((mz + j * 0.0015, height * Math.Exp(-0.5 * Math.Pow(j * 0.0015 / 0.003, 2))));
            }
        }

        private static string Scan(int scan, double rt, List<(double, double)> peaks, string ms2Fields)
        {
            // Sorting the pairs by m/z keeps masses and intensities aligned, because peaks of
            // different isotopes and peptides are appended in no particular order.
            var sorted = peaks.OrderBy(p => p.Item1).ToArray();
            // A null ms2Fields marks an MS1 scan; for MS2 the caller's fields, which end with a
            // tab, are placed before masses.
            return "scan=" + scan + "\trt=" + F(rt) + "\torder=" + (ms2Fields == null ? "Ms" : "Ms2") +
                   "\tpolarity=Positive\tanalyzer=MassAnalyzerFTMS\tdata=Profile\t" + (ms2Fields ?? "") + "masses=" +
                   string.Join(",", sorted.Select(p => F(p.Item1))) + "\tintensities=" + string.Join(",", sorted.Select(p => F(p.Item2)));
        }

        // Cycles of an MS1 scan and one MS2 scan per isolation window. A peptide's precursor envelope shows in
        // the MS1 scans and its fragments (shifted by fragmentShift) in the MS2 scans of its window, while it
        // elutes.
        private static void WriteRawFile(string path, double fragmentShift)
        {
            var lines = new List<string>();
            int scan = 1;
            // width is the elution sigma in minutes and cycle the spacing of MS1 scans; the rt
            // loop from 1.5 up to 3.5 gives about 134 cycles of three scans each.
            const double width = 0.04, cycle = 0.015;
            for (double rt = 1.5; rt < 3.5; rt += cycle)
            {
                var ms1 = new List<(double, double)>();
                var ms2 = Windows.Select(_ => new List<(double, double)>()).ToArray();
                foreach (var (seq, _, apex) in Peptides)
                {
                    double elution = Math.Exp(-0.5 * Math.Pow((rt - apex) / width, 2));
                    // The elution factor falls below 0.01 at about 3.03 sigma, so a peptide only
                    // contributes within roughly ±0.12 minutes of its apex.
                    if (elution < 0.01) continue;
                    double mass = seq.Sum(c => Residues[c]) + Water;
                    // lambda is the Poisson mean of the isotope envelope; for GLSDYNAVEPK (mass
                    // 1191.58) it is about 0.661, giving relative heights of about 0.516 for k = 0
                    // and 0.341 for k = 1.
                    double lambda = 0.000555 * mass;
                    for (int k = 0; k < 5; k++)
                    {
                        // The Aggregate computes k!; for k = 0 the range is empty and the seed 1
                        // is returned.
                        double isotope = Math.Exp(-lambda) * Math.Pow(lambda, k) / Enumerable.Range(1, k).Aggregate(1, (a, b) => a * b);
                        AddPeak(ms1, (mass + k * Neutron) / 2 + Proton, 1e7 * elution * isotope);
                    }
                    // The window is found with the same half-open test as the library side, giving
                    // index 0 for GLSDYNAVEPK and 1 for NLQEPSWGAVIR.
                    int w = Array.FindIndex(Windows, x => PrecursorMz(seq) >= x.Min && PrecursorMz(seq) < x.Max);
                    foreach (var (_, _, mz, intensity) in Fragments(seq))
                    {
                        // fragmentShift moves only the measured fragments, while the library keeps
                        // the unshifted m/z, so a nonzero shift moves data away from the library
                        // values.
                        AddPeak(ms2[w], mz + fragmentShift, 100 * intensity * elution);
                    }
                }
                // Scan numbers run on across MS1 and MS2 scans, three per cycle.
                lines.Add(Scan(scan++, rt, ms1, null));
                for (int w = 0; w < Windows.Length; w++)
                {
                    double center = (Windows[w].Min + Windows[w].Max) / 2;
                    // The MS2 scans follow the MS1 scan by 0.005 and 0.010 minutes, keeping them
                    // inside the 0.015-minute cycle. The precursor field carries the window centre
                    // (595 or 685), and the trailer carries the isolation width, 90.
                    lines.Add(Scan(scan++, rt + 0.005 * (w + 1), ms2[w], "precursors=" + F(center) +
                        "\tactivations=HigherEnergyCollisionalDissociation\tenergies=28\ttrailer=MS2 Isolation Width:=" +
                        F(Windows[w].Max - Windows[w].Min) + "\t"));
                }
            }
            File.WriteAllLines(path, lines);
        }

        // A dia-PASEF run in the stand-in's Bruker layout (TimsRunTests.WriteTdf): each second an MS1 frame and a
        // frame of each window group, the g-th group isolating Windows[g] in the mobility scans 0 to 19 and the
        // other window in the scans 20 to 39. Each peptide elutes at its own mobility scan, in the lower half, so its
        // fragments are in the frames of the group of its window.
        private static readonly int[] MobilityScans = { 7, 16 };

        private static void WriteTimsRun(string path)
        {
            // Peaks are keyed by frame id and mobility scan and are filled through
            // TimsRunTests.AddPeak.
            var peaks = new Dictionary<(int, int), Dictionary<int, int>>();
            // Each frame entry holds its id, its time in seconds, and 0 for the MS1 frame or 9 for
            // a window-group frame.
            var frames = new List<(int, double, int)>();
            var rows = new List<(string, object[])>();
            int id = 0;
            // The run spans seconds 90 to 209, three frames per second; the peptides peak at 60 ×
            // Rt, that is 120 s and 180 s.
            for (double t = 90; t < 210; t++)
            {
                // Because id is incremented for each frame, it points at the last group frame once
                // the group loop ends. id − Windows.Length is therefore this second's MS1 frame,
                // and adding group gives that group's frame.
                frames.Add((++id, t, 0));
                for (int g = 1; g <= Windows.Length; g++)
                {
                    frames.Add((++id, t + 0.3 * g, 9));
                    // Each MS/MS frame id is linked to its 1-based window group.
                    rows.Add(("INSERT INTO DiaFrameMsMsInfo VALUES (?, ?)", new object[] { id, g }));
                }
                for (int i = 0; i < Peptides.Length; i++)
                {
                    var (seq, _, apex) = Peptides[i];
                    double elution = Math.Exp(-0.5 * Math.Pow((t - 60 * apex) / 2.4, 2)), mass = seq.Sum(c => Residues[c]) + Water;
                    double lambda = 0.000555 * mass;
                    // The +1 turns the window index into the 1-based group number used in
                    // DiaFrameMsMsInfo.
                    int group = Array.FindIndex(Windows, x => PrecursorMz(seq) >= x.Min && PrecursorMz(seq) < x.Max) + 1;
                    // Far from the apex the elution factor stops the loop before any peak is
                    // added. Near it, peaks spread over ±4 mobility scans with a sigma of 1.5
                    // scans.
                    for (int ds = -4; ds <= 4 && elution > 0.01; ds++)
                    {
                        double mobility = Math.Exp(-0.5 * Math.Pow(ds / 1.5, 2));
                        for (int k = 0; k < 4; k++)
                            TimsRunTests.AddPeak(peaks, id - Windows.Length, MobilityScans[i] + ds, (mass + k * Neutron) / 2 + Proton,
                                3000 * elution * mobility * Math.Exp(-lambda) * Math.Pow(lambda, k) / new[] { 1, 1, 2, 6 }[k]);
                        foreach (var (_, _, mz, intensity) in Fragments(seq))
                            TimsRunTests.AddPeak(peaks, id - Windows.Length + group, MobilityScans[i] + ds, mz, intensity / 20 * elution * mobility);
                    }
                }
            }
            for (int g = 0; g < Windows.Length; g++)
                for (int half = 0; half < 2; half++)
                {
                    // For group g, scans 0 to 19 isolate Windows[g] and scans 20 to 39 isolate the
                    // next window modulo the count. Group 1 therefore isolates 550–640 (centre
                    // 595, width 90) in its lower half, and group 2 reverses this.
                    var (min, max) = Windows[(g + half) % Windows.Length];
                    rows.Add(("INSERT INTO DiaFrameMsMsWindows VALUES (?, ?, ?, ?, ?, 30)", new object[] { g + 1, 20 * half, 20 * half + 19, (min + max) / 2, max - min }));
                }
            TimsRunTests.WriteTdf(path, peaks, frames, "CREATE TABLE DiaFrameMsMsInfo (Frame INTEGER, WindowGroup INTEGER); CREATE TABLE " +
                "DiaFrameMsMsWindows (WindowGroup INTEGER, ScanNumBegin INTEGER, ScanNumEnd INTEGER, IsolationMz REAL, IsolationWidth REAL, " +
                "CollisionEnergy REAL)", rows);
        }

        // A library of a TIMS DDA run: its evidence and msms tables, with each peptide's calibrated 1/K0 and a
        // retention time 0.02 minutes off the run's.
        private static void WriteTimsLibrary(string evidence, string msms)
        {
            // The MS/MS IDs column holds i, which matches the msms id. The calibrated retention
            // times are 1.98 and 3.02, the calibrated 1/K0 values are 1.45 − 0.02 × 7 = 1.31 and
            // 1.45 − 0.02 × 16 = 1.13, and the empty Reverse field marks targets.
            File.WriteAllLines(evidence, new[]
            {
                "Sequence\tModified sequence\tProteins\tMS/MS IDs\tType\tReverse\tCharge\tCalibrated retention time\t" +
                "Calibrated retention time start\tCalibrated retention time finish\tRetention time\tIntensity\tCalibrated 1/K0"
            }.Concat(Peptides.Select((p, i) => string.Join("\t", p.Sequence, "_" + p.Sequence + "_", p.Protein, i, "MULTI-MSMS", "", 2,
                F(p.Rt + 0.02 * (2 * i - 1)), F(p.Rt - 0.1), F(p.Rt + 0.1), F(p.Rt), 1e6, F(1.45 - 0.02 * MobilityScans[i])))));
            // Matches lists y3;y4;…;y8 with intensities 6000 down to 1000, in the same order.
            File.WriteAllLines(msms, new[] { "id\tMatches\tIntensities\tScore" }.Concat(Peptides.Select((p, i) => string.Join("\t", i,
                string.Join(";", Fragments(p.Sequence).Select(f => f.Type + f.Number.ToString())),
                string.Join(";", Fragments(p.Sequence).Select(f => F(f.Intensity))), 150))));
        }

        /// <summary>
        /// All children of the named element are replaced by one child per value; if the element is
        /// absent, Element returns null and the call throws NullReferenceException.
        /// </summary>
        private static void SetList(XElement parent, string name, string tag, params string[] values) =>
            parent.Element(name).ReplaceNodes(values.Select(v => new XElement(tag, v)));

        // The template of --create, edited as a user does for a DIA run of the raw file with a spectral library,
        // which setLibrary names in the parameter group.
        private string WriteParameterFile(string raw, string runType, Action<XElement> setLibrary)
        {
            string fasta = Path.Combine(dir, "proteins.fasta");
            File.WriteAllLines(fasta, Peptides.SelectMany(p => new[] { ">sp|" + p.Protein + "|" + p.Protein + "_TEST", "MK" + p.Sequence + "GG" }));
            string path = Path.Combine(dir, "mqpar.xml");
            // The template comes from a separate process running DorleRaCmd.exe --create, which
            // must exit with 0.
            Assert.Equal(0, ProgramRunner.Run("DorleRaCmd.exe", "--create \"" + path + "\"", out _));
            XDocument doc = XDocument.Load(path);
            XElement root = doc.Root;
            // Each per-file list gets exactly one entry, one for each entry of filePaths.
            SetList(root, "filePaths", "string", raw);
            SetList(root, "experiments", "string", "e1");
            SetList(root, "fractions", "short", "32767");
            SetList(root, "ptms", "boolean", "False");
            SetList(root, "paramGroupIndices", "int", "0");
            SetList(root, "referenceChannel", "string", "");
            root.Element("numThreads").Value = "1";
            // The task runner is started with mono rather than dotnet.
            root.Element("useDotNetCore").Value = "False";
            WorkflowRunTests.SetFasta(root, fasta);
            XElement group = root.Element("parameterGroups").Element("parameterGroup");
            group.Element("lcmsRunType").Value = runType;
            setLibrary(group);
            // Every named element must already exist in the template's parameter group, because
            // the values are assigned without a null check.
            foreach (var (name, value) in new[]
                     {
                         ("diaScoreN", "7"), ("diaMinScore", "1.99"), ("diaMassWindowFactor", "3.3"), ("diaNoMl", "True"),
                         ("diaCorrThresholdFeatureClustering", "0.85"), ("diaPrecTolPpmFeatureClustering", "2"),
                         ("diaFragTolPpmFeatureClustering", "2"), ("diaTopNForQuant", "10")
                     })
            {
                group.Element(name).Value = value;
            }
            doc.Save(path);
            return path;
        }

        // The library search's matches of the run, from the slice files it writes.
        private (string Sequence, bool IsDecoy)[] Matches()
        {
            // The slice files sit under the base path of run.raw, one per window index 0 and 1.
            string basePath = DorleRaTasks.GetPosLayerBasePath(Path.Combine(dir, "run.raw"));
            return Enumerable.Range(0, Windows.Length).SelectMany(i => DiaDataFactorySimple.Read(basePath, i).Matches)
                .Select(m => (m.Sequence, m.IsDecoy)).ToArray();
        }

        private string[] Column(string name) => WorkflowRunTests.Column(Path.Combine(dir, "combined", "txt", "evidence.txt"), name);

        // Runs the program's jobs for the parameter file, all of them or up to and including lastStep.
        private void Run(double fragmentShift, string lastStep)
        {
            string raw = Path.Combine(dir, "run.raw"), library = Path.Combine(dir, "library.tsv");
            WriteRawFile(raw, fragmentShift);
            WriteLibrary(library);
            string mqpar = WriteParameterFile(raw, "MaxDIA", group =>
            {
                group.Element("diaLibraryType").Value = "1";
                SetList(group, "diaLibraryPaths", "string", library);
            });
            var args = new List<string> { mqpar };
            if (lastStep != null)
            {
                var model = new WorkflowModel();
                model.ReadParameterFile(mqpar, out _);
                // Job names are the message prefixes of GetAllJobs. Asserting membership first
                // keeps IndexOf from returning −1, and the 1-based position passed to -e stops the
                // run right after lastStep.
                var names = model.GetAllJobs(1, mqpar).Select(j => j.GetMessagePrefix()).ToList();
                Assert.Contains(lastStep, names);
                args.AddRange(new[] { "-e", (names.IndexOf(lastStep) + 1).ToString() });
            }
            // The workflow runs in-process with a fresh WorkflowModel and must return 0.
            Assert.Equal(0, DorleRaLibS.Base.CommandLine.Run(args.ToArray(), new WorkflowModel()));
        }

        [Fact]
        public void LibraryPeptidesAreFoundAtTheirRetentionTimes()
        {
            Run(0, null);
            // Sequence and retention time come from separate reads of the same file and are paired
            // row by row with Zip.
            var evidence = Column("Sequence").Zip(Column("Retention time"), (seq, rt) => (seq, double.Parse(rt, CultureInfo.InvariantCulture)))
                .ToArray();
            foreach (var (seq, _, rt) in Peptides)
            {
                // The tolerance of 0.03 minutes (1.8 s) is checked around apexes of 2.0 and 3.0.
                Assert.Contains(evidence, e => e.seq == seq && Math.Abs(e.Item2 - rt) < 0.03);
            }
        }

        [Fact]
        public void FragmentsOutsideTheMassToleranceAreNotMatched()
        {
            // 0.05 Th is 70 to 140 ppm at the fragments' m/z, beyond the initial fragment tolerance of 20 ppm.
            Run(0.05, "DIA library search1");
            // Decoy matches may remain; only target matches must be absent from every window's
            // slice file.
            Assert.DoesNotContain(Matches(), m => !m.IsDecoy);
        }

        [Fact]
        public void DirectDataKeepsTheMzRangeOfItsWindow()
        {
            var data = new DirectDiaData(null, null, null, new DiaRangeCombination(550, 640));
            Assert.Equal((550.0, 640.0), (data.mzMin, data.mzMax));
        }

        [Fact]
        public void DirectSearchWritesEachRawFileItsOwnSliceFiles()
        {
            // The same slice index 0 must give different paths for raw files named run1 and run2.
            Assert.NotEqual(DirectDia.ResFilePath(dir, "run1", 0), DirectDia.ResFilePath(dir, "run2", 0));
        }

        [Fact]
        public void TimsLibraryPeptidesAreFoundAtTheirRetentionTimesAndMobilities()
        {
            string raw = Path.Combine(dir, "run.d"), evidence = Path.Combine(dir, "evidence.txt"), msms = Path.Combine(dir, "msms.txt");
            WriteTimsRun(raw);
            WriteTimsLibrary(evidence, msms);
            // The library's tables, the instrument and the TIMS settings the desktop program gives.
            string mqpar = WriteParameterFile(raw, "TIMS MaxDIA", group =>
            {
                group.Element("diaLibraryType").Value = "0";
                SetList(group, "diaEvidencePaths", "string", evidence);
                SetList(group, "diaMsmsPaths", "string", msms);
                group.Element("msInstrument").Value = "2";
                group.Element("timsHalfWidth").Value = "6";
                group.Element("timsStep").Value = "3";
                group.Element("timsResolution").Value = "32000";
            });
            WorkflowRunTests.RunOnThreads(mqpar);
            double[] Doubles(string name) => Column(name).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            var sequences = Column("Sequence");
            double[] rts = Doubles("Retention time"), dK0s = Doubles("Sample 1/K0 - library 1/K0");
            foreach (var (seq, _, rt) in Peptides)
            {
                // The library's retention times are 0.02 minutes off the apexes, yet the evidence
                // must land within 0.03 minutes of the true apex and within 0.03 in 1/K0 of the
                // library value.
                Assert.Contains(Enumerable.Range(0, sequences.Length), i => sequences[i] == seq && Math.Abs(rts[i] - rt) < 0.03 && Math.Abs(dK0s[i]) < 0.03);
            }
        }
    }
}
