/*
 * Runs AndromedaEnhancement.PrepareSearches as a single dispatched task, handing it the parameter
 * file, the thread count and the info folder.
 */
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Search;

namespace DorleRaLibS.Domains.Peptides.Work
{
    class SearchPreparation : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public SearchPreparation(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance, epar.MaxThreadsPerNode)
        {
            this.epar = epar;
        }

        internal SearchPreparation() { }

        public override void Calculation(string[] args, Responder responder)
        {
            // args[1] is epar.Nthreads as text, parsed back with int.Parse; args[2] is the info
            // folder, which the base also receives.
            AndromedaEnhancement.PrepareSearches(args[0], int.Parse(args[1]), args[2]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.Nthreads, epar.InfoFolder };
        }

        protected override int Id => taskPrepareSearches;

        protected override string MessagePrefix => "Preparing searches";
    }
}
