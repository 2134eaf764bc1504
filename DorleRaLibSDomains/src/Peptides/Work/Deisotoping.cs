/*
 * Deisotopes clustered features in parallel, one task per cluster-feature task counted in the
 * combined run info. Each task gets the parameter file, its index and the positiveMode flag.
 * Calculation parses these back with int.Parse and bool.Parse in the same order.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Features;
using System;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    internal class Deisotoping : DorleRaWorkDispatcher
    {
        readonly String parameterFile;
        readonly bool positiveMode;
        /// <summary>
        /// Supplies run info on demand. The task-count lambda in the base call invokes it directly,
        /// so it can run once there and once more through RunInfo.
        /// </summary>
        readonly Func<CombinedRunInfo> readRunInfo;
        CombinedRunInfo runInfo;

        internal Deisotoping(ExecutionParams epar, Func<CombinedRunInfo> readRunInfo, bool positiveMode)
            : base(epar.Nthreads, () => readRunInfo().TotalTasksClusterFeatures, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            parameterFile = epar.ParameterFile;
            this.readRunInfo = readRunInfo;
            this.positiveMode = positiveMode;
        }

        internal Deisotoping()
        {
        }

        /// <summary>
        /// Caches the first readRunInfo result so later GetComment calls reuse it instead of
        /// reading again.
        /// </summary>
        CombinedRunInfo RunInfo => runInfo ?? (runInfo = readRunInfo());

        public override void Calculation(String[] args, Responder responder)
        {
            FeatureDetectionUtil.Deisotoping(args[0], int.Parse(args[1]), bool.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { parameterFile, taskIndex, positiveMode };
        }

        protected override int Id => taskDeisotoping;

        protected override string MessagePrefix => "Deisotoping";
        
        /// <summary>
        /// Labels each task from the cached run info's cluster-feature comment for that index.
        /// </summary>
        protected override string GetComment(int taskIndex) { return RunInfo.GetCommentClusterFeatures(taskIndex); }
    }
}
