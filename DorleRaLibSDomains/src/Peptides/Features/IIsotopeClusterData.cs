/*
 * Pairs an isotope cluster with its peaks; the out type parameters make the interface covariant.
 */
using DorleRaLibS.Data;

namespace DorleRaLibS.Domains.Peptides.Features
{
  public interface IIsotopeClusterData<out TCluster, out TPeak> where TCluster : IsotopeCluster
    where TPeak : GenericPeak
  {
    TCluster IsotopeCluster { get; }
    TPeak[] Peaks { get; }
  }
}
