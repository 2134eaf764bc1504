/*
 * Runs one round of DIA RT prediction, taking the task count from the run info's RT-prediction
 * total. Each task passes the parameter file, its index and the round number, plus the responder,
 * to DiaRtPredict.RtPredict.
 */
using System;
using DorleRaLibS.Base;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Dia.Activities;
using DorleRaLibS.Domains.Peptides.Features;

namespace DorleRaLibS.Domains.Peptides.Work
{
    public class DiaRtPrediction : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;
        /// <summary>
        /// Round number set by the caller. It is forwarded to every task and appended to the
        /// message prefix, so round 2 shows as "DIA RT prediction2".
        /// </summary>
        private readonly int round;
        readonly Func<CombinedRunInfo> readRunInfo;
        CombinedRunInfo runInfo;

        internal DiaRtPrediction(ExecutionParams epar, Func<CombinedRunInfo> readRunInfo, int round)
            : base(epar.Nthreads, () => readRunInfo().TotalTasksRtPrediction, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
            this.readRunInfo = readRunInfo;
            this.round = round;
        }

        internal DiaRtPrediction()
        {
        }

        /// <summary>
        /// Caches the run info for GetComment after the first read.
        /// </summary>
        CombinedRunInfo RunInfo => runInfo ?? (runInfo = readRunInfo());

        public override void Calculation(string[] args, Responder responder)
        {
            DiaRtPredict.RtPredict(args[0], int.Parse(args[1]), int.Parse(args[2]), responder);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex, round };
        }


        protected override int Id => taskDiaRtPredict;

        protected override string MessagePrefix => "DIA RT prediction" + round;
        
        protected override string GetComment(int taskIndex) { return RunInfo.GetCommentDiaRtPredict(taskIndex); }
    }
}
