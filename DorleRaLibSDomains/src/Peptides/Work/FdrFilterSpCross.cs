/*
 * Applies the crosslink FDR for the second peptide search as a dispatched task. A private flag
 * chooses between two implementations of FdrThresholdingSpCross, and both get the same parameter
 * file, thread count and combined folder.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Search;
using DorleRaLibS.Domains.Peptides.Table;
using BaseLibS.Param;
using BaseLibS.Util;


namespace DorleRaLibS.Domains.Peptides.Work
{
    public class FdrFilterSpCross: DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;
        /// <summary>
        /// When true, Calculation uses AndromedaEnhancementCrossSeparateFDR; at its initial false,
        /// it uses AndromedaEnhancementCross.
        /// </summary>
        private bool doesSeparateFdr = false;

        public FdrFilterSpCross(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance,
            epar.MaxThreadsPerNode)
        {
            this.epar = epar;
        }
        internal FdrFilterSpCross() { }
        protected override object[] GetArguments(int taskIndex)
        {
            // The order must match Calculation: parameter file, thread count (parsed with
            // int.Parse), combined folder.
            return new object[] { epar.ParameterFile, epar.Nthreads, epar.CombinedFolder };
        }

        public override void Calculation(string[] args, Responder responder)
        {
            if (doesSeparateFdr)
                AndromedaEnhancementCrossSeparateFDR.FdrThresholdingSpCross(args[0], int.Parse(args[1]), args[2]);
            else
                AndromedaEnhancementCross.FdrThresholdingSpCross(args[0], int.Parse(args[1]), args[2]);
        }
        protected override int Id => taskFdrFilterSpCross;
        protected override string MessagePrefix => "Applying second peptide search FDR (crosslink)";
    }
}
