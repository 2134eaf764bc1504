/*
 * Enumerates matching directions: none, from, to, or both, numbered 0 to 3.
 */
namespace DorleRaLibS.Base
{
  public enum MatchType {
    NoMatching = 0,
    MatchFrom,
    MatchTo,
    MatchFromAndTo
  }
}
