/*
 * Runs matching between runs for metabolite features as a single task on a single thread.
 * GetArguments packs seven execution settings into an array. Calculation receives them back as
 * strings in the same order, parses each one and calls BetweenRunsMatchingM.Match. The task index
 * is never used, because only one task exists.
 */
using DorleRaLibS.Domains.Metabolites.Basic;

namespace DorleRaLibS.Domains.Metabolites.Work
{
    /// <summary>
    /// Matches the features of all runs, one charge per task of its own job (BetweenRunsMatchM), and collects the mass lists; a single task.
    /// </summary>
    internal class MatchBetweenRunsM : DorleRaMWorkDispatcher
    {
        private readonly Base.ExecutionParams epar;

        /// <summary>
        /// The base arguments (1, 1) mean one thread and one task, whatever epar.Nthreads says. The
        /// thread count only reaches Match as an argument.
        /// </summary>
        internal MatchBetweenRunsM(Base.ExecutionParams epar) : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Leaves epar null, so only Calculation, which reads everything from args, can run on such
        /// an instance.
        /// </summary>
        internal MatchBetweenRunsM()
        {
        }

        public override void Calculation(string[] args, BaseLibS.Util.Responder responder)
        {
            // The positions must match GetArguments: file, combined folder, info folder, thread
            // count, calculation type (parsed by enum name), then two flags.
            Matching.BetweenRunsMatchingM.Match(args[0], args[1], args[2], int.Parse(args[3]), (BaseLibS.Util.CalculationType)System.Enum.Parse(typeof(BaseLibS.Util.CalculationType), args[4]), bool.Parse(args[5]), bool.Parse(args[6]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder, epar.InfoFolder, epar.Nthreads, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance };
        }

        protected override int Id
        {
            get { return 8; }
        }

        protected override string MessagePrefix
        {
            get { return "Matching between runs"; }
        }
    }
}
