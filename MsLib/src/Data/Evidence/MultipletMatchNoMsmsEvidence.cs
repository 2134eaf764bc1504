/*
 * Serializes matched multiplets that carry no reporter results or id list. The layout is the
 * MULTIPLET_MATCH tag, then the base fields, the match time and mass differences, score, q-value,
 * sequence, modification probabilities and optional variable modifications. That matches the MS/MS
 * variant up to the same point, but nothing follows. The reader constructor starts at the base
 * fields and mirrors Write field by field.
 */
using System.IO;
using System.Linq;

using BaseLibS.Mol;
using BaseLibS.Util;
using System.Collections.Generic;

using MsLib.Data.Psm;

namespace MsLib.Data.Evidence {
    public class MultipletMatchNoMsmsEvidence : MultipletMatchEvidence {
        public MultipletMatchNoMsmsEvidence(int multipletId, int rawFileIndex, int charge, double calibRt,
                Dictionary<ushort, double[]> modProbabilities,
                double matchMass, double matchTime, PeptideModificationState varMods,
                double matchedScore, double retentionTime, double retentionTimeMin,
                double retentionTimeMax, double[] ratios, int[] shifts, double[] normalizedRatios,
                double[] intensities, double intensityCorrection, double calibratedMass,
                double uncalibratedMass, double[] highestPeakMzs, int npoints, int niso, int nscans,
                double qvalue, string sequence, double[] massDiffs) :
            base(multipletId, rawFileIndex, charge, calibRt, modProbabilities, matchMass, matchTime,
                  varMods, matchedScore, retentionTime, retentionTimeMin, retentionTimeMax,
                  ratios, shifts, normalizedRatios, intensities, intensityCorrection,
                  calibratedMass, uncalibratedMass, highestPeakMzs, npoints, niso, nscans,
                  qvalue, sequence, massDiffs) { }


        public override void Write(BinaryWriter writer) {
            // This tag is fixed. The pseudo subclass does not override Write, so it is tagged the
            // same way.
            writer.Write((int)EvidenceType.MULTIPLET_MATCH);
            base.Write(writer);
            writer.Write(MatchTimeDifference);
			writer.Write(MatchMassDifference);
			writer.Write(MatchedScore);
			writer.Write(Qvalue);
			// A null Sequence becomes an empty string on disk.
			writer.Write(Sequence ?? "");
			if (modProbabilities == null) {
				writer.Write(0);
			} else {
				// The keys go out before any probability row. The rows then follow in this same
				// key order, so the reader can pair them by position.
				ushort[] keys = modProbabilities.Keys.ToArray();
				writer.Write(keys.Length);
				foreach (ushort mod in keys) {
					writer.Write(mod);
				}
				var probs = from key in keys select modProbabilities[key];
				foreach (double[] row in probs) {
					writer.Write(row.Length);
					foreach (double val in row) {
						writer.Write(val);
					}
				}
			}
			var hasVarMods = VarMods != null;
			writer.Write(hasVarMods);
			if (hasVarMods) {
				VarMods.Write(writer);
			}
		}

        public MultipletMatchNoMsmsEvidence(BinaryReader reader) : base(reader) {
            MatchTimeDifference = reader.ReadDouble();
            MatchMassDifference = reader.ReadDouble();
            MatchedScore = reader.ReadDouble();
            Qvalue = reader.ReadDouble();
			Sequence = reader.ReadString();
			// A zero count leaves modProbabilities null, and that includes an empty dictionary
			// written earlier.
			int nmods = reader.ReadInt32();
			if (nmods > 0) {
				modProbabilities = new Dictionary<ushort, double[]>();
				ushort[] keys = new ushort[nmods];
				for (int i = 0; i < keys.Length; i++) {
					keys[i] = reader.ReadUInt16();
				}
				foreach (ushort key in keys) {
					nmods = reader.ReadInt32();
					double[] arr = new double[nmods];
					for (int i = 0; i < arr.Length; i++) {
						arr[i] = reader.ReadDouble();
					}
					modProbabilities.Add(key, arr);
				}
			}
			// VarMods stays null when this flag is false.
			bool hasVarMods = reader.ReadBoolean();
			if (hasVarMods) {
				VarMods = PeptideModificationState.Read(reader);
			}
		}

        public override string Type => "MULTI-MATCH";
    }
}
