/*
 * Base for multiplets that have no identification. It stores nothing itself and leaves
 * serialisation to MultipletEvidence.
 */
using BaseLibS.Util;
using System.IO;

namespace MsLib.Data.Evidence {
	/// <summary>
	/// Represents a multiplet that has not been identified.
	/// </summary>
	public abstract class UnidentifiedMultipletEvidence : MultipletEvidence {
		protected UnidentifiedMultipletEvidence(BinaryReader reader) : base(reader) { }

		/// <summary>
		/// Forwards every argument except one: null goes in the slot before massDiffs, so every
		/// unidentified multiplet has that base value as null.
		/// </summary>
		protected UnidentifiedMultipletEvidence(int multipletId, int rawFileIndex, int charge, double calibRt, double retentionTime, double retentionTimeMin, double retentionTimeMax, double[] ratios, int[] shifts, double[] normalizedRatios, double[] intensities, double intensityCorrection, double calibratedMass, double uncalibratedMass, double[] highestPeakMzs, int npoints, int niso, int nscans, double[] massDiffs) : base(multipletId, rawFileIndex, charge, calibRt, retentionTime, retentionTimeMin, retentionTimeMax, ratios, shifts, normalizedRatios, intensities, intensityCorrection, calibratedMass, uncalibratedMass, highestPeakMzs, npoints, niso, nscans, null, massDiffs) { }
	}
}
