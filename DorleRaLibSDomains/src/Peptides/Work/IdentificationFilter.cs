/*
 * Filters MS/MS identifications in dispatched tasks. The base receives epar.Nfiles in the slot
 * where other dispatchers pass their task count, and each task passes the parameter file, its
 * index and the TIMS flag to DorleRaTasks.FilterIdentifications.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    class IdentificationFilter : DorleRaWorkDispatcher 
    {
        private readonly ExecutionParams epar;
        private readonly bool isTims;

        internal IdentificationFilter(ExecutionParams epar, bool isTims)
            : base(epar.Nthreads,  epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
            this.isTims = isTims;
        }
        internal IdentificationFilter() { }
        public override void Calculation(string[] args, Responder responder)
        {
            DorleRaTasks.FilterIdentifications(args[0], int.Parse(args[1]), bool.Parse(args[2]));
        }
        protected override object[] GetArguments(int taskIndex)
        {
            // taskIndex and isTims travel as text and are recovered with int.Parse and bool.Parse
            // in Calculation.
            return new object[] { epar.ParameterFile, taskIndex, isTims };
        }
        protected override int Id => taskIdentificationFilter;
        protected override string MessagePrefix => "Filter identifications (MS/MS)";
        public override bool IsFallbackPosition => false;
    }
}
