/*
 * Which peptides feed quantification: all, razor, or unique.
 */
namespace MsLib.Data.Protein
{
    public enum QuantMode
    {
        All,
        Razor,
        Unique
    }
}
