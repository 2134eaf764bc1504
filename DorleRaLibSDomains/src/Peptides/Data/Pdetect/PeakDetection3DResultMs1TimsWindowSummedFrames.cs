/*
 * Picks out of a TIMS peak list the peaks that span one ion mobility index. Each chosen peak must
 * also have its centre m/z in a widened m/z window and its rt extent overlapping [minRt, maxRt].
 * Each peak is then served as the stored Peak of that single slice. The constructor filters once
 * into peakInds, which Count, GetPeak and GetIsotopeClusterIndex use to turn local indices into
 * peak list indices. Retention times pass through uncalibrated.
 */
using System.Collections.Generic;

using BaseLibS.Num;

using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using MsLib.Raw;

namespace DorleRaLibS.Domains.Peptides.Data.Pdetect {
    public class PeakDetection3DResultMs1TimsWindowSummedFrames : IPeakDetection3DResult, IDeisotopable3D {
        private readonly PeakListLayerDataTims peakList;
        /// <summary>
        /// The single slice index this view shows, already divided by the IMS step so that it can
        /// be compared directly with the peak list's slice indices.
        /// </summary>
        private readonly int imsInd;
        /// <summary>
        /// Maps local index i to an index in peakList; it is filled in ascending order by the
        /// constructor.
        /// </summary>
        private readonly List<int> peakInds = new List<int>();

        public PeakDetection3DResultMs1TimsWindowSummedFrames(PeakListLayerDataTims peakList, int imsIndexMin,
            int imsIndexMax, int imsStep, double resolution, double minMz, double maxMz, double minRt,
            double maxRt, IList<double> ms1Rts,
            IList<int> ms1ScanNumbers) {
            this.peakList = peakList;

            // Prepare gives tables that map the peak list's rt indices to MS1 positions, which are
            // then used to look up retention times in ms1Rts; the third output is discarded.
            RawLayerMs1TimsWindowSummedFrames.Prepare(ms1ScanNumbers, ms1Rts,
                out var minRtInds, out var maxRtInds, out _);

            // Integer arithmetic throughout: for min 100, max 203 and step 10, the sum 303 halves
            // to 151, minus 1 gives 150, and division by the step gives 15.
            this.imsInd = (imsIndexMax + imsIndexMin) / 2 - 1;
            this.imsInd /= imsStep;

            for (var j = 0; j < peakList.Count; j++) {
                // make sure peak is observed in this ims range
                if (imsInd < peakList.MinImsInds[j] || imsInd > peakList.MaxImsInds[j]) {
                    continue;
                }

                //make sure peak is in mz range
                var mz = peakList.CenterMz[j];
                // For example, m/z 800 at resolution 40000 gives a tolerance of 0.06 on each side
                // of the window.
                var epsilon = 3 * mz / resolution;
                if (mz < minMz - epsilon || mz > maxMz + epsilon) {
                    continue;
                }

                // This is an overlap test: a peak is dropped only if it starts after maxRt or ends
                // before minRt, so touching ends count as overlap.
                if (maxRt < ms1Rts[minRtInds[peakList.MinRtInds[j]]] ||
                    minRt > ms1Rts[maxRtInds[peakList.MaxRtInds[j]]]) {
                    continue;
                }

                peakInds.Add(j);
            }
        }

        public double GetCalibratedRtFromRt(double t) {
            // Identity mapping, so calibrated and raw retention times are the same in this view.
            return t;
        }

        public bool[] HasMsms => null;

        public bool UseMsms => false;

        /// <summary>
        /// Counts only the peaks that passed the constructor's filters.
        /// </summary>
        public int Count => peakInds.Count;

        public int[] IsotopeClusterIndices {
            get => throw new System.NotImplementedException();
            set => throw new System.NotImplementedException();
        }

        public int GetIsotopeClusterIndex(int i) {
            // Translates the local index through peakInds before reading the cluster index.
            return peakList.IsotopeClusterIndices[peakInds[i]];
        }

        public int GetCustomPeakColorIndex(int i) {
            return -1;
        }

        public int[][] GetIsoClusterIdsByCharge(int minCharge, int maxCharge) {
            throw new System.NotImplementedException();
        }

