/*
 * Trains the composition predictor with one parallel task per input file. GetArguments packs the
 * parameter file, combined folder and task index, and Calculation gets them back as strings in
 * that order, parsing the index before calling CompositionPrediction.Train.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Features;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    internal class CompositionPredictionTrain : DorleRaWorkDispatcher
    {
        /// <summary>
        /// Settings used to build task arguments and labels. It is null when the parameterless
        /// constructor is used.
        /// </summary>
        readonly ExecutionParams epar;

        internal CompositionPredictionTrain(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal CompositionPredictionTrain()
        {
        }

        public override void Calculation(string[] args, Responder responder)
        {
            CompositionPrediction.Train(args[0], args[1], int.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder, taskIndex };
        }

        protected override int Id => taskCompositionPredictionTrain;

        protected override string MessagePrefix => "Train composition predictor";
        
        /// <summary>
        /// Labels task i with the i-th input file name.
        /// </summary>
        protected override string GetComment(int taskIndex) { return epar.Filenames[taskIndex]; }
    }
}
