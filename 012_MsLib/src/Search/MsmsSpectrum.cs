using System.IO;
using System.Linq;
using BaseLibS.Util;

namespace MsLib.Search {
    /// <summary>
    /// A prepared MS/MS peak list (masses, intensities, charges; -1 for unknown charge) with the
    /// analyzer and fragmentation it was measured with. Spectra merged from deisotoping keep the
    /// original peaks as a second list with a mapping from original to merged peak.
    /// </summary>
    public class MsmsSpectrum {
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

        /// <summary>Sorts the peaks by mass, keeping each intensity and charge with its mass.</summary>
        public void SortMasses() {
            int[] order = System.Linq.Enumerable.Range(0, masses.Length).OrderBy(i => masses[i]).ToArray();
            masses = order.Select(i => masses[i]).ToArray();
            intensities = order.Select(i => intensities[i]).ToArray();
            charges = order.Select(i => charges[i]).ToArray();
        }
    }
}
