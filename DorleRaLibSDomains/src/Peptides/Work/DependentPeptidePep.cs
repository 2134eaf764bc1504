/*
 * Calculates PEP for dependent peptides as one task. The parameter file and the configured thread
 * count are passed to DependentSearch.CalcPep, with the count parsed by int.Parse.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Dependent;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    internal class DependentPeptidePep : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal DependentPeptidePep(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance, epar.MaxThreadsPerNode)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Leaves epar null, so only Calculation, which reads nothing but its args, works on such
        /// an instance.
        /// </summary>
        internal DependentPeptidePep()
        {
        }

        public override void Calculation(string[] args, Responder responder)
        {
            DependentSearch.CalcPep(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The index is unused because the base is given a single task.
            return new object[] { epar.ParameterFile, epar.Nthreads };
        }

        protected override int Id => taskDependentPeptidePep;

        protected override string MessagePrefix => "Dependent peptide PEP";
    }
}
