/*
 * Runs DiaScoringMl.GlobalMl1 for the DIA peptide FDR as a single task. The full configured thread
 * count reaches it through its arguments rather than through base threads.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Dia.Activities;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    public class DiaGlobalMl1 : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal DiaGlobalMl1(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance, epar.MaxThreadsPerNode)
        {
            this.epar = epar;
        }

        internal DiaGlobalMl1()
        {
        }

        public override void Calculation(string[] args, Responder responder)
        {
            DiaScoringMl.GlobalMl1(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Calculation parses the thread count from args[1]. The task index is left out since
            // only one task exists.
            return new object[] { epar.ParameterFile, epar.Nthreads };
        }

        protected override int Id => taskDiaPeptideFdr1;

        protected override string MessagePrefix => "Peptide FDR1";
        
        /// <summary>
        /// With one task the index is 0, so the task is labelled with the first input file name.
        /// </summary>
        protected override string GetComment(int taskIndex) { return epar.Filenames[taskIndex]; }

        /// <summary>
        /// True here, while DiaGlobalMl2, the next pass, reports false.
        /// </summary>
        public override bool IsFallbackPosition => true;
    }
}
