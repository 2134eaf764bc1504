/*
 * Two dispatchers that differ only in the PeakProperties method they call, their id and their
 * message. Each has one task per raw file and sends the parameter file and the task index, which
 * Calculation parses back from a string and uses as the raw file index. GetComment labels each
 * task with that file's name.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Features;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    /// <summary>
    /// Calculates the peak and precursor properties of each raw file, one task per raw file.
    /// </summary>
    internal class CalcPeakProperties : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        /// <summary>
        /// Nfiles tasks spread over Nthreads, so task index i stands for raw file i in
        /// epar.Filenames.
        /// </summary>
        internal CalcPeakProperties(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Calculation needs only its args, so this constructor leaves epar unset.
        /// </summary>
        internal CalcPeakProperties() { }

        public override void Calculation(string[] args, Responder responder)
        {
            PeakProperties.CalcPeakProperties(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The index is sent as an int and arrives in Calculation as the string args[1].
            return new object[] { epar.ParameterFile, taskIndex };
        }

        protected override int Id => taskPeakProperties;
        protected override string MessagePrefix => "Calculating peak properties";
        protected override string GetComment(int taskIndex) => epar.Filenames[taskIndex];
    }

    /// <summary>
    /// The peak properties of the TIMS raw files, one task per raw file.
    /// </summary>
    internal class CalcPeakPropertiesTims : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        /// <summary>
        /// Same task layout as CalcPeakProperties: one task per raw file over Nthreads.
        /// </summary>
        internal CalcPeakPropertiesTims(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal CalcPeakPropertiesTims() { }

        public override void Calculation(string[] args, Responder responder)
        {
            PeakProperties.CalcPeakPropertiesTims(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex };
        }

        /// <summary>
        /// This step has its own id, separate from taskPeakProperties, while its task arguments
        /// have the same form.
        /// </summary>
        protected override int Id => taskPeakPropertiesTims;
        protected override string MessagePrefix => "Calculating peak properties TIMS";
        protected override string GetComment(int taskIndex) => epar.Filenames[taskIndex];
    }
}
