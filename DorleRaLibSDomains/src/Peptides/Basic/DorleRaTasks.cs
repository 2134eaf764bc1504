/*
 * Runs the setup, validation and identification-filtering steps of a peptide search workflow. Each
 * public step takes a parameter file path and reads it again with DorleRaParams.Read; the class
 * has no fields, so steps share no in-memory state. Configure deletes the derived files of every
 * raw file, collects group settings into a CombinedData record, and writes a protein set under the
 * combined folder. The filter methods open one raw file's positive layer, filter its
 * identification sets and dispose the layer; the cross-link variant can also reconcile MS2 and MS3
 * identifications per precursor. The Test methods check raw and FASTA inputs and throw on the
 * first problem.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Ms.Decoy;
using BaseLibS.Num;
using BaseLibS.Parse.Misc;
using BaseLibS.Util;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Cross;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.RunTypes;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Dia.Library;
using DorleRaLibS.Domains.Peptides.Matching;
using DorleRaLibS.Domains.Peptides.Search;
using MsLib.Data.Protein;
using MsLib.Raw;
using MsLib.Search;
using MsLib.Search.Crosslink;
using MsLib.Util;
using Utils;
using DiaLibrary = DorleRaLibS.Domains.Peptides.Dia.Library.DiaLibrary;

namespace DorleRaLibS.Domains.Peptides.Basic
{
    public static class DorleRaTasks
    {
        /// <summary>
        /// Reads the parameter file and lets AndromedaAnalysis.CheckSearchFolder validate the
        /// search folder it names. Only then does it create the combined folder if it is missing,
        /// so a failing check leaves the file system untouched.
        /// </summary>
        public static void InitWorkflow(string combinedFolder, string mqparFile)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            AndromedaAnalysis.CheckSearchFolder(mqpar.GetSearchFolder());
            if (!Directory.Exists(combinedFolder))
            {
                Directory.CreateDirectory(combinedFolder);
            }

            // Blocks the calling thread for 500 ms after the folder work; nothing in this method
            // depends on the pause.
            Thread.Sleep(500);
        }

        /// <summary>
        /// The three steps run in this order: delete stale derived files for every raw file, write
        /// the combined file info, then build the protein set. WriteProteinSet reads the parameter
        /// file itself rather than reusing mqpar.
        /// </summary>
        public static void Configure(string mqparFile, string combinedFolder)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            if (!Directory.Exists(combinedFolder))
            {
                Directory.CreateDirectory(combinedFolder);
            }

            RemoveOldFiles(mqpar.FilePaths);
            ConfigureCombinedData(combinedFolder, mqpar);
            WriteProteinSet(mqparFile, combinedFolder);
        }

        /// <summary>
        /// Builds the protein set inside a "ps" subfolder of the combined folder. The decoy
        /// strategy comes from the decoy mode and special amino acids. Both the regular and the
        /// proteogenomics FASTA lists and the contaminant flag go into the ProteinSet. The short
        /// index, statistics and duplicates are then written in that order.
        /// </summary>
        private static void WriteProteinSet(string mqparFile, string combinedFolder)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            var pg = combinedFolder + Path.DirectorySeparatorChar + "ps";
            if (!Directory.Exists(pg))
            {
                Directory.CreateDirectory(pg);
            }

            DecoyStrategy decoyStrategy = ProteinUtil.GetDecoyStrategy(mqpar.DecoyMode, mqpar.SpecialAas);
            ProteinSet proteinSet = new ProteinSet(pg, mqpar.fastaFiles, mqpar.fastaFilesProteogenomics, decoyStrategy, mqpar.includeContaminants);
            proteinSet.WriteShortIndex();
            proteinSet.WriteStatistics();
            proteinSet.WriteDuplicates();
        }

        /// <summary>
        /// Scans files in index order and returns true at the first file whose group has the
        /// quantification-only run type. It returns false when no file matches or when FileCount is
        /// zero.
        /// </summary>
        public static bool CheckHasQuantificationOnlyFiles(DorleRaParams mqpar)
        {
            for (int fileIndex=0; fileIndex<mqpar.FileCount; fileIndex++)
            {
                GroupParams groupParams = mqpar.GetGroupParamsForFile(fileIndex);
                if (groupParams.lcmsRunType.Equals(LcmsRunTypes.quantificationOnly))
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Returns true as soon as any file's group has a TIMS run type. It returns false for zero
        /// files.
        /// </summary>
        public static bool CheckHasTims(DorleRaParams mqpar)
        {
            for (int fileIndex = 0; fileIndex < mqpar.FileCount; fileIndex++)
            {
                GroupParams groupParams = mqpar.GetGroupParamsForFile(fileIndex);
                if (groupParams.lcmsRunType.IsTims)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Mirror of CheckHasTims: returns true at the first file whose group is not TIMS. A mixed
        /// setup therefore makes both CheckHasTims and CheckHasNonTims true.
        /// </summary>
        public static bool CheckHasNonTims(DorleRaParams mqpar)
        {
            for (int fileIndex = 0; fileIndex < mqpar.FileCount; fileIndex++)
            {
                GroupParams groupParams = mqpar.GetGroupParamsForFile(fileIndex);
                if (!groupParams.lcmsRunType.IsTims)
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Fills a CombinedData object from values aggregated over all groups and files.
        /// WriteFileInfo runs last, so every property set above is in place when the file info is
        /// persisted.
        /// </summary>
        private static void ConfigureCombinedData(String combinedFolder, DorleRaParams mqpar)
        {
            CombinedData combinedData = new CombinedData(combinedFolder, false);
            char[] allAas = GetAddtlInfo(out bool hasMsms, out bool hasTims, out int totalMaxCharge,
                out String[] allVarMods, out bool hasQuantificationOnlyFiles,
                out byte[] allMultiplicities,
                mqpar);
            combinedData.AllAas = allAas;
            combinedData.TotalMaxCharge = totalMaxCharge;
            combinedData.HasMsms = hasMsms;
            combinedData.HasTims = hasTims;
                combinedData.HasQuantificationOnly = hasQuantificationOnlyFiles;
            combinedData.AllVarMods = allVarMods;
            combinedData.AllMultiplicities = allMultiplicities;
            combinedData.AllEnzymes = GetAllEnzymes(out int maxMissedCleavages, mqpar);
            combinedData.MaxMissedCleavages = maxMissedCleavages;
            // Converts the restricted-modification names into modification indices. Duplicate
            // names collapse in the set.
            HashSet<ushort> restrictMods = new HashSet<ushort>();
            foreach (Modification mod in Tables.ToModifications(mqpar.restrictMods))
            {
                restrictMods.Add(mod.Index);
            }

            combinedData.RestrictQuantificationMods = restrictMods;
            // Deletes any "labelFree" marker file left in the combined folder so it does not
            // persist into this configuration.
            if (File.Exists(combinedFolder + Path.DirectorySeparatorChar + "labelFree"))
            {
                File.Delete(combinedFolder + Path.DirectorySeparatorChar + "labelFree");
            }

            // Rejects the configuration if the base path that MsUtil.CalcBasePathPos derives for
            // any raw file is longer than 250 characters. This check runs before WriteFileInfo, so
            // nothing is written in that case.
            foreach (String rawFile in mqpar.FilePaths)
            {
                if (MsUtil.CalcBasePathPos(rawFile).Length > 250)
                {
                    Exception e = new Exception("Your fully qualified path is too long.");
                    throw new Exception(e.ToString());
                }
            }

            combinedData.WriteFileInfo();
        }

        /// <summary>
        /// Walks every parameter group once and returns the union of amino-acid letters. Through
        /// out parameters it also returns the largest maxCharge (0 if there are no groups) and
        /// flags for MS/MS, TIMS and quantification-only run types, each matched against one exact
        /// run type. It also returns the union of variable modification strings and of
        /// multiplicities. Example: groups with maxCharge 4 and 7 give totalMaxCharge 7.
        /// </summary>
        private static char[] GetAddtlInfo(out bool hasMsms, out bool hasTims, out int totalMaxCharge,
            out string[] allVarMods, out bool hasQuantificationOnlyFiles, out byte[] allMultiplicities, DorleRaParams mqpar)
        {
            hasMsms = false;
            hasTims = false;
            totalMaxCharge = 0;
            HashSet<char> allAasHashSet = new HashSet<char>();
            HashSet<String> allVarModsHashSet = new HashSet<String>();
            HashSet<byte> allMultiplicitiesHashSet = new HashSet<byte>();
            hasQuantificationOnlyFiles = false;
            for (int i=0; i<mqpar.groups.Length; i++)
            {
                GroupParams group = mqpar.groups[i];
                if (group.maxCharge > totalMaxCharge)
                {
                    totalMaxCharge = group.maxCharge;
                }

                allMultiplicitiesHashSet.Add(group.Multiplicity);
                if (group.lcmsRunType.Equals(LcmsRunTypes.timsDda))
                {
                    hasTims = true;
                }

                if (group.lcmsRunType.Equals(LcmsRunTypes.standard))
                {
                    hasMsms = true;
                }

                if (group.lcmsRunType.Equals(LcmsRunTypes.quantificationOnly))
                {
                    hasQuantificationOnlyFiles = true;
                }

                foreach (char c in group.GetAllAas().Select(aa => aa.Letter).Where(c => !allAasHashSet.Contains(c))
                )
                {
                    allAasHashSet.Add(c);
                }

                // DIA groups take their variable modifications from a modifications file next to
                // the raw data, not from the group parameters. Other groups contribute both their
                // variable and their multi-modifications.
                if (group.lcmsRunType.IsDia)
                {
                    foreach (string modStr in ReadDiaVarMods(i, mqpar))
                    {
                        allVarModsHashSet.Add(modStr);
                    }
                }
                else
                {
                    foreach (string modStr in group.variableModifications)
                    {
                        allVarModsHashSet.Add(modStr);
                    }

                    foreach (string modStr in group.MultiModifications)
                    {
                        allVarModsHashSet.Add(modStr);
                    }
                }
            }

            // just to have a defined order, independent on environment and loading of files
            char[] allAas = allAasHashSet.ToArray();
            // Array.Sort gives a stable output order: ordinal for chars and bytes, and the default
            // culture-sensitive string comparison for the modification names.
            Array.Sort(allAas);
            allVarMods = allVarModsHashSet.ToArray();
            Array.Sort(allVarMods);
            allMultiplicities = allMultiplicitiesHashSet.ToArray();
            Array.Sort(allMultiplicities);
            return allAas;
        }

        /// <summary>
        /// Maps the group to a file index through mqpar.GetIndexForGroup. It then reads the ".mods"
        /// file beside that file's positive-layer base path and converts the stored modification
        /// indices back to modification strings.
        /// </summary>
        public static String[] ReadDiaVarMods(int groupInd, DorleRaParams mqpar)
        {
            int fileIndex = mqpar.GetIndexForGroup(groupInd);
            string rawFilePath = mqpar.FilePaths[fileIndex];
            var rawFileBasePath = GetPosLayerBasePath(rawFilePath);
            ushort[] modIndices = DiaLibrary.ReadModifications(rawFileBasePath + ".mods");
            return Tables.ToModificationStrings(modIndices);
        }

        /// <summary>
        /// Builds the positive-layer base path: a folder named after the raw file, then "p0", then
        /// the raw file name without extension. Example: dir/run1.raw becomes dir/run1/p0/run1,
        /// joined with the platform separator.
        /// </summary>
        public static string GetPosLayerBasePath(string rawFilePath)
        {
            String name = Path.GetFileNameWithoutExtension(rawFilePath);
            String dir = Path.GetDirectoryName(rawFilePath);
            String posLayerPath = Path.Combine(dir, name, "p0");
            return Path.Combine(posLayerPath, name);
        }

        /// <summary>
        /// Iterates per file, not per group, so a group shared by several files is visited
        /// repeatedly. The set collapses enzyme lists that EquatableArray treats as equal. Groups
        /// in unspecific enzyme mode add no enzymes, but their maxMissedCleavages still counts
        /// toward the returned maximum.
        /// </summary>
        private static EquatableArray<String>[] GetAllEnzymes(out int maxMissedCleavages, DorleRaParams mqpar)
        {
            HashSet<EquatableArray<String>> allEnzymesHashSet = new HashSet<EquatableArray<String>>();
            maxMissedCleavages = 0;
            for (int fileIndex = 0; fileIndex < mqpar.FileCount; fileIndex++)
            {
                GroupParams group = mqpar.GetGroupParamsForFile(fileIndex);
                if (group.enzymeMode != EnzymeMode.Unspecific)
                {
                    allEnzymesHashSet.Add(new EquatableArray<string>(group.enzymes));
                }

                if (group.maxMissedCleavages > maxMissedCleavages)
                {
                    maxMissedCleavages = group.maxMissedCleavages;
                }
            }

            return allEnzymesHashSet.ToArray();
        }


        /// <summary>
        /// Filters one raw file's identifications in a fixed order: multiplet, then isotope, then
        /// peak. It then disposes the run layer.
        /// </summary>
        public static void FilterIdentifications(String mqparFile, int fileIndex, bool isTims)
        {
            // Staggers start times by file index modulo 10, from 0 to 900 ms. Example: fileIndex
            // 13 waits 300 ms, and fileIndex 20 does not wait.
            Thread.Sleep(100 * (fileIndex % 10));
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            GroupParams groupParams = mqpar.GetGroupParamsForFile(fileIndex);
            GenericRunLayer runLayer = RunUtil.CreateRunLayer(groupParams.lcmsRunType, mqpar.FilePaths[fileIndex]);
            GenericPeakListLayerData s2 = runLayer.GenericPeakListLayer;
            // Mass-recalibrated filtering needs all four conditions: mass filtering enabled, a
            // recalibrated peak list, a run type without reporter quantification, and a run type
            // other than NeuCode. Example: a recalibrated NeuCode run still gets false.
            var massRecalibrated = groupParams.doMassFiltering && s2.IsRecalibrated &&
                                   !groupParams.lcmsRunType.IsReporterQuant &&
                                   !Equals(groupParams.lcmsRunType, LcmsRunTypes.neuCode);
            var compPred = mqpar.compositionPrediction == CompositionPredictionMode.Predict;
            // The isTims argument overrides everything above, so TIMS runs are always filtered
            // without recalibrated masses.
            if (isTims)
            {
                massRecalibrated = false;
            }

            runLayer.FilterMultiIdentifications(massRecalibrated, groupParams.FilterAacounts, groupParams, compPred);
            (runLayer as RunLayer)?.FilterIsotopeIdentifications(massRecalibrated, groupParams);
            runLayer.FilterPeakIdentifications(groupParams);
            runLayer.Dispose();
        }


        /// <summary>
        /// Single-peptide filtering only happens for the standard run type. For any other type the
        /// layer is opened and disposed without changes.
        /// </summary>
        public static void FilterIdentificationsSp(String mqparFile, int fileIndex)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            GroupParams groupParams = mqpar.GetGroupParamsForFile(fileIndex);
            Run run = new Run(mqpar.FilePaths[fileIndex]);
            RunLayer runLayer = run.GetPosLayer();
            if (Equals(groupParams.lcmsRunType, LcmsRunTypes.standard))
            {
                GenericPeakListLayerData s2 = runLayer.GenericPeakListLayer;
                runLayer.FilterMultiIdentificationsSp(groupParams.doMassFiltering && s2.IsRecalibrated, groupParams,
                    groupParams.FilterAacounts);
            }

            runLayer.Dispose();
        }


        /// <summary>
        /// Cross-link filtering of one raw file. It always passes false for mass recalibration. The
        /// per-file group supplies the filter settings, while the cross-linking type comes from the
        /// first cross-link group in the parameters.
        /// </summary>
        public static void FilterIdentificationsCross(String mqparFile, int fileIndex)
        {
            Thread.Sleep(100 * (fileIndex % 10));
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            ProteinSet proteinSet = mqpar.GetProteinSet();
            GroupParams groupParams = mqpar.GetGroupParamsForFile(fileIndex);
            Run run = new Run(mqpar.FilePaths[fileIndex]);
            GenericRunLayer runLayer = run.GetPosLayer();
            var compPred = mqpar.compositionPrediction == CompositionPredictionMode.Predict;

            int firstCrosslinkIndex = CrosslinkUtils.GetCrosslinkGroupFirstIndex(mqpar.groups);
            GroupParams groupParams1 = mqpar.groups[firstCrosslinkIndex];
            CrossLinkingType crosslinkType = groupParams1.crossLinkingType;
            runLayer.FilterMultiIdentificationsCross(false, groupParams.FilterAacounts, groupParams, compPred,
                proteinSet, false, false);
            ((RunLayer)runLayer).FilterIsotopeIdentificationsCross(false, groupParams, proteinSet);
            runLayer.FilterPeakIdentificationsCross(groupParams, proteinSet, false);
            // The MS3-cleavable mode also filters MS3 identifications, chooses between MS2 and MS3
            // per precursor, and rewrites all four identification sets.
            if (crosslinkType == CrossLinkingType.MS3cleavable)
            {
                // The final true argument selects the MS3 identification sets. The preceding calls
                // passed false and worked on MS2.
                runLayer.FilterMultiIdentificationsCross(false, groupParams.FilterAacounts, groupParams, compPred,
                    proteinSet, false, true);
                runLayer.FilterPeakIdentificationsCross(groupParams, proteinSet, true);

                // The selection needs all four MS2 and MS3 identification sets filtered first,
                // because it reads their scan numbers and best peptides.
                SelectScanNumbers(runLayer, out ArrayList selectedScanNumMs2, out ArrayList selectedScanNumMs3,
                    out ArrayList selectedPeptide3);

                // MS2 sets keep their own peptides (null MS3 list). MS3 sets have their peptides
                // replaced with the merged peptides built during selection.
                Update(selectedScanNumMs2, runLayer.MultiIdentificationsCross, null, proteinSet);
                Update(selectedScanNumMs2, runLayer.PeakIdentificationsCross, null, proteinSet);

                Update(selectedScanNumMs3, runLayer.MultiIdentificationsCrossMs3, selectedPeptide3, proteinSet);
                Update(selectedScanNumMs3, runLayer.PeakIdentificationsCrossMs3, selectedPeptide3, proteinSet);
            }

            runLayer.Dispose();
        }


        /// <summary>
        /// Rewrites an identification set so that it keeps only entries whose scan number appears
        /// in scanNums, in the set's existing order; despite its name, toRemove holds the kept
        /// scans. The result is persisted with Write. An empty scanNums leaves an empty set on
        /// disk.
        /// </summary>
        static void Update(ArrayList scanNums, IdentificationsCross ids, ArrayList peptidesMs3, ProteinSet proteinSet)
        {
            List<int> toRemove = ids.ScanNumbers.ToList().Where(s => scanNums.Contains(s)).ToList();
            int[] newScanNumbers = new int[toRemove.Count];
            AndromedaPeptide[][] newPeptides = new AndromedaPeptide[toRemove.Count][];
            ushort[][] newFixedModifications = new ushort[toRemove.Count][];
            bool[] newIsForward = new bool[toRemove.Count];
            bool[] newIsHalfdecoi = new bool[toRemove.Count];
            for (int i = 0; i < toRemove.Count; i++)
            {
                int scanNum = toRemove[i];
                int index = ids.ScanNumbers.ToList().IndexOf(scanNum);
                newScanNumbers[i] = scanNum;
                // Without an MS3 list, the peptides, fixed modifications and decoy flags are
                // copied from the existing entry.
                if (peptidesMs3 == null)
                {
                    newPeptides[i] = ids.GetPeptidesAt(index);
                    newFixedModifications[i] = ids.FixedModifications[index];
                    newIsHalfdecoi[i] = ids.HighestScoringHalfDecoy[index];
                    newIsForward[i] = ids.HighestScoringCorrect[index];
                }
                else
                {
                    // With an MS3 list, the peptide is taken from the same position in peptidesMs3
                    // that scanNum has in scanNums. The forward and half-decoy flags are
                    // recomputed against the protein set, while fixed modifications still come
                    // from the existing entry.
                    AndromedaPeptide ma = (AndromedaPeptide) peptidesMs3[scanNums.IndexOf(scanNum)];
                    newPeptides[i] = new AndromedaPeptide[] {ma};
                    newFixedModifications[i] = ids.FixedModifications[index];
                    newIsHalfdecoi[i] = ma.IsHalfDecoy(proteinSet);
                    newIsForward[i] = ma.IsForward(proteinSet);
                }
            }

            ids.SetData(newScanNumbers, newPeptides, newFixedModifications, newIsForward, newIsHalfdecoi);

            ids.Write();
        }

        // for each Ms2Scan select all Ms3 scans with parent peptides
        // store the parent scanNum, if all parent peptides of the Ms3 scans are the same as the highest and second highest Ms2 peptides
        // otherwise take Ms3 peptides with the highest scores and if they have at least two forward peptides, store them
         static void SelectScanNumbers(GenericRunLayer run, out ArrayList selectedScanNumMs2,
                out ArrayList selectedScanNumMs3, out ArrayList selectedPeptide3)
        {
            // The two selected scan lists and the merged-peptide list are filled here and consumed
            // by Update. An MS2 scan number is added each time a block with an MS2 identification
            // is evaluated, so it can appear more than once; Update only tests membership in that
            // list.
            RawFileLayer rawFileLayer = run.RawFileLayer;
            IdentificationsCross multiIdsMs3 = run.MultiIdentificationsCrossMs3;
            IdentificationsCross multiIdsMs2 = run.MultiIdentificationsCross;
            IdentificationsCross peakIdsMs3 = run.PeakIdentificationsCrossMs3;
            IdentificationsCross peakIdsMs2 = run.PeakIdentificationsCross;
            selectedScanNumMs2 = new ArrayList();
            selectedScanNumMs3 = new ArrayList();
            selectedPeptide3 = new ArrayList();
            int[] ms3ScanNumbers = rawFileLayer.Ms3ScanNumbers;
            ArrayList scanNumsMs3 = new ArrayList();
            // Starts the block tracker at the first MS3 precursor so the first scan does not close
            // an empty block. With no MS3 scans, -1 is used and no block is evaluated.
            int ms3PrevScanNum = ms3ScanNumbers.Length > 0 ? rawFileLayer.Ms3PrevMs2Index[0] : -1;
            HashSet<int> ms2IndexDone=new HashSet<int>();
            // Example: Ms3PrevMs2Index = [4,4,7]. At i=0 and i=1 scans are collected for precursor
            // 4. At i=2 the index changes to 7, so block 4 is evaluated and scan 2 starts block 7.
            // At i=3 the index becomes -1, which evaluates block 7 before the loop breaks.
            for (int i = 0; i <= ms3ScanNumbers.Length; i++)
            {
                // more than one Ms3 spectrum with same precursor -> handle them in block
                int ms3PrevIndex = i < ms3ScanNumbers.Length ? rawFileLayer.Ms3PrevMs2Index[i] : -1;
                // A block of MS3 scans ends when the MS2 precursor index changes; the collected
                // block is then evaluated against its parent MS2 scan before the current scan
                // starts a new block. The ms2IndexDone check means a precursor index seen again
                // later is never evaluated a second time. The final block is evaluated in one extra
                // pass after the last scan.
                if (ms3PrevScanNum != ms3PrevIndex && !ms2IndexDone.Contains(ms3PrevIndex) )
                {
                    // ms3PrevScanNum holds the MS2 index of the block being closed, and it is
                    // converted to that MS2 scan's number here.
                    int ms2ScanNum = rawFileLayer.GetScanNumberFromMs2Index(ms3PrevScanNum);
                    bool hasMs2Id;
                    // The MS2 identification is looked up first among multiplet identifications,
                    // then among peak identifications.
                    IdentificationsCross ids = GetIdent(multiIdsMs2, peakIdsMs2, ms2ScanNum, out hasMs2Id);
                    if (scanNumsMs3.Count > 0)
                    {
                        int selectedScanNumMs3InBlockOfMs3 = 0;
                        double bestScore = double.MinValue;
                        List<AndromedaPeptide> valsForLinkPattern = new List<AndromedaPeptide>();
                        // select all basePeptides:
                        foreach (int scanNumMs3 in scanNumsMs3)
                        {
                            // MS3 scans without any identification are skipped.
                            IdentificationsCross ids3 = GetValue(scanNumMs3, multiIdsMs3, peakIdsMs3);
                            if (ids3 == null)
                            {
                                continue;
                            }

                            int index = Array.IndexOf(ids3.ScanNumbers, scanNumMs3);
                            AndromedaPeptide best = ids3.GetBestAndromedePeptide(index);
                            // Peptides without link-pattern data are dropped. GetLinkPatternData
                            // dereferences LinkPatternData on both peptides it merges, so only
                            // peptides carrying it can be used.
                            if (best?.LinkPatternData == null)
                            {
                                continue;
                            }

                            // The strict comparison keeps the first scan among equal best scores.
                            // OrderBy below is stable, so highest is that same first entry.
                            if (best.Score > bestScore)
                            {
                                bestScore = best.Score;
                                selectedScanNumMs3InBlockOfMs3 = scanNumMs3;
                            }

                            valsForLinkPattern.Add(best);
                        }

                        List<AndromedaPeptide> valsForLinkPatternSorted =
                            valsForLinkPattern.OrderBy(x => -x.Score).ToList();
                        AndromedaPeptide highest = null;
                        AndromedaPeptide secondHighest = null;
                        HashSet<string> setOfBasePeptides = new HashSet<string>();
                        // setOfBasePeptides counts distinct Peptide1 sequences in the block.
                        // highest is the top-scoring peptide. secondHighest is reassigned for
                        // every later entry whose sequence differs from highest's, so it ends as
                        // the last such entry in the descending order.
                        foreach (AndromedaPeptide andromedaPeptide in valsForLinkPatternSorted)
                        {
                            setOfBasePeptides.Add(andromedaPeptide.Peptide1.Sequence);
                            if (highest == null)
                            {
                                highest = andromedaPeptide;
                            }
                            else if (!highest.Peptide1.Sequence.Equals(andromedaPeptide.Peptide1.Sequence))
                            {
                                secondHighest = andromedaPeptide;
                            }
                        }

                        if (hasMs2Id)
                        {
                            int index = Array.IndexOf(ids.ScanNumbers, ms2ScanNum);
                            AndromedaPeptide parentPeptide = ids.GetBestAndromedePeptide(index);
                            bool hasParentPeptideSamePeptides =
                                HasParentPeptideSamePeptides(parentPeptide, highest, secondHighest);
                            double diaScore = parentPeptide.Score;
                            // If highest is null, the lifted comparison with a null double? is
                            // false, and the branch is not taken.
                            if (diaScore > highest?.Score && hasParentPeptideSamePeptides)
                            {
                                selectedScanNumMs2.Add(ms2ScanNum);
                            }
                            else if (highest != null && highest.Score > double.MinValue && setOfBasePeptides.Count == 2 &&
                                     hasParentPeptideSamePeptides)
                            {
                                selectedScanNumMs3.Add(selectedScanNumMs3InBlockOfMs3);
                                // The merged peptide takes mass, charge, delta mass, PEP and
                                // MinCountCross from the parent MS2 identification, but its score
                                // from the best MS3 peptide.
                                double diaMass = ids.GetBestAndromedePeptide(index).Mass;
                                int diaCharge = ids.GetBestAndromedePeptide(index).Charge;
                                double diaDeltaMass = ids.GetBestAndromedePeptide(index).DeltaMass;
                                double diaPep = ids.GetBestAndromedePeptide(index).Pep;
                                int diaMinCountCross = ids.GetBestAndromedePeptide(index).MinCountCross;

                                // Each base peptide records its own MS3 score as its partial score
                                // before the two are combined.
                                highest.Peptide1.PartialScore = highest.Score;
                                if (secondHighest != null) 
                                {
                                    secondHighest.Peptide1.PartialScore = secondHighest.Score;
                                    LinkPatternData newLinkPatternData = GetLinkPatternData(highest, secondHighest);
                                   
                                    AndromedaPeptide selectedAndromedaPeptide = new AndromedaPeptide(
                                        highest?.Peptide1, diaMass, diaCharge, diaDeltaMass, diaPep,
                                        highest.Score,
                                        diaMinCountCross, secondHighest?.Peptide1, newLinkPatternData);
                                    selectedPeptide3.Add(selectedAndromedaPeptide);
                                }
                            }
                        }
                        else if (highest != null && highest.Score > double.MinValue && setOfBasePeptides.Count == 2)
                        {
                            selectedScanNumMs3.Add(selectedScanNumMs3InBlockOfMs3);
                            double diaMass = 0;
                            int diaCharge = highest.Charge;
                            double diaDeltaMass = 0;
                            double diaPep = highest.Pep;
                            int diaMinCountCross = highest.MinCountCross;

                            highest.Peptide1.PartialScore = highest.Score;
                            if (secondHighest != null)
                            {
                                secondHighest.Peptide1.PartialScore = secondHighest.Score;
                                LinkPatternData newLinkPatternData = GetLinkPatternData(highest, secondHighest);
                                   
                                AndromedaPeptide selectedAndromedaPeptide = new AndromedaPeptide(
                                    highest.Peptide1, diaMass, diaCharge, diaDeltaMass, diaPep,
                                    highest.Score,
                                    diaMinCountCross, secondHighest.Peptide1, newLinkPatternData);
                                selectedPeptide3.Add(selectedAndromedaPeptide);
                            }
                        }
                    }

                    if (hasMs2Id)
                    {
                        selectedScanNumMs2.Add(ms2ScanNum);
                    }

                    // Resets the tracker to the precursor index of the scan now starting a new
                    // block, and clears the collected scan list.
                    ms2IndexDone.Add(ms3PrevIndex);
                    ms3PrevScanNum = ms3PrevIndex;
                    scanNumsMs3 = new ArrayList();
                }

                // The extra pass at i == Length only closes the last block; there is no scan at
                // that position to collect.
                if (i == ms3ScanNumbers.Length)
                {
                    break;
                }

                int ms3ScanNum = rawFileLayer.Ms3ScanNumbers[i];
                MsmsSpectrum ms3Spectrum = run.Ms3Data.GetSpectrumFromScanNumber(ms3ScanNum);
                // Only MS3 scans whose spectrum can be loaded from the MS3 data are collected for
                // the block.
                if (ms3Spectrum != null)
                {
                    scanNumsMs3.Add(ms3ScanNum);
                }
            }
        }

        /// <summary>
        /// Prefers the multiplet set and falls back to the peak set. When neither contains the
        /// scan, it still returns the peak set with hasMs2Id false, so callers must check the flag
        /// before indexing.
        /// </summary>
        static IdentificationsCross GetIdent(IdentificationsCross multiIds, IdentificationsCross peakIds,
            int scanNumMs2, out bool hasMs2Id)
        {
            IdentificationsCross ids = multiIds;
            hasMs2Id = ids.ScanNumbers.Contains(scanNumMs2);
            if (!hasMs2Id)
            {
                ids = peakIds;
                hasMs2Id = ids.ScanNumbers.Contains(scanNumMs2);
            }

            return ids;
        }

        /// <summary>
        /// Returns the multiplet set if it holds the MS3 scan, otherwise the peak set. It returns
        /// null when neither does.
        /// </summary>
        static IdentificationsCross GetValue(int scanNumberMs3, IdentificationsCross multiIds,
            IdentificationsCross peakIds)
        {
            IdentificationsCross ids = null;
            if (multiIds.ScanNumbers.Contains(scanNumberMs3))
            {
                ids = multiIds;
            }
            else if (peakIds.ScanNumbers.Contains(scanNumberMs3))
            {
                ids = peakIds;
            }

            return ids;
        }


        /// <summary>
        /// True only when both MS3 base peptides exist and their Peptide1 sequences equal the
        /// parent's two sequences, in either order. Example: parent A–B matches highest A with
        /// second B, and also highest B with second A.
        /// </summary>
        private static bool HasParentPeptideSamePeptides(AndromedaPeptide parentPeptide, AndromedaPeptide highest,
            AndromedaPeptide secondHighest)
        {
            if (highest == null || secondHighest == null)
            {
                return false;
            }

            if (parentPeptide.Peptide1.Sequence.Equals(highest.Peptide1.Sequence) &&
                parentPeptide.Peptide2.Sequence.Equals(secondHighest.Peptide1.Sequence))
            {
                return true;
            }

            if (parentPeptide.Peptide2.Sequence.Equals(highest.Peptide1.Sequence) &&
                parentPeptide.Peptide1.Sequence.Equals(secondHighest.Peptide1.Sequence))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds inter-links by pairing every usable entry of the first peptide's list with every
        /// usable entry of the second's. Each pair keeps the part before the first ':' of each
        /// entry. Empty and "-" entries are ignored. Example: "A:1;-" and "B:2" give "A:B;".
        /// Intra-links and unsaturated links are taken from each peptide's first slot.
        /// </summary>
        private static LinkPatternData GetLinkPatternData(AndromedaPeptide andromedaPeptideWithHighestScore,
            AndromedaPeptide andromedaPeptideWithHighestScore2)
        {
            String interLinks1 = andromedaPeptideWithHighestScore.LinkPatternData.InterLinks;
            String interLinks2 = andromedaPeptideWithHighestScore2.LinkPatternData.InterLinks;
            String newInterLinks = "";
            foreach (String i1 in interLinks1.Split(';'))
            {
                if (i1.Length > 0 && !i1.Equals("-"))
                {
                    foreach (String i2 in interLinks2.Split(';'))
                    {
                        if (i2.Length > 0 && !i2.Equals("-"))
                        {
                            String newInterLink = i1.Split(':')[0] + ":" + i2.Split(':')[0];
                            newInterLinks += newInterLink + ";";
                        }
                    }
                }
            }

            LinkPatternData linkPatternData = new LinkPatternData(newInterLinks,
                andromedaPeptideWithHighestScore.LinkPatternData.IntraLinks1,
                andromedaPeptideWithHighestScore2.LinkPatternData.IntraLinks1,
                andromedaPeptideWithHighestScore.LinkPatternData.UnsaturatedLinks1,
                andromedaPeptideWithHighestScore2.LinkPatternData.UnsaturatedLinks1);
            return linkPatternData;
        }

        /// <summary>
        /// Merged cross-link filtering of the MS2 multiplet identifications only. It runs with mass
        /// recalibration off, the merge flag on, and the MS2 (not MS3) sets selected.
        /// </summary>
        public static void FilterIdentificationsSpCross(String mqparFile, int fileIndex)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            ProteinSet proteinSet = mqpar.GetProteinSet();
            GroupParams groupParams = mqpar.GetGroupParamsForFile(fileIndex);
            Run run = new Run(mqpar.FilePaths[fileIndex]);
            GenericRunLayer runLayer = run.GetPosLayer();
            bool massRecalibrated = false;
            bool mergeW = true;
            var compPred = mqpar.compositionPrediction == CompositionPredictionMode.Predict;
            runLayer.FilterMultiIdentificationsCross(massRecalibrated, groupParams.FilterAacounts,
                groupParams, compPred, proteinSet, mergeW, false);

            runLayer.Dispose();
        }


        /// <summary>
        /// Processes raw files in the given order. An exception from one file stops the remaining
        /// deletions.
        /// </summary>
        private static void RemoveOldFiles(IEnumerable<string> rawFiles)
        {
            foreach (string rawFile in rawFiles)
            {
                RemoveOldFiles(rawFile);
            }
        }

        /// <summary>
        /// Opens the run only to learn the positive layer's base path. It then deletes the
        /// dependent, requantification, regular, cross-link and single-peptide identification files
        /// derived from it.
        /// </summary>
        private static void RemoveOldFiles(string rawFile)
        {
            Run run = new Run(rawFile);
            RunLayer runLayer = run.GetPosLayer();
            var basePath = runLayer.BasePath;
            FileUtils.DeleteFile(basePath + MsLib.Util.Suffix.Dep(QueryType.Multiplet));
            FileUtils.DeleteFile(basePath + MsLib.Util.Suffix.Dep(QueryType.Isotope));
            FileUtils.DeleteFile(basePath + MsLib.Util.Suffix.requant);
            FileUtils.DeleteFile(basePath + MsLib.Util.Suffix.Iden(QueryType.Multiplet));
            FileUtils.DeleteFile(basePath + MsLib.Util.Suffix.Iden(QueryType.Isotope));
            FileUtils.DeleteFile(basePath + MsLib.Util.Suffix.Iden(QueryType.Peak));
            FileUtils.DeleteFile(basePath + MsLib.Util.Suffix.IdenCross(QueryType.Multiplet));
            FileUtils.DeleteFile(basePath + MsLib.Util.Suffix.IdenCross(QueryType.Isotope));
            FileUtils.DeleteFile(basePath + MsLib.Util.Suffix.IdenCross(QueryType.Peak));
            FileUtils.DeleteFile(basePath + MsLib.Util.Suffix.idenSp);
            FileUtils.DeleteFile(basePath + MsLib.Util.Suffix.idenSpCross);
            runLayer.Dispose();
        }

        /// <summary>
        /// Validates one raw file by task index: path length, readability, and agreement between
        /// the file format and the configured run type.
        /// </summary>
        public static void TestFile(int taskIndex, string mqparFile)
        {
            Thread.Sleep(500);
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            var rawFile = mqpar.FilePaths[taskIndex];
            // This limit applies to the raw file path itself. ConfigureCombinedData applies the
            // same 250-character limit to the derived base path.
            if (rawFile.Length > 250)
            {
                throw new Exception(
                    "Your fully qualified path of raw file is too long. Please shorten the file or directory name.");
            }

            // In debug builds the original exception propagates unchanged. Otherwise it is
            // rewrapped with the file name and the inner exception is kept.
            if (Utils.BuildType.debug)
            {
                TestFile1(rawFile);
            }
            else
            {
                try
                {
                    TestFile1(rawFile);
                }
                catch (Exception e)
                {
                    string msg = "The file '" + rawFile +
                                 "' appears to be corrupt. Try to open it with vendor software. Error message: " +
                                 e.Message;
                    throw new Exception(msg, e);
                }
            }

            GroupParams groupParams = mqpar.GetGroupParamsForFile(taskIndex);
            if (!groupParams.lcmsRunType.IsTims)
            {
                var run = new Run(rawFile);
                RawFile raw = run.RawFile;
                // Takes the runtime type name after its last dot. Example: "X.Y.BrukerTdfRawFile"
                // becomes "BrukerTdfRawFile". A file of that type configured with a non-TIMS run
                // type is rejected.
                string tName = raw.GetType().ToString();
                tName = tName.Substring(tName.LastIndexOf('.') + 1);
                if (tName.Equals("BrukerTdfRawFile"))
                {
                    throw new Exception("Group-specific parameters -> Type has not been set correctly.");
                }
            }
        }

        /// <summary>
        /// Checks every file in the regular, first-search and proteogenomics FASTA lists. It throws
        /// at the first missing file, empty parse rule, empty or unparsable file, or header whose
        /// identifier is empty or contains a semicolon.
        /// </summary>
        public static void TestFastaFile(string mqparFile)
        {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            List<FastaFileInfo[]> fastaFileInfos = new List<FastaFileInfo[]>();
            fastaFileInfos.Add(mqpar.fastaFiles);
            fastaFileInfos.Add(mqpar.FastaFilesFirstSearch);
            fastaFileInfos.Add(mqpar.fastaFilesProteogenomics);

            foreach (var fastaFileInfo in fastaFileInfos)
            {
                foreach (var fastaFile in fastaFileInfo)
                {
                    if (!File.Exists(fastaFile.fastaFilePath))
                    {
                        throw new Exception("Fasta file " + fastaFile.fastaFilePath + " doesn't exist");
                    }

                    if (string.IsNullOrEmpty(fastaFile.identifierParseRule))
                    {
                        throw new Exception(fastaFile.fastaFilePath +
                                            ": identifier parse rule should not be empty");
                    }

                    // The identifier is capture group 1 of this rule. If the regex does not match,
                    // that group's value is an empty string, which counts as a bad header.
                    Regex identifierRegex = new Regex(fastaFile.identifierParseRule);

                    bool isBadHeader = false;
                    bool containsSemicolon = false;
                    string header = null;
                    FastaParser fastaParser = new FastaParser(fastaFile.fastaFilePath,
                        delegate(string h, string _)
                        {
                            // The callback stores the latest header and its check results. The
                            // tests after Parse therefore report on the last header the callback
                            // saw, and a null header means it never ran.
                            header = ">" + h;
                            string identifier = identifierRegex.Match(header).Groups[1].ToString();
                            isBadHeader = string.IsNullOrEmpty(identifier);
                            containsSemicolon = identifier.Contains(";");
                            return isBadHeader || containsSemicolon;
                        });
                    fastaParser.Parse();

                    if (header == null)
                    {
                        throw new Exception(fastaFile.fastaFilePath +
                                            " is empty or wrongly formatted fasta file");
                    }

                    if (isBadHeader)
                    {
                        throw new Exception(fastaFile.fastaFilePath + ": the header \"" + header +
                                            "\" doesn't contain specified regular expression \"" +
                                            fastaFile.identifierParseRule + "\"");
                    }

                    if (containsSemicolon)
                    {
                        throw new Exception(fastaFile.fastaFilePath + ": the header \"" + header +
                                            "\" and the specified regular expression for \"" +
                                            fastaFile.identifierParseRule +
                                            "\" leads to an identifier containing a semicolon.");
                    }
                }
            }
        }


        /// <summary>
        /// Opening the raw file and its positive layer 0 serves only as a readability probe. Any
        /// failure surfaces as an exception to TestFile, which handles it.
        /// </summary>
        private static void TestFile1(string rawFilePath)
        {
            RawFile rawFile = RawFileUtil.CreateRawFile(rawFilePath);
            RawFileLayer rawFileLayer = rawFile.GetPosLayer(0);
            rawFileLayer.Dispose();
        }
    }
}
