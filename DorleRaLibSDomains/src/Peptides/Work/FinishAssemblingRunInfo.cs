/*
 * Finishes the run info as one dispatched task by passing the parameter file path to
 * FeatureDetectionUtil.FinishRunInfo.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Features;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    public class FinishAssemblingRunInfo : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal FinishAssemblingRunInfo(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }
        /// <summary>
        /// Leaves epar null; only Calculation, which works from args alone, can run on such an
        /// instance.
        /// </summary>
        internal FinishAssemblingRunInfo() { }

        public override void Calculation(string[] args, Responder responder)
        {
            FeatureDetectionUtil.FinishRunInfo(args[0]);

        }
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile };
        }
        protected override int Id => taskFinishRunInfoAssembly;
        protected override string MessagePrefix => "Finish run info";
        /// <summary>
        /// Returns an empty comment for the single task, rather than taking one from run info as
        /// the feature-detection dispatchers do.
        /// </summary>
        protected override string GetComment(int taskIndex)
        {
            return "";
        }
    }
}
