using BaseLibS.Util;
using QueueingSystem;

namespace DorleRaLibS.Domains.Brain.Work
{
    /// <summary>
    /// Base for the brain workers, software id 6 in DorleRaUtils.Run; a task is rebuilt in the worker
    /// process from its numeric task type. There are no brain task types yet, so every id is invalid.
    /// </summary>
    public abstract class DorleRaBWorkDispatcher : WorkDispatcher
    {
        protected DorleRaBWorkDispatcher(int nThreads, int nTasks, string infoFolder, CalculationType calculationType, bool dotNetCore, bool profile) : base(nThreads, nTasks, infoFolder, calculationType, dotNetCore, profile)
        {
        }

        protected override int SoftwareId
        {
            get { return 6; }
        }

        public static void PerformTask(int taskType, string[] args, Responder responder)
        {
            throw new System.ArgumentException("Invalid task type: " + taskType);
        }
    }
}
