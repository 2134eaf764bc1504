/*
 * Names the neutral loss on a fragment: none, water, or ammonia.
 */
namespace DorleRaLibS.Domains.Peptides.Dia.Data
{
  public enum NeutralLossType { None, H2O, NH3 }
}
