/*
 * Dispatches variant extraction with one task per entry of filenames on nthreads threads. Each
 * task's arguments are its file name and the shared parameter file, and the file name also labels
 * the task.
 */
using System;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Work;
using DorleRaLibS.Domains.Peptides.WorkNgs;

namespace DorleRaLibS.Domains.Peptides.WorkNgs
{
    public class VariantExtraction : DorleRaWorkDispatcher
    {
        private readonly String paramFile;
        private readonly String[] filenames;

        /// <summary>
        /// filenames.Length is read in the base call, so a null array throws before any field is
        /// set.
        /// </summary>
        public VariantExtraction(String paramFile, int nthreads, string[] filenames, String infoFolder, CalculationType calculationType, bool dotNetCore, bool profile) 
            : base(nthreads, filenames.Length, infoFolder, calculationType, dotNetCore, profile)
        {
            this.filenames = filenames;
            this.paramFile = paramFile;
        }

        internal VariantExtraction() { }

        public override void Calculation(String[] args, Responder responder)
        {
        }
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { filenames[taskIndex], paramFile };
        }

        protected override int Id => taskVariantExtraction;
        protected override string MessagePrefix => "Variant extraction";
        protected override string GetComment(int taskIndex)
        {
            return filenames[taskIndex];
        }
    }
}
