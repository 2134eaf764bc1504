/*
 * Runs the protein assembly stage as a set of static steps that share state only through files in
 * the combined folder. PrepareProteinAssembly builds temporary protein groups from the per-run
 * protein-to-peptide tables. It then cuts the derived peptides into numbered split files and
 * writes the group file. ProcessPeptidesX and ProcessUPeptidesX let parallel jobs turn each split
 * into a per-split peptide list, by scoring search-engine hits and matching mass lists across
 * runs. FinishProteinAssembly waits for those lists, merges them, completes grouping and FDR
 * filtering, and writes the surviving sequences that UpdateIdentifications later uses to prune
 * each run. The remaining methods read the parameter file and pass its settings to the LFQ, top-N
 * and iBAQ quantification routines.
 */
using BaseLibS.Ms;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Ms.Decoy;
using BaseLibS.Ms.Search;
using BaseLibS.Mol;
using BaseLibS.Parse;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Search;
using MsLib.Data.Peptide;
using MsLib.Predict.Rank;
using MsLib.Search;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MsLib.Util;
using Path = System.IO.Path;
using Utils.Num;
using MsLib.Data.Protein;
using MsLib.Data.Evidence;

namespace DorleRaLibS.Domains.Peptides.ProteinTasks
{
    /// <summary>
    /// Holds no instance state. Every public step reads the parameter file itself, so each step can
    /// be invoked on its own, given only folder paths, a parameter file path and job indices.
    /// </summary>
    public static class ProteinAssembly
    {
        /// <summary>
        /// Chunk size passed to NumUtil.Cut when the assembled peptides are divided into split
        /// files. The resulting split count is written to nsplits and sets how much work the
        /// ProcessPeptides jobs have.
        /// </summary>
        internal const int nPeptideSplit = 4000;
        /// <summary>
        /// Value used as N by QuantifyTopN.
        /// </summary>
        public const int topNValue = 3;

        /// <summary>
        /// Reduces one run's stored identifications to those whose first peptide sequence appears
        /// in pepSeqs. FinishProteinAssembly writes pepSeqs at its end, so this step depends on
        /// that step having completed. The index argument selects both the raw file path and its
        /// group parameters.
        /// </summary>
        public static void UpdateIdentifications(string combinedFolder, string mqparFile, int index)
        {
            var mqpar = DorleRaParams.Read(mqparFile);

            string pep = combinedFolder;
            // The sequences are loaded into a HashSet, so each identification lookup in the
            // filters is a constant-time membership test rather than a scan.
            BinaryReader reader = FileUtils.GetBinaryReader(pep + Path.DirectorySeparatorChar + "pepSeqs");
            string[] filteredSequences = FileUtils.ReadStringArray(reader);
            reader.Close();
            HashSet<string> sequences = new HashSet<string>(filteredSequences);

            string name = mqpar.FilePaths[index];

            Run run = new Run(name);
            RunLayer pos = run.GetPosLayer();

            // The multi, isotope and peak identifications of the positive layer are each filtered
            // and written back through the same routine.
            FilterBySequenceNormal(pos.MultiIdentifications, sequences);
            FilterBySequenceNormal(pos.IsotopeIdentifications, sequences);
            FilterBySequenceNormal(pos.PeakIdentifications, sequences);
            GroupParams groupParams = mqpar.GetGroupParamsForFile(index);
            // Second-peptide identifications are filtered only when that option is on and the run
            // type is neither timsDda nor DIA. For any other case that collection is left as it
            // was.
            if (mqpar.secondPeptide) {
                if (!Equals(groupParams.lcmsRunType, Data.RunTypes.LcmsRunTypes.timsDda) && !groupParams.lcmsRunType.IsDia) {
                    FilterBySequenceSp(pos.MultiIdentificationsSp, sequences);
                }
            }

            // The layer is disposed only after all filters have written their results.
            pos.Dispose();
        }

        /// <summary>
        /// Creates the files that the per-split jobs consume. Protein and peptide lists are
        /// collected from all runs and clustered into temporary protein groups. The peptides
        /// derived from these groups are written in chunks to peptideSplit_0, peptideSplit_1 and so
        /// on, with the chunk count stored in nsplits. The groups themselves are written to tpg.
        /// </summary>
        public static void PrepareProteinAssembly(string combinedFolder, string mqparFile, int nthreads)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            CombinedData cdata = new CombinedData(combinedFolder);
            PeptideListController peptideListController = new PeptideListController(mqpar.GetSearchFolder());
            ProteinSet proteinSet = peptideListController.GetProteinSet(
                mqpar.fastaFiles, mqpar.fastaFilesProteogenomics, mqpar.GetDecoyStrategy(), mqpar.includeContaminants, mqpar.disableMd5);

            string[][] proteinNames;
            string[][] peptideSequences;
            byte[][] isMutated;
            // Three parallel arrays come back, and entry i of each one describes the same protein
            // cluster, so they are zipped index by index below.
            CreateProteinAndPeptideList(out proteinNames, out peptideSequences, out isMutated, proteinSet, mqpar);

            TmpProteinGroup[] tmpProteinGroups = new TmpProteinGroup[proteinNames.Length];
            for (int i = 0; i < tmpProteinGroups.Length; i++) {
                tmpProteinGroups[i] = new TmpProteinGroup(proteinNames[i], peptideSequences[i], isMutated[i]);
            }
            
            if (mqpar.variationMode == VariationMode.codons) //Set TmpProteinGroup.MutationNames again to also contain calculated sites
            {
                SetVariationNames(tmpProteinGroups, proteinSet, mqpar, nthreads);
            }

            // Whether enzymes are treated independently, together with the enzyme set of the
            // combined data, decides how peptides are derived from the groups.
            var nfpgSequences = ProtAssembly.CreatePeptides(tmpProteinGroups, mqpar.independentEnzymes, cdata.AllEnzymes);
            IdentifiedPeptide[][] splits = NumUtil.Cut(nfpgSequences, nPeptideSplit);

            // The count file is written before the splits. Each split file starts with its own
            // length, followed by its peptides serialized in order.
            BinaryWriter nsplitsWriter = FileUtils.GetBinaryWriter(combinedFolder + Path.DirectorySeparatorChar + "nsplits");
            nsplitsWriter.Write(splits.Length);
            nsplitsWriter.Close();
            for (int i = 0; i < splits.Length; i++) {
                BinaryWriter peptideSplitWriter = FileUtils.GetBinaryWriter(combinedFolder + Path.DirectorySeparatorChar + "peptideSplit_" + i);
                peptideSplitWriter.Write(splits[i].Length);
                for (int j = 0; j < splits[i].Length; j++) {
                    splits[i][j].Write(peptideSplitWriter);
                }

                peptideSplitWriter.Close();
            }

