/*
 * Runs label-free quantification for one LFQ index, split into as many tasks as there are threads.
 * Each task receives its own index together with the total thread count.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.ProteinTasks;

namespace DorleRaLibS.Domains.Peptides.Work
{
    internal class LfqQuant : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;
        private readonly int lfqInd;
        private readonly bool isCustomQuant;

        public LfqQuant(ExecutionParams epar, int lfqInd, bool isCustomQuant)
            : base(epar.Nthreads, epar.Nthreads, epar.InfoFolder, epar.CalculationType,
            epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
            this.lfqInd = lfqInd;
            this.isCustomQuant = isCustomQuant;
        }

        internal LfqQuant()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Six positions; Calculation parses positions 2 to 4 as int and position 5 as bool.
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex, epar.Nthreads, lfqInd, isCustomQuant };
        }

        public override void Calculation(string[] args, BaseLibS.Util.Responder responder)
        {
            ProteinAssembly.QuantifyLfq(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]), int.Parse(args[4]), bool.Parse(args[5]));
        }
        /// <summary>
        /// Custom mode adds " (custom)", as in LfqCollect.
        /// </summary>
        protected override string MessagePrefix => "Label-free quantification" + (isCustomQuant ? " (custom)" : "");
        protected override int Id => taskLabelFreeQuant;
    }
}
