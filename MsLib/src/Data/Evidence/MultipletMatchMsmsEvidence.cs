/*
 * Carries a matched multiplet together with reporter results and an msmsIds array. Write emits a
 * type tag, then the base fields, the match values, the modification probabilities, the optional
 * variable modifications, the reporter results and finally the ids. The reader constructor does
 * not read the tag; it starts straight at the base fields and expects the rest in that same
 * sequence. The isPseudo flag is set only by a subclass, and it only switches which tag Write
 * uses.
 */
using System.IO;
using System.Linq;

using BaseLibS.Mol;
using BaseLibS.Util;
using System.Collections.Generic;

using MsLib.Data.Psm;
using System;

namespace MsLib.Data.Evidence {
	public class MultipletMatchMsmsEvidence : MultipletMatchEvidence, IMsmsEvidence {
        /// <summary>
        /// False here. The pseudo subclass sets it, and only Write reads it, to pick the type tag.
        /// </summary>
        protected bool isPseudo;
        public readonly int[] msmsIds;

        /// <summary>
        /// Starts empty on objects built by the field constructor. It is filled by
        /// AddReporterResult or by the reader constructor.
        /// </summary>
        public List<ReporterResult> reporterResults = new List<ReporterResult>();

		public MultipletMatchMsmsEvidence(int multipletId, int rawFileIndex, int charge, double calibRt,
	        Dictionary<ushort, double[]> modProbabilities, double matchMass, double matchTime,
	        PeptideModificationState varMods, double matchedScore, double retentionTime, double retentionTimeMin,
	        double retentionTimeMax, double[] ratios, int[] shifts, double[] normalizedRatios, 
	        double[] intensities, double intensityCorrection, double calibratedMass,
	        double uncalibratedMass, double[] highestPeakMzs, int npoints, int niso, int nscans, double qvalue,
	        string sequence, double[] massDiffs, int[] msmsIds) :
			base(multipletId, rawFileIndex, charge, calibRt, modProbabilities, matchMass, matchTime,
					varMods, matchedScore, retentionTime, retentionTimeMin, retentionTimeMax,
					ratios, shifts, normalizedRatios, intensities, intensityCorrection,
					calibratedMass, uncalibratedMass, highestPeakMzs, npoints, niso, nscans,
					qvalue, sequence, massDiffs) {
            this.msmsIds = msmsIds;
        }

        public MultipletMatchMsmsEvidence(BinaryReader reader) : base(reader) {
            MatchTimeDifference = reader.ReadDouble();
            MatchMassDifference = reader.ReadDouble();
            MatchedScore = reader.ReadDouble();
            Qvalue = reader.ReadDouble();
			Sequence = reader.ReadString();
			// Here nmods counts the keys; it is reused below for the length of each key's array.
			int nmods = reader.ReadInt32();
			// A zero count leaves modProbabilities null, so an empty dictionary that was written
			// out comes back as null. GetPositionalProbability returns 0 in either case.
			if (nmods > 0) {
				modProbabilities = new Dictionary<ushort, double[]>();
				// All keys come first in the stream, followed by one length-prefixed array per key
				// in the same order.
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
			bool hasVarMods = reader.ReadBoolean();
			if (hasVarMods) {
				VarMods = PeptideModificationState.Read(reader);
			}
            // Reporter results are read as a count followed by that many records, matching the
            // count Write emits before them.
            int nresults = reader.ReadInt32();
            for (int i = 0; i < nresults; i++) {
                reporterResults.Add(new ReporterResult(reader));
            }
            msmsIds = FileUtils.ReadInt32Array(reader);
        }

		public override void Write(BinaryWriter writer) {
            // Pseudo instances are tagged MULTIPLET_MATCH_MSMS and all others MULTIPLET_MSMS_REC.
            // The tag precedes the base fields.
            writer.Write(isPseudo ? (int) EvidenceType.MULTIPLET_MATCH_MSMS : (int) EvidenceType.MULTIPLET_MSMS_REC);
			base.Write(writer);
			writer.Write(MatchTimeDifference);
			writer.Write(MatchMassDifference);
			writer.Write(MatchedScore);
			writer.Write(Qvalue);
			// A null Sequence is written as an empty string, so it reads back as "" rather than
			// null.
			writer.Write(Sequence ?? "");
			if (modProbabilities == null) {
				writer.Write(0);
			} else {
				// The keys are taken as one snapshot so the rows below follow the order in which
				// the keys were written. The reader pairs keys and rows by that position.
				var keys = modProbabilities.Keys.ToArray();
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
			// A bool flag precedes VarMods so that a null state round-trips as null.
			var hasVarMods = VarMods != null;
			writer.Write(hasVarMods);
			if (hasVarMods) {
				VarMods.Write(writer);
			}
            writer.Write(reporterResults.Count);

            foreach (ReporterResult result in reporterResults) {
                result.Write(writer);
            }
            // The ids go last; the pseudo subclass appends its reporter intensities after them.
            FileUtils.Write(msmsIds, writer);
        }

        public override string Type => "MULTI-MATCH-MSMS";

        public void AddReporterResult(ReporterResult rr) { 
            reporterResults.Add(rr); 
        }

        /// <summary>
        /// Returns a new array, so callers cannot change the stored list through it.
        /// </summary>
        public ReporterResult[] GetReporterResults() { 
            return reporterResults.ToArray(); }
    }
}
