/*
 * Checks the command-line program's own behaviour. --create writes a template and refuses to
 * overwrite it. A missing or truncated parameter file gives exit code 1 and a message.
 * Matching-between-runs jobs take a fixed place in the job list, and -p/-e choose a range of jobs
 * in --dryrun. Most tests start the executable through ProgramRunner.Run. JobNames builds the job
 * list in process through WorkflowModel instead. Each instance works in its own temporary folder,
 * deleted in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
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

        /// <summary>
        /// Returns the exit code; the program's output comes back in output.
        /// </summary>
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
            // The template names one placeholder raw file and holds a single parameter group.
            Assert.Equal(new[] { "file.example.RAW" }, read.FilePaths);
            Assert.Single(read.groups);
            Assert.Equal("templateSession", read.name);
            string written = File.ReadAllText(path);

            // A second --create on the same path must fail with exit code 1 and leave the first
            // template exactly as it was.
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
            // The XML ends inside the numThreads element, so it cannot be parsed.
            File.WriteAllText(broken, "<?xml version=\"1.0\"?>\n<DorleRaParams>\n   <dorleRaVersion>2.0.0.0</dorleRaVersion>\n   <numThreads>");
            // --dryrun still reads the file, so a parse failure gives exit code 1.
            Assert.Equal(1, RunCmd("--dryrun \"" + broken + "\"", out output));
            Assert.Contains("Could not read", output);
        }

        // The job names of a run of the template with matching between runs switched on or off.
        private string[] JobNames(bool matchBetweenRuns)
        {
            // A separate file per flag value: mbrTrue.xml and mbrFalse.xml.
            string path = Path.Combine(dir, "mbr" + matchBetweenRuns + ".xml");
            Assert.Equal(0, ProgramRunner.Run("DorleRaCmd.exe", "--create \"" + path + "\"", out string output));
            XDocument doc = XDocument.Load(path);
            // bool.ToString writes "True" or "False".
            doc.Root.Element("matchBetweenRuns").Value = matchBetweenRuns.ToString();
            doc.Save(path);
            var model = new DorleRaLibS.Domains.Peptides.Basic.WorkflowModel();
            model.ReadParameterFile(path, out _);
            // Each job's message prefix serves as its name.
            return model.GetAllJobs(2, path).Select(j => j.GetMessagePrefix()).ToArray();
        }

        [Fact]
        public void MatchingBetweenRunsComesAfterTheIdentificationsAndBeforeTheProteins()
        {
            string[] without = JobNames(false);
            Assert.DoesNotContain("Retention time alignment", without);
            string[] with = JobNames(true);
            string[] matching = { "Retention time alignment", "Matching between runs 1", "Matching between runs 2", "Matching between runs 3",
                "Matching between runs 4" };
            // The alignment job, then the four matching jobs in a row.
            int first = Array.IndexOf(with, matching[0]);
            Assert.Equal(matching, with.Skip(first).Take(matching.Length));
            // After the last copy of identifications and before protein assembly.
            Assert.True(first > Array.LastIndexOf(with, "Copying identifications"));
            Assert.True(first + matching.Length <= Array.IndexOf(with, "Prepare protein assembly"));
            // Switching the flag only inserts these five jobs and leaves the others in the same
            // order.
            Assert.Equal(without, with.Where(n => !matching.Contains(n)));
        }

        [Fact]
        public void PartialProcessingRunsTheJobsFromStartToBeforeEnd()
        {
            string path = Path.Combine(dir, "mqpar.xml");
            Assert.Equal(0, ProgramRunner.Run("DorleRaCmd.exe", "--create \"" + path + "\"", out string output));
            Assert.Equal(0, ProgramRunner.Run("DorleRaCmd.exe", "--dryrun \"" + path + "\"", out output));
            // Skips the header line. The third tab-separated column is the job name.
            string[] all = output.Split('\n').Skip(1).Where(l => l.Length > 0).Select(l => l.Split('\t')[2].Trim()).ToArray();
            // Start 2 and end 5 give jobs 2, 3 and 4; the end is exclusive, and the jobs are
            // numbered again from 0.
            Assert.Equal(0, ProgramRunner.Run("DorleRaCmd.exe", "--dryrun -p 2 -e 5 \"" + path + "\"", out output));
            string[][] part = output.Split('\n').Skip(1).Where(l => l.Length > 0).Select(l => l.Split('\t')).ToArray();
            Assert.Equal(new[] { "0", "1", "2" }, part.Select(l => l[0]));
            Assert.Equal(all.Skip(2).Take(3), part.Select(l => l[2].Trim()));
            // An end past the last job means through the last job.
            Assert.Equal(0, ProgramRunner.Run("DorleRaCmd.exe", "--dryrun -p " + (all.Length - 1) + " -e 1000 \"" + path + "\"", out output));
            // Starting at the last index yields just the last job.
            Assert.Equal(new[] { all.Last() }, output.Split('\n').Skip(1).Where(l => l.Length > 0).Select(l => l.Split('\t')[2].Trim()));
        }
    }
}
