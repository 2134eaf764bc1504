/*
 * Records whether a feature was identified by MS/MS, by matching, or not.
 */
namespace MsLib.Data.Evidence
{
    public enum IdentificationType
    {
        ByMsms,
        ByMatching,
        NotIdentified
    }
}
