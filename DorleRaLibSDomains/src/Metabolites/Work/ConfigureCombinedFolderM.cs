/*
 * Wraps the combined folder configuration as one queued task. GetArguments passes the parameter
 * file and then the combined folder, and Calculation hands them in that order to
 * DorleRaMTasks.Configure.
 */
using DorleRaLibS.Domains.Metabolites.Basic;

namespace DorleRaLibS.Domains.Metabolites.Work
{
    /// <summary>
    /// Removes the raw files' earlier results and writes the file info of the combined folder; a single task.
    /// </summary>
    internal class ConfigureCombinedFolderM : DorleRaMWorkDispatcher
    {
        private readonly Base.ExecutionParams epar;

        internal ConfigureCombinedFolderM(Base.ExecutionParams epar) : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        /// <summary>
        /// GetWorker uses this constructor to rebuild the worker from Id 1; epar is not set here,
        /// and Calculation works from the passed strings alone.
        /// </summary>
        internal ConfigureCombinedFolderM()
        {
        }

        public override void Calculation(string[] args, BaseLibS.Util.Responder responder)
        {
            DorleRaMTasks.Configure(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder };
        }

        protected override int Id
        {
            get { return 1; }
        }

        protected override string MessagePrefix
        {
            get { return "Configuring combined folder"; }
        }
    }
}
