// Stand-in for the outside library's runner of n work items on a fixed number of threads.
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace BaseLibS.Util {
    public class ThreadDistributor {
        private readonly int nThreads;
        private readonly int nTasks;
        private readonly Action<int, int> calculation;
        public ThreadDistributor(int nThreads, int nTasks, Action<int> calculation) : this(nThreads, nTasks,
            (itask, ithread) => calculation(itask)) { }
        /// <summary>The calculation gets the task index and the index of the thread running it.</summary>
        public ThreadDistributor(int nThreads, int nTasks, Action<int, int> calculation) {
            this.nThreads = Math.Max(1, Math.Min(nThreads, nTasks));
            this.nTasks = nTasks;
            this.calculation = calculation;
        }
        /// <summary>Milliseconds to wait between starting one thread and the next.</summary>
        public int DelayMs { get; set; }
        /// <summary>Runs all tasks and returns when they are done; the first exception a task threw is rethrown.</summary>
        public void Start() {
            int next = -1;
            Exception error = null;
            List<Thread> threads = new List<Thread>();
            for (int t = 0; t < nThreads; t++) {
                int ithread = t;
                Thread thread = new Thread(() => {
                    int itask;
                    while (Volatile.Read(ref error) == null && (itask = Interlocked.Increment(ref next)) < nTasks) {
                        try {
                            calculation(itask, ithread);
                        } catch (Exception e) {
                            Interlocked.CompareExchange(ref error, e, null);
                        }
                    }
                });
                threads.Add(thread);
                if (t > 0 && DelayMs > 0) Thread.Sleep(DelayMs);
                thread.Start();
            }
            foreach (Thread thread in threads) {
                thread.Join();
            }
            if (error != null) {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }
    }

    /// <summary>Runs the calculation for every pair (i, j) with 0 &lt;= j &lt; i &lt; n.</summary>
    public class ThreadDistributorTriangularMatrix {
        private readonly ThreadDistributor distributor;
        public ThreadDistributorTriangularMatrix(int nThreads, int n, Action<int, int> calculation) {
            distributor = new ThreadDistributor(nThreads, n * (n - 1) / 2, k => {
                int i = (int) ((1 + Math.Sqrt(1 + 8.0 * k)) / 2);
                while (i * (i - 1) / 2 > k) i--;
                while ((i + 1) * i / 2 <= k) i++;
                calculation(i, k - i * (i - 1) / 2);
            });
        }
        public void Start() {
            distributor.Start();
        }
    }
}
