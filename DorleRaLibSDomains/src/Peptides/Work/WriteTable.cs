/*
 * Writes result tables as nmatrix tasks, choosing for each task between the TIMS writer and the
 * regular writer in TableUtilsP by a flag fixed at construction.
 */
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Table;

namespace DorleRaLibS.Domains.Peptides.Work
{
    class WriteTable : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;
        private readonly bool hasTims;

        internal WriteTable(ExecutionParams epar, int nmatrix, bool hasTims)
            : base(epar.Nthreads, nmatrix, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
            this.hasTims = hasTims;
        }

        internal WriteTable() { }

        public override void Calculation(string[] args, Responder responder)
        {
            // The flag is read from args because on an instance built without parameters the field
            // stays false; args[3] is the task index, and both writers take the same three
            // arguments.
            bool hasTims = bool.Parse(args[2]);
            if (hasTims)
            {
                TableUtilsP.WriteTablesTims(args[0], args[1], int.Parse(args[3]));
            }
            else
            {
                TableUtilsP.WriteTables(args[0], args[1], int.Parse(args[3]));
            }
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile, hasTims, taskIndex };
        }

        protected override int Id => taskWriteTable;

        protected override string MessagePrefix => "Writing tables";
        public override bool IsFallbackPosition => false;
    }
}
