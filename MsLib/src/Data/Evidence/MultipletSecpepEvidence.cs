/*
 * A multiplet kind that adds no fields of its own. It differs from its base only by writing the
 * MULTIPLET_SEC_PEPTIDE tag before the base fields and by reporting the type MULTI-SECPEP.
 */
using System.IO;

namespace MsLib.Data.Evidence {
    public class MultipletSecpepEvidence : MultipletEvidence {
		/// <summary>
		/// Reads only the base fields; the tag emitted by Write is not read here.
		/// </summary>
		public MultipletSecpepEvidence(BinaryReader reader) : base(reader) { }
		
		public MultipletSecpepEvidence(int multipletId, int rawFileIndex, int charge, double calibRt, 
				double retentionTime, double retentionTimeMin, double retentionTimeMax, double[] ratios,
				int[] shifts, double[] normalizedRatios, double[] intensities,
				double intensityCorrection, double calibratedMass, double uncalibratedMass,
				double[] highestPeakMzs, int npoints, int niso, int nscans, double[] ncIntens,
				double[] massDiffs) : base(multipletId, rawFileIndex, charge, calibRt, retentionTime,
						retentionTimeMin, retentionTimeMax, ratios, shifts, normalizedRatios, intensities,
						intensityCorrection, calibratedMass, uncalibratedMass, highestPeakMzs, npoints,
						niso, nscans, ncIntens, massDiffs) { }

		public override void Write(BinaryWriter writer) {
			writer.Write((int) EvidenceType.MULTIPLET_SEC_PEPTIDE);
			base.Write(writer);
        }

        public override string Type => "MULTI-SECPEP";
	}
}