        public void SetIsoClusterIdsByCharge(int[][] value) {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// No new Peak is built; the peak stored for the matching slice is returned as it is.
        /// </summary>
        public Peak GetPeak(int i) {
            var timsPeak = peakList.GetPeak(peakInds[i]);

            var internalInd = -1;
            // A linear scan that stops at the first slice equal to imsInd; if no slice matches,
            // internalInd stays −1.
            for (var j = 0; j < timsPeak.SliceInds.Count; j++) {
                if (timsPeak.SliceInds[j] == imsInd) {
                    internalInd = j;
                    break;
                }
            }

            if (internalInd < 0) {
                // Returns null when the peak has no slice at imsInd, even though its ims bounds
                // enclose it, so callers must handle null.
                return null;
            }


            return timsPeak.Peaks[internalInd];
        }

        public int IsotopeClusterCount {
            get => throw new System.NotImplementedException();
            set => throw new System.NotImplementedException();
        }

        public double[] CenterMz {
            get => throw new System.NotImplementedException();
            set => throw new System.NotImplementedException();
        }

        public double[] Intensities {
            get => throw new System.NotImplementedException();
            set => throw new System.NotImplementedException();
        }

        public Multiplet[] Multiplets {
            get => throw new System.NotImplementedException();
            set => throw new System.NotImplementedException();
        }

        public double[] MinTimes {
            get => throw new System.NotImplementedException();
            set => throw new System.NotImplementedException();
        }

        public double[] MaxTimes {
            get => throw new System.NotImplementedException();
            set => throw new System.NotImplementedException();
        }

        public int[] MinRtIndsTmp {
            get => throw new System.NotImplementedException();
            set => throw new System.NotImplementedException();
        }

        public int[] MaxRtIndsTmp {
            get => throw new System.NotImplementedException();
            set => throw new System.NotImplementedException();
        }

        public int MultipletCount {
            get => throw new System.NotImplementedException();
            set => throw new System.NotImplementedException();
        }

        public Dictionary<int, LinearInterpolator> Medians10 {
            get => throw new System.NotImplementedException();
            set => throw new System.NotImplementedException();
        }

        public Dictionary<int, LinearInterpolator> Medians20 {
            get => throw new System.NotImplementedException();
            set => throw new System.NotImplementedException();
        }

        public Dictionary<int, LinearInterpolator> Medians21 {
            get => throw new System.NotImplementedException();
            set => throw new System.NotImplementedException();
        }

        public double GetIsotopeClusterIntensity(int i) {
            throw new System.NotImplementedException();
        }

        public IsotopeCluster GetIsotopeCluster(int i) {
            return peakList.GetIsotopeCluster(i);
        }

        public Multiplet GetMultiplet(int i) {
            throw new System.NotImplementedException();
        }

        public double GetMultipletIntensity(int i) {
            throw new System.NotImplementedException();
        }

        public void WriteQuartiles() {
            throw new System.NotImplementedException();
        }

        public int[] GetPeaksInRectangle(double mzRangeMin, double mzRangeMax, double rtRangeMin, double rtRangeMax,
            bool recalTimes) {
            // Every local index 0..Count−1 is returned and the rectangle is ignored, because the
            // constructor has already applied the m/z and rt limits.
            return ArrayUtils.ConsecutiveInts(Count);
        }

        public int GetMultipletCharge(int index) {
            throw new System.NotImplementedException();
        }

        public double GetCalibratedMultipletMass(int i) {
            throw new System.NotImplementedException();
        }

        public double GetIsotopeClusterMassEstimate(int isoClusterIndices) {
            throw new System.NotImplementedException();
        }

        public Dictionary<int, int> GetMultiplet2ChargePair() {
            // A new empty dictionary is returned on each call.
            return new Dictionary<int, int>();
        }

        /// <summary>
        /// Does nothing, since intensities come from the stored slice peaks.
        /// </summary>
        public void PrecalcIntensities() {
        }

        public void CreateIsotopeClusters(IList<int[]> clusterInd, IList<byte> clusterCharges) {
            throw new System.NotImplementedException();
        }
    }
}
