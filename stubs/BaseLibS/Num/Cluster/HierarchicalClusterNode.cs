// Stand-in for BaseLibS.Num.Cluster.HierarchicalClusterNode: one merge step of a cluster tree.
namespace BaseLibS.Num.Cluster
{
    public enum HierarchicalClusterLinkage
    {
        Average,
        Maximum,
        Single
    }

    /// <summary>Children are leaf (item) indices when non-negative and earlier nodes when negative,
    /// -1 standing for node 0.</summary>
    public class HierarchicalClusterNode
    {
        public int left;
        public int right;
        public double distance;
    }
}
