/*
 * Returns a recalibrated m/z from an m/z, an index, an intensity and a mobility index.
 */
namespace DorleRaLibS.Domains.Peptides.Dia.Data
{
  public interface IDiaMzRecalibrationData
  {
    double Recalibrate(double mz, int reIndex, double intensity, int ionMobIndex);
  }
}
