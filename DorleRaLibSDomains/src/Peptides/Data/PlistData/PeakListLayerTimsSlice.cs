/*
 * Loads one slice's peak index (centre m/z, intensities, times, rt indices and file offsets) from
 * the file at path plus "i" as soon as it is constructed. It reads single Peak records from the
 * data file at path through one binary reader that is opened lazily and shared by all reads.
 * GetPeak seeks to the peak's stored offset, while NextPeak reads from wherever the reader
 * currently stands. DisposeReader closes the reader, and the next InitReader or GetPeak opens it
 * again.
 */
using System.IO;
using BaseLibS.Util;

using DorleRaLibS.Data;

namespace DorleRaLibS.Domains.Peptides.Data.PlistData {
    public class PeakListLayerTimsSlice {
        internal string path;
        private BinaryReader dataReader;
        private readonly string dataPath;

        public PeakListLayerTimsSlice(string path) {
            this.path = path;
            this.dataPath = path;
            SetIndexData();
        }

        public double[] CenterMz { get; set; }
        public double[] Intensities { get; set; }

        public long[] FilePos { get; set; }

        public double[] MinTimes { get; set; }

        public double[] MaxTimes { get; set; }

        public int[] MinRtInds { get; set; }

        public int[] MaxRtInds { get; set; }

        internal void SetIndexData() {
            // The index file name is the data path with "i" appended; the two trailing outputs are
            // discarded.
            DorleRaLibS.Data.MsUtil.ReadData(out double[] centerMz, out long[] filePos,
                out double[] intens, out double[] minTimes, out double[] maxTimes, out int[] minRtInds,
                out int[] maxRtInds, path + "i", false, out double[] _, out double[] _);
            CenterMz = centerMz;
            Intensities = intens;
            MinTimes = minTimes;
            MaxTimes = maxTimes;
            MinRtInds = minRtInds;
            MaxRtInds = maxRtInds;
            FilePos = filePos;
        }

        /// <summary>
        /// The first call opens the reader, and later calls rewind it to the start, so a following
        /// NextPeak reads the first record.
        /// </summary>
        public void InitReader() {
            if (dataReader == null) {
                dataReader = FileUtils.GetBinaryReader(dataPath);
            }
            else {
                dataReader.BaseStream.Seek(0, SeekOrigin.Begin);
            }
        }

        public void DisposeReader() {
            dataReader?.Close();
            // Clearing the field makes the next InitReader open a fresh reader rather than seek on
            // a closed one.
            dataReader = null;
        }
        
        public Peak GetPeak(int ind) {
            InitReader();
            // FilePos[ind] is the byte offset of peak ind, taken from the index file.
            dataReader.BaseStream.Seek(FilePos[ind], SeekOrigin.Begin);

            return new Peak(dataReader);
        }

        public Peak NextPeak() {
            // Reads the record at the reader's current position, so InitReader or GetPeak must
            // have been called first; otherwise dataReader is null.
            return new Peak(dataReader);
        }

    }
}
