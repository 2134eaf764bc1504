/*
 * Parses the command-line arguments into Options and then runs one of three paths: write a
 * template parameter file, print the job table, or run the jobs. For the dry-run and full-run
 * paths, the parameter file is loaded into the workflow model, which builds the job list. The list
 * is then cut to the range given by the partial-processing options. A full run empties and
 * recreates the process folder before handing the jobs to a workspace. Every path returns 0 on
 * success or 1 on failure, and that code becomes the result of the public Run.
 */
using BaseLibS.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CommandLine;
using CommandLine.Text;
using Parser = CommandLine.Parser;
using QueueingSystem;

namespace DorleRaLibS.Base
{
    /// <summary>
    /// Argument schema read by the CommandLine parser; the first positional value is the required
    /// parameter file, and the rest are named switches.
    /// </summary>
    class Options
    {
        [Value(0, HelpText = "Path to the mqpar.xml file. " +
            "If you do not have an mqpar.xml, you can generate one using the DorleRa GUI or use --create option.", Required = true, MetaName = "mqpar")]
        public string MqParFile { get; set; }

        [Option('p', "partial-processing", HelpText = "Start processing from the specified job id. " +
            "Can be used to continue/redo parts of the processing. " +
            "Job id's can be obtained in the DorleRa GUI partial processing view or from --dryrun option.", Default = 0)]
        public int PartialProcessing { get; set; }

        /// <summary>
        /// The Int32.MaxValue default is clamped to the job count in Run, so leaving it out
        /// processes through the last job.
        /// </summary>
        [Option('e', "partial-processing-end", HelpText = "Finish processing at the specified job id. 0-based indexing is used.", Default = Int32.MaxValue)]
        public int PartialProcessingEnd { get; set; }

        [Option('n', "dryrun", HelpText = "Print job ids and job names table.")]
        public bool IsDryRun { get; set; }

        [Option('c', "create", HelpText = "Create a template of DorleRa parameter file.")]
        public bool Create { get; set; }

        /// <summary>
        /// The parser shows these examples in its generated usage text.
        /// </summary>
        [Usage(ApplicationAlias = "DorleRaCmd.exe")]
        public static IEnumerable<Example> Examples
        {
            get
            {
                yield return new Example("Complete run of an existing mqpar.xml file", new Options { MqParFile = "mqpar.xml" });
                yield return new Example("Print job ids/names table", new Options { MqParFile = "mqpar.xml", IsDryRun = true });
                // With equal-token-only settings, the options appear in the usage text as
                // --partial-processing=1 rather than as separate tokens.
                yield return new Example("Rerunning second and third parts of the analysis", UnParserSettings.WithUseEqualTokenOnly(),
                    new Options { MqParFile = "mqpar.xml", PartialProcessing = 1, PartialProcessingEnd = 3 });
            }
        }
    }

    public class CommandLine
    {
        public static int Run(string[] args, IWorkflowModel wmodel)
        {
            var code = 0;

            // The code variable is set only inside these callbacks, so a failed parse, such as a
            // missing parameter file path, returns 1 without running anything.
            var parser = Parser.Default.ParseArguments<Options>(args)
                .WithNotParsed(errs => { code = 1; })
                .WithParsed(options => { code = Run(options.MqParFile, options.PartialProcessing, options.PartialProcessingEnd, options.IsDryRun, options.Create, wmodel); });

            // Waits for a key press when a debugger is attached, so the console output stays
            // readable before the process exits.
            if (Debugger.IsAttached)
            {
                Console.WriteLine("Press any key to exit");
                Console.ReadKey();
            }

            return code;
        }

