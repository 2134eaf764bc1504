/*
 * Dispatches unidentified-peptide processing as one task per raw file over Nthreads workers,
 * handing the combined folder, parameter file and task index to ProteinAssembly.ProcessUPeptidesX.
 */
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.ProteinTasks;

namespace DorleRaLibS.Domains.Peptides.Work
{
    /// <summary>
    /// Processes unidentified peptides per raw file index.
    /// </summary>
    class UPeptideAssembler : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public UPeptideAssembler(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal UPeptideAssembler() { }

        /// <summary>
        /// Reports false for IsFallbackPosition, like the result finishing and table writing steps.
        /// </summary>
        public override bool IsFallbackPosition => false;

        public override void Calculation(string[] args, Responder responder)
        {
            ProteinAssembly.ProcessUPeptidesX(args[0], args[1], int.Parse(args[2]));
        }

        /// <summary>
        /// The combined folder comes first here, unlike readers that lead with the parameter file;
        /// swapping these would pass each path to the wrong parameter.
        /// </summary>
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile, taskIndex };
        }

        protected override int Id => taskUPeptideAssembly;

        protected override string MessagePrefix => "Assembling unidentified peptides";
    }
}
