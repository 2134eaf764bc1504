namespace DorleRaLibS.Data {
    /// <summary>
    /// The centroids of one spectrum in ascending m/z: position, lowest and highest m/z of the
    /// profile points each centroid was made of, and intensity.
    /// </summary>
    public class Ms1CentroidList {
        public readonly double[] mzCentroid;
        public readonly double[] mzMin;
        public readonly double[] mzMax;

        public Ms1CentroidList(double[] mzCentroid, double[] mzMin, double[] mzMax, float[] peakIntensity) {
            this.mzCentroid = mzCentroid;
            this.mzMin = mzMin;
            this.mzMax = mzMax;
            PeakIntensity = peakIntensity;
        }

        public float[] PeakIntensity { get; }

        public int Count => mzCentroid.Length;
    }
}
