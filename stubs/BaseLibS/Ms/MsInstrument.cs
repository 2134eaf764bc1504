// Stand-in for BaseLibS.Ms.MsInstrument: an instrument type with its default processing settings.
using System;

namespace BaseLibS.Ms {
	[Serializable]
	public abstract class MsInstrument {
		public int Index { get; }
		protected MsInstrument(int index) {
			Index = index;
		}
		public abstract string Name { get; }
		public abstract double IntensityThresholdMs1Default { get; }
		public abstract double IntensityThresholdMs2Default { get; }
		public abstract bool UseMs1CentroidsDefault { get; }
		public abstract bool UseMs2CentroidsDefault { get; }
		public abstract int GetMinPeakLengthDefault(MsDataType dataType);
		public abstract int GetDiaMinPeakLengthDefault(MsDataType dataType);
		public abstract float[] SmoothIntensityProfile(float[] origProfile);
		public abstract double DiaTopMsmsIntensityQuantileForQuantDefault { get; }
		public abstract int DiaTopNFragmentsForQuantDefault { get; }
		public abstract double DiaInitialPrecMassTolPpmDefault { get; }
		public abstract double DiaInitialFragMassTolPpmDefault { get; }
		public abstract bool DiaBackgroundSubtractionDefault { get; }
		public abstract double DiaBackgroundSubtractionQuantileDefault { get; }
		public abstract double DiaBackgroundSubtractionFactorDefault { get; }
		public abstract bool DiaLfqWeightedMedianDefault { get; }
		public abstract double DiaMinMsmsIntensityForQuantDefault { get; }
		// Defaults of the instrument's processing parameters; unless an instrument type overrides one, it is the
		// default of the matching group parameter.
		public virtual double PrecursorToleranceFirstSearchDefault => 20;
		public virtual double PrecursorToleranceMainSearchDefault => 4.5;
		public virtual bool PrecursorToleranceUnitPpmDefault => true;
		public virtual bool IndividualPeptideMassTolerancesDefault => true;
		public virtual double GetIsotopeMatchTolDefault(MsDataType dataType) => 2;
		public virtual bool IsotopeMatchTolInPpmDefault => true;
		public virtual double GetCentroidMatchTolDefault(MsDataType dataType) => 7.5;
		public virtual bool CentroidMatchTolInPpmDefault => true;
		public virtual double CentroidHalfWidthDefault => 7.5;
		public virtual bool CentroidHalfWidthInPpmDefault => true;
		public virtual double GetValleyFactorDefault(MsDataType dataType) => 1.4;
		public virtual double GetIsotopeValleyFactorDefault(MsDataType dataType) => 1.4;
		public virtual double IsotopeTimeCorrelationDefault => 0.6;
		public virtual double TheorIsotopeCorrelationDefault => 0.6;
		public virtual bool RecalibrationInPpmDefault => true;
		public virtual bool IntensityDependentCalibrationDefault => true;
		public virtual int GetMaxChargeDefault(MsDataType dataType) => 7;
		public virtual double MinScoreForCalibrationDefault => 70;
		public virtual bool CutPeaksDefault => true;
		public virtual int GapScansDefault => 1;
		public virtual bool GetAdvancedPeakSplittingDefault(MsDataType dataType) => true;
		public virtual bool CheckMassDeficitDefault => true;
		public virtual IntensityDetermination GetIntensityDeterminationDefault(MsDataType dataType) => IntensityDetermination.Sum;
		public virtual CentroidPosition CentroidPosition => CentroidPosition.Center;
		public virtual double DiaCorrThresholdFeatureClusteringDefault => 0;
		public virtual double DiaPrecTolPpmFeatureClusteringDefault => 0;
		public virtual double DiaFragTolPpmFeatureClusteringDefault => 0;
		public virtual int DiaScoreNDefault => 0;
		public virtual double DiaMinScoreDefault => 0;
		public virtual DiaQuantMethod DiaQuantMethodDefault => DiaQuantMethod.BestFitDist;
		public virtual DiaFeatureQuantMethod DiaFeatureQuantMethodDefault => DiaFeatureQuantMethod.AdvancedPeakSplitter;
		public virtual PrecursorFilterType DiaPrecursorFilterTypeDefault => PrecursorFilterType.Multiplexed;
		public virtual int DiaMinFragmentOverlapScoreDefault => 0;
		public virtual double DiaMinPrecursorScoreDefault => 0;
		public virtual double DiaMinProfileCorrelationDefault => 0;
		public virtual bool DiaGlobalMlDefault => false;
		public virtual bool DiaAdaptiveMassAccuracyDefault => false;
		public virtual double DiaMassWindowFactorDefault => 0;
		public virtual double DiaXgBoostBaseScoreDefault => 0;
		public virtual double DiaXgBoostSubSampleDefault => 0;
		public virtual DiaXgBoostLearningObjective DiaXgBoostLearningObjectiveDefault => default;
		public virtual int DiaXgBoostMinChildWeightDefault => 0;
		public virtual int DiaXgBoostMaximumTreeDepthDefault => 0;
		public virtual int DiaXgBoostEstimatorsDefault => 0;
		public virtual double DiaXgBoostGammaDefault => 0;
		public virtual int DiaXgBoostMaxDeltastepDefault => 0;
		public override string ToString() => Name;
	}
}
