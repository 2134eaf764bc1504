/*
 * Runs top N protein quantification as a single dispatched task, sending the parameter file and
 * the combined folder, in that order, to ProteinAssembly.QuantifyTopN.
 */
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.ProteinTasks;

namespace DorleRaLibS.Domains.Peptides.Work
{
    class TopNQuant : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal TopNQuant(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal TopNQuant() { }

        public override void Calculation(string[] args, Responder responder)
        {
            // args[0] is the parameter file and args[1] the combined folder; no task index is
            // sent.
            ProteinAssembly.QuantifyTopN(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder };
        }

        protected override int Id => taskTop3Quant;

        protected override string MessagePrefix => "Top N quant";
    }
}
