using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Search;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    /// <summary>
    /// Combines the MS/MS peak lists of the raw files into the search engine's files in the
    /// combined folder, in one task that uses all threads.
    /// </summary>
    internal class CombineFiles : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal CombineFiles(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance, epar.MaxThreadsPerNode)
        {
            this.epar = epar;
        }

        internal CombineFiles() { }

        public override void Calculation(string[] args, Responder responder)
        {
            MsmsFileWriting.WriteCombinedFiles(args[0], args[1], int.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder, epar.MaxThreadsPerNode };
        }

        protected override int Id => taskCombineFiles;
        protected override string MessagePrefix => "Combining apl files";
    }

    /// <summary>
    /// Combines the MS/MS peak lists of the TIMS raw files, as CombineFiles does.
    /// </summary>
    internal class CombineFilesTims : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal CombineFilesTims(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance, epar.MaxThreadsPerNode)
        {
            this.epar = epar;
        }

        internal CombineFilesTims() { }

        public override void Calculation(string[] args, Responder responder)
        {
            MsmsFileWriting.WriteCombinedFiles(args[0], args[1], int.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder, epar.MaxThreadsPerNode };
        }

        protected override int Id => taskCombineFilesTims;
        protected override string MessagePrefix => "Combining apl files TIMS";
    }

    /// <summary>
    /// Combines the MS/MS peak lists for the crosslink search into its own folder.
    /// </summary>
    internal class CombineFilesCrosslink : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal CombineFilesCrosslink(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance, epar.MaxThreadsPerNode)
        {
            this.epar = epar;
        }

        internal CombineFilesCrosslink() { }

        public override void Calculation(string[] args, Responder responder)
        {
            MsmsFileWritingCross.WriteCombinedFiles(args[0], args[1], int.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, epar.CombinedFolder, epar.MaxThreadsPerNode };
        }

        protected override int Id => taskCombineFilesCrosslink;
        protected override string MessagePrefix => "Combining apl files (crosslink)";
    }
}
