/*
 * Searches for dependent peptides with one parallel task per input file. Each task hands its index
 * and the parameter file to DependentSearch.FindDependentPeptides.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Dependent;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    internal class DependentPeptide : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal DependentPeptide(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Leaves epar null, so such an instance can only run Calculation, which depends on args
        /// alone.
        /// </summary>
        internal DependentPeptide()
        {
        }

        public override void Calculation(string[] args, Responder responder)
        {
            DependentSearch.FindDependentPeptides(int.Parse(args[0]), args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The index comes first here, matching the int.Parse of args[0] in Calculation.
            return new object[] { taskIndex, epar.ParameterFile };
        }

        protected override int Id => taskDependentPep;

        protected override string MessagePrefix => "Finding Dependent Peptides";
    }
}
