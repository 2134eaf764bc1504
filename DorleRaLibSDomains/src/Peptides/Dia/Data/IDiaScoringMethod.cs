/*
 * Combines the precursor score and per-fragment scores, each with a prior-match flag, into one
 * score.
 */
namespace DorleRaLibS.Domains.Peptides.Dia.Data
{
  public interface IDiaScoringMethod
  {
    double CalcScore(double precMatchScore, bool precMatchBefore, float[] fragMatchScores, bool[] fragMatchBefore);
  }
}
