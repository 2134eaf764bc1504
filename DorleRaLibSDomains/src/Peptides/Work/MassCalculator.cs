/*
 * Precomputes masses once per input file with FeatureDetectionUtil.PrecalcMasses and labels each
 * task with its file name.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Features;

namespace DorleRaLibS.Domains.Peptides.Work
{
    internal class MassCalculator : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        public MassCalculator(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal MassCalculator()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Task index i stands for input file i, matching the Filenames lookup in GetComment.
            return new object[] { epar.ParameterFile, taskIndex };
        }

        public override void Calculation(string[] args, BaseLibS.Util.Responder responder)
        {
            FeatureDetectionUtil.PrecalcMasses(args[0], int.Parse(args[1]));
        }
        protected override string MessagePrefix => "Calculating masses";
        protected override int Id => taskMassCalculation;
        protected override string GetComment(int taskIndex)
        {
            // Throws if taskIndex is outside Filenames, so Nfiles and Filenames must agree.
            return epar.Filenames[taskIndex];
        }
    }
}
