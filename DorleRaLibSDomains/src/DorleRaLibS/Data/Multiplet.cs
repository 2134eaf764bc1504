using System;
using System.IO;
using BaseLibS.Util;

namespace DorleRaLibS.Data {
    /// <summary>
    /// The isotope clusters of one peptide in its label states (one cluster for label-free data):
    /// per label state the cluster index (-1 where the state was not seen), the isotope pattern
    /// start, the mass shift from the lightest state and the intensity. Ratios hold one value per
    /// pair of states (i, j), i &gt; j, at i(i-1)/2 + j: H/L at (1, 0) for doublets, M/L, H/L and
    /// H/M for triplets.
    /// </summary>
    public class Multiplet : IDisposable {
        /// <summary>NaN while no mass is set; Mass throws then, MassUnchecked gives it as it is.</summary>
        private double mass = double.NaN;

        public int[] IsotopeClusterIndices { get; set; }
        public int[] IsotopePatternStarts { get; set; }
        public double[] MassDiffs { get; set; }
        public double[] Intensities { get; set; }
        public int[] Shifts { get; set; }
        public double[] Ratios { get; set; }
        public double[] NormalizedRatios { get; set; }
        public int[] AaCounts { get; set; }
        public double IntensityCorrection { get; set; } = 1;
        public double UncalibratedMass { get; set; }
        public double[] HighestPeakMzs { get; set; }
        public int Npoints { get; set; }
        public int Niso { get; set; }
        public int Nscans { get; set; }
        public double RetentionTime { get; set; }
        public double RetentionTimeMin { get; set; }
        public double RetentionTimeMax { get; set; }
        public double RetentionTimeFwhm { get; set; }
        /// <summary>Standard error of the mass estimate, in Da.</summary>
        public double MassError { get; set; }
        public double TheorIsotopeCorr { get; set; }
        public double[][] IsotopePatterns { get; set; }
        public double[][] Profiles { get; set; }

        /// <summary>A multiplet of one label state made of the isotope cluster with the given index.</summary>
        public Multiplet(int isotopeClusterIndex) : this(new[] {isotopeClusterIndex}, new int[1], new double[1]) { }

        public Multiplet(int[] isotopeClusterIndices, int[] isotopePatternStarts, double[] massDiffs) {
            int n = isotopeClusterIndices.Length;
            IsotopeClusterIndices = isotopeClusterIndices;
            IsotopePatternStarts = isotopePatternStarts;
            MassDiffs = massDiffs;
            Intensities = new double[n];
            Shifts = new int[n];
            AaCounts = new int[0];
            Ratios = FilledNaN(n * (n - 1) / 2);
            NormalizedRatios = FilledNaN(n * (n - 1) / 2);
            HighestPeakMzs = new double[n];
            IsotopePatterns = new double[0][];
            Profiles = new double[0][];
        }

        /// <summary>Reads the fields in the order Write writes them.</summary>
        public Multiplet(BinaryReader reader) {
            IsotopeClusterIndices = FileUtils.ReadInt32Array(reader);
            IsotopePatternStarts = FileUtils.ReadInt32Array(reader);
            MassDiffs = FileUtils.ReadDoubleArray(reader);
            Intensities = FileUtils.ReadDoubleArray(reader);
            Shifts = FileUtils.ReadInt32Array(reader);
            Ratios = FileUtils.ReadDoubleArray(reader);
            NormalizedRatios = FileUtils.ReadDoubleArray(reader);
            AaCounts = FileUtils.ReadInt32Array(reader);
            IntensityCorrection = reader.ReadDouble();
            mass = reader.ReadDouble();
            UncalibratedMass = reader.ReadDouble();
            HighestPeakMzs = FileUtils.ReadDoubleArray(reader);
            Npoints = reader.ReadInt32();
            Niso = reader.ReadInt32();
            Nscans = reader.ReadInt32();
            RetentionTime = reader.ReadDouble();
            RetentionTimeMin = reader.ReadDouble();
            RetentionTimeMax = reader.ReadDouble();
            RetentionTimeFwhm = reader.ReadDouble();
            MassError = reader.ReadDouble();
            TheorIsotopeCorr = reader.ReadDouble();
            IsotopePatterns = FileUtils.Read2DDoubleArray(reader);
            Profiles = FileUtils.Read2DDoubleArray(reader);
        }

        public void Write(BinaryWriter writer) {
            FileUtils.Write(IsotopeClusterIndices, writer);
            FileUtils.Write(IsotopePatternStarts, writer);
            FileUtils.Write(MassDiffs, writer);
            FileUtils.Write(Intensities, writer);
            FileUtils.Write(Shifts, writer);
            FileUtils.Write(Ratios, writer);
            FileUtils.Write(NormalizedRatios, writer);
            FileUtils.Write(AaCounts, writer);
            writer.Write(IntensityCorrection);
            writer.Write(mass);
            writer.Write(UncalibratedMass);
            FileUtils.Write(HighestPeakMzs, writer);
            writer.Write(Npoints);
            writer.Write(Niso);
            writer.Write(Nscans);
            writer.Write(RetentionTime);
            writer.Write(RetentionTimeMin);
            writer.Write(RetentionTimeMax);
            writer.Write(RetentionTimeFwhm);
            writer.Write(MassError);
            writer.Write(TheorIsotopeCorr);
            FileUtils.Write(IsotopePatterns ?? new double[0][], writer);
            FileUtils.Write(Profiles ?? new double[0][], writer);
        }

        private static double[] FilledNaN(int n) {
            var x = new double[n];
            for (int i = 0; i < n; i++) {
                x[i] = double.NaN;
            }
            return x;
        }

        public double Mass {
            get {
                if (double.IsNaN(mass)) {
                    throw new Exception("Mass is not set.");
                }
                return mass;
            }
        }

        public double MassUnchecked => mass;

        public void SetMass(double value) {
            mass = value;
        }

        public int Multiplicity => IsotopeClusterIndices.Length;

        public double RetentionTimeLength => RetentionTimeMax - RetentionTimeMin;

        private static int RatioIndex(int i, int j) {
            return i * (i - 1) / 2 + j;
        }

        /// <summary>The ratio of state i to state j (i &gt; j); NaN when it was not quantified.</summary>
        public double GetRatio(int i, int j) {
            int k = RatioIndex(i, j);
            return Ratios == null || k >= Ratios.Length ? double.NaN : Ratios[k];
        }

        public double GetNormalizedRatio(int i, int j) {
            int k = RatioIndex(i, j);
            return NormalizedRatios == null || k >= NormalizedRatios.Length ? double.NaN : NormalizedRatios[k];
        }

        public void SetRatio(int i, int j, double ratio) {
            Ratios[RatioIndex(i, j)] = ratio;
        }

        public void SetNormalizedRatio(int i, int j, double ratio) {
            NormalizedRatios[RatioIndex(i, j)] = ratio;
        }

        /// <summary>The mass error scaled by the normalization looked up at the error in Da.</summary>
        public double GetMassError(AutocorrFitfunc normalization) {
            return normalization == null ? MassError : MassError * normalization.Interpolate(MassError);
        }

        /// <summary>The mass error scaled by the normalization looked up at the error in ppm of mass.</summary>
        public double GetMassError(AutocorrFitfunc normalization, double mass1) {
            return normalization == null ? MassError : MassError * normalization.Interpolate(MassError / mass1 * 1e6);
        }

        public void Dispose() {
            IsotopeClusterIndices = null;
            IsotopePatternStarts = null;
            MassDiffs = null;
            Intensities = null;
            IsotopePatterns = null;
            Profiles = null;
        }
    }
}
