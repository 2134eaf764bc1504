/*
 * Computes label-free normalization coefficients for one LFQ index as a single task, passing the
 * thread count on to ProteinAssembly.CalcNormCoeffsLfq.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.ProteinTasks;

namespace DorleRaLibS.Domains.Peptides.Work
{
    internal class LfqNorm : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        private readonly int lfqInd;

        public LfqNorm(ExecutionParams epar, int lfqInd) : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore,
            epar.ProfilePerformance, epar.MaxThreadsPerNode)
        {
            this.epar = epar;
            this.lfqInd = lfqInd;
        }

        internal LfqNorm()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // lfqInd travels as the fourth position and is parsed back with int.Parse in
            // Calculation.
            return new object[] { epar.ParameterFile, epar.CombinedFolder, epar.Nthreads, lfqInd };
        }

        public override void Calculation(string[] args, BaseLibS.Util.Responder responder)
        {
            // args[2] is the thread count and args[3] the LFQ index.
            ProteinAssembly.CalcNormCoeffsLfq(args[0], args[1], int.Parse(args[2]), int.Parse(args[3]));
        }
        protected override string MessagePrefix => "Label-free normalization";
        protected override int Id => taskLabelFreeNorm;
    }
}
