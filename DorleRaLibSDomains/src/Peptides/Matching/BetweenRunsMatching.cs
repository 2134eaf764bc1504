/*
 * Groups the multiplets of one charge from several LC-MS runs into mass lists by mass, calibrated
 * retention time and, with TIMS data, ion mobility, and then attaches to each mass list the
 * search-engine hit with the lowest Pep. The steps communicate only through files in the combined
 * folder. Match writes one mass-list file per charge. Match1 concatenates those files into one
 * combined file and a position index. FindBestSearchEngineHits1 reads the combined file split by
 * split and writes a match file per run and split. Match2 reads every run's match file, keeps the
 * best hit per mass list, and rewrites the combined file and its index.
 */
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Work;
using MsLib.Analyzer;
using MsLib.Fragment;
using MsLib.Predict.Rank;
using MsLib.Search;
using MsLib.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Utils.Num;

namespace DorleRaLibS.Domains.Peptides.Matching {
    public static class BetweenRunsMatching {
        /// <summary>
        /// Builds the mass lists for charge ch and writes them as an Int32 count followed by each
        /// list. Match1 reads the count back and then reads that many lists. Each list is disposed
        /// right after it is written.
        /// </summary>
        public static void Match(string combinedFolder, string mqparFile, int ch) {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            double matchingTimeWindow = mqpar.matchingTimeWindow;
            double matchingIonMobilityWindow = mqpar.matchingIonMobilityWindow;
            // The FDR window is never narrower than 8, in the same units as matchingTimeWindow: a
            // window of 0.7 gives 8, and a window of 10 stays 10.
            double matchingTimeWindowFdr = Math.Max(8, matchingTimeWindow);
            MassListSet massLists = GetMassLists(matchingTimeWindow, matchingTimeWindowFdr, matchingIonMobilityWindow, ch, mqpar);
            string tmpMassListsFn = Path.Combine(combinedFolder, Suffix.tmpMassLists + ch);
            BinaryWriter writer = FileUtils.GetBinaryWriter(tmpMassListsFn);
            writer.Write(massLists.Count);
            for (int i = 0; i < massLists.Count; i++) {
                massLists[i].Write(writer);
                massLists[i].Dispose();
            }
            writer.Close();
        }

        /// <summary>
        /// Picks the matchers from the TIMS flag. With fractions, the runs are split into blocks of
        /// consecutive fraction numbers and each block is matched on its own, so no mass list ever
        /// combines runs from two blocks.
        /// </summary>
        private static MassListSet GetMassLists(double matchingTimeWindow, double matchingTimeWindowFdr, double matchingIonMobilityWindow, int ch, DorleRaParams mqpar) {
            IMatcher matcher;
            // The FDR matcher always uses retention time only, even when the main matcher also
            // checks ion mobility.
            IMatcher matcherFdr = new RtOnlyMatcher(matchingTimeWindowFdr);
            IGetBest getBest;
            if (mqpar.HasTims) {
                matcher = new RtIonMobMatcher(matchingTimeWindow, matchingIonMobilityWindow);
                getBest = new RtIonMobGetBest(matchingTimeWindow, matchingIonMobilityWindow);
            }
            else {
                matcher = new RtOnlyMatcher(matchingTimeWindow);
                getBest = new RtOnlyGetBest();
            }
            string[] filePaths = mqpar.FilePaths;
            bool hasFractions = mqpar.HasFractions;
            if (!hasFractions) {
                int[] fileInds0 = ArrayUtils.ConsecutiveInts(filePaths.Length);
                return GetMassListsImpl(matcher, matcherFdr, getBest, ch, fileInds0, mqpar);
            }
            else {
                int n = filePaths.Length;
                short[] preFractions = new short[n];
                for (int i = 0; i < n; i++) {
                    preFractions[i] = mqpar.Fractions[i];
                }
                // With fractions [1,2,5,6,2] and ascending unique values [1,2,5,6], the fraction
                // blocks are {1,2} and {5,6}, so the file blocks are [0,1,4] and [2,3].
                int[][] blocks = GetBlocks(preFractions);
                if (blocks.Length == 1) {
                    // A single block uses every file. GetMassListsImpl reorders the files by
                    // fraction itself.
                    int[] fileInds0 = ArrayUtils.ConsecutiveInts(filePaths.Length);
                    return GetMassListsImpl(matcher, matcherFdr, getBest, ch, fileInds0, mqpar);
                }
                else {
                    MassListSet allMassLists = GetMassListsImpl(matcher, matcherFdr, getBest, ch, blocks[0], mqpar);
                    for (int i = 1; i < blocks.Length; i++) {
                        MassListSet massLists = GetMassListsImpl(matcher, matcherFdr, getBest, ch, blocks[i], mqpar);
                        // Lists from later blocks are only appended, never matched against earlier
                        // blocks.
                        allMassLists.AddRange(massLists);
                    }
                    return allMassLists;
                }
            }
        }

