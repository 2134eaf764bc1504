/*
 * Merges pairs of temporary peptide files in parallel with PeptideUtil.MergeFilesPeptide, with one
 * task and one thread per entry of names1. Task i joins names1[i] with names2[i] into the folder,
 * so names2 needs at least as many entries.
 */
using BaseLibS.Util;
using MsLib.Data.Peptide;
using QueueingSystem;
using MsLib.Util;

namespace MsLib.Work
{
    public class JoinTmpPeptideFiles : MsLibWorkDispatcher
    {
        private readonly string folder;
        private readonly string[] names1;
        private readonly string[] names2;

        public JoinTmpPeptideFiles(string infoFolder, string folder, string[] names1, string[] names2, BaseLibS.Util.CalculationType calculationType, bool useDotNetCore, bool profile)
            : base(names1.Length, names1.Length, infoFolder, calculationType, useDotNetCore, profile)
        {
            this.folder = folder;
            this.names1 = names1;
            this.names2 = names2;
        }

        internal JoinTmpPeptideFiles() { }

        public override void Calculation(string[] args, Responder responder)
        {
            // args[3] is the task index from GetArguments, parsed back to an int.
            PeptideUtil.MergeFilesPeptide(args[0], args[1], args[2], int.Parse(args[3]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { names1[taskIndex], names2[taskIndex], folder, taskIndex };
        }

        protected override int Id
        {
            // Matches case 2 in GetWorker.
            get { return taskJoinTmpPeptides; }
        }

        protected override string MessagePrefix { get { return "Joining temporary peptide files"; } }
    }
}
