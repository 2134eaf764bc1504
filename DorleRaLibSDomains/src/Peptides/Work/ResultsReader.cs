/*
 * Five work steps that read and finish search engine results, each a DorleRaWorkDispatcher built
 * from ExecutionParams, with epar.Nthreads and epar.Nfiles going to the base. GetArguments builds
 * one argument list per task index. Calculation gets the same values back as strings, in the same
 * order, and parses the index with Int32.Parse before calling ReadAndromedaResults or
 * ReadAndromedaResultsCross. All five send the parameter file first and the combined folder
 * second, the reverse of UpdateIdentifications and WriteTable. The two SP reading steps label each
 * task with its file name.
 */
using System;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Search;

namespace DorleRaLibS.Domains.Peptides.Work
{
    class ResultsReaderFinish : DorleRaWorkDispatcher
    {
        /// <summary>
        /// Source of the per-task arguments; set only by the ExecutionParams constructor.
        /// </summary>
        private readonly ExecutionParams epar;

        internal ResultsReaderFinish(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Leaves epar null, so an instance built this way can run Calculation, which reads only
        /// args, but GetArguments would throw NullReferenceException.
        /// </summary>
        internal ResultsReaderFinish() { }

        public override void Calculation(String[] args, Responder responder)
        {
            // args[0] is the parameter file, args[1] the combined folder and args[2] the task
            // index as text; a non-numeric args[2] makes Int32.Parse throw FormatException.
            ReadAndromedaResults.FinishSearchEngineResultsNormal(args[0], args[1], Int32.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The order of elements here must match the args indices read in Calculation.
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex };
        }

        protected override int Id => taskFinishReadingResults;

        protected override string MessagePrefix => "Finish search engine results";
        /// <summary>
        /// Set to false here and in WriteTable; the other steps in this file keep the base value.
        /// </summary>
        public override bool IsFallbackPosition => false;
    }

    class ResultsReaderSp : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal ResultsReaderSp(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal ResultsReaderSp() { }

        public override void Calculation(string[] args, Responder responder)
        {
            ReadAndromedaResults.ReadSearchEngineResultsSpTask(args[0], args[1], Int32.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex };
        }

        protected override int Id => taskResultReaderSp;

        protected override string MessagePrefix => "Reading search engine results (SP)";

        /// <summary>
        /// Labels task i with epar.Filenames[i], so Filenames needs an entry for every task index
        /// or the lookup throws IndexOutOfRangeException.
        /// </summary>
        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }
    }

    /// <summary>
    /// Same argument layout as ResultsReaderSp, but for the second peptide of crosslinks, read
    /// through ReadAndromedaResultsCross.
    /// </summary>
    public class ResultsReaderSpCross : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;
        internal ResultsReaderSpCross(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal ResultsReaderSpCross() { }

        public override void Calculation(string[] args, Responder responder)
        {
            ReadAndromedaResultsCross.ReadSearchEngineResultsSpCrossTask(args[0], args[1], Int32.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex };
        }

        protected override int Id => taskResultReaderSpCross;

        protected override string MessagePrefix => "Reading second peptide search engine results (crosslink)";

        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }
    }

    /// <summary>
    /// Finishes the crosslink second-peptide results; unlike the two reading steps, it gives its
    /// tasks no file name label.
    /// </summary>
    public class ResultsReaderSpCrossFinish : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal ResultsReaderSpCrossFinish() { }

        internal ResultsReaderSpCrossFinish(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        public override void Calculation(String[] args, Responder responder)
        {
            ReadAndromedaResultsCross.FinishSearchEngineResultsSpCross(args[0], args[1], Int32.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex };
        }

        protected override int Id => taskFinishReadingResultsSpCross;

        protected override string MessagePrefix => "Finish second peptide search engine results (crosslink)";
    }

    /// <summary>
    /// Finishing step for the SP results, paired with ResultsReaderSp and taking the same three
    /// arguments.
    /// </summary>
    internal class ResultsReaderSpFinish : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal ResultsReaderSpFinish(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal ResultsReaderSpFinish() { }

        public override void Calculation(String[] args, Responder responder)
        {
            ReadAndromedaResults.FinishSearchEngineResultsSp(args[0], args[1], Int32.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex };
        }

        protected override int Id => taskFinishReadingResultsSp;

        protected override string MessagePrefix => "Finish search engine results (SP)";
    }
}
