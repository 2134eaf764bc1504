/*
 * Dispatches TIMS feature detection with one task per index, counted by
 * TotalTasksFeatureDetectionTims of the run info. Each task passes the parameter file and its
 * index to FeatureDetectionTimsUtil.DetectFeatures.
 */
using System;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Features;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    class FeatureDetectionTims : DorleRaWorkDispatcher
    {
        private readonly string parameterFile;
        private readonly Func<CombinedRunInfo> readRunInfo;
        private CombinedRunInfo runInfo;
        /// <summary>
        /// Caches the first result of readRunInfo for GetComment; the task count in the base call
        /// reads run info through its own call to the delegate.
        /// </summary>
        private CombinedRunInfo RunInfo => runInfo ?? (runInfo = readRunInfo.Invoke());

        internal FeatureDetectionTims(ExecutionParams epar, Func<CombinedRunInfo> readRunInfo)
            : base(epar.Nthreads, () => readRunInfo.Invoke().TotalTasksFeatureDetectionTims,
            epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            parameterFile = epar.ParameterFile;
            this.readRunInfo = readRunInfo;
        }
        internal FeatureDetectionTims() { }
        public override void Calculation(string[] args, Responder responder)
        {
            FeatureDetectionTimsUtil.DetectFeatures(args[0], int.Parse(args[1]));
        }
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { parameterFile, taskIndex };
        }

        protected override int Id => taskFeatureDetectionTims;
        protected override string MessagePrefix => "Feature detection TIMS";
        /// <summary>
        /// Labels each task with the TIMS feature-detection comment for its index, taken from the
        /// cached run info.
        /// </summary>
        protected override string GetComment(int taskIndex)
        {
            return RunInfo.GetCommentFeatureDetectionTims(taskIndex);
        }
    }
}
