/*
 * Updates identifications through ProteinAssembly, with epar.Nfiles tasks on epar.Nthreads
 * threads, each identified by its index.
 */
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.ProteinTasks;

namespace DorleRaLibS.Domains.Peptides.Work
{
    class UpdateIdentifications : DorleRaWorkDispatcher
    {
        private readonly ExecutionParams epar;

        public UpdateIdentifications(ExecutionParams epar)
            : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal UpdateIdentifications() { }

        public override void Calculation(string[] args, Responder responder)
        {
            // args[0] is the combined folder and args[1] the parameter file, the reverse of the
            // results readers; args[2] is the task index from GetArguments.
            ProteinAssembly.UpdateIdentifications(args[0], args[1], int.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.CombinedFolder, epar.ParameterFile, taskIndex };
        }

        protected override int Id => taskUpdateIdentifications;

        protected override string MessagePrefix => "Updating identifications";
    }
}
