using System.IO;

namespace DorleRaLibS.Data {
    /// <summary>
    /// Only the centroid m/z and measured intensity of each point of a peak, as the mass estimates
    /// need them.
    /// </summary>
    public class SlimPeak2 {
        private readonly double[] mz;
        private readonly float[] intensities;

        public SlimPeak2(Peak peak) {
            mz = (double[]) peak.MzCentroid.Clone();
            intensities = (float[]) peak.OrigIntensityProfile.Clone();
        }

        /// <summary>
        /// Reads the layout Write gives: a count, then an (m/z, intensity) pair per point.
        /// </summary>
        public SlimPeak2(BinaryReader reader) {
            int n = reader.ReadInt32();
            mz = new double[n];
            intensities = new float[n];
            for (int i = 0; i < n; i++) {
                mz[i] = reader.ReadDouble();
                intensities[i] = reader.ReadSingle();
            }
        }

        public int Count => mz.Length;

        public double GetMz(int i) {
            return mz[i];
        }

        public double GetIntensity(int i) {
            return intensities[i];
        }

        public void Write(BinaryWriter writer) {
            writer.Write(mz.Length);
            for (int i = 0; i < mz.Length; i++) {
                writer.Write(mz[i]);
                writer.Write(intensities[i]);
            }
        }
    }
}
