/*
 * Writes output tables as work tasks: the dispatcher is built with epar.Nthreads and nmatrix. Each
 * task receives the combined folder, the parameter file and its own index. It passes these to
 * TableUtilsM.WriteTables after parsing the index back to an int. The step reports Id 5 and
 * returns false for IsFallbackPosition.
 */
using DorleRaLibS.Domains.Metabolites.Basic;

namespace DorleRaLibS.Domains.Metabolites.Work
{
    internal class WriteTableM : DorleRaMWorkDispatcher
    {
        private readonly Base.ExecutionParams epar;

        /// <summary>
        /// nmatrix is supplied by the caller and is what separates the tasks, since each task's
        /// index reaches WriteTables.
        /// </summary>
        internal WriteTableM(Base.ExecutionParams epar, int nmatrix) : base(epar.Nthreads, nmatrix,
            epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal WriteTableM()
        {
        }

        public override void Calculation(string[] args, BaseLibS.Util.Responder responder)
        {
            // args[2] is the task index in string form, so WriteTables receives the same index
            // GetArguments was called with.
            Table.TableUtilsM.WriteTables(args[0], args[1], int.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile, taskIndex };
        }

        protected override int Id
        {
            get
            {
                return 5;
            }
        }

        protected override string MessagePrefix
        {
            get
            {
                return "Writing tables";
            }
        }

        public override bool IsFallbackPosition
        {
            // Returns false, unlike PrepareMoleculeAssembly, which returns true.
            get { return false; }
        }
    }
}
