/*
 * Runs retention time alignment as a single dispatched task. The base gets 1 and 1 plus
 * epar.MaxThreadsPerNode, while epar.Nthreads goes to Alignment.RtAlign as an argument.
 */
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Matching;

namespace DorleRaLibS.Domains.Peptides.Work
{
    class RtAlign : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal RtAlign(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance, epar.MaxThreadsPerNode)
        {
            this.epar = epar;
        }

        internal RtAlign() { }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.Nthreads };
        }

        public override void Calculation(string[] args, Responder responder)
        {
            Alignment.RtAlign(args[0], int.Parse(args[1]));
        }

        protected override int Id => taskRtAlign;

        protected override string MessagePrefix => "Retention time alignment";

        /// <summary>
        /// For taskIndex 0 the label is the first entry of epar.Filenames.
        /// </summary>
        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }
    }
}
