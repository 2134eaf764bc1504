/*
 * Builds lists of isotope patterns that share a base formula and a retention time across runs, one
 * set per ionization mode and charge, and then merges those sets into files. The public Match
 * overload creates the p0 and n0 mode folders and starts BetweenRunsMatchM. It then has
 * CollectMatchingResults merge the temp files that the per-charge Match writes. For one charge and
 * mode, runs are split into blocks of consecutive fractions, and GetMassListsImpl matches each
 * block on its own. It seeds lists from the first run and extends them greedily run by run.
 * MassListM holds one matched group, and MassListSetM holds groups kept sorted by formula so they
 * can be searched with a binary search.
 */
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Metabolites.Basic;
using DorleRaLibS.Domains.Metabolites.Data;
using DorleRaLibS.Domains.Metabolites.Features;
using DorleRaLibS.Domains.Metabolites.Work;
using DorleRaLibS.Masses;
using MsLib.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Utils.Num;

namespace DorleRaLibS.Domains.Metabolites.Matching {
    public static class BetweenRunsMatchingM {
        /// <summary>
        /// Builds charge ch in both modes, and each call writes its own file under p0 or n0, so the
        /// two results never overwrite each other.
        /// </summary>
        public static void Match(string combinedFolder, string mqparFile, int ch) {
            // positive mode
            Match(combinedFolder, mqparFile, ch, true);
            
            // negative mode
            Match(combinedFolder, mqparFile, ch, false);
        }
        /// <summary>
        /// Writes the mass lists for one charge and mode to Suffix.tmpMassLists followed by the
        /// charge number inside the mode folder. The layout is an Int32 count followed by each list
        /// in MassListM.Write format, which is what CollectMatchingResults reads back.
        /// </summary>
        private static void Match(string combinedFolder, string mqparFile, int ch, bool positiveMode) 
        {
            combinedFolder = GetCombinedFolder(combinedFolder, positiveMode);

            DorleRaMParams mqpar = DorleRaMParams.Read(mqparFile);
            double matchingTimeWindow = mqpar.matchingTimeWindow;

            MassListSetM lists = GetMassLists(matchingTimeWindow, ch, mqpar, positiveMode);
            string massListsTempFile = Path.Combine(combinedFolder, Suffix.tmpMassLists + ch);
                
            BinaryWriter wr = FileUtils.GetBinaryWriter(massListsTempFile);
            wr.Write(lists.Count);
            for (int i = 0; i < lists.Count; i++) {
                lists[i].Write(wr);
                // Each list is disposed only after it is written, because Dispose nulls its index
                // lists and Write would then fail.
                lists[i].Dispose();
            }
            wr.Close();
        }
        /// <summary>
        /// Returns the mode subfolder, "p0" for positive or "n0" for negative, joined with the
        /// platform directory separator.
        /// </summary>
        public static string GetCombinedFolder(string combinedFolder, bool positiveMode) 
        {
            if (positiveMode == true) {
                combinedFolder = combinedFolder + Path.DirectorySeparatorChar + "p0";
            } else {
                combinedFolder = combinedFolder + Path.DirectorySeparatorChar + "n0";
            }
            return combinedFolder;
        }

