/*
 * Base for the library's parallel work items, and the entry point that runs one of them from a
 * task type number. PerformTask builds a bare worker through GetWorker and calls its Calculation
 * with the string arguments. Each subclass must therefore read its inputs only from args, because
 * the fields of such a worker are never set.
 */
using System;
using BaseLibS.Util;
using QueueingSystem;
using MsLib.Util;

namespace MsLib.Work
{
    public abstract class MsLibWorkDispatcher : WorkDispatcher
    {
        internal const int taskDigestProteins = 0;
        internal const int taskJoinTmpModPeptides = 1;
        internal const int taskJoinTmpPeptides = 2;
        internal const int taskModifyPeptides = 3;
        internal const int taskSearcher = 4;

        /// <summary>
        /// Parameterless chain used for the bare workers: no threads, no tasks, an empty info
        /// folder and external-process calculation.
        /// </summary>
        protected MsLibWorkDispatcher()
            : this(0, 0, "", BaseLibS.Util.CalculationType.ExternalProcess, false, false)
        { }

        protected MsLibWorkDispatcher(int nThreads, int nTasks, string infoFolder, BaseLibS.Util.CalculationType calculationType, bool useDotNetCore, bool profile)
            : base(nThreads, nTasks, infoFolder, calculationType, useDotNetCore, profile)
        { }

        public static void PerformTask(int taskType, string[] args, Responder responder)
        {
            WorkDispatcher dispatcher = GetWorker(taskType);
            dispatcher.Calculation(args, responder);
        }

        private static WorkDispatcher GetWorker(int taskType)
        {
            // The case numbers must equal the task constants above and each class's Id, or a task
            // would be run by the wrong worker.
            switch (taskType)
            {
                case 0: // taskDigestProteins
                    return new DigestProteins();
                case 1: // taskJoinTmpModPeptides
                    return new JoinTmpModPeptideFiles();
                case 2: // taskJoinTmpPeptides
                    return new JoinTmpPeptideFiles();
                case 3: // taskModifyPeptides
                    return new ModifyPeptides();
                case 4: // taskSearcher
                    return new Searcher();
                default: throw new ArgumentException("Invalid task type: " + taskType);
            }
        }

        protected override int SoftwareId
        {
            get { return 3; }
        }

        protected override string ExecutableCore
        {
            get { return "DorleRaTaskCore.dll"; }
        }
    }
}
