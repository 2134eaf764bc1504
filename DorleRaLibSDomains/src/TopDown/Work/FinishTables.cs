/*
 * Single-task work step that loads the run parameters, points them at the global base folder and
 * finalizes the result tables through TableUtilsTd.
 */
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.TopDown.Basic;
using DorleRaLibS.Domains.TopDown.Table;

namespace DorleRaLibS.Domains.TopDown.Work {
    public class FinishTables : DorleRaTdWorkDispatcher {
        private readonly ExecutionParams _executionParams;

        protected override int Id => 4;

        protected override string MessagePrefix => "Finalizing tables";

        /// <summary>
        /// Passes a fixed 1 instead of a file count, and GetArguments ignores taskIndex, so every
        /// task receives the same arguments.
        /// </summary>
        public FinishTables(ExecutionParams epar) : base(epar.Nthreads, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance) {
            _executionParams = epar;
        }

        public FinishTables() : base() {}

        public override void Calculation(string[] args, Responder responder) {
            DorleRaTdParameters pars = DorleRaTdParameters.Load(args[0]);
            pars.GlobalBaseFolder = args[1];
            TableUtilsTd.FinishTables(pars);
        }

        protected override object[] GetArguments(int taskIndex) {
            return new object[] { _executionParams.ParameterFile, _executionParams.GlobalBaseFolder };
        }
    }
}
