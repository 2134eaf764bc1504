/*
 * Computes and applies the FDR filter for dependent peptides as one task given the full configured
 * thread count. Calculation parses that count from args[1] before calling
 * DependentSearch.CalcAndFilterFdr.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Dependent;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    internal class DependentPeptideApplyFdr : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal DependentPeptideApplyFdr(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance, epar.MaxThreadsPerNode)
        {
            this.epar = epar;
        }

        internal DependentPeptideApplyFdr()
        {
        }

        public override void Calculation(string[] args, Responder responder)
        {
            DependentSearch.CalcAndFilterFdr(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // taskIndex is ignored since there is only one task. The thread count travels as an
            // argument rather than as base threads.
            return new object[] { epar.ParameterFile, epar.Nthreads };
        }

        protected override int Id => taskDependentPeptideFdr;

        protected override string MessagePrefix => "Dependent peptide apply FDR";
    }
}
