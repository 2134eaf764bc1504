/*
 * Determines DIA isolation windows with one task per group. The group count comes from the caller
 * rather than from the file list, and each task passes its group index to
 * DiaPreparation.DetermineIsolationWindows.
 */
using System;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Dia.Activities;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    internal class DiaPrep0 : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal DiaPrep0(ExecutionParams epar, int ngroups)
            : base(Math.Min(epar.Nthreads, ngroups), ngroups, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal DiaPrep0()
        {
        }

        public override void Calculation(string[] args, Responder responder)
        {
            DiaPreparation.DetermineIsolationWindows(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex };
        }

        protected override int Id => taskDiaPreparation0;

        protected override string MessagePrefix => "DIA preparation0";
        
        /// <summary>
        /// Labels each task with its group index as text.
        /// </summary>
        protected override string GetComment(int taskIndex) { return taskIndex.ToString() ?? ""; }
    }
}
