/*
 * Runs DorleRaTasks.InitWorkflow as a single task with the combined folder and parameter file,
 * under the taskConfigure id.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;

namespace DorleRaLibS.Domains.Peptides.Work
{
    internal class InitializeWorkflow : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal InitializeWorkflow(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal InitializeWorkflow()
        {
        }

        public override void Calculation(string[] args, BaseLibS.Util.Responder responder)
        {
            DorleRaTasks.InitWorkflow(args[0], args[1]);
        }
        protected override object[] GetArguments(int taskIndex)
        {
            // The arguments do not depend on taskIndex, as there is only one task.
            return new object[] { epar.CombinedFolder, epar.ParameterFile };
        }
        protected override int Id => taskConfigure;
        protected override string MessagePrefix => "Configuring";
    }
}
