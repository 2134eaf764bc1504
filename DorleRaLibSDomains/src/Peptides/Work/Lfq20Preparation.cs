/*
 * Runs LFQ2.0 preparation as a single task, passing the parameter file, combined folder and thread
 * count. It also passes the worker's responder straight to ProteinAssembly.PrepareLfq20.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.ProteinTasks;

namespace DorleRaLibS.Domains.Peptides.Work
{
    public class Lfq20Preparation : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal Lfq20Preparation(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType,
            epar.UseDotNetCore, epar.ProfilePerformance, epar.MaxThreadsPerNode)
        {
            this.epar = epar;
        }

        internal Lfq20Preparation()
        {
        }

        public override void Calculation(string[] args, BaseLibS.Util.Responder responder)
        {
            // Only this step among those shown forwards the responder to the task code.
            ProteinAssembly.PrepareLfq20(args[0], args[1], int.Parse(args[2]), responder);
        }
        protected override object[] GetArguments(int taskIndex)
        {
            // Nthreads is sent as an argument; the dispatcher itself runs one task on one thread.
            return new object[] { epar.ParameterFile, epar.CombinedFolder, epar.Nthreads };
        }
        protected override int Id => taskLfq20Preparation;
        protected override string MessagePrefix => "LFQ2.0 preparation";
        protected override string GetComment(int taskIndex)
        {
            return "";
        }
    }
}
