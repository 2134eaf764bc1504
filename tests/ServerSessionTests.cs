/*
 * Tests of the session behind the desktop program, driven through IServerSessionProxy both in
 * process and in a DorleRaServer.exe child process run under mono and reached by .NET Remoting on
 * a loopback port. The constructor writes two raw files of three MS1 scans, builds a parameter
 * file naming them as experiments e1 and e2, and reads it into wmodel. Every test calls proxy.Init
 * with wmodel before anything else. Analyses run in the background, and WaitUntilDone polls the
 * proxy until they end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BaseLibS.Table;
using DorleRaLib.Forms;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;
using Xunit;

namespace Tests
{
    // The desktop program's session: ServerSessionProxy in process and served by DorleRaServer.exe.
    public class ServerSessionTests : IDisposable
    {
        /// <summary>
        /// The Guid keeps each test instance's files apart from other runs.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "ServerSessionTests_" + Guid.NewGuid().ToString("N"));
        private readonly string[] rawFiles;
        private readonly WorkflowModel wmodel = new WorkflowModel();

        // Two Thermo raw files of three MS1 scans in the stand-in's layout, and a parameter file
        // (the template, naming them) read into the model.
        public ServerSessionTests()
        {
            Directory.CreateDirectory(dir);
            rawFiles = new[] {Path.Combine(dir, "a.raw"), Path.Combine(dir, "b.raw")};
            foreach (string f in rawFiles)
            {
                // Scan s has retention time 0.1 * s and intensities 100s, 200s and 300s at fixed
                // masses, so scan 2 has 200, 400 and 600.
                File.WriteAllLines(f, Enumerable.Range(1, 3).Select(s =>
                    "scan=" + s + "\trt=" + (0.1 * s) + "\torder=Ms\tpolarity=Positive\tanalyzer=MassAnalyzerFTMS\tdata=Profile\t" +
                    "masses=450.2,550.3,650.4\tintensities=" + 100 * s + "," + 200 * s + "," + 300 * s));
            }
            var template = new WorkflowModel();
            // The template gets a single parameter group, which every ParamGroupIndices entry of 0
            // refers to.
            template.SetGroupParams(new[] {template.GetGroupParams(template.GetGroupParameters())});
            template.UpdateParameters(template.GetGlobalParameters());
            var p = (DorleRaParams) template.BasicParams;
            p.useDotNetCore = false;
            p.FilePaths = rawFiles;
            p.Experiments = new[] {"e1", "e2"};
            // short.MaxValue (32767) reads back as no fraction: the file table shows null for it.
            p.Fractions = new[] {short.MaxValue, short.MaxValue};
            p.Ptms = new[] {false, false};
            p.ParamGroupIndices = new[] {0, 0};
            p.ReferenceChannel = new[] {"", ""};
            string path = Path.Combine(dir, "mqpar.xml");
            // The parameters go through a written file so that wmodel is loaded the way a saved
            // parameter file loads.
            template.WriteParameterFile(path);
            wmodel.ReadParameterFile(path, out _);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private static void WaitUntilDone(IServerSessionProxy proxy)
        {
            // Polls up to 600 times at 200 ms, so it waits about two minutes at most.
            for (int i = 0; i < 600 && !proxy.IsDone; i++)
            {
                Thread.Sleep(200);
            }
            Assert.True(proxy.IsDone, "the analysis did not end");
            // A non-null Message after the analysis fails the test.
            Assert.Null(proxy.Message);
        }

        // DorleRaServer.exe on a free port, and the session it serves, started on the model.
        private void OnServer(Action<IServerSessionProxy> test)
        {
            // Port 0 lets the system choose a free port. The listener is stopped again so the
            // server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            // Standard output is redirected so the server's greeting lines can be read.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(ProgramRunner.BinDir, "DorleRaServer.exe") + "\" " + port)
            {
                UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = ProgramRunner.BinDir
            };
            using (Process server = Process.Start(info))
            {
                try
                {
                    // Reading both lines first makes sure the server is up before the proxy is
                    // made.
                    Assert.Equal("Server running at port number " + port, server.StandardOutput.ReadLine());
                    Assert.Equal("Have a nice day.", server.StandardOutput.ReadLine());
                    // Activator.GetObject only builds a transparent proxy for the URL; the server
                    // is first contacted by the Init call.
                    var proxy = (IServerSessionProxy) Activator.GetObject(typeof(ServerSessionProxy),
                        "tcp://localhost:" + port + "/DorleRaServer");
                    proxy.Init(wmodel, false);
                    test(proxy);
                }
                finally
                {
                    // Killed in finally, so the child process ends even when an assertion throws.
                    server.Kill();
                }
            }
        }

        [Fact]
        public void ServerProgramServesTheSessionOverRemoting()
        {
            OnServer(proxy =>
            {
                DataTable2 files = proxy.GetFileTable();
                Assert.Equal(rawFiles, files.Rows.Select(r => (string) r["File"]));
                Assert.Equal(new[] {"e1", "e2"}, files.Rows.Select(r => (string) r["Experiment"]));
                Assert.Equal("DorleRa " + wmodel.Version, proxy.GetTitle());

                proxy.SetShowAllActivities(true);
                // A null return is taken to mean the analysis started.
                Assert.Null(proxy.RunAnalysis(1, new[] {0, 1}, wmodel, "session", ""));
                WaitUntilDone(proxy);
                // The first two job names of the model, trimmed, are expected as the process
                // table's Job column.
                IEnumerable<string> jobs = wmodel.GetAllJobs(1, Path.Combine(dir, "mqpar.xml")).Take(2).Select(j => j.GetMessagePrefix().Trim());
                DataTable2 processes = proxy.GetProcessTable();
                Assert.Equal(jobs, processes.Rows.Select(r => (string) r["Job"]));
                Assert.All(processes.Rows, r => Assert.Equal("done", r["Status"]));
                proxy.SetShowAllActivities(false);
                // With show-all turned off, finished processes leave the table.
                Assert.Equal(0, proxy.GetProcessTable().RowCount);
            });
        }

        // The main window's edits of the raw-file table (Remove, then Set experiment) in standalone
        // mode, and the table as Save parameters reads it.
        [Fact]
        public void MainWindowEditsTheServersFileTable()
        {
            OnServer(proxy =>
            {
                // MainFormData's FileTable edits go through the remote proxy.
                var data = new MainFormData {ServerSessionProxy = proxy, Wmodel = wmodel, Mode = ApplicationMode.Standalone};
                data.FileTable.RemoveRows(new[] {0});
                // After row 0 (a.raw) is removed, b.raw is row 0, and its experiment becomes x.
                data.FileTable.SetEntry(0, data.FileTable.GetColumnIndex("Experiment"), "x");
                data.ReadTable(out string[] files, out _, out string[] experiments, out _, out _, out _);
                Assert.Equal(new[] {rawFiles[1]}, files);
                Assert.Equal(new[] {"x"}, experiments);
            });
        }

        [Fact]
        public void InProcessProxyReadsTheMs1SpectrumOfAProcessedFile()
        {
            IServerSessionProxy proxy = new ServerSessionProxy();
            proxy.Init(wmodel, false);
            // The jobs up to the feature detection, which processes the raw files.
            List<string> jobs = wmodel.GetAllJobs(1, Path.Combine(dir, "mqpar.xml")).Select(j => j.GetMessagePrefix()).ToList();
            // Indices 0 through the "Feature detection" job, inclusive.
            int[] untilFeatures = Enumerable.Range(0, jobs.IndexOf("Feature detection") + 1).ToArray();
            Assert.Null(proxy.RunAnalysis(1, untilFeatures, wmodel, "session", ""));
            WaitUntilDone(proxy);
            proxy.AddRun(rawFiles[1]);
            Assert.True(proxy.IsProcessed1(0, true));

            // Scan 2 on bins of 1 around its peaks: each peak in the bin that holds it.
            double[][] spectrum = proxy.GetMs1SpectrumOnGrid(0, true, 1, false, 400, 700, 300, -1, -1, 0);
            Assert.Equal(450.5, spectrum[0][50], 6);
            Assert.Equal(new[] {50, 150, 250}, Enumerable.Range(0, 300).Where(i => spectrum[1][i] > 0));
            Assert.Equal(new[] {200.0, 400, 600}, new[] {50, 150, 250}.Select(i => spectrum[1][i]));
        }

        [Fact]
        public void ExperimentalDesignSetsTheRowsOfItsFilesAndNamesTheOthers()
        {
            IServerSessionProxy proxy = new ServerSessionProxy();
            proxy.Init(wmodel, false);
            string design = Path.Combine(dir, "design.txt");
            File.WriteAllLines(design, new[] {"Name\tFraction\tExperiment\tPTM", "b\t3\tx\tTrue", "c\t1\ty\tFalse"});
            // Names are matched to raw files without extension: "b" sets row b.raw, and "c"
            // matches no file and is reported.
            Assert.Equal("These files are not in the table: c", proxy.ReadFromFile(design, true));
            DataTable2 files = proxy.GetFileTable();
            // Row a keeps e1, no fraction and PTM false.
            Assert.Equal(new[] {"e1", "x"}, files.Rows.Select(r => (string) r["Experiment"]));
            Assert.Equal(new object[] {null, (short) 3}, files.Rows.Select(r => r["Fraction"]));
            Assert.Equal(new object[] {false, true}, files.Rows.Select(r => r["PTM"]));
            // The test expects the table fetched earlier to show the cleared fractions.
            proxy.NoFractions(false);
            Assert.All(files.Rows, r => Assert.Null(r["Fraction"]));
        }

        [Fact]
        public void Ms2SelectionReplacesAddsAndTogglesScansWithinTheFile()
        {
            IServerSessionProxy proxy = new ServerSessionProxy();
            proxy.Init(wmodel, false);
            // Replacing with {5, 3} selects both, and the reported index is the smallest, 3.
            proxy.SelectMs2(new List<int> {5, 3}, false, false, 10);
            Assert.Equal(3, proxy.GetSelectedMs2Index());
            // Add with toggle removes 3 and adds 7, leaving {5, 7}.
            proxy.SelectMs2(new List<int> {3, 7}, true, true, 10);
            Assert.Equal(5, proxy.GetSelectedMs2Index());
            // With 10 scans in the file, 12 is dropped and 1 is added, giving {1, 5, 7}.
            proxy.SelectMs2(new List<int> {12, 1}, true, false, 10);
            Assert.Equal(1, proxy.GetSelectedMs2Index());
            // A plain click in the map (toggle without add) replaces the selection.
            proxy.SelectMs2(new List<int> {7}, false, true, 10);
            Assert.Equal(7, proxy.GetSelectedMs2Index());
            // Replacing with only 12, which is outside the 10 scans, leaves nothing selected.
            proxy.SelectMs2(new List<int> {12}, false, false, 10);
            Assert.False(proxy.HasMs2Selected());
        }
    }
}
