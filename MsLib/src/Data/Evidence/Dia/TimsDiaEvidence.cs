/*
 * Extends the DIA match with measured and library K0Inv values, which come after every shared DIA
 * field both when writing and when reading.
 */
using BaseLibS.Num;
using BaseLibS.Util;
using MsLib.Data.Psm;
using System.IO;

namespace MsLib.Data.Evidence.Dia {
	public abstract class TimsDiaEvidence : DiaEvidence {
		/// <summary>
		/// Can be set after construction; Write emits whatever the property holds when it runs.
		/// </summary>
		public double K0Inv { get; set; }
		public double LibraryK0Inv { get; set; }
		protected TimsDiaEvidence(int rawFileIndex, double retentionTime, double libraryRetentionTime, double k0Inv, double libraryK0Inv, int charge, double quantIntensity, float[] quantIntensities, float precursorIntensity, float summedFragmentIntensity, double pep, double score, double qvalue, double calibratedMass, double uncalibratedMass, bool hasPrecursor, int fragmentOverlap, float intensityCorrelation) : base(rawFileIndex, retentionTime, libraryRetentionTime, charge, quantIntensity, quantIntensities, precursorIntensity, summedFragmentIntensity, pep, score, qvalue, calibratedMass, uncalibratedMass, hasPrecursor, fragmentOverlap, intensityCorrelation) {
			K0Inv = k0Inv;
			LibraryK0Inv = libraryK0Inv;
		}

		protected TimsDiaEvidence(BinaryReader reader) : base(reader) {
			// Read in the same order Write emits them: K0Inv first, then LibraryK0Inv, each as an
			// eight-byte double.
			K0Inv = reader.ReadDouble();
			LibraryK0Inv = reader.ReadDouble();
		}

		public override void Write(BinaryWriter writer) {
			base.Write(writer);
			writer.Write(K0Inv);
			writer.Write(LibraryK0Inv);
		}
	}
}
