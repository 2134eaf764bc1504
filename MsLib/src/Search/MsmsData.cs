using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Util;

namespace MsLib.Search {
    /// <summary>
    /// The prepared MS/MS spectra of one raw file: a binary file of spectra, each written by
    /// MsmsSpectrum.Write, and an index file holding the scan number and byte offset of each.
    /// The index is read on first use; the binary file is opened on the first spectrum read.
    /// </summary>
    public class MsmsData : IDisposable {
        private readonly string binPath;
        private readonly string indexPath;
        private int[] scanNumbers;
        private long[] offsets;
        private Dictionary<int, int> scanNumberToIndex;
        private BinaryReader reader;

        public MsmsData(string binPath, string indexPath) {
            this.binPath = binPath;
            this.indexPath = indexPath;
        }

        /// <summary>
        /// Takes the offsets of the spectra just written to binPath and their scan numbers, in the
        /// same order, and writes them as the index file.
        /// </summary>
        public MsmsData(string binPath, string indexPath, long[] offsets, int[] scanNumbers) : this(binPath, indexPath) {
            this.offsets = offsets;
            this.scanNumbers = scanNumbers;
            using (BinaryWriter w = FileUtils.GetBinaryWriter(indexPath)) {
                scanNumbers.Write(w);
                offsets.Write(w);
            }
        }

        public int[] ScanNumbers {
            get {
                ReadIndex();
                return scanNumbers;
            }
        }

        public int Count => ScanNumbers.Length;

        /// <summary>Reads the index file, unless it is already in memory. A missing file gives an empty index.</summary>
        public void ReadIndex() {
            if (scanNumbers == null) {
                if (File.Exists(indexPath)) {
                    using (BinaryReader r = FileUtils.GetBinaryReader(indexPath)) {
                        scanNumbers = r.ReadInt32Array();
                        offsets = r.ReadInt64Array();
                    }
                } else {
                    scanNumbers = new int[0];
                    offsets = new long[0];
                }
            }
            if (scanNumberToIndex == null) {
                scanNumberToIndex = new Dictionary<int, int>();
                for (int i = 0; i < scanNumbers.Length; i++) {
                    scanNumberToIndex[scanNumbers[i]] = i;
                }
            }
        }

        /// <summary>Returns the spectrum stored for the scan, or null when the scan has none.</summary>
        public MsmsSpectrum GetSpectrumFromScanNumber(int scanNumber) {
            ReadIndex();
            if (!scanNumberToIndex.TryGetValue(scanNumber, out int index)) {
                return null;
            }
            if (reader == null) {
                reader = FileUtils.GetBinaryReader(binPath);
            }
            reader.BaseStream.Seek(offsets[index], SeekOrigin.Begin);
            return new MsmsSpectrum(reader);
        }

        /// <summary>The number of peaks kept in the scan's spectrum, 0 when the scan has none.</summary>
        public int GetSpectrumPeakCountFromScanNumber(int scanNumber) {
            return GetSpectrumFromScanNumber(scanNumber)?.Count ?? 0;
        }

        /// <summary>The summed intensity of the scan's spectrum, 0 when the scan has none.</summary>
        public double GetSpectrumTicFromScanNumber(int scanNumber) {
            MsmsSpectrum spectrum = GetSpectrumFromScanNumber(scanNumber);
            double tic = 0;
            if (spectrum != null) {
                foreach (float intensity in spectrum.intensities) {
                    tic += intensity;
                }
            }
            return tic;
        }

        public void Dispose() {
            reader?.Close();
            reader = null;
        }
    }
}
