/*
 * Runs LFQ preparation as one task with only the parameter file and combined folder, through
 * ProteinAssembly.PrepareLfq.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.ProteinTasks;

namespace DorleRaLibS.Domains.Peptides.Work
{
    public class LfqPreparation : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal LfqPreparation(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType,
            epar.UseDotNetCore, epar.ProfilePerformance, epar.MaxThreadsPerNode)
        {
            this.epar = epar;
        }

        internal LfqPreparation()
        {
        }

        public override void Calculation(string[] args, BaseLibS.Util.Responder responder)
        {
            // Uses two arguments, so GetArguments must keep exactly this order: parameter file,
            // then combined folder.
            ProteinAssembly.PrepareLfq(args[0], args[1]);
        }
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder };
        }
        protected override int Id => taskLfqPreparation;
        protected override string MessagePrefix => "LFQ preparation";
        protected override string GetComment(int taskIndex)
        {
            return "";
        }
    }

}
