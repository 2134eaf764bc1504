/*
 * Runs variant annotation as a single dispatched task whose only argument is the parameter file
 * given to the constructor, passed on to Calling.Annotate.
 */
using System;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Work;

namespace DorleRaLibS.Domains.Peptides.WorkNgs
{
    public class VariantAnnotation : DorleRaWorkDispatcher
    {
        private readonly String paramFile;

        public VariantAnnotation(String paramFile, String infoFolder, CalculationType calculationType, bool dotNetCore, bool profile) 
            : base(1, 1, infoFolder, calculationType, dotNetCore, profile)
        {
            this.paramFile = paramFile;
        }

        internal VariantAnnotation() { }

        public override void Calculation(String[] args, Responder responder)
        {
            // args[0] is paramFile; the parameterless constructor leaves that field null, so such
            // an instance only serves to run Calculation.
            Utils.Ngs.Calling.Calling.Annotate(args[0]);
        }
        
        protected override object[] GetArguments(int taskIndex)
        {
            return new object[] {paramFile};
        }

        protected override int Id => taskVariantAnnotation;
        protected override string MessagePrefix => "Variant annotation";
    }
}
