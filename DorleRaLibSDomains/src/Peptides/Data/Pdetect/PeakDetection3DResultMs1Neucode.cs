/*
 * Exposes a peak list's neutron-encoded peak arrays through the peak-detection and deisotoping
 * interfaces, so code written against those interfaces runs on neutron-encoded peaks. Most members
 * forward straight to the wrapped peak list, and writes through the array properties change that
 * list. Cluster and multiplet intensities are summed through GetPeak, which fetches
 * neutron-encoded peaks. PrecalcIntensities and CreateIsotopeClusters read Intensities and
 * CenterMz, so those arrays must be filled before either call.
 */
using System.Collections.Generic;

using BaseLibS.Num;

using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Features;


namespace DorleRaLibS.Domains.Peptides.Data.Pdetect {
    /// <summary>
    /// Thin adapter that routes the detection interface onto the neutron-encoded arrays and methods
    /// of a peak list. All state lives in the peak list.
    /// </summary>
    public class PeakDetection3DResultMs1Neucode : IPeakDetection3DResult, IDeisotopable3D {
        /// <summary>
        /// The wrapped peak list is set once in the constructor. Every getter and setter goes
        /// through it, so any other holder of the same list sees these changes.
        /// </summary>
        private readonly PeakListLayerData peakList;

        public PeakDetection3DResultMs1Neucode(PeakListLayerData peakList) {
            this.peakList = peakList;
        }

        public double GetCalibratedRtFromRt(double t) {
            return peakList.GetCalibratedRtFromRt(t);
        }

        /// <summary>
        /// HasMsms returns null and UseMsms returns false, so no MS/MS flags are offered for these
        /// peaks.
        /// </summary>
        public bool[] HasMsms => null;

        public bool UseMsms => false;

        /// <summary>
        /// Count is the number of neutron-encoded peaks. Peak indices given to GetPeak and
        /// GetCustomPeakColorIndex refer to these peaks.
        /// </summary>
        public int Count => peakList.PeakCountNeucode;

        public int[] IsotopeClusterIndices {
            // This property has only a setter. The indices are stored in the peak list, and
            // reading them back here through GetIsotopeClusterIndex gives -1.
            set => peakList.IsotopeClusterIndices = value;
        }

        /// <summary>
        /// Always -1. Cluster membership is reported through the custom colour index instead.
        /// </summary>
        public int GetIsotopeClusterIndex(int i) {
            return -1;
        }

        public int GetCustomPeakColorIndex(int i) {
            // Looks up, by neutron-encoded peak index, the cluster that the peak was mapped to in
            // the peak list.
            return peakList.NeucodePeakToCluster[i];
        }

        /// <summary>
        /// Returns the stored arrays as they are; the charge bounds are not applied.
        /// </summary>
        public int[][] GetIsoClusterIdsByCharge(int minCharge, int maxCharge) {
            return peakList.IsoClusterIdsByCharge;
        }

        public void SetIsoClusterIdsByCharge(int[][] value) {
            peakList.IsoClusterIdsByCharge = value;
        }

        public Peak GetPeak(int i) {
            // Index i selects a neutron-encoded peak, not an entry of the plain peak list.
            return peakList.GetPeakNeucode(i);
        }

        public int IsotopeClusterCount => peakList.IsotopeClusterCount;

        public double[] CenterMz {
            get { return peakList.CenterMzNeucode; }
            set { peakList.CenterMzNeucode = value; }
        }

        public double[] Intensities {
            get { return peakList.IntensitiesNeucode; }
            set { peakList.IntensitiesNeucode = value; }
        }

        public Multiplet[] Multiplets {
            set { peakList.Multiplets = value; }
        }

        public double[] MinTimes {
            get { return peakList.MinTimesNeucode; }
            set { peakList.MinTimesNeucode = value; }
        }

        public double[] MaxTimes {
            get { return peakList.MaxTimesNeucode; }
            set { peakList.MaxTimesNeucode = value; }
        }

        /// <summary>
        /// The two Tmp properties map onto the peak list's neutron-encoded minimum and maximum
        /// retention-time index arrays.
        /// </summary>
        public int[] MinRtIndsTmp {
            get { return peakList.MinRtIndsNeucode; }
            set { peakList.MinRtIndsNeucode = value; }
        }

