// Stand-in for BaseLibS.Ms.LfqNormType: how label-free intensities are normalized between samples.
namespace BaseLibS.Ms {
	public enum LfqNormType { None, Classic, Cluster, ClusterAuto, Median }
}
