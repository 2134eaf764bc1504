/*
 * Runs dependent-peptide re-quantification as Nfiles scheduler tasks, up to Nthreads at once. Each
 * task's arguments come from GetArguments as parameter file and task index, and Calculation parses
 * the index back from its string before calling ReQuantification.ReQuantifyDependentPeptides.
 */
using System;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Features;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    /// <summary>
    /// Re-quantifies dependent peptides per raw file, one task per file.
    /// </summary>
    internal class DependentRequantification : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal DependentRequantification(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal DependentRequantification()
        {
        }

        public override void Calculation(String[] args, Responder responder)
        {
            // Expects the parameter file and then the file index.
            ReQuantification.ReQuantifyDependentPeptides(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The task index serves as the file index, which relies on the task count given to the
            // base being Nfiles.
            return new object[] { epar.ParameterFile, taskIndex };
        }

        protected override int Id => taskDependentRequant;

        protected override string MessagePrefix => "Re-quantifying dependent peptides";
    }
}
