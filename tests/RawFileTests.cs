/*
 * Tests that RawFileUtil recognises raw-file paths and builds readers for them. Each test writes a
 * file or a .d folder into a fresh temporary folder, in a reader's tab-separated text layout or as
 * an SQLite analysis.tdf with its tdf_bin. It then checks the template type and code from
 * FindSuitableTemplate, opens the path with CreateRawFile, and reads scan numbers, retention
 * times, spectra and precursor details from the positive and negative layers. The constructor
 * creates the folder and Dispose deletes it, so xUnit gives every test its own empty folder.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using BaseLibS.Ms;
using MsLib.Raw;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Raw files written in the layouts of the vendor stand-ins (stubs/), opened through RawFileUtil, which finds the
    /// reader plug-ins beside the program.
    /// </summary>
    public class RawFileTests : IDisposable
    {
        /// <summary>
        /// The Guid in "N" format (32 hex digits, no hyphens) makes the folder name unique for each
        /// test instance, so tests never see each other's run.raw or run.d.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "rawfiletests-" + Guid.NewGuid().ToString("N"));

        public RawFileTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // The true argument deletes the folder's contents as well, including the .d folders
            // the tests create inside it.
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ThermoRawFileReadsScansOfBothPolarities()
        {
            string path = Path.Combine(dir, "run.raw");
            // Each line is tab-separated key=value fields, with lists comma-separated and trailer
            // entries split by '|'. The assertions below expect only the four scan= lines to
            // become scans.
            File.WriteAllLines(path, new[]
            {
                "# scan list of the Thermo stand-in",
                "scan=1\trt=0.5\torder=Ms\tpolarity=Positive\tanalyzer=MassAnalyzerFTMS\tdata=Profile\tmasses=400.1,500.25,600.3\tintensities=10,200,30",
                "scan=2\trt=0.52\torder=Ms2\tpolarity=Positive\tanalyzer=MassAnalyzerITMS\tdata=Centroid\tprecursors=500.25\t" +
                "activations=HigherEnergyCollisionalDissociation\tenergies=28\ttrailer=Monoisotopic M/Z:=500.2487|MS2 Isolation Width:=2\t" +
                "masses=175.12,262.15\tintensities=50,70",
                "scan=3\trt=0.6\torder=Ms\tpolarity=Negative\tanalyzer=MassAnalyzerFTMS\tdata=Profile\tmasses=450.2\tintensities=90",
                "scan=4\trt=0.62\torder=Ms2\tpolarity=Negative\tanalyzer=MassAnalyzerFTMS\tdata=Centroid\tprecursors=450.2\t" +
                "activations=CollisionInducedDissociation\tenergies=35\tmasses=150.5\tintensities=40",
            });
            (RawFile template, int code) = RawFileUtil.FindSuitableTemplate(path);
            // Code 0 goes with a found template; the last test shows 1 for a folder and 2 for a
            // file that no reader takes.
            Assert.Equal(0, code);
            Assert.Equal("ThermoRawFile", template.GetType().Name);
            RawFile rawFile = RawFileUtil.CreateRawFile(path);
            // Scans 1 and 2 have polarity=Positive and form this layer; scans 3 and 4 form the
            // negative one.
            RawFileLayer pos = rawFile.GetPosLayer(0);
            // Here scan numbers are the file's own scan= values, while the text-folder reader
            // numbers its lines from 0.
            Assert.Equal(new[] { 1 }, pos.Ms1ScanNumbers);
            Assert.Equal(new[] { 2 }, pos.Ms2ScanNumbers);
            // Ms1Rt and Ms2Rt are concatenated and compared within 1e-6 rather than exactly.
            Assert.Equal(new[] { 0.5, 0.52 }, pos.Ms1Rt.Concat(pos.Ms2Rt).ToArray(), (a, b) => Math.Abs(a - b) < 1e-6);
            Spectrum ms1 = pos.GetMs1Spectrum(0, false);
            Assert.Equal(new[] { 400.1, 500.25, 600.3 }, ms1.Masses);
            Assert.Equal(new[] { 10f, 200f, 30f }, ms1.Intensities);
            // The parent m/z comes from the precursors field (500.25), and the monoisotopic m/z
            // from the trailer's "Monoisotopic M/Z:" entry (500.2487).
            Assert.Equal(500.25, pos.GetMs2ParentMz(0, 0));
            Assert.Equal(500.2487, pos.Ms2MonoisotopicMz[0]);
            // The window is centred on the precursor m/z, not the monoisotopic one: 500.25 - 2 / 2
            // = 499.25, whereas 500.2487 would give 499.2487.
            Assert.Equal(499.25, pos.GetMs2IsolationMin(0));
            Assert.Equal(FragmentationTypeEnum.Hcd, pos.GetMs2FragmentationType(0));
            Assert.Equal(MassAnalyzerEnum.ITMS, pos.GetMs2MassAnalyzer(0));
            Assert.False(pos.HasMs2Profile(0));
            // Indices restart at 0 in each layer, so index 0 of the negative layer is scan 4.
            RawFileLayer neg = rawFile.GetLayer(false);
            Assert.Equal(new[] { 3 }, neg.Ms1ScanNumbers);
            Assert.Equal(new[] { 4 }, neg.Ms2ScanNumbers);
            Assert.Equal(450.2, neg.Ms2Mz[0]);
            Assert.Equal(FragmentationTypeEnum.Cid, neg.GetMs2FragmentationType(0));
            double[] masses = null;
            float[] intensities = null;
            // Both arrays start null and come back filled through the ref parameters.
            neg.GetMs2SpectrumArray(0, true, ref masses, ref intensities);
            Assert.Equal(new[] { 150.5 }, masses);
            Assert.Equal(new[] { 40f }, intensities);
            pos.Dispose();
        }

        [Fact]
        public void AgilentFolderReadsScansOfBothPolarities()
        {
            string path = Path.Combine(dir, "run.d");
            // An AcqData folder with scans.txt makes the .d folder readable; an empty .d folder
            // gets code 1 in the last test.
            Directory.CreateDirectory(Path.Combine(path, "AcqData"));
            File.WriteAllLines(Path.Combine(path, "AcqData", "scans.txt"), new[]
            {
                "rt=1.5\tlevel=MS\tpolarity=Positive\tmasses=300.1,420.7\tintensities=15,25",
                "rt=1.55\tlevel=MSMS\tpolarity=Positive\tprecursor=420.7\tenergy=20\tmasses=120.08,250.1\tintensities=5,9",
                "rt=1.6\tlevel=MS\tpolarity=Negative\tmasses=510.4\tintensities=60",
            });
            (RawFile template, int code) = RawFileUtil.FindSuitableTemplate(path);
            Assert.Equal(0, code);
            Assert.Equal("AgilentRawFile", template.GetType().Name);
            RawFileLayer pos = RawFileUtil.CreateRawFile(path).GetPosLayer(0);
            // These scans carry no scan= field, so numbers are the 0-based line positions: 0 and 1
            // positive, 2 negative.
            Assert.Equal(new[] { 0 }, pos.Ms1ScanNumbers);
            Assert.Equal(new[] { 1 }, pos.Ms2ScanNumbers);
            // The third argument rounds both values to 5 decimal places before comparing them.
            Assert.Equal(1.5, pos.Ms1Rt[0], 5);
            Assert.Equal(1.55, pos.Ms2Rt[0], 5);
            Assert.Equal(420.7, pos.GetMs2ParentMz(0, 0));
            Assert.Equal(new[] { 300.1, 420.7 }, pos.GetMs1Spectrum(0, true).Masses);
            Spectrum ms2 = pos.GetMs2Spectrum(0, 0, 0, 0, true, double.NaN, 0, 0);
            Assert.Equal(new[] { 120.08, 250.1 }, ms2.Masses);
            Assert.Equal(new[] { 5f, 9f }, ms2.Intensities);
            // A second reader is created on the same folder to get the negative layer.
            RawFileLayer neg = RawFileUtil.CreateRawFile(path).GetLayer(false);
            Assert.Equal(new[] { 2 }, neg.Ms1ScanNumbers);
            // The only negative line is level=MS, so this layer has no MS/MS.
            Assert.Equal(0, neg.Ms2Count);
            Assert.Equal(new[] { 60f }, neg.GetMs1Spectrum(0, true).Intensities);
        }

        [Fact]
        public void BrukerTdfFolderReadsFramesAndPasefPrecursors()
        {
            string path = Path.Combine(dir, "run.d");
            Directory.CreateDirectory(path);
            // The tdf_bin lines below are read as calibration, then "frame scan index intensity".
            WriteTdf(Path.Combine(path, "analysis.tdf"));
            // m/z = 100 + 0.1 index; 1/K0 = 1.5 - 0.001 scan. Frame 1 (MS1): index 1000 in scans 0 and 1, index 3000
            // in scan 1; frame 2 (PASEF MS/MS): index 500; frame 3 (negative MS1): index 2000.
            File.WriteAllLines(Path.Combine(path, "analysis.tdf_bin"), new[]
            {
                "calibration 100 0.1 1.5 -0.001", "1 0 1000 100", "1 1 1000 50", "1 1 3000 80", "2 0 500 40", "3 1 2000 70",
            });
            (RawFile template, int code) = RawFileUtil.FindSuitableTemplate(path);
            Assert.Equal(0, code);
            Assert.Equal("BrukerTdfRawFile", template.GetType().Name);
            RawFile rawFile = RawFileUtil.CreateRawFile(path);
            RawFileLayer pos = rawFile.GetPosLayer(0);
            // Frame ids from the Frames table serve as scan numbers: frame 1 (MsMsType 0) is MS1
            // and frame 2 (MsMsType 8) is MS/MS.
            Assert.Equal(new[] { 1 }, pos.Ms1ScanNumbers);
            Assert.Equal(new[] { 2 }, pos.Ms2ScanNumbers);
            // Frame times of 60 and 63 in the Frames table are read back as 1.0 and 1.05.
            Assert.Equal(new[] { 1.0, 1.05 }, pos.Ms1Rt.Concat(pos.Ms2Rt).ToArray(), (a, b) => Math.Abs(a - b) < 1e-6);
            // Peaks come back smoothed onto a grid of the given resolution: the apexes are the summed peaks.
            Spectrum ms1 = pos.GetMs1Spectrum(0, 0, 0, 1, false, 20000, 0, 0);
            // Index 1000 gives 100 + 0.1 * 1000 = 200 and index 3000 gives 400; a point at 200
            // needs two neighbours, so Apexes finds two.
            Assert.Equal(new[] { 200.0, 400.0 }, Apexes(ms1).Select(i => ms1.Masses[i]), (a, b) => Math.Abs(a - b) < 0.01);
            // At m/z 200 the two scans add to 100 + 50 = 150, and at 400 the height is 80. Both
            // are allowed 0.05 * 150 = 7.5 of smoothing error.
            Assert.Equal(new[] { 150.0, 80.0 }, Apexes(ms1).Select(i => (double)ms1.Intensities[i]), (a, b) => Math.Abs(a - b) < 0.05 * 150);
            Assert.Equal(1, pos.PasefMsmsCount);
            PasefFrameMsMsInfo msms = pos.GetPasefMsmsInfo(0);
            Assert.Equal(2, msms.Frame);
            // 150.02 is both the precursor's LargestPeakMz and the frame's IsolationMz in
            // WriteTdf.
            Assert.Equal(150.02, msms.TriggerMass);
            // The MonoisotopicMz of precursor 7 in the Precursors table.
            Assert.Equal(150.01, pos.GetPasefPrecursorInfo(msms.Precursor).MonoisotopicMz);
            // Frame 3 has Polarity '-' and so belongs to the negative layer.
            Assert.Equal(new[] { 3 }, rawFile.GetLayer(false).Ms1ScanNumbers);
            // Scan 10 gives 1/K0 = 1.5 - 0.001 * 10 = 1.49, so K0 is 1/1.49, compared to 9 decimal
            // places.
            Assert.Equal(1 / 1.49, pos.Index2K0Ms1(0, new[] { 10.0 })[0], 9);
        }

        [Fact]
        public void BrukerTdfPrecursorKeepsItsParentFrame()
        {
            string path = Path.Combine(dir, "run.d");
            Directory.CreateDirectory(path);
            WriteTdf(Path.Combine(path, "analysis.tdf"));
            // One peak is enough here, since the precursor and its parent come from the SQLite
            // tables WriteTdf fills.
            File.WriteAllLines(Path.Combine(path, "analysis.tdf_bin"), new[] { "calibration 100 0.1 1.5 -0.001", "1 0 1000 100" });
            RawFileLayer pos = RawFileUtil.CreateRawFile(path).GetPosLayer(0);
            // Precursor 7 was picked in MS1 frame 1.
            Assert.Equal(1, pos.GetPasefPrecursorInfo(pos.GetPasefMsmsInfo(0).Precursor).Parent);
        }

        [Fact]
        public void FoldersAndFilesOfNoReaderAreNoRawFiles()
        {
            string folder = Path.Combine(dir, "other.d");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(dir, "notes.txt");
            File.WriteAllText(file, "");
            // An empty .d folder and a .txt file get different codes, and neither gets a template.
            Assert.Equal<(RawFile, int)>((null, 1), RawFileUtil.FindSuitableTemplate(folder));
            Assert.Equal<(RawFile, int)>((null, 2), RawFileUtil.FindSuitableTemplate(file));
            // Assert.Throws matches the exact type, so a subclass of Exception thrown here would
            // fail the test.
            Assert.Throws<Exception>(() => RawFileUtil.CreateRawFile(folder));
        }

        /// <summary>
        /// Finds local maxima at inner points only; endpoints never count. The test is &gt;= on the
        /// left and &gt; on the right, so a flat top counts once, at its last point: intensities
        /// 1,3,3,2 give index 2 only. Fewer than two points make the range count negative, and
        /// Enumerable.Range then throws.
        /// </summary>
        private static int[] Apexes(Spectrum s)
        {
            return Enumerable.Range(1, s.Masses.Length - 2)
                .Where(i => s.Intensities[i] >= s.Intensities[i - 1] && s.Intensities[i] > s.Intensities[i + 1]).ToArray();
        }

        private static void WriteTdf(string file)
        {
            // Opening the connection creates analysis.tdf when it does not exist yet.
            using (var connection = new SQLiteConnection("Data Source=" + file))
            {
                connection.Open();
                using (var cmd = new SQLiteCommand(connection))
                {
                    // All CREATE and INSERT statements form one command text, which one
                    // ExecuteNonQuery runs in order, so each table exists before its rows go in.
                    cmd.CommandText =
                        "CREATE TABLE GlobalMetadata (Key TEXT, Value TEXT);" +
                        "CREATE TABLE Frames (Id INTEGER, Time REAL, Polarity TEXT, MsMsType INTEGER, TimsId INTEGER, MaxIntensity REAL, " +
                        "SummedIntensities REAL, NumScans INTEGER);" +
                        "CREATE TABLE Precursors (Id INTEGER, Parent INTEGER, LargestPeakMz REAL, AverageMz REAL, MonoisotopicMz REAL, " +
                        "Charge INTEGER, ScanNumber REAL, Intensity REAL);" +
                        "CREATE TABLE PasefFrameMsMsInfo (Frame INTEGER, Precursor INTEGER, ScanNumBegin INTEGER, ScanNumEnd INTEGER, " +
                        "IsolationMz REAL, IsolationWidth REAL, CollisionEnergy REAL);" +
                        "INSERT INTO GlobalMetadata VALUES ('AcquisitionSoftware', 'test');" +
                        "INSERT INTO Frames VALUES (1, 60, '+', 0, 0, 100, 230, 2), (2, 63, '+', 8, 0, 40, 40, 2), (3, 66, '-', 0, 0, 70, 70, 2);" +
                        "INSERT INTO Precursors VALUES (7, 1, 150.02, 150.5, 150.01, 2, 1, 150);" +
                        "INSERT INTO PasefFrameMsMsInfo VALUES (2, 7, 0, 2, 150.02, 2, 30);";
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
