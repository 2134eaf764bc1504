/*
 * Evidence with MS/MS hits but no multiplet fields. It gets a fixed retention time window, reports
 * no mass, and gathers reporter results only from hits with isobaric labels.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace MsLib.Data.Evidence {
	public class PeakMsmsEvidence : AbstractEvidence, IMsmsEvidence {
        protected bool isPseudo;

		public PeakMsmsEvidence(BinaryReader reader) : base(reader) { }

		/// <summary>
		/// The window spans retentionTime ±0.5, so 42.0 gives a range of 41.5 to 42.5.
		/// </summary>
		public PeakMsmsEvidence(int fileIndex, int charge, double retentionTime,
			double calibratedRetentionTime) : 
            base(fileIndex, retentionTime, retentionTime - 0.5, retentionTime + 0.5, calibratedRetentionTime, charge) { }

		public override void Write(BinaryWriter writer) {
            // Pseudo instances get PSEUDO_PEAK_MSMS and others PEAK_MSMS_REC.
            writer.Write(isPseudo ? (int) EvidenceType.PSEUDO_PEAK_MSMS : (int) EvidenceType.PEAK_MSMS_REC);
			base.Write(writer);
		}
		
		/// <summary>
		/// Always NaN, whatever the base would otherwise report.
		/// </summary>
		public override double CalibratedMass => double.NaN;
		
		public override string Type => "MSMS";

        /// <summary>
        /// When no hit has isobaric labels, the result is an empty array.
        /// </summary>
        public ReporterResult[] GetReporterResults() {
            List<ReporterResult> rs = new List<ReporterResult>();
            foreach (var pgd in MsmsHits) {
                if (pgd.HasIsobaricLabels()) {
                    rs.AddRange(pgd.GetReporterResults());
                }
            }

            return rs.ToArray();
        }
    }
}
