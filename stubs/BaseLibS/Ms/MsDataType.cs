// Stand-in for BaseLibS.Ms.MsDataType: whether spectra come from raw data or from a peak list.
namespace BaseLibS.Ms {
	public enum MsDataType { Raw, PeakList }
}
