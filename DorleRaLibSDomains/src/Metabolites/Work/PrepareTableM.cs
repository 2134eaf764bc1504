/*
 * Registers a single-task, single-thread work step that prepares table writing. It passes only the
 * combined folder, through GetArguments, to TableUtilsM.PrepareTables in Calculation. The step
 * reports Id 4.
 */
using DorleRaLibS.Domains.Metabolites.Basic;

namespace DorleRaLibS.Domains.Metabolites.Work
{
    internal class PrepareTableM : DorleRaMWorkDispatcher
    {
        /// <summary>
        /// Null when the parameterless constructor is used, in which case GetArguments cannot be
        /// called.
        /// </summary>
        private readonly Base.ExecutionParams epar;

        // It is a 1 node job with a single worker thread.
        internal PrepareTableM(Base.ExecutionParams epar) : base(1, 1, epar.InfoFolder,
            epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance) 
        {
            this.epar = epar;
        }

        internal PrepareTableM()
        {
        }

        public override void Calculation(string[] args, BaseLibS.Util.Responder responder)
        {
            // args[0] is the combined folder, the only argument GetArguments supplies.
            Table.TableUtilsM.PrepareTables(args[0]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[]{epar.CombinedFolder};
        }

        protected override int Id
        {
            get
            {
                return 4;
            }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Prepare writing tables ";
            }
        }
    }
}
