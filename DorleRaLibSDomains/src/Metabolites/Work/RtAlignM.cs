/*
 * Runs retention time alignment as one task in a dispatcher built with 1 and 1. The thread count
 * is passed as an argument instead, so any parallel work happens inside
 * RetentionTimeAlignmentM.Align. The thread count travels as an argument string and is parsed back
 * before the call.
 */
using DorleRaLibS.Domains.Metabolites.Basic;

namespace DorleRaLibS.Domains.Metabolites.Work
{
    /// <summary>
    /// Performs the retention time alignment for all runs.
    /// </summary>
    public class RtAlignM : DorleRaMWorkDispatcher
    {
        private readonly Base.ExecutionParams epar;

        internal RtAlignM(Base.ExecutionParams epar) : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }
        internal RtAlignM()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // epar.Nthreads is carried in the arguments because the dispatcher itself is built
            // with 1, 1.
            return new object[] { epar.ParameterFile, epar.Nthreads };
        }

        public override void Calculation(string[] args, BaseLibS.Util.Responder responder)
        {
            // args[1] is the stringified thread count from GetArguments, parsed back to an int.
            Matching.RetentionTimeAlignmentM.Align(args[0], int.Parse(args[1]));
        }

        protected override int Id { get { return 10; } }

        protected override string MessagePrefix { get { return "Retention time alignment"; } }

        protected override string GetComment(int taskIndex)
        {
            // Indexes epar.Filenames with the task index, so it needs at least one file name for
            // the single task.
            return epar.Filenames[taskIndex];
        }
    }
}
