/*
 * Trains the DIA RT predictor for a given round as a single task. The task receives the parameter
 * file, the full thread count and the round, and Calculation also hands on the responder.
 */
using DorleRaLibS.Base;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Dia.Activities;

namespace DorleRaLibS.Domains.Peptides.Work
{
    public class DiaRtTrain : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;
        private readonly int round;

        internal DiaRtTrain(ExecutionParams epar, int round)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance, epar.MaxThreadsPerNode)
        {
            this.epar = epar;
            this.round = round;
        }

        internal DiaRtTrain()
        {
        }

        public override void Calculation(string[] args, Responder responder)
        {
            DiaRtPredict.TrainRtPredictor(args[0], int.Parse(args[1]), int.Parse(args[2]), responder);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The order must match Calculation, which parses args[1] as the thread count and
            // args[2] as the round.
            return new object[] { epar.ParameterFile, epar.Nthreads, round };
        }

        protected override int Id => taskDiaRtTrain;

        protected override string MessagePrefix => "DIA train RT predictor" + round;
        
        /// <summary>
        /// With one task the index is 0, so the label is the first input file name.
        /// </summary>
        protected override string GetComment(int taskIndex) { return epar.Filenames[taskIndex]; }
    }
}
