/*
 * Two second-peptide search steps whose task count is the larger of Nfiles and Nthreads, so there
 * are at least as many tasks as threads even with few files. Each task gets the search folder from
 * the constructor, the combined folder, its index, the task count and an offset derived from the
 * index. SecpepSearcher also forwards the calculation type and two flags; SecpepSearcherCross
 * forwards only the calculation type.
 */
using System;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Cross;
using MsLib.Search;

namespace DorleRaLibS.Domains.Peptides.Work
{
    class SecpepSearcher : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;
        private readonly String searchFolder;

        public SecpepSearcher(ExecutionParams epar, String searchFolder)
            : base(epar.Nthreads, Math.Max(epar.Nfiles, epar.Nthreads), epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
            this.searchFolder = searchFolder;
        }

        internal SecpepSearcher() { }

        public override void Calculation(String[] args, Responder responder)
        {
            // args[5] holds a CalculationType as text and is read back with Enum.Parse; args[6]
            // and args[7] are the UseDotNetCore and ProfilePerformance flags, read with
            // bool.Parse.
            AndromedaAnalysis.SecpepSearchFile(args[0], args[1], Int32.Parse(args[2]), Int32.Parse(args[3]), Int32.Parse(args[4]), (CalculationType)Enum.Parse(typeof(CalculationType), args[5]), bool.Parse(args[6]), bool.Parse(args[7]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Offset example with Nthreads 8: task 5 gets 100 * (5 % 8) = 500 and task 9 gets 100
            // * (9 % 8) = 100, so the value repeats every Nthreads tasks; Nthreads is the base
            // member, set from epar.Nthreads.
            return new object[] { searchFolder, epar.CombinedFolder, taskIndex, Math.Max(epar.Nfiles, epar.Nthreads), 100 * (taskIndex % Nthreads), epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance };
        }

        protected override int Id => taskSecpepSearch;

        protected override string MessagePrefix => "Second peptide search";

    }

    public class SecpepSearcherCross : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;
        private readonly String searchFolder;

        public SecpepSearcherCross(ExecutionParams epar, String searchFolder)
            : base(epar.Nthreads, Math.Max(epar.Nfiles, epar.Nthreads), epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
            this.searchFolder = searchFolder;
        }

        internal SecpepSearcherCross() { }

        public override void Calculation(String[] args, Responder responder)
        {
            NoncleavableSearchCross.SecpepSearchFile(args[0], args[1], Int32.Parse(args[2]), Int32.Parse(args[3]), Int32.Parse(args[4]), (CalculationType)Enum.Parse(typeof(CalculationType), args[5]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Same layout as SecpepSearcher without the last two flags.
            return new object[] { searchFolder, epar.CombinedFolder, taskIndex, Math.Max(epar.Nfiles, epar.Nthreads), 100 * (taskIndex % Nthreads), epar.CalculationType };
        }

        protected override int Id => taskSecpepSearchCross;

        protected override string MessagePrefix => "Second peptide search (crosslink)";
    }
}
