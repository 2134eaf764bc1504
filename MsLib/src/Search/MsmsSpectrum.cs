using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Util;

namespace MsLib.Search {
    /// <summary>
    /// A prepared MS/MS peak list (masses, intensities, charges; -1 for unknown charge) with the
    /// analyzer and fragmentation it was measured with. Spectra merged from deisotoping keep the
    /// original peaks as a second list with a mapping from original to merged peak.
    /// </summary>
    public class MsmsSpectrum : IDisposable {
        public double[] masses;
        public float[] intensities;
        public int[] charges;
        public double[] masses2;
        public float[] intensities2;
        public int[] charges2;
        public int[] clusterMapping;
        public string massAnalyzer;
        public string fragType;

        public MsmsSpectrum(double[] masses, float[] intensities, int[] charges, string massAnalyzer, string fragType)
            : this(masses, intensities, charges, null, null, null, null, massAnalyzer, fragType) { }

        public MsmsSpectrum(double[] masses, float[] intensities, int[] charges, double[] masses2, float[] intensities2,
            int[] charges2, int[] clusterMapping, string massAnalyzer, string fragType) {
            this.masses = masses;
            this.intensities = intensities;
            this.charges = charges;
            this.masses2 = masses2;
            this.intensities2 = intensities2;
            this.charges2 = charges2;
            this.clusterMapping = clusterMapping;
            this.massAnalyzer = massAnalyzer;
            this.fragType = fragType;
        }

        public MsmsSpectrum(BinaryReader reader) {
            masses = FileUtils.ReadDoubleArray(reader);
            intensities = FileUtils.ReadFloatArray(reader);
            charges = FileUtils.ReadInt32Array(reader);
            if (reader.ReadBoolean()) {
                masses2 = FileUtils.ReadDoubleArray(reader);
                intensities2 = FileUtils.ReadFloatArray(reader);
                charges2 = FileUtils.ReadInt32Array(reader);
                clusterMapping = FileUtils.ReadInt32Array(reader);
            }
            massAnalyzer = reader.ReadString();
            fragType = reader.ReadString();
        }

        public void Write(BinaryWriter writer) {
            FileUtils.Write(masses, writer);
            FileUtils.Write(intensities, writer);
            FileUtils.Write(charges, writer);
            writer.Write(masses2 != null);
            if (masses2 != null) {
                FileUtils.Write(masses2, writer);
                FileUtils.Write(intensities2, writer);
                FileUtils.Write(charges2, writer);
                FileUtils.Write(clusterMapping, writer);
            }
            writer.Write(massAnalyzer ?? "");
            writer.Write(fragType ?? "");
        }

        public int Count => masses.Length;

        public double GetMass(int index) {
            return masses[index];
        }

        public float GetIntensity(int index) {
            return intensities[index];
        }

        /// <summary>Releases the peak arrays once a caller has written the spectrum out.</summary>
        public void Dispose() {
            masses = null;
            intensities = null;
            charges = null;
            masses2 = null;
            intensities2 = null;
            charges2 = null;
            clusterMapping = null;
        }

        /// <summary>Sorts the peaks by mass, keeping each intensity and charge with its mass.</summary>
        public void SortMasses() {
            int[] order = System.Linq.Enumerable.Range(0, masses.Length).OrderBy(i => masses[i]).ToArray();
            masses = order.Select(i => masses[i]).ToArray();
            intensities = order.Select(i => intensities[i]).ToArray();
            charges = order.Select(i => charges[i]).ToArray();
        }

        /// <summary>Removes the peaks with an intensity below the threshold.</summary>
        public void RemoveBelow(double threshold) {
            Keep(Enumerable.Range(0, masses.Length).Where(i => intensities[i] >= threshold).ToArray());
        }

        /// <summary>
        /// A copy keeping, in each mass window of the given width (counted from 0), the topx most
        /// intense peaks.
        /// </summary>
        public MsmsSpectrum TopX(int topx, double interval) {
            int[] keep = Enumerable.Range(0, masses.Length).GroupBy(i => Math.Floor(masses[i] / interval))
                .SelectMany(g => g.OrderByDescending(i => intensities[i]).Take(topx)).OrderBy(i => i).ToArray();
            MsmsSpectrum copy = Copy();
            copy.Keep(keep);
            return copy;
        }

        /// <summary>The index of the peak closest to the mass if it lies within the tolerance (Da), else -1.</summary>
        public int GetMatchInd(double mass, double tolerance) {
            int best = -1;
            for (int i = 0; i < masses.Length; i++) {
                if (Math.Abs(masses[i] - mass) <= tolerance && (best < 0 || Math.Abs(masses[i] - mass) < Math.Abs(masses[best] - mass))) {
                    best = i;
                }
            }
            return best;
        }

        /// <summary>A copy without the peaks at the given indices.</summary>
        public MsmsSpectrum RemoveAt(ICollection<int> indices) {
            MsmsSpectrum copy = Copy();
            copy.Keep(Enumerable.Range(0, masses.Length).Where(i => !indices.Contains(i)).ToArray());
            return copy;
        }

        private MsmsSpectrum Copy() {
            return new MsmsSpectrum(masses, intensities, charges, masses2, intensities2, charges2, clusterMapping, massAnalyzer, fragType);
        }

        /// <summary>
        /// Keeps the peaks at the given ascending indices. The original peaks stay; those merged into
        /// a removed peak map to -1, the others to the new position of their peak.
        /// </summary>
        private void Keep(int[] keep) {
            if (clusterMapping != null) {
                var newIndex = Enumerable.Repeat(-1, masses.Length).ToArray();
                for (int j = 0; j < keep.Length; j++) {
                    newIndex[keep[j]] = j;
                }
                clusterMapping = clusterMapping.Select(m => m >= 0 && m < newIndex.Length ? newIndex[m] : -1).ToArray();
            }
            masses = keep.Select(i => masses[i]).ToArray();
            intensities = keep.Select(i => intensities[i]).ToArray();
            charges = keep.Select(i => charges[i]).ToArray();
        }
    }
}
