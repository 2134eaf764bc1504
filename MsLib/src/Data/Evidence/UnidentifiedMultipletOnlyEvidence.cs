/*
 * Records an unidentified multiplet that produced no MS/MS spectra, along with the gap between its
 * calibrated retention time and a matched time. Its record is the tag 8, the base fields, then
 * TimeDiff. The reading constructor expects the tag to be consumed already.
 */
using System;
using System.IO;

namespace MsLib.Data.Evidence {
	/// <summary>
	/// Represents a multiplet that has not rendered any MS/MS spectra and has not
	/// been identified
	/// </summary>
	public class UnidentifiedMultipletOnlyEvidence : UnidentifiedMultipletEvidence {
		public double TimeDiff { get; }

		public UnidentifiedMultipletOnlyEvidence(BinaryReader reader) : base(reader) {
			TimeDiff = reader.ReadDouble();
		}

		public UnidentifiedMultipletOnlyEvidence(int multipletId, int rawFileIndex, int charge, double calibRt, double matchTime, double retentionTime, double retentionTimeMin, double retentionTimeMax, double[] ratios, int[] shifts, double[] normalizedRatios, double[] intensities, double intensityCorrection, double calibratedMass, double uncalibratedMass, double[] highestPeakMzs, int npoints, int niso, int nscans, double[] massDiffs)
			: base(multipletId, rawFileIndex, charge, calibRt, retentionTime, retentionTimeMin, retentionTimeMax, ratios, shifts, normalizedRatios, intensities, intensityCorrection, calibratedMass, uncalibratedMass, highestPeakMzs, npoints, niso, nscans, massDiffs) {
			// The subtraction is rounded to float: calibRt 10.25 minus matchTime 10.0 gives
			// exactly 0.25, while differences that float cannot represent lose digits.
			TimeDiff = (float) (calibRt - matchTime);
		}

		public override void Write(BinaryWriter writer) {
			writer.Write(8);
			base.Write(writer);
			writer.Write(TimeDiff);
		}

		public override string Type => "UNIDENT-MULTI-ONLY";
	}
}
