/*
 * Exposes a library entry's index and retention time for DIA evidence.
 */
namespace MsLib.Data.Evidence.Dia
{
    public interface ILibraryDiaEvidence
    {
        int LibraryIndex { get; }
        double LibraryRt { get; }
    }
}
