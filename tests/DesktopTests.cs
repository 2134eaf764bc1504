/*
 * Builds the main window the way the program's entry point does and drives it: loading a parameter
 * file, adding raw files, answering the startup dialog in standalone mode, and opening an express
 * session directly. Each test instance gets its own temporary folder, created in the constructor
 * and deleted with its contents in Dispose, so files written by one test never meet another's.
 * Windows are shown and Application.DoEvents pumped before the assertions. Each test disposes its
 * window in finally or using, so a failing assertion still frees it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Windows.Forms;
using BaseLibS.Table;
using DorleRaLib;
using DorleRaLib.Forms;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaPLib;
using Xunit;

namespace Tests
{
    // The desktop program: the main window as DorleRa.exe makes it, driven under Xvfb.
    public class DesktopTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives the Guid as 32 hex digits without hyphens, making the folder name
        /// unique for each test instance.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "DesktopTests_" + Guid.NewGuid().ToString("N"));

        public DesktopTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void MainWindowLoadsParameterFileIntoRawFileTable()
        {
            string[] rawFiles = { Path.Combine(dir, "a.raw"), Path.Combine(dir, "b.raw") };
            foreach (string f in rawFiles)
                File.WriteAllText(f, "");
            // The template of --create, naming the two raw files, as a user does.
            string path = Path.Combine(dir, "mqpar.xml");
            // --create must return 0 before the template can be read back and edited.
            Assert.Equal(0, DorleRaLibS.Base.CommandLine.Run(new[] { "--create", path }, new WorkflowModel()));
            DorleRaParams mqpar = DorleRaParams.Read(path);
            // Every per-file array gets one entry per raw file, two here, so entry i of each
            // belongs to rawFiles[i].
            mqpar.FilePaths = rawFiles;
            mqpar.Experiments = new[] { "e1", "e2" };
            mqpar.Fractions = new[] { short.MaxValue, short.MaxValue };
            mqpar.Ptms = new[] { false, false };
            mqpar.ParamGroupIndices = new[] { 0, 0 };
            mqpar.ReferenceChannel = new[] { "", "" };
            mqpar.Write(path, new Version(2, 1, 0, 0));

            // Passing true gives back the main window directly. The standalone test passes false
            // and has to answer the startup dialog first.
            Form form = DorleRaUtil.GetForm(new WorkflowModel(), new ClientModel(), true);
            var mainForm = Assert.IsType<DorleRaMainForm>(form);
            try
            {
                form.Show();
                Application.DoEvents();
                // LoadParams reports success as true; the DoEvents after it lets the window apply
                // the loaded values before the table is read.
                Assert.True(mainForm.FormData.LoadParams(path));
                Application.DoEvents();

                DataTable2 table = mainForm.FormData.FileTable;
                // Reading the File column row by row compares order as well as content, so row i
                // must hold rawFiles[i]. RowCount is cast to int for Enumerable.Range.
                Assert.Equal(rawFiles, Enumerable.Range(0, (int) table.RowCount).Select(i => (string) table.GetEntry(i, "File")));
                Assert.Equal(new[] { "e1", "e2" }, Enumerable.Range(0, (int) table.RowCount).Select(i => (string) table.GetEntry(i, "Experiment")));
            }
            finally
            {
                form.Dispose();
            }
        }
        [Fact]
        public void MainWindowAddsRawFileRow()
        {
            string raw = Path.Combine(dir, "c.raw");
            // One tab-separated scan line of key=value fields: a centroided MS1 scan with two
            // peaks.
            File.WriteAllText(raw, "scan=1\trt=0.5\torder=Ms\tpolarity=Positive\tanalyzer=MassAnalyzerFTMS\tdata=Centroid\t" +
                                   "masses=400.1,500.25\tintensities=10,200\n");
            Form form = DorleRaUtil.GetForm(new WorkflowModel(), new ClientModel(), true);
            var mainForm = Assert.IsType<DorleRaMainForm>(form);
            try
            {
                form.Show();
                Application.DoEvents();
                // A path to a file that does not exist adds nothing, so the count is 0 and the
                // table stays empty. The RowCount of 1 below confirms this.
                Assert.Equal(0, mainForm.FormData.AddRawFiles(new[] { Path.Combine(dir, "missing.raw") }, "", false));
                Assert.Equal(1, mainForm.FormData.AddRawFiles(new[] { raw }, "e3", false));

                DataTable2 table = mainForm.FormData.FileTable;
                Assert.Equal(1, table.RowCount);
                Assert.Equal(raw, table.GetEntry(0, "File"));
                Assert.Equal("e3", table.GetEntry(0, "Experiment"));
            }
            finally
            {
                form.Dispose();
            }
        }

        [Fact]
        public void StartupDialogInStandaloneModeOpensMainWindowOnServerProcess()
        {
            // Binding to port 0 lets the system pick a free port. The number is read and the
            // listener stopped so the port is free for the server.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            string raw = Path.Combine(dir, "d.raw");
            File.WriteAllText(raw, "");
            // The user's choice in the startup dialog: standalone on a free port, then OK.
            var timer = new Timer {Interval = 100};
            // While GetForm waits on the startup dialog, the dialog's message loop keeps the timer
            // ticking. That lets this handler find the dialog, choose standalone mode with the
            // port, and press OK.
            timer.Tick += (sender, args) =>
            {
                StartupForm startup = Application.OpenForms.OfType<StartupForm>().FirstOrDefault();
                if (startup == null) return;
                // Stopped once the dialog is found, so the dialog is answered only once.
                timer.Stop();
                ((RadioButton) startup.Controls["standaloneButton"]).Checked = true;
                ((NumericUpDown) startup.Controls["portUpDown"]).Value = port;
                ((Button) startup.Controls["okButton"]).PerformClick();
            };
            timer.Start();
            Form form = DorleRaUtil.GetForm(new WorkflowModel(), new ClientModel(), false);
            try
            {
                var mainForm = Assert.IsType<DorleRaMainForm>(form);
                Assert.Equal(ApplicationMode.Standalone, mainForm.FormData.Mode);
                // In standalone mode the server session is reached through a remoting transparent
                // proxy, so its calls cross into the server process.
                Assert.True(RemotingServices.IsTransparentProxy(mainForm.FormData.ServerSessionProxy));
                Assert.Equal(1, mainForm.FormData.AddRawFiles(new[] { raw }, "e4", false));
                Assert.Equal(raw, mainForm.FormData.FileTable.GetEntry(0, "File"));
            }
            finally
            {
                timer.Dispose();
                // The null-conditional call keeps cleanup from throwing if no form was returned,
                // so the server process is still ended.
                form?.Dispose();
                // The server process that the program started: mono running DorleRaServer.exe on the port.
                System.Diagnostics.Process.Start("pkill", "-f \"DorleRaServer.exe " + port + "$\"")?.WaitForExit();
            }
        }

        [Fact]
        public void ExpressSessionOpensMainWindow()
        {
            var wmodel = new WorkflowModel();
            var server = new ServerSessionProxy();
            // The second argument true makes this an express session, which the window reports
            // back through IsExpress.
            server.Init(wmodel, true);
            using (var form = new DorleRaMainForm(wmodel, server, new ClientModel(), ApplicationMode.Integrated, false))
            {
                form.Show();
                Application.DoEvents();
                Assert.True(form.FormData.ServerSessionProxy.IsExpress);
            }
        }
    }
}
