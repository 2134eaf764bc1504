/*
 * Pairs an array of uncalibrated values with an array of calibrated values; the constructor stores
 * both references as given, without copying.
 */
namespace DorleRaLibS.Domains.Peptides.Matching {
    public class AlignmentResult {
        public readonly double[] uncalibratedValues;
        public readonly double[] calibratedValues;

        public AlignmentResult(double[] uncalibratedValues, double[] calibratedValues) {
            this.uncalibratedValues = uncalibratedValues;
            this.calibratedValues = calibratedValues;
        }
    }
}
