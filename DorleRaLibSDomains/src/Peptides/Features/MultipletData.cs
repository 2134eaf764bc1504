/*
 * Read-only bundle of a multiplet, its index and the data of its isotope clusters, exposed through
 * IMultipletData; the constructor sets every value once and stores the array by reference.
 */
using DorleRaLibS.Data;

namespace DorleRaLibS.Domains.Peptides.Features {
    public class MultipletData<TCluster, TPeak> : IMultipletData<TCluster, TPeak> 
        where TCluster : IsotopeCluster
        where TPeak : GenericPeak {
        public MultipletData(int multpletIndex, Multiplet multiplet,
            IIsotopeClusterData<TCluster, TPeak>[] isotopeClusterDatas) {
            Multiplet = multiplet;
            IsotopeClusterDatas = isotopeClusterDatas;
            MultpletIndex = multpletIndex;
        }

        public int MultpletIndex { get; }
        public Multiplet Multiplet { get; }
        public IIsotopeClusterData<TCluster, TPeak>[] IsotopeClusterDatas { get; }
    }
}
