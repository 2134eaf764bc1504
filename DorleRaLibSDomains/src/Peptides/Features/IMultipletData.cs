/*
 * Groups a multiplet with its index and per-cluster data, covariant in its cluster and peak types
 * like IIsotopeClusterData.
 */
using DorleRaLibS.Data;

namespace DorleRaLibS.Domains.Peptides.Features
{
  public interface IMultipletData<out TCluster, out TPeak> where TCluster : IsotopeCluster
    where TPeak : GenericPeak
  {
    int MultpletIndex { get; }
    Multiplet Multiplet { get; }
    IIsotopeClusterData<TCluster, TPeak>[] IsotopeClusterDatas { get; }
  }
}
