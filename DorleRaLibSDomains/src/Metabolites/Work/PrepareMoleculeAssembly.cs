/*
 * Registers a single work step that prepares molecule assembly, with one task run on one worker
 * thread. GetArguments packs the combined folder and the parameter file for the task. Calculation
 * receives them back as strings in that order and passes them to
 * DorleRaMTasks.PrepareMoleculeAssembly. The step reports Id 13 and returns true for
 * IsFallbackPosition.
 */
using DorleRaLibS.Domains.Metabolites.Basic;

namespace DorleRaLibS.Domains.Metabolites.Work
{
    internal class PrepareMoleculeAssembly : DorleRaMWorkDispatcher
    {
        /// <summary>
        /// Set only by the parameter-taking constructor; the parameterless one leaves it null.
        /// </summary>
        private readonly Base.ExecutionParams epar;

        // It is a 1 node job with a single worker thread.
        internal PrepareMoleculeAssembly(Base.ExecutionParams epar) : base(1, 1,
            epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance) 
        {
            this.epar = epar;
        }

        /// <summary>
        /// With this constructor only Calculation is usable, since it reads args and never epar.
        /// </summary>
        internal PrepareMoleculeAssembly()
        {
        }

        public override void Calculation(string[] args, BaseLibS.Util.Responder responder)
        {
            // args[0] is the combined folder and args[1] the parameter file, in the order
            // GetArguments produced them.
            DorleRaMTasks.PrepareMoleculeAssembly(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[]{epar.CombinedFolder, epar.ParameterFile};
        }

        protected override int Id
        {
            get
            {
                return 13;
            }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Prepare molecule assembly";
            }
        }

        /// <summary>
        /// Returns true here, whereas WriteTableM returns false.
        /// </summary>
        public override bool IsFallbackPosition
        {
            get { return true; }
        }
    }
}
