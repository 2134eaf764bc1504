// Stands in for BaseLibS's RawFile: the base of the raw-file reader plug-ins, and the layers the program reads through.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BaseLibS.Ms {
    public abstract class RawFile : IDisposable {
        /// <summary>Set by PreInit once the reader is open; accessors open it lazily while it is false.</summary>
        protected bool preInitialized;
        private Dictionary<(bool, int), RawFileLayer> layers;

        /// <summary>The file or folder read; empty for a template that only answers IsSuitableFile.</summary>
        public string Path { get; set; }
        public abstract string Suffix { get; }
        public abstract string Name { get; }
        public abstract bool IsInstalled { get; }
        public abstract string InstallMessage { get; }
        public abstract bool IsFolderBased { get; }
        public abstract bool NeedsIsolationWindow { get; }
        public abstract bool NeedsBackgroundSubtraction { get; }
        public abstract bool NeedsGrid { get; }
        public abstract bool HasIms { get; }
        public abstract MsInstrument DefaultInstrument { get; }
        public abstract int FirstScanNumber { get; }
        public abstract int LastScanNumber { get; }

        protected abstract void PreInit();
        protected abstract void GetSpectrum(int scanNumberMin, int scanNumberMax, int imsIndexMin, int imsIndexMax, bool readCentroids,
            out double[] masses, out float[] intensities, double resolution, double mzMin, double mzMax, bool isMs1);
        protected abstract ScanInfo GetInfoForScanNumber(int scanNumber);
        protected abstract double[] Index2K0(int scanNumber, double[] imsInds);

        /// <summary>The path ends in Suffix (any case) and names an existing folder or file, as IsFolderBased says.</summary>
        protected bool PathIsValid(string path) {
            return path.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase) && (IsFolderBased ? Directory.Exists(path) : File.Exists(path));
        }

        public virtual bool IsSuitableFile(string path) => PathIsValid(path);

        public virtual int PasefMsmsCount => 0;
        public virtual PasefFrameMsMsInfo GetPasefMsmsInfo(int index) => throw new ArgumentOutOfRangeException(nameof(index), "No PASEF MS/MS in " + Name);
        public virtual int PasefPrecursorCount => 0;
        public virtual PasefPrecursorInfo GetPasefPrecursorInfo(int index) => throw new ArgumentOutOfRangeException(nameof(index), "No PASEF precursors in " + Name);
        public virtual Dictionary<int, DiaWindowGroup> GetDiaWindowGroups() => new Dictionary<int, DiaWindowGroup>();

        public RawFileLayer GetPosLayer(int faimsIndex) => GetLayer(true, faimsIndex);

        /// <summary>
        /// The scans of one polarity, and of the faimsIndex-th FAIMS compensation voltage in ascending order when the
        /// file has several. All scans are indexed on the first call.
        /// </summary>
        public RawFileLayer GetLayer(bool positive, int faimsIndex = 0) {
            if (layers == null) {
                var scans = Enumerable.Range(FirstScanNumber, LastScanNumber - FirstScanNumber + 1)
                    .Select(s => (s, info: GetInfoForScanNumber(s))).Where(x => x.info != null).ToArray();
                layers = new Dictionary<(bool, int), RawFileLayer>();
                foreach (var pol in scans.GroupBy(x => x.info.positiveIonMode)) {
                    var cvs = pol.GroupBy(x => x.info.faimsCv).OrderBy(g => g.Key).ToArray();
                    for (int i = 0; i < cvs.Length; i++) {
                        layers[(pol.Key, i)] = new RawFileLayer(this, cvs[i].Select(x => x.s).ToArray(), cvs[i].Select(x => x.info).ToArray());
                    }
                }
            }
            return layers.TryGetValue((positive, faimsIndex), out RawFileLayer layer) ? layer : new RawFileLayer(this, new int[0], new ScanInfo[0]);
        }

        internal Spectrum ReadSpectrum(int scanMin, int scanMax, int imsMin, int imsMax, bool readCentroids, double resolution, double mzMin, double mzMax, bool isMs1) {
            GetSpectrum(scanMin, scanMax, imsMin, imsMax, readCentroids, out double[] masses, out float[] intensities, resolution, mzMin, mzMax, isMs1);
            return new Spectrum(masses, intensities);
        }

        internal double[] ReadK0(int scanNumber, double[] imsInds) => Index2K0(scanNumber, imsInds);

        public virtual void Dispose() {
            preInitialized = false;
            layers = null;
        }
    }
}
