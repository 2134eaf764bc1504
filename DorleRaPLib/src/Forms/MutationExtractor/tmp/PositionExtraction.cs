/*
 * Abstract work dispatcher for position extraction that passes its thread count, task count, info
 * folder, calculation type and runtime flags unchanged to the base dispatcher.
 */
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Param;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides;
using DorleRaLibS.Domains.Peptides.Work;
using QueueingSystem;

namespace DorleRaPLib.Forms.MutationExtractor.tmp
{
    abstract class PositionExtraction : DorleRaWorkDispatcher
    {
        internal PositionExtraction(int nThreads, int nTasks, string infoFolder, CalculationType calculationType, bool dotNetCore, bool profile)
            : base(nThreads, nTasks, infoFolder, calculationType, dotNetCore, profile) { }
        /// <summary>
        /// The body is empty, so a call returns without doing any work or using the responder.
        /// </summary>
        public override void Calculation(string[] args, Responder responder) {
        }
        protected override int Id { get; }
        protected override string MessagePrefix { get => "Position extraction"; }
    }
}
