/*
 * Finishes writing the output tables as one dispatched task. A flag given at construction chooses
 * between the TIMS and the standard table-finishing routine of TableUtilsP.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Table;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    class FinishTable : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;
        private readonly bool hasTims;

        internal FinishTable(ExecutionParams epar, bool hasTims)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
            this.hasTims = hasTims;
        }
        internal FinishTable() { }
        public override void Calculation(string[] args, Responder responder)
        {
            // args[2] carries hasTims from GetArguments, turned to text and back with bool.Parse.
            // True routes to FinishTablesTims and false to FinishTables, both with the combined
            // folder and parameter file.
            bool calculateNormalized = bool.Parse(args[2]);
            if (calculateNormalized)
            {
                TableUtilsP.FinishTablesTims(args[0], args[1]);
            }
            else TableUtilsP.FinishTables(args[0], args[1]);
        }
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile, hasTims };
        }

        protected override int Id => taskWriteTableFinish;
        protected override string MessagePrefix => "Finish writing tables ";
        public override bool IsFallbackPosition => false;
    }
}
