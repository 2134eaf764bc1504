using System.IO;
using System.Linq;
using BaseLibS.Util;

namespace DorleRaLibS.Base
{
    /// <summary>
    /// What every job of one analysis run needs to know: the parameter file its tasks read, the
    /// folders, the raw files and how the tasks are run.
    /// </summary>
    public class ExecutionParams
    {
        public string ParameterFile { get; }
        public string GlobalBaseFolder { get; }
        public string CombinedFolder { get; }
        /// <summary>
        /// Where the jobs write their progress (the process folder).
        /// </summary>
        public string InfoFolder { get; }
        /// <summary>
        /// The raw file names without extension, one per file; task comments name them.
        /// </summary>
        public string[] Filenames { get; }
        public int Nfiles => Filenames.Length;
        public int Nthreads { get; }
        /// <summary>
        /// How many threads one task may use inside itself: all threads of this machine's run.
        /// </summary>
        public int MaxThreadsPerNode => Nthreads;
        public CalculationType CalculationType { get; }
        public bool UseDotNetCore { get; }
        public bool ProfilePerformance { get; }

        public ExecutionParams(string parameterFile, int nthreads, BasicParams basicParams, bool profilePerformance)
            : this(parameterFile, basicParams.GlobalBaseFolder, basicParams.CombinedFolder, basicParams.ProcessFolder,
                basicParams.FilePaths.Select(Path.GetFileNameWithoutExtension).ToArray(), nthreads,
                basicParams.CalculationType, basicParams.UseDotNetCore, profilePerformance)
        {
        }

        public ExecutionParams(string parameterFile, string globalBaseFolder, string combinedFolder, string infoFolder,
            string[] filenames, int nthreads, CalculationType calculationType, bool useDotNetCore, bool profilePerformance)
        {
            ParameterFile = parameterFile;
            GlobalBaseFolder = globalBaseFolder;
            CombinedFolder = combinedFolder;
            InfoFolder = infoFolder;
            Filenames = filenames;
            Nthreads = nthreads;
            CalculationType = calculationType;
            UseDotNetCore = useDotNetCore;
            ProfilePerformance = profilePerformance;
        }
    }
}
