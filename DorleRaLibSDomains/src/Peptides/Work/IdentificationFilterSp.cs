/*
 * Filters SP identifications one raw file at a time. The base gets Nfiles tasks and up to Nthreads
 * parallel workers. Each task receives the parameter file and its own index, which Calculation
 * parses and passes on to FilterIdentificationsSp.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    /// <summary>
    /// One task per raw file for SP identifications.
    /// </summary>
    class IdentificationFilterSp : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        internal IdentificationFilterSp(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, 
                  epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }
        /// <summary>
        /// epar stays null here, so GetArguments cannot run on such an instance; Calculation needs
        /// only its args.
        /// </summary>
        internal IdentificationFilterSp() { }
        public override void Calculation(string[] args, Responder responder)
        {
            // args[1] is the per-file task index.
            DorleRaTasks.FilterIdentificationsSp(args[0], int.Parse(args[1]));
        }
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex };
        }
        protected override int Id => taskIdentificationFilterSp;
        protected override string MessagePrefix => "Filtering identifications (SP)";
    }
}
