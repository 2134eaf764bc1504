/*
 * Four dispatchers for the steps of matching between runs. The first has one task per charge
 * state, and the others each run a single task on one thread. Each builds its arguments from
 * ExecutionParams in GetArguments, and Calculation parses them back by position as strings, so
 * each class's two methods must agree on the order. The first step puts the combined folder before
 * the parameter file, while steps 2 and 4 pass the parameter file first.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Matching;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    /// <summary>
    /// Matching between runs, first step: the mass lists of one charge state per task, charges 1
    /// to maxCharge.
    /// </summary>
    internal class BetweenRunsMatch1 : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        /// <summary>
        /// maxCharge is the number of tasks, so task indices run from 0 to maxCharge - 1.
        /// </summary>
        internal BetweenRunsMatch1(ExecutionParams epar, int maxCharge)
            : base(epar.Nthreads, maxCharge, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal BetweenRunsMatch1() { }

        public override void Calculation(string[] args, Responder responder)
        {
            // args[0] is the combined folder, args[1] the parameter file and args[2] the charge,
            // as GetArguments orders them.
            BetweenRunsMatching.Match(args[0], args[1], int.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The zero-based task index becomes the charge: task 0 handles charge 1, and task
            // maxCharge - 1 handles charge maxCharge.
            return new object[] { epar.CombinedFolder, epar.ParameterFile, taskIndex + 1 };
        }

        protected override int Id => taskBetweenRunsMatch1;
        protected override string MessagePrefix => "Matching between runs 1";
        protected override string GetComment(int taskIndex) => "Charge " + (taskIndex + 1);
    }

    /// <summary>
    /// Matching between runs, second step: joins the mass lists of all charges.
    /// </summary>
    internal class BetweenRunsMatch2 : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        /// <summary>
        /// One thread and one task: all charges are joined in a single call.
        /// </summary>
        internal BetweenRunsMatch2(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal BetweenRunsMatch2() { }

        public override void Calculation(string[] args, Responder responder)
        {
            // The parameter file comes first here and the combined folder second, matching
            // GetArguments below.
            BetweenRunsMatching.Match1(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder };
        }

        protected override int Id => taskBetweenRunsMatch2;
        protected override string MessagePrefix => "Matching between runs 2";
    }

    /// <summary>
    /// Matching between runs, third step: the best search engine hit of each mass list, which
    /// runs its own jobs, one per split of the lists.
    /// </summary>
    internal class BetweenRunsMatch3 : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal BetweenRunsMatch3(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal BetweenRunsMatch3() { }

        public override void Calculation(string[] args, Responder responder)
        {
            BetweenRunsMatching.FindBestSearchEngineHits(args[0], args[1], args[2], int.Parse(args[3]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // Nthreads is handed on to the task and parsed back as args[3], while this dispatcher
            // itself runs one task on one thread.
            return new object[] { epar.ParameterFile, epar.CombinedFolder, epar.InfoFolder, epar.Nthreads };
        }

        protected override int Id => taskBetweenRunsMatch3;
        protected override string MessagePrefix => "Matching between runs 3";
    }

    /// <summary>
    /// Matching between runs, last step: keeps the best identification of each mass list.
    /// </summary>
    internal class BetweenRunsMatch4 : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal BetweenRunsMatch4(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal BetweenRunsMatch4() { }

        public override void Calculation(string[] args, Responder responder)
        {
            // Same argument order as in step 2: parameter file, then combined folder.
            BetweenRunsMatching.Match2(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder };
        }

        protected override int Id => taskBetweenRunsMatch4;
        protected override string MessagePrefix => "Matching between runs 4";
    }
}
