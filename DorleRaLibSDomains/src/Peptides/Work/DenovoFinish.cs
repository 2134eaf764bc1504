/*
 * Finishes de novo sequencing with one parallel task per input file. The task index comes first
 * and the parameter file second, the reverse of most steps here.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Denovo;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    internal class DenovoFinish : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal DenovoFinish(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal DenovoFinish()
        {
        }

        public override void Calculation(string[] args, Responder responder)
        {
            // The index is args[0] because GetArguments puts taskIndex before the parameter file.
            // Swapping only one side breaks the parse.
            DenovoSequencing.Finish(int.Parse(args[0]), args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { taskIndex, epar.ParameterFile };
        }

        protected override int Id => taskDeNovoFinishing;

        protected override string MessagePrefix => "De-novo finish ";
    }
}
