// Stand-in for BaseLibS.Ms.DiaFeatureQuantMethod: how DIA features are quantified; values equal the parameter indices.
namespace BaseLibS.Ms {
	public enum DiaFeatureQuantMethod {
		HillFit, Average, AdvancedPeakSplitter,
		// The DIA library match's names for the three parameter choices ("Scan", "Apex", "Sum").
		Local = HillFit, Apex = Average, Sum = AdvancedPeakSplitter
	}
}