        private static MassListSetM GetMassLists(double matchingTimeWindow, int ch, DorleRaMParams mqpar, bool positiveMode) {
            string[] rawFilePaths = mqpar.FilePaths;
            bool hasFractions = mqpar.HasFractions;
            // Without fractions, all runs are matched together in their original order.
            if (!hasFractions) {
                return GetMassListsImpl(matchingTimeWindow, ch, ArrayUtils.ConsecutiveInts(rawFilePaths.Length), mqpar, positiveMode);
            }
            int nRuns = rawFilePaths.Length;
            short[] preFractions = new short[nRuns];
            for (int i = 0; i < nRuns; i++) {
                preFractions[i] = mqpar.Fractions[i];
            }
            // Runs whose fraction values are not consecutive fall into separate blocks, so lists
            // are never matched across blocks and are only concatenated afterwards.
            int[][] blocks = GetBlocks(preFractions);
            // A single block means every run may match every other run, so the original run order
            // is used.
            if (blocks.Length == 1) {
                return GetMassListsImpl(matchingTimeWindow, ch, ArrayUtils.ConsecutiveInts(rawFilePaths.Length), mqpar, positiveMode);
            }
            MassListSetM massListsAll = GetMassListsImpl(matchingTimeWindow, ch, blocks[0], mqpar, positiveMode);
            for (int i = 1; i < blocks.Length; i++) {
                MassListSetM massListsb = GetMassListsImpl(matchingTimeWindow, ch, blocks[i], mqpar, positiveMode);
                massListsAll.AddRange(massListsb);
            }
            return massListsAll;
        }
        /// <summary>
        /// Groups run indices by block: each run's fraction is mapped to its block number and the
        /// run index is appended, so run indices stay ascending within a block. Example: fractions
        /// 1,2,5,1 with blocks {1,2} and {5} give [[0,1,3],[2]].
        /// </summary>
        private static int[][] GetBlocks(IList<short> slices) {
            int nblocks;
            Dictionary<int, int> slice2block = GetSlice2Block(slices, out nblocks);
            List<int>[] block2inds = ArrayUtils.FillArray(i => new List<int>(), nblocks);
            for (int i = 0; i < slices.Count; i++) {
                block2inds[slice2block[slices[i]]].Add(i);
            }
            return ArrayUtils.FillArray(i => block2inds[i].ToArray(), nblocks);
        }
        /// <summary>
        /// Splits the distinct fraction values into runs of consecutive numbers, taking them in the
        /// order ArrayUtils.UniqueValues returns them. A value starts a new block unless it is
        /// exactly one more than the previous value. For values 1,2,3,5,6 the blocks are {1,2,3}
        /// and {5,6}, so 1 to 3 map to block 0 and 5 and 6 map to block 1.
        /// </summary>
        private static Dictionary<int, int> GetSlice2Block(IList<short> slices, out int nblocks) {
            short[] uniqueSlices = ArrayUtils.UniqueValues(slices);
            Int16 prev = short.MinValue;
            
            List<int[]> blocks = new List<int[]>();
            List<int> currBlock = new List<int>();
            foreach (short slice in uniqueSlices) {

                // prev == short.MinValue marks the first value, and prev+1 is computed as an int,
                // so it does not wrap.
                if (slice == prev+1 || prev == short.MinValue) {
                    currBlock.Add(slice);
                }
                else {
                    blocks.Add(currBlock.ToArray());
                    currBlock = new List<int>{ slice };
                }
                prev = slice;
            }
            // Flushes the last block; with no values nothing is added and nblocks is 0.
            if (currBlock.Count > 0) {
                blocks.Add(currBlock.ToArray());
            }
            Dictionary<int, int> dic = new Dictionary<int, int>();
            for (int i = 0; i < blocks.Count; i++) {
                foreach (int fr in blocks[i]) {
                    dic.Add(fr, i);
                }
            }
            nblocks = blocks.Count;
            return dic;
        }

