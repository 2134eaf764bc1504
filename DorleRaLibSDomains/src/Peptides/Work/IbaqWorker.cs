/*
 * Runs iBAQ quantification as a single task. GetArguments passes the parameter file and then the
 * combined folder, and Calculation hands both to QuantifyIbaq in that order.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.ProteinTasks;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    /// <summary>
    /// Single-task iBAQ quantification step.
    /// </summary>
    class IbaqWorker : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal IbaqWorker(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }
        /// <summary>
        /// epar stays null here, so only Calculation can run on an instance built this way.
        /// </summary>
        internal IbaqWorker() { }
        public override void Calculation(string[] args, Responder responder)
        {
            // Arguments: parameter file, then combined folder.
            ProteinAssembly.QuantifyIbaq(args[0], args[1]);

        }
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder };
        }
        protected override int Id => taskIbaq;
        protected override string MessagePrefix => "iBAQ";
    }
}
