/*
 * Keeps a raw file's peak lists as two polarity layers, stored under the "p0" and "n0" subfolders
 * of a per-file folder. PeakListLayerData adds isotope clusters to the generic layer. There is one
 * cluster set for MS1 and one per DIA window, and each set is written to its own binary file and
 * read back into memory on first use. Masses are estimated from cluster members as
 * intensity-weighted averages. Several passes read the sequential peak file from its start and can
 * rewrite it in place through a temporary file, for example to correct masses or to merge peaks.
 * Dispose releases both layers and any clusters held in memory.
 */
namespace DorleRaLibS.Domains.Peptides.Data.PlistData
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using BaseLibS.Num;
    using BaseLibS.Util;
    using DorleRaLibS.Data;
    using DorleRaLibS.Domains.Peptides.Basic;
    using DorleRaLibS.Domains.Peptides.Features;
    using DorleRaLibS.Domains.Peptides.Data.Pdetect;
    using DorleRaLibS.Domains.Peptides.Data.RunTypes;
    using DorleRaLibS.Base;
    using MsLib.Raw;
    using MolUtil = MsLib.Util.MolUtil;

    /// <summary>
    /// Pairs a positive-mode and a negative-mode PeakListLayerData for one raw file and disposes
    /// both together.
    /// </summary>
    public class PeakListData : IDisposable
    {
        /// <summary>
        /// Null after Dispose, so GetLayer then returns null.
        /// </summary>
        private PeakListLayerData posLayer;
        private PeakListLayerData negLayer;

        /// <summary>
        /// For folder "F" and name "R" the positive layer base path is F/R/p0/R and the negative
        /// one is F/R/n0/R. Both folders are created before the layers are built, so the layers'
        /// files have a directory to live in.
        /// </summary>
        public PeakListData(string rawFileFolder, string rawFileName)
        {
            var posPath = Path.Combine(rawFileFolder, rawFileName, "p0");
            var negPath = Path.Combine(rawFileFolder, rawFileName, "n0");
            var posLayerPath = Path.Combine(posPath, rawFileName);
            var negLayerPath = Path.Combine(negPath, rawFileName);
            if (!Directory.Exists(posPath))
            {
                Directory.CreateDirectory(posPath);
            }

            if (!Directory.Exists(negPath))
            {
                Directory.CreateDirectory(negPath);
            }

            this.posLayer = new PeakListLayerData(posLayerPath);
            this.negLayer = new PeakListLayerData(negLayerPath);
        }

        /// <summary>
        /// true selects the positive layer and false the negative one.
        /// </summary>
        public PeakListLayerData GetLayer(bool positiveMode)
        {
            return positiveMode ? this.posLayer : this.negLayer;
        }

        /// <summary>
        /// The null-conditional calls let Dispose run more than once without throwing.
        /// </summary>
        public void Dispose()
        {
            this.posLayer?.Dispose();
            this.posLayer = null;
            this.negLayer?.Dispose();
            this.negLayer = null;
        }
    }

    /// <summary>
    /// Same folder layout as PeakListData, but it holds PeakListLayerDataTims layers and passes
    /// them an init flag.
    /// </summary>
    public class PeakListDataTims : IDisposable
    {
        private PeakListLayerDataTims posLayer;
        private PeakListLayerDataTims negLayer;

        /// <summary>
        /// Defaults the init flag to true.
        /// </summary>
        public PeakListDataTims(string rawFileFolder, string rawFileName) : this(rawFileFolder, rawFileName, true) { }

        public PeakListDataTims(string rawFileFolder, string rawFileName, bool init)
        {
            var posPath = Path.Combine(rawFileFolder, rawFileName, "p0");
            var negPath = Path.Combine(rawFileFolder, rawFileName, "n0");
            var posLayerPath = Path.Combine(posPath, rawFileName);
            var negLayerPath = Path.Combine(negPath, rawFileName);
            if (!Directory.Exists(posPath))
            {
                Directory.CreateDirectory(posPath);
            }

            if (!Directory.Exists(negPath))
            {
                Directory.CreateDirectory(negPath);
            }

            this.posLayer = new PeakListLayerDataTims(posLayerPath, init);
            this.negLayer = new PeakListLayerDataTims(negLayerPath, init);
        }

        public PeakListLayerDataTims GetLayer(bool positiveMode)
        {
            return positiveMode ? this.posLayer : this.negLayer;
        }

        public void Dispose()
        {
            this.posLayer?.Dispose();
            this.posLayer = null;
            this.negLayer?.Dispose();
            this.negLayer = null;
        }
    }

    /// <summary>
    /// A layer that adds MS1 and per-DIA-window isotope clusters to the generic peak list layer,
    /// along with mass estimates, peak access by index and whole-file rewrite passes.
    /// </summary>
    public class PeakListLayerData : GenericPeakListLayerData
    {
        /// <summary>
        /// Cache behind HasMsms; it stays null until that property is first read.
        /// </summary>
        private bool[] hasMsms;
        /// <summary>
        /// Maps a DIA window index to that window's clusters. Entries come from
        /// ReadIsotopeClustersDia, and WriteIsotopeClustersDia removes them once they are saved.
        /// </summary>
        internal Dictionary<int, IsotopeCluster[]> isotopeClustersDia = new Dictionary<int, IsotopeCluster[]>();

        public PeakListLayerData(string basePath) : base(basePath) { }

        public IsotopeCluster[] IsotopeClusters { get; set; }

        /// <summary>
        /// diaIndex 0 means MS1 and any k &gt; 0 means DIA window k-1. For example, diaIndex 3
        /// reads dataPath + ".dia2" and the peaks file ending ".dia2i", then saves window 2's
        /// clusters. The DIA branch always passes false for the NeuCode flag. DIA runs use
        /// diaMinPeakLen as the minimum length, and all other runs use minPeakLen.
        /// </summary>
        public void FindIsotopeClusters(GroupParams param, bool isNeucode, bool useMsms, int diaIndex)
        {
            int minLen = param.lcmsRunType.IsDia ? param.diaMinPeakLen : param.minPeakLen;
            if (diaIndex == 0)
            {
                Deisotoping.FindIsotopeClusters(1, (byte)param.maxCharge, param.isotopeTimeCorrelation, param.theorIsotopeCorrelation,
                    new PeakDetection3DResultMs1(this, useMsms), this.dataPath, param.isotopeMatchTol, param.isotopeMatchTolInPpm,
                    this.basePath + MsLib.Util.Suffix.peaksI, isNeucode, param.isotopeValleyFactor, true, checkMassDeficit: param.checkMassDeficit, minLen: minLen, isDia: param.lcmsRunType.IsDia);
                // The MS1 branch releases the data readers after deisotoping.
                this.DisposeDataReaders();
            }
            else
            {
                int diaInd = diaIndex - 1;
                Deisotoping.FindIsotopeClusters(1, (byte)param.maxCharge, param.isotopeTimeCorrelation, param.theorIsotopeCorrelation,
                    new PeakDetection3DResultMs2Dia(this, diaInd), this.dataPath + ".dia" + diaInd, param.isotopeMatchTol, param.isotopeMatchTolInPpm,
                    this.basePath + MsLib.Util.Suffix.peaks + ".dia" + diaInd + 'i', false, param.isotopeValleyFactor, false, checkMassDeficit: param.checkMassDeficit,
                    minLen: minLen, isDia: true);
                // WriteIsotopeClustersDia looks up isotopeClustersDia[diaInd], so that entry must
                // exist by now or the lookup throws KeyNotFoundException.
                this.WriteIsotopeClustersDia(diaInd);
            }
        }

        /// <summary>
        /// Label partner output goes under basePath1 with the peaksT2 suffix, not under this
        /// layer's own basePath. MS1 peaks are read without MS/MS.
        /// </summary>
        public void FindLabelPartners(LcmsRunType lcmsRunType, BasicParams mqpar, GroupParams param, int maxTolerance, BaseLibS.Ms.RawFileLayer rawFile, string basePath1)
        {
            LabelAssembly.FindLabelPartners(mqpar, param, maxTolerance, new RawLayerMs1(rawFile), new PeakDetection3DResultMs1(this, false), basePath1 + MsLib.Util.Suffix.peaksT2);
        }

        /// <summary>
        /// Loads every MS1 cluster from file on first call. A negative index returns null, but only
        /// after that load. An index past the end throws.
        /// </summary>
        public IsotopeCluster GetIsotopeCluster(int index)
        {
            if (this.IsotopeClusters == null)
            {
                this.ReadIsotopeClusters();
            }

            return index < 0 ? null : this.IsotopeClusters[index];
        }

        /// <summary>
        /// Reads the window's cluster file if the window is not cached. Unlike
        /// EnsureIsotopeClustersDia, any read error propagates here.
        /// </summary>
        public IsotopeCluster GetIsotopeClusterDia(int isoIndex, int diaIndex)
        {
            if (!this.isotopeClustersDia.ContainsKey(diaIndex))
            {
                this.ReadIsotopeClustersDia(diaIndex);
            }

            return isoIndex < 0 ? null : this.isotopeClustersDia[diaIndex][isoIndex];
        }

        public override IsotopeCluster GetGenericIsotopeCluster(int index)
        {
            return this.GetIsotopeCluster(index);
        }

        public override int[] GetIsotopeClusterMembers(int index)
        {
            return this.GetIsotopeCluster(index).Members;
        }

        public override int GetIsotopeClusterChargeDia(int i, int diaInd)
        {
            return this.GetIsotopeClusterDia(i, diaInd).Charge;
        }

        /// <summary>
        /// Uses the MS1 Intensities array. The DIA overload below uses the window's intensities
        /// instead.
        /// </summary>
        public override double GetIsotopeClusterIntensity(int ind, Func<int, GenericPeak> getPeak)
        {
            return this.GetIsotopeClusterIntensity(this.GetIsotopeCluster(ind), getPeak);
        }

        public override double GetIsotopeClusterIntensityDia(int ind, Func<int, GenericPeak> getPeak, int diaIndex)
        {
            return this.GetIsotopeClusterIntensityDia(this.GetIsotopeClusterDia(ind, diaIndex), getPeak, diaIndex);
        }

        internal double GetIsotopeClusterIntensity(IsotopeCluster ic, Func<int, GenericPeak> getPeak)
        {
            return LabelAssembly.GetIsotopeClusterIntensity(ic, this.Intensities, getPeak);
        }

        internal double GetIsotopeClusterIntensityDia(IsotopeCluster ic, Func<int, GenericPeak> getPeak, int index) 
        {
            return LabelAssembly.GetIsotopeClusterIntensity(ic, this.GetIntensitiesDia(index), getPeak);
        }

        public override int GetIsotopeClusterCharge(int index)
        {
            return this.GetIsotopeCluster(index).Charge;
        }

        /// <summary>
        /// File layout is an Int32 count followed by that many serialized clusters, the same layout
        /// WriteIsotopeClusters produces.
        /// </summary>
        public override void ReadIsotopeClusters()
        {
            var br = FileUtils.GetBinaryReader(this.isotopeClusterPath);
            var nmzs = br.ReadInt32();
            this.IsotopeClusters = new IsotopeCluster[nmzs];
            for (int i = 0; i < nmzs; i++)
            {
                this.IsotopeClusters[i] = new IsotopeCluster(br);
            }

            br.Close();
        }

        /// <summary>
        /// The path is isotopeClusterPath + "Dia" + index, for example "...Dia2" for window 2. A
        /// read replaces any cached entry for that window.
        /// </summary>
        public void ReadIsotopeClustersDia(int index)
        {
            var br = FileUtils.GetBinaryReader(this.isotopeClusterPath + "Dia" + index);
            var nmzs = br.ReadInt32();
            var isotopeClusters = new IsotopeCluster[nmzs];
            for (int i = 0; i < nmzs; i++)
            {
                isotopeClusters[i] = new IsotopeCluster(br);
            }

            br.Close();
            if (this.isotopeClustersDia == null)
            {
                this.isotopeClustersDia = new Dictionary<int, IsotopeCluster[]>();
            }

            this.isotopeClustersDia[index] = isotopeClusters;
        }

        /// <summary>
        /// Saves the window's clusters and then drops them from memory, so a later
        /// GetIsotopeClusterDia reloads them from the file.
        /// </summary>
        public void WriteIsotopeClustersDia(int index)
        {
            var bw = FileUtils.GetBinaryWriter(this.isotopeClusterPath + "Dia" + index);
            var ics = this.isotopeClustersDia[index];
            bw.Write(ics.Length);
            foreach (var t in ics)
            {
                t.Write(bw);
            }

            bw.Close();
            this.isotopeClustersDia.Remove(index);
        }

        /// <summary>
        /// A null cluster array is saved as count 0 and becomes an empty array, so the file always
        /// exists after this call.
        /// </summary>
        public override void WriteIsotopeClusters()
        {
            var bw = FileUtils.GetBinaryWriter(this.isotopeClusterPath);
            if (this.IsotopeClusters == null)
            {
                this.IsotopeClusters = new IsotopeCluster[0];
            }

            bw.Write(this.IsotopeClusters.Length);
            foreach (var t in this.IsotopeClusters)
            {
                t.Write(bw);
            }

            bw.Close();
        }

        /// <summary>
        /// Returns a position within Members, not a peak index. For members [10, 11, 12] with
        /// intensities [5, 9, 3] the result is 1, not 11.
        /// </summary>
        public int GetMostIntensePeakIndexOfIsotopeCluster(int ind)
        {
            var ic = this.GetIsotopeCluster(ind);
            var subI = this.Intensities.SubArray(ic.Members);
            return subI.MaxInd();
        }

        public override IsotopeCluster GetIsotopeClusterGeneric(int index)
        {
            return this.GetIsotopeCluster(index);
        }

        /// <summary>
        /// Estimates mass for one cluster, using its own IsotopePatternStart and a one-element
        /// array initialised to 0.
        /// </summary>
        public override double GetIsotopeClusterMassEstimate(int isotopeIndex)
        {
            var isotopeCluster = this.GetIsotopeCluster(isotopeIndex);
            return this.GetIsotopeClusterMassEstimate(new[] { isotopeIndex }, new[] { isotopeCluster.IsotopePatternStart }, new double[1]);
        }

        /// <summary>
        /// The DIA counterpart, which goes through GetMassEstimateDia with the window index.
        /// </summary>
        public double GetIsotopeClusterMassEstimateDia(int isotopeIndex, int diaInd)
        {
            var isotopeCluster = this.GetIsotopeClusterDia(isotopeIndex, diaInd);
            return this.GetMassEstimateDia(new[] { isotopeIndex }, new[] { isotopeCluster.IsotopePatternStart }, new double[1], diaInd);
        }

        /// <summary>
        /// Disposes the base layer first, then each cluster. Because the array is set to null, the
        /// next cluster access reads the file again.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            if (this.IsotopeClusters != null)
            {
                for (int i = 0; i < this.IsotopeClusters.Length; i++)
                {
                    if (this.IsotopeClusters[i] != null)
                    {
                        this.IsotopeClusters[i].Dispose();
                        this.IsotopeClusters[i] = null;
                    }
                }

                this.IsotopeClusters = null;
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
        /// A missing or unreadable file is ignored and no entry is added. In that case the lookup
        /// in GetIsotopeClusterCountDia throws KeyNotFoundException.
        /// </summary>
        public override void EnsureIsotopeClustersDia(int index) 
        {
            if (this.isotopeClustersDia == null)
            {
                this.isotopeClustersDia = new Dictionary<int, IsotopeCluster[]>();
            }

            if (!this.isotopeClustersDia.ContainsKey(index))
            {
                try
                {
                    this.ReadIsotopeClustersDia(index);
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Reading the count loads the MS1 clusters if they are not loaded yet.
        /// </summary>
        public override int IsotopeClusterCount
        {
            get
            {
                this.EnsureIsotopeClusters();
                return this.IsotopeClusters.Length;
            }
        }

        public override int GetIsotopeClusterCountDia(int index) 
        {
            this.EnsureIsotopeClustersDia(index);
            return this.isotopeClustersDia[index].Length;
        }

        /// <summary>
        /// Built once from MsmsMatches: true where a match array is non-null and non-empty. Later
        /// reads return the same array.
        /// </summary>
        public bool[] HasMsms
        {
            get
            {
                if (this.hasMsms == null)
                {
                    this.hasMsms = new bool[this.PeakCount];
                    for (int i = 0; i < this.hasMsms.Length; i++)
                    {
                        var m = this.MsmsMatches[i];
                        this.hasMsms[i] = m != null && m.Length > 0;
                    }
                }
                return this.hasMsms;
            }
        }

        /// <summary>
        /// Member i has isotope number i + isotopePatternStart, and only members with a number of 0
        /// or more count. For example, with start -1, member 0 is skipped and member 1 is treated
        /// as monoisotopic. Each m/z becomes a neutral mass, (mz - proton mass) * charge; for m/z
        /// 500.5 at charge 2 that is about 998.99. The average spacing to the monoisotope for that
        /// isotope number is subtracted, and the result is weighted by the peak intensity.
        /// </summary>
        public override double GetFullIsotopePatternMassEstimateNoBootstrap(int isotopeClusterIndex, int isotopePatternStart, out double intensity, out int npoints, out int firstScanInd, out int lastScanInd, out int niso)
        {
            var ic = this.GetIsotopeCluster(isotopeClusterIndex);
            double sum = 0;
            intensity = 0;
            npoints = 0;
            niso = 0;
            var charge = ic.Charge;
            // These sentinels are returned unchanged when no member passes the filter.
            firstScanInd = int.MaxValue;
            lastScanInd = int.MinValue;
            for (int i = 0; i < ic.Count; i++)
            {
                if (i + isotopePatternStart >= 0)
                {
                    var index = ic.Members[i];
                    // Each call seeks and reads the peak from disk and returns the calibrated
                    // average m/z.
                    var mz = this.GetMz(index, out var npeak, out var fsi, out var lsi, intensity: ic.Intensity);
                    var mass = (mz - BaseLibS.Mol.Molecule.massProton) * charge;
                    sum += this.Intensities[index] * (mass - MolUtil.GetAverageDifferenceToMonoisotope(mass, i + isotopePatternStart));
                    intensity += this.Intensities[index];
                    firstScanInd = Math.Min(fsi, firstScanInd);
                    lastScanInd = Math.Max(lsi, lastScanInd);
                    npoints += npeak;
                    niso++;
                }
            }

            // This fallback only changes the result when the skipped members (negative isotope
            // numbers) carry intensity. It includes every member and uses a linear shift of
            // isotope number times the one-isotope spacing. It does not update npoints, niso or
            // the scan range.
            if (intensity == 0)
            {
                for (int i = 0; i < ic.Count; i++)
                {
                    var index = ic.Members[i];
                    var mz = this.GetMz(index, out var npeak, out _, out _, intensity: ic.Intensity);
                    var mass = (mz - BaseLibS.Mol.Molecule.massProton) * charge;
                    sum += this.Intensities[index] * (mass - (i + isotopePatternStart) * MolUtil.GetAverageDifferenceToMonoisotope(mass, 1));
                    intensity += this.Intensities[index];
                }
            }

            // If every member intensity is zero, sum is zero too and the division gives NaN.
            var r = sum / intensity;
            return r;
        }

        /// <summary>
        /// Same algorithm as GetFullIsotopePatternMassEstimateNoBootstrap but on raw m/z. The
        /// intensity handed to GetMzUncalibrated has no effect there.
        /// </summary>
        public override double GetFullIsotopePatternMassEstimateNoBootstrapUncalibrated(int isotopeClusterIndex, int isotopePatternStart, out double intensity, out int npoints, out int firstScanInd, out int lastScanInd, out int niso)
        {
            var ic = this.GetIsotopeCluster(isotopeClusterIndex);
            double sum = 0;
            intensity = 0;
            npoints = 0;
            niso = 0;
            var charge = ic.Charge;
            firstScanInd = int.MaxValue;
            lastScanInd = int.MinValue;
            for (int i = 0; i < ic.Count; i++)
            {
                if (i + isotopePatternStart >= 0)
                {
                    var index = ic.Members[i];
                    var mz = this.GetMzUncalibrated(index, out var npeak, out var fsi, out var lsi, intensity: ic.Intensity);
                    var mass = (mz - BaseLibS.Mol.Molecule.massProton) * charge;
                    sum += this.Intensities[index] * (mass - MolUtil.GetAverageDifferenceToMonoisotope(mass, i + isotopePatternStart));
                    intensity += this.Intensities[index];
                    firstScanInd = Math.Min(fsi, firstScanInd);
                    lastScanInd = Math.Max(lsi, lastScanInd);
                    npoints += npeak;
                    niso++;
                }
            }

            if (intensity == 0)
            {
                for (int i = 0; i < ic.Count; i++)
                {
                    var index = ic.Members[i];
                    var mz = this.GetMzUncalibrated(index, out var npeak, out _, out _, intensity: ic.Intensity);
                    var mass = (mz - BaseLibS.Mol.Molecule.massProton) * charge;
                    sum += this.Intensities[index] * (mass - ((i + isotopePatternStart) * MolUtil.GetAverageDifferenceToMonoisotope(mass, 1)));
                    intensity += this.Intensities[index];
                }
            }
            var r = sum / intensity;
            return r;
        }

        /// <summary>
        /// DIA version of the estimate that reports no scan range or isotope count. Unlike the MS1
        /// versions, its fallback pass also adds to npoints.
        /// </summary>
        public override double GetFullIsotopePatternMassEstimateNoBootstrapDia(int isotopeClusterIndex, int isotopePatternStart, out double intensity, out int npoints, int diaInd) 
        {
            var ic = this.GetIsotopeClusterDia(isotopeClusterIndex, diaInd);
            double sum = 0;
            intensity = 0;
            npoints = 0;
            var charge = ic.Charge;
            for (int i = 0; i < ic.Count; i++)
            {
                if (i + isotopePatternStart >= 0)
                {
                    var index = ic.Members[i];
                    var mz = this.GetMzDia(index, out var npeak, out var fsi, out var lsi, intensity: ic.Intensity, diaInd: diaInd);
                    var mass = (mz - BaseLibS.Mol.Molecule.massProton) * charge;
                    sum += this.GetIntensitiesDia(diaInd)[index] * (mass - MolUtil.GetAverageDifferenceToMonoisotope(mass, i + isotopePatternStart));
                    intensity += this.GetIntensitiesDia(diaInd)[index];
                    npoints += npeak;
                }
            }

            if (intensity == 0)
            {
                for (int i = 0; i < ic.Count; i++)
                {
                    var index = ic.Members[i];
                    var mz = this.GetMzDia(index, out var npeak, out _, out _, intensity: ic.Intensity, diaInd: diaInd);
                    var mass = (mz - BaseLibS.Mol.Molecule.massProton) * charge;
                    sum += this.GetIntensitiesDia(diaInd)[index] * (mass - (i + isotopePatternStart) * MolUtil.GetAverageDifferenceToMonoisotope(mass, 1));
                    intensity += this.GetIntensitiesDia(diaInd)[index];
                    npoints += npeak;
                }
            }
            var r = sum / (double)intensity;
            return r;
        }

        /// <summary>
        /// Opens the reader on first use and seeks to the stored byte offset of the peak. Each call
        /// returns a new Peak; GetMz disposes the ones it reads.
        /// </summary>
        public Peak GetPeak(int index)
        {
            if (this.dataReader == null)
            {
                this.InitReader();
            }

            this.dataReader.BaseStream.Seek(this.FilePos[index], SeekOrigin.Begin);
            return new Peak(this.dataReader);
        }

        /// <summary>
        /// Each DIA window keeps its own reader and offset table.
        /// </summary>
        public Peak GetPeakDia(int diaIndex, int peakIndex)
        {
            if (!this.dataReaderDia.ContainsKey(diaIndex))
            {
                this.InitReaderDia(diaIndex);
            }

            this.dataReaderDia[diaIndex].BaseStream.Seek(this.GetFilePos(diaIndex)[peakIndex], SeekOrigin.Begin);
            return new Peak(this.dataReaderDia[diaIndex]);
        }

        /// <summary>
        /// Reads every peak in file order, because a peak's start is only known after reading the
        /// one before it. Only the requested indices are kept, and the rest are read and dropped.
        /// The peak count comes from FilePos.Length.
        /// </summary>
        public Dictionary<int, GenericPeak> GetPeaks(HashSet<int> indices)
        {
            if (this.dataReader?.BaseStream == null)
            {
                this.InitReader();
            }

            this.dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            var result = new Dictionary<int, GenericPeak>();
            for (int i = 0; i < this.FilePos.Length; i++)
            {
                var p = new Peak(this.dataReader);
                if (indices.Contains(i))
                {
                    result.Add(i, p);
                }
            }

            return result;
        }

        /// <summary>
        /// Uses the separate NeuCode reader and offset table.
        /// </summary>
        public Peak GetPeakNeucode(int index)
        {
            if (this.dataReaderNeucode == null)
            {
                this.InitReaderNeucode();
            }

            this.dataReaderNeucode.BaseStream.Seek(this.FilePosNeucode[index], SeekOrigin.Begin);
            return new Peak(this.dataReaderNeucode);
        }

        /// <summary>
        /// Builds the two sides for RatioCalculation.Vectorize. Side 0 comes from ic1's standard
        /// members at approxMass and holds calibrated neutral masses plus each peak's original
        /// intensity profile and scan indices. Side 1 is supplied by the caller. Calibration is
        /// loaded first so that GetMz applies it.
        /// </summary>
        public Dictionary<Tuple<int, int>, double>[] Vectorize(IsotopeCluster ic1, double[][] diffDistr1, double[] masses2, float[][] intens2, int[][] scanIndices2, double[][] diffDistr2, double approxMass)
        {
            if (this.MzDependentCalibration == null)
            {
                this.ReadCalibration();
            }

            var masses = new double[2][];
            var intens = new float[2][][];
            var ind = new int[2][][];
            var charge = ic1.Charge;
            var membs = ic1.GetStandardMembers(approxMass);
            masses[0] = new double[membs.Length];
            intens[0] = new float[membs.Length][];
            ind[0] = new int[membs.Length][];
            for (int i = 0; i < membs.Length; i++)
            {
                masses[0][i] = charge * (this.GetMz(membs[i], intensity: ic1.Intensity) - BaseLibS.Mol.Molecule.massProton);
                var peak = this.GetPeak(membs[i]);
                intens[0][i] = peak.OrigIntensityProfile;
                ind[0][i] = peak.ScanIndices;
            }

            masses[1] = masses2;
            intens[1] = intens2;
            ind[1] = scanIndices2;
            return RatioCalculation.Vectorize(masses, intens, ind, charge, new[] { diffDistr1, diffDistr2 }, new int[2]);
        }

        /// <summary>
        /// Same computation as GetMz, but on a peak the caller already holds; disposing that peak
        /// is left to the caller.
        /// </summary>
        public override double GetMzNodispose(GenericPeak p, out int npoints, out int firstScanInd, out int lastScanInd, double intensity)
        {
            npoints = p.Count;
            firstScanInd = p.FirstScanIndex;
            lastScanInd = p.LastScanIndex;
            return p.CalcAverageMz(this.MzDependentCalibration, this.intensDependentCalibration, massRecalibrationInPpm: this.MassRecalibrationInPpm, intensity: intensity);
        }

        /// <summary>
        /// Reads the peak, computes its calibrated, intensity-dependent average m/z, and disposes
        /// the peak before returning.
        /// </summary>
        public override double GetMz(int peakIndex, out int npoints, out int firstScanInd, out int lastScanInd, double intensity)
        {
            var p = this.GetPeak(peakIndex);
            npoints = p.Count;
            firstScanInd = p.FirstScanIndex;
            lastScanInd = p.LastScanIndex;
            var result = p.CalcAverageMz(this.MzDependentCalibration, this.intensDependentCalibration, massRecalibrationInPpm: this.MassRecalibrationInPpm, intensity: intensity);
            p.Dispose();
            return result;
        }

        /// <summary>
        /// Returns raw average m/z and ignores the intensity argument and the calibration tables.
        /// </summary>
        public override double GetMzUncalibrated(int peakIndex, out int npoints, out int firstScanInd, out int lastScanInd, double intensity)
        {
            var p = this.GetPeak(peakIndex);
            npoints = p.Count;
            firstScanInd = p.FirstScanIndex;
            lastScanInd = p.LastScanIndex;
            var result = p.CalcAverageMzUncalibrated();
            p.Dispose();
            return result;
        }

        /// <summary>
        /// Calibrated m/z for a peak of one DIA window, read through that window's reader.
        /// </summary>
        public override double GetMzDia(int peakIndex, out int npoints, out int firstScanInd, out int lastScanInd, double intensity, int diaInd) 
        {
            var p = this.GetPeakDia(diaInd, peakIndex);
            npoints = p.Count;
            firstScanInd = p.FirstScanIndex;
            lastScanInd = p.LastScanIndex;
            var result = p.CalcAverageMz(this.MzDependentCalibration, this.intensDependentCalibration, massRecalibrationInPpm: this.MassRecalibrationInPpm, intensity: intensity);
            p.Dispose();
            return result;
        }

        /// <summary>
        /// A single sequential pass that lets each peak add to A, b and valid. The reader is closed
        /// at the end, so the next GetPeak reopens it through InitReader.
        /// </summary>
        public void CalcCalibrationMatrix(double[,] A, double[] b, bool[] valid)
        {
            if (this.dataReader == null)
            {
                this.InitReader();
            }
            else
            {
                this.dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            }

            for (int i = 0; i < this.PeakCount; i++)
            {
                var p = new Peak(this.dataReader);
                p.CalcCalibrationMatrix(A, b, valid);
            }

            if (this.dataReader != null)
            {
                this.dataReader.Close();
                this.dataReader = null;
            }
        }

        /// <summary>
        /// Every corrected peak goes to a temporary file first, and the data file is replaced only
        /// after the whole pass completes.
        /// </summary>
        public override void CorrectMasses(double[] scanDependentCali, bool isPpm, BaseLibS.Ms.IntensityDetermination intensityDetermination)
        {
            var dataPathTmp = this.dataPath + MsLib.Util.Suffix.tmp1;
            var bw = FileUtils.GetBinaryWriter(dataPathTmp);
            if (this.dataReader == null)
            {
                this.InitReader();
            }
            else
            {
                // A reader left mid-file by an earlier seek is rewound before the sequential pass.
                this.dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            }

            for (int i = 0; i < this.PeakCount; i++)
            {
                var p = new Peak(this.dataReader);
                p.CorrectMasses(scanDependentCali, isPpm, intensityDetermination);
                p.Write(bw);
            }

            bw.Close();
            // The reader holds the old data file open, so it is closed before the delete.
            if (this.dataReader != null)
            {
                this.dataReader.Close();
                this.dataReader = null;
            }

            File.Delete(this.dataPath);
            File.Move(dataPathTmp, this.dataPath);
        }

        /// <summary>
        /// peakInds must be sorted ascending for Array.BinarySearch. A key already in the cache
        /// makes Dictionary.Add throw. The reader is left open at the end of the file.
        /// </summary>
        public void ReadPeaks(Dictionary<int, Peak> cache, int[] peakInds)
        {
            if (this.dataReader == null)
            {
                this.InitReader();
            }
            else
            {
                this.dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            }

            for (int i = 0; i < this.PeakCount; i++)
            {
                var p = new Peak(this.dataReader);
                if (Array.BinarySearch(peakInds, i) >= 0)
                {
                    cache.Add(i, p);
                }
            }
        }

        /// <summary>
        /// Same pass as the Dictionary overload, filling a Cache instead. peakInds must again be
        /// sorted ascending.
        /// </summary>
        public override void ReadPeaks(BaseLibS.Data.Cache<int, GenericPeak> cache, int[] peakInds)
        {
            if (this.dataReader == null)
            {
                this.InitReader();
            }
            else
            {
                this.dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            }

            for (int i = 0; i < this.PeakCount; i++)
            {
                var p = new Peak(this.dataReader);
                if (Array.BinarySearch(peakInds, i) >= 0)
                {
                    cache.Add(i, p);
                }
            }
        }

        /// <summary>
        /// Calibration is loaded before the multiplet mass is computed.
        /// </summary>
        public double GetCalibratedMultipletMassDia(int multipletInd, int diaInd) 
        {
            if (this.MzDependentCalibration == null)
            {
                this.ReadCalibration();
            }

            var m = this.GetMultipletDia(multipletInd, diaInd);
            return this.GetCalibratedMultipletMassDia(m, diaInd);
        }

        public int GetMultipletChargeDia(int i, int diaInd)
        {
            return this.GetMultipletChargeDia(this.GetMultipletDia(i, diaInd), diaInd);
        }

        /// <summary>
        /// Sums the window intensities of the multiplet's clusters. Slots holding -1 have no
        /// cluster and are skipped.
        /// </summary>
        public double GetMultipletClusterIntensityDia(int ind, IPeakDetection3DResult layer, int diaInd) 
        {
            var m = this.GetMultipletDia(ind, diaInd);
            var icInds = m.IsotopeClusterIndices;
            double result = 0;
            foreach (var ind1 in icInds)
            {
                if (ind1 == -1)
                {
                    continue;
                }

                var i1 = this.GetIsotopeClusterIntensityDia(ind1, layer.GetPeak, diaInd);
                result += i1;
            }

            return result;
        }

        /// <summary>
        /// Looks up the MS/MS scan first as a multiplet, using the first entry, and then as an
        /// isotope cluster. If neither matches it returns NaN with charge -1. Ion mobility is
        /// always NaN for this layer.
        /// </summary>
        public override double GetRt(int scanNumber, out int charge, out double intens, out double ionMobilityInd) 
        {
            var index = this.GetMultipletInfoForMsmsScanNumber(scanNumber);
            if (index != null)
            {
                var m = index[0];
                var mp = this.GetMultiplet(m);
                charge = this.GetMultipletCharge(m);
                // A multiplet's intensity is the sum over its members.
                intens = mp.Intensities.Sum();
                ionMobilityInd = double.NaN;
                return mp.RetentionTime;
            }
            else
            {
                var ici = this.GetIsotopeIndexForMsmsScanNumber(scanNumber);
                if (ici != -1)
                {
                    var ic = this.GetIsotopeCluster(ici);
                    charge = ic.Charge;
                    intens = ic.Intensity;
                    ionMobilityInd = double.NaN;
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
        }

        /// <summary>
        /// Passes its own cluster lookup, intensities and bulk peak reader to Deisotoping.
        /// </summary>
        public void PrecalcIntensities()
        {
            Deisotoping.PrecalcIntensities(this.IsotopeClusterCount, this.GetIsotopeCluster, this.Intensities, this.GetPeaks);
        }

        /// <summary>
        /// Replaces the in-memory clusters only; WriteIsotopeClusters must be called to save them.
        /// </summary>
        public void CreateIsotopeClusters(IList<int[]> clusterInd, IList<byte> clusterCharges)
        {
            this.IsotopeClusters = FeatureDetectionUtil.CreateIsotopeClusters(clusterInd, clusterCharges, this.CenterMz);
        }

        public override void FindChargePairs(BasicGroupParams par)
        {
            this.FindChargePairs(par, this.GetIsotopeCluster, this.GetPeak);
        }

        public override void InitDia(int diaInd)
        {
        }

        public override void CalcIntensityCorrection(BasicGroupParams par, BaseLibS.Ms.RawFileLayer rawFile)
        {
            this.CalcIntensityCorrection(par, rawFile, this.GetIsotopeCluster);
        }

        /// <summary>
        /// Rewrites the peak file in this order: first every peak not named in peaksToJoin, in
        /// original order, each with Refined false, then one merged peak per group with Refined
        /// true. Peak indices therefore shift. For 5 peaks joined as {1,3}, the new order is 0, 2,
        /// 4, then the merged peak, giving 4 peaks.
        /// </summary>
        public void JoinPeaks(int[][] peaksToJoin, BaseLibS.Ms.IntensityDetermination intensityDetermination, bool hasMassBounds, RawLayer rl)
        {
            var joinedPeakInds = new HashSet<int>();
            for (int i = 0; i < peaksToJoin.Length; i++)
            {
                for (int j = 0; j < peaksToJoin[i].Length; j++)
                {
                    joinedPeakInds.Add(peaksToJoin[i][j]);
                }
            }

            // Peak data goes to dataPath + "_" and replaces the data file at the end. The I, t1
            // and t2 files are written directly under their final names.
            var bw = FileUtils.GetBinaryWriter(this.dataPath + "_");
            var iw = FileUtils.GetBinaryWriter(this.dataPath + MsLib.Util.Suffix.I);
            var t1w = FileUtils.GetBinaryWriter(this.dataPath + MsLib.Util.Suffix.t1);
            var t2w = FileUtils.GetBinaryWriter(this.dataPath + MsLib.Util.Suffix.t2);
            var peakCount = 0;
            // Placeholder count that is overwritten once the real number is known.
            iw.Write(peakCount);
            for (int i = 0; i < this.PeakCount; i++)
            {
                if (!joinedPeakInds.Contains(i))
                {
                    var peak = this.GetPeak(i);
                    peak.Refined = false;
                    var wrtbP = new WritablePeak(peak, rl);
                    wrtbP.WritePeak(bw, iw, t1w, t2w, hasMassBounds, 0, 0);
                    peakCount++;
                }
            }

            foreach (var pks in peaksToJoin)
            {
                var peaks = new Peak[pks.Length];
                for (int j = 0; j < peaks.Length; j++)
                {
                    peaks[j] = this.GetPeak(pks[j]);
                }

                // Builds one peak from the whole group using the given intensity determination.
                var p = new Peak(peaks, intensityDetermination) {Refined = true };
                var wrtbP = new WritablePeak(p, rl);
                wrtbP.WritePeak(bw, iw, t1w, t2w, hasMassBounds, 0, 0);
                peakCount++;
            }

            iw.BaseStream.Seek(0, SeekOrigin.Begin);
            iw.Write(peakCount);
            bw.Close();
            iw.Close();
            t1w.Close();
            t2w.Close();
            // The open reader still holds the old data file, so it is closed before the delete and
            // move.
            this.dataReader?.Close();
            this.dataReader = null;
            File.Delete(this.dataPath);
            File.Move(this.dataPath + "_", this.dataPath);
        }
    }
}
