/*
 * Runs ion mobility alignment as one dispatched task that receives the parameter file and the
 * configured thread count.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Matching;

namespace DorleRaLibS.Domains.Peptides.Work
{
    public class IonMobilityAlign : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal IonMobilityAlign(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType,
            epar.UseDotNetCore, epar.ProfilePerformance, epar.MaxThreadsPerNode)
        {
            this.epar = epar;
        }

        internal IonMobilityAlign()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // epar.Nthreads goes to the task as a value, while the dispatcher itself was built
            // with one thread and one task.
            return new object[] { epar.ParameterFile, epar.Nthreads };
        }

        public override void Calculation(string[] args, BaseLibS.Util.Responder responder)
        {
            Alignment.IonMobilityAlign(args[0], int.Parse(args[1]));
        }
        protected override int Id => taskIonMobilityAlign;
        protected override string MessagePrefix => "Ion mobility alignment";
        protected override string GetComment(int taskIndex)
        {
            // Looks up a file name by task index; with the single task, index 0, this gives
            // Filenames[0].
            return epar.Filenames[taskIndex];
        }
    }
}
