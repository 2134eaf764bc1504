/*
 * Adds a library entry index to a DIA match that carries ion mobility values, and writes the tag
 * 15 before its serialised record.
 */
using System;
using System.IO;

namespace MsLib.Data.Evidence.Dia {
	public class LibraryTimsDiaEvidence : TimsDiaEvidence, ILibraryDiaEvidence {

		public int LibraryIndex { get; set; }

		public LibraryTimsDiaEvidence(int rawFileIndex, double retentionTime, double libraryRetentionTime, double k0Inv, double libraryK0Inv, int charge, double quantIntensity, float[] quantIntensities, float precursorIntensity, float summedFragmentIntensity, double pep, double score, double qvalue, int libraryIndex, double calibratedMass, double uncalibratedMass, bool hasPrecursor, int fragmentOverlap, float intensityCorrelation) : base(rawFileIndex, retentionTime, libraryRetentionTime, k0Inv, libraryK0Inv, charge, quantIntensity, quantIntensities, precursorIntensity, summedFragmentIntensity, pep, score, qvalue, calibratedMass, uncalibratedMass, hasPrecursor, fragmentOverlap, intensityCorrelation) {
			LibraryIndex = libraryIndex;
		}

		public LibraryTimsDiaEvidence(BinaryReader reader) : base(reader) {
			LibraryIndex = reader.ReadInt32();
		}

		public override void Write(BinaryWriter writer) {
			// The dispatching reader consumes this tag; the reading constructor does not.
			writer.Write(15);
			base.Write(writer);
			// Comes after K0Inv and LibraryK0Inv, which TimsDiaEvidence writes after the shared
			// DIA fields; the reading constructor expects this order.
			writer.Write(LibraryIndex);
		}

		public override string Type => "LIB-TIMS-DIA";
	}
}
