/*
 * The task count is taken from the combined run info rather than from a fixed number. Each task
 * sends the parameter file, its index and the polarity flag, and Calculation parses them back in
 * that order.
 */
using System;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Features;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    /// <summary>
    /// Subtracts the background of the DIA MS/MS scans, with the same tasks as feature detection
    /// (one per raw file and DIA index).
    /// </summary>
    internal class BackgroundSubtraction : DorleRaWorkDispatcher
    {
        readonly string parameterFile;
        readonly bool positiveMode;
        readonly Func<CombinedRunInfo> readRunInfo;
        /// <summary>
        /// Cached run info, read through readRunInfo on first use by GetComment and reused after
        /// that.
        /// </summary>
        CombinedRunInfo runInfo;

        /// <summary>
        /// The task count is passed as a function, so the run info is read only through the lambda
        /// and not in this constructor.
        /// </summary>
        internal BackgroundSubtraction(ExecutionParams epar, Func<CombinedRunInfo> readRunInfo, bool positiveMode)
            : base(epar.Nthreads, () => readRunInfo().TotalTasksClusterFeatures, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            parameterFile = epar.ParameterFile;
            this.readRunInfo = readRunInfo;
            this.positiveMode = positiveMode;
        }

        /// <summary>
        /// Calculation uses only its args, so it needs none of the fields that this constructor
        /// leaves unset.
        /// </summary>
        internal BackgroundSubtraction() { }

        CombinedRunInfo RunInfo => runInfo ?? (runInfo = readRunInfo());

        public override void Calculation(string[] args, Responder responder)
        {
            BackgroundSubtractionUtil.SubtractBackground(args[0], int.Parse(args[1]), bool.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { parameterFile, taskIndex, positiveMode };
        }

        protected override int Id => taskBackgroundSubtraction;
        protected override string MessagePrefix => "Background subtraction";
        protected override string GetComment(int taskIndex) => RunInfo.GetCommentClusterFeatures(taskIndex);
    }
}
