/*
 * Builds combined MS/MS spectra for one slice of a TIMS run's isotope clusters, ready for a later
 * merge. Clusters are sorted by mass and split into numSplits chunks. For chunk taskIndex, every
 * PASEF MS/MS event matched to any member of a cluster is read from the raw layer, combined on an
 * m/z grid, processed, filtered and written to a temporary binary file. A companion tab-separated
 * file records each written spectrum's cluster index and running index, and
 * MsmsPreparationTimsCombineImpl reads both files back.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Search;
using MsLib.Analyzer;
using MsLib.Fragment;
using MsLib.Search;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Features
{
    public class MsmsPreparationTimsSplitImpl
    {
        private readonly DorleRaParams _dorleRaParams;
        private readonly GroupParams _groupParams;
        private readonly FragmentSpectrumSettings _ftd;
        private readonly MsmsMassAnalyzer _ma;
        private readonly FragmentationType _ft;
        private readonly TimsRun _timsRun;
        private readonly string _basePath;
        private readonly PeakListLayerDataTims _peakList;

        /// <summary>
        /// Loads the isotope clusters and MS/MS matches up front, because ExtractSpectra uses both.
        /// </summary>
        public MsmsPreparationTimsSplitImpl(string mqparPath, int fileIndex)
        {
            _dorleRaParams = new DorleRaParams(mqparPath);
            _ma = MsmsMassAnalyzer.tof;
            _ft = FragmentationType.FromEnum(FragmentationTypeEnum.Hcd);
            _ftd = _dorleRaParams.msmsParams[_ma.Name];
            _groupParams = _dorleRaParams.GetGroupParamsForFile(fileIndex);
            var rawFilePath = _dorleRaParams.RawFilePath(fileIndex);
            _timsRun = new TimsRun(rawFilePath);
            _basePath = _timsRun.GetPosLayer().BasePath;
            _peakList = new PeakListLayerDataTims(_timsRun.GetPosLayer().BasePath);
            _peakList.ReadIsotopeClusters();
            _peakList.ReadMsmsMatches();
        }

        /// <summary>
        /// Skips runs that are not TIMS or that are DIA; output names carry taskIndex and must
        /// match the names the combine step reads.
        /// </summary>
        public void Work(int taskIndex, int numSplits)
        {
            var lcmsRunType = _groupParams.lcmsRunType;
            if (!lcmsRunType.IsTims || lcmsRunType.IsDia)
            {
                return;
            }
            var aplBinPath = string.Format("{0}{1}.tmp{2}", _basePath, Suffix.aplBin, taskIndex);
            var scanNumbersPath =string.Format("{0}.icScanNumbers.tmp{1}.tsv", _basePath, taskIndex);
            using (var aplBinaryWriter = FileUtils.GetBinaryWriter(aplBinPath))
            using (var isoIndicesWriter = new StreamWriter(scanNumbersPath))
            {
                ExtractSpectra(taskIndex, numSplits, aplBinaryWriter, isoIndicesWriter);
            }
        }

        /// <summary>
        /// Uses the same precursor m/z as the combine step's text writer: Mass / Charge plus the
        /// proton mass.
        /// </summary>
        private MsmsSpectrum ProcessMsmsSpectrum(Spectrum s, IsotopeClusterTims ic)
        {
            var p = ic.Mass;
            var c = ic.Charge;
            var mass = p / c + Molecule.massProton;
            return MsmsFileWriting.ProcessMsmsSpectrum(c, mass,
                _groupParams.timsRemovePrecursor, _ftd, s.Masses, s.Intensities, SignalType.Centroid, false, _ma.Name, _ft.Name,
                false, null, ComplementaryReporterType.None, _dorleRaParams.complementaryIonPpm);
        }

        private void ExtractSpectra(int taskIndex, int numSplits, BinaryWriter writer, StreamWriter isoIndicesWriter)
        {
            var layer = _timsRun.GetPosLayer();
            var rawLayer = layer.RawFileLayer;
            var timsResolution = _groupParams.timsResolution;
            // Chunk size is count / numSplits + 1 so the chunks cover every cluster. For example,
            // 10 clusters over 3 splits gives a size of 4, so chunks start at 0, 4 and 8, and the
            // last one holds 2 clusters.
            var taskLength = _peakList.IsotopeClusterCount/numSplits+1;
            var startIndToTake = taskLength*taskIndex;
            // Clusters are taken in mass order, but icIndex below remains each cluster's original
            // position in IsotopeClusters.
            var massOrder = ArrayUtils.Order(_peakList.IsotopeClusters.Select(ic => ic.Mass).ToArray());
            var icIndicesToTake = massOrder.Skip(startIndToTake).Take(taskLength);
            var writtenIndexCount = 0;
            foreach (var icIndex in icIndicesToTake)
            {
                var isotopeCluster = _peakList.GetIsotopeCluster(icIndex);
                var splitted = new List<Spectrum>();
                foreach (var m in isotopeCluster.Members)
                {
                    var msmsScanNumbers = _peakList.MsmsMatches[m];
                    // Members without any MS/MS match are skipped.
                    if (msmsScanNumbers == null)
                    {
                        continue;
                    }
                    foreach (var msmsScanNumber in msmsScanNumbers)
                    {
                        var pasefInfo = rawLayer.GetPasefMsmsInfo(msmsScanNumber);
                        var ms2Index = rawLayer.GetMs2IndexFromScanNumber(pasefInfo.Frame);
                        var index1 = ms2Index;
                        // ScanNumEnd - 1 is passed as the last scan of the PASEF event's scan
                        // range.
                        var spectrum = rawLayer.GetMs2Spectrum(ms2Index, index1, pasefInfo.ScanNumBegin, pasefInfo.ScanNumEnd - 1, false, timsResolution, double.NaN, double.NaN);
                        splitted.Add(spectrum);
                    }
                }
                var combined = Combine(splitted.ToArray(), timsResolution);
                // A cluster that collected no spectra yields null and is dropped.
                if (combined == null)
                {
                    continue;
                }
                var msms = ProcessMsmsSpectrum(combined, isotopeCluster);
                // Two intensity cut-offs are applied, a fixed 10 and then the configured
                // timsMinMsmsIntensity. Clusters left with fewer than 3 peaks are skipped and get
                // no index.
                msms.RemoveBelow(10);
                msms.RemoveBelow(_groupParams.timsMinMsmsIntensity);
                if (msms.Count < 3)
                {
                    continue;
                }
                msms.Write(writer);
                // The second column counts only written spectra, so it matches the spectrum's
                // position in this split's binary file.
                isoIndicesWriter.WriteLine(string.Format("{0}\t{1}", icIndex, writtenIndexCount));
                writtenIndexCount++;
            }
        }

        /// <summary>
        /// Zero spectra give null and a single spectrum is returned unchanged. Otherwise the
        /// spectra are merged on a grid that spans the smallest MinMass to the largest MaxMass at
        /// the given resolution.
        /// </summary>
        private static Spectrum Combine(Spectrum[] spectra, double resolution)
        {
            if (spectra.Length == 0)
            {
                return null;
            }
            if (spectra.Length == 1)
            {
                return spectra[0];
            }
            var min = double.MaxValue;
            var max = double.MinValue;
            foreach (var s in spectra)
            {
                min = System.Math.Min(min, s.MinMass);
                max = System.Math.Max(max, s.MaxMass);
            }
            var grid = new MzGrid(min, max, resolution, 3);
            var res = grid.Combine(spectra);
            return res;
        }
    }
}
