/*
 * Prepares the combined folder as a single task on a single thread, handing the parameter file and
 * the combined folder path to DorleRaTasks.Configure.
 */
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    internal class ConfigureCombinedFolder : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;

        internal ConfigureCombinedFolder(ExecutionParams epar)
            : base(1, 1, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal ConfigureCombinedFolder()
        {
        }

        public override void Calculation(string[] args, Responder responder)
        {
            DorleRaTasks.Configure(args[0], args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // taskIndex is unused because only task 0 exists. The element order must match the
            // args[0] and args[1] read in Calculation.
            return new object[] { epar.ParameterFile, epar.CombinedFolder };
        }

        protected override int Id => taskConfigureCombinedFolder;

        protected override string MessagePrefix => "Preparing combined folder ";
    }
}
