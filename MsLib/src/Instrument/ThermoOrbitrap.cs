/*
 * Supplies the Orbitrap defaults of the instrument settings as constant overrides. These are zero
 * intensity thresholds, profile rather than centroid data for MS1 and MS2, an unsmoothed intensity
 * profile, and fixed values for DIA tolerances and quantification.
 */
using System;
using BaseLibS.Ms;

namespace MsLib.Instrument {
    /// <summary>Thermo Orbitrap and FT instruments: profile data, no intensity thresholds.</summary>
    [Serializable]
    public class ThermoOrbitrap : MsInstrument {
        /// <summary>
        /// index is the instrument's position in the instrument list; it is passed on to the base
        /// class.
        /// </summary>
        public ThermoOrbitrap(int index) : base(index) {
        }
        public override string Name => "Orbitrap";
        public override double IntensityThresholdMs1Default => 0;
        public override double IntensityThresholdMs2Default => 0;
        public override bool UseMs1CentroidsDefault => false;
        public override bool UseMs2CentroidsDefault => false;
        /// <summary>
        /// The dataType argument does not affect the result: the minimum peak length is 2 for every
        /// data type, in both the DDA and DIA variants.
        /// </summary>
        public override int GetMinPeakLengthDefault(MsDataType dataType) => 2;
        public override int GetDiaMinPeakLengthDefault(MsDataType dataType) => 2;
        /// <summary>Orbitrap elution profiles are used as measured.</summary>
        public override float[] SmoothIntensityProfile(float[] origProfile) => origProfile;
        public override double DiaTopMsmsIntensityQuantileForQuantDefault => 0.85;
        public override int DiaTopNFragmentsForQuantDefault => 10;
        public override double DiaInitialPrecMassTolPpmDefault => 10;
        public override double DiaInitialFragMassTolPpmDefault => 20;
        public override bool DiaBackgroundSubtractionDefault => false;
        public override double DiaBackgroundSubtractionQuantileDefault => 0.5;
        public override double DiaBackgroundSubtractionFactorDefault => 4;
        public override bool DiaLfqWeightedMedianDefault => true;
        public override double DiaMinMsmsIntensityForQuantDefault => 0;
    }
}
