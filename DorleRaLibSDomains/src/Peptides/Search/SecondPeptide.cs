/*
 * Builds input for a second-peptide search. For each raw file, it writes MS/MS spectra of
 * multiplets that are not yet identified into .apl files split by fragmentation type, mass
 * analyzer and label channel, with peaks explained by an identified peptide removed, and writes
 * matching .apar search parameters. For each combined name, one file's .apar set is then copied to
 * the combined base name, and the per-file .apl paths are gathered into CombinedAplWriteData jobs
 * that MsmsFileWriting processes. The resulting name-to-file map is saved as the tab-separated
 * secpepFiles list. Both steps share the naming scheme base.frag.analyzer.secpep.sil{i}, so the
 * combining step finds parameters to copy only after AssembleSecondPeptideMsms has run for the
 * files.
 */
using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Mol;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Cross;
using DorleRaLibS.Domains.Peptides.Data;
using RunTypes = DorleRaLibS.Domains.Peptides.Data.RunTypes;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Data;
using MsLib.Analyzer;
using MsLib.Predict.Rank;
using MsLib.Search;
using MsLib.Fragment;
using MsLib.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DorleRaLibS.Domains.Peptides.Search
{
    public static class SecondPeptide
    {
        /// <summary>
        /// Caps the thread count at 60 and writes into the crosslink folder instead of "andromeda"
        /// when a crosslink search is done. Parameters are copied before spectra are combined, and
        /// each group's label count is taken from its first file.
        /// </summary>
        public static void SecpepWriteCombinedFiles(
            string combinedFolder, string mqparFile, int nthreads, 
            bool doesCrosslinkSearch)
        {
            nthreads = Math.Min(60, nthreads);
            string andromedaFolder = Path.Combine(combinedFolder, "andromeda");
            if (doesCrosslinkSearch)
            {
                andromedaFolder = Path.Combine(combinedFolder, CrosslinkUtils.CrosslinkAndromedaFolder);
            }
            var mqpar = DorleRaParams.Read(mqparFile);
            var nameMapping = MsmsFileWriting.GetNameMapping(mqpar);
            foreach (var entry in nameMapping)
            {
                string baseName = Path.Combine(andromedaFolder, Suffix.AppendAllSpectra(MsUtil.ReplaceBadCharacters(entry.Key)));
                int[] inds = entry.Value;
                string[] names = mqpar.FilePaths.SubArray(inds);
                byte mult = mqpar.GetGroupParamsForFile(inds[0]).Multiplicity;
                WriteCombinedParameters(names, baseName, mult);
            }
            var files = WriteCombinedFiles(nameMapping, andromedaFolder, mqpar, nthreads);
            var names1 = new List<string>();
            var files1 = new List<string>();
            foreach (var name in files.Keys)
            {
                names1.Add(name);
                files1.Add(files[name]);
            }
            // Each line of secpepFiles holds one key of the returned map and its file, separated
            // by a tab.
            var secpepFileFile = Path.Combine(andromedaFolder, "secpepFiles");
            var secpepFileWriter = new StreamWriter(secpepFileFile);
            for (int i = 0; i < names1.Count; i++) secpepFileWriter.WriteLine(names1[i] + "\t" + files1[i]);
            secpepFileWriter.Close();
        }

        /// <summary>
        /// Collects the combine jobs of every group into one list, so MsmsFileWriting processes all
        /// of them with nthreads in one call.
        /// </summary>
        static Dictionary<string, string> WriteCombinedFiles(Dictionary<string, int[]> nameMapping, string andromedaFolder, DorleRaParams mqpar, int nthreads)
        {
            var allDatas = new List<CombinedAplWriteData>();
            foreach (var entry in nameMapping)
            {
                string baseName = Path.Combine(
                    andromedaFolder, Suffix.AppendAllSpectra(MsUtil.ReplaceBadCharacters(entry.Key)));
                int[] inds = entry.Value;
                string[] names = mqpar.FilePaths.SubArray(inds);
                byte mult = mqpar.GetGroupParamsForFile(inds[0]).Multiplicity;
                allDatas.AddRange(WriteCombinedFiles(names, baseName, mult));
            }
            return MsmsFileWriting.WriteCombinedFiles(allDatas, nthreads);
        }

        /// <summary>
        /// Replaces the last four characters with Suffix.res, so each name is expected to end in a
        /// four-character extension such as ".apl". For example, "a.sil0.apl" becomes "a.sil0"
        /// followed by Suffix.res.
        /// </summary>
        public static string[] ToResFiles(string[] aplFiles)
        {
            var resFiles = new string[aplFiles.Length];
            for (int i = 0; i < resFiles.Length; i++)
            {
                resFiles[i] = aplFiles[i].Substring(0, aplFiles[i].Length - 4) + Suffix.res;
            }
            return resFiles;
        }

        /// <summary>
        /// Resolves the raw file path for the index from the parameter file and hands over to the
        /// implementation, which reads the parameters again.
        /// </summary>
        public static void AssembleSecondPeptideMsms(int fileIndex, string mqparFile, bool doesCrossSearch)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            string fileName = mqpar.RawFilePath(fileIndex);
            AssembleSecondPeptideMsmsImpl(fileName, mqparFile, fileIndex, doesCrossSearch);
        }

        static void AssembleSecondPeptideMsmsImpl(string fileName, string mqparFile, int fileIndex, bool doesCrossSearch)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            var grp = mqpar.GetGroupParamsForFile(fileIndex);
            var run = new Run(fileName);
            var rl = run.GetPosLayer();
            // Only standard LC-MS runs are processed; other run types return before any file is
            // written.
            if (!Equals(grp.lcmsRunType, RunTypes.LcmsRunTypes.standard))
            {
                return;
            }
            var proteinSet = mqpar.GetProteinSet();
            var smParams = mqpar.msmsParams;
            var rfl = rl.RawFileLayer;
            var peakListDat = rl.PeakListLayer;
            var msmsData = rl.MsmsData;
            double isolationWidth = rfl.GetMaxMs2IsolationWidth();
            var aplWriterDict = new Dictionary<string, StreamWriter[]>();
            var baseName = rl.BasePath;
            var fragmentationTypes = FragmentationType.AllTypes;
            var massAnalyzers = MsmsMassAnalyzer.AllMassAnalyzers;
            // Rows follow the order of the loops below, fragmentation type first and then
            // analyzer, and columns are label channels. WriteSearchEngineParams walks the same
            // order, so its row index ind0 matches.
            var multiAplNames = new string[fragmentationTypes.Length * massAnalyzers.Length, grp.Multiplicity];
            int ind0 = 0;
            foreach (var fragName in fragmentationTypes)
            {
                string fragStr = fragName.Name;
                foreach (var maName in massAnalyzers)
                {
                    string maStr = maName.Name;
                    var writers = new StreamWriter[grp.Multiplicity];
                    for (int i = 0; i < writers.Length; i++)
                    {
                        multiAplNames[ind0, i] = baseName + "." + fragStr + "." + maStr + ".secpep.sil" + i + ".apl";
                        writers[i] = new StreamWriter(multiAplNames[ind0, i]);
                    }
                    // The key is the fragmentation name joined to the analyzer name; the writer
                    // lookup below joins the spectrum's fragType and massAnalyzer the same way.
                    aplWriterDict.Add(fragStr + maStr, writers);
                    ind0++;
                }
            }

            var silClustInds = new List<int>();
            var massDiffInds = new List<int>();
            var precMasses = new List<double>();
            int multipletCount = peakListDat.MultipletCount;
            // Gathers one entry per unidentified multiplet and label channel; doesCrossSearch
            // selects the crosslink or the standard identification check.
            for (int silInd = 0; silInd < multipletCount; silInd++)
            {
                if (doesCrossSearch)
                {
                    if (rl.IsMultipletIdentifiedCross(silInd, out _, proteinSet)) continue;
                }
                else
                {
                    if (rl.IsMultipletIdentified(silInd, out _, proteinSet)) continue;
                }
                var mult = peakListDat.GetMultiplet(silInd);
                var massDiffs1 = mult.MassDiffs;
                for (int labelInd = 0; labelInd < massDiffs1.Length; labelInd++)
                {
                    // -1 marks an empty label channel, which has no cluster to isolate.
                    if (mult.IsotopeClusterIndices[labelInd] == -1) continue;
                    double precMass = mult.Mass + massDiffs1[labelInd];
                    silClustInds.Add(silInd);
                    massDiffInds.Add(labelInd);
                    precMasses.Add(precMass);
                }
            }
            // Entries are reordered by ascending precursor mass, and both parallel lists are
            // permuted with the same order so they stay aligned.
            var order = precMasses.Order();
            var silInds = silClustInds.SubArray(order);
            var labelInds = massDiffInds.SubArray(order);
            for (int ind = 0; ind < silInds.Length; ind++)
            {
                var msmsIdsMult = peakListDat.GetMsmsIdsForMultiplet(silInds[ind]);
                var mult = peakListDat.GetMultiplet(silInds[ind]);
                var isoClustInds = mult.IsotopeClusterIndices;
                double[] massDiffs = mult.MassDiffs;
                var isoClust = peakListDat.GetIsotopeCluster(isoClustInds[labelInds[ind]]);
                double monoMass = mult.Mass + massDiffs[labelInds[ind]];
                int charge = isoClust.Charge;
                // Converts mass to m/z. For example, a mono mass of 2000 at charge 2 gives 1000
                // plus the proton mass, and an isolation width of 2 gives a window of one unit on
                // either side.
                double monoMz = monoMass / charge + Molecule.massProton;
                double mzMin = monoMz - isolationWidth / 2;
                double mzMax = monoMz + isolationWidth / 2;
                double retMin = isoClust.RetentionTimeMin;
                double retMax = isoClust.RetentionTimeMax;
                var ms2Inds = rl.RawFileLayer.GetMs2InRectangle(mzMin, mzMax, retMin, retMax, mqpar.ms2PrecursorShift);
                // Scans already listed for this multiplet are dropped.
                ms2Inds = Filter(ms2Inds, msmsIdsMult).ToArray();
                foreach (int ms2Ind in ms2Inds)
                {
                    int scanNumber = rl.RawFileLayer.Ms2ScanNumbers[ms2Ind];
                    var fragmentationType = rl.RawFileLayer.GetMs2FragmentationType(ms2Ind);
                    string header = "RawFile: " + rl.RawFileName + " Index: " + scanNumber + " Silind: " + silInds[ind];
                    // A null spectrum is skipped. The writer is chosen by the spectrum's
                    // fragmentation and analyzer names and by the label channel, so one scan is
                    // written once for every entry whose window and retention span it falls in.
                    var spec = GetSpectrum(scanNumber, msmsData, proteinSet, rl, charge, smParams);
                    if (spec == null) continue;
                    var sw = aplWriterDict[spec.fragType + spec.massAnalyzer][labelInds[ind]];
                    AplParser.WriteBlock(sw, monoMz, fragmentationType, charge, header, spec.masses, spec.intensities);
                }
            }
            // Closing flushes every .apl file, including those that received no block.
            foreach (var stw in aplWriterDict.Values.SelectMany(w => w)) stw.Close();
            run.DeepDispose();
            WriteSearchEngineParams(grp.GetSearchEngineParams(false, mqpar), multiAplNames, grp.GetLabels(), FragmentationType.AllTypes, MsmsMassAnalyzer.AllMassAnalyzers, mqpar.msmsParams, mqpar.fragmentationSettings);
        }

        /// <summary>
        /// Walks fragmentation types, then analyzers, in the order used to build multiAplNames, so
        /// ind0 picks the matching row. Each label channel gets its own clone of the base
        /// parameters, so fixed modifications added for one channel do not carry into another. A
        /// fragmentation or analyzer name missing from the settings dictionaries throws on lookup.
        /// </summary>
        static void WriteSearchEngineParams(
            AndromedaParams msh, string[,] multiAplNames, IList<string[]> l, IEnumerable<FragmentationType> fragTypes, IEnumerable<MsmsMassAnalyzer> mas, 
            IDictionary<string, FragmentSpectrumSettings> msmsParams, IDictionary<string, FragmentationTypeSettings> ftSettings)
        {
            int ind0 = 0;
            foreach (var fragName in fragTypes)
            {
                foreach (var maName in mas)
                {
                    var smParams = msmsParams[maName.Name];
                    var ftParams = ftSettings[fragName.Name];
                    for (int i = 0; i < multiAplNames.GetLength(1); i++)
                    {
                        WriteSearchEngineParams(multiAplNames[ind0, i], l[i], (AndromedaParams)msh.Clone(), ftParams, smParams, maName.Name);
                    }
                    ind0++;
                }
            }
        }

        /// <summary>
        /// Adds the channel's labels as fixed modifications, applies the fragmentation and analyzer
        /// settings and raises Topx to at least 20 (12 becomes 20, 30 stays). It then writes next
        /// to the .apl, with the last four characters of the name replaced by ".apar".
        /// </summary>
        static void WriteSearchEngineParams(
            string aplName, IEnumerable<string> labels, AndromedaParams msh, FragmentationTypeSettings fts, FragmentSpectrumSettings ftd, string ma)
        {
            foreach (var label in labels)
            {
                msh.AddFixedModification(label);
            }
            msh.SetFromFragmentationType(ftd, fts);
            msh.MassAnalyzer = ma;
            msh.Topx = Math.Max(msh.Topx, 20);
            msh.Write(aplName.Substring(0, aplName.Length - 4) + ".apar");
        }

        /// <summary>
        /// Returns null when the scan has no spectrum. For an identified scan, it computes the
        /// identified peptide's theoretical fragment masses and keeps only the observed peaks that
        /// do not match their closest theoretical mass, leaving the peaks the identified peptide
        /// does not explain. Unidentified scans keep all peaks.
        /// </summary>
        static MsmsSpectrum GetSpectrum(
            int scanNumber, MsmsData msmsData, ProteinSet proteinSet, RunLayer run, int charge, IDictionary<string, FragmentSpectrumSettings> msmsParams)
        {
            var spectrum = msmsData.GetSpectrumFromScanNumber(scanNumber);
            if (spectrum == null) return null;
            var mods = new Dictionary<ushort, Modification2>();
            var massList = spectrum.masses;
            var intensityList = spectrum.intensities;
            var chargeList = spectrum.charges;
            var fsp = msmsParams[spectrum.massAnalyzer];
            var ft = FragmentationType.FromName(spectrum.fragType);
            var ma = MsmsMassAnalyzer.FromName(spectrum.massAnalyzer);
            if (run.IsIdentified(scanNumber, out string baseSequence, out var modifiedSequence, out var modIndices, proteinSet))
            {
                var modifiedSequenceDict = Modification.ToDictionary(Tables.FromIndices((ushort[])modIndices));
                var pmi = new PeptideModificationInfo(baseSequence, modifiedSequenceDict);
                var scorePars = new ScoreArgs(2, true, true, true, true, true, 100000, 10, false, 1, 1, 1);
                var queryPeaks = ft.GetQueryMasses(
                    scorePars, new EmptyRankPredictionModel(),
                    baseSequence, null, null, null, null, pmi, modifiedSequence, ft, charge, false, true, true, new double[0], new char[0], null, null, mods, out _, out _, out _, out _, out _, ma);
                var qMasses = queryPeaks.UniqueValues();
                var inputIndisesIdentified = new List<int>();
                for (int i = 0; i < massList.Length; i++)
                {
                    int ind1 = qMasses.ClosestIndex(massList[i]);
                    // A negative index leaves the peak out of the kept set.
                    if (ind1 < 0) continue;
                    // Example: a peak whose closest theoretical mass is accepted by MassMatch is
                    // removed, while a peak whose nearest theoretical mass is rejected is kept.
                    if (!fsp.MassMatch(massList[i], qMasses[ind1])) inputIndisesIdentified.Add(i);
                }
                var inputInds = inputIndisesIdentified.ToArray();
                // Masses, intensities and charges are subset with the same indices so they stay
                // aligned.
                massList = massList.SubArray(inputInds);
                intensityList = intensityList.SubArray(inputInds);
                chargeList = chargeList.SubArray(inputInds);
            }
            return new MsmsSpectrum(massList, intensityList, chargeList, spectrum.massAnalyzer, spectrum.fragType);
        }

        /// <summary>
        /// Keeps the indices not present in msmsIds; Array.BinarySearch needs msmsIds sorted
        /// ascending. Example: msmsIds [3, 8] and input [2, 3, 9] give [2, 9].
        /// </summary>
        static List<int> Filter(IEnumerable<int> msmsInds, int[] msmsIds)
        {
            var inds = new List<int>();
            foreach (int msmsInd in msmsInds)
            {
                if (Array.BinarySearch(msmsIds, msmsInd) < 0) inds.Add(msmsInd);
            }
            return inds;
        }

        /// <summary>
        /// Builds one combine job per fragmentation type, analyzer and label channel, each with the
        /// same maximum size value.
        /// </summary>
        static IEnumerable<CombinedAplWriteData> WriteCombinedFiles(string[] names, string baseName, int dim0)
        {
            var allDatas = new List<CombinedAplWriteData>();
            foreach (var fragStr in FragmentationType.AllTypes)
            {
                foreach (var ma in MsmsMassAnalyzer.AllMassAnalyzers)
                {
                    string maName = ma.Name;
                    var datas = WriteCombinedFiles(names, baseName, dim0, 52428800L, fragStr.Name, maName);
                    foreach (var data in datas)
                    {
                        allDatas.Add(data);
                    }
                }
            }
            return allDatas.ToArray();
        }

        internal static void WriteCombinedParameters(string[] names, string baseName, int dim0)
        {
            foreach (var fragStr in FragmentationType.AllTypes)
            {
                foreach (var maName in MsmsMassAnalyzer.AllMassAnalyzers)
                {
                    WriteCombinedParameters(names, baseName, dim0, fragStr.Name, maName.Name);
                }
            }
        }

        /// <summary>
        /// For one fragmentation and analyzer pair, lists each label channel's .apl path for every
        /// raw file in the order of names, whether or not the file exists. Each list is paired with
        /// the combined result name and an output infix that ends in an underscore. Each Run layer
        /// is opened only to read BasePath and is disposed right after.
        /// </summary>
        static IEnumerable<CombinedAplWriteData> WriteCombinedFiles(IEnumerable<string> names, string baseName, int dim0, long maxSize, string fragName, string maName)
        {
            string[] resNames = new string[dim0];
            for (int i = 0; i < dim0; i++)
            {
                string suffix = "." + fragName + "." + maName + ".secpep.sil" + i + ".apar";
                resNames[i] = baseName + suffix;
            }
            var aplNames = new List<string>[dim0];
            for (int i = 0; i < dim0; i++)
            {
                aplNames[i] = new List<string>();
            }
            foreach (var name in names)
            {
                var rl = new Run(name).GetPosLayer();
                var multiAplNames = new string[dim0];
                for (int i = 0; i < multiAplNames.GetLength(0); i++)
                {
                    multiAplNames[i] = rl.BasePath + "." + fragName + "." + maName + ".secpep.sil" + i + ".apl";
                    aplNames[i].Add(multiAplNames[i]);
                }
                rl.Dispose();
            }
            var allDatas = new List<CombinedAplWriteData>();
            for (int i = 0; i < dim0; i++)
            {
                var infix = baseName + "." + fragName + "." + maName + ".secpep.sil" + i + "_";
                allDatas.Add(new CombinedAplWriteData(infix, resNames[i], aplNames[i], maxSize));
            }
            return allDatas.ToArray();
        }

        /// <summary>
        /// Uses the first raw file whose sil0 .apar exists as the source and copies every channel's
        /// .apar to the combined base name, replacing existing targets. Later files are ignored,
        /// and if no file has a sil0 .apar, nothing is copied.
        /// </summary>
        static void WriteCombinedParameters(
            IEnumerable<string> names, string baseName, int dim0, string fragName, string maName)
        {
            foreach (var name in names)
            {
                var rl = new Run(name).GetPosLayer();
                if (File.Exists(rl.BasePath + "." + fragName + "." + maName + ".secpep.sil0.apar"))
                {
                    string[] resNames = new string[dim0];
                    for (int i = 0; i < dim0; i++)
                    {
                        var suffix = "." + fragName + "." + maName + ".secpep.sil" + i + ".apar";
                        resNames[i] = baseName + suffix;
                        if (File.Exists(resNames[i])) File.Delete(resNames[i]);
                        File.Copy(rl.BasePath + suffix, resNames[i]);
                    }
                    rl.Dispose();
                    break;
                }
                rl.Dispose();
            }
        }
    }
}
