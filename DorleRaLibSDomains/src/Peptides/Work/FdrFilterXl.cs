/*
 * Applies crosslink FDR thresholding as a dispatched task. It mirrors FdrFilterSpCross in its
 * arguments and flag but calls FdrThresholdingCross instead of FdrThresholdingSpCross.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Search;
using DorleRaLibS.Domains.Peptides.Table;
using BaseLibS.Param;
using BaseLibS.Util;


namespace DorleRaLibS.Domains.Peptides.Work
{
    class FdrFilterXl : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;
        /// <summary>
        /// Picks the implementation in Calculation: true routes to
        /// AndromedaEnhancementCrossSeparateFDR, and the initial false routes to
        /// AndromedaEnhancementCross.
        /// </summary>
        private bool doesSeparateFdr = false;

        public FdrFilterXl(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance,
            epar.MaxThreadsPerNode)
        {
            this.epar = epar;
        }
        internal FdrFilterXl() { }

        protected override object[] GetArguments(int taskIndex)
        {
            // Index 0 is the parameter file, 1 the thread count that Calculation parses with
            // int.Parse, and 2 the combined folder; reordering here breaks that parsing.
            return new object[] { epar.ParameterFile, epar.Nthreads, epar.CombinedFolder };
        }

        public override void Calculation(string[] args, Responder responder)
        {
            if (doesSeparateFdr)
                AndromedaEnhancementCrossSeparateFDR.FdrThresholdingCross(args[0], int.Parse(args[1]), args[2]);
            else
                AndromedaEnhancementCross.FdrThresholdingCross(args[0], int.Parse(args[1]), args[2]);
        }
        public override bool IsFallbackPosition => false;
        protected override int Id { get { return taskFdrFilterXl; } }
        protected override string MessagePrefix { get { return "Applying FDR (crosslink)"; } }
    }
}
