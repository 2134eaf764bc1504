/*
 * Symmetry choices for MS-cleavable crosslinkers: none, shorter arm, or longer arm.
 */
namespace MsLib.Data.Peptide
{
    public enum MsCleavableSymmetry
    {
        None,
        ShorterArmCrosslinker,
        LongerArmCrosslinker
    }
}
