/*
 * Supplies the Agilent Q-TOF settings for a QtofInstrument as fixed defaults: intensity
 * thresholds, centroid use, minimum peak lengths per data type, profile smoothing and DIA
 * quantification values. Each member returns a constant, and the only state is the index passed to
 * the base constructor, so the values can be read in any order.
 */
using System;
using BaseLibS.Ms;
using BaseLibS.Num;

namespace MsLib.Instrument {
	[Serializable]
	public class AgilentQtof : QtofInstrument {
		public AgilentQtof(int index) : base(index) {
		}

		public override string Name => "Agilent Q-TOF";
		public override double IntensityThresholdMs1Default => 0;
		public override double IntensityThresholdMs2Default => 0;
        public override bool UseMs1CentroidsDefault => true;
        public override bool UseMs2CentroidsDefault => true;

		/// <summary>
		/// Raw gives 2 and PeakList gives 5. Any other value from 0 up to, but not including,
		/// PeakList also gives 2. Negative values or values above PeakList throw.
		/// </summary>
		public override int GetDiaMinPeakLengthDefault(MsDataType dataType) {
			switch (dataType) {
		    case MsDataType.Raw:
				return 2;

            case MsDataType.PeakList:
                return 5;

			default:
				if (dataType >= 0 && dataType < MsDataType.PeakList) {
					return 2;
				}
				throw new Exception("Never get here.");
			}
        }


        /// <summary>
        /// This uses the same branching as the DIA variant, but returns 3 instead of 2 for Raw and
        /// for the values below PeakList.
        /// </summary>
        public override int GetMinPeakLengthDefault(MsDataType dataType) {
	        switch (dataType) {
		        case MsDataType.Raw:
			        return 3;
		        case MsDataType.PeakList:
			        return 5;
		        default:
			        if (dataType >= 0 && dataType < MsDataType.PeakList) {
				        return 3;
			        }
			        throw new Exception("Never get here.");
	        }
        }

        public override float[] SmoothIntensityProfile(float[] origProfile) {
			return ArrayUtils.SmoothMean(origProfile, 1);
		}
		public override double DiaTopMsmsIntensityQuantileForQuantDefault => 0.85;
		public override int DiaTopNFragmentsForQuantDefault => 10;
		public override double DiaInitialPrecMassTolPpmDefault => 20;
		public override double DiaInitialFragMassTolPpmDefault => 20;
		public override bool DiaBackgroundSubtractionDefault => false;
		public override double DiaBackgroundSubtractionQuantileDefault => 0.5;
		public override double DiaBackgroundSubtractionFactorDefault => 4;
		public override bool DiaLfqWeightedMedianDefault => true;
		public override double DiaMinMsmsIntensityForQuantDefault => 0;
	}
}
