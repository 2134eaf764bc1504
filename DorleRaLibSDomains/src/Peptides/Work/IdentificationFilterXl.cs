/*
 * Runs the crosslink identification filter once per input file, sending the parameter file path
 * and task index to DorleRaTasks.FilterIdentificationsCross.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;

namespace DorleRaLibS.Domains.Peptides.Work
{
    internal class IdentificationFilterXl : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal IdentificationFilterXl(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal IdentificationFilterXl()
        {
        }

        public override void Calculation(string[] args, BaseLibS.Util.Responder responder)
        {
            // Reads the parameter file from args[0] and the task index from args[1], matching
            // GetArguments position by position.
            DorleRaTasks.FilterIdentificationsCross(args[0], int.Parse(args[1]));
        }
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex };
        }
        protected override int Id => taskIdentificationFilterXl;
        protected override string MessagePrefix => "Filter identifications (crosslink)";
        /// <summary>
        /// Overrides the base value to false for this step only; among the steps shown, no other
        /// step overrides it.
        /// </summary>
        public override bool IsFallbackPosition => false;
    }
}
