/*
 * Runs composition prediction with Nfiles tasks, handing CompositionPrediction.Predict the
 * parameter file, the combined folder and the task index.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Features;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    /// <summary>
    /// Predicts the elemental composition of the features, one task per raw file.
    /// </summary>
    internal class CompositionPredictionPredict : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal CompositionPredictionPredict(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal CompositionPredictionPredict() { }

        public override void Calculation(string[] args, Responder responder)
        {
            // Positions match GetArguments: the parameter file, the combined folder, then the
            // index parsed from text, so reordering one side breaks the other.
            CompositionPrediction.Predict(args[0], args[1], int.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex };
        }

        protected override int Id => taskCompositionPredictionPredict;
        protected override string MessagePrefix => "Predict compositions";
        /// <summary>
        /// Each task's progress comment is the file name at its index.
        /// </summary>
        protected override string GetComment(int taskIndex) => epar.Filenames[taskIndex];
    }
}
