/*
 * Builds the dependent peptide mass histogram in a single task. The parameter file and the
 * configured thread count are passed as arguments and read back as args[0] and args[1] in
 * Calculation.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Dependent;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    internal class DependentPeptideHistogram : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal DependentPeptideHistogram(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance, epar.MaxThreadsPerNode)
        {
            this.epar = epar;
        }

        internal DependentPeptideHistogram()
        {
        }

        public override void Calculation(string[] args, Responder responder)
        {
            DependentSearch.CalcMassHistogram(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.Nthreads };
        }

        protected override int Id => taskDependentPepHistogram;

        protected override string MessagePrefix => "Dependent peptide histogram";
    }
}
