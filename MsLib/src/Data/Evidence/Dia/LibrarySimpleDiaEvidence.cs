/*
 * Adds a library entry index to a plain DIA match and writes the tag 14 before its serialised
 * record, so a reader can tell it apart from the other evidence kinds.
 */
using BaseLibS.Num;
using BaseLibS.Util;
using MsLib.Data.Psm;
using System;
using System.IO;

namespace MsLib.Data.Evidence.Dia {
	public class LibrarySimpleDiaEvidence : SimpleDiaEvidence, ILibraryDiaEvidence {

		public int LibraryIndex { get; set; }

		public LibrarySimpleDiaEvidence(int rawFileIndex, double retentionTime, double libraryRetentionTime, int charge, double quantIntensity, float[] quantIntensities, float precursorIntensity, float summedFragmentIntensity, double pep, double score, double qvalue, int libraryIndex, double calibratedMass, double uncalibratedMass, bool hasPrecursor, int fragmentOverlap, float intensityCorrelation) : base(rawFileIndex, retentionTime, libraryRetentionTime, charge, quantIntensity, quantIntensities, precursorIntensity, summedFragmentIntensity, pep, score, qvalue, calibratedMass, uncalibratedMass, hasPrecursor, fragmentOverlap, intensityCorrelation) {
			LibraryIndex = libraryIndex;
		}

		public LibrarySimpleDiaEvidence(BinaryReader reader) : base(reader) {
			LibraryIndex = reader.ReadInt32();
		}

		public override void Write(BinaryWriter writer) {
			// The reading constructor does not read this tag, so whatever dispatches on it must
			// consume it before calling that constructor.
			writer.Write(14);
			base.Write(writer);
			// Written after all base fields, which is where the reading constructor reads it.
			writer.Write(LibraryIndex);
		}

		public override string Type => "LIB-DIA";
	}

}