        /// <summary>
        /// Performs greedy matching over the runs in fileInds. The first run seeds one list per
        /// pattern of charge ch, and each later run either joins a pattern to the closest fitting
        /// list or opens a new list.
        /// </summary>
        private static MassListSetM GetMassListsImpl(double matchingTimeWindow, int ch, IList<int> fileInds, DorleRaMParams mqpar, bool positiveMode)
        {
            string[] rawFilePaths = mqpar.FilePaths;

            short[] fractions = null;
            bool hasFractions = mqpar.HasFractions;
            // Files and fractions are reordered by the same permutation from ArrayUtils.Order, so
            // fractions[i] stays the fraction of fileInds[i] and the seed run is the first run in
            // that order.
            if (hasFractions) {
                fractions = new short[fileInds.Count];
                for (int i = 0; i < fileInds.Count; i++) {
                    fractions[i] = mqpar.Fractions[fileInds[i]];
                }
                int[] inds = OrderPreFractions(fractions);
                fractions = ArrayUtils.SubArray(fractions, inds);
                fileInds = ArrayUtils.SubArray(fileInds, inds);
                // If every fraction is Int16.MaxValue, the fraction values carry no information
                // and matching proceeds as if there were no fractions.
                if (AllMaxVal(fractions)) {
                    hasFractions = false;
                    fractions = null;
                }
            }

            MatchType[] matchTypes = new MatchType[fileInds.Count];
            for (int i = 0; i < fileInds.Count; i++) {
                matchTypes[i] = mqpar.GetGroupParamsForFile(fileInds[i]).GetMatchType();
            }
            MassListSetM lists = new MassListSetM();
            RunLayerM run0 = (new RunM(rawFilePaths[fileInds[0]])).GetLayer(positiveMode);
            PeakListLayerM peakListLayer0 = run0.PeakListLayer;
            int nisotopePatterns0 = peakListLayer0.IsotopePatternCount;
            // Int16.MaxValue is the no-fraction value, and MatchesSlice accepts it for any list.
            short fraction = Int16.MaxValue;
            if (fractions != null) {
                fraction = fractions[0];
            }
            MatchType matchType = matchTypes[0];
            // A seed run set to NoMatching contributes no lists, but later runs still create their
            // own.
            if (matchType != MatchType.NoMatching) {
                for (int j = 0; j < nisotopePatterns0; j++) {
                    IsotopePatternM multiplet = peakListLayer0.GetIsotopePattern(j);
                    if (multiplet.Charge == ch) {
                        lists.Add(new MassListM(multiplet.BaseFormula, peakListLayer0.GetCalibratedRtFromRt(multiplet.RetentionTime), fileInds[0], j, fraction, fraction, (byte)ch));
                    }
                }
            }

            run0.Dispose();
            string[] formulas;
            // Sort empties the old set and returns a new one. formulas is aligned index by index
            // with the new set, which the binary search below relies on.
            lists = lists.Sort(out formulas);

            for (int i = 1; i < fileInds.Count; i++) {
                fraction = Int16.MaxValue;
                if (fractions != null) {
                    fraction = fractions[i];
                }
                matchType = matchTypes[i];
                if (matchType == MatchType.NoMatching) {
                    continue;
                }
                RunLayerM run1 = (new RunM(rawFilePaths[fileInds[i]])).GetLayer(positiveMode);
                PeakListLayerM peakListLayer1 = run1.PeakListLayer;
                int nisotopePatterns1 = peakListLayer1.IsotopePatternCount;
                MassListSetM listsAdd = new MassListSetM();
                // hasMatched limits each existing list to one pattern from the current run. New
                // lists go into listsAdd instead of lists, so patterns of the same run never match
                // each other and the indices k stay valid until the run is done.
                bool[] hasMatched = new bool[lists.Count];
                List<int> toRemove = new List<int>();
                for (int j = 0; j < nisotopePatterns1; j++) {
                    IsotopePatternM multiplet = peakListLayer1.GetIsotopePattern(j);
                    if (multiplet.Charge != ch) {
                        continue;
                    }
                    string formula = multiplet.BaseFormula;
                    double time = peakListLayer1.GetCalibratedRtFromRt(multiplet.RetentionTime);
                    int pos0, pos1;
                    // pos0 to pos1 is the range of lists with exactly this formula, and pos0 is
                    // negative when the formula is absent.
                    ArrayUtils.BinarySearchWithTies(formulas, formula, out pos0, out pos1);
                    List<int> tentative = new List<int>();
                    if (pos0 >= 0) {
                        for (int k = pos0; k <= pos1; k++) {
                            if (hasMatched[k]) {
                                continue;
                            }
                            MassListM massList = lists[k];
                            // With fractions, a list accepts a run whose fraction is within one of
                            // the list's current range, as MatchesSlice checks.
                            if (hasFractions && !massList.MatchesSlice(fraction)) {
                                continue;
                            }
                            // Example: with a window of 0.5 and a list AvTime of 10.1, a pattern
                            // at 10.55 differs by 0.45, so the list is a candidate; a pattern at
                            // 10.7 is not.
                            if (Math.Abs(time - massList.AvTime) <= matchingTimeWindow) {
                                if (formula.Equals(massList.Formula)) {
                                    tentative.Add(k);
                                }
                            }
                        }
                    }
                    if (tentative.Count == 0) {
                        listsAdd.Add(new MassListM(formula, time, fileInds[i], j, fraction, fraction, (byte)ch));
                    } else {
                        // Among several candidates, the list whose AvTime is closest to the
                        // pattern's calibrated time wins.
                        int listInd = GetBest(tentative, lists, time);
                        bool changed = lists[listInd].Add(formula, time, fileInds[i], j, fraction, hasFractions);
                        hasMatched[listInd] = true;
                        if (!changed) {
                            listsAdd.Add(new MassListM(formula, time, fileInds[i], j, fraction, fraction, (byte)ch));
                        }
                    }
                }
                run1.Dispose();
                lists.Remove(toRemove.ToArray());
                // Lists from this run join only now, and the set is sorted again so formulas
                // matches it for the next run.
                lists.AddRange(listsAdd);
                // Disposing listsAdd clears only its container, while the MassListM objects stay
                // referenced by lists.
                listsAdd.Dispose();
                lists = lists.Sort(out formulas);
            }
            // Lists seen in only one run are dropped, so every kept list holds patterns from at
            // least two runs.
            lists = lists.RemoveSingletons();
            return lists;
        }

