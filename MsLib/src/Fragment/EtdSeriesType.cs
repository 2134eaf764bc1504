/*
 * ETD series choices: restricted or complete, each alone or with Y or Yb, plus Unknown.
 */
namespace MsLib.Fragment
{
    public enum EtdSeriesType
    {
        Restricted,
        RestrictedPlusY,
        RestrictedPlusYb,
        Complete,
        CompletePlusY,
        CompletePlusYb,
        Unknown
    }
}
