// Stand-in for BaseLibS.Ms.CentroidPosition: how the centre of a profile peak is estimated (Center: Gaussian fit around the apex,
// Weight: intensity-weighted mean); the first three values equal the "Centroid Position" parameter indices.
namespace BaseLibS.Ms {
	public enum CentroidPosition { Center, Weight, Mode, IsolationScan }
}