        /// <summary>
        /// Returns the candidate whose list AvTime is nearest to t. Example: AvTime values 10.0 and
        /// 10.4 with t 10.3 give deviations 0.3 and 0.1, so MinInd picks the second.
        /// </summary>
        private static int GetBest(IList<int> candidates, MassListSetM massLists, double t) {
            if (candidates.Count == 1) {
                return candidates[0];
            }
            double[] dev = new double[candidates.Count];
            for (int i = 0; i < dev.Length; i++) {
                MassListM massList = massLists[candidates[i]];
                double tt = Math.Abs(t - massList.AvTime);
                dev[i] = tt;
            }
            int best = ArrayUtils.MinInd(dev);
            return candidates[best];
        }
        
        /// <summary>
        /// Maps the stored byte codes 0 to 3 to MatchType, and any other value throws.
        /// </summary>
        internal static MatchType ToMatchType(byte matchType) {
            switch (matchType) {
                case 0:
                    return MatchType.NoMatching;
                case 1:
                    return MatchType.MatchFrom;
                case 2:
                    return MatchType.MatchTo;
                case 3:
                    return MatchType.MatchFromAndTo;
                default:
                    throw new Exception("Never get here.");
            }
        }

        private static int[] OrderPreFractions(IList<short> preFractions) {
            return ArrayUtils.Order(preFractions);
        }
        /// <summary>
        /// Returns true for an empty sequence as well.
        /// </summary>
        private static bool AllMaxVal(IEnumerable<short> preFractions) {
            foreach (short slice in preFractions) {
                if (slice != Int16.MaxValue) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Passes the offsets to NumUtil.Cut with a cut size of 2,000,000, and
        /// CollectMatchingResults then copies the resulting groups in order.
        /// </summary>
        internal static long[][] GetSplitFilePos(long[] filePos) {
            int cut = 2000000;
            return NumUtil.Cut<long>(filePos, cut);
        }

        public static void FindBestSearchEngineHits1(string mqparFile, string combinedFolder, int fileInd, int isplit) {
             
        }

        /// <summary>
        /// Entry point for all charges and both modes; TotalMaxCharge sets the charge range 1 to
        /// maxCharge whose temp files are collected.
        /// </summary>
        public static void Match(string mqparFile, string combinedFolder, string infoFolder, int nThreads, CalculationType calculationType, bool dotNetCore, bool profile)
        {
            CombinedDataM combinedData = new CombinedDataM(combinedFolder);
            int maxCharge = combinedData.TotalMaxCharge;

            if (!Directory.Exists(combinedFolder + Path.DirectorySeparatorChar + "p0")) {
                Directory.CreateDirectory(combinedFolder + Path.DirectorySeparatorChar + "p0");
            }
            if (!Directory.Exists(combinedFolder + Path.DirectorySeparatorChar + "n0")) {
                Directory.CreateDirectory(combinedFolder + Path.DirectorySeparatorChar + "n0");
            }

            // The collection below opens each per-charge temp file in p0 and n0, so those files
            // must exist once Start returns.
            BetweenRunsMatchM matchThread = new BetweenRunsMatchM(nThreads, infoFolder, combinedFolder, maxCharge, mqparFile, calculationType, dotNetCore, profile);
            matchThread.Start();
            
            CollectMatchingResults(combinedFolder, maxCharge, true);
            CollectMatchingResults(combinedFolder, maxCharge, false);
        }

        /// <summary>
        /// Concatenates the per-charge files into one file while recording the starting byte offset
        /// of each list. It then copies the lists in offset order into a file with "_unidentified"
        /// appended, and stores the new offsets in the position file with "U" appended.
        /// </summary>
        private static void CollectMatchingResults(string combinedFolder, int maxCharge, bool positiveMode) {
            combinedFolder = GetCombinedFolder(combinedFolder, positiveMode);
            
            List<long> filePos = new List<long>();
            string massListsfile = Path.Combine(combinedFolder, Suffix.tmpMassLists);
            
            BinaryWriter wr2 = FileUtils.GetBinaryWriter(massListsfile);
            // Each per-charge file starts with the Int32 count written by Match and is deleted
            // after it has been copied.
            for (int ch = 1; ch <= maxCharge; ch++) {
                string tmpFileCh = Path.Combine(combinedFolder, Suffix.tmpMassLists + ch);
                BinaryReader rd = FileUtils.GetBinaryReader(tmpFileCh);
                int nMassLists = rd.ReadInt32();
                for (int i = 0; i < nMassLists; i++) {
                    MassListM massList = new MassListM(rd);
                    // The offset is taken before writing, so it points at the start of the list.
                    filePos.Add(wr2.BaseStream.Position);
                    massList.Write(wr2);
                }
                rd.Close();
                File.Delete(tmpFileCh);
            }
            
            wr2.Close();

            string filePosFile = Path.Combine(combinedFolder, Suffix.matchesFilePos);
            BinaryWriter wr = FileUtils.GetBinaryWriter(filePosFile);
            FileUtils.Write(filePos.ToArray(), wr);
            wr.Close();

            long[][] splitPos = GetSplitFilePos(filePos.ToArray());
            int nrunInds = splitPos.Length;

            BinaryReader rdm = FileUtils.GetBinaryReader(massListsfile);
            List<long> newFilePos = new List<long>();
            BinaryWriter wrm = FileUtils.GetBinaryWriter(massListsfile + "_unidentified");
            for (int iRun = 0; iRun < nrunInds; iRun++) {
                long[] posList = splitPos[iRun];
                foreach (long pos in posList) {
                    // Seeking to each stored offset reads back exactly one list, because each
                    // offset marks the start of a list.
                    rdm.BaseStream.Seek(pos, SeekOrigin.Begin);
                    MassListM massList = new MassListM(rdm);
                    newFilePos.Add(wrm.BaseStream.Position);
                    massList.Write(wrm);
                }
            }
            rdm.Close();
            wrm.Close();

            // Deletes the combined temporary file, retrying every 500 ms and swallowing exceptions
            // until the file is gone. The loop does not end while deletion keeps failing.
            Thread.Sleep(500);
            while (File.Exists(massListsfile)) {
                try {
                    File.Delete(massListsfile);
                }
                catch (Exception) {
                }
                Thread.Sleep(500);
            }

            wr = FileUtils.GetBinaryWriter(filePosFile);
            wr.Close();
            
            BinaryWriter wrp = FileUtils.GetBinaryWriter(filePosFile + "U");
            FileUtils.Write(newFilePos, wrp);
            wrp.Close();
        }
    }

    /// <summary>
    /// Holds one group of matched isotope patterns that share a formula. It keeps parallel per-run
    /// lists of file index and pattern index, a running mean retention time and the fraction range
    /// covered.
    /// </summary>
    public class MassListM : IDisposable 
    {
        /// <summary>
        /// A fractionMin of Int16.MaxValue means no fraction has been recorded yet.
        /// </summary>
        private short fractionMin, fractionMax;
        public String Formula { get; }
        public double Mass { get; }
        public double AvTime { get; private set; }
        public byte Charge { get; }

        // fields: (list should be sorted wrt run ids)
        private List<ushort> fileIndex = new List<ushort>();
        /// <summary>
        /// multipletId[j] is the pattern index within run fileIndex[j], and both lists grow
        /// together.
        /// </summary>
        private List<int> multipletId = new List<int>();

        public MassListM(string formula, double time, int fileIndex, int multipletId, short fractionMin, short fractionMax, byte charge) 
        {
            this.Formula = formula;
            this.Mass = new SmallMolecule(formula).GetNeutralMass();
            this.AvTime = time;
            // File indices are stored as ushort, so they must lie between 0 and 65535.
            this.fileIndex.Add((ushort)fileIndex);
            this.multipletId.Add(multipletId);
            // Negative fractions are stored as Int16.MaxValue, the no-fraction value.
            if (fractionMin >= 0) {
                this.fractionMin = fractionMin;
            } else {
                this.fractionMin = Int16.MaxValue;
            }
            if (fractionMax >= 0) {
                this.fractionMax = fractionMax;
            } else {
                this.fractionMax = Int16.MaxValue;
            }
            this.Charge = charge;
        }

        /// <summary>
        /// Reads the fields in exactly the order Write emits them, so any change to one must be
        /// mirrored in the other.
        /// </summary>
        public MassListM(BinaryReader reader) 
        {
            int count = reader.ReadInt32();
            fileIndex = new List<ushort>();
            for (int i = 0; i < count; i++) {
                fileIndex.Add(reader.ReadUInt16());
            }
            count = reader.ReadInt32();
            multipletId = new List<int>();
            for (int i = 0; i < count; i++) {
                multipletId.Add(reader.ReadInt32());
            }
            Formula = reader.ReadString();
            AvTime = reader.ReadDouble();
            Mass = reader.ReadDouble();
            Charge = reader.ReadByte();
            fractionMin = reader.ReadInt16();
            fractionMax = reader.ReadInt16();
        }

        public void Write(BinaryWriter writer) 
        {
            writer.Write(fileIndex.Count);
            foreach (UInt16 ind in fileIndex) {
                writer.Write(ind);
            }
            writer.Write(multipletId.Count);
            foreach (Int32 ind in multipletId) {
                writer.Write(ind);
            }
            writer.Write(Formula);
            writer.Write(AvTime);
            writer.Write(Mass);
            writer.Write(Charge);
            writer.Write(fractionMin);
            writer.Write(fractionMax);
        }

        internal int Count => fileIndex.Count;

        /// <summary>
        /// Adds a run's pattern if the formula matches and updates the mean time incrementally.
        /// Example: with two entries at AvTime 10.0, a time of 10.3 gives (2*10.0+10.3)/3 = 10.1.
        /// </summary>
        public bool Add(String formula, double time, int fileIndex1, int labelIndex, short fraction, bool hasFractions) 
        {
            if (!formula.Equals(Formula)) {
                return false;
            }
            int n = fileIndex.Count;
            double av = (n * AvTime + time) / (n + 1);
            AvTime = av;
            fileIndex.Add((ushort)fileIndex1);
            multipletId.Add(labelIndex);
            // An unset range is replaced by this fraction; otherwise the range widens to include
            // it, ignoring Int16.MaxValue. Example: a range of 3..3 plus fraction 5 becomes 3..5.
            if (hasFractions) {
                if (fractionMin == Int16.MaxValue) {
                    fractionMin = fraction;
                    fractionMax = fraction;
                } else {
                    if (fraction != Int16.MaxValue) {
                        if (fraction < fractionMin) {
                            fractionMin = fraction;
                        }
                        if (fraction > fractionMax) {
                            fractionMax = fraction;
                        }
                    }
                }
            }
            return true;
        }

        internal int GetFileIndex(int j) {
            return fileIndex[j];
        }

        public int GetMultipletIndex(int j) {
            return multipletId[j];
        }

        /// <summary>
        /// Uses a linear scan, because fileIndex is not necessarily ascending. Appending runs in
        /// processing order does not guarantee this when fractions reorder the runs.
        /// </summary>
        public int GetIndexFromFileIndex(int fileInd) {
            int pos = fileIndex.IndexOf((ushort)fileInd);
            if (pos >= 0) {
                return pos;
            }

            return -1;
        }

        internal bool ContainsFileIndex(int fileInd) {
            return fileIndex.IndexOf((ushort)fileInd) >= 0;
        }

        /// <summary>
        /// After Dispose the index lists are null, so Count, Add and Write throw, and a list must
        /// be written before it is disposed.
        /// </summary>
        public void Dispose() {
            fileIndex.Clear();
            fileIndex = null;
            multipletId.Clear();
            multipletId = null;
        }

        /// <summary>
        /// Tests the exact range, unlike MatchesSlice, which allows one step beyond either end.
        /// </summary>
        internal bool MatchesSliceClose(short slice) {
            return slice == Int16.MaxValue ||  (slice >= fractionMin && slice <= fractionMax);
        }
        /// <summary>
        /// Example: a range of 3..5 accepts slices 2 through 6 and Int16.MaxValue, but not 7. While
        /// the range is still unset, only Int16.MaxValue-1 and Int16.MaxValue pass, because the
        /// bounds are computed as int and MaxValue+1 does not wrap.
        /// </summary>
        public bool MatchesSlice(short slice) {
            if (slice == Int16.MaxValue) {
                return true;
            }
            return slice >= fractionMin-1 && slice <= fractionMax+1;
        }
    }

    /// <summary>
    /// An ordered collection of MassListM, which the matching code keeps sorted by formula through
    /// Sort.
    /// </summary>
    public class MassListSetM 
    {
        private List<MassListM> massLists = new List<MassListM>();

        private MassListSetM(List<MassListM> massLists) {
            this.massLists = massLists;
        }
        
        public MassListSetM() {}

        public int Count => massLists.Count;

        public void Add(MassListM list) {
            massLists.Add(list);
        }

        public MassListM this[int i] => massLists[i];

        private MassListSetM SubList(int[] indices) 
        {
            return new MassListSetM(ArrayUtils.SubList(massLists, indices));
        }

        /// <summary>
        /// Builds the formula array, orders it with ArrayUtils.Order and returns a new set in that
        /// order. This instance is cleared, so only the returned set is usable, and formulas[i] is
        /// the formula of its i-th list.
        /// </summary>
        public MassListSetM Sort(out string[] formulas) 
        {
            formulas = new string[massLists.Count];
            for (int i = 0; i < formulas.Length; i++) {
                formulas[i] = massLists[i].Formula;
            }
            int[] inds = ArrayUtils.Order(formulas);
            formulas = ArrayUtils.SubArray(formulas, inds);
            List<MassListM> lists = ArrayUtils.SubList(massLists, inds);
            massLists.Clear();
            return new MassListSetM(lists);
        }
        
        public void AddRange(MassListSetM lists) 
        {
            for (int i = 0; i < lists.Count; i++) {
                massLists.Add(lists[i]);
            }
        }

        /// <summary>
        /// Returns a new set holding only the lists with more than one entry, and leaves this set
        /// unchanged.
        /// </summary>
        public MassListSetM RemoveSingletons() {
            List<int> inds = new List<int>();
            for (int i = 0; i < massLists.Count; i++) {
                if (massLists[i].Count > 1) {
                    inds.Add(i);
                }
            }
            return SubList(inds.ToArray());
        }

        /// <summary>
        /// Clears only the container; the contained lists are not disposed.
        /// </summary>
        public void Dispose() {
            massLists.Clear();
            massLists = null;
        }

        /// <summary>
        /// Keeps the lists whose index is not in ints. ints is sorted in place for the binary
        /// search, and an empty array keeps everything.
        /// </summary>
        public void Remove(int[] ints) {
            Array.Sort(ints);
            List<MassListM> lists = new List<MassListM>();
            for (int i = 0; i < massLists.Count; i++) {
                if (Array.BinarySearch(ints, i) < 0) {
                    lists.Add(massLists[i]);
                }
            }
            massLists.Clear();
            massLists = lists;
        }
    }
}
