/*
 * Runs the SP variant of FDR thresholding as a dispatched task. Unlike FdrFilter, the combined
 * folder comes first and the thread count is epar.Nthreads rather than MaxThreadsPerNode.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Search;
using DorleRaLibS.Domains.Peptides.Table;
using BaseLibS.Param;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    class FdrFilterSp : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public FdrFilterSp(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance,
            epar.MaxThreadsPerNode)
        {
            this.epar = epar;
        }
        internal FdrFilterSp() { }

        protected override object[] GetArguments(int taskIndex)
        {
            // Must stay in step with Calculation, which reads the folder, then the parameter file,
            // then int.Parse of the thread count.
            return new object[] { epar.CombinedFolder, epar.ParameterFile, epar.Nthreads };
        }

        public override void Calculation(string[] args, Responder responder)
        {
            AndromedaEnhancement.FdrThresholdingSp(args[0], args[1], int.Parse(args[2]));
        }

        protected override int Id => taskFdrFilterSp;
        protected override string MessagePrefix => "Applying FDR (SP)";
    }
}
