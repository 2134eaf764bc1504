/*
 * Runs the complexity step with exactly Nfiles tasks, passing each task's index and the parameter
 * file to CalcComplexityData.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    /// <summary>
    /// Calculates the complexity data of each raw file's peak list, one task per raw file.
    /// </summary>
    internal class ComplexityCalculator : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal ComplexityCalculator(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal ComplexityCalculator() { }

        public override void Calculation(string[] args, Responder responder)
        {
            // args[0] is the task index written by GetArguments, parsed back to int.
            GenericPeakListLayerData.CalcComplexityData(int.Parse(args[0]), args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { taskIndex, epar.ParameterFile };
        }

        protected override int Id => taskComplexityCalculation;
        protected override string MessagePrefix => "Calculating complexity";
        /// <summary>
        /// The progress comment is the raw file name at the task's index in Filenames.
        /// </summary>
        protected override string GetComment(int taskIndex) => epar.Filenames[taskIndex];
    }
}