        // return blocks of slice indices
        private static int[][] GetBlocks(IList<short> slices) {
            // Maps each fraction to its block, then collects the positions of the input entries
            // per block, keeping input order inside each block.
            int nblocks;
            Dictionary<int, int> slice2Block = GetSlice2Block(slices, out nblocks);
            List<int>[] blocks = ArrayUtils.FillArray(_ => new List<int>(), nblocks);
            for (int i = 0; i < slices.Count; i++) {
                blocks[slice2Block[slices[i]]].Add(i);
            }
            return ArrayUtils.FillArray(i => blocks[i].ToArray(), nblocks);
        }

        /// <summary>
        /// Walks the unique fraction values and starts a new block whenever a value is not exactly
        /// one above the previous value. The consecutive test assumes the unique values arrive in
        /// ascending order.
        /// </summary>
        private static Dictionary<int, int> GetSlice2Block(IList<short> slices, out int nblocks) {
            short[] uniqueSlices = ArrayUtils.UniqueValues(slices);
            short prevSlice = short.MinValue;
            List<int[]> blocks = new List<int[]>();
            List<int> block = new List<int>();
            foreach (short slice in uniqueSlices) {
                // short.MinValue acts as the "no previous value" marker, so the first value always
                // opens the first block.
                if (slice == prevSlice + 1 | prevSlice == short.MinValue) {
                    block.Add(slice);
                } else {
                    blocks.Add(block.ToArray());
                    block = new List<int> { slice };
                }
                prevSlice = slice;
            }
            // Flushes the last open block. With no input values nothing is added, and nblocks
            // becomes 0.
            if (block.Count > 0) {
                blocks.Add(block.ToArray());
            }
            Dictionary<int, int> dic = new Dictionary<int, int>();
            for (int i = 0; i < blocks.Count; i++) {
                foreach (int slice in blocks[i]) {
                    // Each fraction value occurs once in uniqueSlices, so Add never sees a
                    // duplicate key.
                    dic.Add(slice, i);
                }
            }
            nblocks = blocks.Count;
            return dic;
        }

