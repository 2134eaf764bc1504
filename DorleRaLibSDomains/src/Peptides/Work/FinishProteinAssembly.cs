/*
 * Completes protein assembly as one dispatched task, passing the combined folder, parameter file
 * and thread count to ProteinAssembly.FinishProteinAssembly.
 */
using DorleRaLibS.Base;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.ProteinTasks;

namespace DorleRaLibS.Domains.Peptides.Work 
{
    class FinishProteinAssembly : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal FinishProteinAssembly(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance,
            epar.MaxThreadsPerNode)
        {
            this.epar = epar;
        }
        /// <summary>
        /// Leaves epar null, so GetArguments cannot run on such an instance.
        /// </summary>
        internal FinishProteinAssembly() { }
        public override void Calculation(string[] args, Responder responder)
        {
            ProteinAssembly.FinishProteinAssembly(args[0], args[1], int.Parse(args[2]));

        }
        protected override object[] GetArguments(int taskIndex)
        {
            // Calculation reads these by position: args[0] is the combined folder, args[1] the
            // parameter file and args[2] the thread count parsed with int.Parse, so both sides
            // must change together.
            return new object[] { epar.CombinedFolder, epar.ParameterFile, epar.Nthreads };
        }
        protected override int Id => taskFinishProteinAssembly;

        protected override string MessagePrefix => "Finish protein assembly";
        public override bool IsFallbackPosition => false;
    }
}
