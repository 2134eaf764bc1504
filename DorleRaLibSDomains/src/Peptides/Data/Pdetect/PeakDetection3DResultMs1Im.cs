/*
 * Picks out of a TIMS peak list the peaks seen at one frame, the midpoint of a frame range, whose
 * centre m/z lies in a widened m/z window. It then serves each of them as a Peak that runs across
 * ion mobility slices. The constructor filters the list once into peakInds. Count, GetPeak and
 * GetIsotopeClusterIndex all turn a local index i into a peak list index through peakInds. GetPeak
 * rebuilds each Peak from every slice's value at the stored frame, using SearchFrameInd to find
 * that frame in the slice.
 */
using System;
using System.Collections.Generic;
using BaseLibS.Num;

using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Features;
using MsLib.Raw;

namespace DorleRaLibS.Domains.Peptides.Data.Pdetect {
    public class PeakDetection3DResultMs1Im : IPeakDetection3DResult, IDeisotopable3D {
        private readonly PeakListLayerDataTims peakList;
        /// <summary>
        /// The one frame this view is taken at, fixed in the constructor and used both for
        /// filtering and for reading values in GetPeak.
        /// </summary>
        private readonly int frameInd;
        /// <summary>
        /// Factor that turns a slice index into the scan index written onto the points of a rebuilt
        /// Peak.
        /// </summary>
        private readonly int imsStep;
        /// <summary>
        /// Maps local index i to an index in peakList; it is filled in ascending order by the
        /// constructor and never changed afterwards.
        /// </summary>
        private readonly List<int> peakInds = new List<int>();

        public PeakDetection3DResultMs1Im(PeakListLayerDataTims peakList, int frameIndMin, int frameIndMax, double resolution,
            double minMz, double maxMz, double minIm, double maxIm,
            IList<double> ms1Rts, IList<int> ms1ScanNumbers, int imsStep) {
            this.peakList = peakList;
            this.imsStep = imsStep;

            // Prepare builds lookup tables indexed by the peak list's rt indices, and the filter
            // below compares their entries with frameInd; the third output is discarded.
            RawLayerMs1TimsWindowSummedFrames.Prepare(ms1ScanNumbers, ms1Rts, out var minRtIndsFull, out var maxRtIndsFull, out _);

            // The midpoint is truncated, so frames 10 and 13 give 11.5, which becomes 11.
            this.frameInd = (int)((frameIndMin + frameIndMax) * 0.5);

            // A peak is kept only if its mapped rt bounds bracket frameInd and its centre m/z
            // passes the widened window; the bounds are inclusive on both sides.
            for (var j = 0; j < peakList.Count; j++) {
                // make sure peak is observed in this rt range
                if (minRtIndsFull[peakList.MinRtInds[j]] > frameInd ||
                    maxRtIndsFull[peakList.MaxRtInds[j]] < frameInd) {
                    continue;
                }

                //make sure peak is in mz range
                var mz = peakList.CenterMz[j];
                // The tolerance grows with m/z, so m/z 500 at resolution 30000 gives 0.05, and the
                // window becomes minMz − 0.05 to maxMz + 0.05.
                var epsilon = 3*mz/resolution;
                if (mz < minMz - epsilon || mz > maxMz + epsilon) {
                    continue;
                }

                peakInds.Add(j);
            }
        }

        public bool[] HasMsms => null;

        public bool UseMsms => false;

