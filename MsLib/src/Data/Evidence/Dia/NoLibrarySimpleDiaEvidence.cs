/*
 * A plain DIA match with no library index. It adds no fields and differs from its base only in the
 * tag 16 it writes first and in its Type name.
 */
using System;
using System.IO;

namespace MsLib.Data.Evidence.Dia {
	public class NoLibrarySimpleDiaEvidence : SimpleDiaEvidence {
		public NoLibrarySimpleDiaEvidence(int rawFileIndex, double retentionTime, double libraryRetentionTime, int charge, double quantIntensity, float[] quantIntensities, float precursorIntensity, float summedFragmentIntensity, double pep, double score, double qvalue, double calibratedMass, double uncalibratedMass, bool hasPrecursor, int fragmentOverlap, float intensityCorrelation) : base(rawFileIndex, retentionTime, libraryRetentionTime, charge, quantIntensity, quantIntensities, precursorIntensity, summedFragmentIntensity, pep, score, qvalue, calibratedMass, uncalibratedMass, hasPrecursor, fragmentOverlap, intensityCorrelation) { }

		public NoLibrarySimpleDiaEvidence(BinaryReader reader) : base(reader) { }

		public override void Write(BinaryWriter writer) {
			// The tag comes before the base fields, and the caller must read it before the reading
			// constructor runs.
			writer.Write(16);
			base.Write(writer);
		}

		public override string Type => "NOLIB-DIA";
	}
}
