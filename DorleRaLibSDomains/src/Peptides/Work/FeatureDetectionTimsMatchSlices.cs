/*
 * Runs slice matching on TIMS feature data as one dispatcher task per index. The base learns the
 * task count by calling the readRunInfo delegate. GetArguments sends the parameter file and task
 * index, and Calculation parses them back in the same order before calling MatchSlices.
 */
using System;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Features;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Data;

namespace DorleRaLibS.Domains.Peptides.Work
{
    /// <summary>
    /// Matches slices per task. The task count comes from TotalTasksMatchSlices.
    /// </summary>
    public class FeatureDetectionTimsMatchSlices : DorleRaWorkDispatcher
    {
        private readonly string parameterFile;
        /// <summary>
        /// Called by the task-count lambda given to the base and, separately, by RunInfo, so the
        /// run info can be read twice.
        /// </summary>
        private readonly Func<CombinedRunInfo> readRunInfo;
        private CombinedRunInfo runInfo;
        /// <summary>
        /// Lazily cached run info, used only in GetComment.
        /// </summary>
        private CombinedRunInfo RunInfo => runInfo ?? (runInfo = readRunInfo.Invoke());

        internal FeatureDetectionTimsMatchSlices(ExecutionParams epar, Func<CombinedRunInfo> readRunInfo)
            : base(epar.Nthreads, () => readRunInfo.Invoke().TotalTasksMatchSlices,
            epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            parameterFile = epar.ParameterFile;
            this.readRunInfo = readRunInfo;
        }
        /// <summary>
        /// Leaves both fields null, so only Calculation works on an instance built this way.
        /// </summary>
        internal FeatureDetectionTimsMatchSlices() { }
        public override void Calculation(string[] args, Responder responder)
        {
            // args[1] must parse as an int; it is the task index that GetArguments puts second.
            FeatureDetectionTimsUtil.MatchSlices(args[0], int.Parse(args[1]));
        }
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { parameterFile, taskIndex };
        }

        protected override int Id => taskFeatureDetectionTimsMatchSlices;
        protected override string MessagePrefix => "Matching slices";
        protected override string GetComment(int taskIndex)
        {
            // Per-task comment drawn from the same run info that sized the task list.
            return RunInfo.GetCommentMatchSlices(taskIndex);
        }
        public override bool IsFallbackPosition => false; 
    }
}
