using DorleRaLibS.Domains.Metabolites.Basic;

namespace DorleRaLibS.Domains.Metabolites.Work
{
    /// <summary>
    /// Creates the combined folder; a single task.
    /// </summary>
    internal class InitializeWorkflowM : DorleRaMWorkDispatcher
    {
        private readonly Base.ExecutionParams epar;

        /// <summary>
        /// One thread and a single task.
        /// </summary>
        internal InitializeWorkflowM(Base.ExecutionParams epar) : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        /// <summary>
        /// With this constructor epar stays null. It is only fit for Calculation.
        /// </summary>
        internal InitializeWorkflowM()
        {
        }

        public override void Calculation(string[] args, BaseLibS.Util.Responder responder)
        {
            // The order is the combined folder first, then the parameter file, as GetArguments
            // returns them.
            DorleRaMTasks.InitWorkflow(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile };
        }

        protected override int Id
        {
            get { return 2; }
        }

        protected override string MessagePrefix
        {
            get { return "Configuring"; }
        }
    }
}
