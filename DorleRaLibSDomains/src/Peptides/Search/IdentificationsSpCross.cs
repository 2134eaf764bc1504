/*
 * Holds crosslink search candidates as six parallel per-entry arrays: scan number, multiplet
 * index, a candidate list ordered by score, fixed modification codes, and two flags about the top
 * candidate. All six share one position per entry. Data comes either from queries in the
 * constructor or from a binary file through Read, which most accessors call while their array is
 * still null; Write stores the same layout. The constructor and Merge order entries by multiplet
 * index and pass them through Reduce, so each index keeps only its highest-scoring entry. Extract,
 * Merge and SetData replace the arrays and must keep them equal in length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Num;
using BaseLibS.Util;
using MsLib.Search;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Search
{
    public class IdentificationsSpCross
    {
        /// <summary>
        /// Read and Write use this path; Dispose keeps it so the data can be loaded again, while
        /// DeepDispose clears it.
        /// </summary>
        private string filePath;
        private int[] scanNumbers;
        /// <summary>
        /// For each entry, the candidates in descending score order; every accessor treats position
        /// 0 as the best match, so the constructor drops entries that have no candidates.
        /// </summary>
        private AndromedaPeptide[][] peptides;
        public ushort[][] FixedModifications { get; private set; }
        /// <summary>
        /// True when the top candidate of the entry passes IsForward for the protein set given at
        /// construction or to SetIsHighestScoringCorrect.
        /// </summary>
        private bool[] isHighestScoringCorrect;
        /// <summary>
        /// Stays false from the query constructor until SetIsHighestScoringHalfDecoy fills it; Read
        /// and SetData load stored values.
        /// </summary>
        private bool[] isHighestScoringHalfDecoy;
        /// <summary>
        /// Taken from the query Index; it is both the sort key and the grouping key Reduce uses to
        /// collapse duplicates.
        /// </summary>
        private int[] multipletIndices;

        /// <summary>
        /// Lazy form: only the path is set, and the arrays stay null until an accessor triggers
        /// Read. A null path throws at once.
        /// </summary>
        internal IdentificationsSpCross(string filePath)
        {
            this.filePath = filePath ?? throw new Exception("Attempt to construct Identifications with null FilePath.");
        }
        internal IdentificationsSpCross(IList<AndromedaQuerySp> queries, string filePath, ProteinSet proteinSet)
        {
            this.filePath = filePath ?? throw new Exception("Attempt to construct Identifications with null FilePath.");
            scanNumbers = new int[queries.Count];
            multipletIndices = new int[queries.Count];
            peptides = new AndromedaPeptide[queries.Count][];
            FixedModifications = new ushort[queries.Count][];
            for (int i = 0; i < scanNumbers.Length; i++)
            {
                multipletIndices[i] = queries[i].Index;
            }
            // Sorting by Index puts queries with equal indices next to each other, which Reduce
            // needs because it only compares neighbouring entries.
            int[] order = ArrayUtils.Order(multipletIndices);
            multipletIndices = ArrayUtils.SubArray(multipletIndices, order);
            queries = ArrayUtils.SubArray(queries, order);
            for (int i = 0; i < queries.Count; i++)
            {
                peptides[i] = queries[i].GetPeptides();
                FixedModifications[i] = (ushort[])queries[i].FixedMods;
                double[] scores = new double[peptides[i].Length];
                for (int j = 0; j < scores.Length; j++)
                {
                    // Scores are negated so that an ascending order puts the highest score at
                    // position 0; for example, scores 10, 30, 20 become -10, -30, -20, giving the
                    // order 30, 20, 10.
                    scores[j] = -peptides[i][j].Score;
                }
                int[] sortIndices = ArrayUtils.Order(scores);
                peptides[i] = ArrayUtils.SubArray(peptides[i], sortIndices);
                scanNumbers[i] = queries[i].ScanNum;
                multipletIndices[i] = queries[i].Index;
            }



            // Entries with no candidates are removed here because IsHighestScoringCorrect and
            // Reduce both read position 0 and would fail on an empty list.
            List<int> indices = new List<int>();
            for (int i = 0; i < scanNumbers.Length; i++)
            {
                if (peptides[i].Length > 0)
                {
                    indices.Add(i);
                }            
            }

            int[] validIndices = indices.ToArray();
            scanNumbers = ArrayUtils.SubArray(scanNumbers, validIndices);
            multipletIndices = ArrayUtils.SubArray(multipletIndices, validIndices);
            peptides = ArrayUtils.SubArray(peptides, validIndices);
            FixedModifications = ArrayUtils.SubArray(FixedModifications, validIndices);


            // The half-decoy flags are only allocated here (all false); they need a separate
            // SetIsHighestScoringHalfDecoy call.
            isHighestScoringCorrect = new bool[scanNumbers.Length];
            isHighestScoringHalfDecoy = new bool[scanNumbers.Length];
            for (int i = 0; i < isHighestScoringCorrect.Length; i++)
            {
                isHighestScoringCorrect[i] = IsHighestScoringCorrect(i, proteinSet);
            }

            // Keeps one entry per multiplet index, namely the one whose top candidate has the
            // highest score.
            Reduce(multipletIndices, scanNumbers, peptides, FixedModifications, isHighestScoringCorrect, isHighestScoringHalfDecoy,
                out multipletIndices, out scanNumbers, out peptides, out var modifications, out isHighestScoringCorrect, out isHighestScoringHalfDecoy);
            FixedModifications = modifications;

        }

        internal CrosslinkIdentificationType GetCrosslinkIdentificationType(int index)
        {
            if (peptides == null)
            {
                Read();
            }
            // The type is judged from the top-scoring candidate alone.
            return AndromedaEnhancementCross.GetCrosslinkIdentificationType(peptides[index][0]);
        }

        /// <summary>
        /// Returns the position of the first dipeptide candidate, or -1 when there is none. It does
        /// not call Read, so the candidates must already be loaded.
        /// </summary>
        internal int GetFirstDipepIndex(int ind)
        {
            AndromedaPeptide[] peps = peptides[ind];
            for (int i = 0; i < peps.Length; i++)
            {
                if (peps[i].IsDipeptide)
                {
                    return i;
                }
            }
            return -1;
        }

        internal AndromedaPeptide GetBestAndromedePeptide(int index)
        {
            if (peptides == null)
            {
                Read();
            }
            return peptides[index][0];
        }

        /// <summary>
        /// Recomputes the flag for every entry, for example after the protein set used to judge
        /// forward matches has changed.
        /// </summary>
        internal void SetIsHighestScoringCorrect(ProteinSet proteinSet)
        {
            for (int i = 0; i < isHighestScoringCorrect.Length; i++)
            {
                isHighestScoringCorrect[i] = IsHighestScoringCorrect(i, proteinSet);
            }
        }

        /// <summary>
        /// Only the top candidate decides the flag.
        /// </summary>
        private bool IsHighestScoringCorrect(int index, ProteinSet proteinSet)
        {
            AndromedaPeptide[] peptides = GetPeptidesAt(index);
            return peptides[0].IsForward(proteinSet);
        }

        internal void SetIsHighestScoringHalfDecoy(ProteinSet proteinSet)
        {
            for (int i = 0; i < isHighestScoringHalfDecoy.Length; i++)
            {
                isHighestScoringHalfDecoy[i] = IsHighestScoringHalfDecoy(i, proteinSet);
            }
        }
        private bool IsHighestScoringHalfDecoy(int index, ProteinSet proteinSet)
        {
            AndromedaPeptide[] peptides = GetPeptidesAt(index);
            return peptides[0].IsHalfDecoy(proteinSet);
        }
        /// <summary>
        /// Returns the live array, so changes made by the caller alter this object's state.
        /// </summary>
        internal bool[] HighestScoringCorrect { get { return isHighestScoringCorrect; } }
        internal bool IsHighestScoringCorrect(int index)
        {
            return isHighestScoringCorrect[index];
        }
        internal bool[] HighestScoringHalfDecoy { get { return isHighestScoringHalfDecoy; } }
        internal bool IsHighestScoringHalfDecoy(int index)
        {
            return isHighestScoringHalfDecoy[index];
        }

        /// <summary>
        /// Reading the count loads the file when the data is not yet in memory.
        /// </summary>
        internal int Count
        {
            get
            {
                if (scanNumbers == null)
                {
                    Read();
                }
                return scanNumbers.Length;
            }
        }

        internal int[] ScanNumbers
        {
            get
            {
                if (scanNumbers == null)
                {
                    Read();
                }
                return scanNumbers;
            }
        }

        /// <summary>
        /// Loads the file only when the multiplet indices are null, and it checks a different field
        /// than Count does.
        /// </summary>
        internal int[] MultipletIndices
        {
            get
            {
                if (multipletIndices == null)
                {
                    Read();
                }
                return multipletIndices;
            }
        }
        /// <summary>
        /// Write-only; the next Read or the parameterless Write uses the new path.
        /// </summary>
        internal string FilePath
        {
            set { filePath = value; }
        }

        internal AndromedaPeptide[] GetPeptidesAt(int index)
        {
            if (peptides == null)
            {
                Read();
            }
            return peptides[index];
        }

        internal double GetHighestScore(int index)
        {
            if (peptides == null)
            {
                Read();
            }
            return peptides[index][0].Score;
        }

        /// <summary>
        /// The top score minus the score of the first later candidate whose first sequence differs
        /// from the top one. Example: A 50, A 45, B 30 gives 50 - 30 = 20. If every candidate
        /// shares the top sequence, the second score stays 0 and the delta equals the top score.
        /// </summary>
        internal double GetDeltaScore(int index)
        {
            if (peptides == null)
            {
                Read();
            }
            AndromedaPeptide[] peptidesAtIndex = peptides[index];
            double firstScore = peptidesAtIndex[0].Score;
            string sequence = peptidesAtIndex[0].Peptide1.Sequence;
            double secondScore = 0;
            for (int i = 1; i < peptidesAtIndex.Length; i++)
            {
                if (peptidesAtIndex[0].IsDipeptide && peptidesAtIndex[i].IsDipeptide && !peptidesAtIndex[i].Peptide1.Sequence.Equals(sequence) && !peptidesAtIndex[i].Peptide2.Sequence.Equals(peptidesAtIndex[0].Peptide2.Sequence))
                {
                    secondScore = peptidesAtIndex[i].Score;
                    break;
                }
                if (!peptidesAtIndex[i].Peptide1.Sequence.Equals(sequence))
                {
                    secondScore = peptidesAtIndex[i].Score;
                    break;
                }

            }
            return firstScore - secondScore;
        }


        public string GetBestSequence1(int index)
        {
            if (peptides == null)
            {
                Read();
            }
            return peptides[index][0].Peptide1.Sequence;
        }

        public string GetBestSequence2(int index)
        {
            if (peptides == null)
            {
                Read();
            }
            return peptides[index][0].Peptide2.Sequence;
        }

        /// <summary>
        /// Loads all six arrays, replacing whatever is in memory. A missing file yields empty
        /// arrays, so Count is 0 instead of an exception.
        /// </summary>
        internal void Read()
        {
            if (!File.Exists(filePath))
            {
                scanNumbers = new int[0];
                multipletIndices = new int[0];
                isHighestScoringCorrect = new bool[0];
                isHighestScoringHalfDecoy = new bool[0];
                peptides = new AndromedaPeptide[0][];
                FixedModifications = new ushort[0][];
                return;
            }
            using (var reader = FileUtils.GetBinaryReader(filePath))
            {
                // Layout: an entry count, then for each entry the scan number, multiplet index,
                // candidate count and candidates, then the modification count and ushort codes,
                // then the two flags. Write must produce exactly this order.
                int length = reader.ReadInt32();
                scanNumbers = new int[length];
                multipletIndices = new int[length];
                peptides = new AndromedaPeptide[length][];
                FixedModifications = new ushort[length][];
                isHighestScoringCorrect = new bool[length];
                isHighestScoringHalfDecoy = new bool[length];
                for (int i = 0; i < scanNumbers.Length; i++)
                {
                    scanNumbers[i] = reader.ReadInt32();
                    multipletIndices[i] = reader.ReadInt32();
                    int length2 = reader.ReadInt32();
                    peptides[i] = new AndromedaPeptide[length2];
                    for (int j = 0; j < peptides[i].Length; j++)
                    {
                        peptides[i][j] = new AndromedaPeptide(reader);
                    }
                    length2 = reader.ReadInt32();
                    FixedModifications[i] = new ushort[length2];
                    for (int j = 0; j < FixedModifications[i].Length; j++)
                    {
                        FixedModifications[i][j] = reader.ReadUInt16();
                    }
                    // The flags are restored as stored, not recomputed against a protein set.
                    isHighestScoringCorrect[i] = reader.ReadBoolean();
                    isHighestScoringHalfDecoy[i] = reader.ReadBoolean();
                }
                reader.Close();
            }
        }

        /// <summary>
        /// Redirects the object to the new path, so later lazy loads read the file just written.
        /// </summary>
        internal void Write(string fullPath)
        {
            this.filePath = fullPath;
            Write();
        }

        internal void Write()
        {
            // Removes any existing file at the path before the writer is opened.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            using (BinaryWriter writer = FileUtils.GetBinaryWriter(filePath))
            {
                // This field order mirrors Read; changing either side alone makes stored files
                // unreadable.
                writer.Write(scanNumbers.Length);
                for (int i = 0; i < scanNumbers.Length; i++)
                {
                    writer.Write(scanNumbers[i]);
                    writer.Write(multipletIndices[i]);
                    writer.Write(peptides[i].Length);
                    for (int j = 0; j < peptides[i].Length; j++)
                    {
                        peptides[i][j].Write(writer);
                    }
                    writer.Write(FixedModifications[i].Length);
                    for (int j = 0; j < FixedModifications[i].Length; j++)
                    {
                        writer.Write(FixedModifications[i][j]);
                    }
                    writer.Write(isHighestScoringCorrect[i]);
                    writer.Write(isHighestScoringHalfDecoy[i]);
                }
                writer.Flush();
                writer.Close();
            }
        }


        /// <summary>
        /// Replaces only the candidate lists; the other arrays are not touched, so the new lists
        /// must match them in length and order.
        /// </summary>
        internal void SetData(AndromedaPeptide[][] peptidesIn)
        {
            peptides = peptidesIn;
        }
        /// <summary>
        /// Adopts the given arrays by reference without sorting or reducing them.
        /// </summary>
        internal void SetData(AndromedaPeptide[][] peptidesIn, int[] multipletIn, int[] scanNumbersIn, ushort[][] fixedModificationsIn, bool[] isHighestScoringCorrectIn, bool[] isHighestScoringHalfDecoyIn)
        {
            peptides = peptidesIn;
            multipletIndices = multipletIn;
            scanNumbers = scanNumbersIn;
            FixedModifications = fixedModificationsIn;
            isHighestScoringCorrect = isHighestScoringCorrectIn;
            isHighestScoringHalfDecoy = isHighestScoringHalfDecoyIn;
        }

        /// <summary>
        /// Selects the same positions from all six arrays so they stay aligned. This needs loaded
        /// arrays, since it does not call Read.
        /// </summary>
        internal void Extract(int[] indices)
        {
            scanNumbers = ArrayUtils.SubArray(scanNumbers, indices);
            multipletIndices = ArrayUtils.SubArray(multipletIndices, indices);
            peptides = ArrayUtils.SubArray(peptides, indices);
            FixedModifications = ArrayUtils.SubArray(FixedModifications, indices);
            isHighestScoringCorrect = ArrayUtils.SubArray(isHighestScoringCorrect, indices);
            isHighestScoringHalfDecoy = ArrayUtils.SubArray(isHighestScoringHalfDecoy, indices);
        }

        /// <summary>
        /// The key is built from the top-scoring candidate only.
        /// </summary>
        public ModificationKey GetMods(int index)
        {
            if (peptides == null)
            {
                Read();
            }
            return new ModificationKey(peptides[index][0]);
        }

        public double GetSecondDimension(int index)
        {
            if (peptides == null)
            {
                Read();
            }
            return peptides[index][0].GetSecondDimension();
        }

        /// <summary>
        /// Drops the in-memory data but keeps the file path, so the accessors that check
        /// scanNumbers or peptides reload from file. The multiplet indices are left in place.
        /// </summary>
        public void Dispose()
        {
            scanNumbers = null;
            if (peptides != null)
            {
                for (int i = 0; i < peptides.Length; i++)
                {
                    for (int j = 0; j < peptides[i].Length; j++)
                    {
                        peptides[i][j] = null;
                    }
                    peptides[i] = null;
                }
            }
            peptides = null;
            if (FixedModifications != null)
            {
                for (int i = 0; i < FixedModifications.Length; i++)
                {
                    FixedModifications[i] = null;
                }
            }
            FixedModifications = null;
            isHighestScoringCorrect = null;
            isHighestScoringHalfDecoy = null;
        }
        /// <summary>
        /// Also calls Dispose on each candidate and clears the path; a later Read then finds no
        /// file and yields empty arrays.
        /// </summary>
        internal void DeepDispose()
        {
            filePath = null;
            scanNumbers = null;
            if (peptides != null)
            {
                for (int i = 0; i < peptides.Length; i++)
                {
                    if (peptides[i] != null)
                    {
                        for (int j = 0; j < peptides[i].Length; j++)
                        {
                            if (peptides[i][j] != null)
                            {
                                peptides[i][j].Dispose();
                                peptides[i][j] = null;
                            }
                        }
                        peptides[i] = null;
                    }
                }
            }
            peptides = null;
            if (FixedModifications != null)
            {
                for (int i = 0; i < FixedModifications.Length; i++)
                {
                    FixedModifications[i] = null;
                }
                FixedModifications = null;
            }
            isHighestScoringCorrect = null;
            isHighestScoringHalfDecoy = null;
        }
        /// <summary>
        /// Adds another set of entries. When both sides are unloaded or null, this set becomes
        /// empty. When the other set is null or unloaded, nothing changes. When this set is
        /// unloaded, it takes the other set's arrays. Otherwise the two are joined, sorted and
        /// reduced.
        /// </summary>
        internal void Merge(IdentificationsSpCross other)
        {
            if (scanNumbers == null && other == null)
            {
                scanNumbers = new int[0];
                peptides = new AndromedaPeptide[0][];
                multipletIndices = new int[0];
                FixedModifications = new ushort[0][];
                isHighestScoringCorrect = new bool[0];
                isHighestScoringHalfDecoy = new bool[0];
                return;
            }
            if (other?.scanNumbers == null)
                return;
            // Takes the other set's arrays by reference and only sorts them, without calling
            // Reduce, so duplicate multiplet indices from the other set remain.
            if (scanNumbers == null)
            {
                scanNumbers = other.scanNumbers;
                peptides = other.peptides;
                multipletIndices = other.multipletIndices;
                FixedModifications = other.FixedModifications;
                isHighestScoringCorrect = other.isHighestScoringCorrect;
                isHighestScoringHalfDecoy = other.isHighestScoringHalfDecoy;
                int[] orderMqCenterSorting = ArrayUtils.Order(multipletIndices);
                scanNumbers = ArrayUtils.SubArray(scanNumbers, orderMqCenterSorting);
                peptides = ArrayUtils.SubArray(peptides, orderMqCenterSorting);
                multipletIndices = ArrayUtils.SubArray(multipletIndices, orderMqCenterSorting);
                FixedModifications = ArrayUtils.SubArray(FixedModifications, orderMqCenterSorting);
                isHighestScoringCorrect = ArrayUtils.SubArray(isHighestScoringCorrect, orderMqCenterSorting);
                isHighestScoringHalfDecoy = ArrayUtils.SubArray(isHighestScoringHalfDecoy, orderMqCenterSorting);
                return;
            }

            scanNumbers = ArrayUtils.Concat(scanNumbers, other.scanNumbers);
            peptides = ArrayUtils.Concat(peptides, other.peptides);
            multipletIndices = ArrayUtils.Concat(multipletIndices, other.multipletIndices);
            FixedModifications = ArrayUtils.Concat(FixedModifications, other.FixedModifications);
            isHighestScoringCorrect = ArrayUtils.Concat(isHighestScoringCorrect, other.isHighestScoringCorrect);
            isHighestScoringHalfDecoy = ArrayUtils.Concat(isHighestScoringHalfDecoy, other.isHighestScoringHalfDecoy);

            // Joining can leave equal multiplet indices far apart, so sorting must come before
            // Reduce.
            int[] order = ArrayUtils.Order(multipletIndices);
            scanNumbers = ArrayUtils.SubArray(scanNumbers, order);
            peptides = ArrayUtils.SubArray(peptides, order);
            multipletIndices = ArrayUtils.SubArray(multipletIndices, order);
            FixedModifications = ArrayUtils.SubArray(FixedModifications, order);
            isHighestScoringCorrect = ArrayUtils.SubArray(isHighestScoringCorrect, order);
            isHighestScoringHalfDecoy = ArrayUtils.SubArray(isHighestScoringHalfDecoy, order);

            Reduce(multipletIndices, scanNumbers, peptides, FixedModifications, isHighestScoringCorrect, isHighestScoringHalfDecoy,
                out multipletIndices, out scanNumbers, out peptides, out var modifications, out isHighestScoringCorrect, out isHighestScoringHalfDecoy);
            FixedModifications = modifications;
        }


        /// <summary>
        /// Expects input sorted by multiplet index and collapses each run of equal indices to the
        /// entry with the highest top score. Example: indices 3, 3, 5 with top scores 10, 12, 7
        /// produce the index 3 entry scored 12 and the index 5 entry scored 7.
        /// </summary>
        private static void Reduce(IList<int> multipletIndices1, IList<int> scanNumbers1,
            IList<AndromedaPeptide[]> peptides1, IList<ushort[]> fixedModifications1, IList<bool> isHighestScoringCorrect1, bool[] isHighestScoringHalfDecoy1,
            out int[] multipletIndices2, out int[] scanNumbers2, out AndromedaPeptide[][] peptides2,
            out ushort[][] fixedModifications2, out bool[] isHighestScoringCorrect2, out bool[] isHighestScoringHalfDecoy2)
        {
            // Empty input is handled first because the seeding step reads element 0.
            if (multipletIndices1.Count == 0)
            {
                multipletIndices2 = new int[0];
                scanNumbers2 = new int[0];
                peptides2 = new AndromedaPeptide[0][];
                fixedModifications2 = new ushort[0][];
                isHighestScoringCorrect2 = new bool[0];
                isHighestScoringHalfDecoy2 = new bool[0];
                return;
            }
            List<int> multipletIndices2List = new List<int>();
            List<int> scanNumbers2List = new List<int>();
            List<AndromedaPeptide[]> peptides2List = new List<AndromedaPeptide[]>();
            List<ushort[]> fixedModifications2List = new List<ushort[]>();
            List<bool> isHighestScoringCorrect2List = new List<bool>();
            List<bool> isHighestScoringHalfDecoy2List = new List<bool>();

            // The first entry seeds the output, and each later entry is compared with the last
            // kept one.
            multipletIndices2List.Add(multipletIndices1[0]);
            scanNumbers2List.Add(scanNumbers1[0]);
            peptides2List.Add(peptides1[0]);
            fixedModifications2List.Add(fixedModifications1[0].ToArray());
            isHighestScoringCorrect2List.Add(isHighestScoringCorrect1[0]);
            isHighestScoringHalfDecoy2List.Add(isHighestScoringHalfDecoy1[0]);
            for (int i = 1; i < multipletIndices1.Count; i++)
            {
                if (multipletIndices1[i] == multipletIndices2List[multipletIndices2List.Count - 1])
                {
                    // The comparison is strict, so on equal scores the earlier entry is kept.
                    if (peptides2List[peptides2List.Count - 1][0].Score < peptides1[i][0].Score)
                    {
                        peptides2List[peptides2List.Count - 1] = peptides1[i];
                        multipletIndices2List[multipletIndices2List.Count - 1] = multipletIndices1[i];
                        scanNumbers2List[scanNumbers2List.Count - 1] = scanNumbers1[i];
                        fixedModifications2List[fixedModifications2List.Count - 1] = fixedModifications1[i];
                        isHighestScoringCorrect2List[isHighestScoringCorrect2List.Count - 1] = isHighestScoringCorrect1[i];
                        isHighestScoringHalfDecoy2List[isHighestScoringHalfDecoy2List.Count - 1] = isHighestScoringHalfDecoy1[i];
                    }
                }
                else
                {
                    // A new multiplet index starts a new output entry; with unsorted input, the
                    // same index could appear more than once.
                    peptides2List.Add(peptides1[i]);
                    multipletIndices2List.Add(multipletIndices1[i]);
                    scanNumbers2List.Add(scanNumbers1[i]);
                    fixedModifications2List.Add(fixedModifications1[i]);
                    isHighestScoringCorrect2List.Add(isHighestScoringCorrect1[i]);
                    isHighestScoringHalfDecoy2List.Add(isHighestScoringHalfDecoy1[i]);
                }
            }
            multipletIndices2 = multipletIndices2List.ToArray();
            peptides2 = peptides2List.ToArray();
            scanNumbers2 = scanNumbers2List.ToArray();
            fixedModifications2 = fixedModifications2List.ToArray();
            isHighestScoringCorrect2 = isHighestScoringCorrect2List.ToArray();
            isHighestScoringHalfDecoy2 = isHighestScoringHalfDecoy2List.ToArray();
        }
    }
}
