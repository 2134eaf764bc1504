/*
 * Runs protein digestion as parallel tasks, one per core, where each task calls
 * ProteinUtil.DigestImpl with its own task index and the shared folder.
 */
using MsLib.Util;
using MsLib.Data.Protein;
using QueueingSystem;
using BaseLibS.Util;
using MsLib.Util;

namespace MsLib.Work
{
    public class DigestProteins : MsLibWorkDispatcher
    {
        private readonly string folder;

        public DigestProteins(string infoFolder, int nCores, string folder, BaseLibS.Util.CalculationType calculationType, bool useDotNetCore, bool profile)
            : base(nCores, nCores, infoFolder, calculationType, useDotNetCore, profile)
        {
            this.folder = folder;
        }

        /// <summary>
        /// Used by MsLibWorkDispatcher.GetWorker, which only calls Calculation, so folder stays
        /// null on such instances.
        /// </summary>
        internal DigestProteins() { }

        public override void Calculation(string[] args, Responder responder)
        {
            // args follow the positions GetArguments fills: the task index first, then the folder.
            ProteinUtil.DigestImpl(int.Parse(args[0]), args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { taskIndex, folder };
        }

        protected override int Id
        {
            get { return taskDigestProteins; }
        }

        protected override string MessagePrefix { get { return "Digesting proteins"; } }
    }
}
