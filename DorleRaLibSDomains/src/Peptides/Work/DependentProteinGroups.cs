/*
 * Assigns dependent peptides to protein groups in one single-threaded task whose only argument is
 * the parameter file.
 */
using System;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Dependent;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    public class DependentProteinGroups : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal DependentProteinGroups(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal DependentProteinGroups()
        {
        }

        public override void Calculation(String[] args, Responder responder)
        {
            DependentSearch.FindDependentProteins(args[0]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The task index is not used. Calculation reads the parameter file from args[0].
            return new object[] { epar.ParameterFile };
        }

        protected override int Id => taskDependentProt;

        protected override string MessagePrefix => "Assigning dependent peptides to protein groups";
    }
}
