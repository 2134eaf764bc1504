using BaseLibS.Util;
using QueueingSystem;

namespace DorleRaLibS.Domains.Lipids.Work
{
    /// <summary>
    /// Base for the lipid workers, software id 5 in DorleRaUtils.Run; a task is rebuilt in the worker
    /// process from its numeric task type. There are no lipid task types yet, so every id is invalid.
    /// </summary>
    public abstract class DorleRaLWorkDispatcher : WorkDispatcher
    {
        protected DorleRaLWorkDispatcher(int nThreads, int nTasks, string infoFolder, CalculationType calculationType, bool dotNetCore, bool profile) : base(nThreads, nTasks, infoFolder, calculationType, dotNetCore, profile)
        {
        }

        protected override int SoftwareId
        {
            get { return 5; }
        }

        public static void PerformTask(int taskType, string[] args, Responder responder)
        {
            throw new System.ArgumentException("Invalid task type: " + taskType);
        }
    }
}
