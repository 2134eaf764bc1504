/*
 * Keeps just the scan indices and smoothed intensities of a peak, with the intensities scaled to
 * unit Euclidean length when built from a Peak, and reads or writes them as a count followed by
 * interleaved pairs of float intensity and int scan index.
 */
using System;
using System.IO;
using BaseLibS.Util;

namespace DorleRaLibS.Data {
    // a class to store only the profile information of a peak, without additional properties
    public class SlimPeak1: IDisposable {
        public int[] ScanIndices { get; private set; }
        public float[] SmoothIntensities { get; private set; }

        public SlimPeak1(Peak peak) {
            ScanIndices = peak.ScanIndices;
            SmoothIntensities = peak.SmoothIntensities;
            // Sums squares in double; for example, intensities 3 and 4 give a norm of 5 and become
            // 0.6 and 0.8, while an all-zero profile gives a norm of 0 and NaN entries.
            double cum = 0;
            foreach (float f in SmoothIntensities) {
                double dif = f;
                cum += (dif * dif);
            }
            cum = Math.Sqrt(cum);
            for (int i = 0; i < SmoothIntensities.Length; i++) {
                SmoothIntensities[i] = (float)(SmoothIntensities[i] / cum);
            }
        }

        public SlimPeak1(BinaryReader reader) {
            int n = reader.ReadInt32();
            SmoothIntensities = new float[n];
            ScanIndices = new int[n];
            for (int i = 0; i < n; i++) {
                SmoothIntensities[i] = reader.ReadSingle();
                ScanIndices[i] = reader.ReadInt32();
            }
        }

        /// <summary>
        /// Both accessors assume at least one point; an empty peak throws here.
        /// </summary>
        public int LastIndex => ScanIndices[ScanIndices.Length - 1];

        public int FirstIndex => ScanIndices[0];

        public void Dispose() {
            ScanIndices = null;
            SmoothIntensities = null;
        }

        public void Write(BinaryWriter writer) {
            writer.Write(SmoothIntensities.Length);
            for (int i = 0; i < SmoothIntensities.Length; i++) {
                writer.Write(SmoothIntensities[i]);
                writer.Write(ScanIndices[i]);
            }
        }
    }
}
