using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Num;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;
using MsLib.Search;
using MsLib.Util;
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

        /// <summary>
        /// A TIMS run's peak list is one .apl (ascending in mass) and .apar in its layer folder;
        /// those of each search setting are merged as CombineFiles merges the others.
        /// </summary>
        public override void Calculation(string[] args, Responder responder)
        {
            var mqpar = DorleRaParams.Read(args[0]);
            string folder = Path.Combine(args[1], "andromeda");
            Directory.CreateDirectory(folder);
            FileUtils.RemoveFiles(folder, Suffix.apl);
            FileUtils.RemoveFiles(folder, Suffix.apar);
            var data = new List<CombinedAplWriteData>();
            foreach (var entry in MsmsFileWriting.GetNameMapping(mqpar))
            {
                string name = Path.Combine(folder, Suffix.AppendAllSpectra(MsUtil.ReplaceBadCharacters(entry.Key)));
                string[] bases = mqpar.FilePaths.SubArray(entry.Value).Select(MsmsFileWriting.LayerBase).ToArray();
                File.Copy(bases[0] + Suffix.apar, name + Suffix.apar, true);
                data.Add(new CombinedAplWriteData(name + Suffix.isoUnderscore, name + Suffix.apar, bases.Select(b => b + Suffix.apl).ToList(), 52428800));
            }
            File.WriteAllLines(Path.Combine(folder, Suffix.aplFiles),
                MsmsFileWriting.WriteCombinedFiles(data, int.Parse(args[2])).Select(kv => kv.Key + "\t" + kv.Value));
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
