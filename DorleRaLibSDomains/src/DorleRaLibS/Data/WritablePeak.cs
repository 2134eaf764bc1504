using System.IO;
using MsLib.Raw;

namespace DorleRaLibS.Data {
    /// <summary>
    /// A peak on its way to the peak files: the record itself, its line in the index file ("i"),
    /// its normalized profile ("_t1", SlimPeak1) and its centroids ("_t2", SlimPeak2). The times
    /// come from the layer the peak was detected in.
    /// </summary>
    public class WritablePeak {
        private readonly Peak peak;
        private readonly double minTime;
        private readonly double maxTime;

        public WritablePeak(Peak peak, RawLayer rawLayer) {
            this.peak = peak;
            minTime = rawLayer.GetTime(peak.FirstScanIndex);
            maxTime = rawLayer.GetTime(peak.LastScanIndex);
        }

        public Peak Peak => peak;

        /// <summary>
        /// The index line is what MsUtil.ReadData reads: center m/z, position of the record in the
        /// data file, intensity, first and last time, first and last scan index (moved by the two
        /// shifts), and with mass bounds the lowest and highest m/z of the peak.
        /// </summary>
        public void WritePeak(BinaryWriter writer, BinaryWriter writerI, BinaryWriter writerT1, BinaryWriter writerT2,
            bool hasMassBounds, int firstScanIndexShift, int lastScanIndexShift) {
            writer.Flush();
            long filePos = writer.BaseStream.Position;
            peak.Write(writer);
            writerI.Write(peak.MzCentroidAvg);
            writerI.Write(filePos);
            writerI.Write(peak.Intensity);
            writerI.Write(minTime);
            writerI.Write(maxTime);
            writerI.Write(peak.FirstScanIndex + firstScanIndexShift);
            writerI.Write(peak.LastScanIndex + lastScanIndexShift);
            if (hasMassBounds) {
                writerI.Write(peak.MzMinMin);
                writerI.Write(peak.MzMaxMax);
            }
            if (writerT2 != null) {
                new SlimPeak2(peak).Write(writerT2);
            }
            // SlimPeak1 normalizes the smoothed profile it is given in place, so it comes last.
            if (writerT1 != null) {
                new SlimPeak1(peak).Write(writerT1);
            }
        }
    }
}
