// Stand-in for the outside library's task-runner program base: runs one task of a work dispatcher in its own process.
using System;

namespace BaseLibS.Util {
    /// <summary>
    /// The task-runner side of QueueingSystem.WorkDispatcher: Run gets the arguments it was started
    /// with, hands them to Function with a responder whose comments go to standard output as
    /// lines, and ends the process with 0, or with 1 and the error on standard error.
    /// </summary>
    public abstract class ExternalProcess {
        protected abstract void Function(string[] args, Responder responder);

        /// <summary>
        /// With debug, the error's stack trace is written too.
        /// </summary>
        public void Run(string[] args, bool debug) {
            var responder = new Responder(s => {
                Console.Out.WriteLine(s);
                Console.Out.Flush();
            });
            try {
                Function(args, responder);
            } catch (Exception e) {
                Console.Error.WriteLine(debug ? e.ToString() : e.Message);
                Environment.Exit(1);
            }
            Environment.Exit(0);
        }
    }
}
