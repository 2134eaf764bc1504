// Stand-in for BaseLibS.Ms.CentroidPosition: how the centre of a profile peak is estimated (EN: from the apex neighbourhood, Wt: intensity-weighted mean).
namespace BaseLibS.Ms {
	public enum CentroidPosition { Off, IsolationScan, EN, Wt }
}
