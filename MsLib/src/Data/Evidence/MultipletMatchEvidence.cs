/*
 * Holds a multiplet that carries a matched identification. It records how far the calibrated
 * retention time and calibrated mass sit from the matched values, along with the matched score,
 * q-value, sequence and per-modification position probabilities. The class is abstract, and its
 * reader constructor fills only the base fields, so each subclass reads and writes the match
 * fields itself.
 */
using System.Collections.Generic;
using System.IO;

using BaseLibS.Mol;
using BaseLibS.Util;

namespace MsLib.Data.Evidence {
    public abstract class MultipletMatchEvidence : MultipletEvidence {
        public PeptideModificationState VarMods { get; set; }

        public double MatchTimeDifference { get; set; }

        public double MatchMassDifference { get; set; }
		
		public double Qvalue { get; set; }
		
		public double MatchedScore { get; set; }

        public string Sequence { get; set; }

        /// <summary>
        /// Keyed by modification id, with one probability per position in each array. It may be
        /// null. It is protected so that subclass readers can rebuild it and subclass writers can
        /// serialize it.
        /// </summary>
        protected Dictionary<ushort, double[]> modProbabilities;

        /// <summary>
        /// Passes null in the base slot where the other multiplet types pass ncIntens, so match
        /// evidence built here carries none.
        /// </summary>
        protected MultipletMatchEvidence(int multipletId, int rawFileIndex, int charge, double calibRt,
               Dictionary<ushort, double[]> modProbabilities, double matchMass, double matchTime,
               PeptideModificationState varMods, double matchedScore, double retentionTime,
               double retentionTimeMin, double retentionTimeMax, double[] ratios, int[] shifts,
               double[] normalizedRatios, double[] intensities, double intensityCorrection,
               double calibratedMass, double uncalibratedMass, double[] highestPeakMzs,
               int npoints, int niso, int nscans, double qvalue, string sequence, double[] massDiffs) :
            base(multipletId, rawFileIndex, charge, calibRt, retentionTime, retentionTimeMin,
                 retentionTimeMax, ratios, shifts, normalizedRatios, intensities,
                 intensityCorrection, calibratedMass, uncalibratedMass, highestPeakMzs,
                 npoints, niso, nscans, null, massDiffs)
        {
            this.modProbabilities = modProbabilities;
            VarMods = varMods;
            // Both differences are observed minus matched. For example, calibRt 30.2 with
            // matchTime 30.0 gives 0.2, and a negative value means this multiplet came earlier.
            MatchTimeDifference = calibRt - matchTime;
            // For example, calibratedMass 1000.50 against matchMass 1000.49 gives 0.01.
            MatchMassDifference = calibratedMass - matchMass;
			MatchedScore = matchedScore;
			Qvalue = qvalue;
            Sequence = sequence;
        }


        /// <summary>
        /// Leaves every match field at its default. A subclass reader must read those fields right
        /// after the base fields, in the order its Write emits them.
        /// </summary>
        protected MultipletMatchEvidence(BinaryReader reader) : base(reader) { }
	    
        /// <summary>
        /// Returns 0 when there are no probabilities or the mod has no entry. Otherwise pos indexes
        /// that mod's array, so a position past its end throws IndexOutOfRangeException.
        /// </summary>
        public double GetPositionalProbability(ushort mod, int pos) {
            if (modProbabilities == null) {
                return 0;
            }
            return !modProbabilities.ContainsKey(mod) ? 0 : modProbabilities[mod][pos];
        }

        public override string GetSequence() { return Sequence; }
	}
}
