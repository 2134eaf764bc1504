/*
 * Runs the dependent-peptide extension as Nfiles scheduler tasks, up to Nthreads at a time.
 * GetArguments packs the parameter file and task index, and Calculation receives them back as
 * strings and parses the index before calling DependentSearch.IncompletePeptides.
 */
using System;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Dependent;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    /// <summary>
    /// Extends incomplete dependent peptides, one task per raw file.
    /// </summary>
    internal class DependentExtendedPeptide : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal DependentExtendedPeptide(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Leaves epar null, so only Calculation, which never reads epar, works on an instance
        /// built this way.
        /// </summary>
        internal DependentExtendedPeptide()
        {
        }

        public override void Calculation(String[] args, Responder responder)
        {
            // Expects the parameter file and then the file index.
            DependentSearch.IncompletePeptides(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex };
        }

        protected override int Id => taskDependentExtendedPep;

        protected override string MessagePrefix => "Extending dependent peptides";
    }
}
