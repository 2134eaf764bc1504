/*
 * Read-only pairing of one isotope cluster with its peaks, exposed through IIsotopeClusterData;
 * the peaks array is stored by reference.
 */
using DorleRaLibS.Data;

namespace DorleRaLibS.Domains.Peptides.Features {
    public class IsotopeClusterData<TCluster, TPeak> : IIsotopeClusterData<TCluster, TPeak> 
        where TCluster : IsotopeCluster
        where TPeak : GenericPeak {
        public IsotopeClusterData(TCluster isotopeCluster, TPeak[] peaks) {
            IsotopeCluster = isotopeCluster;
            Peaks = peaks;
        }

        public TCluster IsotopeCluster { get; }
        public TPeak[] Peaks { get; }
    }
}
