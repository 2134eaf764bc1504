/*
 * Options for how ratios are estimated, from Normal through Plateau.
 */
namespace MsLib.Data.Protein
{
    public enum RatioEstimation
    {
        Normal,
        LeaveOutIso,
        Linear,
        Plateau
    }
}
