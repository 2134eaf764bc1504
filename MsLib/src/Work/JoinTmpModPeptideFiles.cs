/*
 * Merges pairs of temporary modified-peptide files in parallel, with one task and one thread per
 * entry of names1. Task i passes names1[i], names2[i], the output folder, i and the prefix to
 * ModPepUtil.MergeFilesModPep, so names2 must be at least as long as names1.
 */
using BaseLibS.Util;
using MsLib.Data.ModPep;
using QueueingSystem;
using MsLib.Util;

namespace MsLib.Work
{
    public class JoinTmpModPeptideFiles : MsLibWorkDispatcher
    {
        private readonly string folder;
        private readonly string[] names1;
        private readonly string[] names2;
        private readonly string prefix;

        public JoinTmpModPeptideFiles(string infoFolder, string folder, string[] names1,
            string[] names2, BaseLibS.Util.CalculationType calculationType, bool useDotNetCore, bool profile, string prefix)
            : base(names1.Length, names1.Length, infoFolder, calculationType, useDotNetCore, profile)
        {
            this.folder = folder;
            this.names1 = names1;
            this.names2 = names2;
            this.prefix = prefix;
        }

        internal JoinTmpModPeptideFiles() {}

        public override void Calculation(string[] args, Responder responder)
        {
            // Argument positions mirror GetArguments, and the task index is the only one parsed
            // while the rest are used as plain strings.
            ModPepUtil.MergeFilesModPep(args[0], args[1], args[2], int.Parse(args[3]), args[4]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { names1[taskIndex], names2[taskIndex], folder, taskIndex, prefix };
        }

        protected override int Id
        {
            // Must equal the case number (1) that makes GetWorker create this class.
            get { return taskJoinTmpModPeptides; }
        }

        protected override string MessagePrefix
        {
            get { return "Joining temporary mass lists"; }
        }
    }
}
