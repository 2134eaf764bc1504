/*
 * Static steps of a metabolite workflow that communicate only through files in the combined
 * folder. Configure and InitWorkflow set up the folder and clear old per-raw-file outputs, and
 * TestFile checks that a raw file opens. For each polarity, PrepareMoleculeAssembly turns stored
 * mass lists into unidentified features and writes them as numbered split files. ProcessUPeptidesX
 * lets parallel jobs match the splits against every raw file and write one result list per split.
 * FinishMoleculeAssembly waits for all split results, merges both polarities, and writes the
 * unidentified features. It also writes an identified list that keeps the most intense feature per
 * formula, charge and polarity.
 */
using System;
using BaseLibS.Util;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Metabolites.Data;
using DorleRaLibS.Domains.Metabolites.Matching;
using MsLib.Util;
using Utils;
using Utils.Num;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace DorleRaLibS.Domains.Metabolites.Basic {
    public static class DorleRaMTasks {

        /// <summary>
        /// Runs the positive and then the negative polarity; each polarity works in its own
        /// subfolder from BetweenRunsMatchingM.GetCombinedFolder.
        /// </summary>
        public static void ProcessUPeptidesX(string combinedFolder, string mqparFile, int jobIndex) {
            ProcessUPeptidesX(combinedFolder, mqparFile, jobIndex, true);
            ProcessUPeptidesX(combinedFolder, mqparFile, jobIndex, false);
        }
        public static void ProcessUPeptidesX(string combinedFolder, string mqparFile, int jobIndex, bool positiveMode) {
            combinedFolder = BetweenRunsMatchingM.GetCombinedFolder(combinedFolder, positiveMode);
            DorleRaMParams mqpar = DorleRaMParams.Read(mqparFile);
            int nfilesU = ReadNfilesU(combinedFolder);
            int num = mqpar.FilePaths.Length;
            // Jobs stride over the splits with the file count as the step: with 3 raw files and 7
            // splits, job 1 handles splits 1 and 4, so the jobs together cover every split only
            // when one job runs per raw file.
            for (int fileIndex = jobIndex; fileIndex < nfilesU; fileIndex += num) {
                ProcessUnidentifiedPeptides(combinedFolder, mqpar, fileIndex, positiveMode);
            }
        }
        private static void ProcessUnidentifiedPeptides(string combinedFolder, DorleRaMParams mqpar, int fileIndex, bool positiveMode) {
            int nfilesU = ReadNfilesU(combinedFolder);
            if (fileIndex >= nfilesU) {
                return;
            }
            // The temporary mass-list file and the offset file are the ones
            // PrepareMoleculeAssembly read, and both must still exist here.
            string tmpFileName = Path.Combine(combinedFolder, Suffix.tmpMassLists + "_unidentified");
            string str = combinedFolder + Path.DirectorySeparatorChar + "matchesFilePosU";
            BinaryReader binReader = FileUtils.GetBinaryReader(str);
            long[] matchesFilePos = FileUtils.ReadInt64Array(binReader);
            binReader.Close();
            UnidentifiedMatchedFeatureList upeptides = new UnidentifiedMatchedFeatureList(combinedFolder + Path.DirectorySeparatorChar + "unidentifiedPeptides_" + fileIndex);
            // Reading the split also deletes its file, so a split can be processed only once per
            // PrepareMoleculeAssembly run.
            UnidentifiedMatchedFeature[] peptides = ReadPeptidesU(combinedFolder, fileIndex);
            // Global index of the split's first feature, using the same 100000 passed to
            // NumUtil.Cut when the splits were made; for example, split 2 starts at 200000.
            int peptideSplitStartInd = fileIndex * 100000;
            if (matchesFilePos != null) {
                ProcessMatches(peptides, matchesFilePos, tmpFileName, mqpar, peptideSplitStartInd, positiveMode);
            }
            // Each feature is copied into the list and then disposed, and the array slots are
            // cleared, so only the list keeps the data before it is written.
            foreach (UnidentifiedMatchedFeature pep in peptides) {
                upeptides.Add(pep);
                pep.Dispose();
            }
            for (int i = 0; i < peptides.Length; i++) {
                peptides[i] = null;
            }
            // Writing the list produces unidentifiedPeptides_<index> and its companion file, which
            // FinishMoleculeAssembly polls for.
            upeptides.Write();
            upeptides.FillingFinished();
        }

        /// <summary>
        /// Reads the stored mass lists in chunks so that no more than one chunk is in memory at a
        /// time; each list is found by seeking to its stored offset.
        /// </summary>
        private static void ProcessMatches(UnidentifiedMatchedFeature[] peptides, long[] matchesFilePos, string tmpFileName, DorleRaMParams mqpar, int peptideSplitStartInd, bool positiveMode) {
            long[][] matchSplits = NumUtil.Cut(matchesFilePos, 2000000);
            BinaryReader myReader = FileUtils.GetBinaryReader(tmpFileName);
            int start = 0;
            foreach (long[] filePos in matchSplits) {
                MassListM[] matches = new MassListM[filePos.Length];
                for (int i = 0; i < matches.Length; i++) {
                    myReader.BaseStream.Seek(filePos[i], SeekOrigin.Begin);
                    matches[i] = new MassListM(myReader);
                }
                ProcessMatches(peptides, matches, start, mqpar, peptideSplitStartInd, positiveMode);
                // start is the sum of all earlier chunk lengths, which makes it the global index
                // of this chunk's first match (for chunks of 2000000, 2000000 and 500000 it takes
                // the values 0, 2000000 and 4000000).
                start += matches.Length;
            }
            myReader.Close();
        }

        private static void ProcessMatches(UnidentifiedMatchedFeature[] peptides, MassListM[] matches, int startInd, DorleRaMParams mqpar, int peptideSplitStartInd, bool positiveMode) {
            // Opens each raw file in turn for the requested polarity, applies the group parameters
            // of that file, and disposes the run before opening the next.
            for (int i = 0; i < mqpar.FilePaths.Length; i++) {
                RunM myRun = new RunM(mqpar.FilePaths[i]);
                RunLayerM myLayer = myRun.GetLayer(positiveMode);
                GroupParamsM groupParams = mqpar.GetGroupParamsForFile(i);
                myLayer.ProcessMatchedPeptides(i, peptides, matches, startInd, 1, mqpar.matchingTimeWindow, mqpar, groupParams, peptideSplitStartInd);
                myRun.DeepDispose();
            }
        }

        /// <summary>
        /// The split layout is an Int32 count followed by that many serialized features, as written
        /// by PrepareMoleculeAssembly.
        /// </summary>
        private static UnidentifiedMatchedFeature[] ReadPeptidesU(string combinedFolder, int fileIndex) {
            BinaryReader r = FileUtils.GetBinaryReader(combinedFolder + Path.DirectorySeparatorChar + "upeptideSplit_" + fileIndex);
            int count = r.ReadInt32();
            UnidentifiedMatchedFeature[] result = new UnidentifiedMatchedFeature[count];
            for (int i = 0; i < result.Length; i++) {
                result[i] = new UnidentifiedMatchedFeature(r);
            }
            r.Close();
            File.Delete(combinedFolder + Path.DirectorySeparatorChar + "upeptideSplit_" + fileIndex);
            return result;
        }

        public static void PrepareMoleculeAssembly(string combinedFolder, string mqparFile) {
            PrepareMoleculeAssembly(combinedFolder, mqparFile, true);
            PrepareMoleculeAssembly(combinedFolder, mqparFile, false);
        }

        /// <summary>
        /// Writes nsplitsU first, because ReadNfilesU and both later steps size their loops from
        /// it, and then writes one upeptideSplit_&lt;i&gt; file per chunk.
        /// </summary>
        public static void PrepareMoleculeAssembly(string combinedFolder, string mqparFile, bool positiveMode) {
            combinedFolder = BetweenRunsMatchingM.GetCombinedFolder(combinedFolder, positiveMode);
            UnidentifiedMatchedFeature[] upeptides = CreateUnidentifiedPeptides(combinedFolder, positiveMode);
            UnidentifiedMatchedFeature[][] upeptideSplits = NumUtil.Cut(upeptides, 100000);
            BinaryWriter nsplitWriter = FileUtils.GetBinaryWriter(combinedFolder + Path.DirectorySeparatorChar + "nsplitsU");
            nsplitWriter.Write(upeptideSplits.Length);
            nsplitWriter.Close();
            for (int i = 0; i < upeptideSplits.Length; i++) {
                BinaryWriter wr = FileUtils.GetBinaryWriter(combinedFolder + Path.DirectorySeparatorChar + "upeptideSplit_" + i);
                wr.Write(upeptideSplits[i].Length);
                for (int j = 0; j < upeptideSplits[i].Length; j++) {
                    upeptideSplits[i][j].Write(wr);
                }
                wr.Close();
            }
        }

        /// <summary>
        /// Returns no features when either input file is missing; otherwise it reads as many
        /// consecutive mass lists as there are stored offsets and gives each feature its position i
        /// as its index.
        /// </summary>
        private static UnidentifiedMatchedFeature[] CreateUnidentifiedPeptides(string combinedFolder, bool positiveMode) {
            string tmpMassListsU = Path.Combine(combinedFolder, Suffix.tmpMassLists + "_unidentified");
            string str = combinedFolder + Path.DirectorySeparatorChar + "matchesFilePosU";
            if ((!File.Exists(tmpMassListsU)) || (!File.Exists(str))) {
                return new UnidentifiedMatchedFeature[0];
            }
            BinaryReader binReader = FileUtils.GetBinaryReader(str);
            long[] matchFilePosU = FileUtils.ReadInt64Array(binReader);
            binReader.Close();
            UnidentifiedMatchedFeature[] peptides = new UnidentifiedMatchedFeature[matchFilePosU.Length];
            BinaryReader rd = FileUtils.GetBinaryReader(tmpMassListsU);
            for (int i = 0; i < peptides.Length; i++) {
                MassListM matches = new MassListM(rd);
                peptides[i] = new UnidentifiedMatchedFeature(matches, i, positiveMode);
            }
            return peptides;
        }

        /// <summary>
        /// Merges the split results of both polarities into unidentifiedPeptides in the base
        /// folder, writes them as the combined unidentified features, and then derives the
        /// identified list from them.
        /// </summary>
        public static void FinishMoleculeAssembly(string combinedFolder, string mqparFile) {
            System.Threading.Thread.Sleep(1000);
            UnidentifiedMatchedFeatureList peptidesU = AssembleUnidentifiedPeptideList(combinedFolder);
            peptidesU.FillingFinished();
            peptidesU.CloseIo();
            CombinedDataM combined = new CombinedDataM(combinedFolder);
            combined.UnidentifiedMolecules = peptidesU;
            combined.WriteUnidentifiedFeatures();
            FillIdentifiedMolecules(peptidesU, combinedFolder);
        }

        /// <summary>
        /// Each kept feature becomes an IdentifiedFeature whose number is its position in the
        /// returned index array, so the numbers run 0 to n-1 without gaps.
        /// </summary>
        private static void FillIdentifiedMolecules(UnidentifiedMatchedFeatureList peptidesU, string combinedFolder) {
            int[] maxIntensityIndices = GetMaxIntensityIndices(peptidesU);
            IdentifiedFeatureList identifiedPeptides = new IdentifiedFeatureList(combinedFolder + Path.DirectorySeparatorChar + "identifiedFeatures");
            for (int i = 0; i < maxIntensityIndices.Length; i++) {
                int index = maxIntensityIndices[i];
                UnidentifiedMatchedFeature pepU = peptidesU.Get(index);
                IdentifiedFeature pep = new IdentifiedFeature(pepU, i);
                identifiedPeptides.Add(pep);
            }
            identifiedPeptides.FillingFinished();
            identifiedPeptides.CloseIo();
            CombinedDataM combined = new CombinedDataM(combinedFolder);
            combined.IdentifiedFeatures = identifiedPeptides;
            combined.WriteIdentifiedFeatures();
        }

        /// <summary>
        /// Keeps one feature per (Formula, Charge, PositiveMode) key, the one with the highest
        /// intensity; because the comparison is strict, ties keep the earlier one. For example,
        /// index 0 with 5e6 and index 3 with 8e6 under the same key yields index 3.
        /// </summary>
        private static int[] GetMaxIntensityIndices(UnidentifiedMatchedFeatureList peptidesU) {
            Dictionary<Tuple<string, int, bool>, Tuple<double, int>> dic = new Dictionary<Tuple<string, int, bool>, Tuple<double, int>>();
            for (int i = 0; i < peptidesU.Count; i++) {
                var pepU = peptidesU.Get(i);
                var seqMod = new Tuple<string, int, bool>(pepU.Formula, pepU.Charge, pepU.PositiveMode);
                double intensity = pepU.GetIntensity();
                if (!dic.ContainsKey(seqMod)) {
                    dic.Add(seqMod, new Tuple<double, int>(intensity, i));
                } else {
                    var tuple = dic[seqMod];
                    if (intensity > tuple.Item1) {
                        dic[seqMod] = new Tuple<double, int>(intensity, i);
                    }
                }
            }
            var list = new List<int>();
            foreach (var inds in dic.Values) {
                list.Add(inds.Item2);
            }
            return list.ToArray();
        }

        private static UnidentifiedMatchedFeatureList AssembleUnidentifiedPeptideList(string combinedFolder) {
            UnidentifiedMatchedFeatureList allPeptides = new UnidentifiedMatchedFeatureList(combinedFolder + Path.DirectorySeparatorChar + "unidentifiedPeptides");
            AssembleUnidentifiedPeptideList(allPeptides, combinedFolder, true);
            AssembleUnidentifiedPeptideList(allPeptides, combinedFolder, false);
            return allPeptides;
        }

        /// <summary>
        /// Polls every second until both files of a split exist, with no time limit, so this step
        /// waits for every ProcessUPeptidesX job of this polarity. Each split's files are deleted
        /// once its features have been copied.
        /// </summary>
        private static void AssembleUnidentifiedPeptideList(UnidentifiedMatchedFeatureList allPeptides, string combinedFolder, bool positiveMode) {
            combinedFolder = BetweenRunsMatchingM.GetCombinedFolder(combinedFolder, positiveMode);
            int nfilesU = ReadNfilesU(combinedFolder);
            for (int fileIndex = 0; fileIndex < nfilesU; fileIndex++) {
                string str = combinedFolder + Path.DirectorySeparatorChar + "unidentifiedPeptides_" + fileIndex;
                while ((!File.Exists(str)) || (!File.Exists(str + ".DataU"))) {
                    System.Threading.Thread.Sleep(1000);
                }
                BinaryReader binReader = FileUtils.GetBinaryReader(str);
                UnidentifiedMatchedFeatureList peptidesU = new UnidentifiedMatchedFeatureList(binReader, str);
                binReader.Close();
                for (int i = 0; i < peptidesU.Count; i++) {
                    allPeptides.Add(peptidesU.Get(i));
                }
                peptidesU.Delete();
            }
        }

        /// <summary>
        /// Reads the split count that PrepareMoleculeAssembly stored as an Int32; the nsplitsU file
        /// must already exist in the given folder.
        /// </summary>
        public static int ReadNfilesU(string combinedFolder) {
            string str = combinedFolder + Path.DirectorySeparatorChar + "nsplitsU";
            BinaryReader binReader = FileUtils.GetBinaryReader(str);
            int nfiles = binReader.ReadInt32();
            binReader.Close();
            return nfiles;
        }

        /// <summary>
        /// Deletes earlier outputs of every listed raw file before writing the combined file info,
        /// so the later steps start without leftovers.
        /// </summary>
        public static void Configure(string mqparFile, string combinedFolder) {
            DorleRaMParams mqpar = DorleRaMParams.Read(mqparFile);
            if (!Directory.Exists(combinedFolder)) {
                Directory.CreateDirectory(combinedFolder);
            }
            RemoveOldFiles(mqpar.FilePaths);
            ConfigureCombinedData(combinedFolder, mqpar);
        }

        private static void ConfigureCombinedData(string combinedFolder, DorleRaMParams mqpar) {
            CombinedDataM combinedData = new CombinedDataM(combinedFolder, false);
            // Of its outputs, only totalMaxCharge is computed from the parameters; it is passed on
            // to the combined data.
            GetAllAas(out bool hasAif, out bool hasMsms, out int totalMaxCharge, out string[] allVarMods, out bool hasQuantificationOnlyFiles, mqpar);
            combinedData.TotalMaxCharge = totalMaxCharge;
            combinedData.HasMsms = hasMsms;
            combinedData.HasQuantificationOnly = hasQuantificationOnlyFiles;
            // A base path longer than 250 characters stops configuration before WriteFileInfo
            // runs, so no file info is written in that case.
            foreach (var file in mqpar.FilePaths) {
                if (MsUtil.CalcBasePathPos(file).Length > 250) {
                    Exception ex = new Exception("Your fully qualified path is too long.");
                    throw ex;
                }
            }
            combinedData.WriteFileInfo();
        }

        private static void GetAllAas(out bool hasAif, out bool hasMsms, out int totalMaxCharge, out string[] allVarMods, out bool hasQuantificationOnlyFiles, DorleRaMParams mqpar) {
            hasAif = false;
            hasMsms = false;
            totalMaxCharge = 0;
            HashSet<string> allVaModsList = new HashSet<string>();
            hasQuantificationOnlyFiles = false;
            // Takes the largest maxCharge over the groups of all files, for example 3, 5 and 4
            // give 5; with no files it stays 0.
            for (int i = 0; i < mqpar.FileCount; i++) {
                var groupParams = mqpar.GetGroupParamsForFile(i);
                if (groupParams.maxCharge > totalMaxCharge) {
                    totalMaxCharge = groupParams.maxCharge;
                }
            }
            allVarMods = allVaModsList.ToArray();
            Array.Sort(allVarMods);
        }

        private static void RemoveOldFiles(IEnumerable<string> rawFiles) {
            foreach (string file in rawFiles) {
                RemoveOldFiles(file);
            }
        }

        /// <summary>
        /// Builds every output path from the positive layer's base path plus a suffix and deletes
        /// each file through FileUtils.DeleteFile.
        /// </summary>
        private static void RemoveOldFiles(string rawFile) {
            RunLayerM posLayer = new RunM(rawFile).GetPosLayer();
            string cpd = posLayer.BasePath + Suffix.Dep(QueryType.Compomics);
            string cpdOud = posLayer.BasePath + Suffix.Dep(QueryType.Oud);
            string requantifiedPivots = posLayer.BasePath + Suffix.requant;
            string idenPivots = posLayer.BasePath + Suffix.Iden(QueryType.Compomics);
            string idenPivotsOud = posLayer.BasePath + Suffix.Iden(QueryType.Oud);
            string idenPivotsCsv = posLayer.BasePath + Suffix.Iden(QueryType.Csv);
            string idenCross = posLayer.BasePath + Suffix.IdenCross(QueryType.Compomics);
            string idenCrossOud = posLayer.BasePath + Suffix.IdenCross(QueryType.Oud);
            string idenCrossCsv = posLayer.BasePath + Suffix.IdenCross(QueryType.Csv);
            string idenSpectral = posLayer.BasePath + Suffix.idenSp;
            string idenCrossSpectral = posLayer.BasePath + Suffix.idenSpCross;
            FileUtils.DeleteFile(cpd);
            FileUtils.DeleteFile(cpdOud);
            FileUtils.DeleteFile(requantifiedPivots);
            FileUtils.DeleteFile(idenPivots);
            FileUtils.DeleteFile(idenPivotsOud);
            FileUtils.DeleteFile(idenPivotsCsv);
            FileUtils.DeleteFile(idenCross);
            FileUtils.DeleteFile(idenCrossOud);
            FileUtils.DeleteFile(idenCrossCsv);
            FileUtils.DeleteFile(idenSpectral);
            FileUtils.DeleteFile(idenCrossSpectral);
            posLayer.Dispose();
        }

        public static void InitWorkflow(string combinedFolder, string mqparFile) {
            if (!Directory.Exists(combinedFolder)) {
                Directory.CreateDirectory(combinedFolder);
            }
            // Pauses for half a second after making sure the combined folder exists.
            System.Threading.Thread.Sleep(500);
        }

        /// <summary>
        /// taskIndex selects the raw file in mqpar.FilePaths. A path over 250 characters is
        /// rejected before the file is opened.
        /// </summary>
        public static void TestFile(int taskIndex, bool extensive, string mqparFile) {
            DorleRaMParams mqpar = DorleRaMParams.Read(mqparFile);
            string rawFilePath = mqpar.FilePaths[taskIndex];
            if (rawFilePath.Length > 250) {
                throw new Exception("Your fully qualified path of raw File is too long. Please shorten the File- or directory name.");
            }
            // In debug builds errors propagate as they are; otherwise they are wrapped in a
            // message naming the file, with the original kept as the inner exception.
            if (BuildType.debug) {
                TestFile1(rawFilePath, extensive);
            } else {
                try {
                    TestFile1(rawFilePath, extensive);
                } catch (Exception ex) {
                    Exception newEx = new Exception("The File '" + rawFilePath + "' appears to be corrupt. Try to open it with Xcalibur QualBrowser.", ex);
                    throw newEx;
                }
            }
        }

        /// <summary>
        /// Opens the first positive layer of the raw file and reads its MS1 and MS2 counts, so a
        /// file that cannot be read fails here, and then disposes the layer.
        /// </summary>
        public static void TestFile1(string rawFilePath, bool extensive) {
            BaseLibS.Ms.RawFileLayer rf = MsLib.Raw.RawFileUtil.CreateRawFile(rawFilePath).GetPosLayer(0);
            int scanNum = rf.Ms1Count + rf.Ms2Count;
            rf.Dispose();
        }
    }
}
