/*
 * Runs first-search mass recalibration once per input file through
 * Recalibration.FirstSearchRecalibration.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Matching;

namespace DorleRaLibS.Domains.Peptides.Work
{
    internal class MassRecalibration : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal MassRecalibration(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal MassRecalibration()
        {
        }

        public override void Calculation(string[] args, BaseLibS.Util.Responder responder)
        {
            // args[0] is the task index and args[1] the parameter file, the same order
            // GetArguments uses.
            Recalibration.FirstSearchRecalibration(int.Parse(args[0]), args[1]);
        }
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { taskIndex, epar.ParameterFile };
        }
        protected override int Id => taskMassRecalibration;
        protected override string MessagePrefix => "Mass recalibration";
    }
}
