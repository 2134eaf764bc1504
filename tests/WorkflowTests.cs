using System;
using System.IO;
using DorleRaLibS.Domains.Peptides.Basic;
using Xunit;

namespace Tests
{
    // The command-line runner (DorleRaCmd.exe) and the peptide workflow it runs.
    public class WorkflowTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "WorkflowTests_" + Guid.NewGuid().ToString("N"));

        public WorkflowTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private int RunCmd(string arguments, out string output)
        {
            return ProgramRunner.Run("DorleRaCmd.exe", arguments, out output);
        }

        [Fact]
        public void CreateWritesATemplateThatReadsBackAndRefusesToOverwriteIt()
        {
            string path = Path.Combine(dir, "mqpar.xml");
            Assert.Equal(0, RunCmd("--create \"" + path + "\"", out string output));
            var read = new DorleRaParams(path);
            Assert.Equal(new[] { "file.example.RAW" }, read.FilePaths);
            Assert.Single(read.groups);
            Assert.Equal("templateSession", read.name);
            string written = File.ReadAllText(path);

            Assert.Equal(1, RunCmd("--create \"" + path + "\"", out output));
            Assert.Contains("already exists", output);
            Assert.Equal(written, File.ReadAllText(path));
        }

        [Fact]
        public void MissingOrBrokenParameterFileExitsWithOne()
        {
            Assert.Equal(1, RunCmd("\"" + Path.Combine(dir, "none.xml") + "\"", out string output));
            Assert.Contains("Could not find", output);

            string broken = Path.Combine(dir, "broken.xml");
            File.WriteAllText(broken, "<?xml version=\"1.0\"?>\n<DorleRaParams>\n   <dorleRaVersion>2.0.0.0</dorleRaVersion>\n   <numThreads>");
            Assert.Equal(1, RunCmd("--dryrun \"" + broken + "\"", out output));
            Assert.Contains("Could not read", output);
        }
    }
}
