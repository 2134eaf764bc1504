/*
 * Tests raw files as a multi-task work step, built with epar.Nthreads and epar.Nfiles. Each task
 * receives its own index plus the parameter file and calls DorleRaMTasks.TestFile with that index.
 * GetComment labels the task with epar.Filenames at the same index, so Filenames needs an entry
 * for every task index.
 */
using DorleRaLibS.Domains.Metabolites.Basic;

namespace DorleRaLibS.Domains.Metabolites.Work
{
    internal class RawFileTesterM : DorleRaMWorkDispatcher
    {
        private readonly Base.ExecutionParams epar;

        internal RawFileTesterM(Base.ExecutionParams epar) : base(epar.Nthreads, epar.Nfiles, epar.InfoFolder,
            epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
        }

        internal RawFileTesterM()
        {
        }

        public override void Calculation(string[] args, BaseLibS.Util.Responder responder)
        {
            // The task index arrives as a string and is parsed back to an int; false is passed as
            // TestFile's second argument.
            DorleRaMTasks.TestFile(int.Parse(args[0]), false, args[1]);
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The task index is passed as an argument, so each task knows which file it is
            // testing.
            return new object[]{taskIndex, epar.ParameterFile};
        }

        protected override int Id
        {
            get { return 3; }
        }

        protected override string MessagePrefix
        {
            get {return "Testing files"; }
        }

        protected override string GetComment(int taskIndex)
        {
            return epar.Filenames[taskIndex];
        }
    }
}
