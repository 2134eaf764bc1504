/*
 * Concrete MS1 evidence for a feature without MS/MS that adds TimeDiff, the gap between calibRt
 * and a match time, and writes a leading 0 before its binary data.
 */
using System.IO;
namespace DorleRaLibS.Domains.Metabolites.Data.Evidence {
    public class Ms1FeatureNoMsmsEvidence : Ms1FeatureEvidence {
        public double TimeDiff { get; }

        public Ms1FeatureNoMsmsEvidence(BinaryReader reader) : base(reader) {
            TimeDiff = reader.ReadDouble();
        }

        public Ms1FeatureNoMsmsEvidence(int multipletId, int rawFileIndex, int charge,
            double calibRt, double matchTime, double retentionTime, double retentionTimeMin, double retentionTimeMax,
            double intensity, double intensityCorrection, double calibratedMass, double uncalibratedMass,
            double resolution, int npoints, int niso, int nscans) : base(multipletId, rawFileIndex, charge, calibRt, 
                retentionTime, retentionTimeMin, retentionTimeMax, intensity, intensityCorrection, calibratedMass, 
                uncalibratedMass, resolution, npoints, niso, nscans) {
            // Rounded through float before being stored as a double; e.g. calibRt 12.5 and
            // matchTime 12.2 give about 0.3 at float precision, and matchTime itself is not kept.
            TimeDiff = (float)(calibRt - matchTime);
        }

        public override void Write(BinaryWriter writer) {
            // The BinaryReader constructor does not read this 0 and starts at the base fields, so
            // code reading the stream must consume it before calling that constructor.
            writer.Write(0);
            base.Write(writer);
            writer.Write(TimeDiff);
        }

        public override string Type => "MS1-NOMSMS";
    }
}
