/*
 * Three single-task steps that combine second-peptide files, each building the argument list of
 * combined folder, parameter file and thread count from ExecutionParams. SecpepCombineFileCrosss
 * and SecpepCombineFiles both call SecondPeptide.SecpepWriteCombinedFiles and differ only in the
 * last flag: true for the crosslink case, false otherwise. SecpepCombineFilesTims builds the same
 * arguments under its own Id.
 */
using System;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Search;

namespace DorleRaLibS.Domains.Peptides.Work
{
    public class SecpepCombineFileCrosss : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;
        private readonly String searchFolder;
        public SecpepCombineFileCrosss(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance, epar.MaxThreadsPerNode)
        {
            this.epar = epar;
        }

        internal SecpepCombineFileCrosss() { }

        public override void Calculation(String[] args, Responder responder)
        {
            // The combined folder comes first here, unlike the results readers, which send the
            // parameter file first; the thread count in args[2] is parsed back with Int32.Parse.
            SecondPeptide.SecpepWriteCombinedFiles(args[0], args[1], Int32.Parse(args[2]), true);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile, epar.Nthreads };
        }

        protected override int Id => taskSecpepCombineFilesCross;

        protected override string MessagePrefix => "Combining second peptide files (crosslink)";
    }

    internal class SecpepCombineFiles : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;
        public SecpepCombineFiles(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance, epar.MaxThreadsPerNode)
        {
            this.epar = epar;
        }

        internal SecpepCombineFiles() { }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile, epar.Nthreads };
        }

        public override void Calculation(String[] args, Responder responder)
        {
            // Same call as the crosslink variant but with the last argument false; both share
            // SecondPeptide.SecpepWriteCombinedFiles, so a change to its parameters touches both.
            SecondPeptide.SecpepWriteCombinedFiles(args[0], args[1], Int32.Parse(args[2]), false);
        }

        protected override string MessagePrefix => "Combining second peptide files";

        protected override int Id => taskSecpepCombineFiles;
    }

    internal class SecpepCombineFilesTims : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;
        public SecpepCombineFilesTims(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance, epar.MaxThreadsPerNode)
        {
            this.epar = epar;
        }

        internal SecpepCombineFilesTims() { }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile, epar.Nthreads };
        }

        public override void Calculation(String[] args, Responder responder)
        {
        }

        /// <summary>
        /// Shares its progress text with SecpepCombineFiles; only Id tells the two steps apart.
        /// </summary>
        protected override string MessagePrefix => "Combining second peptide files";

        protected override int Id => taskSecpepCombineFilesTims;
    }
}
