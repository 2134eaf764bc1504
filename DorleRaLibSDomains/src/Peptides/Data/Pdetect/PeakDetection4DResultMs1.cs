/*
 * Presents the MS1 part of a 4D (retention time and ion mobility) peak list as a peak detection
 * result for deisotoping and multiplet assembly. Most members forward straight to the peak list's
 * own properties. Isotope clusters and multiplets load lazily: when the peak list's copy is null,
 * the getter first asks the peak list to read it and then returns it. Charge-sorted cluster ids
 * are computed once and kept on the peak list, which also serves as this result's persistent store
 * for the median interpolators.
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
    public class PeakDetection4DResultMs1 : IPeakDetection4DResult, IDeisotopable4D
    {
        /// <summary>
        /// Single owner of all MS1 data; the adapter adds only lazy loading and defaults.
        /// </summary>
        private readonly PeakListLayerDataTims peakList;

        public PeakDetection4DResultMs1(PeakListLayerDataTims peakList)
        {
            this.peakList = peakList;
        }

        public double[] CenterMz
        {
            get { return peakList.CenterMz; }
            set { peakList.CenterMz = value; }
        }
        public double[] Intensities
        {
            get { return peakList.Intensities; }
            set { peakList.Intensities = value; }
        }
        public TimsPeak GetPeak(int i)
        {
            return peakList.GetPeak(i);
        }
        public int[] MinRtInds { get { return peakList.MinRtInds; } }
        public int[] MaxRtInds { get { return peakList.MaxRtInds; } }
        public int[] MinImsInds { get { return peakList.MinImsInds; } }
        public int[] MaxImsInds { get { return peakList.MaxImsInds; } }
        public void GetPeaks(HashSet<int> newIndices, Cache<int, DeisotopingTimsPeak> cache)
        {
            peakList.GetPeaks(newIndices, cache);
        }
        public int Count
        {
            get { return peakList.Count; }
        }
        public long[] FilePos
        {
            get { return peakList.FilePos; }
        }

        public IsotopeClusterTims[] IsotopeClusters
        {
            get
            {
                // Null marks clusters as not yet loaded, so the first get triggers a read; setting
                // null makes the next get read again.
                if (peakList.IsotopeClusters == null)
                {
                    peakList.ReadIsotopeClusters();
                }
                return peakList.IsotopeClusters;
            }
            set { peakList.IsotopeClusters = value; }
        }

        public int[] IsotopeClusterIndices
        {
            get { return peakList.IsotopeClusterIndices; }
            set { peakList.IsotopeClusterIndices = value; }
        }

        public Dictionary<int, TimsPeak> FillCache(int capacity, IList<IsotopeClusterTims> isotopeClusters, int istart)
        {
            // -1 in the last argument is where the DIA variant passes its window index.
            return peakList.FillCache(capacity, isotopeClusters, istart, -1);
        }
        public int IsotopeClusterCount
        {
            get { return peakList.IsotopeClusterCount; }
        }

        public int[][] IsoClusterIdsByCharge
        {
            get { return peakList.IsoClusterIdsByCharge; }
            set { peakList.IsoClusterIdsByCharge = value; }
        }

        public void WriteIsotopeClusters()
        {
            peakList.WriteIsotopeClusters();
        }
        public IsotopeClusterTims GetIsotopeCluster(int index)
        {
            return peakList.GetIsotopeCluster(index);
        }
        public void WriteMultiplets()
        {
            peakList.WriteMultiplets();
        }
        public Multiplet[] Multiplets
        {
            get
            {
                // Same lazy pattern as IsotopeClusters: a null field triggers ReadMultiplets on
                // first access.
                if (peakList.Multiplets == null)
                {
                    peakList.ReadMultiplets();
                }
                return peakList.Multiplets;
            }
            set { peakList.Multiplets = value; }
        }
        public double GetFullIsotopePatternMassEstimateNoBootstrapBothTims(IsotopeClusterTims ic, out double avMass)
        {
            return peakList.GetFullIsotopePatternMassEstimateNoBootstrapBothTims(ic, out avMass);
        }

        public void RegisterMultiplets(BasicParams mqpar, RawFileLayer rawFile)
        {
            // Builds a fresh MS1 raw layer over the file and passes this result, so multiplets
            // registered by LabelAssemblyTims are stored back into this peak list.
            LabelAssemblyTims.RegisterMultiplets(mqpar, new RawLayerMs1(rawFile), this);
        }
        public int[][] GetIsoClusterIdsByCharge(int minCharge, int maxCharge)
        {
            // Goes through the IsotopeClusters getter, which may read clusters first; once stored,
            // or if set earlier through IsoClusterIdsByCharge, the charge bounds are ignored.
            return peakList.IsoClusterIdsByCharge ?? (peakList.IsoClusterIdsByCharge = DeisotopingTims.SortIsotopeClusterIndicesByCharge(minCharge, maxCharge, IsotopeClusters));
        }
        public string FileSuffix
        {
            // Empty suffix for MS1; the DIA variant uses its window index here.
            get { return ""; }
        }
        public Dictionary<int, LinearInterpolator> Medians10
        {
            get { return peakList.Medians10; }
            set { peakList.Medians10 = value; }
        }
        public Dictionary<int, LinearInterpolator> Medians20
        {
            get { return peakList.Medians20; }
            set { peakList.Medians20 = value; }
        }
        public Dictionary<int, LinearInterpolator> Medians21
        {
            get { return peakList.Medians21; }
            set { peakList.Medians21 = value; }
        }
        public RawLayer GetRawLayer(RawFileLayer rawFile)
        {
            // Creates a new layer on each call; nothing is cached.
            return new RawLayerMs1(rawFile);
        }

        public double GetIsotopeClusterMassEstimate(int isoClusterIndex)
        {
            return peakList.GetIsotopeClusterMassEstimate(isoClusterIndex);
        }
        public void WriteQuartiles()
        {
            peakList.WriteQuartiles();
        }
    }
}
