// Stand-in for BaseLibS.Ms.MsDataType: whether spectra come from raw data, from raw data of no particular vendor, or from a peak list.
namespace BaseLibS.Ms {
	public enum MsDataType { Raw, Generic, PeakList }
}