        /// <summary>
        /// Greedy agglomeration across runs. The first run (lowest fraction after sorting) seeds
        /// the lists. Each later run's multiplets are matched against the mass-sorted lists built
        /// so far, and unmatched multiplets become new lists. After each run the new lists are
        /// appended and the set is re-sorted. Finally RemoveSingletons is applied.
        /// </summary>
        private static MassListSet GetMassListsImpl(IMatcher matcher, IMatcher matcherFdr, IGetBest getBest, int ch, IList<int> fileInds, DorleRaParams mqpar) {
            bool hasTims = mqpar.HasTims;
            string[] filePaths = mqpar.FilePaths;
            short[] preFractions = null;
            bool hasFractions = mqpar.HasFractions;
            if (hasFractions) {
                preFractions = new short[fileInds.Count];
                for (int i = 0; i < fileInds.Count; i++) {
                    preFractions[i] = mqpar.Fractions[fileInds[i]];
                }
                // One permutation reorders both the fractions and the file indices, so
                // fractions[i] still belongs to fileInds[i].
                int[] permute = OrderPreFractions(preFractions);
                preFractions = ArrayUtils.SubArray(preFractions, permute);
                fileInds = ArrayUtils.SubArray(fileInds, permute);
                // When every fraction equals short.MaxValue the block counts as unfractionated:
                // fraction checks are skipped and the placeholder value is used.
                if (AllMaxVal(preFractions)) {
                    hasFractions = false;
                    preFractions = null;
                }
            }
            // Match types and run factories are collected up front for every file, but each run is
            // only created when its turn comes in the loop.
            MatchType[] matchTypes = new MatchType[fileInds.Count];
            List<RunFactoryBase> runFacts = new List<RunFactoryBase>();
            for (int i = 0; i < fileInds.Count; i++) {
                GroupParams gpar = mqpar.GetGroupParamsForFile(fileInds[i]);
                matchTypes[i] = gpar.GetMatchType();
                runFacts.Add(RunUtil.GetFactory(gpar.lcmsRunType, filePaths[fileInds[i]]));
            }
            MassListSet massLists = new MassListSet();

            //First Run specifically for the first mz pre fraction!
            GenericRun run = runFacts[0].CreateRun();
            GenericRunLayer posLayer = run.GetPosLayerGeneric();
            GenericPeakListLayerData massList = posLayer.GenericPeakListLayer;
            int mlCnt = massList.MultipletCount;
            // 32767 is short.MaxValue, the same value that AllMaxVal treats as "no fraction".
            short preFraction = 32767;
            if (preFractions != null) {
                preFraction = preFractions[0];
            }
            MatchType matchType = matchTypes[0];

            //Setting up the intial MassList for multiplets filtering only for charge
            if (matchType != MatchType.NoMatching) {
                for (int i = 0; i < mlCnt; i++) {
                    Multiplet ml = massList.GetMultiplet(i);
                    if (massList.GetMultipletCharge(i) != ch) {
                        continue;
                    }
                    (string seq, double pep) = posLayer.GetBestSequenceForMultiplet(i);
                    // MatchFrom keeps only multiplets that have a sequence, and MatchTo keeps only
                    // those without one. Any other non-NoMatching type keeps both.
                    if (matchType == MatchType.MatchFrom && seq == null) {
                        continue;
                    }
                    if (matchType == MatchType.MatchTo && seq != null) {
                        continue;
                    }
                    // A hash of 0 is what GetBest and KeepHit read as "no sequence".
                    int seqHash = seq != null ? seq.GetHashCode() : 0;
                    double invK0 = 0;
                    if (hasTims) {
                        PeakListLayerDataTims massListTims = massList as PeakListLayerDataTims;
                        // With TIMS, the peak list is read as PeakListLayerDataTims, and the value
                        // stored is the calibrated mean inverse K0 of the multiplet's isotope
                        // cluster.
                        invK0 = massListTims.GetCalibratedIonMobFromIonMob(massListTims.GetIsotopeCluster(i).K0InvMean);
                    }
                    massLists.Add(new MassList(ml.Mass, massList.GetMultipletMassError(i), massList.GetCalibratedRtFromRt(ml.RetentionTime), invK0, fileInds[0], i, seqHash, pep, preFraction, preFraction, (byte)ch));
                }
            }
            posLayer.Dispose();
            // Sort returns a new set and the matching ascending masses array. The binary-search
            // window below relies on masses being re-derived after every sort, because list
            // indices change.
            massLists = massLists.Sort(out var masses);

            //Working on the remaining PreFractions
            for (int i = 1; i < fileInds.Count; i++) {
                preFraction = 32767;
                if (preFractions != null) {
                    preFraction = preFractions[i];
                }
                matchType = matchTypes[i];
                //Runs without matching type should not be used! ANY ignored!
                if (matchType == MatchType.NoMatching) {
                    continue;
                }
                run = runFacts[i].CreateRun();
                posLayer = run.GetPosLayerGeneric();
                massList = posLayer.GenericPeakListLayer;
                mlCnt = massList.MultipletCount;
                MassListSet newMassLists = new MassListSet();
                // One flag per existing list for this run. Once a list has taken, or been chosen
                // for, a multiplet of this run, later multiplets of the same run skip it for both
                // identified and FDR matching. Indices stay valid because new lists are only
                // appended after the run is finished.
                bool[] matchedMassLists = new bool[massLists.Count];
                for (int mli = 0; mli < mlCnt; mli++) {
                    Multiplet ml = massList.GetMultiplet(mli);
                    if (massList.GetMultipletCharge(mli) != ch) {
                        continue;
                    }
                    (string seq, double pep) = posLayer.GetBestSequenceForMultiplet(mli);
                    if (matchType == MatchType.MatchFrom && seq == null) {
                        continue;
                    }
                    if (matchType == MatchType.MatchTo && seq != null) {
                        continue;
                    }
                    int seqHash = seq != null ? seq.GetHashCode() : 0;
                    double mass = ml.Mass;
                    double massErr = massList.GetMultipletMassError(mli);
                    double time = ml.RetentionTime;
                    double calibTime = massList.GetCalibratedRtFromRt(time);
                    double invK0 = 0;
                    if (hasTims) {
                        PeakListLayerDataTims mlTims = massList as PeakListLayerDataTims;
                        invK0 = mlTims.GetCalibratedIonMobFromIonMob(mlTims.GetIsotopeCluster(mli).K0InvMean);
                    }
                    // The candidate window is ±7.5 ppm of the multiplet mass. For 1000 Da it spans
                    // 999.9925 to 1000.0075. A -1 from either bound means there are no lists to
                    // test.
                    int left = ArrayUtils.CeilIndex(masses, mass - 7.5 * mass * 1e-6);
                    int right = ArrayUtils.FloorIndex(masses, mass + 7.5 * mass * 1e-6);
                    List<int> identifiedCandidates = new List<int>();
                    List<int> fdrCandidates = new List<int>();
                    //search for match in all or suitable lists
                    if (left != -1 && right != -1) {
                        for (int j = left; j <= right; j++) {
                            //no match between with a list, if a match has already been found (multiple matching to the same list will be prohibited)
                            if (matchedMassLists[j]) {
                                continue;
                            }
                            MassList comparingMassList = massLists[j];
                            //previous experiment was in the same fraction. The multiplet has to have the same fraction as well.
                            if (hasFractions && !comparingMassList.MatchesSlice(preFraction)) {
                                continue;
                            }
                            // Lists inside the main window go to identified candidates, and the
                            // continue keeps them out of the FDR set. Only lists that fail the
                            // main window but pass the wider FDR window can become FDR candidates,
                            // and both kinds still have to pass KeepHit's mass test.
                            if (matcher.IsMatch(comparingMassList, calibTime, invK0)) {
                                KeepHit(mass, massErr, comparingMassList, seqHash, j, identifiedCandidates);
                                continue;
                            }
                            if (matcherFdr.IsMatch(comparingMassList, calibTime, invK0)) {
                                KeepHit(mass, massErr, comparingMassList, seqHash, j, fdrCandidates);
                            }
                        }
                    }
                    //no suitable match has been found. Multiplets are added without being combined with an existing list.
                    if (identifiedCandidates.Count == 0) {
                        newMassLists.Add(new MassList(mass, massErr, calibTime, invK0, fileInds[i], mli, seqHash, pep, preFraction, preFraction, (byte)ch));
                        if (fdrCandidates.Count > 0) {
                            int best = GetBest(fdrCandidates, massLists, calibTime, invK0, seqHash, getBest: getBest);
                            massLists[best].AddFdr(fileInds[i], mli);
                        }
                        continue;
                    }

                    //if there we're multiple good targets for matching, select the one with the best matching time and the lowest massDelta
                    int index = GetBest(identifiedCandidates, massLists, calibTime, invK0, seqHash, getBest: getBest);

                    //if the multiplet can be combined to the mass list, do so. However, if a multiplet within the same run can be merged with this multiplet,
                    // only the multiplet with the lowest mz distance to the mass list will be combined with this list.
                    //If the multiplet could not be combined with the mass list, add it as a new one
                    bool combined = massLists[index].Add(mass, massErr, calibTime, invK0, fileInds[i], mli, seqHash, pep, preFraction, hasFractions, DorleRaConstants.newMbr);
                    // The flag is set whether or not Add combined, so the chosen list is closed to
                    // the rest of this run either way.
                    matchedMassLists[index] = true;
                    if (!combined) {
                        newMassLists.Add(new MassList(mass, massErr, calibTime, invK0, fileInds[i], mli, seqHash, pep, preFraction, preFraction, (byte)ch));
                    }
                }
                // New lists join only after the whole run is processed, so multiplets of the same
                // run are never matched to each other's new lists.
                massLists.AddRange(newMassLists);
                newMassLists.Dispose();
                massLists = massLists.Sort(out masses);
                posLayer.Dispose();
            }
            massLists = massLists.RemoveSingletons();
            return massLists;
        }

