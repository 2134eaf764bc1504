/*
 * Marks DIA matches without ion mobility values. It adds no fields, so its serialised layout is
 * exactly that of DiaEvidence.
 */
using BaseLibS.Num;
using BaseLibS.Util;
using MsLib.Data.Psm;
using System.IO;

namespace MsLib.Data.Evidence.Dia {
	public abstract class SimpleDiaEvidence : DiaEvidence {
		protected SimpleDiaEvidence(int rawFileIndex, double retentionTime, double libraryRetentionTime, int charge, double quantIntensity, float[] quantIntensities, float precursorIntensity, float summedFragmentIntensity, double pep, double score, double qvalue, double calibratedMass, double uncalibratedMass, bool hasPrecursor, int fragmentOverlap, float intensityCorrelation) : base(rawFileIndex, retentionTime, libraryRetentionTime, charge, quantIntensity, quantIntensities, precursorIntensity, summedFragmentIntensity, pep, score, qvalue, calibratedMass, uncalibratedMass, hasPrecursor, fragmentOverlap, intensityCorrelation) { }
		protected SimpleDiaEvidence(BinaryReader reader) : base(reader) { }

		/// <summary>
		/// Writes no tag and no fields of its own; concrete subclasses write their tag before
		/// calling this.
		/// </summary>
		public override void Write(BinaryWriter writer) {
			base.Write(writer);
		}
	}
}
