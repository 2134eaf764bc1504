/*
 * Holds the quantification settings and results for reporter ions and protein groups, and defines
 * a comparable three-part key. ReporterQuantResult keeps one record per scan in parallel lists and
 * saves or loads them as a binary file. TopNQuantResult keeps protein group by label intensity
 * arrays with per-cell totals, and writes them to and reads them from a BinaryWriter stream using
 * one shared layout. SubClusterNormResult is a plain holder, and TripletC orders triples by their
 * items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MsLib.Util;
using BaseLibS.Util;

namespace MsLib.Data.Protein
{
    /// <summary>
    /// Parameters for Andromeda reporter quantification.
    /// </summary>
    public class ReporterQuantParams
    {
        /// <summary>
        /// Precursor isolation fraction cut-off.
        /// </summary>
        public double reporterPif;
        /// <summary>
        /// A Boolean value indicating whether an expected precursor signal was detected for purity estimation.
        /// </summary>
        public bool filterPif;
        /// <summary>
        ///  Fraction of selected precursor intensity. 
        /// </summary>
        public double reporterFraction;
        /// <summary>
        /// Monoisotopic peak to maximal peak intensity ratio. 
        /// </summary>
        public double reporterBasePeakRatio;
        /// <summary>
        /// Which complementary reporter set was detected.
        /// </summary>
        public ComplementaryReporterType complementaryReporterType;
        /// <summary>
        /// Which intensities to use, raw or normalized.
        /// </summary>
        public ReporterNormalization reporterNormalization;
        /// <summary>
        /// Weight exponent for isobaric impurity correction .
        /// </summary>
        public double isobaricWeightExponent;

        /// <summary>
        /// Defaults: the precursor isolation fraction cut-off and the isobaric weight exponent are
        /// both 0.75. Fraction and base-peak ratio are 0, PIF filtering is off, and no
        /// complementary reporter type or normalization is set.
        /// </summary>
        public ReporterQuantParams()
        {
            reporterPif = 0.75;
            filterPif = false;
            reporterFraction = 0;
            reporterBasePeakRatio = 0;
            complementaryReporterType = ComplementaryReporterType.None;
            reporterNormalization = ReporterNormalization.None;
            isobaricWeightExponent = 0.75;
        }
    }

    /// <summary>
    /// Six parallel lists hold one entry per scan, so position i in every list describes the same
    /// scan. Add and Read append to all six together. Lookups by scan number use binary search,
    /// which works only if scans are added in ascending scan-number order.
    /// </summary>
    public class ReporterQuantResult
    {
        private readonly string filename;
        private readonly List<int> scanNumbers = new List<int>();
        private readonly List<double[]> intensities = new List<double[]>();
        private readonly List<double[]> massDeviations = new List<double[]>();
        private readonly List<double[]> intensitiesNotCorrected = new List<double[]>();
        private readonly List<double> reporterFractions = new List<double>();
        private readonly List<int> isotopeIndices = new List<int>();

        public ReporterQuantResult(string filename)
        {
            this.filename = filename;
        }

        public void Add(int scanNumber, double[] intens, double[] intensNotCorrected, double[] massDev, double reporterFraction, int isotopeIndex)
        {
            scanNumbers.Add(scanNumber);
            intensities.Add(intens);
            intensitiesNotCorrected.Add(intensNotCorrected);
            massDeviations.Add(massDev);
            reporterFractions.Add(reporterFraction);
            isotopeIndices.Add(isotopeIndex);
        }

        /// <summary>
        /// Returns false and leaves the lists untouched when the file does not exist. Otherwise it
        /// appends the stored records after any already present, so calling it twice duplicates the
        /// data.
        /// </summary>
        public bool Read()
        {
            if (!File.Exists(filename))
            {
                return false;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(filename);
            int nscans = reader.ReadInt32();
            for (int i = 0; i < nscans; i++)
            {
                scanNumbers.Add(reader.ReadInt32());
                intensities.Add(FileUtils.ReadDoubleArray(reader));
                intensitiesNotCorrected.Add(FileUtils.ReadDoubleArray(reader));
                massDeviations.Add(FileUtils.ReadDoubleArray(reader));
                reporterFractions.Add(reader.ReadDouble());
                isotopeIndices.Add(reader.ReadInt32());
            }
            reader.Close();
            return true;
        }

        /// <summary>
        /// File layout: the scan count, then for each scan its number, three double arrays
        /// (corrected intensities, uncorrected intensities, mass deviations), the reporter fraction
        /// and the isotope index. Read consumes the same order.
        /// </summary>
        public void Write()
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(filename);
            writer.Write(scanNumbers.Count);
            for (int i = 0; i < scanNumbers.Count; i++)
            {
                writer.Write(scanNumbers[i]);
                FileUtils.Write(intensities[i], writer);
                FileUtils.Write(intensitiesNotCorrected[i], writer);
                FileUtils.Write(massDeviations[i], writer);
                writer.Write(reporterFractions[i]);
                writer.Write(isotopeIndices[i]);
            }
            writer.Close();
            return;
        }

        /// <summary>
        /// These two getters index the lists directly, so an index outside the range throws.
        /// </summary>
        public double GetReporterFractionFromScanIndex(int ind)
        {
            return reporterFractions[ind];
        }
        public int GetIsotopeIndexFromScanIndex(int ind)
        {
            return isotopeIndices[ind];
        }
        /// <summary>
        /// The array getters return null for an index at or past the count. A negative index still
        /// throws.
        /// </summary>
        public double[] GetIntensitiesFromScanIndex(int ind)
        {
            return ind >= intensities.Count ? null : intensities[ind];
        }
        public double[] GetIntensitiesNotCorrectedFromScanIndex(int ind)
        {
            return ind >= intensitiesNotCorrected.Count ? null : intensitiesNotCorrected[ind];
        }
        public double[] GetMassDevsFromScanIndex(int ind)
        {
            return ind >= massDeviations.Count ? null : massDeviations[ind];
        }
        /// <summary>
        /// BinarySearch returns a negative value when the scan number is absent, and this method
        /// maps that case to null. For example, with scans [10, 12, 15] a lookup of 12 gives
        /// position 1, while 11 gives null.
        /// </summary>
        public double[] GetIntensitiesFromScanNumber(int snum)
        {
            int ind = scanNumbers.BinarySearch(snum);
            return ind < 0 ? null : intensities[ind];
        }
        public double[] GetIntensitiesNotCorrectedFromScanNumber(int snum)
        {
            int ind = scanNumbers.BinarySearch(snum);
            return ind < 0 ? null : intensitiesNotCorrected[ind];
        }
    }

    /// <summary>
    /// Normalization factors and file indices for one subcluster, together with the index of its
    /// representative leaf.
    /// </summary>
    public class SubClusterNormResult
    {
        internal readonly double[] norm;
        internal readonly int[] fileInds;
        internal readonly int representativeChildLeaf; // the representative child leaf node of this subcluster with the greatest number of peptides

        public SubClusterNormResult(double[] norm, int[] fileInds, int representativeChildLeaf)
        {
            this.norm = norm;
            this.fileInds = fileInds;
            this.representativeChildLeaf = representativeChildLeaf;
        }
    }
    /// <summary>
    /// Intensities are stored per protein group (row) and label (column). Each cell holds an array
    /// of values, and the totals array holds one summed value per cell.
    /// </summary>
    public class TopNQuantResult
    {
        public double[,] ProteinGroupIntensitiesTotal { get; }

        public double[,][] ProteinGroupIntensities { get; }

        private readonly string[] expNames;

        public TopNQuantResult(string[] expNames, int nproteins, int nlabels)
        {
            this.expNames = expNames;
            ProteinGroupIntensities = new double[nproteins, nlabels][];
            ProteinGroupIntensitiesTotal = new double[nproteins, nlabels];
        }

        /// <summary>
        /// Reads dimensions, then each cell's array in row-major order, then experiment names, then
        /// the totals matrix. This mirrors Write.
        /// </summary>
        public TopNQuantResult(BinaryReader reader)
        {
            int nPgs = reader.ReadInt32();
            int nIsos = reader.ReadInt32();
            ProteinGroupIntensities = new double[nPgs, nIsos][];
            for (int i = 0; i < nPgs; i++)
            {
                for (int j = 0; j < nIsos; j++)
                {
                    ProteinGroupIntensities[i, j] = FileUtils.ReadDoubleArray(reader);
                }
            }
            expNames = FileUtils.ReadStringArray(reader);
            ProteinGroupIntensitiesTotal = FileUtils.Read2DDoubleArray2(reader);
        }

        /// <summary>
        /// Cells are written row by row: all labels of protein group 0, then all labels of group 1.
        /// The reading constructor relies on this order.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            writer.Write(ProteinGroupIntensities.GetLength(0));
            writer.Write(ProteinGroupIntensities.GetLength(1));
            for (int i = 0; i < ProteinGroupIntensities.GetLength(0); i++)
            {
                for (int j = 0; j < ProteinGroupIntensities.GetLength(1); j++)
                {
                    FileUtils.Write(ProteinGroupIntensities[i, j], writer);
                }
            }
            FileUtils.Write(expNames, writer);
            FileUtils.Write(ProteinGroupIntensitiesTotal, writer);
        }

        public void SetProteinGroupRow(double[] values, int row, int labelIndex)
        {
            ProteinGroupIntensities[row, labelIndex] = values;
        }

        public void SetProteinGroupRowTotal(double value, int row, int labelIndex)
        {
            ProteinGroupIntensitiesTotal[row, labelIndex] = value;
        }

        /// <summary>
        /// A negative row returns null instead of throwing, so callers can pass a not-found index
        /// of -1 directly.
        /// </summary>
        public double[] GetRow(int i, int labelIndex)
        {
            if (i < 0)
            {
                return null;
            }
            return ProteinGroupIntensities[i, labelIndex];
        }
    }
    public class TripletC<T1, T2, T3> : Tuple<T1, T2, T3>, IComparable<TripletC<T1, T2, T3>>
            where T1 : IComparable
            where T2 : IComparable
            where T3 : IComparable
    {
        public TripletC(T1 first, T2 second, T3 third) : base(first, second, third)
        {

        }

        /// <summary>
        /// Orders triples lexicographically. Item1 decides first, then Item2 breaks ties, then
        /// Item3. For example, (1, 5, 0) sorts before (2, 0, 0), and (1, 5, 0) sorts before (1, 5,
        /// 3).
        /// </summary>
        public int CompareTo(TripletC<T1, T2, T3> other)
        {
            int ct = Item1.CompareTo(other.Item1);
            if (ct != 0)
            {
                return ct;
            }
            int ct2 = Item2.CompareTo(other.Item2);
            if (ct2 != 0)
            {
                return ct2;
            }
            return Item3.CompareTo(other.Item3);
        }
    }
}
