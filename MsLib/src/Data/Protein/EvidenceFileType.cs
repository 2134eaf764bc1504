/*
 * Kinds of evidence files: label-free, reporter, or MS1 labels.
 */
namespace MsLib.Data.Protein
{
    public enum EvidenceFileType
    {
        Lfq,
        Reporter,
        Ms1Labels
    }
}
