/*
 * Searches each pair of parameter and msm files as one task by calling
 * AndromedaAnalysis.SearchFile, with the tasks spread over nThreads threads. The task's msm file
 * name serves as its comment. Each task's arguments carry the shared folder, its own file pair, a
 * value derived from its index and the run settings.
 */
using System;
using MsLib.Util;
using MsLib.Search;
using MsLib.Data.Peptide;
using QueueingSystem;
using BaseLibS.Util;
using MsLib.Util;

namespace MsLib.Work
{
    public class Searcher : MsLibWorkDispatcher
    {
        private readonly string folder;
        private readonly string[] parFiles;
        private readonly string[] msmFiles;
        private readonly int nThreads;
        private readonly BaseLibS.Util.CalculationType calculationType;
        private readonly bool useDotNetCore;
        private readonly bool profilePerformance;

        public Searcher(int nThreads, string folder, string[] parFiles, string[] msmFiles, string infoFolder, BaseLibS.Util.CalculationType calculationType, bool useDotNetCore, bool profilePerformance)
            : base(nThreads, parFiles.Length, infoFolder, calculationType, useDotNetCore, profilePerformance)
        {
            this.folder = folder;
            this.parFiles = parFiles;
            this.msmFiles = msmFiles;
            this.nThreads = nThreads;
            this.calculationType = calculationType;
            this.useDotNetCore = useDotNetCore;
            this.profilePerformance = profilePerformance;
        }

        internal Searcher() {}

        protected override string GetComment(int taskIndex)
        {
            // Returns the msm file name for the task, so msmFiles must have at least as many
            // entries as parFiles.
            return msmFiles[taskIndex];
        }

        public override void Calculation(string[] args, Responder responder)
        {
            bool bb = false;
            AndromedaAnalysis.SearchFile(args[0], args[1], args[2], int.Parse(args[3]), bool.Parse(args[4]), (BaseLibS.Util.CalculationType)Enum.Parse(typeof(BaseLibS.Util.CalculationType), args[5]), bool.Parse(args[6]), bool.Parse(args[7]), bb);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The fourth argument is 100 times the task's slot among the threads, so nThreads 4
            // and taskIndex 6 give 100 * 2 = 200. The fifth argument is always false.
            return new object[] { folder, parFiles[taskIndex], msmFiles[taskIndex], 100 * (taskIndex % nThreads),
                false, calculationType, useDotNetCore, profilePerformance };
        }

        protected override int Id
        {
            get { return taskSearcher; }
        }

        protected override string MessagePrefix
        {
            get { return "Searching"; }
        }
    }
}
