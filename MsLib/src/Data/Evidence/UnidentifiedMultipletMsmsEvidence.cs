/*
 * Records an unidentified multiplet that produced MS/MS spectra, along with the gap between its
 * calibrated retention time and a matched time, and a growing list of reporter results. Write
 * emits the tag 7, the base record, TimeDiff, a count, then each reporter result. The reading
 * constructor reads them back in that order after the tag.
 */
using MsLib.Data.Psm;
using System;
using System.Collections.Generic;
using System.IO;

namespace MsLib.Data.Evidence {
	/// <summary>
	/// Represents a multiplet that has rendered one or more MS/MS spectra, but was not
	/// identified.
	/// </summary>
	public class UnidentifiedMultipletMsmsEvidence : UnidentifiedMultipletEvidence, IMsmsEvidence {
		public double TimeDiff { get; }

		/// <summary>
		/// Empty after the value constructor; AddReporterResult appends to it.
		/// </summary>
		public List<ReporterResult> reporterResults = new List<ReporterResult>();

		public UnidentifiedMultipletMsmsEvidence(BinaryReader reader) : base(reader) {
			TimeDiff = reader.ReadDouble();

			var rrCnt = reader.ReadInt32();
			for (int i = 0; i < rrCnt; i++) {
				reporterResults.Add(new ReporterResult(reader));
			}
		}
		public UnidentifiedMultipletMsmsEvidence(int multipletId, int rawFileIndex, int charge, double calibRt, double matchTime, double retentionTime, double retentionTimeMin, double retentionTimeMax, double[] ratios, int[] shifts, double[] normalizedRatios, double[] intensities, double intensityCorrection, double calibratedMass, double uncalibratedMass, double[] highestPeakMzs, int npoints, int niso, int nscans, double[] massDiffs)
			: base(multipletId, rawFileIndex, charge, calibRt, retentionTime, retentionTimeMin, retentionTimeMax, ratios, shifts, normalizedRatios, intensities, intensityCorrection, calibratedMass, uncalibratedMass, highestPeakMzs, npoints, niso, nscans, massDiffs) {
			// The difference is rounded to float before being stored as a double. For example,
			// calibRt 42.7 and matchTime 42.5 give about 0.2, to float precision. matchTime is
			// used only here.
			TimeDiff = (float) (calibRt - matchTime);
		}

		public override void Write(BinaryWriter writer) {
			writer.Write(7);
			base.Write(writer);
			writer.Write(TimeDiff);

			writer.Write(reporterResults.Count);
			foreach (var rr in reporterResults) {
				rr.Write(writer);
			}
		}

		public override string Type => "UNIDENT-MULTI-MSMS";

		public void AddReporterResult(ReporterResult rr) {
			reporterResults.Add(rr);
		}

		public ReporterResult[] GetReporterResults() {
			// Returns a copy, so later additions do not appear in an array already handed out.
			return reporterResults.ToArray();
		}

	}
}
