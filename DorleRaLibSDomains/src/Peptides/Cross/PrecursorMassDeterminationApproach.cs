/*
 * Lists ways to determine the precursor mass: by delta mass, by intensity, both, or none.
 */
namespace DorleRaLibS.Domains.Peptides.Cross
{
  public enum PrecursorMassDeterminationApproach { DeltaMassBased, IntensityBased, Both, None };
}