            // The group file holds the group count followed by each serialized group, in the same
            // order as the arrays above.
            string tmpProteinGroupsFile = combinedFolder + Path.DirectorySeparatorChar + "tpg";
            var tpgWriter = FileUtils.GetBinaryWriter(tmpProteinGroupsFile);
            tpgWriter.Write(tmpProteinGroups.Length);
            foreach (TmpProteinGroup tpg in tmpProteinGroups) {
                tpg.Write(tpgWriter);
            }

            tpgWriter.Close();

            // Unidentified features are written only when both match-between-runs and matching of
            // unidentified features are on. Otherwise neither nsplitsU nor any upeptideSplit file
            // is created here.
            if (mqpar.matchBetweenRuns && mqpar.matchUnidentifiedFeatures) {
                UnidentifiedPeptide[] unidentifiedPeptides = CreateUnidentifiedPeptides(cdata);
                // The chunk size DorleRaConstants.nPeptideSplitU is also used by
                // ProcessUnidentifiedPeptides to turn a split index into the global index of its
                // first peptide.
                UnidentifiedPeptide[][] uSplits = NumUtil.Cut(unidentifiedPeptides, DorleRaConstants.nPeptideSplitU);
                BinaryWriter nsplitsUWriter = FileUtils.GetBinaryWriter(combinedFolder + Path.DirectorySeparatorChar + "nsplitsU");
                nsplitsUWriter.Write(uSplits.Length);
                nsplitsUWriter.Close();
                for (int i = 0; i < uSplits.Length; i++) {
                    BinaryWriter peptideSplitWriter = FileUtils.GetBinaryWriter(combinedFolder + Path.DirectorySeparatorChar + "upeptideSplit_" + i);
                    peptideSplitWriter.Write(uSplits[i].Length);
                    for (int j = 0; j < uSplits[i].Length; j++) {
                        uSplits[i][j].Write(peptideSplitWriter);
                    }

                    peptideSplitWriter.Close();
                }
            }
        }

