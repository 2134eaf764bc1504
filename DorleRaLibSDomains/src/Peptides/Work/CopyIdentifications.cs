/*
 * Copies identifications with one parallel task per input file. Each task sends the parameter file
 * and its index to AndromedaEnhancement.CopyIdentifications, and Calculation parses the index back
 * from its string form.
 */
using System;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Search;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    public class CopyIdentifications : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        public CopyIdentifications(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        /// <summary>
        /// Leaves epar null, so an instance built this way can only run Calculation, which reads
        /// nothing but args.
        /// </summary>
        internal CopyIdentifications()
        {
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The index sits at position 1, matching the int.Parse of args[1] in Calculation.
            return new object[] { epar.ParameterFile, taskIndex };
        }

        public override void Calculation(String[] args, Responder responder)
        {
            AndromedaEnhancement.CopyIdentifications(args[0], int.Parse(args[1]));
        }

        public override bool IsFallbackPosition => false;

        protected override int Id => taskCopyIdentifications;

        protected override string MessagePrefix => "Copying identifications";
    }
}
