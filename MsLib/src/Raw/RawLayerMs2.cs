/*
 * Exposes a set of MS2 scans of a RawFileLayer, such as one DIA window, as a RawLayer. Layer
 * position j maps to raw MS2 index indices[j], or to j itself when indices is null, and each query
 * is forwarded to the raw file with that index. Spectra pass through the base class buffer, and
 * all scans share the file's single MS2 mass range.
 */
using BaseLibS.Ms;

namespace MsLib.Raw {
    /// <summary>The MS2 scans of one DIA window (or all MS2 scans when indices is null).</summary>
    public class RawLayerMs2 : RawLayer {
        private readonly RawFileLayer rawFile;
        private readonly int[] indices;

        public RawLayerMs2(RawFileLayer rawFile, int[] indices) {
            this.rawFile = rawFile;
            this.indices = indices;
        }

        private int Raw(int j) => indices?[j] ?? j;
        public override int Count => indices?.Length ?? rawFile.Ms2Count;
        public override int MassRangeCount => 1;
        public override double[] GetMassRange(int i) => new[] { rawFile.Ms2MassMin, rawFile.Ms2MassMax };

        public override Spectrum GetSpectrum(int j, bool readCentroids) {
            return GetBuffered(j, k => rawFile.GetMs2Spectrum(Raw(k), readCentroids));
        }

        public override bool HasProfile(int j) => rawFile.HasMs2Profile(Raw(j));
        public override byte GetMassRangeIndex(int i) => 0;
        public override double[] GetTimeSpan(int i) => rawFile.GetMs2TimeSpan(Raw(i));
        public override double GetTime(int i) => rawFile.GetMs2Time(Raw(i));

        /// <summary>
        /// A retention time is first resolved to a raw MS2 index. For a subset, that index is then
        /// converted to a position in indices through ArrayUtils.ClosestIndex.
        /// </summary>
        public override int GetIndexFromRt(double time) {
            int ind = rawFile.GetMs2IndexFromRt(time);
            return indices == null ? ind : BaseLibS.Num.ArrayUtils.ClosestIndex(indices, ind);
        }
    }
}
