/*
 * Computes deuterium content once per input file through IsotopeCalculations.CalcDeuteriumContent.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Features;

namespace DorleRaLibS.Domains.Peptides.Work
{
    internal class IsotopeCalc : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        public IsotopeCalc(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal IsotopeCalc()
        {
        }

        public override void Calculation(string[] args, BaseLibS.Util.Responder responder)
        {
            // Here the task index comes first (args[0]) and the parameter file second, the reverse
            // of most steps shown.
            IsotopeCalculations.CalcDeuteriumContent(int.Parse(args[0]), args[1]);
        }
        protected override object[] GetArguments(int taskIndex)
        {
            // Must stay in the same order as the parsing in Calculation.
            return new object[] { taskIndex, epar.ParameterFile };
        }
        protected override int Id => taskIsotopeCalculations;
        protected override string MessagePrefix => "Isotope calculations";
    }
}
