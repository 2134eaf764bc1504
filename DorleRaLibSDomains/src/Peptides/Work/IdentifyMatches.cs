/*
 * Runs FindBestSearchEngineHits1 once per file for a given split index, with arguments built from
 * constructor values rather than ExecutionParams.
 */
using DorleRaLibS.Domains.Peptides.Matching;

namespace DorleRaLibS.Domains.Peptides.Work
{
    public class IdentifyMatches : DorleRaWorkDispatcher
    {
        private readonly int isplit;
        private readonly string combinedFolder;
        private readonly string mqparFile;

        /// <summary>
        /// Constructor order differs from argument order: the task gets mqparFile, combinedFolder,
        /// taskIndex, isplit.
        /// </summary>
        public IdentifyMatches(int nthreads, string combinedFolder, string mqparFile, int nfiles,
            int isplit, string infoFolder, BaseLibS.Util.CalculationType calculationType,
            bool dotNetCore, bool profile)
            : base(nthreads, nfiles, infoFolder, calculationType, dotNetCore, profile)
        {
            this.isplit = isplit;
            this.combinedFolder = combinedFolder;
            this.mqparFile = mqparFile;
        }

        public IdentifyMatches()
        {
        }

        public override void Calculation(string[] args, BaseLibS.Util.Responder responder)
        {
            // args[2] is the task index and args[3] the split; swapping them in GetArguments would
            // still parse but pass the wrong numbers.
            BetweenRunsMatching.FindBestSearchEngineHits1(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { mqparFile, combinedFolder, taskIndex, isplit };
        }
        protected override int Id => taskIdentifyMatches;
        /// <summary>
        /// The split index is also shown in progress text, e.g. isplit 2 gives "Identify matches
        /// 2".
        /// </summary>
        protected override string MessagePrefix => "Identify matches " + isplit;
    }
}
