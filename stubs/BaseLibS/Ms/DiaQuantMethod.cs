// Stand-in for BaseLibS.Ms.DiaQuantMethod: how DIA precursors are quantified; the first nine values equal the parameter indices,
// the last five fit several intensities per precursor at once.
namespace BaseLibS.Ms {
	public enum DiaQuantMethod {
		BestFitPeak, AdvancedPeakSplitter, BestFitDist, BestFitDistOffset, BestFitMaxPeak, BestFitSkewNorm, BestFitSkewNormOffset,
		BestFitSkewNormAPS, TopElutionRange, Nnls, Mnnls, SuperMnnls, Dynamic, Tmp,
		// The DIA library match's names for the nine parameter choices ("Precursor", "Top fragments", ... "Mixed, LFQ split, imputation").
		Ms1Area = BestFitPeak, SummedMs2IntensitiesTopNMatched = AdvancedPeakSplitter, SummedMs2Intensities = BestFitDist,
		Ms2Intensities3 = BestFitDistOffset, Ms2Intensities4 = BestFitMaxPeak, Ms2Intensities3imputed = BestFitSkewNorm,
		Ms1AreaMs2Intensities = BestFitSkewNormOffset, Ms1AreaMs2Intensities3 = BestFitSkewNormAPS, Ms1AreaMs2Intensities4 = TopElutionRange
	}
}
