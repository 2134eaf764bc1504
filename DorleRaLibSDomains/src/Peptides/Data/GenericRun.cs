using System;
using System.IO;
using BaseLibS.Ms;
using MsLib.Raw;

namespace DorleRaLibS.Domains.Peptides.Data {
    /// <summary>
    /// One raw file of an analysis. Its processed data lives in the folder named after the file,
    /// beside it: RawFileFolder/RawFileName/{p0|n0}/RawFileName.*. The raw file itself is opened
    /// through its reader plug-in on first use.
    /// </summary>
    public abstract class GenericRun : IDisposable {
        private RawFile rawFile;

        protected GenericRun(string path) {
            RawFilePath = path;
            RawFileFolder = Path.GetDirectoryName(Path.GetFullPath(path));
            RawFileName = Path.GetFileNameWithoutExtension(path);
        }

        public string RawFilePath { get; }

        public string RawFileFolder { get; }

        /// <summary>The file name without its extension.</summary>
        public string RawFileName { get; }

        public RawFile RawFile => rawFile ?? (rawFile = RawFileUtil.CreateRawFile(RawFilePath));

        public abstract GenericRunLayer GetPosLayerGeneric();

        /// <summary>Closes the raw file; it opens again on the next use.</summary>
        public virtual void Dispose() {
            rawFile?.Dispose();
            rawFile = null;
        }

        /// <summary>Dispose, which the subclasses extend to the data of their layers.</summary>
        public virtual void DeepDispose() {
            Dispose();
        }
    }
}
