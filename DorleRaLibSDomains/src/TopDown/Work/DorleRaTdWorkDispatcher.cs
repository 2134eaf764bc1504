/*
 * Base class for the top-down work steps run through the queueing system's WorkDispatcher. Each
 * step subclass reports its TaskType as Id. PerformTask turns that number back into a fresh worker
 * and runs its Calculation with the given arguments and responder. The parameterless constructor
 * builds these bare workers with no threads, no tasks and no info folder, running locally.
 */
using BaseLibS.Util;
using QueueingSystem;

namespace DorleRaLibS.Domains.TopDown.Work
{
    public abstract class DorleRaTdWorkDispatcher : WorkDispatcher
    {
        protected DorleRaTdWorkDispatcher() : this(0, 0, "", CalculationType.Local, false, false)
        {
        }

        protected DorleRaTdWorkDispatcher(int nThreads, int nTasks, string infoFolder, CalculationType calculationType, bool dotNetCore, bool profile) : base(nThreads, nTasks, infoFolder, calculationType, dotNetCore, profile)
        {
        }

        /// <summary>
        /// Ids are these members cast to int, so their order fixes the numbers GetWorker matches
        /// on. Reordering them changes which worker a number selects.
        /// </summary>
        internal enum TaskType
        {
            TaskPreprocessing,
            TaskDeconvolution,
            TaskCompleteDeconvolutionData,
            TaskWriteTables,
            TaskFinishTables,
            TaskConfigure,
            TaskFileTester,
            TaskFeatureDetection,
            TaskWriteTablePrepare,
            TaskWriteTable,
            TaskWriteTableFinish,
            TaskConfigureCombinedFolder,
            TaskGridValues,
            TaskMassTraces
        }

        protected override int SoftwareId
        {
            get { return 1; }
        }

        /// <summary>
        /// A new worker is created for every call, so no state carries over from one task to the
        /// next.
        /// </summary>
        public static void PerformTask(int taskType, string[] args, Responder responder)
        {
            GetWorker(taskType).Calculation(args, responder);
        }

        /// <summary>
        /// Only six task types map to a worker. Any other number, including the enum members not
        /// listed here, throws ArgumentException.
        /// </summary>
        private static DorleRaTdWorkDispatcher GetWorker(int taskType)
        {
            switch (taskType)
            {
                case (int)TaskType.TaskConfigure:
                    return new InitializeWorkflowTd();
                case (int)TaskType.TaskPreprocessing:
                    return new SpectraPreProcessing();
                case (int)TaskType.TaskDeconvolution:
                    return new RunDeconvolutionPlugins();
                case (int)TaskType.TaskCompleteDeconvolutionData:
                    return new DeconvolutionDataCompletion();
                case (int)TaskType.TaskWriteTables:
                    return new WriteTables();
                case (int)TaskType.TaskFinishTables:
                    return new FinishTables();
                default:
                    throw new System.ArgumentException("Invalid task type: " + taskType);
            }
        }
    }
}
