/*
 * Processes DIA quantification matches with one parallel task per input file. Each task passes the
 * parameter file and its index to DiaQuant.Process.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Dia.Activities;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    public class DiaProcessQuantMatches : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal DiaProcessQuantMatches(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Leaves epar null, so such an instance can only run Calculation, which uses args alone.
        /// </summary>
        internal DiaProcessQuantMatches()
        {
        }

        public override void Calculation(string[] args, Responder responder)
        {
            DiaQuant.Process(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex };
        }

        protected override int Id => taskDiaProcessQuantMatches;

        protected override string MessagePrefix => "DIA quant processing quant matches";
        
        /// <summary>
        /// Returns an empty label for every task, unlike most per-file steps, which show the file
        /// name.
        /// </summary>
        protected override string GetComment(int taskIndex) { return ""; }
    }
}