        static int Run(string mqparFile, int partialProcessingFrom, int partialProcessingTo, bool isDryRun, bool createTemplate, IWorkflowModel wmodel)
        {
            // The path is made absolute before it is checked, read, written, printed and passed to
            // GetAllJobs.
            mqparFile = Path.GetFullPath(mqparFile);

            if (createTemplate)
            {
                // Refuses to overwrite an existing file, so --create never replaces a real
                // parameter file.
                if (File.Exists(mqparFile))
                {
                    Console.Error.WriteLine("DorleRa parameter file '" + mqparFile + "' already exists.");
                    return 1;
                }
                else
                {
                    var allParams = wmodel.GetGroupParameters();

                    // init BasicParams to basic (i.e. default) values 
                    wmodel.SetGroupParams(new BasicGroupParams[] { wmodel.GetGroupParams(allParams) });
                    wmodel.BasicParams.DorleRaVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    // The per-file arrays below each hold one entry, so they line up with the
                    // single placeholder file path.
                    wmodel.BasicParams.FilePaths = new[] { "file.example.RAW" };
                    wmodel.BasicParams.ParamGroupIndices = new[] { 0 };
                    wmodel.BasicParams.Experiments = new[] { "experiment.example" };
                    wmodel.BasicParams.Fractions = new short[] { short.MaxValue };
                    wmodel.BasicParams.Ptms = new[] { false };
                    wmodel.BasicParams.ReferenceChannel = new[] { "" };
                    wmodel.BasicParams.NumThreads = 1;
                    wmodel.BasicParams.SendEmail = false;
                    wmodel.BasicParams.Name = "templateSession";

                    wmodel.UpdateParameters(wmodel.GetGlobalParameters());
                    wmodel.WriteParameterFile(mqparFile);
                    Console.Error.WriteLine("Template of the DorleRa parameter file '" + mqparFile + "' is created.");
                    return 0;
                }
            }

            if (!File.Exists(mqparFile))
            {
                Console.Error.WriteLine("Could not find DorleRa parameter file '" + mqparFile + "'.");
                return 1;
            }

            try
            {
                wmodel.ReadParameterFile(mqparFile, out _);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Could not read DorleRa parameter file '" + mqparFile + "'.");
                Console.Error.WriteLine(e.ToString());
                return 1;
            }

            var jobs = wmodel.GetAllJobs(wmodel.BasicParams.NumThreads, mqparFile);

            // The end index is exclusive. With 10 jobs, -p 1 -e 3 gives GetRange(1, 2), which
            // selects the jobs at indices 1 and 2.
            partialProcessingTo = Math.Min(jobs.Count, partialProcessingTo);
            jobs = jobs.GetRange(partialProcessingFrom, partialProcessingTo - partialProcessingFrom).ToList();

            if (isDryRun)
            {
                Console.WriteLine(string.Join("\t", new[] { "id", "number of threads", "job name" }));
                // The printed ids count from 0 within the selected range, not from the
                // --partial-processing start.
                for (int i = 0; i < jobs.Count; i++)
                {
                    Console.WriteLine(string.Join("\t", new object[] { i, jobs[i].Nthreads, jobs[i].GetMessagePrefix() }));
                }
                return 0;
            }

            var basePath = wmodel.BasicParams.ProcessFolder;

            // An existing process folder is deleted completely before the run. If deletion throws,
            // the run stops with code 1.
            if (Directory.Exists(basePath))
            {
                try
                {
                    FileUtils.Rmdir(basePath);
                }
                catch (Exception)
                {
                    Console.Error.WriteLine("Cannot delete folder " + basePath + ". Please make sure no other processes are accessing it.");
                    return 1;
                }
            }

            // The folder is created only for a non-empty path, but Work receives the path either
            // way.
            if (!string.IsNullOrEmpty(basePath))
            {
                Directory.CreateDirectory(basePath);
            }

            // The workspace runs only the selected jobs, using the thread count from the loaded
            // parameters.
            var ws = new DorleRaWorkspace();
            ws.SetJobs(jobs);
            ws.numThreads = wmodel.BasicParams.NumThreads;
            ws.Work(basePath);

            return 0;
        }
    }
}
