/*
 * Runs the error-correction step as a dispatched task. GetArguments packs the parameter file path
 * and thread count, and Calculation gets them back as strings and passes them to
 * FeatureDetectionUtil.CalcErrorCorrection.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Features;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    class ErrorCorrection : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal ErrorCorrection(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance,
            epar.MaxThreadsPerNode)
        {
            this.epar = epar;
        }
        /// <summary>
        /// Leaves epar null, so an instance made this way can only run Calculation, which reads
        /// nothing but args.
        /// </summary>
        internal ErrorCorrection() { }

        public override void Calculation(string[] args, Responder responder)
        {
            FeatureDetectionUtil.CalcErrorCorrection(args[0], int.Parse(args[1]));
        }
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.Nthreads };
        }
        protected override int Id => taskErrorCorrection;
        protected override string MessagePrefix => "Correcting errors";
    }
}
