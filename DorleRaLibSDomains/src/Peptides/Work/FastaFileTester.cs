/*
 * Dispatches a check of the FASTA files: GetArguments supplies only the parameter file path, and
 * Calculation passes it to DorleRaTasks.TestFastaFile.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    class FastaFileTester : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;
        internal FastaFileTester(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }
        /// <summary>
        /// Leaves epar null; GetArguments would fail on such an instance, while Calculation needs
        /// only args.
        /// </summary>
        internal FastaFileTester() { }

        public override void Calculation(string[] args, Responder responder)
        {
            DorleRaTasks.TestFastaFile(args[0]);
        }
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile };
        }
        protected override int Id => taskFastaFileTester;
        protected override string MessagePrefix => "Testing fasta files";
    }
}
