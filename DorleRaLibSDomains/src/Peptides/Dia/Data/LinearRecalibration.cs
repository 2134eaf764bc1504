/*
 * Linear map y = slope·x + intercept. It can be serialized by the .NET formatter or written and
 * read as two raw doubles.
 */
using System;
using System.IO;

namespace DorleRaLibS.Domains.Peptides.Dia.Data {
    [Serializable]
    public class LinearRecalibration {
        private readonly double slope;
        private readonly double intercept;
        public LinearRecalibration(double slope, double intercept) {
            this.slope = slope;
            this.intercept = intercept;
        }
        /// <summary>
        /// Reads slope then intercept, the same order Write uses.
        /// </summary>
        public LinearRecalibration(BinaryReader reader) {
            slope = reader.ReadDouble();
            intercept = reader.ReadDouble();
        }

        public void Write(BinaryWriter writer) {
            writer.Write(slope);
            writer.Write(intercept);
        }

        public double Recalibrate(double val) {
            // For example, slope 1.02 and intercept -0.5 map 50 to 50.5.
            return slope * val + intercept;
        }
    }
}
