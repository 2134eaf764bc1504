/*
 * Marks an ion-mobility multiplet that has MS/MS hits, writes the tag 11 before its serialised
 * record, and gathers reporter results from two sources. Its fields all come from
 * TimsMultipletEvidence. The constructors only forward their arguments, and Write adds nothing but
 * the leading tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace MsLib.Data.Evidence {
	public class TimsMultipletMsmsEvidence : TimsMultipletEvidence, IMsmsEvidence {
		public TimsMultipletMsmsEvidence(BinaryReader reader) : base(reader) { }
		public TimsMultipletMsmsEvidence(int multipletId, int rawFileIndex, int charge, double calibRt, double retentionTime, double retentionTimeMin, double retentionTimeMax, double[] ratios, int[] shifts, double[] normalizedRatios, double[] intensities, double intensityCorrection, double calibratedMass, double uncalibratedMass, double[] highestPeakMzs, int npoints, int niso, int nscans, double[] ncIntens, double imsInd, double imsIndDip, double imsIndMin, double imsIndMax, double k0Inv, double k0InvMin, double k0InvMax, double ccs, double ccsMin, double ccsMax, double calibratedK0Inv, double[] profileK0Inv, double[] profileCalibratedK0Inv, double[] profileIntensities, int[] profileIndices, double[] massDiffs, double calibratedCcs) : base(multipletId, rawFileIndex, charge, calibRt, retentionTime, retentionTimeMin, retentionTimeMax, ratios, shifts, normalizedRatios, intensities, intensityCorrection, calibratedMass, uncalibratedMass, highestPeakMzs, npoints, niso, nscans, ncIntens, imsInd, imsIndDip, imsIndMin, imsIndMax, k0Inv, k0InvMin, k0InvMax, ccs, ccsMin, ccsMax, calibratedK0Inv, profileK0Inv, profileCalibratedK0Inv, profileIntensities, profileIndices, massDiffs, calibratedCcs) { }

		public override void Write(BinaryWriter writer) {
			writer.Write(11);
			base.Write(writer);
		}

		public override string Type => "TIMS-MULTI-MSMS";

		/// <summary>
		/// Builds a new array on each call. It first takes the results of every MS/MS hit that has
		/// isobaric labels, in hit order, then each value in AddtlReporterResults. Hits without
		/// labels add nothing, and when neither source has anything the array is empty.
		/// </summary>
		public ReporterResult[] GetReporterResults() {
			var rr = new List<ReporterResult>();
			foreach (var msms in MsmsHits) {
				if (msms.HasIsobaricLabels()) {
					rr.AddRange(msms.GetReporterResults());
				}
			}
			foreach (var r in AddtlReporterResults.Values) {
				rr.Add(r);
			}
			return rr.ToArray();
		}
	}
}
