using DorleRaLibS.Domains.Metabolites.Basic;

namespace DorleRaLibS.Domains.Metabolites.Work
{
    /// <summary>
    /// Joins the feature splits and keeps the most intense feature per composition, charge and ion mode as identified; a single task.
    /// </summary>
    internal class FinishMoleculeAssemblyM : DorleRaMWorkDispatcher
    {
        private readonly Base.ExecutionParams epar;

        internal FinishMoleculeAssemblyM(Base.ExecutionParams epar) : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal FinishMoleculeAssemblyM()
        {
        }

        public override void Calculation(string[] args, BaseLibS.Util.Responder responder)
        {
            DorleRaMTasks.FinishMoleculeAssembly(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile };
        }

        protected override int Id
        {
            get { return 14; }
        }

        protected override string MessagePrefix
        {
            get { return "Finish molecule assembly"; }
        }
    }
}
