/*
 * Abstract base for MS1 feature evidence that adds mass, intensity and counting data to the
 * retention-time data kept by AbstractFeatureEvidence, and stores it in a fixed binary layout.
 * Write emits the base fields first, then this class's fields, and the BinaryReader constructor
 * consumes them in that same order, so a field added to one must be added to the other at the same
 * position.
 */
using DorleRaLibS.Base;
using System.IO;

namespace DorleRaLibS.Domains.Metabolites.Data.Evidence {
    public abstract class Ms1FeatureEvidence : AbstractFeatureEvidence {
        public double CalibratedMass { get; }
        public double UncalibratedMass { get; }
        private readonly double intensity;
        public int MultipletId { get; set; }
        public double Resolution { get; }
        private readonly double intensityCorrection;
        public double IntensityCorrection => intensityCorrection;
        public int Npoints { get; set; }
        public int Niso { get; set; }
        public int Nscans { get; set; }

        /// <summary>
        /// Retention data goes to the base in a different order than it arrives: calibRt moves
        /// after retentionTimeMax and charge goes last.
        /// </summary>
        protected Ms1FeatureEvidence(int multipletId, int rawFileIndex, int charge,
            double calibRt, double retentionTime, double retentionTimeMin, double retentionTimeMax, 
            double intensity, double intensityCorrection, double calibratedMass, double uncalibratedMass,
            double resolution, int npoints, int niso, int nscans) : base(rawFileIndex, retentionTime, retentionTimeMin, 
                retentionTimeMax, calibRt, charge) {
            MultipletId = multipletId;
            this.intensity = intensity;
            this.intensityCorrection = intensityCorrection;
            CalibratedMass = calibratedMass;
            UncalibratedMass = uncalibratedMass;
            Resolution = resolution;
            Npoints = npoints;
            Niso = niso;
            Nscans = nscans;
        }

        /// <summary>
        /// Runs after base(reader) has consumed the base fields; the sequence of one Int32, five
        /// Doubles and three Int32 values mirrors Write exactly.
        /// </summary>
        protected Ms1FeatureEvidence(BinaryReader reader) :
            base(reader) {
            MultipletId = reader.ReadInt32();
            intensity = reader.ReadDouble();
            intensityCorrection = reader.ReadDouble();
            CalibratedMass = reader.ReadDouble();
            UncalibratedMass = reader.ReadDouble();
            Resolution = reader.ReadDouble();
            Npoints = reader.ReadInt32();
            Niso = reader.ReadInt32();
            Nscans = reader.ReadInt32();
        }

        /// <summary>
        /// Returns the stored intensity as given; intensityCorrection is kept separately and is not
        /// applied here.
        /// </summary>
        public double GetIntensity() {
            return intensity;
        }

        public override void Write(BinaryWriter writer) {
            base.Write(writer);
            writer.Write(MultipletId);
            writer.Write(intensity);
            writer.Write(intensityCorrection);
            writer.Write(CalibratedMass);
            writer.Write(UncalibratedMass);
            writer.Write(Resolution);
            writer.Write(Npoints);
            writer.Write(Niso);
            writer.Write(Nscans);
        }
    }
}
