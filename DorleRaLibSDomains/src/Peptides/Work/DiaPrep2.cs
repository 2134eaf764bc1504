/*
 * Runs DiaPreparation.Process with as many tasks as the run info's RT-prediction total. It uses
 * half the configured threads and labels tasks from the same run info.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Dia.Activities;
using System;
using DorleRaLibS.Domains.Peptides.Features;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    internal class DiaPrep2 : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;
        readonly Func<CombinedRunInfo> readRunInfo;
        CombinedRunInfo runInfo;

        internal DiaPrep2(ExecutionParams epar, Func<CombinedRunInfo> readRunInfo)
            : base(Math.Max(1, epar.Nthreads / 2), () => readRunInfo().TotalTasksRtPrediction, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
            this.readRunInfo = readRunInfo;
        }

        internal DiaPrep2()
        {
        }

        /// <summary>
        /// Reads run info once on first use for GetComment. The task-count lambda in the base call
        /// reads it separately.
        /// </summary>
        CombinedRunInfo RunInfo => runInfo ?? (runInfo = readRunInfo());

        public override void Calculation(string[] args, Responder responder)
        {
            DiaPreparation.Process(args[0], int.Parse(args[1]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex };
        }

        protected override int Id => taskDiaPreparation2;

        protected override string MessagePrefix => "DIA preparation2";
        
        protected override string GetComment(int taskIndex) { return RunInfo.GetCommentDiaRtPredict(taskIndex); }
    }
}
