/*
 * Generates DIA libraries with one task per group, the group count being supplied by the caller.
 * Each task passes the parameter file and its group index to DiaPreparation.GenerateLibraries.
 */
using DorleRaLibS.Base;
using System;
using DorleRaLibS.Domains.Peptides.Dia.Activities;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    internal class DiaPrep1 : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal DiaPrep1(ExecutionParams epar, int ngroups)
            : base(Math.Min(epar.Nthreads, ngroups), ngroups, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal DiaPrep1()
        {
        }

        public override void Calculation(string[] args, Responder responder)
        {
            DiaPreparation.GenerateLibraries(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex };
        }

        protected override int Id => taskDiaPreparation1;

        protected override string MessagePrefix => "DIA preparation1";
        
        /// <summary>
        /// Labels each task with its group index as text.
        /// </summary>
        protected override string GetComment(int taskIndex) { return taskIndex.ToString() ?? ""; }
    }
}
