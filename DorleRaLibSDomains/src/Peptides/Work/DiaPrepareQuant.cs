/*
 * Prepares DIA quantification in a single task. The task receives MaxThreadsPerNode rather than
 * Nthreads as its second argument, which Calculation parses and passes to DiaQuant.Prepare.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Dia.Activities;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    public class DiaPrepareQuant : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal DiaPrepareQuant(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance, epar.MaxThreadsPerNode)
        {
            this.epar = epar;
        }

        internal DiaPrepareQuant()
        {
        }

        public override void Calculation(string[] args, Responder responder)
        {
            DiaQuant.Prepare(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The index is unused since the base is given a single task.
            return new object[] { epar.ParameterFile, epar.MaxThreadsPerNode };
        }

        protected override int Id => taskDiaQuantPreparation;

        protected override string MessagePrefix => "DIA quant preparation";
        
        /// <summary>
        /// Tasks carry no label.
        /// </summary>
        protected override string GetComment(int taskIndex) { return ""; }
    }
}
