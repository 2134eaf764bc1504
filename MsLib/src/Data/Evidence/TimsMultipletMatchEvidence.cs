/*
 * An ion mobility multiplet with a matched identification. It stores the calibrated minus matched
 * differences in retention time, mass and K0Inv, plus the matched score, q-value and sequence.
 * Write emits the TIMS_MULTIPLET_MATCH tag, then the base ion mobility layout, then these six
 * values. The reader constructor starts at the base fields and reads the six in the same order. It
 * shares no fields with MultipletMatchEvidence, so it has no modification probabilities or
 * variable modifications.
 */
using System.IO;

namespace MsLib.Data.Evidence {
    public class TimsMultipletMatchEvidence : TimsMultipletEvidence
    {
        /// <summary>
        /// Like the other match differences here, this is set as observed minus matched.
        /// </summary>
        public double MatchTimeDifference { get; set; }

        public double MatchMassDifference { get; set; }

        public double MatchIonMobilityDifference { get; set; }

        public double Qvalue { get; set; }

        public double MatchedScore { get; set; }

        public string Sequence { get; set; }

        public TimsMultipletMatchEvidence(int multipletId, int rawFileIndex, int charge, double calibRt,
               double retentionTime, double retentionTimeMin, double retentionTimeMax, double[] ratios,
               int[] shifts, double[] normalizedRatios, double[] intensities, double intensityCorrection,
               double calibratedMass, double uncalibratedMass, double[] highestPeakMzs, int npoints,
               int niso, int nscans, double[] ncIntens, double imsInd, double imsIndDip, double imsIndMin, 
               double imsIndMax, double k0Inv, double k0InvMin, double k0InvMax, double ccs, double ccsMin,
               double ccsMax, double calibratedK0Inv, double matchK0, double matchMass, double matchTime,
               double matchedScore, double qvalue, string sequence, double[] profileK0Inv, double[] profileCalibratedK0Inv,
               double[] profileIntensities, int[] profileIndices, double[] massDiffs, double calibratedCcs) :
            base(multipletId, rawFileIndex, charge, calibRt, retentionTime, retentionTimeMin, retentionTimeMax, ratios, 
                    shifts, normalizedRatios, intensities, intensityCorrection, calibratedMass, uncalibratedMass, highestPeakMzs, 
                    npoints, niso, nscans, ncIntens, imsInd, imsIndDip, imsIndMin, imsIndMax, k0Inv, k0InvMin, k0InvMax, ccs, 
                    ccsMin, ccsMax, calibratedK0Inv, profileK0Inv, profileCalibratedK0Inv, profileIntensities, profileIndices, 
                    massDiffs, calibratedCcs) {
            // For example, calibratedK0Inv 1.05 with matchK0 1.03 gives 0.02, and a positive value
            // means this multiplet's value is above the matched one.
            MatchIonMobilityDifference = calibratedK0Inv - matchK0;
            MatchTimeDifference = calibRt - matchTime;
            MatchMassDifference = calibratedMass - matchMass;
            MatchedScore = matchedScore;
            Qvalue = qvalue;
            Sequence = sequence;
        }

        /// <summary>
        /// Reads the match values in Write order, which differs from the constructor's assignment
        /// order: the ion mobility difference comes third.
        /// </summary>
        public TimsMultipletMatchEvidence(BinaryReader reader) : base(reader) {
            MatchTimeDifference = reader.ReadDouble();
            MatchMassDifference = reader.ReadDouble();
            MatchIonMobilityDifference = reader.ReadDouble();
            MatchedScore = reader.ReadDouble();
            Qvalue = reader.ReadDouble();
            Sequence = reader.ReadString();
        }

        public override void Write(BinaryWriter writer)
        {
            writer.Write((int) EvidenceType.TIMS_MULTIPLET_MATCH);
            base.Write(writer);
            writer.Write(MatchTimeDifference);
            writer.Write(MatchMassDifference);
            writer.Write(MatchIonMobilityDifference);
            writer.Write(MatchedScore);
            writer.Write(Qvalue);
            // Sequence is the last value in the stream, after the base profile block and the five
            // doubles above.
            writer.Write(Sequence);
        }

        public override string Type => "TIMS-MULTI-MATCH";
    }
}
