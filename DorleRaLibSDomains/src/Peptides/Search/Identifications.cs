/*
 * Holds the search-engine candidates of one raw file and query type as four parallel arrays
 * indexed by row, with one row per scan. The arrays are built either from parsed queries by the
 * constructor or loaded lazily by EnsureRead from the binary file that Write produces. After
 * SetIsHighestScoringCorrect marks the target top hits, Merge and Extract reshape the rows, and
 * ProcessPeptides scores each top hit against its spectrum. ProcessPeptides keeps the hits that
 * pass ValidMatch and attaches them through GetEvidence to evidence shared per peptide,
 * modification counts and feature. Dispose drops the arrays, and the next accessor reloads them
 * from the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Features;
using DorleRaLibS.Domains.Peptides.Matching;
using MsLib.Analyzer;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Fragment;
using MsLib.Predict.Rank;
using MsLib.Search;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Search {
    /// <summary>
    /// The search engine hits of one raw file for one query type (multiplets, isotope patterns or
    /// single peaks), one row per MS/MS scan with its candidate peptides ordered best first. Rows
    /// are kept in ascending scan-number order, which GetIndexByScanNumber relies on. The arrays
    /// are loaded lazily from the file that Write produces.
    /// </summary>
    public class Identifications : IDisposable {
        /// <summary>
        /// The file that Read loads from. Write(string) replaces it, so later lazy loads use the
        /// newly written file.
        /// </summary>
        private string filePath;
        /// <summary>
        /// A null value means the rows are not loaded. EnsureRead checks only this array, so the
        /// other three must be set or cleared together with it.
        /// </summary>
        internal int[] scanNumbers;
        /// <summary>
        /// Each row's candidates, best first. Every method reads element [0], so rows must not be
        /// empty; the constructor drops empty queries to guarantee this.
        /// </summary>
        internal AndromedaPeptide[][] peptides;
        /// <summary>
        /// Indices of fixed modifications per row. The constructor stores an empty array instead of
        /// null.
        /// </summary>
        private ushort[][] fixedModifications;
        private bool[] isHighestScoringCorrect;
        /// <summary>
        /// Set by the constructor, or taken from the file header by Read.
        /// </summary>
        public QueryType type;

        /// <summary>
        /// Sets no arrays, so the first accessor that is called triggers Read.
        /// </summary>
        public Identifications(string filePath) {
            this.filePath = filePath;
        }

        /// <summary>
        /// Takes the parsed queries of one raw file and query type. Candidates are ordered by
        /// descending score, queries without candidates are dropped, and several queries for the
        /// same scan are reduced to the one with the highest-scoring top hit. Target and decoy
        /// flags are set later by SetIsHighestScoringCorrect.
        /// </summary>
        public Identifications(IList<AndromedaQueryStandard> queries, string filePath, QueryType type) {
            this.filePath = filePath;
            this.type = type;
            // Removing empty queries guarantees a top candidate for every row. Sorting by scan
            // puts the queries of a single scan next to each other, and because OrderBy is stable
            // they keep their input order.
            var rows = queries.Where(q => q.Count > 0).OrderBy(q => q.ScanNum).ToArray();
            var scans = new List<int>();
            var peps = new List<AndromedaPeptide[]>();
            var mods = new List<ushort[]>();
            foreach (AndromedaQueryStandard q in rows) {
                // Best first, so index 0 is the top hit everywhere else in the class.
                AndromedaPeptide[] p = q.GetPeptides().OrderByDescending(x => x.Score).ToArray();
                // Duplicates are adjacent after sorting, so comparing with the last row is enough.
                // Example: scans 5 (top 80), 5 (top 95), 7 give rows 5 with the 95 candidates,
                // then 7. On an equal top score the earlier query stays.
                if (scans.Count > 0 && scans[scans.Count - 1] == q.ScanNum) {
                    if (peps[peps.Count - 1][0].Score < p[0].Score) {
                        peps[peps.Count - 1] = p;
                        // The modifications are swapped together with the candidates, so the row's
                        // fixed modifications always belong to its kept query.
                        mods[mods.Count - 1] = (ushort[]) q.FixedMods ?? new ushort[0];
                    }
                    continue;
                }
                scans.Add(q.ScanNum);
                peps.Add(p);
                mods.Add((ushort[]) q.FixedMods ?? new ushort[0]);
            }
            scanNumbers = scans.ToArray();
            peptides = peps.ToArray();
            fixedModifications = mods.ToArray();
            // All flags are false until SetIsHighestScoringCorrect is called.
            isHighestScoringCorrect = new bool[scanNumbers.Length];
        }

        public int Count {
            get {
                // Every public accessor loads first, so callers never see the null arrays of an
                // unloaded instance.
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

        private void EnsureRead() {
            // A null value means the rows were never loaded or were dropped by Dispose.
            if (scanNumbers == null) {
                Read();
            }
            // Read leaves the arrays null when the file is missing. Empty rows are set here
            // instead, so Count is 0 and lookups return -1. Later calls do not retry the file.
            if (scanNumbers == null) {
                SetData(new int[0], new AndromedaPeptide[0][], new ushort[0][], new bool[0]);
            }
        }

        /// <summary>
        /// The index is a row position, not a scan number; GetIndexByScanNumber converts between
        /// them.
        /// </summary>
        public AndromedaPeptide[] GetPeptidesAt(int index) {
            EnsureRead();
            return peptides[index];
        }

        /// <summary>The row of the scan, or -1 when the scan has no identification.</summary>
        public int GetIndexByScanNumber(int scanNumber) {
            EnsureRead();
            // Array.BinarySearch returns a negative complement when the scan is absent. For
            // example, searching 6 in {5, 7} gives -2, which becomes -1 here. The search is valid
            // only while the rows stay in ascending order, which callers of Extract and SetData
            // must keep.
            int ind = Array.BinarySearch(scanNumbers, scanNumber);
            return ind < 0 ? -1 : ind;
        }

        public AndromedaPeptide[] GetPeptidesByScanNumber(int scanNumber) {
            int ind = GetIndexByScanNumber(scanNumber);
            // Returns null instead of throwing when the scan has no row.
            return ind < 0 ? null : peptides[ind];
        }

        public Modification2[] GetFixedModifications(int index) {
            // Goes through the FixedModifications property so the file is loaded first. It then
            // turns the stored indices into modification objects via Tables.FromIndices.
            return Tables.FromIndices(FixedModifications[index]).Select(m => new Modification2(m)).ToArray();
        }

        public double GetHighestScore(int index) {
            // The top candidate, because each row is sorted by descending score.
            return GetPeptidesAt(index)[0].Score;
        }

        public string GetBestSequence(int index) {
            return GetPeptidesAt(index)[0].Peptide1.Sequence;
        }

        public ModificationKey GetMods(int index) {
            // The key describes the top candidate only.
            return new ModificationKey(GetPeptidesAt(index)[0]);
        }

        public bool IsHighestScoringCorrect(int index) {
            EnsureRead();
            // False until SetIsHighestScoringCorrect runs on these rows; Read restores the stored
            // value.
            return isHighestScoringCorrect[index];
        }

        /// <summary>
        /// A top hit is correct (a target) when its peptides occur in at least one protein whose
        /// flag in isDecoy, indexed by protein, is false.
        /// </summary>
        public void SetIsHighestScoringCorrect(bool[] isDecoy) {
            EnsureRead();
            // Only the top candidate of each row is judged.
            for (int i = 0; i < peptides.Length; i++) {
                AndromedaPeptide p = peptides[i][0];
                // A single peptide has no Peptide2 and is judged on Peptide1 alone. For a linked
                // pair, both peptides must map to a non-decoy protein. Example: Peptide1 in
                // protein 3 with isDecoy[3] false and no Peptide2 gives true.
                isHighestScoringCorrect[i] = IsForward(p.Peptide1, isDecoy) && (p.Peptide2 == null || IsForward(p.Peptide2, isDecoy));
            }
        }

        private static bool IsForward(AndromedaMonoPeptide p, bool[] isDecoy) {
            // Protein indices that are negative or beyond isDecoy are ignored. A peptide with only
            // such indices, or with none, counts as not forward.
            return p.ProteinIndices.Any(i => i >= 0 && i < isDecoy.Length && !isDecoy[i]);
        }

        public double GetDeltaScore(int index) {
            AndromedaPeptide[] p = GetPeptidesAt(index);
            // Passes the top hit's own sequence and score, so the result measures the gap to the
            // next different sequence.
            return CalcDeltaScore(p, p[0].Peptide1.Sequence, p[0].Score);
        }

        /// <summary>
        /// The top score minus the score of the best candidate with another sequence, or the top
        /// score itself when all candidates share the sequence.
        /// </summary>
        public static double CalcDeltaScore(IList<AndromedaPeptide> p, string sequence, double highestScore) {
            // Starts at 1 to skip the top hit. Only Peptide1 sequences are compared, so candidates
            // differing only in modifications are passed over. Because p is best first, the first
            // differing candidate is the best one. Example: 100 PEPTIDE, 90 PEPTIDE with other
            // mods, 60 OTHERK gives 40.
            for (int i = 1; i < p.Count; i++) {
                if (!p[i].Peptide1.Sequence.Equals(sequence)) {
                    return highestScore - p[i].Score;
                }
            }
            return highestScore;
        }

        /// <summary>
        /// A hit counts as identification when its score and delta score reach the minimum for
        /// unmodified or, when it carries a modification, for modified peptides.
        /// </summary>
        public static bool ValidMatch(MsmsHit msmsHit, DorleRaParams mqpar) {
            // A hit is modified when its true modifications are not empty. This choice picks both
            // thresholds.
            bool modified = msmsHit.TrueModifications.GetTrueModifications().Count > 0;
            // A score below the minimum fails outright, before the delta score is checked.
            if (msmsHit.Score < (modified ? mqpar.minScoreModifiedPeptides : mqpar.minScoreUnmodifiedPeptides)) {
                return false;
            }
            // A delta equal to the minimum passes. Example: modified with minimum delta 6, a delta
            // of 6 passes and 5 fails.
            return msmsHit.DeltaScore >= (modified ? mqpar.minDeltaScoreModifiedPeptides : mqpar.minDeltaScoreUnmodifiedPeptides);
        }

        /// <summary>
        /// Layout: query type, row count, then per row the scan number, the candidates, the fixed
        /// modifications and the target flag. A missing file leaves the arrays unset.
        /// </summary>
        internal void Read() {
            // Returns with the arrays null; EnsureRead then sets empty rows.
            if (!File.Exists(filePath)) {
                return;
            }
            using (BinaryReader r = FileUtils.GetBinaryReader(filePath)) {
                // Overwrites the type with the one stored in the file.
                type = (QueryType) r.ReadInt32();
                int n = r.ReadInt32();
                scanNumbers = new int[n];
                peptides = new AndromedaPeptide[n][];
                fixedModifications = new ushort[n][];
                isHighestScoringCorrect = new bool[n];
                for (int i = 0; i < n; i++) {
                    scanNumbers[i] = r.ReadInt32();
                    // The candidate count precedes each row's candidates, as Write stores it.
                    peptides[i] = new AndromedaPeptide[r.ReadInt32()];
                    for (int j = 0; j < peptides[i].Length; j++) {
                        peptides[i][j] = new AndromedaPeptide(r);
                    }
                    // Reads in exactly the order Write uses; changing either side alone corrupts
                    // every following row.
                    fixedModifications[i] = r.ReadUshortArray();
                    isHighestScoringCorrect[i] = r.ReadBoolean();
                }
            }
        }

        public void Write() {
            // Uses the current path, which may be the one passed to the constructor or the last
            // one given to Write(string).
            Write(filePath);
        }

        public void Write(string path) {
            // Loads before filePath changes. Otherwise EnsureRead would try to read the new path
            // instead of the file holding the current rows.
            EnsureRead();
            filePath = path;
            // Deletes any old file first, so a shorter result leaves no stale bytes behind.
            if (File.Exists(path)) {
                File.Delete(path);
            }
            using (BinaryWriter w = FileUtils.GetBinaryWriter(path)) {
                w.Write((int) type);
                // The row count lets Read size its arrays before reading rows.
                w.Write(scanNumbers.Length);
                for (int i = 0; i < scanNumbers.Length; i++) {
                    w.Write(scanNumbers[i]);
                    w.Write(peptides[i].Length);
                    foreach (AndromedaPeptide p in peptides[i]) {
                        p.Write(w);
                    }
                    fixedModifications[i].Write(w);
                    w.Write(isHighestScoringCorrect[i]);
                }
            }
        }

        /// <summary>The rows must be in ascending scan-number order.</summary>
        internal void SetData(int[] scanNumbersIn, AndromedaPeptide[][] peptidesIn, ushort[][] fixedModificationsIn, bool[] isHighestScoringCorrectIn) {
            // The arrays are stored as given, not copied. The four lengths must match, because
            // every method indexes them in parallel.
            scanNumbers = scanNumbersIn;
            peptides = peptidesIn;
            fixedModifications = fixedModificationsIn;
            isHighestScoringCorrect = isHighestScoringCorrectIn;
        }

        /// <summary>Keeps only the rows at the given positions, in the given order.</summary>
        public void Extract(int[] indices) {
            // Loads first so that the arrays are subsetted rather than the null arrays of an
            // unloaded instance.
            EnsureRead();
            // All four arrays take the same indices, so row i stays aligned across them.
            scanNumbers = scanNumbers.SubArray(indices);
            peptides = peptides.SubArray(indices);
            fixedModifications = fixedModifications.SubArray(indices);
            isHighestScoringCorrect = isHighestScoringCorrect.SubArray(indices);
        }

        /// <summary>
        /// Adds the rows of a partial result. A scan found in both keeps the row whose top hit
        /// scores higher.
        /// </summary>
        internal void Merge(Identifications other) {
            EnsureRead();
            other.EnsureRead();
            // Keyed by scan number, so the kept positions come out in ascending scan order, which
            // GetIndexByScanNumber needs.
            var rows = new SortedDictionary<int, int>();
            // This instance's rows come first at positions 0 to n-1 and the other's follow, so j
            // and i index the combined arrays.
            int[] s = scanNumbers.Concat(other.scanNumbers).ToArray();
            AndromedaPeptide[][] p = peptides.Concat(other.peptides).ToArray();
            for (int i = 0; i < s.Length; i++) {
                // On an equal score the earlier position, from this instance, stays. Example: scan
                // 12 with top 70 at position 3 and with top 85 at position n+1 keeps n+1.
                if (!rows.TryGetValue(s[i], out int j) || p[j][0].Score < p[i][0].Score) {
                    rows[s[i]] = i;
                }
            }
            int[] keep = rows.Values.ToArray();
            scanNumbers = s.SubArray(keep);
            peptides = p.SubArray(keep);
            // The same keep positions are applied here, so modifications and flags stay with their
            // rows.
            fixedModifications = fixedModifications.Concat(other.fixedModifications).ToArray().SubArray(keep);
            isHighestScoringCorrect = isHighestScoringCorrect.Concat(other.isHighestScoringCorrect).ToArray().SubArray(keep);
        }

        internal void AddSequences(HashSet<string> x) {
            EnsureRead();
            foreach (AndromedaPeptide[] p in peptides) {
                // Only the top hit's first sequence is added; the set removes repeats across rows.
                x.Add(p[0].Peptide1.Sequence);
            }
        }

        /// <summary>
        /// Adds the proteins of every top hit that passes the score and delta-score minimums,
        /// each with its sequence and mutation flag; a sequence seen unmutated keeps flag 0.
        /// </summary>
        internal void FillProteinToPepTable(Dictionary<string, Dictionary<string, byte>> protIdToPepSeqs, ProteinSet proteinSet,
            DorleRaParams mqpar, MsmsData msmsData, GroupParams param) {
            EnsureRead();
            foreach (AndromedaPeptide[] p in peptides) {
                AndromedaPeptide p0 = p[0];
                string seq = p0.Peptide1.Sequence;
                // Sequences rejected by DigestionUtil.ValidPeptide are skipped before any score
                // check.
                if (!DigestionUtil.ValidPeptide(seq)) {
                    continue;
                }
                // Applies the same minimums as ValidMatch, but reads the modifications and score
                // from the stored top candidate instead of a rescored MsmsHit.
                bool modified = p0.Peptide1.Modifications.GetTrueModifications().Count > 0;
                if (p0.Score < (modified ? mqpar.minScoreModifiedPeptides : mqpar.minScoreUnmodifiedPeptides)) {
                    continue;
                }
                if (CalcDeltaScore(p, seq, p0.Score) < (modified ? mqpar.minDeltaScoreModifiedPeptides : mqpar.minDeltaScoreUnmodifiedPeptides)) {
                    continue;
                }
                int[] proteinIndices = p0.Peptide1.ProteinIndices;
                // Parallel to proteinIndices: isMutated[i] belongs to protein proteinIndices[i].
                byte[] isMutated = p0.Peptide1.IsMutated;
                for (int i = 0; i < proteinIndices.Length; i++) {
                    // Negative protein indices have no name in the protein set and are skipped.
                    if (proteinIndices[i] < 0) {
                        continue;
                    }
                    string name = proteinSet.GetName(proteinIndices[i]);
                    if (!protIdToPepSeqs.TryGetValue(name, out Dictionary<string, byte> seqs)) {
                        seqs = new Dictionary<string, byte>();
                        protIdToPepSeqs.Add(name, seqs);
                    }
                    // Example: a sequence first stored with flag 1 and later seen with 0 becomes
                    // 0, and a later 1 leaves it at 0.
                    seqs[seq] = seqs.TryGetValue(seq, out byte m) ? Math.Min(m, isMutated[i]) : isMutated[i];
                }
            }
        }

        /// <summary>
        /// Turns the identified scans into evidence of the identified peptides: each scan gets an
        /// MS/MS hit, scored against its spectrum, and the hits that pass ValidMatch are added to
        /// the evidence of their multiplet, isotope pattern or, for single peaks, of their own.
        /// peptideSequences must be sorted; hits of other sequences are skipped.
        /// </summary>
        internal void ProcessPeptides(RankPredictionModel ipm, DorleRaParams mqpar, int fileIndex,
            Dictionary<string, int> proteinIdToGroupIndex, GenericPeakListLayerData peakList, RawFileLayer rf,
            MsmsData msmsData, IdentifiedPeptide[] identifiedPeptides, string[] peptideSequences, ReQuantResult reQuantResult,
            NeucodeQuantResult ncQuantResult, ProteinSet proteinSet, string basePath, int[] topIntens,
            IDictionary<string, ICachedAndromedaScore> cachedAndromedaScoresForMassAnalyzer) {
            EnsureRead();
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            // The special modifications are passed to scoring for every hit of this file.
            Dictionary<ushort, Modification2> specialMods = param.GetSpecialMods();
            // For TIMS data the scan number is used directly as the MS2 index.
            bool isTims = mqpar.HasTims;
            // Reporter results are read only for reporter runs. A failed read sets reporters to
            // null, so hits then carry no reporter result.
            var reporters = param.lcmsRunType.IsReporterQuant ? new ReporterQuantResult(basePath + Suffix.repQuant) : null;
            if (reporters != null && !reporters.Read()) {
                reporters = null;
            }
            // The evidence lookup is local to this call, so hits share evidence only within one
            // file and query type.
            var evidence = new Dictionary<Tuple<int, PeptideModificationCounts, int>, AbstractEvidence>();
            for (int i = 0; i < peptides.Length; i++) {
                AndromedaPeptide[] p = peptides[i];
                // peptideSequences must be sorted for BinarySearch. loc also indexes
                // identifiedPeptides, so the two arrays must be parallel.
                int loc = Array.BinarySearch(peptideSequences, p[0].Peptide1.Sequence);
                if (loc < 0) {
                    continue;
                }
                int scanNumber = scanNumbers[i];
                int ms2Ind = isTims ? scanNumber : rf.GetMs2IndexFromScanNumber(scanNumber);
                MsmsSpectrum spectrum = msmsData.GetSpectrumFromScanNumber(scanNumber);
                // Skips scans without a spectrum, without a mass analyzer name, or without an MS2
                // index.
                if (spectrum?.massAnalyzer == null || ms2Ind < 0) {
                    continue;
                }
                int[] multipletInfo = type == QueryType.Multiplet ? peakList.GetMultipletInfoForMsmsScanNumber(scanNumber) : null;
                // The label index comes from the second element of the multiplet info; otherwise
                // it is -1.
                int labelIndex = multipletInfo != null && multipletInfo.Length > 1 ? multipletInfo[1] : -1;
                peakList.GetMs2PrecursorData(ms2Ind, out int precursorScanNumber, out double precursorIntensity,
                    out double apexFraction, out int apexOffset, out double apexOffsetTime);
                FragmentationType ft = FragmentationType.FromName(spectrum.fragType);
                MsmsMassAnalyzer analyzer = MsmsMassAnalyzer.FromName(spectrum.massAnalyzer);
                FragmentSpectrumSettings settings = mqpar.msmsParams[spectrum.massAnalyzer];
                ReporterResult reporterResult = null;
                if (reporters != null) {
                    // For MS3 reporter runs, the first MS3 scan that depends on this MS2 scan
                    // supplies the values, or null when there is none. Other reporter runs read
                    // them from the MS2 scan itself.
                    reporterResult = param.lcmsRunType.Equals(Data.RunTypes.LcmsRunTypes.reporterIonMs3)
                        ? rf.Ms2DependentMs3Inds[ms2Ind].Select(j => GetReporterResultMs3(reporters, j)).FirstOrDefault()
                        : GetReporterResultMs2(peakList, rf, reporters, ms2Ind);
                }
                // The hit carries all candidates of the row, not only the top one.
                var msmsHit = new MsmsHit(p, scanNumber, rf.GetScanEventNumberForMs2Ind(ms2Ind), fileIndex, type, labelIndex,
                    rf.GetMs2Time(ms2Ind), rf.GetMs2ParentMz(ms2Ind, mqpar.ms2PrecursorShift), rf.Ms2MonoisotopicMz[ms2Ind],
                    fixedModifications[i], param.Multiplicity, param.GetLabels(), ft.Index, analyzer.Index,
                    peakList.GetMs2ParentIntensityFractionWindow(ms2Ind), peakList.GetMs2ParentIntensityFractionTotal(ms2Ind),
                    peakList.GetMs2ParentBasePeakFraction(ms2Ind), precursorScanNumber, precursorIntensity, apexFraction,
                    apexOffset, apexOffsetTime, ms2Ind, reporterResult);
                // One score cache per mass analyzer name. It is created on first use and stored in
                // the caller's dictionary, so later calls reuse it.
                if (!cachedAndromedaScoresForMassAnalyzer.TryGetValue(spectrum.massAnalyzer, out ICachedAndromedaScore cachedScore)) {
                    cachedScore = new CachedAndromedaScoreDynamic(settings.TopxInterval, 500);
                    cachedAndromedaScoresForMassAnalyzer[spectrum.massAnalyzer] = cachedScore;
                }
                // The hit is scored against this spectrum's masses and intensities before
                // ValidMatch checks it.
                msmsHit.CalcAndromedaScore(ipm, settings.MatchTolerance, settings.MatchToleranceInPpm, settings.Topx, cachedScore,
                    param.fixedModifications, spectrum.masses, spectrum.intensities, ft, settings.HigherCharges, settings.IncludeWater,
                    settings.IncludeAmmonia, settings.DependentLosses, 3, specialMods, ft.ConnectedDefault, (float) ft.ConnectedScore0Default,
                    (float) ft.ConnectedScore1Default, (float) ft.ConnectedScore2Default, mqpar.etdIncludeB, topIntens, analyzer);
                if (!ValidMatch(msmsHit, mqpar)) {
                    continue;
                }
                IdentifiedPeptide ip = identifiedPeptides[loc];
                // Collects the distinct protein groups of the top hit's proteins that
                // proteinIdToGroupIndex knows.
                var groups = new HashSet<int>();
                foreach (int proteinIndex in p[0].Peptide1.ProteinIndices) {
                    if (proteinIndex >= 0 && proteinIdToGroupIndex.TryGetValue(proteinSet.GetName(proteinIndex), out int g)) {
                        groups.Add(g);
                    }
                }
                // Counts every protein index, including negative ones. Both flags are set again by
                // each valid hit of the same sequence.
                ip.UniqueProtein = p[0].Peptide1.ProteinIndices.Length == 1;
                ip.UniqueGroup = groups.Count == 1;
                // Hits are grouped by the counts of their true modifications, not by their
                // positions.
                PeptideModificationCounts modKey = p[0].Peptide1.Modifications.GetTrueModifications().ProjectToCounts();
                // The modification-specific peptide is created on first use, even if GetEvidence
                // then returns null.
                if (!ip.modifiedPeptides.TryGetValue(modKey, out ModificationSpecificPeptide msp)) {
                    msp = new ModificationSpecificPeptide(modKey);
                    ip.modifiedPeptides.Add(modKey, msp);
                }
                AbstractEvidence ev = GetEvidence(evidence, loc, modKey, msp, scanNumber, msmsHit, fileIndex, peakList, rf, ms2Ind,
                    reQuantResult, ncQuantResult);
                // When the feature is unknown, ev is null and the hit is not kept.
                ev?.MsmsHits.Add(msmsHit);
            }
        }

        /// <summary>
        /// Finds or creates the evidence of the hit's multiplet or isotope pattern for this
        /// modified peptide; single peaks get one evidence per scan. Null when the scan's feature
        /// is unknown.
        /// </summary>
        private AbstractEvidence GetEvidence(IDictionary<Tuple<int, PeptideModificationCounts, int>, AbstractEvidence> evidence, int loc,
            PeptideModificationCounts modKey, ModificationSpecificPeptide msp, int scanNumber, MsmsHit hit, int fileIndex,
            GenericPeakListLayerData peakList, RawFileLayer rf, int ms2Ind, ReQuantResult reQuantResult, NeucodeQuantResult ncQuantResult) {
            int featureIndex;
            switch (type) {
                case QueryType.Multiplet:
                    int[] info = peakList.GetMultipletInfoForMsmsScanNumber(scanNumber);
                    // A scan without multiplet info gets -1 and therefore no evidence.
                    featureIndex = info?[0] ?? -1;
                    break;
                case QueryType.Isotope:
                    featureIndex = peakList.GetIsotopeIndexForMsmsScanNumber(scanNumber);
                    break;
                default:
                    // For single peaks the scan number is used as the feature, so each scan gets
                    // its own evidence.
                    featureIndex = scanNumber;
                    break;
            }
            if (featureIndex < 0) {
                return null;
            }
            // The sequence position and modification counts are part of the key, so one feature
            // identified as two peptide forms gets two evidences.
            var key = new Tuple<int, PeptideModificationCounts, int>(loc, modKey, featureIndex);
            if (evidence.TryGetValue(key, out AbstractEvidence ev)) {
                return ev;
            }
            switch (type) {
                case QueryType.Multiplet:
                    Multiplet m = peakList.GetMultiplet(featureIndex);
                    if (peakList is PeakListLayerDataTims tims) {
                        // A TIMS multiplet is its isotope cluster, which holds the ion mobility, as for matches.
                        var iso = tims.GetIsotopeCluster(featureIndex);
                        // The calibrated inverse ion mobility of the cluster mean, used both as a
                        // field and for the last argument.
                        double k0Inv = tims.GetCalibratedIonMobFromIonMob(iso.K0InvMean);
                        // Passes null where the non-TIMS path passes the NeuCode quant result. The
                        // last value is computed from the calibrated mobility, the charge and the
                        // mass plus one proton mass per charge.
                        ev = new TimsMultipletMsmsEvidence(featureIndex, fileIndex, peakList.GetMultipletCharge(m),
                            peakList.GetCalibratedRtFromRt(m.RetentionTime), m.RetentionTime, m.RetentionTimeMin, m.RetentionTimeMax,
                            m.Ratios, m.Shifts, m.NormalizedRatios, m.Intensities, m.IntensityCorrection, m.Mass, m.UncalibratedMass,
                            m.HighestPeakMzs, m.Npoints, m.Niso, m.Nscans, null, iso.IonMobilityInd, iso.IonMobilityIndDip,
                            iso.IonMobilityIndMin, iso.IonMobilityIndMax, iso.K0InvMean, iso.K0InvMin, iso.K0InvMax, iso.CcsMean,
                            iso.CcsMin, iso.CcsMax, k0Inv, iso.ProfileK0Inv, iso.ProfileK0Inv?.Select(tims.GetCalibratedIonMobFromIonMob).ToArray(),
                            iso.ProfileIntensities, iso.ProfileIndices, m.MassDiffs,
                            DeisotopingTims.Transform(k0Inv, iso.Charge, m.Mass + iso.Charge * Molecule.massProton));
                        // Leaves the switch so the plain multiplet evidence below is not built as
                        // well.
                        break;
                    }
                    ev = new MultipletMsmsEvidence(featureIndex, fileIndex, peakList.GetMultipletCharge(m),
                        peakList.GetCalibratedRtFromRt(m.RetentionTime), m.RetentionTime, m.RetentionTimeMin, m.RetentionTimeMax,
                        m.Ratios, m.Shifts, m.NormalizedRatios, m.Intensities, m.IntensityCorrection, m.Mass, m.UncalibratedMass,
                        m.HighestPeakMzs, m.Npoints, m.Niso, m.Nscans, ncQuantResult?.GetAt(featureIndex), m.MassDiffs);
                    break;
                case QueryType.Isotope:
                    IsotopeCluster ic = peakList.GetIsotopeClusterGeneric(featureIndex);
                    // Ratios, shifts, normalized ratios and intensities are filled only for
                    // isotope clusters that the requantification result contains; otherwise they
                    // are null.
                    bool requant = reQuantResult != null && reQuantResult.ContainsIsotopeIndex(featureIndex);
                    ev = new IsotopeMsmsEvidence(featureIndex, fileIndex, ic.Intensity, 1,
                        peakList.GetCalibratedRtFromRt(ic.RetentionTime), ic.RetentionTime, ic.RetentionTimeMin, ic.RetentionTimeMax,
                        ic.Charge, requant ? reQuantResult.GetRatios(featureIndex) : null, requant ? reQuantResult.GetShifts(featureIndex) : null,
                        requant ? reQuantResult.GetNormalizedRatios(featureIndex) : null, requant ? reQuantResult.GetIntensities(featureIndex) : null);
                    break;
                default:
                    double rt = rf.GetMs2Time(ms2Ind);
                    // The charge comes from the hit and the retention time from the MS/MS scan,
                    // because a single peak has no feature to provide them.
                    ev = new PeakMsmsEvidence(fileIndex, hit.Charge, rt, peakList.GetCalibratedRtFromRt(rt));
                    break;
            }
            // Only newly created evidence is registered, so each evidence appears once in the
            // lookup and once in msp.Evidence.
            evidence.Add(key, ev);
            msp.Evidence.Add(ev);
            return ev;
        }

        /// <summary>The reporter intensities measured in the MS/MS scan, with its precursor purity values.</summary>
        public static ReporterResult GetReporterResultMs2(GenericPeakListLayerData peakList, RawFileLayer rf, ReporterQuantResult rqr, int ms2Ind) {
            // Only the precursor intensity is kept from the precursor data; every other value is
            // read at the same MS2 index.
            peakList.GetMs2PrecursorData(ms2Ind, out _, out double precursorIntensity, out _, out _, out _);
            return new ReporterResult {
                ReporterIntensities = rqr.GetIntensitiesFromScanIndex(ms2Ind),
                ReporterIntensitiesNoCorrection = rqr.GetIntensitiesNotCorrectedFromScanIndex(ms2Ind),
                ReporterMassDevs = rqr.GetMassDevsFromScanIndex(ms2Ind),
                IsotopeIndex = rqr.GetIsotopeIndexFromScanIndex(ms2Ind),
                ReporterFraction = rqr.GetReporterFractionFromScanIndex(ms2Ind),
                ReporterPif = peakList.GetMs2ParentIntensityFractionWindow(ms2Ind),
                BasePeakFraction = peakList.GetMs2ParentBasePeakFraction(ms2Ind),
                PrecursorIntensity = precursorIntensity,
                InjectionTime = rf.Ms2IonInjectionTimes[ms2Ind]
            };
        }

        /// <summary>The reporter intensities measured in the MS3 scan. Its base peak fraction is 0, which passes the
        /// threshold 0 that MS3 runs take.</summary>
        public static ReporterResult GetReporterResultMs3(ReporterQuantResult rqr, int ms3Ind) {
            // NaN marks the values that this path takes from no scan.
            return new ReporterResult {
                ReporterIntensities = rqr.GetIntensitiesFromScanIndex(ms3Ind),
                ReporterIntensitiesNoCorrection = rqr.GetIntensitiesNotCorrectedFromScanIndex(ms3Ind),
                ReporterMassDevs = rqr.GetMassDevsFromScanIndex(ms3Ind),
                IsotopeIndex = rqr.GetIsotopeIndexFromScanIndex(ms3Ind),
                ReporterFraction = rqr.GetReporterFractionFromScanIndex(ms3Ind),
                ReporterPif = double.NaN,
                BasePeakFraction = 0,
                PrecursorIntensity = double.NaN,
                InjectionTime = double.NaN
            };
        }

        /// <summary>Drops the arrays; the next access reads them again from the file.</summary>
        internal void DeepDispose() {
            // Disposes each candidate and tolerates null rows and null entries.
            if (peptides != null) {
                foreach (AndromedaPeptide[] p in peptides) {
                    foreach (AndromedaPeptide x in p ?? new AndromedaPeptide[0]) {
                        x?.Dispose();
                    }
                }
            }
            // Then drops the arrays, so the next access reloads them from the file.
            Dispose();
        }

        public void Dispose() {
            // Only the references are cleared. Changes not saved by Write are lost, and the next
            // accessor reads the file again or gets empty rows if it is missing.
            scanNumbers = null;
            peptides = null;
            fixedModifications = null;
            isHighestScoringCorrect = null;
        }
    }
}
