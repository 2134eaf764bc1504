/*
 * Runs the mass difference search once per input file, sending task index and parameter file to
 * MassDifferenceSearch.FindDifferences.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.MassDiff;

namespace DorleRaLibS.Domains.Peptides.Work
{
    internal class MassDifferenceFinder : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        public MassDifferenceFinder(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal MassDifferenceFinder()
        {
        }

        public override void Calculation(string[] args, BaseLibS.Util.Responder responder)
        {
            // Task index first, parameter file second, mirroring GetArguments.
            MassDifferenceSearch.FindDifferences(int.Parse(args[0]), args[1]);
        }
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { taskIndex, epar.ParameterFile };
        }
        protected override int Id => taskMassDifferenceSearch;
        protected override string MessagePrefix => "Mass difference search";
    }
}
