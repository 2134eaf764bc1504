using System;
using System.IO;
using BaseLibS.Util;
using MsLib.Util;

namespace DorleRaLibS.Data {
    /// <summary>
    /// Peaks of one species at one charge, one peak per isotope: Members holds the peak indices in
    /// ascending m/z, so member j is isotope j + IsotopePatternStart of the pattern.
    /// </summary>
    public class IsotopeCluster : IDisposable {
        public int[] Members { get; set; }
        public int Charge { get; set; }
        public double Intensity { get; set; }
        public int IsotopePatternStart { get; set; }
        public double IsotopeCorrelation { get; set; }
        public int MultipletIndex { get; set; } = -1;
        public double RetentionTime { get; set; }
        public double RetentionTimeMin { get; set; }
        public double RetentionTimeMax { get; set; }
        public double RetentionTimeFwhm { get; set; }
        /// <summary>Standard error of the cluster's mass estimate, in Da.</summary>
        public double MassError { get; set; }

        public IsotopeCluster(int[] members, int charge) {
            Members = members;
            Charge = charge;
        }

        /// <summary>Reads the fields in the order Write writes them.</summary>
        public IsotopeCluster(BinaryReader reader) {
            Members = FileUtils.ReadInt32Array(reader);
            Charge = reader.ReadInt32();
            Intensity = reader.ReadDouble();
            IsotopePatternStart = reader.ReadInt32();
            IsotopeCorrelation = reader.ReadDouble();
            MultipletIndex = reader.ReadInt32();
            RetentionTime = reader.ReadDouble();
            RetentionTimeMin = reader.ReadDouble();
            RetentionTimeMax = reader.ReadDouble();
            RetentionTimeFwhm = reader.ReadDouble();
            MassError = reader.ReadDouble();
        }

        public virtual void Write(BinaryWriter writer) {
            FileUtils.Write(Members, writer);
            writer.Write(Charge);
            writer.Write(Intensity);
            writer.Write(IsotopePatternStart);
            writer.Write(IsotopeCorrelation);
            writer.Write(MultipletIndex);
            writer.Write(RetentionTime);
            writer.Write(RetentionTimeMin);
            writer.Write(RetentionTimeMax);
            writer.Write(RetentionTimeFwhm);
            writer.Write(MassError);
        }

        public int Count => Members.Length;

        public double RetentionTimeLength => RetentionTimeMax - RetentionTimeMin;

        /// <summary>
        /// The mass error scaled by the normalization fitted on charge pairs; the normalization is
        /// looked up at the error in ppm of the given mass.
        /// </summary>
        public double GetMassError(AutocorrFitfunc normalization, double mass) {
            return normalization == null ? MassError : MassError * normalization.Interpolate(MassError / mass * 1e6);
        }

        /// <summary>
        /// The members at the isotope positions that carry at least a tenth of the highest peak of
        /// the averagine pattern of the given mass: the main part of the envelope.
        /// </summary>
        public int[] GetStandardMembers(double approxMass) {
            double[] pattern = MolUtil.GetAverageIsotopePattern(approxMass, true)[1];
            double max = pattern.Length > 0 ? ArrayMax(pattern) : 0;
            var result = new System.Collections.Generic.List<int>();
            for (int j = 0; j < Members.Length; j++) {
                int iso = j + IsotopePatternStart;
                if (iso >= 0 && iso < pattern.Length && pattern[iso] >= 0.1 * max) {
                    result.Add(Members[j]);
                }
            }
            return result.Count > 0 ? result.ToArray() : Members;
        }

        private static double ArrayMax(double[] x) {
            double m = double.MinValue;
            foreach (double d in x) {
                m = Math.Max(m, d);
            }
            return m;
        }

        public virtual void Dispose() {
            Members = null;
        }
    }
}