        /// <summary>
        /// Rebuilds MutationNames for every peptide slot of every group from digests of the member
        /// proteins. For a slot whose Mutated byte is positive, names are gathered from each member
        /// protein whose digest contains that sequence. Each name string is split on ';', empty
        /// parts are dropped and duplicates merged, and the result is rejoined with ';'. Slots
        /// whose Mutated byte is zero are reset from an empty set of names.
        /// </summary>
        private static void SetVariationNames(IList<TmpProteinGroup> tmpProteinGroups, ProteinSet proteinSet, DorleRaParams mqpar, int nthreads)
        {
            // Per-protein digests are computed once, in parallel, before the loop, because one
            // protein can contribute to many slots and groups.
            Dictionary<string, ProtInfo> infos = GetInfo(tmpProteinGroups, proteinSet, mqpar, nthreads);

            foreach (var pg in tmpProteinGroups) {
                for (int i = 0; i < pg.Mutated.Length; i++) {
                    // A fresh set for each slot keeps the names of different peptides apart.
                    HashSet<string> uniqueMutatedNames = new HashSet<string>();
                    if (pg.Mutated[i] > 0) {
                        foreach (string proteinId in pg.ProteinIds) {
                            ProtInfo info = infos[proteinId];
                            if (info.AllPeptides.ContainsKey(pg.PeptideSequences[i])) {
                                string[] names = info.AllPeptides[pg.PeptideSequences[i]];
                                if (names != null && names.Length > 0) {
                                    foreach (string name in names) {
                                        if (!string.IsNullOrEmpty(name)) {
                                            // One entry may already hold several names joined by
                                            // ';'. For example, the entries "A;B" and "B" give the
                                            // set {A, B}, which is stored with both names joined
                                            // in set order.
                                            var names2 = name.Split(';');
                                            foreach (string name2 in names2) {
                                                if (!string.IsNullOrEmpty(name2)) {
                                                    uniqueMutatedNames.Add(name2);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    pg.MutationNames[i] = StringUtils.Concat(";", uniqueMutatedNames);
                }
            }
        }

        /// <summary>
        /// Merges all per-split peptide lists, completes protein grouping, applies FDRs and records
        /// which evidence rows belong to each run. It polls for every split output, so it blocks
        /// until the peptide jobs have written all of them.
        /// </summary>
        public static void FinishProteinAssembly(string combinedFolder, string mqparFile, int nthreads)
        {
            Thread.Sleep(1000);

            var mqpar = DorleRaParams.Read(mqparFile);
            UnidentifiedPeptideList unidentifiedPeptideList = null;
            // Unidentified peptides are assembled first and their IO is closed at once. The list
            // object itself stays in use through FinishAssembly and is disposed only after the
            // sites are determined.
            if (mqpar.matchBetweenRuns && mqpar.matchUnidentifiedFeatures) {
                unidentifiedPeptideList = AssembleUnidentifiedPeptideList(combinedFolder);
                unidentifiedPeptideList.FillingFinished();
                unidentifiedPeptideList.CloseIo();
            }

            IdentifiedPeptideList identifiedPeptideList = AssemblePeptideList(combinedFolder);
            identifiedPeptideList.FillingFinished();

            TmpProteinGroup[] tmpProteinGroups = ProtAssembly.ReadTmpProteinGroups(combinedFolder);

            CombinedData cdata = new CombinedData(combinedFolder);

            // Custom protein quantification applies when DIA data is present but no FASTA files
            // are given. In that case no digest-based ProtInfo1 is built, and the ProtInfo3
            // entries are created from protein ids alone.
            bool isCustomProteinQuant = mqpar.HasDia && mqpar.fastaFiles.Length == 0;
            PeptideListController peptideListController = new PeptideListController(mqpar.GetSearchFolder());
            ProteinSet proteinSet = peptideListController.GetProteinSet(
                mqpar.fastaFiles, mqpar.fastaFilesProteogenomics, mqpar.GetDecoyStrategy(), mqpar.includeContaminants, mqpar.disableMd5);

            // Group parameters reach GetInfo2 through a delegate, so it can look up the enzyme
            // mode, missed cleavages and enzymes of group n whenever it needs them.
            ProtInfo1 proteinInfos = isCustomProteinQuant ? null : ProtAssembly.GetInfo2(tmpProteinGroups, proteinSet,
                n => (mqpar.groups[n].enzymeMode, mqpar.groups[n].maxMissedCleavages, mqpar.groups[n].enzymes), mqpar.groups.Length,
                combinedFolder, mqpar.independentEnzymes, mqpar.variationMode, mqpar.variationParseRule, mqpar.maxPeptideLengthForUnspecificSearch,
                mqpar.GetDecoyStrategy(), mqpar.minPepLen);
            Dictionary<string, ProtInfo3> proteinInfos3 = isCustomProteinQuant
                ? GetInfo3NoFasta(tmpProteinGroups, nthreads)
                : ProtAssembly.GetInfo3(tmpProteinGroups, proteinSet, nthreads, mqpar.HasDia);

            // The same DIA-without-FASTA condition is passed again as a flag. CreateMap supplies
            // the protein-to-peptide table from the custom quantification file, and this table is
            // empty when that feature is off.
            ProtAssembly.FinishAssembly(identifiedPeptideList, unidentifiedPeptideList,
                tmpProteinGroups, combinedFolder, cdata, nthreads, proteinInfos, proteinInfos3,
                mqpar.minPeptides, mqpar.minRazorPeptides, mqpar.minUniquePeptides, mqpar.HasDia && mqpar.fastaFiles.Length == 0,
                CreateMap(mqpar));
            // The identified peptide list is closed only after FinishAssembly has consumed it.
            identifiedPeptideList.CloseIo();
            ProtAssembly.DetermineSites(cdata, i => mqpar.GetFileIndices(i), proteinSet, mqpar.HasDia, mqpar.HasExperiments, mqpar.AllExperimentValues);
            // The results of assembly and site determination are written, and the peptide IO is
            // closed, before the combined data object is replaced below.
            cdata.Write();
            unidentifiedPeptideList?.Dispose();
            cdata.Peptides.CloseIo();


            cdata = new CombinedData(combinedFolder); //here we open the files for results
            ProtAssembly.ApplyFdrs(cdata, i => mqpar.GetFileIndices(i), proteinInfos, proteinInfos3, mqpar.HasExperiments, mqpar.AllExperimentValues, mqpar.razorProteinFdr,
                mqpar.proteinFdr, mqpar.siteFdr);
            cdata.Write();

            // The sequences that remain after FDR filtering are written to pepSeqs, which is the
            // input UpdateIdentifications filters against.
            string[] pepseqs = ProtAssembly.GetAllPepSeqs(cdata);
            BinaryWriter writer = FileUtils.GetBinaryWriter(combinedFolder + Path.DirectorySeparatorChar + "pepSeqs");
            FileUtils.Write(pepseqs, writer);
            writer.Close();

            // Evidence indices are bucketed by raw file. Each RawFileIndex must lie in
            // 0..FileCount-1 for the bucket lookup to succeed.
            List<int>[] evidenceIndicesForFiles = new List<int>[mqpar.FileCount];
            for (int i = 0; i < evidenceIndicesForFiles.Length; i++) {
                evidenceIndicesForFiles[i] = new List<int>();
            }

            // Because i increases, each bucket receives its indices in ascending order.
            for (int i = 0; i < cdata.EvidenceCount; i++) {
                var evidence = cdata.GetEvidenceAt(i);
                evidenceIndicesForFiles[evidence.RawFileIndex].Add(i);
            }

            for (int i = 0; i < mqpar.FileCount; i++) {
                string name = mqpar.FilePaths[i];
                GroupParams groupParams = mqpar.GetGroupParamsForFile(i);
                GenericRun run = RunUtil.CreateRun(groupParams.lcmsRunType, name);
                GenericRunLayer pos = run.GetPosLayerGeneric();
                evidenceIndicesForFiles[i].Sort();
                pos.GenericPeakListLayer.EvidenceIndices = evidenceIndicesForFiles[i].ToArray();
            }
        }

        /// <summary>
        /// Keeps an identification only when Peptide1 of its first candidate peptide has a sequence
        /// in the set. The kept indices are then extracted in ascending order and the collection is
        /// written back. An empty sequence set keeps no entries.
        /// </summary>
        public static void FilterBySequenceNormal(Identifications identifications, ICollection<string> sequences)
        {
            int n = identifications.Count;
            List<int> filteredIndices = new List<int>();
            for (int i = 0; i < n; i++) {
                AndromedaPeptide peptide = identifications.GetPeptidesAt(i)[0];
                if (sequences.Contains(peptide.Peptide1.Sequence)) {
                    filteredIndices.Add(i);
                }
            }

            identifications.Extract(filteredIndices.ToArray());
            identifications.Write();
        }

        /// <summary>
        /// Applies the same sequence filter to the second-peptide identification type, which is a
        /// different collection class.
        /// </summary>
        private static void FilterBySequenceSp(IdentificationsSp identifications, ICollection<string> sequences)
        {
            int n = identifications.Count;
            List<int> filteredIndices = new List<int>();
            for (int i = 0; i < n; i++) {
                AndromedaPeptide peptide = identifications.GetPeptidesAt(i)[0];
                if (sequences.Contains(peptide.Peptide1.Sequence)) {
                    filteredIndices.Add(i);
                }
            }

            identifications.Extract(filteredIndices.ToArray());
            identifications.Write();
        }

        /// <summary>
        /// Runs as job jobIndex of as many jobs as there are raw files, and handles splits
        /// jobIndex, jobIndex+njobs and so on. For example, with 3 files and 7 splits, job 0 takes
        /// splits 0, 3 and 6, job 1 takes 1 and 4, and job 2 takes 2 and 5.
        /// </summary>
        public static void ProcessPeptidesX(string combinedFolder, string mqparFile, int jobIndex)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            int nfiles = ProtAssembly.ReadNfiles(combinedFolder);
            int njobs = mqpar.FilePaths.Length;
            // One score cache is created per call and shared by every split this job processes.
            IDictionary<string, ICachedAndromedaScore> cachedAndromedaScorePositioningCache = new ConcurrentDictionary<string, ICachedAndromedaScore>();
            for (int i = jobIndex; i < nfiles; i += njobs) {
                ProcessPeptides(combinedFolder, mqpar, i, cachedAndromedaScorePositioningCache);
            }
        }

        /// <summary>
        /// Uses the same job striding for the unidentified-peptide splits. It does nothing for DIA
        /// data, or unless both match-between-runs and matching of unidentified features are on.
        /// </summary>
        public static void ProcessUPeptidesX(string combinedFolder, string mqparFile, int jobIndex)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            if (mqpar.HasDia) {
                return;
            }

            if (!(mqpar.matchBetweenRuns && mqpar.matchUnidentifiedFeatures)) {
                return;
            }

            int nfiles = ProtAssembly.ReadNfilesU(combinedFolder);
            int njobs = mqpar.FilePaths.Length;
            for (int i = jobIndex; i < nfiles; i += njobs) {
                ProcessUnidentifiedPeptides(combinedFolder, mqpar, i);
            }
        }

        /// <summary>
        /// Creates one unidentified peptide for each entry of matchesFilePosU. Mass lists are read
        /// sequentially from the start of the unidentified mass list file, and each peptide gets
        /// its position as its index. An empty array is returned when either file is missing.
        /// </summary>
        private static UnidentifiedPeptide[] CreateUnidentifiedPeptides(IProteinQuantData cdata)
        {
            string tmpMassListsUnidentifiedFile = Path.Combine(cdata.Folder, Suffix.tmpMassLists + "_unidentified");
            string matchesFilePosUFile = cdata.Folder + Path.DirectorySeparatorChar + "matchesFilePosU";
            if (!File.Exists(tmpMassListsUnidentifiedFile) || !File.Exists(matchesFilePosUFile)) {
                return new UnidentifiedPeptide[0];
            }

            BinaryReader reader = FileUtils.GetBinaryReader(matchesFilePosUFile);
            long[] matchesFilePos = FileUtils.ReadInt64Array(reader);
            reader.Close();
            var unidentifiedPeptides = new UnidentifiedPeptide[matchesFilePos.Length];
            BinaryReader reader2 = FileUtils.GetBinaryReader(tmpMassListsUnidentifiedFile);
            for (int i = 0; i < unidentifiedPeptides.Length; i++) {
                MassList ml = new MassList(reader2);
                unidentifiedPeptides[i] = new UnidentifiedPeptide(ml, i);
            }

            return unidentifiedPeptides;
        }

        /// <summary>
        /// Concatenates the per-split lists identifiedPeptides_i, in split order, into one list and
        /// deletes each split after copying it. It polls once per second until a split appears, so
        /// it waits indefinitely if a split is never written.
        /// </summary>
        private static IdentifiedPeptideList AssemblePeptideList(string combinedFolder)
        {
            IdentifiedPeptideList identifiedPeptideList = new IdentifiedPeptideList(combinedFolder + Path.DirectorySeparatorChar + "identifiedPeptides");
            int nfiles = ProtAssembly.ReadNfiles(combinedFolder);
            for (int i = 0; i < nfiles; i++) {
                string name = combinedFolder + Path.DirectorySeparatorChar + "identifiedPeptides_" + i;

                // Both the split file and its .Data companion must exist before the split is
                // opened.
                while (!File.Exists(name) || !File.Exists(name + ".Data")) {
                    Thread.Sleep(1000);
                }

                BinaryReader reader2 = FileUtils.GetBinaryReader(name);
                IdentifiedPeptideList idp = new IdentifiedPeptideList(reader2, name);
                reader2.Close();

                for (int j = 0; j < idp.Count; j++) {
                    identifiedPeptideList.Add(idp.Get(j));
                }

                idp.Delete();
            }

            return identifiedPeptideList;
        }

        /// <summary>
        /// Performs the same merge for the unidentifiedPeptides_i splits, whose companion file ends
        /// in .DataU.
        /// </summary>
        private static UnidentifiedPeptideList AssembleUnidentifiedPeptideList(string combinedFolder)
        {
            UnidentifiedPeptideList unidentifiedPeptideList = new UnidentifiedPeptideList(combinedFolder + Path.DirectorySeparatorChar + "unidentifiedPeptides");
            int nfiles = ProtAssembly.ReadNfilesU(combinedFolder);
            for (int i = 0; i < nfiles; i++) {
                string name = combinedFolder + Path.DirectorySeparatorChar + "unidentifiedPeptides_" + i;

                while (!File.Exists(name) || !File.Exists(name + ".DataU")) {
                    Thread.Sleep(1000);
                }

                BinaryReader reader2 = FileUtils.GetBinaryReader(name);
                UnidentifiedPeptideList idp = new UnidentifiedPeptideList(reader2, name);
                reader2.Close();

                for (int j = 0; j < idp.Count; j++) {
                    unidentifiedPeptideList.Add(idp.Get(j));
                }

                idp.Delete();
            }

            return unidentifiedPeptideList;
        }

        /// <summary>
        /// Builds the list unidentifiedPeptides_fileIndex for one unidentified split. It reads the
        /// split's peptides, matches them against the mass lists at the recorded offsets in every
        /// run, then adds and disposes each peptide and writes the list. An index at or past the
        /// split count returns without producing any output.
        /// </summary>
        private static void ProcessUnidentifiedPeptides(string combinedFolder, DorleRaParams mqpar, int fileIndex)
        {
            int nfiles = ProtAssembly.ReadNfilesU(combinedFolder);
            if (fileIndex >= nfiles) {
                return;
            }

            string tmpFileName = Path.Combine(combinedFolder, Suffix.tmpMassLists + "_unidentified");

            string filePathFileName = combinedFolder + Path.DirectorySeparatorChar + "matchesFilePosU";
            BinaryReader reader = FileUtils.GetBinaryReader(filePathFileName);
            long[] matchesFilePos = FileUtils.ReadInt64Array(reader);
            reader.Close();

            var peptides = new UnidentifiedPeptideList(combinedFolder + Path.DirectorySeparatorChar + "unidentifiedPeptides_" + fileIndex);
            var pepsArr = ProtAssembly.ReadPeptidesU(combinedFolder, fileIndex);

            if (matchesFilePos != null) {
                // The split's global start index is fileIndex multiplied by the split size. For
                // example, if the size were 1000, split 2 would start at peptide 2000.
                ProcessMatches(pepsArr, matchesFilePos, tmpFileName, mqpar, fileIndex * DorleRaConstants.nPeptideSplitU);
            }

            foreach (UnidentifiedPeptide peptide in pepsArr) {
                peptides.Add(peptide);
                peptide.Dispose();
            }

            // The array slots are cleared after disposal, so the array no longer references the
            // peptides before the list is written.
            for (int i = 0; i < pepsArr.Length; i++) {
                pepsArr[i] = null;
            }

            peptides.Write();
            peptides.FillingFinished();
        }

        /// <summary>
        /// Builds the list identifiedPeptides_fileIndex for one peptide split. It reads the groups
        /// and the split's peptides, scores search-engine evidence against every run, adds matches
        /// between runs when enabled, then writes the list and disposes the protein set.
        /// </summary>
        private static void ProcessPeptides(string combinedFolder, DorleRaParams mqpar, int fileIndex, IDictionary<string, ICachedAndromedaScore> andromedaScorePositioningCache)
        {
            int nfiles = ProtAssembly.ReadNfiles(combinedFolder);
            if (fileIndex >= nfiles) {
                return;
            }

            TmpProteinGroup[] tmpProteinGroups = ProtAssembly.ReadTmpProteinGroups(combinedFolder);
            ProteinSet proteinSet = mqpar.GetProteinSet();
            string tmpFileName = Path.Combine(combinedFolder, Suffix.tmpMassLists);
            long[] matchesFilePos = null;
            // Match offsets are read only when match-between-runs is on and there is no DIA data.
            // Otherwise matchesFilePos stays null and matching is skipped further down.
            if (mqpar.matchBetweenRuns && !mqpar.HasDia) {
                string filePathFileName = Path.Combine(combinedFolder, Suffix.matchesFilePos);
                BinaryReader reader = FileUtils.GetBinaryReader(filePathFileName);
                matchesFilePos = FileUtils.ReadInt64Array(reader);
                reader.Close();
            }

            IdentifiedPeptideList peptides = new IdentifiedPeptideList(combinedFolder + Path.DirectorySeparatorChar + "identifiedPeptides_" + fileIndex);

            // Maps each protein id to the index of its temporary group. Dictionary.Add throws on a
            // repeated key, so every protein id has to belong to exactly one group.
            Dictionary<string, int> proteinId2GroupInd = new Dictionary<string, int>();
            for (int i = 0; i < tmpProteinGroups.Length; i++) {
                foreach (string proteinId in tmpProteinGroups[i].ProteinIds) {
                    proteinId2GroupInd.Add(proteinId, i);
                }
            }

            IdentifiedPeptide[] pepsArr = ProtAssembly.ReadPeptides(combinedFolder, fileIndex);
            ProcessSearchEnginePeptides(proteinId2GroupInd, pepsArr, proteinSet, mqpar, andromedaScorePositioningCache);

            if (matchesFilePos != null) {
                ProcessMatches(pepsArr, matchesFilePos, tmpFileName, mqpar);
            }

            foreach (IdentifiedPeptide peptide in pepsArr) {
                peptides.Add(peptide);
                peptide.Dispose();
            }

            for (int i = 0; i < pepsArr.Length; i++) {
                pepsArr[i] = null;
            }

            proteinId2GroupInd.Clear();
            peptides.Write();
            peptides.FillingFinished();

            proteinSet.Dispose();
        }

        /// <summary>
        /// Reads the custom protein quantification table into a map from protein name to its set of
        /// peptides. It returns an empty map when custom quantification is off, and throws when
        /// either column is absent. Header names are lower-cased before comparison, and when
        /// several columns match, the last one wins. Rows with a blank protein or an invalid amino
        /// acid sequence are skipped, and duplicate peptides collapse in the set.
        /// </summary>
        public static Dictionary<string, HashSet<string>> CreateMap(DorleRaParams mqpar)
        {
            var map = new Dictionary<string, HashSet<string>>();
            if (!mqpar.customProteinQuantification) {
                return map;
            }

            string file = mqpar.customProteinQuantificationFile;
            string[] names = TabSep.GetColumnNames(file, '\t');
            int proteinInd = -1, peptideInd = -1;
            for (int i = 0; i < names.Length; i++) {
                string name = names[i].ToLower();
                if (name.Equals("protein")) {
                    proteinInd = i;
                }

                if (name.Equals("peptide")) {
                    peptideInd = i;
                }
            }

            if (proteinInd == -1) {
                throw new Exception("The file " + file + " does not contain a column with the name 'Protein'");
            }

            if (peptideInd == -1) {
                throw new Exception("The file " + file + " does not contain a column with the name 'Peptide'");
            }

            // The original header text, not the lower-cased form, is passed back, so the column
            // lookup uses the names exactly as they appear in the file.
            string[][] columns = TabSep.GetColumns(new[] { names[proteinInd], names[peptideInd] }, file, 0, '\t');
            string[] proteinNames = columns[0];
            string[] peptides = columns[1];
            for (int i = 0; i < proteinNames.Length; i++) {
                string proteinName = proteinNames[i].Trim();
                if (string.IsNullOrEmpty(proteinName)) {
                    continue;
                }

                // Peptides are trimmed and upper-cased before validation, so " pepk" and "PEPK"
                // count as the same entry.
                string peptide = peptides[i].Trim().ToUpper();
                if (!AminoAcids.ValidSequence(peptide)) {
                    continue;
                }

                if (!map.ContainsKey(proteinName)) {
                    map.Add(proteinName, new HashSet<string>());
                }

                map[proteinName].Add(peptide);
            }

            return map;
        }

        /// <summary>
        /// Builds a ProtInfo for each protein id in the groups, using nthreads workers. Each thread
        /// writes only to its own dictionary. Each thread also opens its own ProteinSet from the
        /// same folder the first time it needs one, with thread 0 reusing the given set. After
        /// Start, the partial dictionaries are merged, and the first entry seen for an id is kept.
        /// </summary>
        private static Dictionary<string, ProtInfo> GetInfo(IList<TmpProteinGroup> proteinGroups, ProteinSet set, DorleRaParams mqpar, int nthreads)
        {
            var partialInfos = new Dictionary<string, ProtInfo>[nthreads];
            for (int i = 0; i < partialInfos.Length; i++) {
                partialInfos[i] = new Dictionary<string, ProtInfo>();
            }

            var sets = new ProteinSet[nthreads];
            var td = new ThreadDistributor(nthreads, proteinGroups.Count, (itask, ithread) => {
                var tpg = proteinGroups[itask];
                Dictionary<string, ProtInfo> partialInfo = partialInfos[ithread];
                if (sets[ithread] == null) {
                    sets[ithread] = ithread == 0 ? set : new ProteinSet(set.folderName);
                }

                foreach (string proteinId in tpg.ProteinIds) {
                    if (!partialInfo.ContainsKey(proteinId)) {
                        partialInfo.Add(proteinId, new ProtInfo(sets[ithread].Get(proteinId), mqpar));
                    }
                }
            });
            td.Start();

            var infos = new Dictionary<string, ProtInfo>();
            foreach (var dict in partialInfos) {
                foreach (var kvp in dict) {
                    if (!infos.ContainsKey(kvp.Key)) {
                        infos.Add(kvp.Key, kvp.Value);
                    }
                }
            }

            return infos;
        }
        /// <summary>
        /// Uses the same per-thread collect-and-merge scheme, but each entry is built from the
        /// protein id alone, with no sequence database.
        /// </summary>
        private static Dictionary<string, ProtInfo3> GetInfo3NoFasta(IList<TmpProteinGroup> proteinGroups, int nthreads)
        {
            var partialInfos = new Dictionary<string, ProtInfo3>[nthreads];
            for (int i = 0; i < partialInfos.Length; i++) {
                partialInfos[i] = new Dictionary<string, ProtInfo3>();
            }

            var td = new ThreadDistributor(nthreads, proteinGroups.Count, (itask, ithread) => {
                var tpg = proteinGroups[itask];
                Dictionary<string, ProtInfo3> partialInfo = partialInfos[ithread];
                foreach (string proteinId in tpg.ProteinIds) {
                    if (!partialInfo.ContainsKey(proteinId)) {
                        partialInfo.Add(proteinId, new ProtInfo3(proteinId));
                    }
                }
            });
            td.Start();

            var infos = new Dictionary<string, ProtInfo3>();
            foreach (var dict in partialInfos) {
                foreach (var kvp in dict) {
                    if (!infos.ContainsKey(kvp.Key)) {
                        infos.Add(kvp.Key, kvp.Value);
                    }
                }
            }

            return infos;
        }

        /// <summary>
        /// Loads the intensity prediction model once, then processes the given peptides against
        /// each raw file in turn. Each run is opened with its file's group parameters and fully
        /// disposed before the next one is opened, so only one run is held at a time.
        /// </summary>
        public static void ProcessSearchEnginePeptides(Dictionary<string, int> proteinIdToGroupIndex, IdentifiedPeptide[] peptides, ProteinSet proteinSet, DorleRaParams mqpar, IDictionary<string, ICachedAndromedaScore> andromedaScorePositioningCache)
        {
            string[] peptideSequences = ProtAssembly.AllPeptideSequences(peptides);
            var (intensityPredictionModel, intensiyPredictionModelIndices) = AndromedaAnalysis.IntensityPredictionModel(mqpar.intensityPredictionsFile, false, mqpar.intensPred, mqpar.intensPredModelReTrain);

            for (int fileInd = 0; fileInd < mqpar.FilePaths.Length; fileInd++) {
                var groupParams = mqpar.GetGroupParamsForFile(fileInd);
                GenericRun run = RunUtil.CreateRun(groupParams.lcmsRunType, mqpar.FilePaths[fileInd]);
                var pos = run.GetPosLayerGeneric();
                pos.ProcessSearchEnginePeptides(intensityPredictionModel, fileInd, proteinIdToGroupIndex, peptides, peptideSequences, proteinSet, groupParams, mqpar, intensiyPredictionModelIndices, andromedaScorePositioningCache);
                run.DeepDispose();
            }
        }


        /// <summary>
        /// Reads the matched mass lists in chunks of nMassMatches by seeking to each stored offset,
        /// then passes each chunk to the per-run matcher. The variable si is the sum of the lengths
        /// of all earlier chunks, so each chunk carries the global match index of its first entry.
        /// </summary>
        private static void ProcessMatches(UnidentifiedPeptide[] peptides, long[] matchesFilePos, string tmpFileName, DorleRaParams mqpar, int peptideSplitStartInd)
        {
            long[][] splits = NumUtil.Cut(matchesFilePos, DorleRaConstants.nMassMatches);
            BinaryReader reader = FileUtils.GetBinaryReader(tmpFileName);
            int si = 0;
            foreach (long[] split in splits) {
                MassList[] matches = new MassList[split.Length];
                for (int i = 0; i < matches.Length; i++) {
                    {
                        reader.BaseStream.Seek(split[i], SeekOrigin.Begin);
                        matches[i] = new MassList(reader);
                    }
                }

                ProcessMatches(peptides, matches, si, mqpar, peptideSplitStartInd);

                si += matches.Length;
            }

            reader.Close();
        }

        /// <summary>
        /// Performs the same chunked, offset-based reading for identified peptides. No running
        /// start index is passed in this case.
        /// </summary>
        private static void ProcessMatches(IdentifiedPeptide[] peptides, long[] matchesFilePos, string tmpFileName, DorleRaParams mqpar)
        {
            long[][] splits = NumUtil.Cut(matchesFilePos, DorleRaConstants.nMassMatches);
            BinaryReader reader = FileUtils.GetBinaryReader(tmpFileName);
            foreach (long[] split in splits) {
                MassList[] matches = new MassList[split.Length];
                for (int i = 0; i < matches.Length; i++) {
                    {
                        reader.BaseStream.Seek(split[i], SeekOrigin.Begin);
                        matches[i] = new MassList(reader);
                    }
                }

                ProcessMatches(peptides, matches, mqpar);
            }

            reader.Close();
        }

        /// <summary>
        /// For each raw file, opens the run and matches this chunk of mass lists against it. When
        /// the run type uses reporter quantification, its .repQuant results are loaded first. The
        /// run is disposed before the next file is opened.
        /// </summary>
        private static void ProcessMatches(UnidentifiedPeptide[] peptides, MassList[] matches, int startInd, DorleRaParams mqpar, int peptideSplitStartInd)
        {
            for (int i = 0; i < mqpar.FilePaths.Length; i++) {
                string filepath = mqpar.FilePaths[i];
                GroupParams groupParams = mqpar.GetGroupParamsForFile(i);
                GenericRun run = RunUtil.CreateRun(groupParams.lcmsRunType, filepath);
                var pos = run.GetPosLayerGeneric();
                ReporterQuantResult repQuantFile = null;
                if (groupParams.lcmsRunType.IsReporterQuant) {
                    repQuantFile = new ReporterQuantResult(pos.BasePath + ".repQuant");
                    repQuantFile.Read();
                }

                pos.ProcessMatchedPeptides(i, peptides, matches, startInd, mqpar.matchingTimeWindow, repQuantFile, groupParams, peptideSplitStartInd);
                run.DeepDispose();
            }
        }

        /// <summary>
        /// Identified-peptide counterpart of the matcher above. The peptide sequences are computed
        /// once per chunk and shared by all runs.
        /// </summary>
        private static void ProcessMatches(IdentifiedPeptide[] peptides, MassList[] matches, DorleRaParams mqpar)
        {
            var sequences = ProtAssembly.AllPeptideSequences(peptides);
            for (int i = 0; i < mqpar.FilePaths.Length; i++) {
                GroupParams groupParams = mqpar.GetGroupParamsForFile(i);
                string filepath = mqpar.FilePaths[i];
                GenericRun run = RunUtil.CreateRun(groupParams.lcmsRunType, filepath);
                var pos = run.GetPosLayerGeneric();
                ReporterQuantResult repQuantResult = null;
                if (groupParams.lcmsRunType.IsReporterQuant) {
                    repQuantResult = new ReporterQuantResult(pos.BasePath + ".repQuant");
                    repQuantResult.Read();
                }

                pos.ProcessMatchedPeptides(i, peptides, sequences, matches, mqpar, repQuantResult, groupParams);
                run.DeepDispose();
            }
        }

        /// <summary>
        /// Collects the protein-to-peptide table across all runs and turns it into parallel arrays
        /// of protein names, peptide sequences and mutation flags. It then clusters the proteins in
        /// those arrays. When taxonomy splitting is on, the rank parsed from taxonomyLevel is used
        /// by both steps.
        /// </summary>
        public static void CreateProteinAndPeptideList(out string[][] proteinNames, out string[][] peptideSequences, out byte[][] isMutated, ProteinSet proteinSet, DorleRaParams mqpar)
        {
            bool splitByTaxonomy = mqpar.splitProteinGroupsByTaxonomy;
            // Species is only a placeholder. It is ignored unless splitting by taxonomy is
            // switched on.
            TaxonomyRank rank = TaxonomyRank.Species; //not used when splitByTaxonomy = false
            if (splitByTaxonomy) {
                rank = TaxonomyRanks.FromString(mqpar.taxonomyLevel);
            }

            var proteinToPeptideTable = GetProtein2PeptideTable(proteinSet, mqpar);
            PepUtils.CreateProteinAndPeptideLists(proteinToPeptideTable, out proteinNames, out peptideSequences, out isMutated, splitByTaxonomy, rank, proteinSet);
            PepUtils.ClusterProteins(ref proteinNames, ref peptideSequences, ref isMutated, splitByTaxonomy, rank, proteinSet);
        }

        /// <summary>
        /// Each run adds its protein-peptide pairs to one shared table. The runs are handled one
        /// after another, and each run layer is disposed after its contribution.
        /// </summary>
        private static Dictionary<string, Dictionary<string, byte>> GetProtein2PeptideTable(ProteinSet proteinSet, DorleRaParams mqpar)
        {
            var proteinToPeptideTable = new Dictionary<string, Dictionary<string, byte>>();
            for (int i = 0; i < mqpar.FilePaths.Length; i++) {
                GroupParams groupParams = mqpar.GetGroupParamsForFile(i);
                string name = mqpar.FilePaths[i];
                GenericRun run = RunUtil.CreateRun(groupParams.lcmsRunType, name);
                var pos = run.GetPosLayerGeneric();
                pos.FillProteinToPepTable(proteinToPeptideTable, proteinSet, groupParams, mqpar);
                pos.Dispose();
            }

            return proteinToPeptideTable;
        }

        /// <summary>
        /// Digests protein p under every parameter group and maps each produced peptide to the
        /// names given by the digest callback. Specific enzyme mode uses ushort.MaxValue as the
        /// length cap, while other modes are capped at maxPeptideLengthForUnspecificSearch. Decoy
        /// peptides are first transformed by the decoy strategy, when one exists. When a sequence
        /// appears more than once, the names seen first are kept.
        /// </summary>
        internal static Dictionary<string, string[]> GetPeptideToIndex(Protein p, DorleRaParams mqpar, bool independentEnzymes, VariationMode variationMode, string variationParseRule)
        {
            DecoyStrategy decoyStrategy = mqpar.GetDecoyStrategy();
            var allPeptides = new Dictionary<string, string[]>();
            foreach (GroupParams groupParams in mqpar.groups) {
                p.Digest(groupParams.enzymeMode, mqpar.minPepLen, groupParams.enzymeMode != EnzymeMode.Specific ? mqpar.maxPeptideLengthForUnspecificSearch : ushort.MaxValue,
                    groupParams.maxMissedCleavages, Tables.ToEnzymes(groupParams.enzymes), independentEnzymes,
                    delegate (string s, bool isN, bool isC, byte miss, string[] names, string basePep)
                    {
                        if (p.Decoy && decoyStrategy != null) {
                            s = decoyStrategy
                                     .ProcessPeptide(s);
                        }

                        if (!allPeptides.ContainsKey(s)) {
                            allPeptides.Add(s, names);
                        }
                    }, variationMode, variationParseRule, true);
            }

            return allPeptides;
        }

        /// <summary>
        /// Runs the collection step for LFQ group lfqInd. With custom quantification, the combined
        /// data is wrapped so that protein groups come from CustomProteinQuantData. The
        /// multiplicity is taken from the group parameters of the first file of that LFQ group.
        /// </summary>
        public static void CollectLfq(string mqparFile, string combinedFolder, int nfiles, int lfqInd, bool isCustomQuant)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            var cdata = new CombinedData(combinedFolder);
            IProteinQuantData ret1 = isCustomQuant ? new CustomProteinQuantData(cdata) : (IProteinQuantData)cdata;
            MaxLfq.CollectImpl(ret1, nfiles, lfqInd, isCustomQuant, i => mqpar.GetFileIndicesNoPtm(i),
                mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification,
                mqpar.minRatioCount, mqpar.advancedRatios, mqpar.pvalThres,
                mqpar.GetLfqFileInds(lfqInd), mqpar.nModColumns, mqpar.restrictMods, mqpar.GetFileIndices, i => mqpar.Experiments[i],
                mqpar.LfqGroupCount,
                (int)mqpar.GetGroupParamsForFile(mqpar.GetLfqFileInds(lfqInd)[0]).Multiplicity
            );
        }

        /// <summary>
        /// Divides the protein groups among njobs jobs and quantifies this job's inclusive range
        /// for LFQ group lfqInd. A ProteinSet is loaded only in Lfq20 mode and is null otherwise.
        /// </summary>
        public static void QuantifyLfq(string mqparFile, string combinedFolder, int jobIndex, int njobs, int lfqInd, bool isCustomQuant)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            var fileInds = mqpar.GetLfqFileInds(lfqInd);
            GroupParams groupParams = mqpar.GetGroupParamsForFile(fileInds[0]);
            var cdata = new CombinedData(combinedFolder);
            IProteinQuantData ret2 = isCustomQuant ? new CustomProteinQuantData(cdata) : (IProteinQuantData)cdata;
            int nproteinGroups = ret2.ProteinGroupCount;
            ProteinSet proteinSet = null;
            if (groupParams.lfqMode == LfqMode.Lfq20) {
                proteinSet = mqpar.GetProteinSet();
            }

            var (enzymeCombinations, peptideIndicesByEnzyme) = mqpar.GetEnzymeMapping();
            // With no more groups than jobs, job k quantifies only group k, and jobs past the
            // group count do nothing.
            if (nproteinGroups <= njobs) {
                if (jobIndex < nproteinGroups) {
                    MaxLfq.QuantifyImpl(jobIndex, ret2, jobIndex, jobIndex, lfqInd, fileInds, groupParams.lfqMinRatioCount, mqpar.GetExperimentValues(fileInds),
                        mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.lfqStabilizeLargeRatios, mqpar.lfqRequireMsms,
                        i => mqpar.GetFileIndices(i), (int)groupParams.Multiplicity, mqpar.lfqTopNPeptides,
                        groupParams.HasMultipleIntensities, groupParams.lfqMode, mqpar.CombinedFolder, proteinSet,
                        enzymeCombinations, peptideIndicesByEnzyme, groupParams.diaLfqWeightedMedian);
                }
            } else {
                // Otherwise the range boundaries are rounded fractions of the group count, so the
                // ranges are contiguous and together cover every group. For example, with 10
                // groups and 3 jobs, job 0 gets 0..2 (3.33 rounds to 3, minus 1), job 1 gets 3..6
                // (6.67 rounds to 7) and job 2 gets 7..9.
                int firstProtein = (int)Math.Round((double)jobIndex / njobs * nproteinGroups);
                int lastProtein = (int)(Math.Round((jobIndex + 1.0) / njobs * nproteinGroups)) - 1;
                MaxLfq.QuantifyImpl(jobIndex, ret2, firstProtein, lastProtein, lfqInd, fileInds, groupParams.lfqMinRatioCount, mqpar.GetExperimentValues(fileInds),
                    mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.lfqStabilizeLargeRatios, mqpar.lfqRequireMsms,
                    i => mqpar.GetFileIndices(i), (int)groupParams.Multiplicity, mqpar.lfqTopNPeptides,
                    groupParams.HasMultipleIntensities, groupParams.lfqMode, mqpar.CombinedFolder, proteinSet,
                    enzymeCombinations, peptideIndicesByEnzyme, groupParams.diaLfqWeightedMedian);
            }
        }

        /// <summary>
        /// Computes the normalization coefficients for LFQ group lfqInd, using the normalization
        /// settings of the parameter group that the group's first file maps to.
        /// </summary>
        public static void CalcNormCoeffsLfq(string mqparFile, string combinedFolder, int nthreads, int lfqInd)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            var fileInds = mqpar.GetLfqFileInds(lfqInd);
            GroupParams groupParams = mqpar.groups[mqpar.ParamGroupIndices[fileInds[0]]];
            MaxLfqNorm.CalcNormCoeffs(new CombinedData(combinedFolder), combinedFolder, nthreads, lfqInd, groupParams.lfqMaxFeatures, groupParams.lfqRestrictFeatures, groupParams.lfqNormType, groupParams.lfqMinEdgesPerNode, groupParams.lfqAvEdgesPerNode,
                groupParams.fastLfq, mqpar.FileCount, mqpar.GetExperimentValues(fileInds), i => mqpar.Fractions[i], i => mqpar.Experiments[i], mqpar.GetFileIndices, mqpar.GetFileNameWithoutExtension, fileInds, groupParams.lfqNormClusterSize);
        }

        /// <summary>
        /// Runs top-N absolute quantification with N fixed at topNValue.
        /// </summary>
        public static void QuantifyTopN(string mqparFile, string combinedFolder)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            var cdata = new CombinedData(combinedFolder);
            AbsoluteQuant.QuantifyTopN(cdata, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, topNValue, mqpar.AllExperimentValues, mqpar.GetFileIndices);
        }

        /// <summary>
        /// Prepares LFQ data, passing the configured number of top peptides.
        /// </summary>
        public static void PrepareLfq(string mqparFile, string combinedFolder)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            var cdata = new CombinedData(combinedFolder);
            AbsoluteQuant.PrepareLfq(cdata, mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, mqpar.lfqTopNPeptides);
        }

        /// <summary>
        /// Prepares LFQ 2.0 data. It needs the protein set, the enzyme mapping, the variable
        /// modifications and the enzymes, and reports progress through the responder.
        /// </summary>
        public static void PrepareLfq20(string mqparFile, string combinedFolder, int nthreads, Responder responder)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            var cdata = new CombinedData(combinedFolder);
            var (enzymeCombinations, peptideIndicesByEnzyme) = mqpar.GetEnzymeMapping();
            MaxLfq20.PrepareLfq20(cdata, mqpar.GetProteinSet(), mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification, enzymeCombinations, peptideIndicesByEnzyme, mqpar.CombinedFolder, nthreads,
                mqpar.GetAllVarMods(), mqpar.GetEnzymes(), mqpar.independentEnzymes, mqpar.minPepLen, responder);
        }

        /// <summary>
        /// Computes iBAQ values from the protein sequences and enzymes, passing the ibaqLogFit
        /// setting through unchanged.
        /// </summary>
        public static void QuantifyIbaq(string mqparFile, string combinedFolder)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            var cdata = new CombinedData(combinedFolder);
            AbsoluteQuant.QuantifyIbaq(cdata, mqpar.GetProteinSet(), mqpar.quantMode, mqpar.useCounterparts, mqpar.restrictProteinQuantification,
                mqpar.AllExperimentValues, mqpar.independentEnzymes, mqpar.minPepLen, mqpar.GetFileIndicesNoPtm, mqpar.HasExperiments, mqpar.GetEnzymes(),
                mqpar.GetEnzymes, mqpar.ibaqLogFit);
        }
    }
}
