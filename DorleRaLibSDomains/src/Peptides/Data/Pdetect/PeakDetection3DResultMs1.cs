/*
 * Exposes a PeakListLayerData through IPeakDetection3DResult, so detection and label code can work
 * on MS1 peaks. Every property and method forwards to the peak list, and setters write into it.
 * Changes made through the adapter are therefore seen by anyone else holding the same peak list,
 * and the other way round. Its only state of its own is the useMsms switch and the peak list
 * reference.
 */
using System.Collections.Generic;
using BaseLibS.Num;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Features;

namespace DorleRaLibS.Domains.Peptides.Data.Pdetect {
    /// <summary>
    /// Adapter that routes the detection interface onto the MS1 arrays and methods of a peak
    /// list. All state lives in the peak list. With useMsms, HasMsms tells which peaks have MS/MS
    /// spectra matched to them.
    /// </summary>
    public class PeakDetection3DResultMs1 : IPeakDetection3DResult {
        /// <summary>
        /// The adapter shares this reference rather than copying it, and owns no arrays.
        /// </summary>
        private readonly PeakListLayerData peakList;
        private readonly bool useMsms;

        public PeakDetection3DResultMs1(PeakListLayerData peakList, bool useMsms) {
            this.peakList = peakList;
            this.useMsms = useMsms;
        }

        public double GetCalibratedRtFromRt(double t) {
            return peakList.GetCalibratedRtFromRt(t);
        }

        /// <summary>
        /// Null when the adapter was built with useMsms false, whatever the peak list holds.
        /// </summary>
        public bool[] HasMsms => useMsms ? peakList.HasMsms : null;

        public bool UseMsms => useMsms;

        /// <summary>
        /// Number of peaks, not of clusters or multiplets.
        /// </summary>
        public int Count => peakList.PeakCount;

        public int[] IsotopeClusterIndices {
            get => peakList.IsotopeClusterIndices;
            set => peakList.IsotopeClusterIndices = value;
        }

        /// <summary>
        /// There are no checks: a null index array, or an i outside it, throws from the array
        /// access.
        /// </summary>
        public int GetIsotopeClusterIndex(int i) {
            return peakList.IsotopeClusterIndices[i];
        }

        /// <summary>
        /// Every peak gets -1.
        /// </summary>
        public int GetCustomPeakColorIndex(int i) {
            return -1;
        }

        /// <summary>
        /// The stored arrays, sorted by charge from the clusters the first time they are asked for.
        /// </summary>
        public int[][] GetIsoClusterIdsByCharge(int minCharge, int maxCharge) {
            // The result is cached on the peak list, so minCharge and maxCharge matter only on the
            // first call. A later call with another range gets the old arrays until
            // SetIsoClusterIdsByCharge replaces them. This adapter is passed in, so the sort reads
            // clusters through it.
            return peakList.IsoClusterIdsByCharge ??
                   (peakList.IsoClusterIdsByCharge = Deisotoping.SortIsotopeClusterIndicesByCharge(minCharge, maxCharge, this));
        }

        public void SetIsoClusterIdsByCharge(int[][] value) {
            peakList.IsoClusterIdsByCharge = value;
        }

        public Peak GetPeak(int i) {
            return peakList.GetPeak(i);
        }

        public int IsotopeClusterCount => peakList.IsotopeClusterCount;

        public double[] CenterMz {
            get => peakList.CenterMz;
            set => peakList.CenterMz = value;
        }

        public double[] Intensities {
            get => peakList.Intensities;
            set => peakList.Intensities = value;
        }

        /// <summary>
        /// Write-only here; multiplets are read back one at a time through GetMultiplet.
        /// </summary>
        public Multiplet[] Multiplets {
            set => peakList.Multiplets = value;
        }

        public double[] MinTimes {
            get => peakList.MinTimes;
            set => peakList.MinTimes = value;
        }

        public double[] MaxTimes {
            get => peakList.MaxTimes;
            set => peakList.MaxTimes = value;
        }

        public int[] MinRtIndsTmp {
            get => peakList.MinRtIndsTmp;
            set => peakList.MinRtIndsTmp = value;
        }

        public int[] MaxRtIndsTmp {
            get => peakList.MaxRtIndsTmp;
            set => peakList.MaxRtIndsTmp = value;
        }

        public int MultipletCount => peakList.MultipletCount;

        public Dictionary<int, LinearInterpolator> Medians10 {
            get => peakList.Medians10;
            set => peakList.Medians10 = value;
        }

        public Dictionary<int, LinearInterpolator> Medians20 {
            get => peakList.Medians20;
            set => peakList.Medians20 = value;
        }

        public Dictionary<int, LinearInterpolator> Medians21 {
            get => peakList.Medians21;
            set => peakList.Medians21 = value;
        }

        public double GetIsotopeClusterIntensity(int i) {
            // GetPeak is passed as a delegate, so the peak list looks up member peaks through this
            // adapter.
            return peakList.GetIsotopeClusterIntensity(i, GetPeak);
        }

        public IsotopeCluster GetIsotopeCluster(int i) {
            return peakList.GetIsotopeCluster(i);
        }

        public Multiplet GetMultiplet(int i) {
            return peakList.GetMultiplet(i);
        }

        public double GetMultipletIntensity(int i) {
            return peakList.GetMultipletClusterIntensity(i, GetPeak);
        }

        public void WriteQuartiles() {
            peakList.WriteQuartiles();
        }

        public int[] GetPeaksInRectangle(double mzRangeMin, double mzRangeMax, double rtRangeMin, double rtRangeMax,
            bool recalTimes) {
            return peakList.GetPeaksInRectangle(mzRangeMin, mzRangeMax, rtRangeMin, rtRangeMax, recalTimes);
        }

        public int GetMultipletCharge(int index) {
            return peakList.GetMultipletCharge(index);
        }

        public double GetCalibratedMultipletMass(int i) {
            return peakList.GetCalibratedMultipletMass(i);
        }

        public double GetIsotopeClusterMassEstimate(int isoClusterIndex) {
            return peakList.GetIsotopeClusterMassEstimate(isoClusterIndex);
        }

        public Dictionary<int, int> GetMultiplet2ChargePair() {
            // The interface's multiplet-to-charge map is the peak list's multiplet-cluster map
            // under another name.
            return peakList.GetMultipletCluster2ChargePair();
        }

        public void PrecalcIntensities() {
            peakList.PrecalcIntensities();
        }

        public void CreateIsotopeClusters(IList<int[]> clusterInd, IList<byte> clusterCharges) {
            peakList.CreateIsotopeClusters(clusterInd, clusterCharges);
        }
    }
}
