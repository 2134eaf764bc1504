using BaseLibS.Util;
using QueueingSystem;

namespace DorleRaLibS.Domains.Ngs.Work
{
    /// <summary>
    /// Base for the NGS workers, software id 7 in DorleRaUtils.Run; a task is rebuilt in the worker
    /// process from its numeric task type. There are no NGS task types yet, so every id is invalid.
    /// </summary>
    public abstract class DorleRaNWorkDispatcher : WorkDispatcher
    {
        protected DorleRaNWorkDispatcher(int nThreads, int nTasks, string infoFolder, CalculationType calculationType, bool dotNetCore, bool profile) : base(nThreads, nTasks, infoFolder, calculationType, dotNetCore, profile)
        {
        }

        protected override int SoftwareId
        {
            get { return 7; }
        }

        public static void PerformTask(int taskType, string[] args, Responder responder)
        {
            throw new System.ArgumentException("Invalid task type: " + taskType);
        }
    }
}
