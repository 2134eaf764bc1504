/*
 * Gives access to an ion-mobility peak list stored as two kinds of binary file. A data file holds
 * compressed peaks. An index file holds per-peak summary values (center m/z, intensity, frame and
 * time ranges, mobility scan ranges and the data file offset). Each DIA index has its own parallel
 * set of these files. Main index arrays are read by the constructor, and DIA index arrays are read
 * lazily per index; peaks, isotope clusters and calibrations are read on demand and kept in
 * fields. Single peaks are fetched by seeking to their stored offset, bulk reads scan a data file
 * from its start, and CorrectMasses rewrites the main data and index files. Mass estimates turn
 * each cluster member's m/z, the charge and the isotope position into an intensity-weighted
 * monoisotopic mass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Util;
using MsLib.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Features;

namespace DorleRaLibS.Domains.Peptides.Data.PlistData
{
    /// <summary>
    /// Reads on one instance are not independent: the main peak file has one shared dataReader and
    /// each DIA index one reader in dataReaderDia, and every read method repositions that stream
    /// itself.
    /// </summary>
    public class PeakListLayerDataTims : GenericPeakListLayerData
    {
        /// <summary>
        /// Path of the mobility calibration file, built from the base path in the constructor and
        /// used by ReadCalibration and WriteCalibration.
        /// </summary>
        private readonly string calibrationPathTims;
        /// <summary>
        /// Calibration curve over ion mobility that GetMz and GetMzNodispose pass to CalcAverageMz.
        /// It is null until ReadCalibration finds its file or Recalibrate4 sets it, and GetMzDia
        /// never uses it.
        /// </summary>
        internal LinearInterpolator mobDependentCalibration;

        public LinearInterpolator MobDependentCalibration => this.mobDependentCalibration;

        /// <summary>
        /// Inverse of msmsScanNumberToIsotopeIndex, built on the first call of
        /// GetMsmsScanNumbersForIsotopeCluster. Null means not built yet; an empty map means it was
        /// built and there was no scan info.
        /// </summary>
        private Dictionary<int, int[]> isotopeIndexToMsmsScanNumbers = null;

        /// <summary>
        /// Per-peak minimum frame index, taken from the index file's frame column; MaxRtInds,
        /// MinImsInds and MaxImsInds use the same peak order.
        /// </summary>
        public int[] MinRtInds { get; set; }

        public int[] MaxRtInds { get; set; }

        public int[] MinImsInds { get; set; }

        public int[] MaxImsInds { get; set; }

        /// <summary>
        /// Number of main peaks, taken from the length of FilePos, so it is only valid once index
        /// data has been read.
        /// </summary>
        public int Count { get => this.FilePos.Length; }

        /// <summary>
        /// All isotope clusters of the main peak list, loaded from isotopeClusterPath on first need
        /// by GetIsotopeCluster, EnsureIsotopeClusters or GetImsInd.
        /// </summary>
        public IsotopeClusterTims[] IsotopeClusters { get; set; }

        public PeakListLayerDataTims(string basePath)
            : this(basePath, true)
        {
        }

        /// <summary>
        /// Per-DIA-index state: each dictionary maps a DIA index to an array in the peak order of
        /// that index's own files, and SetIndexDataTimsDia fills all of them for one index in a
        /// single pass.
        /// </summary>
        internal Dictionary<int, IsotopeClusterTims[]> isotopeClustersDia = new Dictionary<int, IsotopeClusterTims[]>();
        private readonly Dictionary<int, int[]> minFrameIndsDia = new Dictionary<int, int[]>();
        private readonly Dictionary<int, int[]> maxFrameIndsDia = new Dictionary<int, int[]>();
        private readonly Dictionary<int, int[]> minImsIndsDia = new Dictionary<int, int[]>();
        private readonly Dictionary<int, int[]> maxImsIndsDia = new Dictionary<int, int[]>();

        public PeakListLayerDataTims(string basePath, bool init)
            : base(basePath)
        {
            this.calibrationPathTims = basePath + Suffix.calTims;
            if (init)
            {
                // Any exception while reading the index file is discarded, so an instance can be
                // built for a base path without a readable index. Count and the peak readers need
                // FilePos, which then needs a later successful SetIndexData.
                try
                {
                    this.SetIndexData();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Reads the whole index file into parallel arrays. The base-class arrays (CenterMz,
        /// Intensities, FilePos, MinTimes, MaxTimes) are assigned only while CenterMz is still
        /// null, so arrays already present are kept. The four range arrays are always replaced, and
        /// the frame columns are stored as MinRtInds and MaxRtInds.
        /// </summary>
        public void SetIndexData()
        {
            ReadData(out double[] centerMzArray, out long[] filePosArray, out double[] intensityArray, out int[] minRtIndArray,
                out int[] maxRtIndArray, out double[] minTimeArray, out double[] maxTimeArray, out int[] minImsIndArray, out int[] maxImsIndArray, this.basePath + Suffix.peaksI);
            try
            {
                if (this.CenterMz == null)
                {
                    this.CenterMz = centerMzArray;
                    this.Intensities = intensityArray;
                    this.FilePos = filePosArray;
                    this.MinTimes = minTimeArray;
                    this.MaxTimes = maxTimeArray;
                }
                this.MinRtInds = minRtIndArray;
                this.MaxRtInds = maxRtIndArray;
                this.MinImsInds = minImsIndArray;
                this.MaxImsInds = maxImsIndArray;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Loads the index file of one DIA index, named from the base path, the peaks suffix,
        /// "i.dia" and the index (index 2 ends in "i.dia2"), and stores every column under that
        /// key. The lazy Get...Dia getters call this when their key is missing, so the first getter
        /// for an index loads all nine arrays at once.
        /// </summary>
        private void SetIndexDataTimsDia(int diaInd)
        {
            ReadData(out double[] centerMzArray, out long[] filePosArray, out double[] intensityArray, out int[] minFrameIndArray,
                out int[] maxFrameIndArray, out double[] minTimeArray, out double[] maxTimeArray, out int[] minImsScanArray,
                out int[] maxImsScanArray, this.basePath + Suffix.peaks + "i.dia" + diaInd.ToString());
            SetCenterMzDia(diaInd, centerMzArray);
            SetIntensitiesDia(diaInd, intensityArray);
            SetMinFrameIndsDia(diaInd, minFrameIndArray);
            SetMaxFrameIndsDia(diaInd, maxFrameIndArray);
            SetMinImsIndsDia(diaInd, minImsScanArray);
            SetMaxImsIndsDia(diaInd, maxImsScanArray);
            SetMinTimesDia(diaInd, minTimeArray);
            SetMaxTimesDia(diaInd, maxTimeArray);
            SetFilePosDia(diaInd, filePosArray);
        }

        /// <summary>
        /// Fills the cache with every main peak whose index is in newIndices. Every record is
        /// decompressed, including unwanted ones, because the file is read front to back; the
        /// private GetPeaks overload skips unwanted records by their length prefix instead.
        /// </summary>
        public void GetPeaks(HashSet<int> newIndices, Cache<int, DeisotopingTimsPeak> cache)
        {
            if (this.dataReader == null)
            {
                this.InitReader();
            }
            this.dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            for (int i = 0; i < this.Count; i++)
            {
                TimsPeak p = TimsPeak.ReadCompressed(this.dataReader);
                if (newIndices.Contains(i))
                {
                    cache.Add(i, new DeisotopingTimsPeak(p));
                }
            }
        }

        /// <summary>
        /// Index file layout: an Int32 count, then one 56-byte record per peak. Each record holds
        /// center m/z (double), intensity (double), min and max frame index (Int32 each), min and
        /// max time (double each), min and max mobility scan (Int32 each) and the data file offset
        /// (Int64). A file of three peaks is 4 + 3 × 56 = 172 bytes; CorrectMasses writes the same
        /// layout.
        /// </summary>
        public static void ReadData(out double[] centerMzArray, out long[] filePosArray, out double[] intensityArray, out int[] minFrameIndArray,
            out int[] maxFrameIndArray, out double[] minTimeArray, out double[] maxTimeArray, out int[] minImsScanArray,
            out int[] maxImsScanArray, string filename)
        {
            BinaryReader reader = FileUtils.GetBinaryReader(filename);
            int count = reader.ReadInt32();
            centerMzArray = new double[count];
            filePosArray = new long[count];
            intensityArray = new double[count];
            minFrameIndArray = new int[count];
            maxFrameIndArray = new int[count];
            minTimeArray = new double[count];
            maxTimeArray = new double[count];
            minImsScanArray = new int[count];
            maxImsScanArray = new int[count];
            for (int i = 0; i < count; i++)
            {
                centerMzArray[i] = reader.ReadDouble();
                intensityArray[i] = reader.ReadDouble();
                minFrameIndArray[i] = reader.ReadInt32();
                maxFrameIndArray[i] = reader.ReadInt32();
                minTimeArray[i] = reader.ReadDouble();
                maxTimeArray[i] = reader.ReadDouble();
                minImsScanArray[i] = reader.ReadInt32();
                maxImsScanArray[i] = reader.ReadInt32();
                filePosArray[i] = reader.ReadInt64();
            }
            reader.Close();
        }

        /// <summary>
        /// Loads the cluster file on first use. A negative index returns null instead of throwing,
        /// so -1 yields null, while an index past the end still throws.
        /// </summary>
        public IsotopeClusterTims GetIsotopeCluster(int index)
        {
            if (this.IsotopeClusters == null)
            {
                this.ReadIsotopeClusters();
            }
            return index < 0 ? null : this.IsotopeClusters[index];
        }

        #region inherited

        /// <summary>
        /// Collects the distinct member peak indices of clusters from istart on and reads those
        /// peaks in one pass. The capacity test runs after a whole cluster is added, so the result
        /// can exceed capacity: with capacity 10 and clusters of 4 distinct members each, the loop
        /// stops after the third cluster at 12 peaks. Members shared by clusters count once, and a
        /// negative diaInd selects the main file.
        /// </summary>
        internal Dictionary<int, TimsPeak> FillCache(int capacity, IList<IsotopeClusterTims> isotopeClusters, int istart, int diaInd)
        {
            HashSet<int> curInds = new HashSet<int>();
            for (int i = istart; i < isotopeClusters.Count; i++)
            {
                IsotopeClusterTims ic = isotopeClusters[i];
                int[] inds = ic.Members;
                foreach (int index in inds)
                {
                    curInds.Add(index);
                }

                if (curInds.Count >= capacity)
                {
                    break;
                }
            }
            return GetPeaks(curInds, diaInd);
        }

        /// <summary>
        /// Lazily yields every main peak in file order. The seek to the start happens on the first
        /// MoveNext on the shared dataReader, so any other read on this instance between iterations
        /// moves the position the enumerator continues from.
        /// </summary>
        public IEnumerable<TimsPeak> EnumeratePeaks()
        {
            if (this.dataReader == null)
            {
                this.InitReader();
            }
            this.dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            for (int i = 0; i < this.FilePos.Length; i++)
            {
                TimsPeak p = TimsPeak.ReadCompressed(this.dataReader);
                yield return p;
            }
        }

        /// <summary>
        /// Reads the listed peaks in one front-to-back pass. Unwanted records are skipped by
        /// reading their leading Int32 and seeking that many bytes forward, which relies on every
        /// compressed record starting with the byte length of its remainder. indices.Contains runs
        /// once per peak, so a HashSet keeps this linear while a list makes it quadratic.
        /// </summary>
        private Dictionary<int, TimsPeak> GetPeaks(IEnumerable<int> indices, int diaInd)
        {
            if (diaInd < 0)
            {
                if (this.dataReader == null)
                {
                    this.InitReader();
                }
                this.dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
                Dictionary<int, TimsPeak> res = new Dictionary<int, TimsPeak>();
                for (int i = 0; i < this.FilePos.Length; i++)
                {
                    if (indices.Contains(i))
                    {
                        TimsPeak p = TimsPeak.ReadCompressed(this.dataReader);
                        res.Add(i, p);
                    }
                    else
                    {
                        int count = this.dataReader.ReadInt32();
                        this.dataReader.BaseStream.Seek(count, SeekOrigin.Current);
                    }
                }

                return res;
            }
            // DIA branch: the reader for this index is opened on first use and kept in
            // dataReaderDia, and the length of GetFilePos(diaInd) gives that index's peak count.
            if (!this.dataReaderDia.ContainsKey(diaInd))
            {
                this.InitReaderDia(diaInd);
            }
            this.dataReaderDia[diaInd].BaseStream.Seek(0, SeekOrigin.Begin);
            var reader = this.dataReaderDia[diaInd];
            {
                Dictionary<int, TimsPeak> res = new Dictionary<int, TimsPeak>();
                for (int i = 0; i < this.GetFilePos(diaInd).Length; i++)
                {
                    if (indices.Contains(i))
                    {
                        TimsPeak p = TimsPeak.ReadCompressed(reader);
                        res.Add(i, p);
                    }
                    else
                    {
                        int count = reader.ReadInt32();
                        reader.BaseStream.Seek(count, SeekOrigin.Current);
                    }
                }

                return res;
            }
        }

        public override void EnsureIsotopeClusters()
        {
            if (this.IsotopeClusters == null)
            {
                this.ReadIsotopeClusters();
            }
        }

        /// <summary>
        /// GetIsotopeClustersDia already loads a missing index, so ReadIsotopeClustersDia runs here
        /// only when the stored array is null.
        /// </summary>
        public override void EnsureIsotopeClustersDia(int index)
        {
            if (this.GetIsotopeClustersDia(index) == null)
            {
                this.ReadIsotopeClustersDia(index);
            }
        }

        /// <summary>
        /// Loads the clusters first, so the count is valid on first access.
        /// </summary>
        public override int IsotopeClusterCount
        {
            get
            {
                this.EnsureIsotopeClusters();
                return this.IsotopeClusters.Length;
            }
        }

        /// <summary>
        /// Needs no ensure step, because GetIsotopeClustersDia loads the clusters for a missing key
        /// itself.
        /// </summary>
        public override int GetIsotopeClusterCountDia(int index)
        {
            return this.GetIsotopeClustersDia(index).Length;
        }

        public override IsotopeCluster GetGenericIsotopeCluster(int index)
        {
            return this.GetIsotopeCluster(index);
        }

        /// <summary>
        /// Averages the m/z of an already loaded peak using the m/z, intensity and mobility
        /// calibrations and the ppm shift. npoints and the scan range come straight from the peak,
        /// and the peak is not disposed.
        /// </summary>
        public override double GetMzNodispose(GenericPeak p, out int npoints, out int firstScanInd,
            out int lastScanInd, double intensity)
        {
            npoints = p.Count;
            firstScanInd = p.FirstScanIndex;
            lastScanInd = p.LastScanIndex;
            double mz = p.CalcAverageMz(this.MzDependentCalibration, this.intensDependentCalibration, this.mobDependentCalibration, this.MassRecalibrationInPpm, intensity);
            return mz;
        }

        /// <summary>
        /// Reads the peak at its stored offset through GetPeak and returns its calibrated average
        /// m/z; unlike GetMzDia, it does not dispose the peak.
        /// </summary>
        public override double GetMz(
            int peakIndex,
            out int npoints,
            out int firstScanInd,
            out int lastScanInd,
            double intensity)
        {
            var p = this.GetPeak(peakIndex);
            npoints = p.Count;
            firstScanInd = p.FirstScanIndex;
            lastScanInd = p.LastScanIndex;
            var mz = p.CalcAverageMz(this.MzDependentCalibration, this.intensDependentCalibration, this.mobDependentCalibration, this.MassRecalibrationInPpm, intensity);
            return mz;
        }

        /// <summary>
        /// Same read as GetMz, but it returns CalcAverageMzUncalibrated, so no calibration curve is
        /// applied and the intensity argument is not used.
        /// </summary>
        public override double GetMzUncalibrated(
            int peakIndex,
            out int npoints,
            out int firstScanInd,
            out int lastScanInd,
            double intensity)
        {
            var p = this.GetPeak(peakIndex);
            npoints = p.Count;
            firstScanInd = p.FirstScanIndex;
            lastScanInd = p.LastScanIndex;
            var mz = p.CalcAverageMzUncalibrated();
            return mz;
        }

        /// <summary>
        /// Reads from the DIA index's own file and passes null as the mobility calibration, so only
        /// the m/z and intensity curves and the ppm shift apply. The peak is disposed before
        /// returning.
        /// </summary>
        public override double GetMzDia(int peakIndex, out int npoints,
            out int firstScanInd, out int lastScanInd, double intensity, int diaInd)
        {
            TimsPeak p = this.GetPeakDia(diaInd, peakIndex);
            npoints = p.Count;
            firstScanInd = p.FirstScanIndex;
            lastScanInd = p.LastScanIndex;
            double mz = p.CalcAverageMz(this.MzDependentCalibration, this.intensDependentCalibration, null, this.MassRecalibrationInPpm, intensity);
            p.Dispose();
            return mz;
        }

        /// <summary>
        /// Intensity-weighted monoisotopic mass of a cluster. Member i has isotope number i +
        /// isotopePatternStart, and its calibrated m/z becomes a neutral mass, (mz − proton mass) ×
        /// charge, minus the average spacing to the monoisotope for that number. For example, m/z
        /// 500.5 at charge 2 gives about 998.99. Members with a negative isotope number are
        /// skipped: with isotopePatternStart −1 the first member is ignored and the second counts
        /// as isotope 0. If every member is skipped, firstScanInd stays int.MaxValue and
        /// lastScanInd int.MinValue.
        /// </summary>
        public override double GetFullIsotopePatternMassEstimateNoBootstrap(int isotopeClusterIndex,
        int isotopePatternStart, out double intensity, out int npoints, out int firstScanInd, out int lastScanInd,
            out int niso)
        {
            IsotopeClusterTims ic = this.GetIsotopeCluster(isotopeClusterIndex);
            double averageMass = 0;
            intensity = 0;
            npoints = 0;
            niso = 0;
            int charge = ic.Charge;
            firstScanInd = int.MaxValue;
            lastScanInd = int.MinValue;
            for (int i = 0; i < ic.Count; i++)
            {
                if (i + isotopePatternStart < 0)
                {
                    continue;
                }

                int index = ic.Members[i];
                int npositions;
                double mz = this.GetMz(index, out npositions, out int firstScanIndCur, out int lastScanIndCur, ic.Intensity);
                double massCur = (mz - Molecule.massProton) * charge;
                averageMass += this.Intensities[index] * (massCur - MolUtil.GetAverageDifferenceToMonoisotope(massCur, i + isotopePatternStart));
                intensity += this.Intensities[index];
                firstScanInd = Math.Min(firstScanIndCur, firstScanInd);
                lastScanInd = Math.Max(lastScanIndCur, lastScanInd);
                npoints += npositions;
                niso += 1;
            }
            // Fallback when the summed intensity is zero. It uses all members, including those
            // with a negative isotope number, and takes the spacing as the isotope number times
            // the one-isotope spacing. npoints, niso and the scan range keep their first-loop
            // values, and if this sum is also zero the result is 0/0, which is NaN.
            if (intensity == 0)
            {
                for (int i = 0; i < ic.Count; i++)
                {
                    int index = ic.Members[i];
                    int npositions;
                    double mz = this.GetMz(index, out npositions, out int firstScanIndCur, out int lastScanIndCur, ic.Intensity);
                    double massCur = (mz - Molecule.massProton) * charge;
                    averageMass += this.Intensities[index] * (massCur - (i + isotopePatternStart) * MolUtil.GetAverageDifferenceToMonoisotope(massCur, 1));
                    intensity += this.Intensities[index];
                }
            }
            return averageMass / intensity;
        }

        /// <summary>
        /// Same computation as the calibrated version, except that each member's m/z comes from
        /// GetMzUncalibrated, so the result is based on raw centroids.
        /// </summary>
        public override double GetFullIsotopePatternMassEstimateNoBootstrapUncalibrated(int isotopeClusterIndex,
        int isotopePatternStart, out double intensity, out int npoints, out int firstScanInd, out int lastScanInd,
            out int niso)
        {
            IsotopeClusterTims ic = this.GetIsotopeCluster(isotopeClusterIndex);
            double averageMass = 0;
            intensity = 0;
            npoints = 0;
            niso = 0;
            int charge = ic.Charge;
            firstScanInd = int.MaxValue;
            lastScanInd = int.MinValue;
            for (int i = 0; i < ic.Count; i++)
            {
                if (i + isotopePatternStart < 0)
                {
                    continue;
                }

                int index = ic.Members[i];
                int npositions;
                double mz = this.GetMzUncalibrated(index, out npositions, out int firstScanIndCur, out int lastScanIndCur, ic.Intensity);
                double massCur = (mz - Molecule.massProton) * charge;
                averageMass += this.Intensities[index] * (massCur - MolUtil.GetAverageDifferenceToMonoisotope(massCur, i + isotopePatternStart));
                intensity += this.Intensities[index];
                firstScanInd = Math.Min(firstScanIndCur, firstScanInd);
                lastScanInd = Math.Max(lastScanIndCur, lastScanInd);
                npoints += npositions;
                niso += 1;
            }
            if (intensity == 0)
            {
                for (int i = 0; i < ic.Count; i++)
                {
                    int index = ic.Members[i];
                    int npositions;
                    double mz = this.GetMzUncalibrated(index, out npositions, out int firstScanIndCur, out int lastScanIndCur, ic.Intensity);
                    double massCur = (mz - Molecule.massProton) * charge;
                    averageMass += this.Intensities[index] * (massCur - (i + isotopePatternStart) * MolUtil.GetAverageDifferenceToMonoisotope(massCur, 1));
                    intensity += this.Intensities[index];
                }
            }
            return averageMass / intensity;
        }

        /// <summary>
        /// DIA form of the estimate, using that index's clusters and intensities. Clusters come
        /// from GetIsotopeClusterDia, which does not read from disk, so the clusters for diaInd
        /// must already be loaded or set. This form has no scan range or isotope count outputs, and
        /// its zero-intensity fallback also adds to npoints.
        /// </summary>
        public override double GetFullIsotopePatternMassEstimateNoBootstrapDia(int isotopeClusterIndex, int isotopePatternStart, out double intensity,
            out int npoints, int diaInd)
        {
            IsotopeCluster ic = this.GetIsotopeClusterDia(diaInd)[isotopeClusterIndex];
            double averageMass = 0;
            intensity = 0;
            npoints = 0;
            int charge = ic.Charge;
            for (int i = 0; i < ic.Count; i++)
            {
                if (i + isotopePatternStart < 0)
                {
                    continue;
                }

                int index = ic.Members[i];
                int npositions;
                int firstScanInd;
                int lastScanInd;
                double mz = this.GetMzDia(index, out npositions, out firstScanInd, out lastScanInd,
                    ic.Intensity, diaInd);
                double massCur = (mz - Molecule.massProton) * charge;
                averageMass += this.GetIntensitiesDia(diaInd)[index] * (massCur - MolUtil.GetAverageDifferenceToMonoisotope(massCur, i + isotopePatternStart));
                intensity += this.GetIntensitiesDia(diaInd)[index];
                npoints += npositions;
            }
            if (intensity == 0)
            {
                for (int i = 0; i < ic.Count; i++)
                {
                    int index = ic.Members[i];
                    int npositions;
                    int firstScanInd;
                    int lastScanInd;
                    double mz = this.GetMzDia(index, out npositions, out firstScanInd, out lastScanInd,
                        ic.Intensity, diaInd);
                    double massCur = (mz - Molecule.massProton) * charge;
                    averageMass += this.GetIntensitiesDia(diaInd)[index] * (massCur - (i + isotopePatternStart) * MolUtil.GetAverageDifferenceToMonoisotope(massCur, 1));
                    intensity += this.GetIntensitiesDia(diaInd)[index];
                    npoints += npositions;
                }
            }
            return averageMass / intensity;
        }

        /// <summary>
        /// A negative index makes GetIsotopeCluster return null, so reading Members then throws
        /// NullReferenceException; GetIsotopeClusterCharge behaves the same.
        /// </summary>
        public override int[] GetIsotopeClusterMembers(int index)
        {
            return this.GetIsotopeCluster(index).Members;
        }

        /// <summary>
        /// Rewrites every peak with corrected masses into a temporary file, then swaps it in for
        /// the data file. Compressed peaks can change length, so each new start offset is recorded
        /// while writing. The index file is then copied field by field with only the Int64 offset
        /// replaced. Peaks are read sequentially from the start of the data file, so the data
        /// file and index must list peaks in the same order.
        /// </summary>
        public override void CorrectMasses(double[] scanDependentCali, bool isPpm,
            IntensityDetermination intensityDetermination)
        {
            string tmpPath = this.dataPath + Suffix.tmp1;
            BinaryWriter writer = FileUtils.GetBinaryWriter(tmpPath);
            if (this.dataReader == null)
            {
                this.InitReader();
            }
            this.dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            // Offsets are collected in peak order, so entry i of the new index matches the i-th
            // record written to the temporary file.
            long[] newFilePos = new long[this.PeakCount];
            for (int i = 0; i < this.PeakCount; i++)
            {
                TimsPeak p = TimsPeak.ReadCompressed(this.dataReader);
                p.CorrectMasses(scanDependentCali, isPpm, intensityDetermination);
                newFilePos[i] = writer.BaseStream.Position;
                p.WriteCompressed(writer);
            }
            writer.Close();
            // The old reader is closed and set to null, so the next read reopens it on the
            // replaced data file.
            if (this.dataReader != null)
            {
                this.dataReader.Close();
                this.dataReader = null;
            }
            File.Delete(this.dataPath);
            File.Move(tmpPath, this.dataPath);
            // The index path is the data path plus "i". Each record is copied unchanged except the
            // Int64 offset, which is read and dropped in favour of newFilePos[i].
            string indexPath = this.dataPath + "i";
            string indexTmpPath = indexPath + Suffix.tmp1;
            var readerIdx = FileUtils.GetBinaryReader(indexPath);
            var writerIdx = FileUtils.GetBinaryWriter(indexTmpPath);
            int cnt = readerIdx.ReadInt32();
            writerIdx.Write(cnt);
            for (int i = 0; i < cnt; i++)
            {
                double cm = readerIdx.ReadDouble();
                double intens = readerIdx.ReadDouble();
                int minFrameInd = readerIdx.ReadInt32();
                int maxFrameInd = readerIdx.ReadInt32();
                double minTime = readerIdx.ReadDouble();
                double maxTime = readerIdx.ReadDouble();
                int minImsScanInd = readerIdx.ReadInt32();
                int maxImsScanInd = readerIdx.ReadInt32();
                readerIdx.ReadInt64();
                writerIdx.Write(cm);
                writerIdx.Write(intens);
                writerIdx.Write(minFrameInd);
                writerIdx.Write(maxFrameInd);
                writerIdx.Write(minTime);
                writerIdx.Write(maxTime);
                writerIdx.Write(minImsScanInd);
                writerIdx.Write(maxImsScanInd);
                writerIdx.Write(newFilePos[i]);
            }
            readerIdx.Close();
            writerIdx.Close();
            File.Delete(indexPath);
            File.Move(indexTmpPath, indexPath);
            // FilePos is replaced last, so GetPeak seeks into the rewritten file with the new
            // offsets.
            this.FilePos = newFilePos;
        }

        public override int GetIsotopeClusterCharge(int index)
        {
            return this.GetIsotopeCluster(index).Charge;
        }

        /// <summary>
        /// Requires the DIA clusters to be loaded, since GetIsotopeClusterDia does not read them
        /// from disk.
        /// </summary>
        public override int GetIsotopeClusterChargeDia(int i, int diaInd)
        {
            return this.GetIsotopeClusterDia(diaInd)[i].Charge;
        }

        public override double GetIsotopeClusterIntensity(int ind, Func<int, GenericPeak> getPeak)
        {
            return this.GetIsotopeClusterIntensity(this.GetIsotopeCluster(ind), getPeak);
        }

        public override double GetIsotopeClusterIntensityDia(int ind, Func<int, GenericPeak> getPeak,
            int diaIndex)
        {
            return this.GetIsotopeClusterIntensityDia(this.GetIsotopeClusterDia(diaIndex)[ind], getPeak, diaIndex);
        }

        #endregion
        #region new functions

        /// <summary>
        /// Both helpers delegate to LabelAssembly.GetIsotopeClusterIntensity and differ only in the
        /// intensity array they pass: the DIA index's or the main one.
        /// </summary>
        internal double GetIsotopeClusterIntensityDia(IsotopeCluster ic,
            Func<int, GenericPeak> getPeak, int index)
        {
            return LabelAssembly.GetIsotopeClusterIntensity(ic, this.GetIntensitiesDia(index), getPeak);
        }

        internal double GetIsotopeClusterIntensity(IsotopeCluster ic, Func<int, GenericPeak> getPeak)
        {
            return LabelAssembly.GetIsotopeClusterIntensity(ic, this.Intensities, getPeak);
        }

        /// <summary>
        /// The base class is disposed first; then the main reader is closed and the mobility
        /// calibration disposed and cleared.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            if (this.dataReader != null)
            {
                this.dataReader.Close();
                this.dataReader = null;
            }
            if (this.mobDependentCalibration != null)
            {
                this.mobDependentCalibration.Dispose();
                this.mobDependentCalibration = null;
            }
        }

        /// <summary>
        /// Loads the base calibrations and then, only when the mobility calibration file exists,
        /// replaces mobDependentCalibration from it. Without the file, the field keeps its current
        /// value.
        /// </summary>
        public override void ReadCalibration()
        {
            base.ReadCalibration();
            if (!File.Exists(this.calibrationPathTims))
            {
                return;
            }
            BinaryReader reader = FileUtils.GetBinaryReader(this.calibrationPathTims);
            this.mobDependentCalibration = new LinearInterpolator(reader);
            reader.Close();
        }

        /// <summary>
        /// Writes the base calibrations and then the mobility curve; mobDependentCalibration must
        /// be non-null here, because its Write method is called on it.
        /// </summary>
        public override void WriteCalibration()
        {
            base.WriteCalibration();
            BinaryWriter writer = FileUtils.GetBinaryWriter(this.calibrationPathTims);
            this.mobDependentCalibration.Write(writer);
            writer.Close();
        }

        /// <summary>
        /// Replaces the mobility calibration in memory only; it reaches disk through
        /// WriteCalibration.
        /// </summary>
        public void Recalibrate4(LinearInterpolator li)
        {
            this.mobDependentCalibration = li;
        }

        /// <summary>
        /// Maps an MS/MS scan number to its isotope cluster and returns that cluster's retention
        /// time, with charge, intensity and mobility index as outputs. When the lookup returns -1,
        /// charge is -1 and every other output is NaN.
        /// </summary>
        public override double GetRt(int scanNumber, out int charge, out double intens, out double ionMobilityInd)
        {
            int index = this.GetIsotopeIndexForMsmsScanNumber(scanNumber);
            if (index != -1)
            {
                var ic = this.GetIsotopeCluster(index);
                charge = ic.Charge;
                intens = ic.Intensity;
                ionMobilityInd = ic.IonMobilityInd;
                return ic.RetentionTime;
            }
            else
            {
                charge = -1;
                intens = double.NaN;
                ionMobilityInd = double.NaN;
                return double.NaN;
            }
        }

        /// <summary>
        /// Wraps the single cluster index and its pattern start into one-element arrays for the
        /// multi-cluster overload, with a one-element zero array as the third argument.
        /// </summary>
        public override double GetIsotopeClusterMassEstimate(int isotopeIndex)
        {
            IsotopeClusterTims ic = this.GetIsotopeCluster(isotopeIndex);
            return this.GetIsotopeClusterMassEstimate(new[] { isotopeIndex }, new[] { ic.IsotopePatternStart }, new double[1]);
        }

        /// <summary>
        /// Works on raw profile points instead of peak centroids. For each member with a
        /// non-negative isotope number it reads the peak, and every point with a non-NaN centroid
        /// adds its original intensity as weight. The return value subtracts the spacing to the
        /// monoisotope, while avMass is the same weighted mean without that correction. If no point
        /// counts, sum is zero and both results are NaN.
        /// </summary>
        public double GetFullIsotopePatternMassEstimateNoBootstrapBothTims(IsotopeClusterTims ic,
            out double avMass)
        {
            double averageMass = 0;
            double sum = 0;
            avMass = 0;
            int charge = ic.Charge;
            for (int i = 0; i < ic.Count; i++)
            {
                int index = i + ic.IsotopePatternStart;
                if (index < 0)
                {
                    continue;
                }

                int memInd = ic.Members[i];
                TimsPeak peak = this.GetPeak(memInd);
                foreach (Peak p in peak.Peaks)
                {
                    for (int j = 0; j < p.Count; j++)
                    {
                        double mz = p.MzCentroid[j];
                        if (!double.IsNaN(mz))
                        {
                            double inten = p.OrigIntensityProfile[j];
                            sum += inten;
                            double mass = (mz - Molecule.massProton) * charge;
                            double avDiff = MolUtil.GetAverageDifferenceToMonoisotope(mass, index);
                            averageMass += inten * (mass - avDiff);
                            avMass += inten * mass;
                        }
                    }
                }
            }
            avMass /= sum;
            return averageMass / sum;
        }

        /// <summary>
        /// Random access to one main peak: seeks the shared reader to FilePos[index] and
        /// decompresses one record. An index outside FilePos throws IndexOutOfRangeException.
        /// </summary>
        public TimsPeak GetPeak(int index)
        {
            if (this.dataReader == null)
            {
                this.InitReader();
            }
            this.dataReader.BaseStream.Seek(this.FilePos[index], SeekOrigin.Begin);
            TimsPeak p = TimsPeak.ReadCompressed(this.dataReader);
            return p;
        }

        /// <summary>
        /// File layout is an Int32 count followed by each cluster's own serialization, the layout
        /// ReadIsotopeClusters reads. A null list is first replaced by an empty array, so a count
        /// of 0 is written and the field is non-null afterwards.
        /// </summary>
        public override void WriteIsotopeClusters()
        {
            var writer = FileUtils.GetBinaryWriter(this.isotopeClusterPath);

            if (this.IsotopeClusters == null)
            {
                this.IsotopeClusters = new IsotopeClusterTims[0];
            }
            writer.Write(this.IsotopeClusters.Length);
            foreach (IsotopeClusterTims ic in this.IsotopeClusters)
            {
                ic.Write(writer);
            }

            writer.Close();
        }

        /// <summary>
        /// Replaces IsotopeClusters entirely with the file contents, in file order.
        /// </summary>
        public override void ReadIsotopeClusters()
        {
            var reader = FileUtils.GetBinaryReader(this.isotopeClusterPath);
            int length = reader.ReadInt32();
            this.IsotopeClusters = new IsotopeClusterTims[length];
            for (int i = 0; i < length; i++)
            {
                this.IsotopeClusters[i] = new IsotopeClusterTims(reader);
            }
            reader.Close();
        }

        /// <summary>
        /// Pre: peakInds must be sorted!!!
        /// </summary>
        public override void ReadPeaks(Cache<int, GenericPeak> cache, int[] peakInds)
        {
            // A freshly opened reader is taken to start at position 0, so only an existing reader
            // is rewound.
            if (this.dataReader == null)
            {
                this.InitReader();
            }
            else
            {
                this.dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            }
            for (int index = 0; index < this.PeakCount; index++)
            {
                TimsPeak p = TimsPeak.ReadCompressed(this.dataReader);
                // Array.BinarySearch gives correct answers only on a sorted array, which is why
                // peakInds must be sorted. Each peak is still decompressed before the test.
                if (Array.BinarySearch(peakInds, index) < 0)
                {
                    continue;
                }

                cache.Add(index, p);
            }
        }

        /// <summary>
        /// Passes this instance's cluster and peak lookups as delegates to the shared pairing
        /// routine.
        /// </summary>
        public override void FindChargePairs(BasicGroupParams par)
        {
            this.FindChargePairs(par, this.GetIsotopeCluster, this.GetPeak);
        }

        public override void CalcIntensityCorrection(BasicGroupParams par, RawFileLayer rawFile)
        {
        }

        public override IsotopeCluster GetIsotopeClusterGeneric(int index)
        {
            return this.GetIsotopeCluster(index);
        }

        #endregion

        /// <summary>
        /// Inverts msmsScanNumberToIsotopeIndex so each cluster index lists its scan numbers:
        /// {101→5, 102→5, 103→7} becomes {5→[101, 102], 7→[103]}, with order inside each array
        /// following the source dictionary's enumeration. The field is set to an empty map before
        /// anything is read, so if no scan info exists the empty map stays and later calls do not
        /// retry.
        /// </summary>
        private void CalcIsotopeIndexToMsmsScanNumbers()
        {
            this.isotopeIndexToMsmsScanNumbers = new Dictionary<int, int[]>();
            if (this.msmsScanNumberToIsotopeIndex == null)
            {
                this.ReadScanInfoIso();
            }
            if (this.msmsScanNumberToIsotopeIndex == null) //if it doesn't exist leave the map empty
            {
                return;
            }
            Dictionary<int, List<int>> isotopeIndexToMsmsScanNumbers = new Dictionary<int, List<int>>();
            foreach (KeyValuePair<int, int> entry in this.msmsScanNumberToIsotopeIndex)
            {
                int msmsScanNumber = entry.Key;
                int isotopeIndex = entry.Value;
                if (!isotopeIndexToMsmsScanNumbers.ContainsKey(isotopeIndex))
                {
                    isotopeIndexToMsmsScanNumbers[isotopeIndex] = new List<int>() { msmsScanNumber };
                }
                else
                {
                    isotopeIndexToMsmsScanNumbers[isotopeIndex].Add(msmsScanNumber);
                }
            }
            foreach (KeyValuePair<int, List<int>> entry in isotopeIndexToMsmsScanNumbers)
            {
                this.isotopeIndexToMsmsScanNumbers[entry.Key] = entry.Value.ToArray();
            }
        }

        /// <summary>
        /// Builds the inverse map on first call; a cluster without scans gets a new empty array,
        /// not null.
        /// </summary>
        public int[] GetMsmsScanNumbersForIsotopeCluster(int isotopeIndex)
        {
            if (this.isotopeIndexToMsmsScanNumbers == null)
            {
                this.CalcIsotopeIndexToMsmsScanNumbers();
            }
            int[] res;
            if (!this.isotopeIndexToMsmsScanNumbers.TryGetValue(isotopeIndex, out res))
            {
                return new int[0];
            }
            return res;
        }

        /// <summary>
        /// Replaces the scan-to-cluster map and rebuilds msmsScanNumberToMultipletInfo with one
        /// entry per scan, holding the cluster index followed by two zeros. The keys come from a
        /// dictionary, so Add never meets a duplicate.
        /// </summary>
        public void SetMsmsScanNumberToIsotopeIndex(Dictionary<int, int> msmsScanNumberToIsotopeIndex1)
        {
            this.msmsScanNumberToIsotopeIndex = msmsScanNumberToIsotopeIndex1;
            this.msmsScanNumberToMultipletInfo = new Dictionary<int, int[]>();
            foreach (KeyValuePair<int, int> entry in msmsScanNumberToIsotopeIndex1)
            {
                int scanNumber = entry.Key;
                int multipletId = entry.Value;
                this.msmsScanNumberToMultipletInfo.Add(scanNumber, new[] { multipletId, 0, 0 });
            }
        }

        /// <summary>
        /// Reads mobility and CCS values of one main cluster, loading the cluster file if needed.
        /// The int casts drop the fraction, so a mean mobility index of 123.7 becomes 123, while
        /// imsDip and the CCS values keep full precision.
        /// </summary>
        public void GetImsInd(int multipletId,
            out int imsMean,
            out double imsDip,
            out int imsMin,
            out int imsMax,
            out double ccsMean,
            out double ccsMin,
            out double ccsMax)
        {
            if (this.IsotopeClusters == null)
            {
                this.ReadIsotopeClusters();
            }
            var ic = this.IsotopeClusters[multipletId];
            imsMean = (int)ic.IonMobilityInd;
            imsMin = (int)ic.IonMobilityIndMin;
            imsMax = (int)ic.IonMobilityIndMax;
            imsDip = ic.IonMobilityIndDip;
            ccsMean = ic.CcsMean;
            ccsMin = ic.CcsMin;
            ccsMax = ic.CcsMax;
        }

        /// <summary>
        /// Random access to one DIA peak: opens that index's reader on first use, then seeks to the
        /// offset that GetFilePos(diaIndex) stores for the peak.
        /// </summary>
        public TimsPeak GetPeakDia(int diaIndex, int peakIndex)
        {
            if (!this.dataReaderDia.ContainsKey(diaIndex))
            {
                this.InitReaderDia(diaIndex);
            }
            this.dataReaderDia[diaIndex].BaseStream.Seek(this.GetFilePos(diaIndex)[peakIndex], SeekOrigin.Begin);
            TimsPeak p = TimsPeak.ReadCompressed(this.dataReaderDia[diaIndex]);
            return p;
        }

        #region diaIndex stuff

        /// <summary>
        /// The setters overwrite any array already stored for the index; SetIndexDataTimsDia uses
        /// them to store a freshly read file.
        /// </summary>
        public void SetMinFrameIndsDia(int index, int[] value)
        {
            this.minFrameIndsDia[index] = value;
        }

        public void SetMaxFrameIndsDia(int index, int[] value)
        {
            this.maxFrameIndsDia[index] = value;
        }

        public void SetMinImsIndsDia(int index, int[] value)
        {
            this.minImsIndsDia[index] = value;
        }

        public void SetMaxImsIndsDia(int index, int[] value)
        {
            this.maxImsIndsDia[index] = value;
        }

        /// <summary>
        /// When its own dictionary lacks the key, each getter loads the whole DIA index file, which
        /// also fills the other three range dictionaries and the base-class DIA arrays.
        /// </summary>
        public int[] GetMinFrameIndsDia(int diaInd)
        {
            if (!this.minFrameIndsDia.ContainsKey(diaInd))
            {
                this.SetIndexDataTimsDia(diaInd);
            }
            return this.minFrameIndsDia[diaInd];
        }

        public int[] GetMaxFrameIndsDia(int diaInd)
        {
            if (!this.maxFrameIndsDia.ContainsKey(diaInd))
            {
                this.SetIndexDataTimsDia(diaInd);
            }
            return this.maxFrameIndsDia[diaInd];
        }

        public int[] GetMinImsIndsDia(int diaInd)
        {
            if (!this.minImsIndsDia.ContainsKey(diaInd))
            {
                this.SetIndexDataTimsDia(diaInd);
            }
            return this.minImsIndsDia[diaInd];
        }

        public int[] GetMaxImsIndsDia(int diaInd)
        {
            if (!this.maxImsIndsDia.ContainsKey(diaInd))
            {
                this.SetIndexDataTimsDia(diaInd);
            }
            return this.maxImsIndsDia[diaInd];
        }

        /// <summary>
        /// DIA form of GetPeaks: reads every record of that index's file in order, with the count
        /// from GetPeakCountDia, and wraps only the requested ones.
        /// </summary>
        public void GetPeaksDia(HashSet<int> newIndices, Cache<int, DeisotopingTimsPeak> cache, int diaInd)
        {
            if (!this.dataReaderDia.ContainsKey(diaInd))
            {
                this.InitReaderDia(diaInd);
            }
            this.dataReaderDia[diaInd].BaseStream.Seek(0, SeekOrigin.Begin);
            for (int i = 0; i < this.GetPeakCountDia(diaInd); i++)
            {
                TimsPeak p = TimsPeak.ReadCompressed(this.dataReaderDia[diaInd]);
                if (newIndices.Contains(i))
                {
                    cache.Add(i, new DeisotopingTimsPeak(p));
                }
            }
        }

        /// <summary>
        /// The file name is isotopeClusterPath plus "Dia" and the index, such as "Dia3" for index
        /// 3, and its layout matches WriteIsotopeClustersDia. The null check recreates the
        /// dictionary if it has been set to null.
        /// </summary>
        public void ReadIsotopeClustersDia(int index)
        {
            BinaryReader reader = FileUtils.GetBinaryReader(this.isotopeClusterPath + "Dia" + index.ToString());

            int length = reader.ReadInt32();
            IsotopeClusterTims[] ics = new IsotopeClusterTims[length];
            for (int i = 0; i < length; i++)
            {
                ics[i] = new IsotopeClusterTims(reader);
            }
            reader.Close();
            if (this.isotopeClustersDia == null)
            {
                this.isotopeClustersDia = new Dictionary<int, IsotopeClusterTims[]>();
            }
            this.isotopeClustersDia[index] = ics;
        }

        /// <summary>
        /// Loads from file on first request instead of throwing for a missing key, unlike
        /// GetIsotopeClusterDia and GetIsotopeClusterDia2.
        /// </summary>
        public IsotopeClusterTims[] GetIsotopeClustersDia(int diaInd)
        {
            if (!this.isotopeClustersDia.ContainsKey(diaInd))
            {
                this.ReadIsotopeClustersDia(diaInd);
            }
            return this.isotopeClustersDia[diaInd];
        }

        public void SetIsotopeClustersDia(int diaInd, IsotopeClusterTims[] value)
        {
            this.isotopeClustersDia[diaInd] = value;
        }

        /// <summary>
        /// Writes the array set or loaded for diaInd; the key must be present, since the indexer
        /// throws KeyNotFoundException otherwise.
        /// </summary>
        public void WriteIsotopeClustersDia(int diaInd)
        {
            BinaryWriter writer = FileUtils.GetBinaryWriter(this.isotopeClusterPath + "Dia" + diaInd.ToString());

            var ics = this.isotopeClustersDia[diaInd];
            writer.Write(ics.Length);

            foreach (IsotopeClusterTims ic in ics)
            {
                ic.Write(writer);
            }

            writer.Close();
        }

        /// <summary>
        /// Direct lookup without loading: the indexer throws KeyNotFoundException if the clusters
        /// for diaInd were never loaded or set.
        /// </summary>
        public IsotopeClusterTims GetIsotopeClusterDia2(int index, int diaInd)
        {
            return this.isotopeClustersDia[diaInd][index];
        }

        /// <summary>
        /// Same direct lookup, used by the DIA mass and charge methods, which therefore depend on
        /// an earlier load through GetIsotopeClustersDia or EnsureIsotopeClustersDia.
        /// </summary>
        private IsotopeClusterTims[] GetIsotopeClusterDia(int diaInd)
        {
            return this.isotopeClustersDia[diaInd];
        }

        #endregion

        /// <summary>
        /// DIA form of the raw-point estimate above, reading member peaks from that index's data
        /// file; it also yields NaN when no point counts.
        /// </summary>
        public double GetFullIsotopePatternMassEstimateNoBootstrapBothTimsDia(IsotopeClusterTims ic,
            out double avMass, int diaInd)
        {
            double averageMass = 0;
            double sum = 0;
            avMass = 0;
            int charge = ic.Charge;
            for (int i = 0; i < ic.Count; i++)
            {
                int index = i + ic.IsotopePatternStart;
                if (index < 0)
                {
                    continue;
                }

                int memInd = ic.Members[i];
                TimsPeak peak = this.GetPeakDia(diaInd, memInd);
                foreach (Peak p in peak.Peaks)
                {
                    for (int j = 0; j < p.Count; j++)
                    {
                        double mz = p.MzCentroid[j];
                        if (!double.IsNaN(mz))
                        {
                            double inten = p.OrigIntensityProfile[j];
                            sum += inten;
                            double mass = (mz - Molecule.massProton) * charge;
                            double avDiff = MolUtil.GetAverageDifferenceToMonoisotope(mass, index);
                            averageMass += inten * (mass - avDiff);
                            avMass += inten * mass;
                        }
                    }
                }
            }
            avMass /= sum;
            return averageMass / sum;
        }

        /// <summary>
        /// Loads the index arrays of one DIA index unconditionally, replacing any already stored
        /// for it.
        /// </summary>
        public override void InitDia(int diaInd)
        {
            this.SetIndexDataTimsDia(diaInd);
        }

        /// <summary>
        /// Mirrors GetIsotopeClusterMassEstimate for a DIA index and passes diaInd on to
        /// GetMassEstimateDia. The clusters must be loaded beforehand, because GetIsotopeClusterDia
        /// does not read them.
        /// </summary>
        public double GetIsotopeClusterMassEstimateDia(int isotopeIndex, int diaInd)
        {
            IsotopeCluster ic = this.GetIsotopeClusterDia(diaInd)[isotopeIndex];
            return this.GetMassEstimateDia(new[] { isotopeIndex }, new[] { ic.IsotopePatternStart }, new double[1],
                diaInd);
        }
    }
}
