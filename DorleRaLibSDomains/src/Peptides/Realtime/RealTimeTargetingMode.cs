/*
 * Two real-time targeting settings: none, or sequenced only.
 */
namespace DorleRaLibS.Domains.Peptides.Realtime
{
    public enum RealTimeTargetingMode { None, Sequenced }
}
