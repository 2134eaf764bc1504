using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MsLib.Util;
using QueueingSystem;

namespace DorleRaLibS.Base
{
    /// <summary>
    /// Runs the jobs of an analysis one after the other, each with its own tasks and threads.
    /// </summary>
    public class DorleRaWorkspace
    {
        private List<WorkDispatcher> jobs = new List<WorkDispatcher>();
        /// <summary>
        /// The threads the run was given; each job runs at most its own Nthreads tasks at a time.
        /// </summary>
        public int numThreads = 1;

        public void SetJobs(List<WorkDispatcher> jobs)
        {
            this.jobs = jobs;
        }

        /// <summary>
        /// Runs the jobs in order and stops at the first that fails. When basePath names a
        /// folder, each finished job adds a line to its running-times file: job name, start, end
        /// and minutes taken.
        /// </summary>
        public void Work(string basePath)
        {
            string timesFile = string.IsNullOrEmpty(basePath) ? null : Path.Combine(basePath, Suffix.runningTimes);
            if (timesFile != null && !File.Exists(timesFile))
            {
                Directory.CreateDirectory(basePath);
                File.WriteAllText(timesFile, "Job\tStart date\tEnd date\tRunning time [min]" + Environment.NewLine);
            }
            foreach (WorkDispatcher job in jobs)
            {
                DateTime start = DateTime.Now;
                job.Start();
                DateTime end = DateTime.Now;
                if (timesFile != null)
                {
                    File.AppendAllText(timesFile, job.GetMessagePrefix().Trim() + "\t" + start.ToString("s") + "\t" + end.ToString("s") + "\t" +
                        (end - start).TotalMinutes.ToString("0.###", CultureInfo.InvariantCulture) + Environment.NewLine);
                }
            }
        }
    }
}
