/*
 * Holds the data shared by every DIA match and writes it to a binary stream: quantitative
 * intensities, precursor and summed fragment intensities, pep, score, q-value, library retention
 * time, fragment hits and masses. One constructor takes every value directly. The other rebuilds
 * an instance by reading fields in exactly the order Write emits them, so the two must always
 * change together. Subclasses write a type tag before these fields and add their own fields after
 * them.
 */
using BaseLibS.Num;
using BaseLibS.Util;
using MsLib.Data.Psm;
using System;
using System.Collections.Generic;
using System.IO;

namespace MsLib.Data.Evidence.Dia {
	public abstract class DiaEvidence : AbstractEvidence, ILfqEvidence {
		/// <summary>
		/// Empty after the value constructor; only the reading constructor or callers using this
		/// public list fill it.
		/// </summary>
		public List<DiaFragmentHit> fragments = new List<DiaFragmentHit>();

		public float precursorIntensity, summedFragmentIntensity, quantIntensity;
		public float[] quantIntensities;

		public double pep, score, qvalue;
		public double libraryRetentionTime;

		private readonly double calibratedMass, uncalibratedMass;

		public readonly bool hasPrecursor;
		public readonly int fragmentOverlap;
		public readonly float intensityCorrelation;

		protected DiaEvidence(int rawFileIndex, double retentionTime, double libraryRetentionTime, int charge,
			double quantIntensity, float[] quantIntensities, float precursorIntensity,
			float summedFragmentIntensity, double pep, double score, double qvalue,
			double calibratedMass, double uncalibratedMass, bool hasPrecursor, int fragmentOverlap, float intensityCorrelation
			) : base(rawFileIndex, retentionTime, double.NaN, double.NaN, double.NaN, charge) {
			// The intensity arrives as a double but is kept as a float, so any precision beyond
			// float is lost, and Write emits the float.
			this.quantIntensity = (float) quantIntensity;
			this.quantIntensities = quantIntensities;
			this.precursorIntensity = precursorIntensity;
			this.summedFragmentIntensity = summedFragmentIntensity;
			this.pep = pep;
			this.score = score;
			this.qvalue = qvalue;
			this.libraryRetentionTime = libraryRetentionTime;
			this.calibratedMass = calibratedMass;
			this.uncalibratedMass = uncalibratedMass;
			this.hasPrecursor = hasPrecursor;
			this.fragmentOverlap = fragmentOverlap;
			this.intensityCorrelation = intensityCorrelation;
		}

		protected DiaEvidence(BinaryReader reader) : base(reader) {
			quantIntensity = reader.ReadSingle();
			quantIntensities = FileUtils.ReadFloatArray(reader);
			precursorIntensity = reader.ReadSingle();
			summedFragmentIntensity = reader.ReadSingle();
			pep = reader.ReadDouble();
			score = reader.ReadDouble();
			qvalue = reader.ReadDouble();
			libraryRetentionTime = reader.ReadDouble();
			// Write puts this count before the fragments, and each DiaFragmentHit reads its own
			// bytes, so any change to the fragment layout shifts every field read after it.
			var fCnt = reader.ReadInt32();
			for (int i = 0; i < fCnt; i++)
				fragments.Add(new DiaFragmentHit(reader));
			calibratedMass = reader.ReadDouble();
			uncalibratedMass = reader.ReadDouble();
			hasPrecursor = reader.ReadBoolean();
			fragmentOverlap = reader.ReadInt32();
			intensityCorrelation = reader.ReadSingle();
		}

		public override void Write(BinaryWriter writer) {
			base.Write(writer);
			writer.Write(quantIntensity);
			FileUtils.Write(quantIntensities, writer);
			writer.Write(precursorIntensity);
			writer.Write(summedFragmentIntensity);
			writer.Write(pep);
			writer.Write(score);
			writer.Write(qvalue);
			writer.Write(libraryRetentionTime);
			writer.Write(fragments.Count);
			foreach (var f in fragments)
				f.Write(writer);
			writer.Write(calibratedMass);
			writer.Write(uncalibratedMass);
			writer.Write(hasPrecursor);
			writer.Write(fragmentOverlap);
			writer.Write(intensityCorrelation);
		}

		public override double GetPep() {
			return pep;
		}

		public override double GetScore() {
			return score;
		}

		/// <summary>
		/// Always 1 for every DIA match.
		/// </summary>
		public double IntensityCorrection => 1;

		public double GetIntensitySum() {
			return quantIntensity;
		}

		public double GetIntensity(int which) {
			// Only one channel exists here: any which above 0 gets 0, and 0 or below gets
			// quantIntensity.
			if (which > 0) return 0;
			return quantIntensity;
		}

		public float[] GetMultIntensitySum() {
			return quantIntensities;
		}

		public float[] GetMultIntensity(int which) {
			// Follows the same single-channel rule as GetIntensity, but a higher channel yields
			// null, so callers must check for it.
			if (which > 0) return null;
			return quantIntensities;
		}

		public double LibraryRt => libraryRetentionTime;

		public override double CalibratedMass => calibratedMass;
		public double UncalibratedMass => uncalibratedMass;
	}
}
