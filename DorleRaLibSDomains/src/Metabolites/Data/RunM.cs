using System;
using System.IO;
using System.Threading.Tasks;
using BaseLibS.Mol;
using BaseLibS.Ms;
using DorleRaLibS.Domains.Metabolites.Basic;
using DorleRaLibS.Domains.Metabolites.Data.Evidence;
using DorleRaLibS.Domains.Metabolites.Features;
using DorleRaLibS.Domains.Metabolites.Matching;
using MsLib.Raw;

namespace DorleRaLibS.Domains.Metabolites.Data
{
    /// <summary>
    /// One raw file of a metabolite analysis. The results of each ion mode live in a folder beside
    /// the raw file: for /data/a.raw, /data/a/p0 and /data/a/n0.
    /// </summary>
    public class RunM
    {
        private RawFile rawFile;

        public RunM(string rawFilePath)
        {
            RawFilePath = rawFilePath;
        }

        public string RawFilePath { get; }
        public string RawFileName => Path.GetFileNameWithoutExtension(RawFilePath);
        public string RawFileFolder => Path.GetDirectoryName(RawFilePath);
        public RawFile RawFile => rawFile ?? (rawFile = RawFileUtil.CreateRawFile(RawFilePath));

        /// <summary>
        /// A new layer each time, so its peak list is read afresh from what was written.
        /// </summary>
        public RunLayerM GetLayer(bool positive)
        {
            return new RunLayerM(this, positive);
        }

        public RunLayerM GetPosLayer()
        {
            return GetLayer(true);
        }

        /// <summary>
        /// Closes the raw file; it is opened again when a layer needs it.
        /// </summary>
        public void DeepDispose()
        {
            rawFile?.Dispose();
            rawFile = null;
        }
    }

    /// <summary>
    /// The scans of one ion mode of a run and the peak list detected in them.
    /// </summary>
    public class RunLayerM : IDisposable
    {
        private readonly RunM run;
        private PeakListLayerM peakListLayer;

        internal RunLayerM(RunM run, bool positive)
        {
            this.run = run;
            Positive = positive;
        }

        public bool Positive { get; }
        public string RawFileName => run.RawFileName;
        public RawFileLayer RawFileLayer => run.RawFile.GetLayer(Positive);
        public double[] Ms1Rt => RawFileLayer.Ms1Rt;
        public string BaseFolder => Path.Combine(run.RawFileFolder, RawFileName, Positive ? "p0" : "n0");
        /// <summary>
        /// The common start of this layer's result files, e.g. /data/a/p0/a.
        /// </summary>
        public string BasePath => Path.Combine(BaseFolder, RawFileName);
        public PeakListLayerM PeakListLayer => peakListLayer ?? (peakListLayer = new PeakListLayerM(BasePath));

        /// <summary>
        /// The precursor of an MS/MS scan: type 0 with the isotope pattern it was matched to, type
        /// 1 with the pattern of the peak it was matched to, type 2 with that peak's m/z and charge
        /// 0; a scan matched to nothing is of type 2 with its own precursor m/z.
        /// </summary>
        public void GetPrecursorInfo(out byte charge, out double mz, out byte type, int scanNumber)
        {
            PeakListLayerM peakList = PeakListLayer;
            int[] multipletInfo = peakList.GetMultipletInfoForMsmsScanNumber(scanNumber);
            int pattern = multipletInfo != null ? multipletInfo[0] : peakList.GetIsotopeIndexForMsmsScanNumber(scanNumber);
            if (pattern >= 0)
            {
                IsotopePatternM ip = peakList.GetIsotopePattern(pattern);
                charge = (byte)ip.Charge;
                mz = ip.MassUnchecked / ip.Charge + (Positive ? Molecule.massProton : -Molecule.massProton);
                type = (byte)(multipletInfo != null ? 0 : 1);
                return;
            }
            charge = 0;
            type = 2;
            int peak = peakList.GetPeakIndexForMsmsScanNumber(scanNumber);
            if (peak >= 0)
            {
                if (peakList.CenterMz == null)
                {
                    peakList.ReadCenterMz();
                }
                mz = peakList.CenterMz[peak];
                return;
            }
            RawFileLayer raw = RawFileLayer;
            mz = raw.Ms2Mz[Array.IndexOf(raw.Ms2ScanNumbers, scanNumber)];
        }

        /// <summary>
        /// Turns the matches of this run into evidence of the features. Matches are numbered over
        /// all splits and features holds one split: match i goes to feature i + startInd -
        /// splitStartInd, and matches outside the split are passed over. A feature gets evidence
        /// only when its calibrated retention time lies within timeTol of the match's average.
        /// </summary>
        public void ProcessMatchedPeptides(int fileIndex, UnidentifiedMatchedFeature[] features, MassListM[] matches,
            int startInd, int nThreads, double timeTol, DorleRaMParams mqpar, GroupParamsM groupParams, int splitStartInd)
        {
            PeakListLayerM peakList = PeakListLayer;
            // Loads the patterns and the time calibration before the matches are shared out.
            peakList.GetCalibratedRtFromRt(peakList.IsotopePatternCount);
            Parallel.For(0, matches.Length, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, nThreads) }, i =>
            {
                MassListM match = matches[i];
                int index = match.GetIndexFromFileIndex(fileIndex);
                int featureIndex = i + startInd - splitStartInd;
                if (index < 0 || featureIndex < 0 || featureIndex >= features.Length)
                {
                    return;
                }
                int patternId = match.GetMultipletIndex(index);
                IsotopePatternM ip = peakList.GetIsotopePattern(patternId);
                double calibTime = peakList.GetCalibratedRtFromRt(ip.RetentionTime);
                if (Math.Abs(calibTime - match.AvTime) <= timeTol)
                {
                    features[featureIndex].AddEvidence(new Ms1FeatureNoMsmsEvidence(patternId, fileIndex, ip.Charge, calibTime, match.AvTime,
                        ip.RetentionTime, ip.RetentionTimeMin, ip.RetentionTimeMax, ip.Intensity, ip.IntensityCorrection, ip.MassUnchecked,
                        ip.UncalibratedMass, ip.Resolution, ip.Npoints, ip.Niso, ip.Nscans));
                }
            });
        }

        public void Dispose()
        {
            peakListLayer?.Dispose();
            peakListLayer = null;
        }
    }
}
