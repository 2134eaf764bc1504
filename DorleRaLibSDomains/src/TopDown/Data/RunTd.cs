using System;
using System.IO;
using BaseLibS.Ms;
using DorleRaLibS.Domains.Metabolites.Data;
using MsLib.Raw;

namespace DorleRaLibS.Domains.TopDown.Data {
    /// <summary>
    /// One raw file of a top-down analysis, opened through the raw-file reader plug-ins.
    /// </summary>
    public class RunTd : IDisposable {
        private RawFile rawFile;

        public RunTd(string rawFilePath) {
            RawFilePath = rawFilePath;
        }

        public string RawFilePath { get; }
        public string RawFileName => Path.GetFileNameWithoutExtension(RawFilePath);
        public RawFile RawFile => rawFile ?? (rawFile = RawFileUtil.CreateRawFile(RawFilePath));

        /// <summary>
        /// The scans of one polarity.
        /// </summary>
        public RunLayerTd GetLayer(bool positive) {
            return new RunLayerTd(this, positive);
        }

        public void Dispose() {
            rawFile?.Dispose();
            rawFile = null;
        }
    }

    /// <summary>
    /// The scans of one polarity and the peak list of their results folder beside the raw file
    /// (for /data/a.raw, /data/a/p0/a), whose calibrations the viewer's grids read when present.
    /// </summary>
    public class RunLayerTd : IDisposable {
        private readonly RunTd run;
        private PeakListLayerM peakListLayer;

        internal RunLayerTd(RunTd run, bool positive) {
            this.run = run;
            Positive = positive;
        }

        public bool Positive { get; }
        public RawFileLayer RawFileLayer => run.RawFile.GetLayer(Positive);
        public PeakListLayerM PeakListLayer => peakListLayer ?? (peakListLayer = new PeakListLayerM(Path.Combine(
            Path.GetDirectoryName(run.RawFilePath), run.RawFileName, Positive ? "p0" : "n0", run.RawFileName)));

        public void Dispose() {
            run.Dispose();
        }
    }
}
