/*
 * Three dispatchers each run the second peptide MS/MS assembly as one task per raw file, spread
 * over Nthreads workers. GetArguments packs the task index and parameter file from epar, and
 * Calculation reads them back by position, so it needs nothing but args. Only the epar-taking
 * constructor lets GetArguments and GetComment run. The classes differ in task Id, message prefix
 * and the crosslink flag.
 */
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Search;

namespace DorleRaLibS.Domains.Peptides.Work
{
    /// <summary>
    /// Builds second peptide MS/MS for one raw file per task; the false flag means non-crosslink.
    /// </summary>
    class SecPepMsmsGenerator : DorleRaWorkDispatcher
    {
        /// <summary>
        /// Read only by GetArguments and GetComment; the parameterless constructor leaves it null.
        /// </summary>
        private readonly ExecutionParams epar;

        /// <summary>
        /// Nfiles is passed as the task count, so each task index stands for one raw file.
        /// </summary>
        internal SecPepMsmsGenerator(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal SecPepMsmsGenerator() { }

        public override void Calculation(string[] args, Responder responder)
        {
            // Here the task index comes first and the parameter file second, as GetArguments
            // supplies them.
            SecondPeptide.AssembleSecondPeptideMsms(int.Parse(args[0]), args[1], false);
        }

        /// <summary>
        /// Position 0 must stay the index and position 1 the parameter file, because Calculation
        /// parses position 0 with int.Parse.
        /// </summary>
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { taskIndex, epar.ParameterFile };
        }

        protected override int Id => taskAssembleSecpepMsms;

        protected override string MessagePrefix => "Assembling second peptide MS/MS";

        /// <summary>
        /// Indexes Filenames by taskIndex, so Filenames needs an entry for every one of the Nfiles
        /// tasks.
        /// </summary>
        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }
    }

    /// <summary>
    /// Crosslink version of the second peptide MS/MS assembly, with the mode flag set to true.
    /// </summary>
    public class SecPepMsmsGeneratorCross : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;
        internal SecPepMsmsGeneratorCross(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal SecPepMsmsGeneratorCross() { }

        public override void Calculation(string[] args, Responder responder)
        {
            // Same argument layout as the non-crosslink generator; only the final flag differs.
            SecondPeptide.AssembleSecondPeptideMsms(int.Parse(args[0]), args[1], true);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { taskIndex, epar.ParameterFile };
        }

        protected override int Id => taskAssembleSecpepMsmsCross;

        protected override string MessagePrefix => "Assembling second peptide MS/MS (crosslink)";
        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }
    }

    /// <summary>
    /// Has one task per file with file-name comments, but Calculation does nothing.
    /// </summary>
    internal class SecPepMsmsGeneratorTims : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal SecPepMsmsGeneratorTims(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal SecPepMsmsGeneratorTims() { }

        public override void Calculation(string[] args, Responder responder)
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { taskIndex, epar.ParameterFile };
        }

        /// <summary>
        /// The message prefix matches the non-crosslink generator, so only this Id tells the two
        /// steps apart.
        /// </summary>
        protected override int Id => taskAssembleSecpepMsmsTims;

        protected override string MessagePrefix => "Assembling second peptide MS/MS";

        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }
    }
}
