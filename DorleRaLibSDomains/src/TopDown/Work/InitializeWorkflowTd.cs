/*
 * Single-task configuring step whose Calculation only waits one second; the combined folder and
 * parameter file that GetArguments supplies are not read.
 */
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.TopDown.Basic;

namespace DorleRaLibS.Domains.TopDown.Work {
    internal class InitializeWorkflowTd : DorleRaTdWorkDispatcher {
        private readonly ExecutionParams epar;

        protected override int Id => 5;
        protected override string MessagePrefix => "Configuring";

        /// <summary>
        /// Passes 1 where other steps pass epar.Nthreads and a file count.
        /// </summary>
        internal InitializeWorkflowTd(ExecutionParams epar) : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance) {
            this.epar = epar;
        }

        internal InitializeWorkflowTd() : base() { }

        public override void Calculation(string[] args, Responder responder) {
            System.Threading.Thread.Sleep(1000);
        }

        protected override object[] GetArguments(int taskIndex) {
            return new object[] { epar.CombinedFolder, epar.ParameterFile };
        }
    }
}
