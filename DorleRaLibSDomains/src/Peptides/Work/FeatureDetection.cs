/*
 * Splits feature detection into tasks whose count and per-task comments come from a
 * CombinedRunInfo supplied by a delegate. Each task sends the parameter file, its task index and
 * the ion mode to FeatureDetectionUtil.DetectFeatures.
 */
using System;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Features;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    class FeatureDetection : DorleRaWorkDispatcher
    {
        private readonly string parameterFile;
        private readonly bool positiveMode;
        private readonly Func<CombinedRunInfo> readRunInfo;
        private CombinedRunInfo runInfo;
        /// <summary>
        /// Reads the run info at most once per instance, on first use by GetComment. The task-count
        /// lambda in the constructor calls readRunInfo on its own and bypasses this cache.
        /// </summary>
        private CombinedRunInfo RunInfo => runInfo ?? (runInfo = readRunInfo.Invoke());

        internal FeatureDetection(ExecutionParams epar, Func<CombinedRunInfo> readRunInfo, bool positiveMode)
            : base(epar.Nthreads, () => readRunInfo.Invoke().TotalTasksClusterFeatures,
            epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            parameterFile = epar.ParameterFile;
            this.readRunInfo = readRunInfo;
            this.positiveMode = positiveMode;
        }
        internal FeatureDetection() { }
        public override void Calculation(string[] args, Responder responder)
        {
            FeatureDetectionUtil.DetectFeatures(args[0], int.Parse(args[1]), bool.Parse(args[2]));
        }
        protected override object[] GetArguments(int taskIndex)
        {
            // positiveMode is turned into a string here and read back with bool.Parse in
            // Calculation.
            return new object[] { parameterFile, taskIndex, positiveMode };
        }

        protected override int Id => taskFeatureDetection;
        protected override string MessagePrefix => "Feature detection";
        protected override string GetComment(int taskIndex)
        {
            return RunInfo.GetCommentClusterFeatures(taskIndex);
        }
    }
}