        /// <summary>
        /// A single candidate is returned at once. Only the case of exactly one candidate with the
        /// same sequence hash skips the strategy. Every other path calls getBest.GetBest on the
        /// full candidate list.
        /// </summary>
        private static int GetBest(IList<int> candidates, MassListSet massLists, double time, double ionMobility, int pepSeqHash, IGetBest getBest) {
            if (candidates.Count == 1) {
                return candidates[0];
            }
            if (pepSeqHash == 0) {
                return getBest.GetBest(candidates, massLists, time, ionMobility);
            }

            int[] sameSeqCandidates = GetSameSeqCandidates(candidates, massLists, pepSeqHash);
            if (sameSeqCandidates.Length == 1) {
                return sameSeqCandidates[0];
            }
            if (sameSeqCandidates.Length > 1) {
                return getBest.GetBest(candidates, massLists, time, ionMobility);
            }
            int[] noSeqCandidates = GetSameSeqCandidates(candidates, massLists, 0);
            if (noSeqCandidates.Length > 0) {
                return getBest.GetBest(candidates, massLists, time, ionMobility);
            }
            return getBest.GetBest(candidates, massLists, time, ionMobility);
        }

        /// <summary>
        /// Keeps the candidates whose stored sequenceHash equals pepSeqHash. Passing 0 selects
        /// lists without a sequence.
        /// </summary>
        private static int[] GetSameSeqCandidates(IEnumerable<int> candidates, MassListSet massLists, int pepSeqHash) {
            List<int> sameSeqCandidates = new List<int>();
            foreach (int candidate in candidates) {
                MassList massList = massLists[candidate];
                if (massList.sequenceHash == pepSeqHash) {
                    sameSeqCandidates.Add(candidate);
                }
            }
            return sameSeqCandidates.ToArray();
        }

