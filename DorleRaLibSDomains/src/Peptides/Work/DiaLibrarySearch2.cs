/*
 * Runs the second DIA library search pass with one task per input file. It reuses
 * DiaLibrarySearch1.SubdivideThreads to share the configured threads among the files.
 */
using System;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Dia.Data;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    public class DiaLibrarySearch2 : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;
        private readonly int[] nThreads;

        internal DiaLibrarySearch2(ExecutionParams epar)
            : base(Math.Min(epar.Nthreads, epar.Nfiles), epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
            // The same table feeds GetNumInternalThreads and GetArguments, so the thread count
            // reported for a task equals the one LibraryDia.Process2 receives.
            nThreads = DiaLibrarySearch1.SubdivideThreads(epar.Nthreads, epar.Nfiles, epar.MaxThreadsPerNode);
        }

        public override int GetNumInternalThreads(int taskIndex)
        {
            return nThreads[taskIndex % nThreads.Length];
        }

        internal DiaLibrarySearch2()
        {
        }

        public override void Calculation(string[] args, Responder responder)
        {
            LibraryDia.Process2(args[0], int.Parse(args[1]), int.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            // The modulo wraps the index when there are more files than table entries. For
            // example, with 10 files and 4 threads, task 6 reads entry 2, which is 1.
            return new object[] { epar.ParameterFile, taskIndex, nThreads[taskIndex % nThreads.Length] };
        }

        protected override int Id => taskDiaLibrarySearch2;

        protected override string MessagePrefix => "DIA library search2";
        
        protected override string GetComment(int taskIndex) { return epar.Filenames[taskIndex]; }
    }
}
