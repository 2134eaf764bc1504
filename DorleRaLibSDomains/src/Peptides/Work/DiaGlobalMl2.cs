/*
 * Runs DiaScoringMl.GlobalMl2 for the DIA peptide FDR with one parallel task per input file. Each
 * task passes the parameter file and its index.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Dia.Activities;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    public class DiaGlobalMl2 : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal DiaGlobalMl2(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Reports one internal thread for every task, unlike the DIA library searches, which split
        /// the thread budget per file.
        /// </summary>
        public override int GetNumInternalThreads(int taskIndex)
        {
            return 1;
        }

        internal DiaGlobalMl2()
        {
        }

        public override void Calculation(string[] args, Responder responder)
        {
            DiaScoringMl.GlobalMl2(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The index is args[1] in Calculation, so the order here must stay parameter file
            // first.
            return new object[] { epar.ParameterFile, taskIndex };
        }

        protected override int Id => taskDiaPeptideFdr2;

        protected override string MessagePrefix => "Peptide FDR2";
        
        /// <summary>
        /// Labels task i with the i-th input file name.
        /// </summary>
        protected override string GetComment(int taskIndex) { return epar.Filenames[taskIndex]; }

        public override bool IsFallbackPosition => false;
    }
}
