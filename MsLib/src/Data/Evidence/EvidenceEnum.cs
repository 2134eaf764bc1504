/*
 * Lists the kinds of evidence records, covering MS/MS, matching and TIMS variants.
 */
namespace MsLib.Data.Evidence
{
    public enum EvidenceEnum
    {
        TimsMultiMsms,
        TimsMultiMatch,
        Msms,
        MultiMsms,
        IsoMsms,
        MultiSecpep,
        MultiMatch,
        MultiMatchMsms,
        MultiMsmsAa,
        MsmsAa
    }
}
