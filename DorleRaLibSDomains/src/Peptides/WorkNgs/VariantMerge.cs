/*
 * Merges variant results in a single dispatched task, passing the parameter file from the
 * constructor to Calling.Merge.
 */
using System;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Work;
using Utils.Ngs.Calling;

namespace DorleRaLibS.Domains.Peptides.WorkNgs
{
    public class VariantMerge : DorleRaWorkDispatcher
    {

        private readonly String paramFile;

        public VariantMerge(String paramFile, String infoFolder, CalculationType calculationType, bool dotNetCore, bool profile) 
            : base(1, 1, infoFolder, calculationType, dotNetCore, profile)
        {
            this.paramFile = paramFile;
        }

        internal VariantMerge() { }

        public override void Calculation(String[] args, Responder responder)
        {
            // args[0] is the only element GetArguments produces, the paramFile string; the
            // parameterless constructor leaves that field null.
            Calling.Merge(args[0]);
        }
        
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] { paramFile };
        }

        protected override int Id => taskVariantMerge;

        protected override string MessagePrefix => "Variant merge";
    }
}
