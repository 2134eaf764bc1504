/*
 * Adds the evidence of matched metabolite features, with one task per raw file. GetArguments sends
 * the combined folder, the parameter file and the task index. Calculation passes these to
 * ProcessUPeptidesX, which uses the index to pick its file.
 */
using DorleRaLibS.Domains.Metabolites.Basic;

namespace DorleRaLibS.Domains.Metabolites.Work
{
    /// <summary>
    /// Adds the evidence of the matched features to the feature splits, one task per raw file.
    /// </summary>
    internal class UFeatureAssemblerM : DorleRaMWorkDispatcher
    {
        private readonly Base.ExecutionParams epar;

        /// <summary>
        /// Starting Nfiles tasks across Nthreads threads gives each file its own task index, from 0
        /// to Nfiles - 1.
        /// </summary>
        internal UFeatureAssemblerM(Base.ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal UFeatureAssemblerM()
        {
        }

        public override void Calculation(string[] args, BaseLibS.Util.Responder responder)
        {
            // args[2] is the task index from GetArguments. Note that the order here (combined
            // folder, then parameter file) is the reverse of the metabolite matching worker's.
            DorleRaMTasks.ProcessUPeptidesX(args[0], args[1], int.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile, taskIndex };
        }

        protected override int Id
        {
            get { return 12; }
        }

        protected override string MessagePrefix
        {
            get { return "Assembling matched features"; }
        }
    }
}
