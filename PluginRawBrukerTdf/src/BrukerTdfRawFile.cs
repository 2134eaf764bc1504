/*
 * Reads Bruker TDF .d folders. Frame metadata comes from the SQLite analysis.tdf file or from a
 * serialized cache of it, and peak data comes from the native timsdata library through the handle
 * opened in PreInit. PreInit must run before any data access, and most members call it lazily when
 * preInitialized is false. Spectra are read as one raw uint buffer per frame and IMS scan range,
 * which FrameProxy wraps. Its scans are merged by TOF index and converted to m/z and float
 * intensities. The result is then smoothed onto a shared MzGrid that grows as wider spectra
 * arrive.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using BaseLibS.Ms;
using MsLib.Instrument;
using MsLib.Util;
using BaseLibS.Util;
using BaseLibS.Num;

namespace PluginRawBrukerTdf
{
    public class BrukerTdfRawFile : RawFile
    {
        /// <summary>
        /// Native timsdata handle from tims_open; GetSpectrumImpl treats 0 as no open file and
        /// returns null.
        /// </summary>
        private ulong handle;
        private TdfRawFileData data;
        /// <summary>
        /// Shared m/z grid, built on the first non-empty spectrum and rebuilt wider when a spectrum
        /// falls outside it; its resolution stays fixed once it is set.
        /// </summary>
        private MzGrid _mzGrid;
        /// <summary>
        /// Intensity floor used when merging the scans of MS1 frames (msmsType 0); other frames use
        /// 0.
        /// </summary>
        private readonly double _ms1IntensityThreshold = 30;

        /// <summary>
        /// Passed unchanged to each MzGrid this class builds.
        /// </summary>
        private const float nsigma = 3;

        [DllImport("timsdata", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt64 tims_open([MarshalAs(UnmanagedType.LPStr)] string analysisDirectoryName,
            UInt32 useRecalibratedState);

        [DllImport("timsdata", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint tims_read_scans_v2(UInt64 handle, Int64 timsId, uint scanBegin, uint scanEnd,
            uint[] buf, uint len);

        [DllImport("timsdata", CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 tims_index_to_mz(UInt64 handle, Int64 frameId, double[] index, double[] mz, int cnt);

        [DllImport("timsdata", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint tims_scannum_to_oneoverk0(UInt64 handle, Int64 frameId, double[] scannum, double[]oneoverk0, int cnt);
        
        [DllImport("timsdata", CallingConvention = CallingConvention.Cdecl)]
        public static extern void tims_set_num_threads(uint n);


        [DllImport("timsdata", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint tims_get_last_error_string(StringBuilder error, uint len);

        /// <summary>
        /// Calls the native routine twice: first with no buffer to learn the needed length n, then
        /// with a StringBuilder of that capacity to receive the text.
        /// </summary>
        static string GetLastErrorString()
        {
            uint n = tims_get_last_error_string(null, 0);
            StringBuilder sb = new StringBuilder((int)n);
            tims_get_last_error_string(sb, n);
            return sb.ToString();
        }

        /// <summary>
        /// Opens the native handle, then loads frame metadata from the data.ser cache if it reads
        /// back. Otherwise it queries analysis.tdf and tries to write the cache for later runs; a
        /// failed cache write is only logged, so the SQLite result is still used.
        /// </summary>
        protected override void PreInit()
        {
            handle = tims_open(Path, 0);
            data = ReadFromFile();
            if (data != null)
            {
                preInitialized = true;
                return;
            }
            var tdfFilePath = System.IO.Path.Combine(Path, "analysis.tdf");
            data = ReadFromSql(tdfFilePath); 
            preInitialized = true;
            try
            {
                var bw = FileUtils.GetBinaryWriter(GetDataFile());
                data.Write(bw);
                bw.Close();
            }
            catch (Exception e)
            {
                Debug.WriteLine($"Got exception while reading data file: {e}");
            }
        }

        /// <summary>
        /// Opens a SQLite connection to the given file, lets TdfRawFileData read what it needs
        /// through it, then closes the connection.
        /// </summary>
        public static TdfRawFileData ReadFromSql(string tdfFilePath)
        {
            var tdfConnection = new SQLiteConnection { ConnectionString = "Data Source=" + tdfFilePath };
            tdfConnection.Open();
            var data = new TdfRawFileData(tdfConnection);
            tdfConnection.Close();
            return data;
            
        }

        /// <summary>
        /// Returns null when the cache is absent or any read error occurs, which makes PreInit fall
        /// back to SQLite.
        /// </summary>
        private TdfRawFileData ReadFromFile()
        {
            string file = GetDataFile();
            if (File.Exists(file))
            {
                try
                {
                    BinaryReader br = FileUtils.GetBinaryReader(file);
                    TdfRawFileData data = new TdfRawFileData(br);
                    br.Close();
                    return data;
                }
                catch (Exception)
                {
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Drops everything from the last '.' of Path, so 'run.d' gives the folder 'run'. It
        /// creates that folder if needed and returns 'run/data.ser' inside it.
        /// </summary>
        private string GetDataFile()
        {
            string p = Path.Substring(0, Path.LastIndexOf('.'));
            Directory.CreateDirectory(p);
            return System.IO.Path.Combine(p, "data.ser");
        }



        public override string Suffix
        {
            get
            {
                return ".d";
            }
        }

        public override bool IsFolderBased
        {
            get
            {
                return true;
            }
        }

        public override string Name
        {
            get
            {
                return "Bruker TDF";
            }
        }

        public override bool NeedsIsolationWindow
        {
            get
            {
                return false;
            }
        }

        public override bool NeedsBackgroundSubtraction
        {
            get
            {
                return false;
            }
        }
        public override MsInstrument DefaultInstrument => MsInstruments.brukerTims;

        /// <summary>
        /// Probes the native library with a harmless call; a DllNotFoundException means the library
        /// could not be loaded.
        /// </summary>
        public override bool IsInstalled
        {
            get
            {
                try
                {
                    tims_get_last_error_string(null, 0);
                }
                catch (DllNotFoundException)
                {
                    return false;
                }

                return true;
            }
        }

        public override bool NeedsGrid => false;
        public override bool HasIms => true;

        public override string InstallMessage =>
            "Microsoft Visual C++ Redistributable 2015/2017 is required to read Bruker data, but it appears not to be installed. It can be obtained here in the \"redist\" folder in DorleRa installation path.";

        public override int FirstScanNumber
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// Frame count of the run; scan numbers here are 1-based frame numbers running from 1 to
        /// this value.
        /// </summary>
        public override int LastScanNumber
        {
            get
            {
                if (!preInitialized)
                {
                    PreInit();
                }
                return data.frames.Length;
            }
        }

        public override int PasefMsmsCount
        {
            get
            {
                if (!preInitialized)
                {
                    PreInit();
                }
                return data.pasefFrameMsMsInfos.Length;
            }
        }
        public override PasefFrameMsMsInfo GetPasefMsmsInfo(int index)
        {
            if (!preInitialized)
            {
                PreInit();
            }
            return data.pasefFrameMsMsInfos[index];
        }

        public override int PasefPrecursorCount
        {
            get
            {
                if (!preInitialized)
                {
                    PreInit();
                }
                return data.pasefPrecursorInfos.Count;
            }
        }

        public override PasefPrecursorInfo GetPasefPrecursorInfo(int index)
        {
            if (!preInitialized)
            {
                PreInit();
            }
            return data.pasefPrecursorInfos[index];
        }

        /// <summary>
        /// Reads the single frame scanNumberMin over the IMS scan range, merges its scans, then
        /// smooths the peaks onto the shared grid. An empty read returns the empty arrays without
        /// touching the grid.
        /// </summary>
        protected override void GetSpectrum(int scanNumberMin, int scanNumberMax, int imsIndexMin, int imsIndexMax,
            bool readCentroids, out double[] masses, out float[] intensities, double resolution, double mzMin,
            double mzMax, bool isMs1)
        {
            if (data == null)
            {
                PreInit();
            }
            var scanIndex = data.ScanNumberToIndex[scanNumberMin];
            var tdfFrame = data.frames[scanIndex];
            // For MS1 frames, peaks below the threshold are dropped when several scans are merged;
            // other frames keep all peaks.
            var viewThreshold = (tdfFrame.msmsType == 0) ? _ms1IntensityThreshold : 0;
            GetSpectrum1(scanNumberMin, imsIndexMin, imsIndexMax, out var m, out var i, viewThreshold);
            if (m.Length == 0)
            {
                masses = m;
                intensities = i;
                return;
            }
            // The grid is shared across calls, so a different resolution after the first build is
            // rejected instead of mixing grids.
            if(_mzGrid!=null && _mzGrid.resolution!=resolution) throw new Exception($"Invalid grid resolution: {resolution}, "+$"grid is already initialized with resolution: {_mzGrid.resolution}");
            // The default range of 10 to 1800 widens to cover the spectrum, with 10% headroom
            // above its last mass. Example: a last mass of 1700 gives a max of 1870, which exceeds
            // 1800, so a new 10 to 1870 grid is built.
            var gridMin = _mzGrid?.MzMin ?? 10d;
            var gridMax = _mzGrid?.MzMax ?? 1800d;
            var min = Math.Min(gridMin, m[0]);
            var max = Math.Max(gridMax, m[m.Length - 1] * 1.1);
            if (_mzGrid == null || max > gridMax || min < gridMin)
                _mzGrid = new MzGrid(min, max, resolution, nsigma);
            var sp = _mzGrid.SmoothIntensities(_mzGrid, m, i, resolution);
            masses = sp.Masses;
            intensities = sp.Intensities;
        }

        /// <summary>
        /// The native call fills 1/K0 values for the given scan numbers, and each is then inverted
        /// in place. For example, 0.8 becomes 1.25, and 0 becomes infinity.
        /// </summary>
        protected override double[] Index2K0(int frameNumber, double[] imsInds)
        {
            if (!preInitialized)
            {
                PreInit();
            }
            var k0s1 = new double[imsInds.Length];
            tims_scannum_to_oneoverk0(handle, frameNumber, imsInds, k0s1, imsInds.Length);
            for (var j = 0; j < k0s1.Length; j++)
            {
                k0s1[j] = 1 / k0s1[j];
            }
            return k0s1;
        }



        /// <summary>
        /// Sums intensities per TOF index over all scans and returns the indices sorted ascending
        /// with their totals. Single peaks below intensityThreshold are skipped before summing.
        /// Example with threshold 30: index 100 with 40 and 25 in two scans gives 40, since the 25
        /// is dropped.
        /// </summary>
        public static (uint[] inds, uint[] ints) MergeSpectra(uint[][] spectraMasses, uint[][] spectraIntensities, uint intensityThreshold)
        {
            var dict = new Dictionary<uint, uint>();
            for (int i = 0; i < spectraMasses.Length; i++)
            {
                var ints = spectraIntensities[i];
                var inds = spectraMasses[i];
                for (int j = 0; j < inds.Length; j++)
                {
                    var intensity = ints[j];
                    if (intensity < intensityThreshold) continue;
                    uint ind = inds[j];
                    uint prev;
                    // TryGetValue leaves prev at 0 for a new index, so the first hit just stores
                    // its intensity.
                    dict.TryGetValue(ind, out prev);
                    dict[ind] = intensity + prev;
                }
            }

            UInt32[] inds1 = new UInt32[dict.Count];
            UInt32[] ints1 = new UInt32[dict.Count];

            int i1 = 0;
            foreach (var x in dict.OrderBy(x => x.Key))
            {
                inds1[i1] = x.Key;
                ints1[i1] = x.Value;
                i1++;
            }

            return (inds1, ints1);
        }

        /// <summary>
        /// Returns empty arrays when no raw data comes back. A single scan is converted as it is,
        /// without the threshold; several scans are merged first.
        /// </summary>
        void GetSpectrum1(int frameNumber, int imsIndexMin, int imsIndexMax, out double[] masses, out float[] intensities, double intensityThreshold)
        {
            // A reversed range is narrowed to the single scan imsIndexMin.
            if (imsIndexMax < imsIndexMin) imsIndexMax = imsIndexMin;
            var frameData1 = GetSpectrumImpl(frameNumber, imsIndexMin, imsIndexMax);
            if (frameData1 == null)
            {
                masses = new double[] { };
                intensities = new float[] { };
                return;
            }

            uint[] mergedInds;
            uint[] mergedIints;
            if (frameData1.numScans == 1)
            {
                var minds = frameData1.GetScanX(0);
                var iints = frameData1.GetScanY(0);
                intensities = TransformIntensities(iints);
                var masses1 = TransformMasses(minds, frameNumber);
                masses = masses1;
                return;
            }
            var spectraMasses = new uint[(int)frameData1.numScans][];
            var spectraIntensities = new uint[(int)frameData1.numScans][];
            for (uint i = 0; i < frameData1.numScans; i++)
            {
                spectraMasses[i] = frameData1.GetScanX(i);
                spectraIntensities[i] = frameData1.GetScanY(i);
            }
            (mergedInds, mergedIints) = MergeSpectra(spectraMasses, spectraIntensities, (uint)intensityThreshold);
            intensities = TransformIntensities(mergedIints);
            masses = TransformMasses(mergedInds, frameNumber);
        }

        /// <summary>
        /// Converts TOF indices to m/z for the given frame through the native library, which takes
        /// them as doubles.
        /// </summary>
        private double[] TransformMasses(uint[] minds, int frameId)
        {
            var phMasses1 = new double[minds.Length];
            for (int i = 0; i < phMasses1.Length; i++)
            {
                phMasses1[i] = minds[i];
            }
            var masses = new double[minds.Length];
            tims_index_to_mz(handle, frameId, phMasses1, masses, minds.Length);
            return masses;
        }

        private static float[] TransformIntensities(uint[] iinds)
        {
            var intensities = new float[iinds.Length];
            for (int i = 0; i < intensities.Length; i++)
            {
                intensities[i] = iinds[i];
            }
            return intensities;
        }

        /// <summary>
        /// Reads raw scans imsIndexMin through imsIndexMax of the 1-based frame scanNumber. It
        /// returns null when the range reaches past the frame's scan count, when the handle is 0,
        /// or when the native call throws.
        /// </summary>
        FrameProxy GetSpectrumImpl(int scanNumber, int imsIndexMin, int imsIndexMax)
        {
            if (imsIndexMax < imsIndexMin) throw new Exception("max scan cannot be smaller than min scan.");
            if (!preInitialized)
            {
                PreInit();
            }
            UInt32 cursize = 128;
            var tdfFrame = data.frames[scanNumber - 1];
            uint numScans = (uint)(imsIndexMax - imsIndexMin + 1);
            if (imsIndexMax >= tdfFrame.numScans) return null;
            while (true)
            {
                var bufferTimsData = new UInt32[cursize];
                if (handle == 0) return null;
                UInt32 len;
                try
                {
                    tims_set_num_threads(1);
                    // The buffer size is passed in bytes (4 per uint), and the end scan is
                    // exclusive, hence the +1.
                    len = tims_read_scans_v2(handle, tdfFrame.id, (UInt32)imsIndexMin, (UInt32)(imsIndexMax + 1), bufferTimsData, cursize * 4);
                }
                catch (Exception)
                {
                    return null;
                }
                // A result as large as the buffer means the data did not fit, so the buffer grows
                // to len/4 + 1 uints and the read is retried. Example: a 128-uint buffer (512
                // bytes) and a len of 2000 give 501 uints.
                if (len >= cursize * 4)
                {
                    cursize = len / 4 + 1;
                    continue;
                }

                return new FrameProxy(numScans, bufferTimsData);
            }
        }

        /// <summary>
        /// Orders uints ascending by comparison, since subtracting unsigned values cannot give a
        /// negative result.
        /// </summary>
        class ComparerUint : System.Collections.Generic.IComparer<uint>
        {
            public int Compare(uint x, uint y)
            {
                if (x > y) return 1;
                if (x < y) return -1;
                return 0;
            }
        }

        /// <summary>
        /// Frames are 1-based, so frame n is data.frames[n-1]. The m/z range is fixed at 300 to
        /// 2500, and the frame time is divided by 60 to give rt.
        /// </summary>
        protected override ScanInfo GetInfoForScanNumber(int scanNumber)
        {
            if (!preInitialized)
            {
                PreInit();
            }
            var f = data.frames[scanNumber - 1];
            var si = new ScanInfo()
            {
                positiveIonMode = f.positive,
                msLevel = (f.msmsType == 0) ? MsLevel.MS1 : MsLevel.MS2,
                min = 300d, max = 2500d,
                tic = (float)f.summedIntensities,
                rt = (float)f.time / 60d,
                hasProfile = true,
                hasCentroid = false,
                isSim = false,
                analyzer = MassAnalyzerEnum.Tof,
                resolution = double.NaN,
                basepeakIntensity = (float)f.maxIntensity,
                intenseCompFactor = double.NaN,
                emIntenseComp = double.NaN,
                rawOvFtT = double.NaN,
                ms2FragType = FragmentationTypeEnum.Cid,
                ionInjectionTime = 1,
                nImsScans = f.numScans
            };
            // Only non-PASEF MS2 frames get a DIA window group, looked up by their frame number.
            if (!data.isPasef)
            {
                if (si.msLevel == MsLevel.MS2)
                {
                    var wnd = data.diaFrame2WindowGroup[scanNumber];
                    si.windowGroup = wnd;
                }
            }

            return si;
        }

        /// <summary>
        /// A path qualifies when it is valid and holds an analysis.tdf file.
        /// </summary>
        public override bool IsSuitableFile(string path)
        {
            if (!PathIsValid(path))
            {
                return false;
            }
            string analysisFile = System.IO.Path.Combine(path, "analysis.tdf");
            return System.IO.File.Exists(analysisFile);
        }

        public override Dictionary<int, DiaWindowGroup> GetDiaWindowGroups()
        {
            if (!preInitialized)
            {
                PreInit();
            }
            return data.diaWindowGroups;
        }
    }
}
