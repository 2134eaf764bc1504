/*
 * Holds fixed numeric settings as compile-time constants, so changing one needs recompiling every
 * assembly that uses it.
 */
namespace DorleRaLibS.Domains.Peptides.Basic
{
  public static class DorleRaPConstants
  {
    public const double nsigmasMsms = 6;
    public const double nsigmasMatch = 3;
    public const double multipletIsotopeCorrelation = 0.55;
    public const double multipletTimeCorrelation = 0.55;
    public const double matchPpm = 7.5;
    public const int maxAplSizeMb = 50;
    public const int firstSearchMaxCombinations = 60;
  }
}
