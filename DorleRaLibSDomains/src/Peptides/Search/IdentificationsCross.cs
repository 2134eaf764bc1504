using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Num;
using BaseLibS.Util;
using MsLib.Search;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Search {
    /// <summary>
    /// The cross-link search hits of one raw file for one query type: one row per MS/MS (or MS3)
    /// scan with its candidates ordered best first, and flags telling whether the top hit is a
    /// target and whether it is a half decoy. Rows are in ascending scan-number order and are
    /// loaded lazily from the file that Write produces.
    /// </summary>
    public class IdentificationsCross : IDisposable {
        private string filePath;
        private int[] scanNumbers;
        private AndromedaPeptide[][] peptides;
        private ushort[][] fixedModifications;
        private bool[] isHighestScoringCorrect;
        private bool[] isHighestScoringHalfDecoy;
        public QueryType type;

        public IdentificationsCross(string filePath) {
            this.filePath = filePath;
        }

        /// <summary>
        /// Like the Identifications constructor: candidates best first, empty queries dropped and
        /// one row per scan, the one with the highest-scoring top hit.
        /// </summary>
        public IdentificationsCross(IList<AndromedaQueryStandard> queries, string filePath, QueryType type) {
            var iden = new Identifications(queries, filePath, type);
            this.filePath = filePath;
            this.type = type;
            scanNumbers = iden.scanNumbers;
            peptides = iden.peptides;
            fixedModifications = iden.FixedModifications;
            isHighestScoringCorrect = new bool[scanNumbers.Length];
            isHighestScoringHalfDecoy = new bool[scanNumbers.Length];
        }

        private void EnsureRead() {
            if (scanNumbers == null) {
                Read();
            }
        }

        public int Count {
            get {
                EnsureRead();
                return scanNumbers.Length;
            }
        }

        public int[] ScanNumbers {
            get {
                EnsureRead();
                return scanNumbers;
            }
        }

        public ushort[][] FixedModifications {
            get {
                EnsureRead();
                return fixedModifications;
            }
        }

        internal bool[] HighestScoringCorrect {
            get {
                EnsureRead();
                return isHighestScoringCorrect;
            }
        }

        internal bool[] HighestScoringHalfDecoy {
            get {
                EnsureRead();
                return isHighestScoringHalfDecoy;
            }
        }

        public AndromedaPeptide[] GetPeptidesAt(int index) {
            EnsureRead();
            return peptides[index];
        }

        public AndromedaPeptide GetBestAndromedePeptide(int index) {
            return GetPeptidesAt(index)[0];
        }

        public double GetHighestScore(int index) {
            return GetPeptidesAt(index)[0].Score;
        }

        /// <summary>The row of the scan, or -1 when the scan has no identification.</summary>
        public int GetIndexByScanNumber(int scanNumber) {
            EnsureRead();
            int ind = Array.BinarySearch(scanNumbers, scanNumber);
            return ind < 0 ? -1 : ind;
        }

        /// <summary>The position of the first linked pair among the candidates, or -1.</summary>
        internal int GetFirstDipepIndex(int index) {
            AndromedaPeptide[] p = GetPeptidesAt(index);
            for (int i = 0; i < p.Length; i++) {
                if (p[i].IsDipeptide) {
                    return i;
                }
            }
            return -1;
        }

        internal CrosslinkIdentificationType GetCrosslinkIdentificationType(int index) {
            return AndromedaEnhancementCross.GetCrosslinkIdentificationType(GetPeptidesAt(index)[0]);
        }

        /// <summary>
        /// The top score minus that of the first candidate with another first sequence, or, for
        /// pairs, of the first pair differing in both sequences; the top score when none differs.
        /// </summary>
        public double GetDeltaScore(int index) {
            AndromedaPeptide[] p = GetPeptidesAt(index);
            string sequence = p[0].Peptide1.Sequence;
            for (int i = 1; i < p.Length; i++) {
                if (p[0].IsDipeptide && p[i].IsDipeptide && !p[i].Peptide1.Sequence.Equals(sequence) &&
                    !p[i].Peptide2.Sequence.Equals(p[0].Peptide2.Sequence) || !p[i].Peptide1.Sequence.Equals(sequence)) {
                    return p[0].Score - p[i].Score;
                }
            }
            return p[0].Score;
        }

        public double GetSecondDimension(int index) {
            return GetPeptidesAt(index)[0].GetSecondDimension();
        }

        public ModificationKey GetMods(int index) {
            return new ModificationKey(GetPeptidesAt(index)[0]);
        }

        public bool IsHighestScoringCorrect(int index) {
            EnsureRead();
            return isHighestScoringCorrect[index];
        }

        internal void SetIsHighestScoringCorrect(ProteinSet proteinSet) {
            EnsureRead();
            for (int i = 0; i < peptides.Length; i++) {
                isHighestScoringCorrect[i] = peptides[i][0].IsForward(proteinSet);
            }
        }

        internal void SetIsHighestScoringHalfDecoy(ProteinSet proteinSet) {
            EnsureRead();
            for (int i = 0; i < peptides.Length; i++) {
                isHighestScoringHalfDecoy[i] = peptides[i][0].IsHalfDecoy(proteinSet);
            }
        }

        /// <summary>The rows must be in ascending scan-number order.</summary>
        internal void SetData(int[] scanNumbersIn, AndromedaPeptide[][] peptidesIn, ushort[][] fixedModificationsIn,
            bool[] isHighestScoringCorrectIn, bool[] isHighestScoringHalfDecoyIn) {
            scanNumbers = scanNumbersIn;
            peptides = peptidesIn;
            fixedModifications = fixedModificationsIn;
            isHighestScoringCorrect = isHighestScoringCorrectIn;
            isHighestScoringHalfDecoy = isHighestScoringHalfDecoyIn;
        }

        /// <summary>Keeps only the rows at the given positions, in the given order.</summary>
        internal void Extract(int[] indices) {
            EnsureRead();
            scanNumbers = scanNumbers.SubArray(indices);
            peptides = peptides.SubArray(indices);
            fixedModifications = fixedModifications.SubArray(indices);
            isHighestScoringCorrect = isHighestScoringCorrect.SubArray(indices);
            isHighestScoringHalfDecoy = isHighestScoringHalfDecoy.SubArray(indices);
        }

        /// <summary>Adds a partial result; a scan found in both keeps the higher-scoring row.</summary>
        internal void Merge(IdentificationsCross other) {
            EnsureRead();
            other.EnsureRead();
            int[] s = scanNumbers.Concat(other.scanNumbers).ToArray();
            AndromedaPeptide[][] p = peptides.Concat(other.peptides).ToArray();
            var rows = new SortedDictionary<int, int>();
            for (int i = 0; i < s.Length; i++) {
                if (!rows.TryGetValue(s[i], out int j) || p[j][0].Score < p[i][0].Score) {
                    rows[s[i]] = i;
                }
            }
            int[] keep = rows.Values.ToArray();
            scanNumbers = s.SubArray(keep);
            peptides = p.SubArray(keep);
            fixedModifications = fixedModifications.Concat(other.fixedModifications).ToArray().SubArray(keep);
            isHighestScoringCorrect = isHighestScoringCorrect.Concat(other.isHighestScoringCorrect).ToArray().SubArray(keep);
            isHighestScoringHalfDecoy = isHighestScoringHalfDecoy.Concat(other.isHighestScoringHalfDecoy).ToArray().SubArray(keep);
        }

        /// <summary>
        /// Layout: query type, row count, then per row the scan number, the candidates, the fixed
        /// modifications and the two flags. A missing file gives no rows.
        /// </summary>
        internal void Read() {
            if (!File.Exists(filePath)) {
                SetData(new int[0], new AndromedaPeptide[0][], new ushort[0][], new bool[0], new bool[0]);
                return;
            }
            using (BinaryReader r = FileUtils.GetBinaryReader(filePath)) {
                type = (QueryType) r.ReadInt32();
                int n = r.ReadInt32();
                scanNumbers = new int[n];
                peptides = new AndromedaPeptide[n][];
                fixedModifications = new ushort[n][];
                isHighestScoringCorrect = new bool[n];
                isHighestScoringHalfDecoy = new bool[n];
                for (int i = 0; i < n; i++) {
                    scanNumbers[i] = r.ReadInt32();
                    peptides[i] = new AndromedaPeptide[r.ReadInt32()];
                    for (int j = 0; j < peptides[i].Length; j++) {
                        peptides[i][j] = new AndromedaPeptide(r);
                    }
                    fixedModifications[i] = r.ReadUshortArray();
                    isHighestScoringCorrect[i] = r.ReadBoolean();
                    isHighestScoringHalfDecoy[i] = r.ReadBoolean();
                }
            }
        }

        internal void Write(string path) {
            filePath = path;
            Write();
        }

        internal void Write() {
            EnsureRead();
            if (File.Exists(filePath)) {
                File.Delete(filePath);
            }
            using (BinaryWriter w = FileUtils.GetBinaryWriter(filePath)) {
                w.Write((int) type);
                w.Write(scanNumbers.Length);
                for (int i = 0; i < scanNumbers.Length; i++) {
                    w.Write(scanNumbers[i]);
                    w.Write(peptides[i].Length);
                    foreach (AndromedaPeptide p in peptides[i]) {
                        p.Write(w);
                    }
                    fixedModifications[i].Write(w);
                    w.Write(isHighestScoringCorrect[i]);
                    w.Write(isHighestScoringHalfDecoy[i]);
                }
            }
        }

        /// <summary>Drops the arrays; the next access reads them again from the file.</summary>
        internal void DeepDispose() {
            if (peptides != null) {
                foreach (AndromedaPeptide[] p in peptides) {
                    foreach (AndromedaPeptide x in p ?? new AndromedaPeptide[0]) {
                        x?.Dispose();
                    }
                }
            }
            Dispose();
        }

        public void Dispose() {
            scanNumbers = null;
            peptides = null;
            fixedModifications = null;
            isHighestScoringCorrect = null;
            isHighestScoringHalfDecoy = null;
        }
    }
}
