/*
 * Prepares MS/MS peak lists for the search engine and then merges them across raw files. For one
 * raw file, PrepareMsms walks the spectra in the order given by GetOrder. It processes each
 * spectrum by centroiding, deisotoping, precursor removal and top-X, routes it to a multiplet,
 * isotope or peak buffer for its fragmentation type and mass analyzer, and writes a parameter file
 * next to each peak list. WriteCombinedFiles groups raw files whose settings keys match
 * (GetNameMapping) and copies one parameter set per group. It then merges the per-file peak lists
 * into numbered, size-limited files through a k-way merge on neutral mass, and writes a list that
 * pairs each merged file with its parameter file. The merge reads per-file lists at paths built by
 * LayerBase and skips any that are missing or empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Mol;
using BaseLibS.Util;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Data.RunTypes;
using MsLib.Analyzer;
using MsLib.Fragment;
using MsLib.Search;
using MsLib.Util;
using Parser = BaseLibS.Util.Parser;
using Path = System.IO.Path;
using Directory = System.IO.Directory;

namespace DorleRaLibS.Domains.Peptides.Search
{
    public static class MsmsFileWriting
    {
        /// <summary>
        /// Runs the combined step in a fixed order: prepare the folders, copy one set of parameter
        /// files per settings group, merge the peak lists on nthreads threads, then write the list
        /// file. The list file is written last because it needs the full set of paths returned by
        /// the merge.
        /// </summary>
        public static void WriteCombinedFiles(string mqparFile, string combinedFolder, int nthreads)
        {
            if (!Directory.Exists(combinedFolder))
            {
                Directory.CreateDirectory(combinedFolder);
            }

            string andromedaFolder = Path.Combine(combinedFolder, "andromeda");
            if (!Directory.Exists(andromedaFolder))
            {
                Directory.CreateDirectory(andromedaFolder);
            }
            else
            {
                // Old peak-list and parameter files are cleared only when the folder already
                // exists. Without this, files from an earlier run would stay beside the new,
                // freshly numbered ones.
                FileUtils.RemoveFiles(andromedaFolder, ".apl");
                FileUtils.RemoveFiles(andromedaFolder, ".apar");
            }

            ////FILE LISTS
            var mqpar = DorleRaParams.Read(mqparFile);
            // Each key is a group name and each value holds the indices of the raw files in that
            // group. All output names of a group are derived from its key.
            Dictionary<string, int[]> nameMapping = GetNameMapping(mqpar);

            ////COPY APARs
            foreach (var keyValuePair in nameMapping)
            {
                var name = keyValuePair.Key;
                var inds = keyValuePair.Value;

                string allAndromedaFile = Path.Combine(andromedaFolder, Suffix.AppendAllSpectra(MsUtil.ReplaceBadCharacters(name)));
                var rawFileList = mqpar.FilePaths.SubArray(inds);

                // The first file stands for the whole group. The parameter-group index is part of
                // the grouping key, so every file in a group has the same one.
                GroupParams param = mqpar.GetGroupParamsForFile(inds[0]);
                var multiplicity = param.Multiplicity;

                // Unlabeled groups need only the isotope parameter file for each fragmentation
                // type and analyzer pair. Labeled groups also need one parameter file per label
                // state.
                if (multiplicity == 1)
                {
                    CopyCombinedParametersNoLabel(rawFileList, allAndromedaFile);
                }
                else
                {
                    CopyCombinedParametersLabel(rawFileList, allAndromedaFile, multiplicity);
                }
            }

            ////APLS
            Dictionary<string, string> allAplFiles = WriteCombinedFiles(nameMapping, andromedaFolder, mqpar, nthreads);

            ////WRITE APL FILE LIST
            var aplsFile = Path.Combine(andromedaFolder, Suffix.aplFiles);
            if (File.Exists(aplsFile))
            {
                File.Delete(aplsFile);
            }

            // Each line holds a merged peak-list path, a tab, and the parameter file that path
            // must be searched with.
            var sw = new StreamWriter(aplsFile);
            foreach (var path in allAplFiles.Keys)
            {
                sw.WriteLine(path + "\t" + allAplFiles[path]);
            }

            sw.Close();
        }

        /// <summary>
        /// Builds one merge job for each group, fragmentation type and mass analyzer, plus extra
        /// jobs per label state when a group is labeled, and passes them to the threaded writer.
        /// Groups whose run type is quantification-only get no merge jobs, although the caller has
        /// already copied their parameter files.
        /// </summary>
        internal static Dictionary<string, string> WriteCombinedFiles(Dictionary<string, int[]> nameMapping,
            string andromedaFolder, DorleRaParams mqpar, int nthreads)
        {
            var combinedAplWriteData = new List<CombinedAplWriteData>();

            ////COLLECT WRITE DATA
            foreach (var keyValuePair in nameMapping)
            {
                var name = keyValuePair.Key;
                var inds = keyValuePair.Value;

                string andromedaAllSpectraBase = Path.Combine(andromedaFolder, Suffix.AppendAllSpectra(MsUtil.ReplaceBadCharacters(name)));
                string[] rawFileList = mqpar.FilePaths.SubArray(inds);

                GroupParams param = mqpar.GetGroupParamsForFile(inds[0]);
                var lcmsRunType = param.lcmsRunType;
                if (Equals(lcmsRunType, LcmsRunTypes.quantificationOnly) || Equals(
                        lcmsRunType, LcmsRunTypes.quantificationOnlyNoCalib))
                    continue;

                byte multiplicity = param.Multiplicity;
                // For any enzyme mode other than Specific, the base size cap is one tenth as
                // large. GetMaxSize lowers the cap further as precursor mass grows, so each merged
                // part holds less data.
                long maxSize = param.enzymeMode != EnzymeMode.Specific ? 52428800 / 10 : 52428800;

                if (multiplicity == 1)
                {
                    // This takes the cross product of fragmentation types and mass analyzers. Each
                    // pair yields one job that merges the label-0, isotope and peak lists of every
                    // raw file in the group.
                    combinedAplWriteData.AddRange(
                        FragmentationType.AllTypes.SelectMany(type => MsmsMassAnalyzer.AllMassAnalyzers,
                                (type, ma) => GetCombinedFilesNoLabel(rawFileList, andromedaAllSpectraBase, maxSize, type.Name, ma.Name))
                            .ToList());
                }
                else
                {
                    // With labels, each type and analyzer pair expands into 1 + multiplicity jobs.
                    // For example, multiplicity 3 gives four jobs: an isotope-plus-peak job and
                    // one job per label state. They are flattened into a single list.
                    combinedAplWriteData.AddRange(
                        FragmentationType.AllTypes.SelectMany(type => MsmsMassAnalyzer.AllMassAnalyzers, (type, ma) => new
                            {
                                type,
                                ma
                            })
                            .SelectMany(a => GetCombinedFilesLabel(rawFileList, andromedaAllSpectraBase, multiplicity,
                                    maxSize, a.type.Name, a.ma.Name),
                                (a, d) => d).ToList());
                }
            }

            ////CALL WRITER
            return WriteCombinedFiles(combinedAplWriteData, nthreads);
        }

        /// <summary>
        /// Prepares a later (non-first) search for one raw file. An index past the file count
        /// returns without doing anything, so callers can pass indices beyond the range.
        /// </summary>
        public static void PrepareMsmsMainSearch(int fileIndex, string mqparFile)
        {
            ////INITIALIZATION
            var mqpar = DorleRaParams.Read(mqparFile);
            if (fileIndex >= mqpar.FileCount) return;
            string filename = mqpar.RawFilePath(fileIndex);
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);

            PrepareMsmsMainSearchImpl(filename, mqpar, param);
        }

        /// <summary>
        /// Any exception from the delete is caught and dropped, so the caller cannot tell whether
        /// the file was removed.
        /// </summary>
        public static void DeleteFile(string path)
        {
            try
            {
                FileUtils.DeleteFile(path);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Opens the run, works only on the layer returned by GetPosLayer, and calls DeepDispose on
        /// the run once the files are written.
        /// </summary>
        private static void PrepareMsmsMainSearchImpl(string filename, DorleRaParams mqpar, GroupParams param)
        {
            Run run = new Run(filename);
            RunLayer posLayer = run.GetPosLayer();
            RawFileLayer rawFile = posLayer.RawFileLayer;
            PeakListLayerData peakList = posLayer.PeakListLayer;

            PrepareMsms(posLayer, rawFile, peakList, param, false, mqpar);

            run.DeepDispose();
        }

        /// <summary>
        /// Turns every MS/MS spectrum of one raw file into text peak-list blocks and writes the
        /// parameter files that go with them. In the first search the spectra come from the raw
        /// file, are processed, and are also stored in a binary file with an index. In later
        /// searches the processed spectra are read back from that binary file and optionally
        /// recalibrated instead of processed again.
        /// </summary>
        public static void PrepareMsms(RunLayer run, RawFileLayer rawFile, PeakListLayerData peakList, GroupParams param, bool firstSearch, DorleRaParams mqpar)
        {
            // Calibration is read before the loop because Recalibrate later uses the calibration
            // fields of peakList.
            peakList.ReadCalibration();
            var basePath = peakList.basePath;
            // The first search writes this binary store of processed spectra. Later searches read
            // it back through MsmsData together with indexPath.
            string aplPath = basePath + Suffix.aplBin;
            string indexPath = basePath + Suffix.aplInd;

            ////File names
            int aByO = FragmentationType.AllTypes.Length;
            // Each fragmentation type and analyzer pair gets a slot numbered j * aByOLength + k.
            // With 4 analyzers, type 1 and analyzer 2 land in slot 6. The loop later uses fragInd
            // * aByOLength + maInd, which matches only while Index equals the position in these
            // arrays.
            int aByOLength = MsmsMassAnalyzer.AllMassAnalyzers.Length;
            string[] isotopeApl = new string[aByO * aByOLength];
            string[] peakApl = new string[aByO * aByOLength];
            string[,] silacApls = new string[aByO * aByOLength, param.Multiplicity];

            int i = 0;
            for (int j = 0; j < aByO; j++)
            {
                string type = FragmentationType.AllTypes[j].Name;
                for (int k = 0; k < aByOLength; k++)
                {
                    string ma = MsmsMassAnalyzer.AllMassAnalyzers[k].Name;
                    isotopeApl[i] = basePath + Suffix.dot + type + Suffix.dot + ma + Suffix.isoApl;
                    peakApl[i] = basePath + Suffix.dot + type + Suffix.dot + ma + Suffix.peakApl;
                    for (int l = 0; l < silacApls.GetLength(1); l++)
                    {
                        // Each label state l gets its own file, with l placed between Suffix.sil
                        // and Suffix.apl. The second dimension of silacApls is the multiplicity.
                        silacApls[i, l] = basePath + Suffix.dot + type + Suffix.dot + ma + Suffix.sil + l + Suffix.apl;
                    }

                    i++;
                }
            }

            bool recalibrationInPpm = param.recalibrationInPpm;
            BinaryWriter indexWriter = null;

            // Only the first search writes the binary store, so indexWriter stays null in later
            // searches. Every later use of it is guarded by firstSearch.
            if (firstSearch)
            {
                indexWriter = FileUtils.GetBinaryWriter(aplPath);
            }

            var ids = new List<int>();
            //Initialize the file writers and buffers
            int len = silacApls.GetLength(0);
            // All writers are opened up front and stay open until the loop ends. The text goes
            // into AplBuffers first and is written out in batches by FlushAplBuffers.
            var silacWriters = new StreamWriter[len, silacApls.GetLength(1)];
            var isotopeWriter = new StreamWriter[len];
            var peakWriter = new StreamWriter[len];
            var silacBuffers = new AplBuffer[len, silacApls.GetLength(1)];
            var isotopeBuffer = new AplBuffer[len];
            var peakBuffer = new AplBuffer[len];

            for (int j = 0; j < len; j++)
            {
                for (int k = 0; k < silacWriters.GetLength(1); k++)
                {
                    silacWriters[j, k] = new StreamWriter(silacApls[j, k]);
                }

                isotopeWriter[j] = new StreamWriter(isotopeApl[j]);
                peakWriter[j] = new StreamWriter(peakApl[j]);
                for (int k = 0; k < silacWriters.GetLength(1); k++)
                {
                    silacBuffers[j, k] = new AplBuffer();
                }

                isotopeBuffer[j] = new AplBuffer();
                peakBuffer[j] = new AplBuffer();
            }

            int silacCount = 0;
            int isoCount = 0;
            int peakCount = 0;

            // Spectra are visited and written in this order, so each per-file peak list follows
            // it. The merge in WriteAplFiles relies on that ordering. A spectrum of unknown charge
            // appears twice in the array, once as charge 2 and once as charge 3.
            SortKeyMass[] order = GetOrder(rawFile, peakList, mqpar.ms2PrecursorShift);
            var specCache = new Dictionary<int, MsmsSpectrum>();
            var specBuffer = new SpecBuffer();
            MsmsData msmsData = null;
            
            if (!firstSearch)
            {
                msmsData = new MsmsData(aplPath, indexPath);
            }

            bool readCentroids = param.useMs2Centroids;
            var offsets = new List<long>();
            var reporterMasses = param.GetIsobaricLabelMasses();

            for (int ref1 = 0; ref1 < order.Length; ref1++)
            {
                SortKeyMass m = order[ref1];
                int specInd = m.Ind;

                // On a cache miss, the cache is emptied and refilled with a window of entries
                // starting at ref1. This keeps memory bounded. Because the two charge entries of
                // one spectrum can be far apart in order, the same spectrum may be read twice.
                if (!specCache.ContainsKey(specInd))
                {
                    specCache.Clear();

                    FillCache(ref1, order, readCentroids, specCache, msmsData, rawFile);
                }

                MsmsSpectrum spec = specCache[specInd];

                // Null appears only when the stored spectra contain nothing for this scan number
                // (FillMsmsData). Such scans are skipped.
                if (spec == null)
                {
                    continue;
                }

                MsmsMassAnalyzer massAnalyzer = MsmsMassAnalyzer.FromEnum(rawFile.GetMs2MassAnalyzer(specInd));
                FragmentationTypeEnum ms2FragmentationType = rawFile.GetMs2FragmentationType(specInd);
                bool isEtd = ms2FragmentationType == FragmentationTypeEnum.Etd;
                FragmentationType type = FragmentationType.FromEnum(ms2FragmentationType);
                int fragInd = type.Index;
                int maInd = massAnalyzer.Index;
                string fragName = type.Name;
                string maName = massAnalyzer.Name;
                int scanNumber = rawFile.Ms2ScanNumbers[specInd];
                var settings = mqpar.msmsParams[maName];
                int ms1SpecIndex = rawFile.GetMasterMs1Index(specInd);

                MassAnalyzerEnum masterMs1Analyzer = rawFile.GetMasterMassAnalyzer(specInd);
                MassAnalyzerEnum ms2Analyzer = rawFile.GetMs2MassAnalyzer(specInd);

                // Profile data is centroided in ProcessMsmsSpectrum only when profile data exists
                // and centroids were not requested. Forcing Centroid turns that step off.
                SignalType signalType = rawFile.HasMs2Profile(specInd) ? SignalType.ProfileAvailable : SignalType.Centroid;
                if (readCentroids)
                {
                    signalType = SignalType.Centroid;
                }

                MsmsSpectrum newSpec;
                // Only the first search processes raw spectra. Later searches reuse the stored
                // spectra, which were processed with the first-search settings and charge.
                if (firstSearch)
                {
                    // Precursor peaks are removed only when the sort key's fragmentation type is
                    // ETD. The precursor charge and m/z come from the sort key, so the charge 2
                    // and charge 3 entries of one scan produce two differently processed spectra.
                    newSpec = ProcessMsmsSpectrum(m.Charge, m.Mz, m.FragType == FragmentationTypeEnum.Etd, settings,
                        spec.masses, spec.intensities, signalType, readCentroids, massAnalyzer.Name, type.Name, isEtd,
                        reporterMasses, param.complementaryReporterType, mqpar.complementaryIonPpm);
                }
                else
                {
                    newSpec = spec;
                }

                // A spectrum left with no peaks after RemoveBelow(10) is neither written to a peak
                // list nor stored.
                newSpec.RemoveBelow(10);
                if (newSpec.Count == 0)
                {
                    continue;
                }

                // Recalibration applies only in later searches, only when the analyzer's settings
                // enable it, and only when the master MS1 scan used the same analyzer as the MS/MS
                // scan. The correction comes from that MS1 scan's calibration.
                if (!firstSearch && settings.Recalibration && masterMs1Analyzer == ms2Analyzer)
                {
                    newSpec = Recalibrate(newSpec, rawFile, peakList, ms1SpecIndex,
                        peakList.ScanDependentCalibration[ms1SpecIndex], recalibrationInPpm);
                }

                // This writes the spectrum into exactly one of the multiplet, isotope or peak
                // buffers of its slot and increments the matching counter by reference.
                ProcessApl(newSpec, run.RawFileName, scanNumber, silacBuffers, isotopeBuffer, peakBuffer, peakList,
                    ref silacCount, ref isoCount, ref peakCount, fragInd * aByOLength + maInd, m.Mz, m.Charge,
                    m.FragType);

                // ids and specBuffer grow in the same order, so the i-th stored spectrum belongs
                // to ids[i]. The offsets filled on flush follow that order too.
                if (firstSearch)
                {
                    ids.Add(scanNumber);
                    specBuffer.Add(newSpec, maName, fragName);
                }

                // On every 100th entry (100, 200 and so on) the buffers are written out and the
                // cache is dropped, so the next entry refills it starting from ref1 + 1.
                // GC.Collect then releases the discarded spectrum arrays.
                if (ref1%100 == 0 && ref1 > 0)
                {
                    FlushAplBuffers(silacWriters, isotopeWriter, peakWriter, silacBuffers, isotopeBuffer, peakBuffer);

                    if (firstSearch)
                    {
                        specBuffer.Flush(indexWriter, offsets);
                    }

                    specCache.Clear();
                    GC.Collect();
                }
            }

            // This final flush writes whatever accumulated after the last multiple of 100.
            FlushAplBuffers(silacWriters, isotopeWriter, peakWriter, silacBuffers, isotopeBuffer, peakBuffer);
            if (firstSearch)
            {
                specBuffer.Flush(indexWriter, offsets);
            }

            specCache.Clear();

            // All writers are closed before the counts and parameter files are written, so every
            // peak-list file is complete on disk by then.
            for (int j = 0; j < len; j++)
            {
                for (int k = 0; k < silacWriters.GetLength(1); k++)
                {
                    silacWriters[j, k].Close();
                }

                isotopeWriter[j].Close();
                peakWriter[j].Close();
            }
            if (firstSearch)
            {
                indexWriter.Close();
            }

            // These arrays stay empty outside the first search and are used only when firstSearch
            // is set.
            long[] offsetArray = offsets.ToArray();
            int[] idArray = ids.ToArray();

            if (firstSearch)
            {
                 // Attaches the freshly written store to the run so that later searches in the
                 // same run can read the processed spectra.
                 run.MsmsData = new MsmsData(aplPath, indexPath, offsetArray, idArray);
            }

            // The reader opened for later searches is released only after the loop, since
            // FillMsmsData reads from it throughout.
            msmsData?.Dispose();

            // Records how many blocks went to the multiplet, isotope and peak lists.
            string resPath = peakList.basePath + Suffix.res;
            run.Results = new Results(resPath, silacCount, isoCount, peakCount);
            run.Results.Write();

            // Writes one parameter file beside every peak-list file, including files that got no
            // spectra.
            WriteAndromedaParams(param.GetSearchEngineParams(firstSearch, mqpar), silacApls, isotopeApl, peakApl,
                param.GetLabels(), mqpar.msmsParams, firstSearch,
                param.firstSearchTol, mqpar.numberOfCandidatesMsms, mqpar.fragmentationSettings);
        }

        /// <summary>
        /// Processes and stores every MS3 spectrum in a separate binary file and index. Unlike
        /// PrepareMsms it writes no text peak lists, does no recalibration and always writes the
        /// store. All precursors are taken as singly charged.
        /// </summary>
        public static void PrepareMs3(RunLayer run, RawFileLayer rawFile, PeakListLayerData peakList, GroupParams param, DorleRaParams mqpar)
        {
            var basePath = peakList.basePath;
            string aplPath = basePath + Suffix.aplBin3;
            string indexPath = basePath + Suffix.aplInd3;

            BinaryWriter indexWriter = FileUtils.GetBinaryWriter(aplPath);
            var ids = new List<int>();

            SortKeyMass3[] order = GetOrder3(rawFile);
            var specCache = new Dictionary<int, MsmsSpectrum>();
            var specBuffer = new SpecBuffer();

            bool readCentroids = param.useMs2Centroids;
            var offsets = new List<long>();
            var reporterMasses = param.GetIsobaricLabelMasses();

            for (int ref1 = 0; ref1 < order.Length; ref1++)
            {
                SortKeyMass3 m = order[ref1];
                int specInd = m.Ind;

                if (!specCache.ContainsKey(specInd))
                {
                    specCache.Clear();
                    FillCache3(ref1, order, readCentroids, specCache, rawFile);
                }

                MsmsSpectrum spec = specCache[specInd];

                if (spec == null)
                {
                    continue;
                }

                MsmsMassAnalyzer massAnalyzer = MsmsMassAnalyzer.FromEnum(rawFile.GetMs3MassAnalyzer(specInd));
                FragmentationTypeEnum ms3FragmentationType = rawFile.GetMs3FragmentationType(specInd);
                bool isEtd = ms3FragmentationType == FragmentationTypeEnum.Etd;
                FragmentationType type = FragmentationType.FromEnum(ms3FragmentationType);
                string fragName = type.Name;
                string maName = massAnalyzer.Name;

                int scanNumber = rawFile.Ms3ScanNumbers[specInd];
                var settings = mqpar.msmsParams[maName];

                SignalType signalType = rawFile.HasMs3Profile(specInd) ? SignalType.ProfileAvailable : SignalType.Centroid;
                if (readCentroids)
                {
                    signalType = SignalType.Centroid;
                }

                // MS3 precursors are always handled as charge 1. The m/z from GetMs3ParentMz1 is
                // used as it is, with no lookup in the peak list.
                var charge = 1;

                var mz = m.Mz;

                MsmsSpectrum newSpec = ProcessMsmsSpectrum(charge, mz, m.FragType == FragmentationTypeEnum.Etd,
                    settings, spec.masses, spec.intensities, signalType, readCentroids, massAnalyzer.Name, type.Name,
                    isEtd, reporterMasses, param.complementaryReporterType, mqpar.complementaryIonPpm);

                newSpec.RemoveBelow(10);
                if (newSpec.Count == 0)
                {
                    continue;
                }

                ids.Add(scanNumber);
                specBuffer.Add(newSpec, maName, fragName);

                // Every 100 entries the stored spectra are flushed and the cache is emptied, as in
                // PrepareMsms.
                if (ref1%100 == 0 && ref1 > 0)
                {
                    specBuffer.Flush(indexWriter, offsets);

                    specCache.Clear();
                    GC.Collect();
                }
            }

            specBuffer.Flush(indexWriter, offsets);
            specCache.Clear();

            indexWriter.Close();

            long[] offsetArray = offsets.ToArray();
            int[] idArray = ids.ToArray();
            
            run.Ms3Data = new Ms3Data(aplPath, indexPath, offsetArray, idArray);
        }

        /// <summary>
        /// Derives the per-file output base from a raw file path. For example, /data/run1.raw gives
        /// /data/run1/p0/run1. Merged inputs are looked up by appending type, analyzer and list
        /// suffixes to this base.
        /// </summary>
        public static string LayerBase(string rawFile)
        {
            string filename = Path.GetFileNameWithoutExtension(rawFile);
            return Path.Combine(Path.Combine(Path.Combine(Path.GetDirectoryName(rawFile), filename), "p0"), filename);
        }

        ////NO LABEL
        internal static void CopyCombinedParametersNoLabel(IEnumerable<string> rawFileList,
            string andromedaAllSpectraBase)
        {
            // Visits every fragmentation type and analyzer pair, so each pair gets its own
            // combined parameter file.
            foreach (var type in FragmentationType.AllTypes)
            {
                foreach (var ma in MsmsMassAnalyzer.AllMassAnalyzers)
                {
                    CopyCombinedParamsNoLabel(rawFileList, andromedaAllSpectraBase, type.Name, ma.Name);
                }
            }
        }

        private static void CopyCombinedParametersLabel(IEnumerable<string> rawFileList, string andromedaAllSpectraBase,
            int multiplicity)
        {
            foreach (var type in FragmentationType.AllTypes)
            {
                foreach (var ma in MsmsMassAnalyzer.AllMassAnalyzers)
                {
                    CopyCombinedParamsLabel(rawFileList, andromedaAllSpectraBase, multiplicity, type.Name, ma.Name);
                }
            }
        }

        private static CombinedAplWriteData GetCombinedFilesNoLabel(IEnumerable<string> rawFileList, string andromedaAllSpectraBase,
            long maxSize, string fragName, string maName)
        {
            // The same type and analyzer suffix is used for the per-file inputs and for the merged
            // outputs, which ties each job to one slot of PrepareMsms.
            string baseSuffix = Suffix.dot + fragName + Suffix.dot + maName;
            // This is a prefix only. WriteAplFiles appends the part number and Suffix.apl, giving
            // prefix0, prefix1 and so on.
            string aplFile = andromedaAllSpectraBase + baseSuffix + Suffix.isoUnderscore;
            string aparFile = andromedaAllSpectraBase + baseSuffix + Suffix.isoApar;

            var inFiles = new List<string>();
            foreach (string rawFile in rawFileList)
            {
                // Label file 0 is merged together with the isotope and peak lists. With
                // multiplicity 1, PrepareMsms creates only label file 0, which holds the multiplet
                // spectra.
                foreach (var suffix in new[] {Suffix.sil0Apl, Suffix.isoApl, Suffix.peakApl})
                {
                    inFiles.Add(LayerBase(rawFile) + baseSuffix + suffix);
                }
            }

            return new CombinedAplWriteData(aplFile, aparFile, inFiles, maxSize);
        }

        private static void CopyCombinedParamsNoLabel(IEnumerable<string> rawFileList,
            string andromedaAllSpectraBase, string fragName, string maName)
        {
            // The target is deleted first because File.Copy throws when the target already exists.
            string aparSuffix = Suffix.dot + fragName + Suffix.dot + maName + Suffix.isoApar;

            string aparFile = andromedaAllSpectraBase + aparSuffix;
            if (File.Exists(aparFile))
            {
                File.Delete(aparFile);
            }
           
            // Only the first raw file that has this parameter file is copied. If none has it, no
            // combined parameter file exists for this pair.
            foreach (string rawFile in rawFileList)
            {
                string layerBase = LayerBase(rawFile);
                string toCopy = layerBase + aparSuffix;
                if (!File.Exists(toCopy))
                {
                    continue;
                }

                File.Copy(toCopy, aparFile);
                break;
            }
        }

        /// <summary>
        /// Replaces each job's input list with only the files that exist and are non-empty, in
        /// place. Jobs left with no inputs are dropped, so they produce no merged files and no list
        /// entries.
        /// </summary>
        private static IList<CombinedAplWriteData> Filter(IEnumerable<CombinedAplWriteData> data)
        {
            var res = new List<CombinedAplWriteData>();

            foreach (var datum in data)
            {
                datum.inFiles = FilterInFiles(datum.inFiles);
                if (datum.inFiles.Count == 0)
                {
                    continue;
                }

                res.Add(datum);
            }

            return res;
        }
        
        internal static Dictionary<string, string> WriteCombinedFiles(IList<CombinedAplWriteData> data, int nthreads)
        {
            data = Filter(data);

            // Each job gets its own dictionary, so parallel jobs never write to a shared one. The
            // dictionaries are combined after the threads run.
            var allAplFiles1 = new Dictionary<string, string>[data.Count];

            for (int i = 0; i < data.Count; i++)
            {
                allAplFiles1[i] = new Dictionary<string, string>();
            }
            
            // Runs WriteAplFiles for job indices 0 to Count-1 on nthreads threads. The results
            // below are read after Start returns.
            var writer = new ThreadDistributor(nthreads, data.Count, index => WriteAplFiles(data[index], allAplFiles1[index]));
            writer.Start();

            var allAplFiles = new Dictionary<string, string>();
            for (int i = 0; i < data.Count; i++)
            {
                foreach (var key in allAplFiles1[i].Keys)
                {
                    // Add throws on a duplicate key. Each job builds its paths from a distinct
                    // output prefix, so paths from different jobs differ.
                    allAplFiles.Add(key, allAplFiles1[i][key]);
                }
            }

            return allAplFiles;
        }
        
        /// <summary>
        /// Merges the per-run peak lists of one setting group into numbered combined files ordered
        /// by neutral precursor mass. It keeps one current block per reader and always writes the
        /// block with the smallest mass next, so the output is only ordered if every input file is
        /// already in ascending mass order. A reader that has no blocks left gets decimal.MaxValue, so
        /// it is never the minimum while another reader has blocks, and the loop ends when all have none.
        /// </summary>
        private static void WriteAplFiles(CombinedAplWriteData d, IDictionary<string, string> allAplFiles)
        {
            ////INIT
            int n = d.inFiles.Count;
            // Index j refers to the same input file in all three arrays. masses[j] is the neutral
            // precursor mass of the block currently held in blocks[j].
            var readers = new AplReader[n];
            var blocks = new string[n][];
            var masses = new decimal[n];
            int i = 0;

            ////INIT WRITER
            StreamWriter writer = GetWriter(d.outPath + i + Suffix.apl, allAplFiles, d.aparFile);

            ////FILL INITIAL BLOCKS
            for (int j = 0; j < n; j++)
            {
                // All readers stay open for the whole merge, one per input file, and are disposed
                // together at the end.
                readers[j] = new AplReader(d.inFiles[j]);
                blocks[j] = readers[j].GetNextBlock();
                masses[j] = blocks[j] == null ? decimal.MaxValue : GetMass(blocks[j]);
            }

            while (true)
            {
                //// MINIMUM
                int minInd = masses.MinInd();
                if (masses[minInd] == decimal.MaxValue)
                {
                    break;
                }

                //// WRITE MINIMIM BLOCK
                decimal minMass = masses[minInd];
                // Blocks are copied line by line without changes, so the merged file holds the
                // same text blocks as its inputs.
                WriteBlock(blocks[minInd], writer);

                ////GET NEXT MIN BLOCK
                blocks[minInd] = readers[minInd].GetNextBlock();
                masses[minInd] = blocks[minInd] == null ? decimal.MaxValue : GetMass(blocks[minInd]);

                ////MAX FILE SIZE REACHED?
                if (writer.BaseStream.Length > GetMaxSize(d.maxSize, minMass))
                {
                    // The size check runs after a block is written, so a part can exceed its cap
                    // by one block and blocks are never split. The cap uses the mass just written,
                    // so parts holding heavier precursors are cut sooner.
                    writer.Close();
                    i++;
                    writer = GetWriter(d.outPath + i + Suffix.apl, allAplFiles, d.aparFile);
                }
            }

            foreach (var reader in readers)
            {
                reader.Dispose();
            }

            writer.Close();
        }

        /// <summary>
        /// Scales the cap down linearly with precursor mass: mass 1000 gives (1 - 0.22) * maxSize,
        /// which is 0.78 of it. From 4500 on the cap stays at 0.01 * maxSize, the same value the
        /// linear formula reaches at exactly 4500.
        /// </summary>
        private static long GetMaxSize(long maxSize, decimal mass)
        {
            if (mass >= 4500)
            {
                return (long)(0.01 * maxSize);
            }

            return (long) ((1.0m - 0.00022m*mass)*maxSize);

        }

        /// <summary>
        /// Keeps input order and drops paths that are missing or zero bytes long.
        /// </summary>
        private static IList<string> FilterInFiles(IEnumerable<string> inFiles)
        {
            var inFiles1 = new List<string>();
            foreach (string s in inFiles)
            {
                if (!File.Exists(s)) continue;

                var info = new FileInfo(s);
                if (info.Length == 0) continue;

                inFiles1.Add(s);
            }

            return inFiles1;
        }

        private static void WriteBlock(IEnumerable<string> s, TextWriter writer)
        {
            foreach (string s1 in s)
            {
                writer.WriteLine(s1);
            }
        }

        /// <summary>
        /// Scans the header lines of one block. A line starting with "mz" sets the m/z, and the
        /// first line starting with "charge" returns the neutral mass (mz - massProtonM) * charge.
        /// The mz line must come before the charge line, or the initial -1 is used.
        /// </summary>
        private static decimal GetMass(IEnumerable<string> s)
        {
            decimal mz = new decimal(-1);
            foreach (string s1 in s)
            {
                if (s1.StartsWith("mz"))
                {
                    string aux = s1.Substring(s1.IndexOf('=') + 1).Trim();
                    mz = Parser.Decimal(aux);
                }

                if (s1.StartsWith("charge"))
                {
                    string aux = s1.Substring(s1.IndexOf('=') + 1).Trim();
                    int charge = ParseCharge(aux);
                    return (mz - Molecule.massProtonM)*charge;
                }
            }

            throw new Exception("Never get here");
        }

        /// <summary>
        /// Strips one trailing "+" and then one trailing "-", negating for the minus. For example,
        /// "2+" gives 2 and "3-" gives -3. Any text that still fails to parse as an integer yields
        /// 2.
        /// </summary>
        private static int ParseCharge(string s)
        {
            int sign = 1;
            if (s.EndsWith("+"))
            {
                s = s.Substring(0, s.Length - 1);
            }

            if (s.EndsWith("-"))
            {
                s = s.Substring(0, s.Length - 1);
                sign = -1;
            }

            bool res;
            int r;
            res = Int32.TryParse(s, out r);
            if (!res)
            {
                return 2;
            }

            return sign*r;
        }

        /// <summary>
        /// The path is registered before the file is opened. A part opened just before the merge
        /// ends is therefore listed even though it stays empty.
        /// </summary>
        private static StreamWriter GetWriter(string aplFile, IDictionary<string, string> allAplFiles, string aparFile)
        {
            allAplFiles.Add(aplFile, aparFile);
            return new StreamWriter(aplFile);
        }

        ////LABEL
        private static IEnumerable<CombinedAplWriteData> GetCombinedFilesLabel(IEnumerable<string> rawFileList,
            string andromedaAllSpectraBase, int multiplicity, long maxSize, string fragName, string maName)
        {
            // Builds 1 + multiplicity jobs for one type and analyzer pair. The first merges the
            // isotope and peak lists of all raw files. Each later job merges the files of a single
            // label state, for example label 1 of every raw file. Each job is paired with its own
            // parameter file.
            string baseSuffix = Suffix.dot + fragName + Suffix.dot + maName;
            string aparFilePath = andromedaAllSpectraBase + baseSuffix + Suffix.isoApar;

            var silacAparFileNames = new string[multiplicity];
            for (int i = 0; i < multiplicity; i++)
            {
                string filename = baseSuffix + Suffix.sil + i + Suffix.apar;
                silacAparFileNames[i] = andromedaAllSpectraBase + filename;
            }

            var noSilacAplFilesList = new List<string>();
            var aplFileLists = new List<string>[multiplicity];
            for (int i = 0; i < multiplicity; i++)
            {
                aplFileLists[i] = new List<string>();
            }

            foreach (string rawFile in rawFileList)
            {
                string layerBase = LayerBase(rawFile) + baseSuffix;
                noSilacAplFilesList.Add(layerBase + Suffix.isoApl);
                noSilacAplFilesList.Add(layerBase + Suffix.peakApl);

                var inFiles = new string[multiplicity];
                for (int i = 0; i < multiplicity; i++)
                {
                    inFiles[i] = layerBase + Suffix.sil + i + Suffix.apl;
                    aplFileLists[i].Add(inFiles[i]);
                }
            }

            // Both the isotope prefix and the label prefixes get a part number appended later in
            // WriteAplFiles.
            string aplFile = andromedaAllSpectraBase + baseSuffix + Suffix.isoUnderscore;


            var list = new List<CombinedAplWriteData>
            {
                new CombinedAplWriteData(aplFile, aparFilePath, noSilacAplFilesList, maxSize)
            };

            for (int i = 0; i < multiplicity; i++)
            {
                aplFile = andromedaAllSpectraBase + baseSuffix + Suffix.sil + i + Suffix.underscore;

                list.Add(new CombinedAplWriteData(aplFile, silacAparFileNames[i], aplFileLists[i], maxSize));
            }

            return list.ToArray();
        }

        private static void CopyCombinedParamsLabel(IEnumerable<string> rawFileList, string andromedaAllSpectraBase,
            int multiplicity, string fragName, string maName)
        {
            // Unlike the unlabeled copy, the target files are deleted only once a source is found,
            // so old targets remain when no raw file has an isotope parameter file.
            string baseSuffix = Suffix.dot + fragName + Suffix.dot + maName;

            string aparName = andromedaAllSpectraBase + baseSuffix;
            string aparFilePathFrom = aparName + Suffix.isoApar;

            foreach (string rawFile in rawFileList)
            {
                string layerBase = LayerBase(rawFile) + baseSuffix;

                string toCopy = layerBase + Suffix.isoApar;
                if (!File.Exists(toCopy))
                {
                    continue;
                }

                if (File.Exists(aparFilePathFrom))
                {
                    File.Delete(aparFilePathFrom);
                }

                // The isotope parameter file and all label parameter files are copied from the
                // same raw file, the first one that has an isotope parameter file.
                File.Copy(toCopy, aparFilePathFrom);

                //COPY SILAC APARS
                for (int p = 0; p < multiplicity; p++)
                {
                    string silac = Suffix.sil + p + Suffix.apar;
                    string src = layerBase + silac;
                    string tgt = aparName + silac;
                    if (File.Exists(tgt))
                    {
                        File.Delete(tgt);
                    }

                    // Every label parameter file must exist beside the copied isotope file,
                    // because File.Copy throws for a missing source.
                    File.Copy(src, tgt);
                }

                break;
            }
        }

        ////MAPPING
        public static Dictionary<string, int[]> GetNameMapping(DorleRaParams mqpar)
        {
            // Builds one settings key per raw file and collects the file indices in file order
            // under each distinct key. The key joins enzymes, mode, missed cleavages,
            // multiplicity, modifications, labels, instrument name and parameter-group index.
            Dictionary<string, List<int>> dict = new Dictionary<string, List<int>>();
            int len = mqpar.FilePaths.Length;
            for (int i = 0; i < len; i++)
            {
                int raw = mqpar.ParamGroupIndices[i];
                GroupParams group = mqpar.GetGroupParamsForFile(i);
                string[] enzymes = group.enzymes;
                EnzymeMode mode = group.enzymeMode;
                int missedCleavages = group.maxMissedCleavages;
                byte multiplicity = group.Multiplicity;
                string[] variableModifications = group.variableModifications;
                string[] fixedModifications = group.variableModifications;
                bool hasAdditionalVariableModifications = group.hasAdditionalVariableModifications;
                string[][] additionalVariableModifications = group.additionalVariableModifications;
                string[][] additionalVariableModificationProteins = group.additionalVariableModificationProteins;
                var labels = group.GetLabels();
                var instrument = group.msInstrument.Name;
                var labels1 = new string[labels.Length];
                // Each label state's labels are joined with commas, and the label states are
                // joined again when the key is built.
                for (int l = 0; l < labels1.Length; l++)
                    labels1[l] = StringUtils.Concat(",", labels[l]);

                string[] keys =
                {
                    StringUtils.Concat(",", enzymes), mode.ToString() ?? "", missedCleavages.ToString() ?? "",
                    multiplicity.ToString() ?? "", StringUtils.Concat(",", variableModifications) ?? "",
                    StringUtils.Concat(",", fixedModifications) ?? "", hasAdditionalVariableModifications.ToString() ?? "",
                    StringUtils.Concat("\t", ",", additionalVariableModifications) ?? "",
                    StringUtils.Concat("\t", ",", additionalVariableModificationProteins) ?? "", StringUtils.Concat(",", labels1) ?? "",
                    instrument, raw.ToString() ?? ""
                };

                // The separator must match the one given to ReduceKeys, which splits the keys on
                // it to compare them field by field.
                string key = StringUtils.Concat("§$%", keys);

                if (!dict.ContainsKey(key))
                {
                    dict.Add(key, new List<int>());
                }

                dict[key].Add(i);
            }

            // When all files share one key, a single group with indices 0 to len-1 is returned
            // under an empty name, and no key reduction happens.
            if (dict.Count == 1)
            {
                return new Dictionary<string, int[]> {{"", ArrayUtils.ConsecutiveInts(0, len)}};
            }

            // Shortens each key to the fields that differ between groups, so group names stay
            // short but distinct in those fields.
            dict = ReduceKeys(dict, "§$%");

            var dictOut = new Dictionary<string, int[]>();
            foreach (var keyValuePair in dict)
            {
                dictOut.Add(keyValuePair.Key, keyValuePair.Value.ToArray());
            }

            return dictOut;
        }

        ////HELPER
        internal static Dictionary<string, List<int>> ReduceKeys(IDictionary<string, List<int>> map, string sep)
        {
            // Keeps only the key fields that take more than one value across all keys and joins
            // the kept fields with "_". For example, keys Trypsin|Specific|2 and LysC|Specific|2
            // (with | standing for sep) reduce to Trypsin and LysC. At least one key is needed,
            // since the field count is taken from the first key.
            string[] keys = map.Keys.ToArray();
            int len = keys.Length;
            var keyArrays = new string[len][];
            for (int i = 0; i < len; i++)
            {
                keyArrays[i] = keys[i].Split(new[] {sep}, StringSplitOptions.None);
            }

            int lenL = keyArrays[0].Length;
            var indsToKeep = new List<int>();
            for (int j = 0; j < lenL; j++)
            {
                var hash = new HashSet<string>();
                for (int i = 0; i < len; i++)
                {
                    hash.Add(keyArrays[i][j]);
                }

                // A field that is the same in every key cannot tell groups apart, so it is left
                // out of the reduced name.
                if (hash.Count <= 1) continue;

                indsToKeep.Add(j);
            }

            int[] index = indsToKeep.ToArray();
            var ret = new Dictionary<string, List<int>>();

            foreach (var keyValuePair in map)
            {
                var oldKeys = keyValuePair.Key.Split(new[] {sep}, StringSplitOptions.None);
                string a = StringUtils.Concat("_", oldKeys.SubArray(index));

                // Add throws if two reduced names coincide, which can happen only if joining the
                // kept fields with "_" makes different field values look the same.
                ret.Add(a, keyValuePair.Value);
            }

            return ret;
        }

        private static void FlushAplBuffers(StreamWriter[,] silacWriters, IList<StreamWriter> isoWriter,
            IList<StreamWriter> peakWriter,
            AplBuffer[,] silacBuffers, IList<AplBuffer> isoBuffer, IList<AplBuffer> peakBuffer)
        {
            // i holds the slot count. Each buffer is written to the writer at the same slot and
            // label position.
            for (int i = silacWriters.GetLength(0), j = 0; j < i; j++)
            {
                for (int k = 0; k < silacWriters.GetLength(1); k++)
                {
                    silacBuffers[j, k].Flush(silacWriters[j, k]);
                }

                isoBuffer[j].Flush(isoWriter[j]);
                peakBuffer[j].Flush(peakWriter[j]);
            }
        }

        /// <summary>
        /// Loads the spectra for a window of sort entries starting at index i. The window holds 100
        /// entries when reading raw spectra and 2000 when reading stored ones, clipped at the end
        /// of the array. Each window is sorted before loading, and spectra already cached are
        /// skipped, so a repeated index is loaded once per window.
        /// </summary>
        private static void FillCache(int i, IList<SortKeyMass> o, bool readCentroids, IDictionary<int, MsmsSpectrum> specCache,
            MsmsData msmsData, RawFileLayer rawFile)
        {
            if (msmsData == null)
            {
                var subset = o.SubArray(i, Math.Min(i + 100, o.Count));
                Array.Sort(subset);
                Fill(subset, specCache, readCentroids, rawFile);
            }
            else
            {
                var subset = o.SubArray(i, Math.Min(i + 2000, o.Count));
                Array.Sort(subset);
                FillMsmsData(subset, specCache, msmsData, rawFile);
            }
        }

        private static void FillCache3(int i, IList<SortKeyMass3> o, bool readCentroids,
            IDictionary<int, MsmsSpectrum> specCache, RawFileLayer rawFile)
        {
            var subset = o.SubArray(i, Math.Min(i + 100, o.Count));
            Array.Sort(subset);
            Fill3(subset, specCache, readCentroids, rawFile);
        }

        /// <summary>
        /// Loads stored spectra by scan number. Missing ones are cached as null so that the main
        /// loop sees a cache hit and skips them.
        /// </summary>
        private static void FillMsmsData(
            IEnumerable<SortKeyMass> subset,
            IDictionary<int, MsmsSpectrum> specCache,
            MsmsData msmsData, RawFileLayer rawFile)
        {

            foreach (var m in subset)
            {
                if (specCache.ContainsKey(m.Ind))
                {
                    continue;
                }

                int scanNumber = rawFile.Ms2ScanNumbers[m.Ind];
                MsmsSpectrum spec = msmsData.GetSpectrumFromScanNumber(scanNumber);

                if (spec == null)
                {
                    specCache.Add(m.Ind, null);
                }
                else
                {
                    // Masses are sorted before caching, because later steps such as GetMatchInd
                    // and the binary search in CalcFlags expect ascending masses.
                    spec.SortMasses();
                    specCache.Add(m.Ind, spec);
                }
            }
        }

        private static void Fill(IEnumerable<SortKeyMass> subset, IDictionary<int, MsmsSpectrum> specCache, bool readCentroids, RawFileLayer rawFile)
        {
            double[] masses = null;
            float[] intensities = null;
            foreach (var m in subset)
            {
                if (specCache.ContainsKey(m.Ind))
                {
                    continue;
                }

                rawFile.GetMs2SpectrumArray(m.Ind, readCentroids, ref masses, ref intensities);

                // When the raw file returns no arrays, an empty spectrum is cached instead of
                // null. It then passes through processing and is dropped once RemoveBelow leaves
                // it with no peaks.
                if (masses == null || intensities == null)
                {
                    var spec = new MsmsSpectrum(new double[0], new float[0], new int[0], "", "");
                    specCache.Add(m.Ind, spec);
                    continue;
                }

                var massAnalyzer = MsmsMassAnalyzer.FromEnum(rawFile.GetMs2MassAnalyzer(m.Ind));
                var type = FragmentationType.FromEnum(rawFile.GetMs2FragmentationType(m.Ind));
                // Every peak starts with charge -1, meaning unknown. Deisotope may later assign
                // charges.
                var spec1 = new MsmsSpectrum(masses, intensities, ArrayUtils.FillArray(-1, masses.Length), massAnalyzer.Name, type.Name);

                spec1.SortMasses();
                specCache.Add(m.Ind, spec1);
            }
        }

        /// <summary>
        /// The MS3 counterpart of Fill, reading through out parameters instead of reused ref
        /// arrays.
        /// </summary>
        private static void Fill3(IEnumerable<SortKeyMass3> subset, IDictionary<int, MsmsSpectrum> specCache, bool readCentroids, RawFileLayer rawFile)
        {
            double[] masses;
            float[] intensities;
            foreach (var m in subset)
            {
                if (specCache.ContainsKey(m.Ind))
                {
                    continue;
                }

                rawFile.GetMs3SpectrumArray(m.Ind, readCentroids, out masses, out intensities);

                var massAnalyzer = MsmsMassAnalyzer.FromEnum(rawFile.GetMs3MassAnalyzer(m.Ind));
                var type = FragmentationType.FromEnum(rawFile.GetMs3FragmentationType(m.Ind));
                var spec = new MsmsSpectrum(masses, intensities, ArrayUtils.FillArray(-1, masses.Length), massAnalyzer.Name, type.Name);

                spec.SortMasses();
                specCache.Add(m.Ind, spec);
            }
        }

        /// <summary>
        /// Returns a new, re-sorted spectrum and leaves s unchanged, since every array is cloned.
        /// Each peak is taken to its m/z at its own charge, shifted by the scan-dependent offset,
        /// corrected by the m/z spline and by the intensity-dependent term at 1/ln(intensity), and
        /// converted back. A peak of unknown charge (-1) is treated as charge 1.
        /// </summary>
        internal static MsmsSpectrum Recalibrate(MsmsSpectrum s, RawFileLayer rawFile, PeakListLayerData peakList, int ms1Ind, double timeDependentCal, bool isPpm)
        {
            double[] masses = (double[]) s.masses.Clone();
            var intensities = (float[]) s.intensities.Clone();
            var charges = (int[]) s.charges.Clone();

            for (int j = 0; j < masses.Length; j++)
            {
                int z = Math.Max(1, charges[j]);
                // Peaks with charge above 1 are stored as singly charged masses, so they are first
                // converted back to observed m/z. For example, mass 1001 at z = 2 gives (1001 -
                // 1.00728) / 2 + 1.00728, about 501.004.
                double m2 = z <= 1 ? masses[j] : (masses[j] - Molecule.massProton)/z + Molecule.massProton;

                if (isPpm)
                {
                    // In ppm mode the shift is relative: a calibration of 5 removes 5e-6 of the
                    // value, about 0.0025 at 501. Otherwise the calibration value is subtracted as
                    // an absolute offset.
                    m2 -= m2*timeDependentCal*1e-6;
                }
                else
                {
                    m2 -= timeDependentCal;
                }

                double m3 = m2*(1d +
                               MolUtil.RelativeCorrectionSpline(m2, peakList.MzDependentCalibration, (int) rawFile.GetMs1MassRangeIndex(ms1Ind), isPpm));
                double d = 1/Math.Log(intensities[j]);
                // In ppm mode the intensity correction is a relative factor in ppm. Otherwise it
                // is an absolute shift, which is divided by m3 so it can be applied in the same
                // multiplicative form.
                m3 *= 1 - (isPpm ? 1e-6*peakList.intensDependentCalibration.Get(d) : peakList.intensDependentCalibration.Get(d)/m3);

                masses[j] = (m3 - Molecule.massProton)*z + Molecule.massProton;
            }

            // The corrections can change the order of neighbouring peaks, so all three arrays are
            // re-sorted by mass through the same index order to keep each peak aligned.
            var inds = masses.Order();
            masses = masses.SubArray(inds);
            intensities = intensities.SubArray(inds);
            charges = charges.SubArray(inds);

            return new MsmsSpectrum(masses, intensities, charges, s.massAnalyzer, s.fragType);
        }

        /// <summary>
        /// Writes one block into a single buffer, chosen in priority order. A scan with multiplet
        /// info goes to the label buffer picked by the multiplet's label index. Otherwise a scan
        /// with an isotope cluster goes to the isotope buffer, and everything else goes to the peak
        /// buffer. Each header ends with a tag naming the list it went to.
        /// </summary>
        internal static void ProcessApl(MsmsSpectrum spectrum, string rawFileName, int scanNumber,
            AplBuffer[,] silacWriters, IList<AplBuffer> isoWriter, IList<AplBuffer> peakWriter, GenericPeakListLayerData peakList,
            ref int silacCount, ref int isoCount, ref int peakCount, int fileIndex, double mz, int charge,
            FragmentationTypeEnum fragmentation)
        {
            //write header
            string header = "RawFile: " + rawFileName + " Index: " + scanNumber + " Precursor: " + 0;

            // Element 1 of the multiplet info selects the label-state file. GetMz uses element 0
            // as the multiplet index.
            int[] ms1GroupIndex = peakList.GetMultipletInfoForMsmsScanNumber(scanNumber);
            if (ms1GroupIndex != null)
            {
                int ms1PatternGroupIndex = ms1GroupIndex[1];

                AplParser.WriteBlock(silacWriters[fileIndex, ms1PatternGroupIndex], mz, fragmentation, charge,
                    header + " _multi_",
                    spectrum.masses, spectrum.intensities);
                silacCount++;
                return;
            }

            int isoInd = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumber);
            if (isoInd != -1)
            {
                AplParser.WriteBlock(isoWriter[fileIndex], mz, fragmentation, charge, header + " _iso_",
                    spectrum.masses, spectrum.intensities);
                isoCount++;
                return;
            }

            AplParser.WriteBlock(peakWriter[fileIndex], mz, fragmentation, charge, header + " _peak_",
                spectrum.masses, spectrum.intensities);
            peakCount++;
        }

        /// <summary>
        /// Creates the sort entries for all MS/MS scans, then sorts them with SortKeyMass's own
        /// ordering. A missing parent m/z (NaN or below 1) becomes 1. When no charge is known, two
        /// entries are made. For example, m/z 500.5 gives charge 2 with mass 2 * (500.5 - proton)
        /// and charge 3 with mass 3 * (500.5 - proton).
        /// </summary>
        internal static SortKeyMass[] GetOrder(RawFileLayer rawFile, PeakListLayerData peakList, double ms2PrecShift)
        {
            var list = new List<SortKeyMass>();

            int count = rawFile.Ms2Count;
            for (int i = 0; i < count; i++)
            {
                int scanNumber = rawFile.Ms2ScanNumbers[i];
                double dMz = rawFile.GetMs2ParentMz(i, ms2PrecShift);
                FragmentationTypeEnum fragType = rawFile.GetMs2FragmentationType(i);
                if (double.IsNaN(dMz) || dMz < 1)
                {
                    dMz = 1;
                }

                int charge;

                // Uses the peak-list m/z when the scan is linked to a multiplet, isotope cluster
                // or peak. Only otherwise is the instrument's parent m/z used.
                double rawMass = GetMz(scanNumber, dMz, peakList, out charge);
                if (charge <= 0)
                {
                    list.Add(new SortKeyMass()
                    {
                        Mz = rawMass,
                        Mass = 2 * (rawMass - Molecule.massProton),
                        Charge = 2,
                        FragType = fragType,
                        Ind = i
                    });
                    list.Add(new SortKeyMass()
                    {
                        Mz = rawMass,
                        Mass = 3 * (rawMass - Molecule.massProton),
                        Charge = 3,
                        FragType = fragType,
                        Ind = i
                    });
                }
                else
                {
                    list.Add(new SortKeyMass()
                    {
                        Mz = rawMass,
                        Mass = charge * (rawMass - Molecule.massProton),
                        Charge = charge,
                        FragType = fragType,
                        Ind = i
                    });
                }
            }

            var order = list.ToArray();
            Array.Sort(order);
            return order;
        }

        /// <summary>
        /// Builds one entry per MS3 scan with only m/z, fragmentation type and index. There is no
        /// charge or peak-list lookup, and missing m/z values are clamped to 1 as for MS/MS.
        /// </summary>
        private static SortKeyMass3[] GetOrder3(RawFileLayer rawFile)
        {
            var list = new List<SortKeyMass3>();

            int count = rawFile.Ms3Count;
            for (int i = 0; i < count; i++)
            {
                double dMz = rawFile.GetMs3ParentMz1(i);

                FragmentationTypeEnum fragType = rawFile.GetMs3FragmentationType(i);
                if (double.IsNaN(dMz) || dMz < 1)
                {
                    dMz = 1;
                }

                list.Add(new SortKeyMass3()
                {
                    Mz = dMz,
                    FragType = fragType,
                    Ind = i
                });
            }

            var order = list.ToArray();
            Array.Sort(order);
            return order;
        }

        /// <summary>
        /// Resolves the precursor m/z and charge from the peak list in priority order. A multiplet
        /// uses its mass at the multiplet charge, plus a proton. Otherwise an isotope cluster uses
        /// its mass estimate divided by its charge, plus a proton. A matched peak's m/z or the
        /// instrument m/z comes back with charge -1, which GetOrder takes to mean the charge is
        /// unknown.
        /// </summary>
        private static double GetMz(int scanNumber, double simpleMz, PeakListLayerData peakList, out int charge)
        {
            ////MULTIPLET
            int[] ms1GroupIndex = peakList.GetMultipletInfoForMsmsScanNumber(scanNumber);
            if (ms1GroupIndex != null)
            {
                int multIndex = ms1GroupIndex[0];
                int multPatternIndex = ms1GroupIndex[1];

                charge = peakList.GetMultipletCharge(multIndex);
                return peakList.GetMultipletMass(multIndex, multPatternIndex)/charge + Molecule.massProton;
            }

            ////ISO
            int isoIndex = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumber);
            if (isoIndex != -1)
            {
                IsotopeCluster cluster = peakList.GetIsotopeCluster(isoIndex);
                charge = cluster.Charge;
                return
                    peakList.GetIsotopeClusterMassEstimate(new[] {isoIndex}, new[] {cluster.IsotopePatternStart},
                        new double[1]) /
                    charge + Molecule.massProton;
            }

            ////PEAK
            int peakIndex = peakList.GetPeakIndexForMsmsScanNumber(scanNumber);
            charge = -1;
            return peakIndex != -1 ? peakList.GetMz(peakIndex) : simpleMz;
        }

        /// <summary>
        /// Runs a fixed pipeline of steps: make masses strictly increasing, centroid profile data,
        /// deisotope or keep all peaks, remove precursor peaks, then keep the top-X peaks. Each
        /// step works on the output of the one before. The input arrays may be replaced through ref
        /// parameters in EnsureMonotony.
        /// </summary>
        public static MsmsSpectrum ProcessMsmsSpectrum(int precursorCharge, double mz, bool removePrecursor,
            FragmentSpectrumSettings ftd,
            double[] masses, float[] intensities, SignalType signalType, bool useCentroidsMsms, string massAnalyzer,
            string fragType, bool isEtd, double[] allMasses, ComplementaryReporterType reporterType, double complementaryIonPpm)
        {
            ////MONOTONY
            EnsureMonotony(ref masses, ref intensities);

            var curMasses = masses;
            var curIntens = intensities;

            ////CENTROIDIZATION
            if (signalType == SignalType.ProfileAvailable && !useCentroidsMsms)
            {
                // Centroiding reads the monotony-corrected arrays, and its output replaces them
                // for every later step.
                var centroid = PeakDetection.DetectPeaksSimple(new Spectrum(masses, intensities));
                curMasses = centroid.mzCentroid;
                curIntens = centroid.PeakIntensity;
            }

            ////DEISOTOPING
            MsmsSpectrum s;
            // Deisotoping runs only without complementary reporters or with the charged-loss type.
            // Other reporter types keep all peaks unchanged, so the complementary ions are not
            // merged into clusters.
            if (ftd.Deisotope && (reporterType == ComplementaryReporterType.None ||
                                  reporterType == ComplementaryReporterType.ChargedLoss))
            {
                // The neutral precursor mass passed here is (mz - proton) * precursorCharge.
                bool[] flags = CalcFlags(curMasses, allMasses, reporterType, (mz - Molecule.massProton)*precursorCharge,
                    precursorCharge, isEtd, complementaryIonPpm);
                s = Deisotope(curMasses, curIntens, flags, ftd.DeisotopeTolerance, ftd.DeisotopeToleranceInPpm, precursorCharge, massAnalyzer,
                    fragType);
            }
            else
            {
                var cs1 = ArrayUtils.FillArray(-1, curMasses.Length);
                // Without deisotoping, both the deisotoped view and the full view hold the same
                // peaks with charge -1, and each peak maps to its own index.
                s = new MsmsSpectrum(curMasses, curIntens, cs1, curMasses, curIntens, cs1, ArrayUtils.ConsecutiveInts(curMasses.Length),
                    massAnalyzer, fragType);
            }

            ////REMOVE PRECURSOR
            if (removePrecursor)
            {
                // Uses the match tolerance of the analyzer settings, and the precursor m/z and
                // charge from the sort key.
                s = RemovePrecursor(s, ftd.MatchTolerance, ftd.MatchToleranceInPpm, precursorCharge, mz);
            }

            ////TOPX
            if (ftd.Topx > 0 && reporterType == ComplementaryReporterType.None)
            {
                // Top-X filtering is skipped whenever a complementary reporter type is set, so
                // those ions cannot be lost to the intensity cut.
                s = s.TopX(ftd.Topx, ftd.TopxInterval);
            }

            return s;
        }

        /// <summary>
        /// Marks the peaks lying within a ppm window around the expected complementary ion of each
        /// reporter mass, and passes the marks to FindIsotopeClusters. With no reporter type it
        /// returns null, meaning no peak is marked.
        /// </summary>
        private static bool[] CalcFlags(double[] mz, double[] allMasses,
            ComplementaryReporterType reporterType, double mass, int charge, bool isEtd, double complementaryIonPpm)
        {
            if (reporterType == ComplementaryReporterType.None)
            {
                return null;
            }

            if (reporterType == ComplementaryReporterType.ChargedLoss)
            {
                // For charged loss, the complementary ion carries one charge fewer than the
                // precursor.
                charge--;
            }

            var flags = new bool[mz.Length];
            foreach (double m in allMasses)
            {
                // The window is an absolute width derived from ppm at the precursor m/z. For
                // example, 10 ppm, mass 2000 and charge 2 give 10 * 1000 * 1e-6 = 0.01 on each
                // side.
                double ppmDistance = complementaryIonPpm * mass / charge * 1e-6;
                double m1 = m - (isEtd ? 12 : 0);
                if (reporterType == ComplementaryReporterType.NeutralLoss2)
                {
                    m1 += m;
                }

                double f0 = (mass - m1 + Molecule.massProton) / charge + Molecule.massProton - ppmDistance;
                double f1 = (mass - m1 + Molecule.massProton) / charge + Molecule.massProton + ppmDistance;

                int mzInd0 = mz.CeilIndex(f0);
                int mzInd1 = mz.FloorIndex(f1);

                // A negative index or an inverted range means no peak falls inside the window for
                // this reporter.
                if (mzInd0 < 0 || mzInd1 < 0 || mzInd0 > mzInd1)
                {
                    continue;
                }

                for (int i = mzInd0; i <= mzInd1; i++)
                {
                    flags[i] = true;
                }
            }

            return flags;
        }

        /// <summary>
        /// Makes masses strictly increasing by dropping repeated neighbours and then cutting the
        /// spectrum at the first drop. For example, [100, 100, 101, 99, 102] becomes [100, 101, 99,
        /// 102] and is then cut to [100, 101]. Intensities are changed in the same way to stay
        /// aligned.
        /// </summary>
        private static void EnsureMonotony(ref double[] masses, ref float[] intensities)
        {
            FilterEqualMasses(ref masses, ref intensities);
            int probInd = GetProblematicIndex(masses);
            if (probInd == -1)
            {
                return;
            }

            Array.Resize(ref masses, probInd);
            Array.Resize(ref intensities, probInd);
        }

        private static void FilterEqualMasses(ref double[] masses, ref float[] intensities)
        {
            var list = new List<int>();
            for (int i = 1; i < masses.Length; i++)
            {
                // Only a mass equal to the one just before it is dropped, so the first of each run
                // of equal masses is kept.
                if (masses[i] == masses[i - 1])
                {
                    list.Add(i);
                }
            }

            if (list.Count <= 0) return;

            int[] ind = ArrayUtils.Complement(list, masses.Length);
            masses = masses.SubArray(ind);
            intensities = intensities.SubArray(ind);
        }

        /// <summary>
        /// Returns the first index whose mass is not greater than the one before it, or -1 when the
        /// masses already rise strictly. An empty or one-element list returns -1.
        /// </summary>
        private static int GetProblematicIndex(IList<double> masses)
        {
            for (int i = 1; i < masses.Count; i++)
            {
                if (masses[i] > masses[i - 1])
                {
                    continue;
                }

                return i;
            }

            return -1;
        }

        /// <summary>
        /// Builds two aligned views. The deisotoped view holds singletons plus one singly charged
        /// mass per cluster, sorted and merged. The full view holds every original peak with its
        /// cluster charge, plus clusterMapping from each full-view peak to its deisotoped index, or
        /// -1 when the peak has no deisotoped entry.
        /// </summary>
        private static MsmsSpectrum Deisotope(double[] masses, float[] intensities, bool[] flagged, double tolerance, bool inPpm, int parentCharge,
            string massAnalyzer, string fragType)
        {
            var spectrumDeisotoping = new SpectrumDeIsotoping();

            var tol = new double[masses.Length];
            for (int i = 0; i < tol.Length; i++)
            {
                // Tolerances are built per peak. In ppm mode each one scales with the peak's own
                // mass, so 10 ppm gives 0.005 at m/z 500.
                tol[i] = inPpm ? tolerance*masses[i]*1e-6 : tolerance;
            }

            byte[] clusterCh;
            List<int[]> clusters = spectrumDeisotoping.FindIsotopeClusters(1, 4, .6, 1.2, out clusterCh, masses, flagged,
                tol, intensities);
            
            // Singletons are the peaks in no cluster, in ascending index order. They keep charge
            // -1 in both views.
            IEnumerable<int> singletons = GetSingletons(clusters, masses.Length);

            int[] startInds = CalcStartInds(masses, intensities, clusters, clusterCh);

            var massesC = GetClusterMassesAndIntensities(masses, intensities, out var intensC, clusters, startInds, clusterCh);

            var newM = new List<double>();
            var newI = new List<float>();
            var newC = new List<int>();

            var newMs2 = new List<double>();
            var newIs2 = new List<float>();
            var newCs2 = new List<int>();
            var clusterMapping = new List<int>();

            foreach (int s1 in singletons)
            {
                newM.Add(masses[s1]);
                newI.Add(intensities[s1]);
                newC.Add(-1);

                newMs2.Add(masses[s1]);
                newIs2.Add(intensities[s1]);
                newCs2.Add(-1);

                clusterMapping.Add(newM.Count - 1);
            }

            for (int i = 0; i < clusters.Count; i++)
            {
                bool mStored = false;
                // When the precursor charge is known, a cluster with a higher charge gets no
                // deisotoped entry. Its peaks still appear in the full view, mapped to -1.
                if (parentCharge <= 0 || clusterCh[i] <= parentCharge)
                {
                    // Converts the cluster m/z to the singly charged mass. For example, m/z 500.5
                    // at charge 2 gives (500.5 - proton) * 2 + proton.
                    double newMi = (massesC[i] - Molecule.massProton) * clusterCh[i] + Molecule.massProton;
                    newM.Add(newMi);
                    newI.Add(intensC[i]);
                    newC.Add(clusterCh[i]);
                    mStored = true;
                }

                int[] cluster = clusters[i];
                foreach (int j in cluster)
                {
                    newMs2.Add(masses[j]);
                    newIs2.Add(intensities[j]);
                    newCs2.Add(clusterCh[i]);
                    clusterMapping.Add(mStored ? newM.Count - 1 : -1);
                }
            }

            ////SORT MASSES
            var order = newM.Order();
            var newM1 = newM.SubArray(order).ToArray();
            var newI1 = newI.SubArray(order).ToArray();
            var newC1 = newC.SubArray(order).ToArray();

            // Sorting moves the deisotoped entries, so each mapping that points to an old position
            // is redirected to the entry's sorted position.
            var invMap = order.InverseMap();
            for (int i = 0; i < clusterMapping.Count; i++)
            {
                if (clusterMapping[i] < 0)
                {
                    continue;
                }

                clusterMapping[i] = invMap[clusterMapping[i]];
            }

            // Merging near-equal masses moves positions again, so the mapping is passed through
            // indRemapping as well.
            RemoveRedundancies(ref newM1, ref newI1, ref newC1, tolerance, inPpm, out List<int> indRemapping);

            for (int i = 0; i < clusterMapping.Count; i++)
            {
                if (clusterMapping[i] < 0)
                {
                    continue;
                }

                clusterMapping[i] = indRemapping[clusterMapping[i]];
            }

            return new MsmsSpectrum(newM1, newI1, newC1, newMs2.ToArray(), newIs2.ToArray(), newCs2.ToArray(), clusterMapping.ToArray(), massAnalyzer, fragType);
        }

        /// <summary>
        /// For each cluster, fits its intensities to the average isotope pattern of its estimated
        /// neutral mass. The fitted start index is later passed to GetFullIsotopePatternMzEstimate.
        /// </summary>
        private static int[] CalcStartInds(IList<double> masses, IList<float> intensities, IList<int[]> clusters, IList<byte> clusterCh)
        {
            var startInds = new int[clusterCh.Count];
            for (int i = 0; i < clusters.Count; i++)
            {
                int[] cl = clusters[i];
                var interVals = new double[cl.Length];
                for (int j = 0; j < interVals.Length; j++)
                {
                    interVals[j] = intensities[cl[j]];
                }

                // The mass estimate uses the first peak of the cluster, multiplied by the cluster
                // charge after subtracting a proton.
                double mass = clusterCh[i]*(masses[cl[0]] - Molecule.massProton);
                double[][] averageIsotopePattern = MolUtil.GetAverageIsotopePattern(mass, true);

                int si = NumUtils.Fit(averageIsotopePattern[1], interVals, out _);

                startInds[i] = si;
            }

            return startInds;
        }

        private static IEnumerable<int> GetSingletons(IEnumerable<int[]> clusters, int length)
        {
            var set = new HashSet<int>();
            foreach (int index in clusters.SelectMany(cluster => cluster))
            {
                set.Add(index);
            }

            var l = new List<int>();
            for (int j = 0; j < length; j++)
            {
                if (!set.Contains(j))
                {
                    l.Add(j);
                }
            }

            return l.ToArray();
        }

        /// <summary>
        /// The cluster m/z comes from the isotope-pattern estimate. The cluster intensity is the
        /// sum over its peaks, so peaks of 100, 60 and 20 give 180.
        /// </summary>
        private static double[] GetClusterMassesAndIntensities(double[] masses, float[] intensities, out float[] intens,
            IList<int[]> clusters, IList<int> startInds, IList<byte> clusterCh)
        {
            var massesC = new double[clusters.Count];
            intens = new float[massesC.Length];
            for (int i = 0; i < massesC.Length; i++)
            {
                massesC[i] = MolUtil.GetFullIsotopePatternMzEstimate(masses, intensities, clusters[i], startInds[i],
                    clusterCh[i]);
                intens[i] = (float) intensities.SubArray(clusters[i]).Sum();
            }

            return massesC;
        }

        /// <summary>
        /// Walks the sorted masses and merges each one into the last kept mass when they match
        /// within tolerance, giving an intensity-weighted mean. For example, 500.000 at 100 and
        /// 500.002 at 300 become 500.0015 at 400. Each comparison uses the updated last mass, so
        /// chains of close masses can merge. map[i] gives the kept index for input i.
        /// </summary>
        private static void RemoveRedundancies(ref double[] newM, ref float[] newI, ref int[] newC, double tolerance, bool inPpm, out List<int> map)
        {
            map = new List<int>();
            if (newM.Length == 0) return;

            //initialization
            var returnM = new List<double> {newM[0]};
            var returnI = new List<float> {newI[0]};
            var returnC = new List<int> {newC[0]};
            map.Add(0);

            //algorithm
            for (int i = 1; i < newM.Length; i++)
            {
                if (MolUtil.MassMatch(returnM[returnM.Count - 1], newM[i], tolerance, inPpm))
                {
                    returnM[returnM.Count - 1] = (returnM[returnM.Count - 1]*returnI[returnI.Count - 1] +
                                                  newM[i]*newI[i])/(returnI[returnI.Count - 1] + newI[i]);
                    returnI[returnI.Count - 1] = returnI[returnI.Count - 1] + newI[i];
                    // The intensity passed for the kept entry is its total after the merge, not
                    // its intensity from before.
                    returnC[returnC.Count - 1] = JoinCharge(returnC[returnC.Count - 1], returnI[returnI.Count - 1],
                        newC[i], newI[i]);
                    map.Add(returnM.Count - 1);
                }
                else
                {
                    returnM.Add(newM[i]);
                    returnI.Add(newI[i]);
                    returnC.Add(newC[i]);
                    map.Add(returnM.Count - 1);
                }
            }

            newM = returnM.ToArray();
            newI = returnI.ToArray();
            newC = returnC.ToArray();
        }

        /// <summary>
        /// Picks the merged charge. Two unknowns (-1) stay unknown. When only one is known, the
        /// other side is taken as charge 1 and the side with higher intensity wins. When both are
        /// known, the charge of the more intense side wins.
        /// </summary>
        private static int JoinCharge(int c1, double i1, int c2, double i2)
        {
            if (c1 < 0 && c2 < 0)
            {
                return -1;
            }

            if (c1 < 0)
            {
                return i1 > i2 ? 1 : c2;
            }

            if (c2 < 0)
            {
                return i1 > i2 ? c1 : 1;
            }

            return i1 > i2 ? c1 : c2;
        }

        /// <summary>
        /// Removes at most one peak for each offset i * massH / z from the precursor m/z, for i
        /// from -z to z + 1. For z = 2 that is six positions, from mz - massH to mz + 1.5 * massH.
        /// The ppm tolerance is converted to an absolute one at the precursor m/z.
        /// </summary>
        private static MsmsSpectrum RemovePrecursor(MsmsSpectrum spectrum, double tolerance, bool inPpm,
            int parentCharge,
            double mz)
        {
            double tol = (inPpm ? tolerance*mz*1e-6 : tolerance);
            var inds = new HashSet<int>();
            for (int i = -parentCharge; i <= parentCharge + 1; i++)
            {
                double massToRemove = mz + i*Molecule.massH/parentCharge;
                int ind = spectrum.GetMatchInd(massToRemove, tol);
                // The set makes a peak matched by two positions count only once, so RemoveAt gets
                // no duplicate indices.
                if (ind >= 0 && !inds.Contains(ind))
                {
                    inds.Add(ind);
                }
            }

            return spectrum.RemoveAt(inds);
        }

        ////AND
        private static void WriteAndromedaParams(AndromedaParams sp, string[,] multiAplNames,
            string[] isoAplName,
            string[] peakAplName, string[][] labels, Dictionary<string, FragmentSpectrumSettings> msmsParams,
            bool firstSearch, double firstSearchTol, int numberOfCandidates,
            Dictionary<string, FragmentationTypeSettings> ftSettings)
        {
            // The first search uses adjusted copies of the fragment settings, so the caller's
            // dictionary is left unchanged.
            if (firstSearch)
            {
                msmsParams = AdjustForFirstSearch(msmsParams, firstSearchTol);
            }

            int aByO = FragmentationType.AllTypes.Length;
            int aByOLength = MsmsMassAnalyzer.AllMassAnalyzers.Length;
            int ind = 0;
            for (int i = 0; i < aByO; i++)
            {
                FragmentationType type = FragmentationType.AllTypes[i];
                for (int j = 0; j < aByOLength; j++)
                {
                    string ma = MsmsMassAnalyzer.AllMassAnalyzers[j].Name;
                    FragmentSpectrumSettings settings = msmsParams[ma];
                    FragmentationTypeSettings ftSetting = ftSettings[type.Name];
                    // Each file gets its own clone of the search parameters, so fixed
                    // modifications added for one label state do not carry over to other files.
                    // The peak and isotope files get all label modifications.
                    WriteAndromedaParams(peakAplName[ind], labels, new string[0], (AndromedaParams)sp.Clone(),
                        ftSetting, settings, firstSearch, firstSearchTol, numberOfCandidates, ma);
                    WriteAndromedaParams(isoAplName[ind], labels, new string[0], (AndromedaParams)sp.Clone(), ftSetting,
                        settings, firstSearch, firstSearchTol, numberOfCandidates, ma);

                    for (int k = 0; k < multiAplNames.GetLength(1); k++)
                    {
                        // Label-state files get that state's labels as extra fixed modifications.
                        // Passing null leaves the clone's label modifications as they were.
                        WriteAndromedaParams(multiAplNames[ind, k], null, labels[k], (AndromedaParams)sp.Clone(),
                            ftSetting, settings, firstSearch, firstSearchTol, numberOfCandidates, ma);
                    }

                    ind++;
                }
            }
        }

        /// <summary>
        /// Widens only tolerances given in ppm, raising each to at least firstSearchTol. For
        /// example, 20 stays 20 while 4 becomes 10 when firstSearchTol is 10. Absolute tolerances
        /// are kept as they are.
        /// </summary>
        private static Dictionary<string, FragmentSpectrumSettings> AdjustForFirstSearch(
            IDictionary<string, FragmentSpectrumSettings> msmsParams, double firstSearchTol)
        {
            var ret = new Dictionary<string, FragmentSpectrumSettings>();
            foreach (var key in msmsParams.Keys.ToArray())
            {
                FragmentSpectrumSettings orig = msmsParams[key];
                FragmentSpectrumSettings clone = orig.Clone();
                if (clone.MatchToleranceInPpm)
                {
                    clone.MatchTolerance = Math.Max(clone.MatchTolerance, firstSearchTol);
                }

                ret.Add(key, clone);
            }

            return ret;
        }

        internal static void WriteAndromedaParams(string aplName, string[][] labelModifications,
            IEnumerable<string> addtlFixedMods, AndromedaParams sp,
            FragmentationTypeSettings fts, FragmentSpectrumSettings ftd,
            bool firstSearch, double firstSearchTol, int numberOfCandidates, string ma)
        {
            // Extra fixed modifications are added to sp in place, which is why callers pass a
            // clone for each file.
            foreach (var fixMod in addtlFixedMods)
            {
                sp.AddFixedModification(fixMod);
            }

            if (labelModifications != null)
            {
                sp.LabelModifications = labelModifications;
            }

            sp.NumberOfCandidates = numberOfCandidates;
            sp.SetFromFragmentationType(ftd, fts);
            sp.MassAnalyzer = ma;
            // The first search overrides the peptide mass tolerance and sets MaxCombinations to
            // 60.
            if (firstSearch)
            {
                sp.PeptideMassTol = firstSearchTol;
                sp.MaxCombinations = 60;
            }

            // The parameter path replaces the last four characters of the peak-list name with
            // Suffix.apar, so the name must end in a four-character extension.
            sp.Write(aplName.Substring(0, aplName.Length - 4) + Suffix.apar);
        }
    }
}
