/*
 * Collects label-free quantification data as a single task for one LFQ index, optionally in custom
 * mode, via ProteinAssembly.CollectLfq.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.ProteinTasks;

namespace DorleRaLibS.Domains.Peptides.Work
{
    internal class LfqCollect : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;
        private readonly int lfqInd;
        private readonly bool isCustomQuant;

        public LfqCollect(ExecutionParams epar, int lfqInd, bool isCustomQuant)
            : base(1, 1, epar.InfoFolder, epar.CalculationType,
            epar.UseDotNetCore, epar.ProfilePerformance, epar.MaxThreadsPerNode)
        {
            this.epar = epar;
            this.lfqInd = lfqInd;
            this.isCustomQuant = isCustomQuant;
        }

        internal LfqCollect()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Five positions: parameter file, combined folder, thread count, lfqInd,
            // isCustomQuant; Calculation parses the last three as int, int and bool.
            return new object[] { epar.ParameterFile, epar.CombinedFolder, epar.Nthreads, lfqInd, isCustomQuant };
        }

        public override void Calculation(string[] args, BaseLibS.Util.Responder responder)
        {
            ProteinAssembly.CollectLfq(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]), bool.Parse(args[4]));
        }
        /// <summary>
        /// With isCustomQuant true the text becomes "Label-free collect (custom)".
        /// </summary>
        protected override string MessagePrefix => "Label-free collect" + (isCustomQuant ? " (custom)" : "");
        protected override int Id => taskLabelFreeCollect;
    }
}
