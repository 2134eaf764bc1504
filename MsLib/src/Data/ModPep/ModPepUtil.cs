/*
 * Builds, merges and concatenates on-disk files of modified peptides.
 * ApplyVariableModificationsImpl reads two parameter files from a folder, applies variable
 * modifications to a range of peptides, writes the results through a ModifiedPeptideSetCreator and
 * records the names of the produced files per mass bin in a listing file named tmpPeptideFiles
 * plus an index. ReduceTmpFilesBins later reads every listing, joins all files of each bin
 * pairwise through JoinTmpModPeptideFiles until one file per bin remains, and then concatenates
 * the bin results of each size group into one final file. MergeFilesModPep is a two-way merge by
 * mass that re-encodes records against a combined header, and WriteBin writes the same compact
 * header-plus-records layout from plain arrays. All state passes through files, so listings and
 * parameter files must exist before the steps that read them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Ms;
using BaseLibS.Util;
using MsLib.Util;
using BaseLibS.Ms.Decoy;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Search;
using BaseLibS.Ms.Search;
using BaseLibS.Ms.Data.Protein;

namespace MsLib.Data.ModPep {

    public static class ModPepUtil {

        /// <summary>
        /// Batch size for peptides: GetNextModPep reads at most this many records per refill, and
        /// Write1 flushes its buffer once it holds more than this many.
        /// </summary>
        const int maxPep = 4 * 1000 * 1000;
        /// <summary>
        /// Most files one concatenation step in Reduce joins into a single file.
        /// </summary>
        const int reductionFact = 10;
        /// <summary>
        /// Byte limit on the summed file sizes of consecutive bins that GetInds places in one
        /// group; 30,000,000,000 bytes.
        /// </summary>
        const long maxSize = 30L * 1000L * 1000L * 1000L;

        /// <summary>
        /// Reads fact * nCores listing files, groups the bins by total file size, and reduces each
        /// group to one final file. The returned array holds one final file name per group, in
        /// ascending bin order.
        /// </summary>
        public static string[] ReduceTmpFilesBins(int nCores, int fact, string infoFolder,
            CalculationType calculationType, bool useDotNetCore, bool profile, string folder) {
            var tempFileNamesBins = ReadTmpFileNamesBins(fact * nCores, folder);
            var tempFileNamesBinsGroups = SplitTmpFiles(tempFileNamesBins);

            var mergedFiles = new string[tempFileNamesBinsGroups.Length];
            for(int i = 0; i < mergedFiles.Length; i++) {
                mergedFiles[i] = ReduceTmpFiles(tempFileNamesBinsGroups[i], nCores, infoFolder, calculationType, useDotNetCore, profile, folder);
            }
            return mergedFiles;
        }

        /// <summary>
        /// Returns one entry per group, each entry holding the file-name arrays of the bins GetInds
        /// assigned to that group.
        /// </summary>
        private static string[][][] SplitTmpFiles(IList<string[]> tempFileNames) {
            var sizes = GetSizes(tempFileNames);
            var inds = GetInds(sizes);

            var arysNew = new string[inds.Length][][];
            for(int i = 0; i < arysNew.Length; i++) {
                arysNew[i] = ArrayUtils.SubArray(tempFileNames, inds[i]);
            }
            return arysNew;
        }

        /// <summary>
        /// Groups consecutive bin positions greedily. A bin that fits under maxSize joins the open
        /// group; otherwise it is still added to that group, which is then closed and the running
        /// size reset to zero. Example with sizes 20G, 15G, 5G: bin 0 opens a group (20G), bin 1
        /// would make 35G so it is added and the group [0,1] closed, bin 2 opens [2]. An empty
        /// group always takes its first bin, so a single bin above maxSize still forms a group; no
        /// sizes give no groups.
        /// </summary>
        private static int[][] GetInds(IList<long> sizes) {
            var indsList = new List<int[]>();

            var indsKeep = new List<int>();
            long sz = 0;
            for (int i = 0; i < sizes.Count; i++) {
                if (indsKeep.Count == 0 || sz + sizes[i] <= maxSize) {
                    indsKeep.Add(i);
                    sz += sizes[i];
                }
                else {
                    indsKeep.Add(i);
                    indsList.Add(indsKeep.ToArray());
                    sz = 0;
                    indsKeep.Clear();
                }
            }
            if (indsKeep.Count > 0) {
                indsList.Add(indsKeep.ToArray());
            }
            return indsList.ToArray();
        }

        private static long[] GetSizes(IList<string[]> tempFileNames) {
            var sizes = new long[tempFileNames.Count];
            for(int i = 0; i < sizes.Length; i++) {
                sizes[i] = GetSize(tempFileNames[i]);
            }
            return sizes;
        }

        /// <summary>
        /// Total byte length of all files of one bin, from FileInfo.Length.
        /// </summary>
        private static long GetSize(IEnumerable<string> tempFileNames) {
            long sz = 0;
            foreach (var file in tempFileNames) {
                sz += new FileInfo(file).Length;
            }
            return sz;
        }

        /// <summary>
        /// Reduces each bin of one group to a single file and concatenates those into one file. The
        /// bins run in parallel while each bin's own join still uses nCores, so the number of bins
        /// run at once shrinks as bins hold more files.
        /// </summary>
        private static string ReduceTmpFiles(IList<string[]> tempFileNames, int nCores, string infoFolder,
            CalculationType calculationType, bool useDotNetCore, bool profile, string folder) {
            var szs = new int[tempFileNames.Count];
            for(int i = 0; i < tempFileNames.Count; i++) {
                szs[i] = tempFileNames[i].Length;
            }

            var med = ArrayUtils.Median(szs);

            // Example: nCores 4 and a median of 16 files per bin give round(32 / 16) = 2 bins at
            // once; a median of 100 gives round(0.32) = 0, raised to 1.
            int nCoresNew = Math.Max(1, (int)Math.Round((8f * nCores) / med));
            
            var remFiles = new string[tempFileNames.Count];
            var td = new ThreadDistributor(nCoresNew, tempFileNames.Count, (i) => {
                // The bin position serves as prefix, which is passed on to the join so bins
                // processed at the same time get distinct prefixes.
                remFiles[i] = ReduceTmpFiles(nCores, infoFolder, calculationType, useDotNetCore, profile, tempFileNames[i],
                folder, i.ToString());
            });
            td.Start();

            // remFiles is read right after Start, so this relies on every bin having finished by
            // then; the final name is derived from the first bin's result.
            var finalFile = remFiles[0] + "_final";
            MultipleFilesToSingleFile(remFiles, finalFile, nCores);

            return finalFile;
        }

        /// <summary>
        /// Collects file names per bin index across all listing files, deleting each listing after
        /// it has been read. Each listing holds the bin count, then per bin its index, its file
        /// count and one file name per line. The result is ordered by ascending bin index, and
        /// names for the same bin from different listings are appended in listing order.
        /// </summary>
        private static string[][] ReadTmpFileNamesBins(int nFiles, string folder) {
            var peptideHashDict = new Dictionary<int, List<string>>();

            for (int i = 0; i < nFiles; i++) {
                string fileName = folder + Path.DirectorySeparatorChar + "tmpPeptideFiles" + i;
                //the writing process occasionally does not have time to finish.
                if (i == 0) {
                    // Only the first listing is waited for, with up to 101 sleeps of 100 ms; after
                    // that the reader is opened regardless.
                    int iter = 0;
                    while (!File.Exists(fileName)) {
                        System.Threading.Thread.Sleep(100);
                        iter++;
                        if (iter > 100) {
                            break;
                        }
                    }
                }
                var reader = new StreamReader(fileName);
                    
                int nBins = int.Parse(reader.ReadLine());
                for (int j = 0; j < nBins; j++) {
                    int binInd = int.Parse(reader.ReadLine());
                    if (!peptideHashDict.ContainsKey(binInd)) {
                        peptideHashDict.Add(binInd, new List<string>());
                    }
                    int nFilesInside = int.Parse(reader.ReadLine());
                    for (int k = 0; k < nFilesInside; k++) {
                        string nme = reader.ReadLine();
                        peptideHashDict[binInd].Add(nme);
                    }
                }
                    
                reader.Close();                
                File.Delete(folder + Path.DirectorySeparatorChar + "tmpPeptideFiles" + i);
            }

            // Dictionary key order is not defined, so the keys are sorted to give the bins in
            // ascending index order.
            var s = peptideHashDict.Keys.ToArray();
            Array.Sort(s);
            var ret = new string[s.Length][];
            for (int i = 0; i < ret.Length; i++) {
                ret[i] = peptideHashDict[s[i]].ToArray();
            }
            return ret;
        }

        /// <summary>
        /// Repeats Reduce until it returns an empty list. Only the first pass decodes the headered
        /// compact layout; later passes read the plain layout that the first pass wrote.
        /// </summary>
        internal static void MultipleFilesToSingleFile(IList<string> files, string destFile, int nCores) {
            var first = true;
            while (files.Count > 0) {
                files = Reduce(files, destFile, nCores, first);
                first = false;
            }
        }

        /// <summary>
        /// With at most reductionFact files they are concatenated straight into destFile and an
        /// empty list ends the loop. Otherwise the files are split into groups, each group is
        /// concatenated in place into its first file, and those first names are returned for the
        /// next pass.
        /// </summary>
        private static IList<string> Reduce(IList<string> files, string destFile, int nCores, bool firstTime) {
            if (files.Count <= reductionFact) {
                MultipleFilesToSingleFileImpl(files, destFile, firstTime);
                return new string[0];
            }
            else {
                var arysNew = ArrayUtils.Split(files, reductionFact);
                // Groups are concatenated in parallel on half the cores, at least one.
                var td = new ThreadDistributor(Math.Max(1, nCores / 2), arysNew.Length, (i) => Reduce2(arysNew[i], i, firstTime));
                td.Start();

                var fNames = new string[arysNew.Length];
                for (int i = 0; i < fNames.Length; i++) {
                    fNames[i] = arysNew[i][0];
                }
                return fNames;
            }
        }

        /// <summary>
        /// Concatenates one group into a temp file beside the first input and then moves it onto
        /// the first input's name. The order matters: MultipleFilesToSingleFileImpl deletes every
        /// input, including the first, so the move target is gone by then and File.Move does not
        /// hit an existing file.
        /// </summary>
        private static void Reduce2(IList<string> files, int ind, bool firstTime) {
            // The group position is in the temp name so groups running at the same time write
            // distinct files.
            var tmpFile = Path.Combine(Path.GetDirectoryName(files[0]), "temp" + ind);
            MultipleFilesToSingleFileImpl(files, tmpFile, firstTime);
            File.Move(tmpFile, files[0]);
        }

        /// <summary>
        /// Copies every record of the inputs, in input order, into one file without a header. When
        /// firstTime is set each input begins with a header (index byte width, minimum index,
        /// maximum index, hash byte width, hash table) used to decode its records; otherwise
        /// records are in the plain layout. Each input is deleted once it has been read.
        /// </summary>
        private static void MultipleFilesToSingleFileImpl(IEnumerable<string> fileAry, string destFile, bool firstTime) {
            using (var writer = FileUtils.GetBinaryWriter(destFile)) {
                foreach (var file in fileAry) {
                    using (var reader = FileUtils.GetBinaryReader(file)) {
                        int biBits = -1;
                        long minInd = -1;
                        int hashBits = -1;
                        int[] allHash = null;
                        if (firstTime) {
                            biBits = reader.ReadInt32();
                            minInd = reader.ReadInt64();
                            // The maximum index is not used here but must be read to move past
                            // that header field.
                            long maxInd = reader.ReadInt64();
                            hashBits = reader.ReadInt32();
                            allHash = FileUtils.ReadInt32Array(reader);
                        }

                        DatabaseModifiedPeptidePair pep;
                        // Reading stops at the first null record, which marks the end of the
                        // input.
                        while ((pep = firstTime ? DatabaseModifiedPeptidePair.Read(reader, biBits, minInd, hashBits, allHash) : DatabaseModifiedPeptidePair.Read(reader)) != null) {
                            pep.Write(writer);
                        }
                    }
                    File.Delete(file);
                }
            }
        }

        /// <summary>
        /// Joins the files of one bin pairwise until one remains and returns that file's name. Each
        /// round picks an even number of the smallest files, at most 2 * nCores, and joins them in
        /// pairs in one JoinTmpModPeptideFiles run. The second file of each pair is then dropped
        /// from the list and the first kept as the name of the joined result. Example with 5 files
        /// and nCores 4: four files are paired, leaving 3; then one pair, leaving 2; then one last
        /// pair. An empty input list makes the final indexing throw.
        /// </summary>
        internal static string ReduceTmpFiles(int nCores, string infoFolder, CalculationType calculationType, bool useDotNetCore, bool profile,
                                      IList<string> tempFileNames1, string folderName1, string prefix) {
            var myTempFilesToDelete = new List<string>(tempFileNames1);
            while (myTempFilesToDelete.Count > 1) {
                var smallestInds = GetSmallestFiles(nCores, myTempFilesToDelete);

                int M = smallestInds.Length / 2;
                var files1 = new string[M];
                var files2 = new string[M];
                for (int i = 0; i < M; i++) {
                    files1[i] = myTempFilesToDelete[smallestInds[i]];
                    // Pairs the smallest chosen file with the largest chosen one, the second
                    // smallest with the second largest, and so on, so the joined files stay of
                    // similar size.
                    files2[i] = myTempFilesToDelete[smallestInds[smallestInds.Length - i - 1]];
                }

                var jotModPep = new Work.JoinTmpModPeptideFiles(infoFolder,
                                                                folderName1, files1, files2, calculationType, useDotNetCore, profile, prefix);

                jotModPep.Start();

                foreach (var file2 in files2) {
                    myTempFilesToDelete.Remove(file2);
                }
            }

            return myTempFilesToDelete[0];
        }

        /// <summary>
        /// Orders all files by size and keeps the first entries, at most 2 * nCores of them,
        /// dropping the last one when the count is odd so that every kept file gets a partner.
        /// </summary>
        private static int[] GetSmallestFiles(int nCores, IList<string> tempFileNames1) {
            var fileSizes = GetFileSizes(tempFileNames1);
            var si = ArrayUtils.Order(fileSizes);

            if (si.Length > 2 * nCores) {
                si = ArrayUtils.SubArray(si, 2 * nCores);
            }
            if (si.Length % 2 == 1) {
                si = ArrayUtils.SubArray(si, si.Length - 1);
            }
            return si;
        }

        private static long[] GetFileSizes(IList<string> tempFileNames1) {
            var llen = new long[tempFileNames1.Count];
            for (int i = 0; i < llen.Length; i++) {
                var inf = new FileInfo(tempFileNames1[i]);
                llen[i] = inf.Length;
            }
            return llen;
        }

        /// <summary>
        /// Positions of the non-null peptides whose mass exactly equals smallest, in ascending
        /// order.
        /// </summary>
        internal static IList<int> GetIndices(IList<DatabaseModifiedPeptidePair> peptides, double smallest) {
            var indices = new List<int>();
            for (int j = 0; j < peptides.Count; j++) {
                if (peptides[j] != null && peptides[j].mass == smallest) {
                    indices.Add(j);
                }
            }
            return indices;
        }

        /// <summary>
        /// Smallest mass among the non-null peptides, or NaN when there are none.
        /// </summary>
        internal static double GetSmallest(IEnumerable<DatabaseModifiedPeptidePair> peptides) {
            var res = double.NaN;
            foreach (var pep in peptides.Where((p) => p != null)) {                
                if (double.IsNaN(res)) {
                    res = pep.mass;
                }
                else {
                    if (res > pep.mass) {
                        res = pep.mass;
                    }
                }
            }
            return res;
        }
        
        /// <summary>
        /// Merges two headered compact files by mass into a new file, deletes both inputs and moves
        /// the result to name1's name. The combined header spans both index ranges and holds the
        /// unique union of both hash tables, and every record is re-encoded against it. The output
        /// is ordered by mass only if both inputs are.
        /// </summary>
        public static void MergeFilesModPep(string name1, string name2, string folderName, int index, string prefix) {
            int ind1 = -1;
            int ind2 = -1;

            var mods1 = new List<DatabaseModifiedPeptidePair>();
            var mods2 = new List<DatabaseModifiedPeptidePair>();

            var reader1 = FileUtils.GetBinaryReader(name1);
            int biBits1 = reader1.ReadInt32();
            long min1 = reader1.ReadInt64();
            long max1 = reader1.ReadInt64();
            int hashBits1 = reader1.ReadInt32();
            int[] allHash1 = FileUtils.ReadInt32Array(reader1);

            var reader2 = FileUtils.GetBinaryReader(name2);
            int biBits2 = reader2.ReadInt32();
            long min2 = reader2.ReadInt64();
            long max2 = reader2.ReadInt64();
            int hashBits2 = reader2.ReadInt32();
            int[] allHash2 = FileUtils.ReadInt32Array(reader2);

            var minT = Math.Min(min1, min2);
            var maxT = Math.Max(max1, max2);

            var rangeT = maxT - minT;
            // Byte width for indices, from the combined range; for example a range of 70,000 needs
            // 3 bytes.
            int ntBits = Log256(rangeT);

            var hashCopy = ArrayUtils.UniqueValues(ArrayUtils.Concat(allHash1, allHash2));
            // The largest position in the combined hash table sets the hash byte width; a single
            // hash value gives 0 and so 1 byte.
            int nhBits = Log256(hashCopy.Length-1);
            // The prefix and index keep concurrent merges in the same folder from sharing a temp
            // name.
            var nName = folderName + Path.DirectorySeparatorChar + prefix + "tempi" + index;

            var writer = FileUtils.GetBinaryWriter(nName);
            writer.Write(ntBits);
            writer.Write(minT);
            writer.Write(maxT);
            writer.Write(nhBits);
            FileUtils.Write(hashCopy, writer);

            var toBeWritten = new List<DatabaseModifiedPeptidePair>();
            // Each input keeps its own batch list and position, both starting empty at -1, and is
            // decoded with its own header values.
            var pep1 = GetNextModPep(reader1, mods1, ref ind1, biBits1, min1, hashBits1, allHash1);
            var pep2 = GetNextModPep(reader2, mods2, ref ind2, biBits2, min2, hashBits2, allHash2);

            while (pep1 != null || pep2 != null) {
                if (pep1 == null) {
                    Write1(pep2, writer, toBeWritten, ntBits, minT, nhBits, hashCopy);
                    pep2 = GetNextModPep(reader2, mods2, ref ind2, biBits2, min2, hashBits2, allHash2);
                }
                else if (pep2 == null) {
                    Write1(pep1, writer, toBeWritten, ntBits, minT, nhBits, hashCopy);
                    pep1 = GetNextModPep(reader1, mods1, ref ind1, biBits1, min1, hashBits1, allHash1);
                }
                else if (pep1.mass == pep2.mass) {
                    Write1(pep1, writer, toBeWritten, ntBits, minT, nhBits, hashCopy);
                    Write1(pep2, writer, toBeWritten, ntBits, minT, nhBits, hashCopy);
                    pep1 = GetNextModPep(reader1, mods1, ref ind1, biBits1, min1, hashBits1, allHash1);
                    pep2 = GetNextModPep(reader2, mods2, ref ind2, biBits2, min2, hashBits2, allHash2);
                }
                else if (pep1.mass < pep2.mass) {
                    Write1(pep1, writer, toBeWritten, ntBits, minT, nhBits, hashCopy);
                    pep1 = GetNextModPep(reader1, mods1, ref ind1, biBits1, min1, hashBits1, allHash1);
                }
                else {
                    Write1(pep2, writer, toBeWritten, ntBits, minT, nhBits, hashCopy);
                    pep2 = GetNextModPep(reader2, mods2, ref ind2, biBits2, min2, hashBits2, allHash2);
                }
            }

            // Writes what Write1 left in the buffer below its flush size.
            if (toBeWritten.Count > 0) {
                Write2(toBeWritten, writer, ntBits, minT, nhBits, hashCopy);
                toBeWritten.Clear();
                toBeWritten = null;
            }

            writer.Close();
            reader1.Close();
            reader2.Close();

            // The inputs are deleted first so that name1 is free for the move.
            File.Delete(name1);
            File.Delete(name2);
            bool suc = false;
            int iter = 0;
            // The move is retried every 500 ms and the exception rethrown after the hundredth
            // failure.
            while (!suc) {
                try {
                    File.Move(nName, name1);
                    suc = true;
                }
                catch (Exception) {
                    System.Threading.Thread.Sleep(500);
                    iter++;
                    if (iter >= 100) {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Writes a headered compact file from three parallel lists that must be the same length:
        /// position i of each list gives one record. The header holds the index byte width, the
        /// minimum and maximum index, the hash byte width and the unique hash values; the records
        /// are written in list order.
        /// </summary>
        internal static void WriteBin(string binFilename, IList<long> ind1, IList<double> m1, IList<int> hash1) {
            long minInd, maxInd;
            ArrayUtils.MinMax(ind1, out minInd, out maxInd);
            var rngInd = maxInd - minInd;
            int biBits = Log256(rngInd);

            var hashVals = ArrayUtils.UniqueValues(hash1);

            int hashBits = Log256(hashVals.Length - 1);

            var writer = FileUtils.GetBinaryWriter(binFilename);
            writer.Write(biBits);
            writer.Write(minInd);
            writer.Write(maxInd);
            writer.Write(hashBits);
            FileUtils.Write(hashVals, writer);

            for (int i = 0; i < ind1.Count; i++) {
                var dmpp = new DatabaseModifiedPeptidePair(ind1[i], m1[i], hash1[i]);
                dmpp.Write(writer, biBits, minInd, hashBits, hashVals);
            }
            writer.Close();
        }

        /// <summary>
        /// Number of bytes needed for a non-negative value: the smallest n with r below 256 to the
        /// power n. Examples: 255 gives 1, 256 gives 2, 65,536 gives 3; zero gives 1.
        /// </summary>
        private static int Log256(long r) {
            if (r == 0) {
                return 1;
            }
            var rng = 256L;
            for (int i = 0; i < 8; i++) {
                if (r < rng) {
                    return i + 1;
                }
                rng *= 256;
            }
            throw new Exception("Never get here.");
        }

        /// <summary>
        /// Buffers one record and writes the whole buffer once it exceeds maxPep entries, so writes
        /// happen in large batches.
        /// </summary>
        private static void Write1(DatabaseModifiedPeptidePair pep, BinaryWriter writer, List<DatabaseModifiedPeptidePair> toBeWritten, int bytesPerNumInd, long minInd,
                                   int bytesPerNumHash, int[] allHashVals) {
            toBeWritten.Add(pep);
            if (toBeWritten.Count > maxPep) {
                Write2(toBeWritten, writer, bytesPerNumInd, minInd, bytesPerNumHash, allHashVals);
                toBeWritten.Clear();
            }
        }

        private static void Write2(IEnumerable<DatabaseModifiedPeptidePair> toBeWritten, BinaryWriter writer, int bytesPerNumInd, long minInd,
                                   int bytesPerNumHash, int[] allHashVals) {
            foreach (var peptide in toBeWritten) {
                peptide.Write(writer, bytesPerNumInd, minInd, bytesPerNumHash, allHashVals);
            }
        }

        /// <summary>
        /// Returns the next record of one input, reading ahead in batches of up to maxPep. index
        /// points into list; once it passes the end, the list is cleared and refilled from the
        /// reader and index restarts at 0. At the end of the input it returns null and leaves index
        /// at -1 with an empty list.
        /// </summary>
        private static DatabaseModifiedPeptidePair GetNextModPep(BinaryReader reader, IList<DatabaseModifiedPeptidePair> list, ref int index, int bytesPerNumInd,
                                                                 long minInd, int bytesPerNumHash, int[] allHashVals) {
            index++;
            if (index < list.Count) {
                return list[index];
            }
            list.Clear();

            DatabaseModifiedPeptidePair mp;
            while ((mp = DatabaseModifiedPeptidePair.Read(reader, bytesPerNumInd, minInd, bytesPerNumHash, allHashVals)) != null) {
                list.Add(mp);
                if (list.Count >= maxPep) {
                    break;
                }
            }

            if (list.Count > 0) {
                index = 0;
                return list[0];
            }
            else {
                index = -1;
                return null;
            }
        }

        /// <summary>
        /// Applies variable modifications to the peptides at positions fromInd up to but not
        /// including toInd and stores those within the maximum peptide mass. The resulting per-bin
        /// files carry the prefix tmpModPeptides plus index, and their names are listed in
        /// tmpPeptideFiles plus index, the file ReadTmpFileNamesBins reads later.
        /// </summary>
        public static void ApplyVariableModificationsImpl(string folder, long fromInd, long toInd, int index,
                                                CalculationType calculationType, bool useDotNetCore, bool profile) {
            System.Threading.Thread.Sleep(500);
            double maxPepMass;
            Modification[] vvMods;
            bool hasAddtlVarMods;
            Modification[][] addlVmods;
            int[][] additionalProteinIndices; Modification[] vMods; Modification[] mMods; Modification2[][] lMods;
            bool hasDependentMods;
            Modification2[][][] dependentMods;
            int maxMods;
            Dictionary<char, double> fixedMasses;
            Modification fixedNtermMod;
            Modification fixedCtermMod;
            ReadParametersModPepSet(folder, out vvMods, out hasAddtlVarMods, out addlVmods, out additionalProteinIndices, out vMods, out mMods, out lMods,
                                    out hasDependentMods, out dependentMods, out maxMods, out fixedMasses, out fixedNtermMod, out fixedCtermMod,
                                    out maxPepMass);
            
            var peptideSet = GetPeptideSet(folder, calculationType, useDotNetCore, profile);
            var modifiedPeptideSet = new ModifiedPeptideSetCreator(folder, "tmpModPeptides" + index + "_");

            // Peptides are read one after another from this position, so the loop sees positions
            // fromInd to toInd - 1 in order.
            peptideSet.PositionAt(fromInd);
            for (var i = fromInd; i < toInd; i++) {                               
                var pep = DatabasePeptidePair.Read(peptideSet.dataReader);

                // The loop position i is passed along with each peptide to ApplyVarMods.
                var modPep = pep.ApplyVarMods(vvMods, hasAddtlVarMods, addlVmods, additionalProteinIndices,
                                 vMods, mMods, lMods, i, hasDependentMods, dependentMods, maxMods, fixedMasses, fixedNtermMod,
                                 fixedCtermMod);

                // Modified forms above the maximum peptide mass read from the parameters are
                // dropped.
                foreach (var m in modPep.Where((m) => m.mass <= maxPepMass)) {
                    modifiedPeptideSet.Add(m);
                }
            }
            // The file-name listing is written only after Finish.
            modifiedPeptideSet.Finish();

            WriteFileNames(folder, index, modifiedPeptideSet);

            System.Threading.Thread.Sleep(500);
        }

        /// <summary>
        /// Rebuilds the peptide set from the settings in the folder's tmpParametersPep file through
        /// a PeptideListController for the search folder.
        /// </summary>
        private static PeptideSet GetPeptideSet(string folder, CalculationType calculationType, bool useDotNetCore, bool profile) {            
            string searchFolder;
            FastaFileInfo[] fastaFiles;
            FastaFileInfo[] fastaFilesPg;
            DecoyMode decoyMode;
            string specialAas;
            bool includeContaminants;
            string[] enzymes;
            EnzymeMode enzymeMode;
            bool independentEnzymes;
            int maxMissedCleavages;
            string[] fixedMods;
            int minPepLenNoEnzyme;
            int maxPepLenNoEnzyme;
            int nCores;
            string infoFolder;
            VariationMode variationMode;
            bool disableMd5;
            ReadParametersPeptideSet(folder, out searchFolder, out fastaFiles, out fastaFilesPg, out decoyMode, out specialAas, out includeContaminants,
                                  out enzymes, out enzymeMode, out independentEnzymes, out maxMissedCleavages, out fixedMods, out minPepLenNoEnzyme, out maxPepLenNoEnzyme,
                                  out nCores, out infoFolder, out variationMode, out disableMd5);
            
            var peptideListController = new PeptideListController(searchFolder);
            var peptideSet = peptideListController.GetPeptideSet(searchFolder, fastaFiles, fastaFilesPg, ProteinUtil.GetDecoyStrategy(decoyMode, specialAas),
                includeContaminants, enzymes, enzymeMode, independentEnzymes, maxMissedCleavages, fixedMods,
                minPepLenNoEnzyme, maxPepLenNoEnzyme, nCores, infoFolder, 
                calculationType, useDotNetCore, profile, variationMode, disableMd5);

            return peptideSet;
        }

        /// <summary>
        /// Writes the mass-bin file listing of one ModifiedPeptideSetCreator to tmpPeptideFiles
        /// plus index, the layout ReadTmpFileNamesBins parses.
        /// </summary>
        public static void WriteFileNames(string folder, int index, ModifiedPeptideSetCreator modifiedPeptideSet) {
            using (var writer = new StreamWriter(folder + Path.DirectorySeparatorChar + "tmpPeptideFiles" + index)) {
                modifiedPeptideSet.WriteFileNamesMassBins(writer);
                writer.Flush();
                writer.Close();
            }            
        }

        /// <summary>
        /// Reads tmpParametersPep field by field by position, so the file must hold the fields in
        /// exactly this order. Comma-separated lists that are empty become empty arrays.
        /// </summary>
        private static void ReadParametersPeptideSet(string folder, out string searchFolder, out FastaFileInfo[] fastaFiles, out FastaFileInfo[] fastaFilesPg,
            out DecoyMode decoyMode, out string specialAas, out bool includeContaminants, out string[] enzymes, out EnzymeMode enzymeMode,
            out bool independentEnzymes, out int maxMissedCleavages, out string[] fixedMods, out int minPepLenNoEnzyme, out int maxPepLenNoEnzyme, out int nCores,
            out string infoFolder, out VariationMode variationMode, out bool disableMd5) {
            var reader = new StreamReader(folder + Path.DirectorySeparatorChar + "tmpParametersPep");
            var temp = reader.ReadLine().Trim();
            // Only this fixed-modification line is trimmed before splitting; the enzyme line is
            // split as read.
            fixedMods = temp.Length > 0 ? temp.Split(',') : new string[0];
            nCores = int.Parse(reader.ReadLine());
            searchFolder = reader.ReadLine();            
            infoFolder = reader.ReadLine();            
            // Each ReadFastaFiles call consumes its own block of lines, so the two calls must stay
            // in this order.
            fastaFiles = ProteinUtil.ReadFastaFiles(reader);            
            fastaFilesPg = ProteinUtil.ReadFastaFiles(reader);            
            decoyMode = AndromedaParams.StringToDecoyMode(reader.ReadLine());
            specialAas = reader.ReadLine();
            includeContaminants = bool.Parse(reader.ReadLine());
            temp = reader.ReadLine();
            enzymes = temp.Length > 0 ? temp.Split(',') : new string[0];
            temp = reader.ReadLine();
            enzymeMode = AndromedaParams.StringToEnzymeMode(temp);
            independentEnzymes = bool.Parse(reader.ReadLine());
            temp = reader.ReadLine();
            variationMode = AndromedaParams.StringToVariationMode(temp);
            maxMissedCleavages = int.Parse(reader.ReadLine());
            minPepLenNoEnzyme = int.Parse(reader.ReadLine());
            maxPepLenNoEnzyme = int.Parse(reader.ReadLine());
            disableMd5 = bool.Parse(reader.ReadLine());
            reader.Close();            
        }

        /// <summary>
        /// Reads tmpParametersModPep by position and turns the names into modification objects.
        /// Names of the two plain variable lists that are not in Tables.Modifications throw with
        /// the missing name. Additional protein indices and additional modifications stay null
        /// unless hasAddtlVarMods is set, and a missing label list gives an empty array.
        /// </summary>
        private static void ReadParametersModPepSet(string folder, out Modification[] vvMods, out bool hasAddtlVarMods, out Modification[][] addlVmods,
                                                    out int[][] additionalProteinIndices, out Modification[] vMods,
                                                    out Modification[] mMods, out Modification2[][] lMods, out bool hasDependentMods, out Modification2[][][] dependentMods, out int maxMods,
                                                    out Dictionary<char, double> fixedMasses, out Modification fixedNtermMod, out Modification fixedCtermMod,
                                                    out double maxPepMass) {

            var reader = new StreamReader(folder + Path.DirectorySeparatorChar + "tmpParametersModPep");
            var temp = reader.ReadLine();
            var vModStrs = temp.Length > 0 ? temp.Split(',') : new string[0];
            temp = reader.ReadLine();
            var mModStrs = temp.Length > 0 ? temp.Split(',') : new string[0];
            // Splits the line on semicolons and then on commas into nested string arrays; a null
            // result is handled below.
            var lModStrsAll = StringUtils.Split(';', ',', reader.ReadLine());
            maxMods = int.Parse(reader.ReadLine());
            maxPepMass = Parser.Double(reader.ReadLine());            
            hasAddtlVarMods = bool.Parse(reader.ReadLine());
            var addlVmodStrsAll = StringUtils.Split(';', ',', reader.ReadLine());
            var additionalProteinsAll = StringUtils.Split(';', ',', reader.ReadLine());
            // These later fields are read only to build the protein set for the additional
            // variable modifications.
            temp = reader.ReadLine().Trim();
            var fixedMods = temp.Length > 0 ? temp.Split(',') : new string[0];
            var fModProteins = reader.ReadLine();
            var fastaFiles = ProteinUtil.ReadFastaFiles(reader);
            var contaminantFiles = ProteinUtil.ReadFastaFiles(reader);
            var decoyMode = AndromedaParams.StringToDecoyMode(reader.ReadLine());
            var specialAas = reader.ReadLine();
            var includeContaminants = bool.Parse(reader.ReadLine());
            var independentEnzymes = bool.Parse(reader.ReadLine());
            reader.Close();            

            // Fixed masses and terminal fixed modifications are derived from the same
            // fixed-modification names.
            fixedMasses = MolUtil.GetConflictingModMasses(fixedMods);
            MolUtil.GetTerminalModifications(fixedMods, out fixedNtermMod, out fixedCtermMod);

            additionalProteinIndices = null;

            vMods = new Modification[vModStrs.Length];
            for (int i = 0; i < vMods.Length; i++) {
                if (!Tables.Modifications.ContainsKey(vModStrs[i])) {
                    throw new Exception("Cannot find the variable modification: " + vModStrs[i]);
                }
                vMods[i] = Tables.Modifications[vModStrs[i]];
            }

            mMods = new Modification[mModStrs.Length];
            for (int i = 0; i < mMods.Length; i++) {
                if (!Tables.Modifications.ContainsKey(mModStrs[i])) {
                    throw new Exception("Cannot find the variable modification: " + mModStrs[i]);
                }
                mMods[i] = Tables.Modifications[mModStrs[i]];
            }

            addlVmods = null;
            var peptideListController = new PeptideListController(fModProteins);
            if (hasAddtlVarMods) {
                var proteins = peptideListController.GetProteinSet(fastaFiles, contaminantFiles, ProteinUtil.GetDecoyStrategy(decoyMode, specialAas),
                                                                   includeContaminants, independentEnzymes);
                additionalProteinIndices = new int[additionalProteinsAll.Length][];
                for (int i = 0; i < additionalProteinIndices.Length; i++) {
                    // GetProteinIndices binary-searches these names, so each list must be sorted
                    // in ordinal-compatible default string order.
                    additionalProteinIndices[i] = GetProteinIndices(additionalProteinsAll[i], proteins);
                }
                addlVmods = new Modification[addlVmodStrsAll.Length][];
                for (int i = 0; i < addlVmods.Length; i++) {
                    addlVmods[i] = new Modification[addlVmodStrsAll[i].Length];
                    for (int j = 0; j < addlVmodStrsAll[i].Length; j++) {
                        addlVmods[i][j] = Tables.Modifications[addlVmodStrsAll[i][j]];
                    }
                }
            }

            if (lModStrsAll == null) {
                lMods = new Modification2[0][];
            }
            else {
                lMods = new Modification2[lModStrsAll.Length][];
                for (int i = 0; i < lMods.Length; i++) {
                    lMods[i] = new Modification2[lModStrsAll[i].Length];
                    for (int j = 0; j < lMods[i].Length; j++) {
                        lMods[i][j] = new Modification2(lModStrsAll[i][j]);
                    }
                }
            }
            
            // The combined list holds vMods followed by mMods.
            vvMods = ArrayUtils.Concat(vMods, mMods);

            // Dependent modifications are derived from the label groups and the combined variable
            // list.
            Modification2[][][] tempDependentMods;
            (tempDependentMods, hasDependentMods) = PepUtils.CreateDependentMods(lMods, vvMods);
            
            dependentMods = tempDependentMods;
        }

        /// <summary>
        /// Positions in proteinSet whose name, with the REV__ prefix length removed for decoys, is
        /// found in proteins. A target and its decoy therefore both match the same listed name.
        /// Array.BinarySearch only finds names reliably if proteins is sorted by default string
        /// comparison. Positions are returned in ascending order.
        /// </summary>
        public static int[] GetProteinIndices(string[] proteins, ProteinSet proteinSet) {
            var ins = new List<int>();
            for (int j = 0; j < proteinSet.Count; j++) {
                var nme = proteinSet.GetName(j);
                if (proteinSet.Get(j).Decoy) {
                    nme = nme.Substring("REV__".Length);
                }
                if (Array.BinarySearch(proteins, nme) >= 0) {
                    ins.Add(j);
                }
            }
            return ins.ToArray();
        }
    }
}
