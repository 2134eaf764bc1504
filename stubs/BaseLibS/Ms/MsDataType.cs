// Stand-in for BaseLibS.Ms.MsDataType: whether spectra come from raw data, from raw data of no particular vendor, from a peak list, or from Thermo raw files.
namespace BaseLibS.Ms {
	public enum MsDataType { Raw, Generic, PeakList, Thermo }
}
