/*
 * Runs the third DIA library search pass with one task per input file, splitting threads exactly
 * as the first two passes do. Each task gets its parameter file, index and thread share for
 * LibraryDia.Process3.
 */
using System;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Dia.Data;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Work
{
    public class DiaLibrarySearch3 : DorleRaWorkDispatcher
    {
        readonly ExecutionParams epar;
        private readonly int[] nThreads;

        internal DiaLibrarySearch3(ExecutionParams epar)
            : base(Math.Min(epar.Nthreads, epar.Nfiles), epar.Nfiles, epar.InfoFolder, epar.CalculationType, epar.UseDotNetCore, epar.ProfilePerformance)
        {
            this.epar = epar;
            // Built by the shared DiaLibrarySearch1.SubdivideThreads, so changing that method
            // changes the thread split of all three passes.
            nThreads = DiaLibrarySearch1.SubdivideThreads(epar.Nthreads, epar.Nfiles, epar.MaxThreadsPerNode);
        }

        public override int GetNumInternalThreads(int taskIndex)
        {
            return nThreads[taskIndex % nThreads.Length];
        }

        internal DiaLibrarySearch3()
        {
        }

        public override void Calculation(string[] args, Responder responder)
        {
            // args[2] is the task's thread share, parsed from the third element GetArguments
            // emits.
            LibraryDia.Process3(args[0], int.Parse(args[1]), int.Parse(args[2]));
        }

        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { epar.ParameterFile, taskIndex, nThreads[taskIndex % nThreads.Length] };
        }

        protected override int Id => taskDiaLibrarySearch3;

        protected override string MessagePrefix => "DIA library search3";
        
        protected override string GetComment(int taskIndex) { return epar.Filenames[taskIndex]; }
    }
}