        /// <summary>
        /// Returns the permutation indices that SubArray uses to reorder both arrays.
        /// </summary>
        private static int[] OrderPreFractions(IList<short> preFractions) {
            return ArrayUtils.Order(preFractions);
        }

        /// <summary>
        /// Returns true for empty input as well as when every value is short.MaxValue.
        /// </summary>
        private static bool AllMaxVal(IEnumerable<short> preFractions) {
            foreach (short v in preFractions) {
                if (v != short.MaxValue) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs one job per split, one after another. The number of splits comes from the position
        /// index written by Match1.
        /// </summary>
        public static void FindBestSearchEngineHits(string mqparFile, string combinedFolder, string infoFolder, int nthreads) {
            int nsplits = GetNsplits(combinedFolder);
            for (int isplit = 0; isplit < nsplits; isplit++) {
                FindBestSearchEngineHitsJob(mqparFile, combinedFolder, infoFolder, nthreads, isplit);
            }
        }

        /// <summary>
        /// The number of splits is the number of chunks that GetSplitFilePos cuts the mass-list
        /// offsets into.
        /// </summary>
        private static int GetNsplits(string combinedFolder) {
            string matchesFileProteinPos = Path.Combine(combinedFolder, Suffix.matchesFilePos);
            BinaryReader reader2 = FileUtils.GetBinaryReader(matchesFileProteinPos);
            long[] filePos = FileUtils.ReadInt64Array(reader2);
            reader2.Close();
            long[][] splitFilePos = GetSplitFilePos(filePos);
            return splitFilePos.Length;
        }

        public static void FindBestSearchEngineHitsJob(string mqparFile, string combinedFolder, string infoFolder, int nthreads, int isplit) {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            string matchesFileProteinPos = Path.Combine(combinedFolder, Suffix.matchesFilePos);
            BinaryReader reader2 = FileUtils.GetBinaryReader(matchesFileProteinPos);
            reader2.Close();
            // Each job hands its split index, thread count, file count and folders to
            // IdentifyMatches and starts it.
            IdentifyMatches action = new IdentifyMatches(nthreads, combinedFolder, mqparFile, mqpar.FilePaths.Length, isplit, infoFolder, mqpar.CalculationType, mqpar.UseDotNetCore, mqpar.profilePerformance);
            action.Start();
        }

        /// <summary>
        /// Cuts the offsets into chunks sized by DorleRaConstants.nMassMatches. GetNsplits,
        /// FindBestSearchEngineHits1 and Match2 all call this on the same index, so split k and
        /// position k inside it refer to the same mass list everywhere.
        /// </summary>
        internal static long[][] GetSplitFilePos(long[] filePos) {
            return NumUtil.Cut(filePos, DorleRaConstants.nMassMatches);
        }

        /// <summary>
        /// For one run and one split, reads each mass list at the split's offsets and finds this
        /// run's multiplet in it. If that multiplet has best search hits, builds a
        /// MassListPeptideInfo from its MS/MS spectrum. Each result is written to the run's match
        /// file for this split, keyed by the position inside the split.
        /// </summary>
        public static void FindBestSearchEngineHits1(string mqparFile, string combinedFolder, int fileInd, int isplit) {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);

            GroupParams gMqpar = mqpar.GetGroupParamsForFile(fileInd);
            string tmpMassListsFn = Path.Combine(combinedFolder, Suffix.tmpMassLists);
            string matchesFileProteinPos = Path.Combine(combinedFolder, Suffix.matchesFilePos);
            BinaryReader reader2 = FileUtils.GetBinaryReader(matchesFileProteinPos);
            long[] filePos = FileUtils.ReadInt64Array(reader2);
            reader2.Close();
            long[][] splitFilePos = GetSplitFilePos(filePos);
            long[] poses = splitFilePos[isplit];
            string filePath = mqpar.FilePaths[fileInd];
            var run = RunUtil.CreateRun(gMqpar.lcmsRunType, filePath);
            GenericRunLayer posLayer = run.GetPosLayerGeneric();
            GenericPeakListLayerData massList = posLayer.GenericPeakListLayer;
            MsmsData msms = posLayer.MsmsData;
            (RankPredictionModel intensityPredictionModel, int[] psmsForTraining) = AndromedaAnalysis.IntensityPredictionModel(mqpar.intensityPredictionsFile, false, mqpar.intensPred, mqpar.intensPredModelReTrain);
            BinaryReader reader1 = FileUtils.GetBinaryReader(tmpMassListsFn);
            string outFn = posLayer.BasePath + Suffix.match + isplit;
            BinaryWriter writer1 = FileUtils.GetBinaryWriter(outFn);
            // A placeholder count of 0 is written first and overwritten after the loop, because
            // the number of records is only known at the end. GetMap reads this count back.
            writer1.Write(0);
            int cnt = 0;
            IDictionary<string, ICachedAndromedaScore> cachedScores = new ConcurrentDictionary<string, ICachedAndromedaScore>();
            for (int k = 0; k < poses.Length; k++) {
                reader1.BaseStream.Seek(poses[k], SeekOrigin.Begin);
                MassList massList1 = new MassList(reader1);
                int index = massList1.GetIndexFromFileIndex(fileInd);
                // A negative index means the mass list holds no multiplet from this run.
                if (index < 0) {
                    continue;
                }
                int mlInd = massList1.GetMultipletIndex(index);
                var multiplet = massList.GetMultiplet(mlInd);
                // The precursor intensity is the sum of the multiplet's intensities, rounded to
                // float precision.
                double precint = (float)ArrayUtils.Sum(multiplet.Intensities);
                AndromedaPeptide[] bestHits = posLayer.GetBestHitForMultiplet(mlInd, out object fixedMods, out int scanNumber);
                MassListPeptideInfo massListPeptideInfo = null;
                if (bestHits != null) {
                    MsmsSpectrum spec = msms.GetSpectrumFromScanNumber(scanNumber);
                    string fType = spec.fragType, massAnalyzer = spec.massAnalyzer;
                    double[] peakMasses = spec.masses;
                    float[] peakIntensities = spec.intensities;
                    FragmentSpectrumSettings frag = mqpar.GetFragmentSpectrumSettings(massAnalyzer);
                    FragmentationType fragType = FragmentationType.FromName(fType);
                    MsmsMassAnalyzer msmsMassAnalyzer = MsmsMassAnalyzer.FromName(massAnalyzer);
                    double time = massList.GetCalibratedRtFromRt(multiplet.RetentionTime);
                    // Score caches are created on first use for each mass analyzer name and then
                    // shared by all mass lists of this split.
                    if (!cachedScores.TryGetValue(massAnalyzer, out var cachedScore)) {
                        cachedScore = new CachedAndromedaScoreDynamic(frag.TopxInterval, 500);
                        cachedScores[massAnalyzer] = cachedScore;
                    }
                    massListPeptideInfo = new MassListPeptideInfo(bestHits, precint, frag.MatchTolerance, frag.MatchToleranceInPpm, frag.Topx, cachedScore, gMqpar.fixedModifications, peakMasses, peakIntensities, fragType, frag.HigherCharges, null, frag.IncludeWater, frag.IncludeAmmonia, frag.DependentLosses, (ushort[])fixedMods, massList1.Charge, massList1.AvMass, (ushort)fileInd, time, mqpar.epsilonMutationScore, fragType.ConnectedDefault, (float)fragType.ConnectedScore0Default, (float)fragType.ConnectedScore1Default, (float)fragType.ConnectedScore2Default, mqpar.etdIncludeB, intensityPredictionModel, psmsForTraining, msmsMassAnalyzer);
                }
                if (massListPeptideInfo != null) {
                    // k is the position inside the split, not in the whole file. Match2 looks
                    // entries up with the same position.
                    writer1.Write(k);
                    massListPeptideInfo.Write(writer1);
                    cnt++;
                }
            }
            reader1.Close();
            // Seeks back to the start to replace the placeholder with the real record count.
            writer1.BaseStream.Seek(0, SeekOrigin.Begin);
            writer1.Write(cnt);
            writer1.Close();
            posLayer.Dispose();
        }

        /// <summary>
        /// Concatenates the per-charge files for charges 1 to TotalMaxCharge into one combined
        /// file, deleting each per-charge file after copying. Then writes every list's byte offset
        /// to the position index.
        /// </summary>
        public static void Match1(string mqparFile, string combinedFolder) {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            int maxCharge = mqpar.TotalMaxCharge;
            List<long> filePos = new List<long>();
            string combinedTmpMassListsFn = Path.Combine(combinedFolder, Suffix.tmpMassLists);
            BinaryWriter writer = FileUtils.GetBinaryWriter(combinedTmpMassListsFn);
            for (int ch = 1; ch <= maxCharge; ch++) {
                string tmpMassListsFn = Path.Combine(combinedFolder, Suffix.tmpMassLists + ch);
                BinaryReader reader = FileUtils.GetBinaryReader(tmpMassListsFn);
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++) {
                    MassList massList = new MassList(reader);
                    // The offset is taken before writing, so it points at the start of the list's
                    // record.
                    filePos.Add(writer.BaseStream.Position);
                    massList.Write(writer);
                }
                reader.Close();
                File.Delete(tmpMassListsFn);
            }
            writer.Close();

            string matchesFilePos = Path.Combine(combinedFolder, Suffix.matchesFilePos);
            BinaryWriter writer2 = FileUtils.GetBinaryWriter(matchesFilePos);
            FileUtils.Write(filePos.ToArray(), writer2);
            writer2.Close();
        }

