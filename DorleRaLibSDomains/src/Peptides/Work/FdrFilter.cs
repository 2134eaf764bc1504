/*
 * Applies FDR thresholding as one dispatched task, passing the parameter file, the per-node thread
 * limit and the combined folder to AndromedaEnhancement.FdrThresholding.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Search;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    class FdrFilter : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public FdrFilter(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance,
            epar.MaxThreadsPerNode)
        {
            this.epar = epar;
        }
        internal FdrFilter() { }
        protected override object[] GetArguments(int taskIndex)
        {
            // This order fixes the meaning of args in Calculation: index 0 is the path, 1 is the
            // thread limit read back with int.Parse, and 2 is the folder.
            return new object[] { epar.ParameterFile, epar.MaxThreadsPerNode, epar.CombinedFolder };
        }

        public override void Calculation(string[] args, Responder responder)
        {
            AndromedaEnhancement.FdrThresholding(args[0], int.Parse(args[1]), args[2]);
        }

        public override bool IsFallbackPosition => false;
        protected override int Id => taskFdrFilter;
        protected override string MessagePrefix => "Applying FDR";
    }
}
