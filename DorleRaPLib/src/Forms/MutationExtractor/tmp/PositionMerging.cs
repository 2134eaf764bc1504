/*
 * Abstract work dispatcher that sets only the "Position merging" message prefix and an unassigned
 * Id.
 */
using BaseLibS.Util;
using QueueingSystem;
using DorleRaLibS.Domains.Peptides.Work;

namespace DorleRaPLib.Forms.MutationExtractor.tmp
{
    abstract class PositionMerging : DorleRaWorkDispatcher
    {
        protected override int Id { get; }
        protected override string MessagePrefix { get => "Position merging"; }
    }
}