        /// <summary>
        /// For each split, loads every run's match records, keeps the lowest-Pep record per mass
        /// list, and writes lists that have one to a new file that replaces the combined file. All
        /// lists are also written to an "_unidentified" file.
        /// </summary>
        public static void Match2(string mqparFile, string combinedFolder) {
            DorleRaParams mqpar = DorleRaParams.Read(mqparFile);
            string combinedTmpMassListsFn = Path.Combine(combinedFolder, Suffix.tmpMassLists);
            string matchesFilePos = Path.Combine(combinedFolder, Suffix.matchesFilePos);
            BinaryReader reader3 = FileUtils.GetBinaryReader(matchesFilePos);
            long[] posesTotal = FileUtils.ReadInt64Array(reader3);
            reader3.Close();
            long[][] splitFilePos = GetSplitFilePos(posesTotal);
            int nsplits = splitFilePos.Length;
            BinaryReader reader1 = FileUtils.GetBinaryReader(combinedTmpMassListsFn);
            List<long> posesMatchedTotal = new List<long>();
            List<long> posesUnidentifiedTotal = new List<long>();
            BinaryWriter writer = FileUtils.GetBinaryWriter(combinedTmpMassListsFn + "_");
            BinaryWriter writer2 = FileUtils.GetBinaryWriter(combinedTmpMassListsFn + "_unidentified");
            for (int isplit = 0; isplit < nsplits; isplit++) {
                Dictionary<int, MassListPeptideInfo>[] map = GetMap(isplit, mqpar);
                long[] posesBatch = splitFilePos[isplit];
                for (int i = 0; i < posesBatch.Length; i++) {
                    // i is the position inside the split, the same key that
                    // FindBestSearchEngineHits1 wrote as k.
                    Dictionary<int, MassListPeptideInfo> peps = GetIdentificationsForMassList(i, map);
                    MassListPeptideInfo best = GetBest(peps);
                    reader1.BaseStream.Seek(posesBatch[i], SeekOrigin.Begin);
                    MassList massList = new MassList(reader1);
                    if (best != null) {
                        massList.PeptideInfo = best;
                        posesMatchedTotal.Add(writer.BaseStream.Position);
                        massList.Write(writer);
                    }
                    // Every mass list is written here and indexed in the "U" position file,
                    // whether or not it got a best record.
                    posesUnidentifiedTotal.Add(writer2.BaseStream.Position);
                    massList.Write(writer2);
                }
            }
            reader1.Close();
            writer.Close();
            writer2.Close();
            // The old combined file is deleted in a retry loop that swallows exceptions and ends
            // only once the file no longer exists. The "_" file is then moved into its place.
            Thread.Sleep(500);
            while (File.Exists(combinedTmpMassListsFn)) {
                try {
                    File.Delete(combinedTmpMassListsFn);
                } catch (Exception) {
                    //ignored
                }
                Thread.Sleep(500);
            }
            File.Move(combinedTmpMassListsFn + "_", combinedTmpMassListsFn);
            // The index is overwritten with offsets into the new combined file, so later readers
            // of the index and the file stay aligned.
            BinaryWriter writer1 = FileUtils.GetBinaryWriter(matchesFilePos);
            FileUtils.Write(posesMatchedTotal, writer1);
            writer1.Close();
            BinaryWriter writer3 = FileUtils.GetBinaryWriter(matchesFilePos + "U");
            FileUtils.Write(posesUnidentifiedTotal, writer3);
            writer3.Close();
        }

