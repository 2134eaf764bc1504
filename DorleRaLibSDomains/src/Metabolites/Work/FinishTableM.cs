/*
 * Runs TableUtilsM.FinishTables as a single task, passing the combined folder first and the
 * parameter file second.
 */
using DorleRaLibS.Domains.Metabolites.Basic;

namespace DorleRaLibS.Domains.Metabolites.Work
{
    /// <summary>
    /// Joins the per-file parts of the tables; a single task after all WriteTableM tasks.
    /// </summary>
    internal class FinishTableM : DorleRaMWorkDispatcher
    {
        private readonly Base.ExecutionParams epar;

        internal FinishTableM(Base.ExecutionParams epar) : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        /// <summary>
        /// GetWorker rebuilds the worker for Id 6 with this constructor; epar is not set then, and
        /// Calculation reads only its argument strings.
        /// </summary>
        internal FinishTableM()
        {
        }

        public override void Calculation(string[] args, BaseLibS.Util.Responder responder)
        {
            Table.TableUtilsM.FinishTables(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile };
        }

        protected override int Id
        {
            get { return 6; }
        }

        protected override string MessagePrefix
        {
            get { return "Finish writing tables"; }
        }
    }
}
