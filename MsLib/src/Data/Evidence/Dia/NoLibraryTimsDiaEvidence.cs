/*
 * A DIA match with ion mobility values but no library index. It adds no fields, writes only the
 * tag 17 ahead of the base record, and reports its own Type name.
 */
using System;
using System.IO;

namespace MsLib.Data.Evidence.Dia {
	public class NoLibraryTimsDiaEvidence : TimsDiaEvidence {
		public NoLibraryTimsDiaEvidence(int rawFileIndex, double retentionTime, double libraryRetentionTime, double k0Inv, double libraryK0Inv, int charge, double quantIntensity, float[] quantIntensities, float precursorIntensity, float summedFragmentIntensity, double pep, double score, double qvalue, double calibratedMass, double uncalibratedMass, bool hasPrecursor, int fragmentOverlap, float intensityCorrelation) : base(rawFileIndex, retentionTime, libraryRetentionTime, k0Inv, libraryK0Inv, charge, quantIntensity, quantIntensities, precursorIntensity, summedFragmentIntensity, pep, score, qvalue, calibratedMass, uncalibratedMass, hasPrecursor, fragmentOverlap, intensityCorrelation) { }

		public NoLibraryTimsDiaEvidence(BinaryReader reader) : base(reader) { }

		public override void Write(BinaryWriter writer) {
			// Separates this record from the library variant tagged 15, whose layout has an extra
			// trailing index.
			writer.Write(17);
			base.Write(writer);
		}

		public override string Type => "NOLIB-TIMS-DIA";
	}
}
