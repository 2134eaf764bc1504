using System;
using System.Collections.Generic;
using BaseLibS.Util;
using DorleRaLibS.Base;

namespace DorleRaLibS.Domains.Peptides.Work
{
    /// <summary>
    /// Runs the tasks of a step in batches: each of its tasks runs batchSize consecutive tasks of
    /// the wrapped step one after the other, so that fewer task runners are started.
    /// </summary>
    internal class BatchWrapper : DorleRaWorkDispatcher
    {
        readonly DorleRaWorkDispatcher inner;
        readonly int batchSize;

        internal BatchWrapper(DorleRaWorkDispatcher inner, int batchSize, ExecutionParams epar)
            : base(inner.Nthreads, () => (inner.NTasks + batchSize - 1) / batchSize, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore,
                epar.ProfilePerformance)
        {
            this.inner = inner;
            this.batchSize = batchSize;
        }

        internal BatchWrapper() { }

        /// <summary>
        /// args: the wrapped step's id, the number of tasks, then per task the number of its
        /// arguments followed by them.
        /// </summary>
        public override void Calculation(string[] args, Responder responder)
        {
            int id = int.Parse(args[0]);
            int count = int.Parse(args[1]);
            int pos = 2;
            for (int i = 0; i < count; i++)
            {
                int n = int.Parse(args[pos]);
                var taskArgs = new string[n];
                Array.Copy(args, pos + 1, taskArgs, 0, n);
                DorleRaWorkDispatcherUtil.PerformTask(id, taskArgs, responder);
                pos += n + 1;
            }
        }

        protected override object[] GetArguments(int taskIndex)
        {
            int start = taskIndex * batchSize;
            int end = Math.Min(start + batchSize, inner.NTasks);
            var result = new List<object> { inner.TaskId, end - start };
            for (int i = start; i < end; i++)
            {
                object[] taskArgs = inner.GetTaskArguments(i);
                result.Add(taskArgs.Length);
                result.AddRange(taskArgs);
            }
            return result.ToArray();
        }

        protected override int Id => taskBatchWrapper;
        protected override string MessagePrefix => inner.GetMessagePrefix();
    }
}
