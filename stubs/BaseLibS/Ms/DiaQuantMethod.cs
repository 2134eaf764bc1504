// Stand-in for BaseLibS.Ms.DiaQuantMethod: how DIA precursors are quantified; the first nine values equal the parameter indices,
// the last five fit several intensities per precursor at once.
namespace BaseLibS.Ms {
	public enum DiaQuantMethod {
		BestFitPeak, AdvancedPeakSplitter, BestFitDist, BestFitDistOffset, BestFitMaxPeak, BestFitSkewNorm, BestFitSkewNormOffset,
		BestFitSkewNormAPS, TopElutionRange, Nnls, Mnnls, SuperMnnls, Dynamic, Tmp
	}
}
