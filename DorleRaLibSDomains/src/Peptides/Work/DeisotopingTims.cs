/*
 * Finds isotope clusters in TIMS data in parallel. The task count comes from the run info's
 * cluster-feature total, read through a delegate when the base asks for it. Each task passes the
 * parameter file and its index to FeatureDetectionTimsUtil.FindIsotopeClusters.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Features;
using System;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    internal class DeisotopingTims : DorleRaWorkDispatcher
    {
        private readonly String parameterFile;
        private readonly Func<CombinedRunInfo> readRunInfo;
        private CombinedRunInfo runInfo;

        internal DeisotopingTims(ExecutionParams epar, Func<CombinedRunInfo> readRunInfo)
            : base(epar.Nthreads, () => readRunInfo().TotalTasksClusterFeatures, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            parameterFile = epar.ParameterFile;
            this.readRunInfo = readRunInfo;
        }

        internal DeisotopingTims()
        {
        }

        /// <summary>
        /// Reads run info once on first use and keeps it for GetComment. The count lambda in the
        /// base call invokes readRunInfo on its own, apart from this cache.
        /// </summary>
        private CombinedRunInfo RunInfo => runInfo ?? (runInfo = readRunInfo());

        public override void Calculation(String[] args, Responder responder)
        {
            FeatureDetectionTimsUtil.FindIsotopeClusters(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The order must match Calculation, which parses args[1] as the index.
            return new object[] { parameterFile, taskIndex };
        }

        protected override int Id => taskDeisotopingTims;

        protected override string MessagePrefix => "De-isotoping TIMS";
        
        protected override string GetComment(int taskIndex) { return RunInfo.GetCommentClusterFeatures(taskIndex); }
    }
}
