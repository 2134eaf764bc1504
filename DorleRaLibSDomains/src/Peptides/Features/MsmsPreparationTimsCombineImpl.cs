/*
 * Merges the per-split MS/MS outputs of a TIMS run into the final peak list files. Each split
 * contributes a temporary binary spectrum file and a tab-separated file of isotope cluster
 * indices, which ReadSplits pairs up in order. Work numbers the spectra from zero in split order
 * and writes each one to a binary and a text peak list. The new numbers are stored on the isotope
 * clusters, then the peak list layer and search parameter files are written, and the temporary
 * split files are deleted.
 */
using System;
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
using DorleRaLibS.Domains.Peptides.Data.RunTypes;
using MsLib.Analyzer;
using MsLib.Fragment;
using MsLib.Search;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Features
{
    /// <summary>
    /// Reads the files that MsmsPreparationTimsSplitImpl writes for task indices 0 to numSplits -
    /// 1, so Work can run only after all of those splits have finished.
    /// </summary>
    public class MsmsPreparationTimsCombineImpl
    {
        private readonly DorleRaParams _dorleRaParams;
        private readonly GroupParams _groupParams;
        private readonly TimsRun _timsRun;
        private readonly string _basePath;
        private readonly PeakListLayerDataTims _peakList;
        private const string spectrumFragType = "HCD";

        /// <summary>
        /// Only an index at or above FileCount is rejected here.
        /// </summary>
        public MsmsPreparationTimsCombineImpl(string mqparFile, int fileIndex)
        {
            _dorleRaParams = DorleRaParams.Read(mqparFile);
            if (fileIndex >= _dorleRaParams.FileCount)
            {
                throw new Exception(string.Format("Invalid file index: {0}", fileIndex));
            }
            _groupParams = _dorleRaParams.GetGroupParamsForFile(fileIndex);
            var rawFilePath = _dorleRaParams.RawFilePath(fileIndex);
            _timsRun = new TimsRun(rawFilePath);
            var layer = _timsRun.GetPosLayer();
            _basePath = layer.BasePath;
            _peakList = new PeakListLayerDataTims(_basePath);
        }

        /// <summary>
        /// Lazily reads spectra one after another until the reader reaches end of stream; Close
        /// runs once that loop ends.
        /// </summary>
        private static IEnumerable<MsmsSpectrum> ReadMsmsSpectra(string aplBinPath)
        {
            var r = FileUtils.GetBinaryReader(aplBinPath);
            while (true)
            {
                MsmsSpectrum msms;
                try
                {
                    msms = new MsmsSpectrum(r);
                }
                catch (EndOfStreamException)
                {
                    break;
                }
                yield return msms;
            }
            r.Close();
        }

        /// <summary>
        /// Each line holds the isotope cluster index and the written index, separated by a tab;
        /// only the first column is yielded.
        /// </summary>
        private static IEnumerable<int> ReadIsotopeIndices(string indicesPath)
        {
            foreach (var line in File.ReadLines(indicesPath))
            {
                var tokens = line.Split('\t');
                var isoIndex = int.Parse(tokens[0]);
                var msmsScanNumber = int.Parse(tokens[1]);
                yield return isoIndex;
            }
        }

        /// <summary>
        /// Returns at once for runs that are not TIMS or that are DIA.
        /// </summary>
        public void Work(int numSplits)
        {
            var lcmsRunType = _groupParams.lcmsRunType;
            if (!lcmsRunType.IsTims || lcmsRunType.IsDia)
            {
                return;
            }
            var layer = _timsRun.GetPosLayer();
            var basePath = layer.BasePath;
            _peakList.ReadIsotopeClusters();
            // Every cluster is reset to -1 first, so only clusters that receive a spectrum below
            // end up with a non-negative number.
            foreach (var ic in _peakList.IsotopeClusters)
            {
                ic.MsmsScanNumber = -1;
            }
            var aplInd = basePath + Suffix.aplInd;
            var aplBinPath = basePath + Suffix.aplBin;
            var aplPath = basePath + Suffix.apl;
            // These names must match, task by task, the names the split step writes.
            var splitFiles = Enumerable.Range(0, numSplits)
                .Select(i => (string.Format("{0}.icScanNumbers.tmp{1}.tsv", _basePath, i), string.Format("{0}{1}.tmp{2}", _basePath, Suffix.aplBin, i))).ToList();
            var allRes = ReadSplits(splitFiles);
            using (var aplBinaryWriter = FileUtils.GetBinaryWriter(aplBinPath))
            using (var aplTextWriter = new StreamWriter(aplPath))
            {
                var writer1 = new AplBinaryWriter(aplBinaryWriter);
                var writer = new AplTextWriter(aplTextWriter, layer.RawFileName, FragmentationTypeEnum.Hcd);
                var indexCount=0;
                foreach (var tuple in allRes)
                {
                    var spectrum = tuple.Item1;
                    var ic = tuple.Item2;
                    // Global numbering across splits: with splits holding 2 and 3 spectra, split 0
                    // gets 0 and 1, and split 1 gets 2, 3 and 4.
                    ic.MsmsScanNumber = indexCount;
                    spectrum.massAnalyzer = MsmsMassAnalyzer.tof.Name;
                    spectrum.fragType = spectrumFragType;
                    // The binary writer records the stream position before each spectrum, so entry
                    // k starts at FilePositions[k].
                    writer1.Write(spectrum);
                    writer.Write(spectrum, ic, indexCount);
                    indexCount++;
                }
                layer.MsmsData = new MsmsData(aplBinPath, aplInd, writer1.FilePositions.ToArray(),
                    ArrayUtils.ConsecutiveInts(indexCount));
            }
            // Must follow the loop, because the scan-number map it builds depends on the
            // MsmsScanNumber values assigned there.
            WritePeakListParams();
            WriteSearchEngineParams(aplPath);
            // The temporary split files are removed only after all outputs have been written.
            foreach (var splitFile in splitFiles)
            {
                var isoIndicesPath = splitFile.Item1;
                var msmsPath = splitFile.Item2;
                File.Delete(msmsPath);
                File.Delete(isoIndicesPath);
            }
        }

        /// <summary>
        /// Maps each assigned MsmsScanNumber to the cluster's position in IsotopeClusters, skipping
        /// clusters still at -1, and then writes the peak list layer files and fills the MS2
        /// intensity data.
        /// </summary>
        private void WritePeakListParams()
        {
            var rawFileLayer = _timsRun.GetPosLayer().RawFileLayer;
            _peakList.SetMsmsScanNumberToIsotopeIndex(_peakList.IsotopeClusters
                .Select((ic, index) => (ic, index))
                .Where(t => t.ic.MsmsScanNumber >= 0)
                .OrderBy(t => t.ic.MsmsScanNumber)
                .ToDictionary(t => t.ic.MsmsScanNumber, t => t.index));
            _peakList.WriteScanInfoIso();
            _peakList.WriteIsotopeClusters();
            _peakList.SetRawInfo(rawFileLayer.Ms2ScanNumbers, rawFileLayer.Ms1Rt, rawFileLayer.Ms2Rt);
            _peakList.WriteScanInfoMulti();
            _peakList.WriteScanInfoIso();
            _peakList.WriteMzrtInfo();
            _peakList.FindChargePairs(_groupParams);
            _peakList.WriteChargePairs();
            _peakList.WriteVersion();
            _peakList.FillIntensityPercentage(rawFileLayer.Ms2Count);
            _peakList.FillPrecursorIntensity(rawFileLayer.Ms2Count);
        }

        /// <summary>
        /// For each split, zips its spectra with the clusters named in its index file, in order; if
        /// one side is longer, its extra entries are dropped. Evaluation is lazy, so the files are
        /// read while Work enumerates the result.
        /// </summary>
        private IEnumerable<(MsmsSpectrum, IsotopeClusterTims)> ReadSplits(IList<(string, string)> splitFiles)
        {
            return splitFiles.SelectMany(t =>
            {
                var isomsItera=ReadMsmsSpectra(t.Item2);
                var indices = ReadIsotopeIndices(t.Item1);
                var isotopeClusters = indices.Select(_peakList.GetIsotopeCluster);
                return isomsItera.Zip(isotopeClusters, (x1, x2) => (x1, x2));
            });
        }

        /// <summary>
        /// Clones the group's search engine parameters so the shared settings are not changed, then
        /// sets the TOF analyzer, HCD fragmentation settings and candidate count before writing
        /// them.
        /// </summary>
        private void WriteSearchEngineParams(string aplName)
        {
            var params1 = (AndromedaParams)_groupParams.GetSearchEngineParams(true, _dorleRaParams).Clone();
            var ma = MsmsMassAnalyzer.tof;
            var massAnalyzer = ma.Name;
            var numberOfCandidatesMsms = _dorleRaParams.numberOfCandidatesMsms;
            var ftd = _dorleRaParams.msmsParams[massAnalyzer];
            var ft = _dorleRaParams.GetFragmentationTypeSettings(FragmentationTypeEnum.Hcd);
            params1.NumberOfCandidates = numberOfCandidatesMsms;
            params1.MassAnalyzer = MsmsMassAnalyzer.tof.Name;
            params1.SetFromFragmentationType(ftd, ft);
            // Drops the last four characters of aplName before appending Suffix.apar, so aplName
            // is expected to end in a four-character suffix.
            params1.Write(aplName.Substring(0, aplName.Length - 4) + Suffix.apar);
        }

        private class AplTextWriter
        {
            private readonly TextWriter _writer;
            private readonly string _rawFileName;
            private readonly FragmentationTypeEnum _fragmentationType;

            public AplTextWriter(TextWriter writer, string rawFileName, FragmentationTypeEnum fragmentationType)
            {
                _fragmentationType = fragmentationType;
                _rawFileName = rawFileName;
                _writer = writer;
            }

            /// <summary>
            /// Precursor m/z is Mass / Charge plus the proton mass; mass 1000 at charge 2 gives 500
            /// + 1.00728, about 501.007. The running index is written as the spectrum index, and
            /// Precursor is always written as 0.
            /// </summary>
            public void Write(MsmsSpectrum spectrum, IsotopeClusterTims isotopeCluster, int scanNumber)
            {
                var extraInfo1 = string.Format("RawFile: {0} Index: {1} Precursor: {2}", _rawFileName, scanNumber, 0);
                var p = isotopeCluster.Mass;
                var c = isotopeCluster.Charge;
                var mass = p / c + Molecule.massProton;
                AplParser.WriteBlock(_writer, mass, _fragmentationType, c, extraInfo1 + " _multi_",
                    spectrum.masses, spectrum.intensities);
            }
        }

        /// <summary>
        /// Writes spectra one after another and remembers the stream offset where each one starts.
        /// </summary>
        private class AplBinaryWriter
        {
            private readonly BinaryWriter _writer;
            private readonly List<long> _filePositions = new List<long>();

            public AplBinaryWriter(BinaryWriter writer)
            {
                _writer = writer;
            }

            public void Write(MsmsSpectrum spectrum)
            {
                _filePositions.Add(_writer.BaseStream.Position);
                spectrum.Write(_writer);
            }

            public List<long> FilePositions => _filePositions;
        }
    }
}
