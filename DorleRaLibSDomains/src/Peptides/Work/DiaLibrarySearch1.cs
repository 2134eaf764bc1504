/*
 * Runs the first DIA library search pass with one task per input file and spreads the configured
 * threads over the files. SubdivideThreads builds a thread table that GetNumInternalThreads and
 * GetArguments read with the same wrapped index, so the count reported to the base matches the one
 * LibraryDia.Process1 receives.
 */
using System;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Dia.Data;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    internal class DiaLibrarySearch1 : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;
        private readonly int[] nThreads;

        internal DiaLibrarySearch1(ExecutionParams epar)
            : base(Math.Min(epar.Nthreads, epar.Nfiles), epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
            nThreads = SubdivideThreads(epar.Nthreads, epar.Nfiles, epar.MaxThreadsPerNode);
        }

        public override int GetNumInternalThreads(int taskIndex)
        {
            return nThreads[taskIndex % nThreads.Length];
        }

        /// <summary>
        /// Builds one entry per thread. Each entry is nthreads / nfiles, the first nthreads %
        /// nfiles entries get one extra, and every entry is capped at maxThreadsPerNode. With 8
        /// threads, 3 files and a cap of 4, d=2 and r=2, so tasks 0, 1 and 2 get 3, 3 and 2. When
        /// files are at least as many as threads, every entry is 1.
        /// </summary>
        internal static int[] SubdivideThreads(int nthreads, int nfiles, int maxThreadsPerNode)
        {
            var nt = new int[nthreads];
            int d; int r;
            if (nfiles >= nthreads)
            {
                d = 1;
                r = 0;
            }
            else
            {
                d = nthreads / nfiles;
                r = nthreads % nfiles;
            }
            for (int i = 0; i < nt.Length; i++)
            {
                nt[i] = Math.Min(i < r ? d + 1 : d, maxThreadsPerNode);
            }

            return nt;
        }

        internal DiaLibrarySearch1()
        {
        }

        public override void Calculation(string[] args, Responder responder)
        {
            LibraryDia.Process1(args[0], int.Parse(args[1]), int.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex, nThreads[taskIndex % nThreads.Length] };
        }

        protected override int Id => taskDiaLibrarySearch1;

        protected override string MessagePrefix => "DIA library search1";
        
        protected override string GetComment(int taskIndex) { return epar.Filenames[taskIndex]; }

        public override bool IsFallbackPosition => true;
    }
}
