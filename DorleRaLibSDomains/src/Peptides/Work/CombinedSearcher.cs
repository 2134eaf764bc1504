/*
 * Two dispatchers run a search step per task. GetArguments packs each task's index, the total task
 * count, a start delay and the run settings into an array, and Calculation parses the same
 * positions back from string args and passes them to the search call. The task count is
 * Math.Max(Nfiles, Nthreads), so there are never fewer tasks than threads. The two positional
 * lists must change together.
 */
using System;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Cross;
using MsLib.Search;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    /// <summary>
    /// Searches the combined peak lists, the first search or the main search. As in
    /// SecpepSearcher there are at least Nthreads tasks, each taking every task-count-th file,
    /// started 100 ms apart within a round of threads.
    /// </summary>
    internal class CombinedSearcher : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;
        readonly string searchFolder;
        readonly bool firstSearch;

        /// <summary>
        /// firstSearch picks the search mode passed to SearchFile and the progress prefix.
        /// </summary>
        internal CombinedSearcher(ExecutionParams epar, string searchFolder, bool firstSearch)
            : base(epar.Nthreads, Math.Max(epar.Nfiles, epar.Nthreads), epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
            this.searchFolder = searchFolder;
            this.firstSearch = firstSearch;
        }

        /// <summary>
        /// Fields stay unset here; Calculation reads only its args.
        /// </summary>
        internal CombinedSearcher() { }

        public override void Calculation(string[] args, Responder responder)
        {
            // args[2] to args[4] are the task index, the task count and the start delay; args[5]
            // is the first-search flag.
            AndromedaAnalysis.SearchFile(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]), int.Parse(args[4]), bool.Parse(args[5]),
                (CalculationType)Enum.Parse(typeof(CalculationType), args[6]), bool.Parse(args[7]), bool.Parse(args[8]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Example with Nfiles 3 and Nthreads 4: the count passed is 4, and task 5 waits 100 *
            // (5 % 4) = 100 ms.
            return new object[] { searchFolder, epar.CombinedFolder, taskIndex, Math.Max(epar.Nfiles, epar.Nthreads), 100 * (taskIndex % Nthreads),
                firstSearch, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance };
        }

        protected override int Id => taskCombinedSearcher;
        protected override string MessagePrefix => firstSearch ? "First search" : "Main search";
    }

    /// <summary>
    /// Searches the crosslink peak lists, with the same task layout as CombinedSearcher.
    /// </summary>
    internal class CombinedSearcherCrosslink : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;
        readonly string searchFolder;

        internal CombinedSearcherCrosslink(ExecutionParams epar, string searchFolder)
            : base(epar.Nthreads, Math.Max(epar.Nfiles, epar.Nthreads), epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
            this.searchFolder = searchFolder;
        }

        internal CombinedSearcherCrosslink() { }

        public override void Calculation(string[] args, Responder responder)
        {
            // The first five positions are the same as in the main search, followed by the
            // calculation type and the parameter file, with no first-search flag.
            CrosslinkUtils.Search(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]), int.Parse(args[4]),
                (CalculationType)Enum.Parse(typeof(CalculationType), args[5]), args[6]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { searchFolder, epar.CombinedFolder, taskIndex, Math.Max(epar.Nfiles, epar.Nthreads), 100 * (taskIndex % Nthreads),
                epar.CalculationType, epar.ParameterFile };
        }

        protected override int Id => taskCombinedSearcherCrosslink;
        protected override string MessagePrefix => "Crosslink search";
    }
}
