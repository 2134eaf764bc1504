/*
 * Completes dependent peptide calculations as a single task that is handed the full configured
 * thread count as an argument.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Dependent;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    internal class DependentCalculator : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        public DependentCalculator(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance, epar.MaxThreadsPerNode)
        {
            this.epar = epar;
        }

        internal DependentCalculator()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Sends Nthreads as the task's own argument, which Calculation parses from args[1] for
            // DependentSearch.DependentCalculation.
            return new object[] { epar.ParameterFile, epar.Nthreads };
        }

        public override void Calculation(string[] args, Responder responder)
        {
            DependentSearch.DependentCalculation(args[0], int.Parse(args[1]));
        }

        protected override string MessagePrefix => "Finish dependent peptide calculations";

        protected override int Id => taskFinishDependentPep;
    }
}
