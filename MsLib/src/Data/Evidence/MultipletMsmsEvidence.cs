/*
 * A multiplet with MS/MS hits whose Write adds only a type tag before the base fields.
 * GetReporterResults gathers reporter results from the hits and from an additional set.
 */
using System.IO;
using System.Collections.Generic;
using MsLib.Data.Psm;

namespace MsLib.Data.Evidence {
	public class MultipletMsmsEvidence : MultipletEvidence, IMsmsEvidence {
        /// <summary>
        /// Set only by the pseudo subclass; it selects the tag in Write.
        /// </summary>
        protected bool isPseudo;

        public MultipletMsmsEvidence(BinaryReader reader) : base(reader) { }

		public MultipletMsmsEvidence(int multipletId, int rawFileIndex, int charge, double calibRt,
                double retentionTime, double retentionTimeMin, double retentionTimeMax, double[] ratios,
                int[] shifts, double[] normalizedRatios, double[] intensities,
                double intensityCorrection, double calibratedMass, double uncalibratedMass,
                double[] highestPeakMzs, int npoints, int niso, int nscans, double[] ncIntens,
                double[] massDiffs) : base(multipletId, rawFileIndex, charge, calibRt, retentionTime,
                        retentionTimeMin, retentionTimeMax, ratios, shifts, normalizedRatios, intensities,
                        intensityCorrection, calibratedMass, uncalibratedMass, highestPeakMzs, npoints,
                        niso, nscans, ncIntens, massDiffs) { }

		public override void Write(BinaryWriter writer) {
            // Pseudo instances get MULTIPLET_SEC_PSM and others MULTIPLET. The reader constructor
            // reads no tag, only the base fields.
            writer.Write(isPseudo ? (int) EvidenceType.MULTIPLET_SEC_PSM : (int) EvidenceType.MULTIPLET);
			base.Write(writer);
        }

        public override string Type => "MULTI-MSMS";

        /// <summary>
        /// Results from hits with isobaric labels come first, in hit order, followed by every entry
        /// of AddtlReporterResults. Hits without isobaric labels contribute nothing.
        /// </summary>
        public ReporterResult[] GetReporterResults()
        {
            var rs = new List<ReporterResult>();
            foreach (MsmsHit pgd in MsmsHits)
            {
                if (pgd.HasIsobaricLabels())
                {
                    rs.AddRange(pgd.GetReporterResults());
                }
            }

            foreach (ReporterResult result in AddtlReporterResults.Values)
            {
                rs.Add(result);
            }
            return rs.ToArray();
        }
    }
}
