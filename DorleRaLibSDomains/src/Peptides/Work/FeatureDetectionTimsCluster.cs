/*
 * Dispatches the TIMS feature-clustering step. The task count and per-task comments both use the
 * cluster-features entries of a lazily read CombinedRunInfo, and each task passes the parameter
 * file and its index to FeatureDetectionTimsUtil.ClusterFeatures.
 */
using System;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Features;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Data;

namespace DorleRaLibS.Domains.Peptides.Work
{
    public class FeatureDetectionTimsCluster : DorleRaWorkDispatcher
    {
        private readonly string parameterFile;
        private readonly Func<CombinedRunInfo> readRunInfo;
        private CombinedRunInfo runInfo;
        /// <summary>
        /// Calls readRunInfo only on first access and keeps the result; the constructor's
        /// task-count lambda calls the delegate separately.
        /// </summary>
        private CombinedRunInfo RunInfo => runInfo ?? (runInfo = readRunInfo.Invoke());

        internal FeatureDetectionTimsCluster(ExecutionParams epar, Func<CombinedRunInfo> readRunInfo)
            : base(epar.Nthreads, () => readRunInfo.Invoke().TotalTasksClusterFeatures,
            epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            parameterFile = epar.ParameterFile;
            this.readRunInfo = readRunInfo;
        }
        internal FeatureDetectionTimsCluster() { }
        public override void Calculation(string[] args, Responder responder)
        {
            FeatureDetectionTimsUtil.ClusterFeatures(args[0], int.Parse(args[1]));
        }
        protected override object[] GetArguments(int taskIndex)
        {
            // The task index is written as text and recovered with int.Parse in Calculation, so
            // both sides must keep it at index 1.
            return new object[] { parameterFile, taskIndex };
        }

        protected override int Id => taskFeatureDetectionTimsCluster;
        protected override string MessagePrefix => "Feature detection TIMS cluster";
        protected override string GetComment(int taskIndex)
        {
            return RunInfo.GetCommentClusterFeatures(taskIndex);
        }
        public override bool IsFallbackPosition => false;
    }
}
