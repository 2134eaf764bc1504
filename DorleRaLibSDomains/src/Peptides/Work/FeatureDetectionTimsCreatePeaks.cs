/*
 * Dispatches creation of 4D peaks for TIMS data. It reuses the cluster-features task count and
 * comments from a lazily read CombinedRunInfo and passes the parameter file and task index to
 * FeatureDetectionTimsUtil.Create4DPeaks.
 */
using System;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Features;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Data;

namespace DorleRaLibS.Domains.Peptides.Work
{
    public class FeatureDetectionTimsCreatePeaks : DorleRaWorkDispatcher
    {
        private readonly string parameterFile;
        private readonly Func<CombinedRunInfo> readRunInfo;
        private CombinedRunInfo runInfo;
        /// <summary>
        /// Holds the run info after the first GetComment call.
        /// </summary>
        private CombinedRunInfo RunInfo => runInfo ?? (runInfo = readRunInfo.Invoke());

        internal FeatureDetectionTimsCreatePeaks(ExecutionParams epar, Func<CombinedRunInfo> readRunInfo)
            : base((int)Math.Round(epar.Nthreads * 0.666), () => readRunInfo.Invoke().TotalTasksClusterFeatures,
            epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            parameterFile = epar.ParameterFile;
            this.readRunInfo = readRunInfo;
        }
        internal FeatureDetectionTimsCreatePeaks() { }
        public override void Calculation(string[] args, Responder responder)
        {
            FeatureDetectionTimsUtil.Create4DPeaks(args[0], int.Parse(args[1]));
        }
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { parameterFile, taskIndex };
        }

        protected override int Id => taskFeatureDetectionTimsCreatePeaks;
        protected override string MessagePrefix => "Feature detection TIMS create peaks";
        protected override string GetComment(int taskIndex)
        {
            return RunInfo.GetCommentClusterFeatures(taskIndex);
        }
        public override bool IsFallbackPosition => false; 
    }
}