        /// <summary>
        /// Returns the record with the lowest Pep, or null when no run has a record.
        /// </summary>
        private static MassListPeptideInfo GetBest(Dictionary<int, MassListPeptideInfo> peps) {
            MassListPeptideInfo best = null;
            foreach (MassListPeptideInfo value in peps.Values) {
                if (best == null || best.Pep > value.Pep) {
                    best = value;
                }
            }
            return best;
        }

        /// <summary>
        /// Collects, for position i, the record from each run that has one, keyed by the run's
        /// position in map.
        /// </summary>
        private static Dictionary<int, MassListPeptideInfo> GetIdentificationsForMassList(int i, IList<Dictionary<int, MassListPeptideInfo>> map) {
            Dictionary<int, MassListPeptideInfo> peps = new Dictionary<int, MassListPeptideInfo>();
            for (int ichunk = 0; ichunk < map.Count; ichunk++) {
                if (map[ichunk].ContainsKey(i)) {
                    peps.Add(ichunk, map[ichunk][i]);
                }
            }
            return peps;
        }

        /// <summary>
        /// One dictionary per run, in the order of mqpar.FilePaths.
        /// </summary>
        private static Dictionary<int, MassListPeptideInfo>[] GetMap(int isplit, BasicParams mqpar) {
            Dictionary<int, MassListPeptideInfo>[] maps = new Dictionary<int, MassListPeptideInfo>[mqpar.FilePaths.Length];
            for (int ifile = 0; ifile < maps.Length; ifile++) {
                maps[ifile] = GetMap(isplit, ifile, mqpar);
            }
            return maps;
        }

