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
		public override string ToString() => Name;
	}
}
