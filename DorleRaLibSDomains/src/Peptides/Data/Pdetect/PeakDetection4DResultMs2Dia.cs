/*
 * Presents one DIA window of a 4D (retention time and ion mobility) peak list as a standalone peak
 * detection result for deisotoping and multiplet assembly. Data members pass the stored window
 * index to the peak list's window-keyed accessors, so several windows can share one peak list
 * without mixing data. Unlike the MS1 version, clusters and multiplets are returned as stored with
 * no lazy read. The median interpolators live on this object instead of the peak list. Raw data
 * for the window comes from a buffered MS2 layer that sums frames over the window's MS2 indices.
 */
using System.Collections.Generic;
using BaseLibS.Data;
using BaseLibS.Ms;
using BaseLibS.Num;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Features;
using MsLib.Raw;

namespace DorleRaLibS.Domains.Peptides.Data.Pdetect
{
    public class PeakDetection4DResultMs2Dia : IPeakDetection4DResult, IDeisotopable4D
    {
        private readonly PeakListLayerDataTims peakList;
        /// <summary>
        /// Selects both the window's slot in the peak list and its entry in the file's DIA MS2
        /// index table.
        /// </summary>
        private readonly int diaInd;

        public PeakDetection4DResultMs2Dia(PeakListLayerDataTims peakList, int diaInd)
        {
            this.peakList = peakList;
            this.diaInd = diaInd;
        }

        public double[] CenterMz
        {
            get { return peakList.GetCenterMzDia(diaInd); }
            set { peakList.SetCenterMzDia(diaInd, value); }
        }
        public double[] Intensities
        {
            get { return peakList.GetIntensitiesDia(diaInd); }
            set { peakList.SetIntensitiesDia(diaInd, value); }
        }
        public int Count
        {
            get { return peakList.GetPeakCountDia(diaInd); }
        }
        public TimsPeak GetPeak(int i)
        {
            return peakList.GetPeakDia(diaInd, i);
        }
        public long[] FilePos
        {
            // File positions are looked up per window as well.
            get { return peakList.GetFilePos(diaInd); }
        }
        /// <summary>
        /// Frame index bounds are exposed under the RtInds names the interface expects.
        /// </summary>
        public int[] MinRtInds { get { return peakList.GetMinFrameIndsDia(diaInd); } }
        public int[] MaxRtInds { get { return peakList.GetMaxFrameIndsDia(diaInd); } }
        public int[] MinImsInds { get { return peakList.GetMinImsIndsDia(diaInd); } }
        public int[] MaxImsInds { get { return peakList.GetMaxImsIndsDia(diaInd); } }
        public void GetPeaks(HashSet<int> newIndices, Cache<int, DeisotopingTimsPeak> cache)
        {
            peakList.GetPeaksDia(newIndices, cache, diaInd);
        }

        public IsotopeClusterTims[] IsotopeClusters
        {
            get { return peakList.GetIsotopeClustersDia(diaInd); }
            set { peakList.SetIsotopeClustersDia(diaInd, value); }
        }

        public int[] IsotopeClusterIndices
        {
            get { return peakList.GetIsotopeClusterIndicesDia(diaInd); }
            set { peakList.SetIsotopeClusterIndicesDia(diaInd, value); }
        }

        public Dictionary<int, TimsPeak> FillCache(int capacity, IList<IsotopeClusterTims> isotopeClusters, int istart)
        {
            // Same cache fill as MS1, restricted to this window by diaInd.
            return peakList.FillCache(capacity, isotopeClusters, istart, diaInd);
        }
        public int IsotopeClusterCount
        {
            get { return peakList.GetIsotopeClusterCountDia(diaInd); }
        }

        public int[][] IsoClusterIdsByCharge
        {
            get { return peakList.GetIsotopeClusterIdsByChargeDia(diaInd); }
            set { peakList.SetIsotopeClusterIdsByChargeDia(diaInd, value); }
        }

        public void WriteIsotopeClusters()
        {
            peakList.WriteIsotopeClustersDia(diaInd);
        }
        public IsotopeClusterTims GetIsotopeCluster(int index)
        {
            // Uses the separate Dia2 accessor of the peak list.
            return peakList.GetIsotopeClusterDia2(index, diaInd);
        }
        public void WriteMultiplets()
        {
            peakList.WriteMultipletsDia(diaInd);
        }
        public Multiplet[] Multiplets
        {
            get { return peakList.GetMultipletsDia(diaInd); }
            set { peakList.SetMultipletsDia(diaInd, value); }
        }
        public double GetFullIsotopePatternMassEstimateNoBootstrapBothTims(IsotopeClusterTims ic, out double avMass)
        {
            return peakList.GetFullIsotopePatternMassEstimateNoBootstrapBothTimsDia(ic, out avMass, diaInd);
        }

        public void RegisterMultiplets(BasicParams mqpar, RawFileLayer rawFile)
        {
            // diaInd must be a valid position in the file's DIA MS2 index table, or the lookup
            // fails.
            var ms2Inds = rawFile.GetDiaMs2IndicesTims()[diaInd];
            var numIms = rawFile.Ms1MaxNumIms;
            // Spans mobility indices 0 to Ms1MaxNumIms and matches the layer built in GetRawLayer,
            // so multiplets are assembled on the same raw view that GetRawLayer returns.
            var rawLayerMs2 = new RawLayerMs2TimsWindowSummedFrames(rawFile, ms2Inds, 0, numIms, double.NaN, double.NaN, double.NaN);
            rawLayerMs2.Buffered = true;
            LabelAssemblyTims.RegisterMultiplets(mqpar, rawLayerMs2, this);
        }

        public int[][] GetIsoClusterIdsByCharge(int minCharge, int maxCharge)
        {
            // Computed on the first call for this window and reused after that; later charge
            // bounds are ignored.
            if (!peakList.isotopeClusterIdsByChargeDia.ContainsKey(diaInd))
            {
                peakList.isotopeClusterIdsByChargeDia.Add(diaInd, DeisotopingTims.SortIsotopeClusterIndicesByCharge(minCharge, maxCharge, IsotopeClusters));
            }
            return peakList.isotopeClusterIdsByChargeDia[diaInd];
        }

        /// <summary>
        /// Window index as text, e.g. window 3 gives "3", so per-window output files do not
        /// collide.
        /// </summary>
        public string FileSuffix { get { return diaInd.ToString(); } }
        /// <summary>
        /// Auto-properties, so these values exist only on this adapter instance and are not written
        /// to the peak list.
        /// </summary>
        public Dictionary<int, LinearInterpolator> Medians10 { get; set; }
        public Dictionary<int, LinearInterpolator> Medians20 { get; set; }
        public Dictionary<int, LinearInterpolator> Medians21 { get; set; }
        public RawLayer GetRawLayer(RawFileLayer rawFile)
        {
            var ms2Inds = rawFile.GetDiaMs2IndicesTims()[diaInd];
            var numIms = rawFile.Ms1MaxNumIms;
            return new RawLayerMs2TimsWindowSummedFrames(rawFile, ms2Inds, 0, numIms, double.NaN, double.NaN, double.NaN) { Buffered = true };
        }
        public double GetIsotopeClusterMassEstimate(int isoClusterIndex)
        {
            return peakList.GetIsotopeClusterMassEstimateDia(isoClusterIndex, diaInd);
        }
        /// <summary>
        /// No quartiles are written for DIA windows.
        /// </summary>
        public void WriteQuartiles()
        {
        }
    }
}
