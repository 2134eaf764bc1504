/*
 * Reads an mzXML file into memory and serves it through the raw-file interface. The first call to
 * the scan range, a spectrum or a scan's info runs PreInit, which parses every scan once into the
 * scans dictionary; every later read is served from it. A profile read returns the stored points,
 * and a centroid read reduces them to local maxima through Centroids. The file has no ion
 * mobility, so mobility indices and conversions are ignored or return null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using BaseLibS.Ms;

namespace MsLib.Raw {
    /// <summary>
    /// An mzXML file as the top-down pre-processing and deconvolution write it: scans with their level, retention
    /// time ("PT&lt;seconds&gt;S") and total ion current, and peaks as base64 big-endian 64-bit m/z and intensity
    /// pairs. All scans are read on first use; a profile read gives the file's points, a centroid read their apexes.
    /// </summary>
    public class MzXmlRawFile : RawFile {
        /// <summary>
        /// Keyed by the scan's "num" attribute. A later scan with the same number replaces the
        /// earlier one.
        /// </summary>
        private Dictionary<int, (ScanInfo info, double[] masses, float[] intensities)> scans;

        public override string Suffix => ".mzXML";
        public override string Name => "mzXML file";
        public override bool IsInstalled => true;
        public override string InstallMessage => "No external components are required to be installed.";
        public override bool IsFolderBased => false;
        public override bool NeedsIsolationWindow => false;
        public override bool NeedsBackgroundSubtraction => false;
        public override bool NeedsGrid => false;
        public override bool HasIms => false;
        public override MsInstrument DefaultInstrument => null;

        public override int FirstScanNumber {
            get {
                if (!preInitialized) PreInit();
                // An empty file gives first 0 and last -1, so a loop from first to last scan runs
                // zero times.
                return scans.Count == 0 ? 0 : scans.Keys.Min();
            }
        }

        public override int LastScanNumber {
            get {
                if (!preInitialized) PreInit();
                return scans.Count == 0 ? -1 : scans.Keys.Max();
            }
        }

        protected override void PreInit() {
            // The dictionary is recreated before reading. If parsing throws, preInitialized stays
            // false and the next access re-reads the file from the start.
            scans = new Dictionary<int, (ScanInfo, double[], float[])>();
            using (Stream stream = File.OpenRead(Path))
            using (XmlReader reader = XmlReader.Create(stream)) {
                while (reader.ReadToFollowing("scan")) {
                    int num = int.Parse(reader.GetAttribute("num"), CultureInfo.InvariantCulture);
                    string rt = reader.GetAttribute("retentionTime");
                    var info = new ScanInfo {
                        msLevel = (MsLevel) (int.Parse(reader.GetAttribute("msLevel"), CultureInfo.InvariantCulture) - 1),
                        positiveIonMode = reader.GetAttribute("polarity") != "-",
                        rt = double.Parse(rt.Substring(2, rt.Length - 3), CultureInfo.InvariantCulture) / 60,
                        tic = float.Parse(reader.GetAttribute("totIonCurrent"), CultureInfo.InvariantCulture),
                        hasProfile = true, hasCentroid = true
                    };
                    reader.ReadToDescendant("peaks");
                    byte[] bytes = Convert.FromBase64String(reader.ReadElementContentAsString());
                    // Each point is 16 bytes (m/z then intensity). Integer division drops a
                    // trailing partial point.
                    var masses = new double[bytes.Length / 16];
                    var intensities = new float[masses.Length];
                    for (int i = 0; i < masses.Length; i++) {
                        masses[i] = ReadDouble(bytes, 16 * i);
                        intensities[i] = (float) ReadDouble(bytes, 16 * i + 8);
                    }
                    // A scan without peaks gets 0 for its m/z range and base peak intensity.
                    info.min = masses.Length == 0 ? 0 : masses.Min();
                    info.max = masses.Length == 0 ? 0 : masses.Max();
                    info.basepeakIntensity = intensities.Length == 0 ? 0 : intensities.Max();
                    scans[num] = (info, masses, intensities);
                }
            }
            preInitialized = true;
        }

        private static double ReadDouble(byte[] bytes, int pos) {
            byte[] b = new byte[8];
            Array.Copy(bytes, pos, b, 0, 8);
            // The peaks are big-endian, so the 8 bytes are reversed before BitConverter reads them
            // on a little-endian machine.
            if (BitConverter.IsLittleEndian) {
                Array.Reverse(b);
            }
            return BitConverter.ToDouble(b, 0);
        }

        protected override void GetSpectrum(int scanNumberMin, int scanNumberMax, int imsIndexMin, int imsIndexMax, bool readCentroids,
            out double[] masses, out float[] intensities, double resolution, double mzMin, double mzMax, bool isMs1) {
            if (!preInitialized) PreInit();
            // Reads only scanNumberMin; the other arguments don't apply to a file of plain peak lists.
            masses = scans[scanNumberMin].masses;
            intensities = scans[scanNumberMin].intensities;
            if (readCentroids) {
                // Replaces the out arrays with new ones and leaves the stored arrays unchanged.
                Centroids(ref masses, ref intensities);
            }
        }

        /// <summary>
        /// The apexes of a profile (the binned spectra of the pre-processing): each point above the one before it
        /// and not below the one after it, at its own m/z and intensity.
        /// </summary>
        private static void Centroids(ref double[] masses, ref float[] intensities) {
            var mz = new List<double>();
            var y = new List<float>();
            for (int i = 0; i < masses.Length; i++) {
                // On a flat top only the first point is kept: for intensities 1,3,3,2 only index 1
                // passes, since index 2 is not above index 1.
                if ((i == 0 || intensities[i] > intensities[i - 1]) && (i == masses.Length - 1 || intensities[i] >= intensities[i + 1])) {
                    mz.Add(masses[i]);
                    y.Add(intensities[i]);
                }
            }
            masses = mz.ToArray();
            intensities = y.ToArray();
        }

        protected override ScanInfo GetInfoForScanNumber(int scanNumber) {
            if (!preInitialized) PreInit();
            // Returns null for a scan number that is not in the file.
            return scans.TryGetValue(scanNumber, out var scan) ? scan.info : null;
        }

        protected override double[] Index2K0(int scanNumber, double[] imsInds) {
            return null;
        }
    }
}
