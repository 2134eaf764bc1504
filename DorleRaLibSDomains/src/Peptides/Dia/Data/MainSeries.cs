/*
 * Names the fragment ion series A, B and Y.
 */
namespace DorleRaLibS.Domains.Peptides.Dia.Data
{
  public enum MainSeries { A, B, Y };
}