        /// <summary>
        /// Opens the run only to get its BasePath, then reads that run's match file for this split.
        /// Keys are the in-split positions, and each appears at most once per file.
        /// </summary>
        private static Dictionary<int, MassListPeptideInfo> GetMap(int isplit, int ifile, BasicParams mqpar) {
            var run = new Run(mqpar.FilePaths[ifile]);
            RunLayer posLayer = run.GetPosLayer();
            string matchChunkFn = posLayer.BasePath + Suffix.match + isplit;
            BinaryReader reader = FileUtils.GetBinaryReader(matchChunkFn);
            int nPeps = reader.ReadInt32();
            Dictionary<int, MassListPeptideInfo> pepMap = new Dictionary<int, MassListPeptideInfo>();
            for (int ichunk = 0; ichunk < nPeps; ichunk++) {
                int massListInd = reader.ReadInt32();
                MassListPeptideInfo mi = new MassListPeptideInfo(reader);
                pepMap.Add(massListInd, mi);
            }
            reader.Close();
            return pepMap;
        }

        /// <summary>
        /// Treats a list as a hit when the mass difference is within three combined errors: delta²
        /// / (e² + MassErr²) ≤ 9. A relative delta of delta/m·1e6 above 8 cancels this. Example: m
        /// = 1000, AvMass = 999.999, both errors 0.0005 gives a ratio of 2 and a relative delta of
        /// 1, so the list is kept. With both errors zero the ratio is NaN or infinity, so only a
        /// matching nonzero sequence hash adds the index.
        /// </summary>
        internal static void KeepHit(double m, double e, MassList massList, int pepSeqHash1, int index, List<int> candidates) {
            double delta = m - massList.AvMass;
            bool close1 = delta * delta / (e * e + massList.MassErr * massList.MassErr) <= 9;
            double dalton = delta / m * 1e6;
            if (dalton > 8) {
                close1 = false;
            }
            if (close1 || (pepSeqHash1 != 0 && pepSeqHash1 == massList.sequenceHash)) {
                candidates.Add(index);
            }
        }
    }
}
