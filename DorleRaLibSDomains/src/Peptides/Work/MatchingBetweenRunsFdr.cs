/*
 * Computes the FDR for matching between runs once per input file and labels each task with that
 * file's name.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Matching;

namespace DorleRaLibS.Domains.Peptides.Work
{
    internal class MatchingBetweenRunsFdr : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        public MatchingBetweenRunsFdr(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal MatchingBetweenRunsFdr()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Combined folder comes first, then parameter file, then task index, the order
            // BetweenRunsMatchingFdr.Calculate receives them in.
            return new object[] { epar.CombinedFolder, epar.ParameterFile, taskIndex };
        }

        public override void Calculation(string[] args, BaseLibS.Util.Responder responder)
        {
            BetweenRunsMatchingFdr.Calculate(args[0], args[1], int.Parse(args[2]));
        }
        protected override string MessagePrefix => "FDR for matching between runs";
        protected override string GetComment(int taskIndex)
        {
            // Task index i maps to Filenames[i], since the task count was set to Nfiles.
            return epar.Filenames[taskIndex];
        }
        protected override int Id => taskBetweenRunsMatchFdr;
    }
}
