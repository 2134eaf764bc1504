using BaseLibS.Util;
using QueueingSystem;

namespace DorleRaLibS.Domains.Metabolites.Work
{
    /// <summary>
    /// Base for all metabolite workers; a task is rebuilt in the worker process from the worker's
    /// Id and a string argument array.
    /// </summary>
    public abstract class DorleRaMWorkDispatcher : WorkDispatcher
    {
        protected DorleRaMWorkDispatcher() : this(0, 0, "", CalculationType.Local, false, false)
        {
        }

        protected DorleRaMWorkDispatcher(int nThreads, int nTasks, string infoFolder, CalculationType calculationType, bool dotNetCore, bool profile) : base(nThreads, nTasks, infoFolder, calculationType, dotNetCore, profile)
        {
        }

        protected override int SoftwareId
        {
            get { return 2; }
        }

        public static void PerformTask(int taskType, string[] args, Responder responder)
        {
            GetWorker(taskType).Calculation(args, responder);
        }

        /// <summary>
        /// Each case number is the Id of the worker it creates; any other id throws
        /// ArgumentException.
        /// </summary>
        private static DorleRaMWorkDispatcher GetWorker(int taskType)
        {
            switch (taskType)
            {
                case 0: return new FeatureDetectionM();
                case 1: return new ConfigureCombinedFolderM();
                case 2: return new InitializeWorkflowM();
                case 3: return new RawFileTesterM();
                case 4: return new PrepareTableM();
                case 5: return new WriteTableM();
                case 6: return new FinishTableM();
                case 7: return new BetweenRunsMatchM();
                case 8: return new MatchBetweenRunsM();
                case 9: return new GridValuesM();
                case 10: return new RtAlignM();
                case 11: return new MassTraceValuesM();
                case 12: return new UFeatureAssemblerM();
                case 13: return new PrepareMoleculeAssembly();
                case 14: return new FinishMoleculeAssemblyM();
                default:
                    throw new System.ArgumentException("Invalid task type: " + taskType);
            }
        }
    }
}
