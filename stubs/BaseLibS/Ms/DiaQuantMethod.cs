// Stand-in for BaseLibS.Ms.DiaQuantMethod: how DIA precursors are quantified; values equal the parameter indices.
namespace BaseLibS.Ms {
	public enum DiaQuantMethod {
		BestFitPeak, AdvancedPeakSplitter, BestFitDist, BestFitDistOffset, BestFitMaxPeak, BestFitSkewNorm, BestFitSkewNormOffset,
		BestFitSkewNormAPS, TopElutionRange
	}
}
