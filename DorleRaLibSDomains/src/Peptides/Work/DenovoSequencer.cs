/*
 * Runs de novo sequencing split into batches. Each input file yields DenovoSequencing.numBatches
 * tasks, and each task index goes straight to DenovoSequencing.Go along with the parameter file.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Denovo;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    internal class DenovoSequencer : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal DenovoSequencer(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles * DenovoSequencing.numBatches, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal DenovoSequencer()
        {
        }

        public override void Calculation(string[] args, Responder responder)
        {
            DenovoSequencing.Go(int.Parse(args[0]), args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { taskIndex, epar.ParameterFile };
        }

        protected override int Id => taskDeNovoSequencing;

        protected override string MessagePrefix => "De-novo sequencing ";
    }
}
