/*
 * Runs the crosslink second-peptide identification filter once per input file, passing the
 * parameter file path and the file's task index to DorleRaTasks.FilterIdentificationsSpCross.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;

namespace DorleRaLibS.Domains.Peptides.Work
{
    public class IdentificationFilterSpCross : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        /// <summary>
        /// One task per file (Nfiles) on Nthreads threads; epar is kept for GetArguments.
        /// </summary>
        internal IdentificationFilterSpCross(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType,
            epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal IdentificationFilterSpCross()
        {
        }

        public override void Calculation(string[] args, BaseLibS.Util.Responder responder)
        {
            // args[0] is the parameter file and args[1] the task index, in the order GetArguments
            // emits them.
            DorleRaTasks.FilterIdentificationsSpCross(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex };
        }
        protected override int Id => taskIdentificationFilterSpCross;
        protected override string MessagePrefix => "Filter second peptide identifications (crosslink)";
    }
}
