using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Features;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    /// <summary>
    /// Writes each raw file's run info (its DIA indices and ion mobility slices), one task per raw
    /// file; FinishAssemblingRunInfo then combines them.
    /// </summary>
    internal class AssembleRunInfo : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal AssembleRunInfo(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal AssembleRunInfo() { }

        public override void Calculation(string[] args, Responder responder)
        {
            FeatureDetectionUtil.AssembleRunInfo(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex };
        }

        protected override int Id => taskRunInfoAssembly;
        protected override string MessagePrefix => "Assembling run info";
        protected override string GetComment(int taskIndex) => epar.Filenames[taskIndex];
    }
}
