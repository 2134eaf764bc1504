/*
 * EThcD series kind: Unknown, Etd or Cid.
 */
namespace MsLib.Fragment
{
    public enum EthcdSeriesType
    {
        Unknown,
        Etd,
        Cid
    }
}