        public int[] MaxRtIndsTmp {
            get { return peakList.MaxRtIndsNeucode; }
            set { peakList.MaxRtIndsNeucode = value; }
        }

        public int MultipletCount => peakList.MultipletCount;

        /// <summary>
        /// These three dictionaries are passed to and from the peak list unchanged.
        /// </summary>
        public Dictionary<int, LinearInterpolator> Medians10 {
            get { return peakList.Medians10; }
            set { peakList.Medians10 = value; }
        }

        public Dictionary<int, LinearInterpolator> Medians20 {
            get { return peakList.Medians20; }
            set { peakList.Medians20 = value; }
        }

        public Dictionary<int, LinearInterpolator> Medians21 {
            get { return peakList.Medians21; }
            set { peakList.Medians21 = value; }
        }

        /// <summary>
        /// Passes GetPeak so that intensities are summed from neutron-encoded peaks rather than
        /// from the plain peak list.
        /// </summary>
        public double GetIsotopeClusterIntensity(int i) {
            return peakList.GetIsotopeClusterIntensity(i, GetPeak);
        }

        public IsotopeCluster GetIsotopeCluster(int i) {
            return peakList.GetIsotopeCluster(i);
        }

        public Multiplet GetMultiplet(int i) {
            return peakList.GetMultiplet(i);
        }

        public double GetMultipletIntensity(int i) {
            // Like cluster intensity, this sums over peaks fetched through GetPeak, so it uses
            // neutron-encoded peaks.
            return peakList.GetMultipletClusterIntensity(i, GetPeak);
        }

        public void WriteQuartiles() {
            peakList.WriteQuartiles();
        }

        public int[] GetPeaksInRectangle(double mzRangeMin, double mzRangeMax, double rtRangeMin, double rtRangeMax,
            bool recalTimes) {
            // Uses the neutron-encoded rectangle search, so the returned indices can be passed to
            // GetPeak.
            return peakList.GetPeaksInRectangleNeucode(mzRangeMin, mzRangeMax, rtRangeMin, rtRangeMax, recalTimes);
        }

        public int GetMultipletCharge(int index) {
            return peakList.GetMultipletCharge(index);
        }

        public double GetCalibratedMultipletMass(int i) {
            return peakList.GetCalibratedMultipletMass(i);
        }

        public double GetIsotopeClusterMassEstimate(int isoClusterIndices) {
            return peakList.GetIsotopeClusterMassEstimate(isoClusterIndices);
        }

        public Dictionary<int, int> GetMultiplet2ChargePair() {
            return peakList.GetMultipletCluster2ChargePair();
        }

        /// <summary>
        /// Reads Intensities from the neutron-encoded arrays, so they must be set before this call.
        /// </summary>
        public void PrecalcIntensities() {
            // GetPeaksNeucode is passed as the lookup, so any index set that Deisotoping asks for
            // is resolved to neutron-encoded peaks.
            Deisotoping.PrecalcIntensities(IsotopeClusterCount, GetIsotopeCluster, Intensities, GetPeaksNeucode);
        }

        /// <summary>
        /// Maps each requested index to its neutron-encoded peak. Because the input is a HashSet,
        /// its indices are distinct and Add never meets a duplicate key; an empty set gives an
        /// empty dictionary. For example, {3, 7} gives two entries, holding GetPeak(3) and
        /// GetPeak(7).
        /// </summary>
        private Dictionary<int, GenericPeak> GetPeaksNeucode(HashSet<int> inds) {
            var result = new Dictionary<int, GenericPeak>();
            foreach (int ind in inds) {
                result.Add(ind, GetPeak(ind));
            }
            return result;
        }

        /// <summary>
        /// Cluster centres are taken from CenterMz, so it must already hold the neutron-encoded
        /// values.
        /// </summary>
        public void CreateIsotopeClusters(IList<int[]> clusterInd, IList<byte> clusterCharges) {
            // The new cluster array replaces whatever clusters the peak list held before.
            peakList.IsotopeClusters =
                FeatureDetectionUtil.CreateIsotopeClusters(clusterInd, clusterCharges, CenterMz);
        }

    }
}