        public int IsotopeClusterCount {
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        public double[] CenterMz {
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        public double[] Intensities {
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        public Multiplet[] Multiplets {
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        public double[] MinTimes {
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        public double[] MaxTimes {
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        public int[] MinRtIndsTmp {
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        public int[] MaxRtIndsTmp {
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        public int MultipletCount {
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        public Dictionary<int, LinearInterpolator> Medians10 {
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        public Dictionary<int, LinearInterpolator> Medians20 {
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        public Dictionary<int, LinearInterpolator> Medians21 {
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        /// <summary>
        /// Counts only the peaks that passed the constructor's filters, not the whole peak list.
        /// </summary>
        public int Count => peakInds.Count;

        public int[] IsotopeClusterIndices {
            get => throw new NotImplementedException();
            set => throw new NotImplementedException();
        }

        public int[][] GetIsoClusterIdsByCharge(int minCharge, int maxCharge) {
            throw new NotImplementedException();
        }

        public void SetIsoClusterIdsByCharge(int[][] value) {
            throw new NotImplementedException();
        }

        public double GetIsotopeClusterIntensity(int i) {
            throw new NotImplementedException();
        }

        public IsotopeCluster GetIsotopeCluster(int i) {
            return peakList.GetIsotopeCluster(i);
        }

        public void PrecalcIntensities() {
            throw new NotImplementedException();
        }

        public void CreateIsotopeClusters(IList<int[]> clusterInd, IList<byte> clusterCharges) {
            throw new NotImplementedException();
        }

        public double GetCalibratedRtFromRt(double t) {
            throw new NotImplementedException();
        }

        public int GetIsotopeClusterIndex(int i) {
            // Looks up the cluster index through peakInds, so i is a local index into this view.
            return peakList.IsotopeClusterIndices[peakInds[i]];
        }

        public int GetCustomPeakColorIndex(int i) {
            return -1;
        }

        public Peak GetPeak(int i) {
            var centerMz = new List<double>();
            var minMz = new List<double>();
            var maxMz = new List<double>();
            var intensity = new List<float>();
            var intensity2 = new List<float>();

            var scanInd = new List<int>();
            var charge = new List<byte>();
            var msms = new List<bool>();

            var timsPeak = peakList.GetPeak(peakInds[i]);

            // This second check uses the peak's own frame bounds, so a peak that passed the
            // constructor's rt-table test can still yield null here; callers must handle null.
            if(timsPeak.MinFrameInd > frameInd || timsPeak.MaxFrameInd < frameInd) {
                return null;
            }

            // Each slice of the TIMS peak adds one point to the result, in the order the slices
            // are stored.
            for (var j = 0; j < timsPeak.SliceInds.Count; j++) {
                var slice = timsPeak.SliceInds[j];
                var peakj = timsPeak.Peaks[j];
                var scanIndices = peakj.ScanIndices;

                // Each slice's ScanIndices must be sorted for the binary search; the index found
                // there selects the m/z bounds and both intensities read below.
                var frameIndInSlice = SearchFrameInd(scanIndices, frameInd);

                centerMz.Add(peakj.GetCenterMz(frameIndInSlice));
                minMz.Add(peakj.GetMinMz(frameIndInSlice));
                maxMz.Add(peakj.GetMaxMz(frameIndInSlice));
                intensity2.Add(peakj.GetOriginalIntensity(frameIndInSlice));
                intensity.Add(peakj.GetSmoothIntensity(frameIndInSlice));

                // The slice index times imsStep becomes the point's scan index, so slice 4 with
                // step 2 gives 8.
                scanInd.Add(slice * imsStep);
                // Each point gets charge 0 and no MS/MS flag.
                charge.Add(0);
                msms.Add(false);
            }

            Peak result;

            result = new Peak(
                centerMz.ToArray(),
                minMz.ToArray().ToFloats(),
                maxMz.ToArray().ToFloats(),
                intensity.ToArray(),
                intensity2.ToArray(),
                scanInd.ToArray(),
                charge.ToArray(),
                msms.ToArray());

            return result;
        }

        /// <summary>
        /// An exact match returns its position. Otherwise it returns the first element larger than
        /// frameInd, or the last element if none is larger. For [3,5,8], frame 6 gives position 2
        /// (value 8, not the nearer 5), and frame 9 gives position 2 as well. An empty array gives
        /// −1.
        /// </summary>
        private static int SearchFrameInd(int[] frameInds, int frameInd) {
            var res = Array.BinarySearch(frameInds, frameInd);
            if (res >= 0) {
                return res;
            }

            // This is the bitwise complement of the negative BinarySearch result, which is the
            // insertion point; for example, −3 becomes 2.
            res = -1 - res;
            if (res < frameInds.Length) {
                return res;
            }

            // The insertion point lies past the end, so the last position is used instead.
            return res - 1;
        }

        public Multiplet GetMultiplet(int i) {
            throw new NotImplementedException();
        }

        public double GetMultipletIntensity(int i) {
            throw new NotImplementedException();
        }

        public void WriteQuartiles() {
            throw new NotImplementedException();
        }

        public int[] GetPeaksInRectangle(double xMin, double xMax, double yMin, double yMax, bool recalTimes) {
            // Every local index 0..Count−1 is returned whatever the bounds, because the
            // constructor has already restricted the set.
            return ArrayUtils.ConsecutiveInts(Count);
        }

        public int GetMultipletCharge(int index) {
            throw new NotImplementedException();
        }

        public double GetCalibratedMultipletMass(int i) {
            throw new NotImplementedException();
        }

        public double GetIsotopeClusterMassEstimate(int isoClusterIndices) {
            throw new NotImplementedException();
        }

        public Dictionary<int, int> GetMultiplet2ChargePair() {
            // A new empty dictionary is returned on each call.
            return new Dictionary<int, int>();
        }
    }
}
