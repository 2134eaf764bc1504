/*
 * Abstract work dispatcher that only supplies a fixed log message prefix; its Id is never assigned
 * here, so it stays 0.
 */
using BaseLibS.Param;
using BaseLibS.Table;
using DorleRaLibS.Domains.Peptides.Work;
using QueueingSystem;
using BaseLibS.Util;

namespace DorleRaPLib.Forms.MutationExtractor.tmp
{
    abstract class PositionAnnotation : DorleRaWorkDispatcher
    {
        protected override int Id { get; }
        protected override string MessagePrefix { get => "Position annotation"; }
    }
}
