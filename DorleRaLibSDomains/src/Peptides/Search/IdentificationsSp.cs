/*
 * Holds second-peptide identifications for one raw file as parallel per-row arrays and feeds them
 * into the protein and peptide results. Rows can be built from search queries, loaded lazily from
 * a binary file on first access, merged with another instance, or narrowed with Extract. Every
 * array shares one row index and is kept sorted by multiplet index, so binary search over that
 * column works. Each row's candidate peptides are sorted by descending score, so element zero is
 * the best hit. ProcessPeptides rescores those best hits on fragment peaks left after removing the
 * first identification's ions, and attaches the hits that pass as evidence.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Ms.Search;
using BaseLibS.Num;
using BaseLibS.Util;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;

using MsLib.Analyzer;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Psm;
using MsLib.Data.Evidence;
using MsLib.Fragment;
using MsLib.Predict.Rank;
using MsLib.Search;
using MsLib.Annot;

namespace DorleRaLibS.Domains.Peptides.Search {
    /// <summary>
    /// Each row has a scan number, a multiplet index, a candidate peptide list, fixed modification
    /// indices and a flag for its top candidate. The same position in every array is the same row,
    /// so any reorder or filter must touch all of them at once.
    /// </summary>
    public class IdentificationsSp {
        private string filePath;
        private int[] scanNumbers;
        private AndromedaPeptide[][] peptides;
        private int[] multipletIndices;
        private ushort[][] fixedModifications;
        private bool[] isHighestScoringCorrect;

        /// <summary>
        /// Permutes all five row arrays by the same index array, so rows stay aligned; o must hold
        /// valid row positions and may also drop or repeat rows.
        /// </summary>
        internal void ApplyOrder(int[] o)
        {
            scanNumbers = scanNumbers.SubArray(o);
            peptides = peptides.SubArray(o);
            multipletIndices = multipletIndices.SubArray(o);
            fixedModifications = fixedModifications.SubArray(o);
            isHighestScoringCorrect = isHighestScoringCorrect.SubArray(o);
        }

        /// <summary>
        /// Sorts rows by ascending multiplet index. ContainsIndex and GetBestPeptidesAt rely on
        /// this order.
        /// </summary>
        internal void SortMultipletIndices()
        {
            int[] o = ArrayUtils.Order(multipletIndices);
            ApplyOrder(o);
        }

        /// <summary>
        /// Creates an instance with no rows in memory; the first getter that finds an array null
        /// loads it from filePath through Read.
        /// </summary>
        internal IdentificationsSp(string filePath) {
            this.filePath = filePath;
        }

        /// <summary>
        /// Builds rows from search queries: orders queries by multiplet index, sorts each query's
        /// peptides by descending score, drops queries with no peptides, flags each top candidate,
        /// then collapses rows that share a multiplet index.
        /// </summary>
        internal IdentificationsSp(IList<AndromedaQuerySp> queries, string filePath, ProteinSet proteinSet) {
            this.filePath = filePath;
            scanNumbers = new int[queries.Count];
            multipletIndices = new int[queries.Count];
            peptides = new AndromedaPeptide[queries.Count][];
            // The property setter is used, which writes the same fixedModifications field as the
            // rest of the code.
            FixedModifications = new ushort[queries.Count][];
            for (int i = 0; i < scanNumbers.Length; i++) {
                multipletIndices[i] = queries[i].Index;
            }
            // Orders the queries themselves, not only the index array, so every value filled in by
            // the next loop lines up with the sorted multiplet indices.
            int[] o = ArrayUtils.Order(multipletIndices);
            multipletIndices = multipletIndices.SubArray(o);
            queries = queries.SubArray(o);
            for (int i = 0; i < queries.Count; i++) {
                peptides[i] = queries[i].GetPeptides();
                FixedModifications[i] = (ushort[])queries[i].FixedMods;
                // Scores are negated so that the ascending Order call yields descending scores;
                // for example scores 20, 55, 40 give order 55, 40, 20.
                double[] sco = new double[peptides[i].Length];
                for (int j = 0; j < sco.Length; j++) {
                    sco[j] = -peptides[i][j].Score;
                }
                int[] peo = ArrayUtils.Order(sco);
                peptides[i] = peptides[i].SubArray(peo);
                scanNumbers[i] = queries[i].ScanNum;
                // Rewrites the index from the reordered query; the value matches the sorted entry
                // set just above.
                multipletIndices[i] = queries[i].Index;
            }
            // Rows with no candidate peptides are removed here, because every later step reads
            // peptides[i][0].
            List<int> keepIndices = new List<int>();
            for (int i = 0; i < scanNumbers.Length; i++) {
                if (peptides[i].Length != 0) {
                    keepIndices.Add(i);
                }
            }
            int[] keepInd = keepIndices.ToArray();
            scanNumbers = scanNumbers.SubArray(keepInd);
            multipletIndices = multipletIndices.SubArray(keepInd);
            peptides = peptides.SubArray(keepInd);
            FixedModifications = FixedModifications.SubArray(keepInd);
            isHighestScoringCorrect = new bool[multipletIndices.Length];
            for (int i = 0; i < isHighestScoringCorrect.Length; i++) {
                // Must run after the empty rows are removed and before Reduce, since it reads the
                // first peptide of row i through GetPeptidesAt.
                isHighestScoringCorrect[i] = IsHighestScoringCorrect(i, proteinSet);
            }

            // Reduce needs equal multiplet indices to be adjacent, which the earlier sort ensures.
            // It keeps one row per index, the one with the highest top score.
            Reduce(multipletIndices, scanNumbers, peptides, FixedModifications, isHighestScoringCorrect, out multipletIndices, out scanNumbers, out peptides, out fixedModifications, out isHighestScoringCorrect);
        }

        public ushort[][] FixedModifications {
            get {
                return fixedModifications;
            }

            private set {
                fixedModifications = value;
            }
        }

        /// <summary>
        /// Builds a modification key from the best candidate of the row; this loads from file first
        /// if the peptides are not yet in memory.
        /// </summary>
        public ModificationKey GetMods(int index) {
            if (peptides == null) {
                Read();
            }
            return new ModificationKey(peptides[index][0]);
        }

        /// <summary>
        /// Loads from file first if needed. If Read finds no file, scanNumbers stays null and this
        /// throws.
        /// </summary>
        public int Count {
            get {
                if (scanNumbers == null) {
                    Read();
                }
                return scanNumbers.Length;
            }
        }
        public int[] ScanNumbers {
            get {
                if (scanNumbers == null) {
                    Read();
                }
                return scanNumbers;
            }
        }
        internal int[] MultipletIndices {
            get {
                if (multipletIndices == null) {
                    Read();
                }
                return multipletIndices;
            }
        }


        /// <summary>
        /// Only changes where Read and Write look; data already in memory stays as it is.
        /// </summary>
        internal string FilePath {
            set {
                filePath = value;
            }
        }

        public AndromedaPeptide[] GetPeptidesAt(int index) {
            if (peptides == null) {
                Read();
            }
            return peptides[index];
        }
        /// <summary>
        /// Element zero is the best candidate because rows are sorted by descending score.
        /// </summary>
        public double GetHighestScore(int index) {
            if (peptides == null) {
                Read();
            }
            return peptides[index][0].Score;
        }
        
        /// <summary>
        /// Subtracts the score of the first lower-ranked candidate with a different sequence from
        /// the top score. Candidates with the same sequence, such as other modification forms, are
        /// skipped. Scores 50 (PEPTIDEK), 45 (PEPTIDEK), 30 (other) give 50 − 30 = 20. If every
        /// candidate has the top sequence, the runner-up counts as 0 and the top score is returned.
        /// </summary>
        public double GetDeltaScore(int index) {
            if (peptides == null) {
                Read();
            }
            AndromedaPeptide[] p = peptides[index];
            double highestScore = p[0].Score;
            string highestSeq = p[0].Peptide1.Sequence;
            double secondHighestScore = 0;

            for (int i = 1; i < p.Length; i++) {
                if (!p[i].Peptide1.Sequence.Equals(highestSeq)) {
                    secondHighestScore = p[i].Score;
                    break;
                }
            }
            return highestScore - secondHighestScore;
        }

        public string GetBestSequence(int index) {
            if (peptides == null) {
                Read();
            }
            return peptides[index][0].Peptide1.Sequence;
        }

        /// <summary>
        /// Computes the flag from the protein set; used only while building rows, and afterwards
        /// the stored array is read instead.
        /// </summary>
        private bool IsHighestScoringCorrect(int index, ProteinSet proteinSet) {            
            return GetPeptidesAt(index)[0].IsForward(proteinSet);
        }

        /// <summary>
        /// Returns the stored flag without loading; the array must already be filled by the
        /// constructor, Read, SetData or Merge.
        /// </summary>
        public bool IsHighestScoringCorrect(int index) {
            return isHighestScoringCorrect[index];
        }

        internal bool[] HighestScoringCorrect {
            get {
                return isHighestScoringCorrect;
            }
        }

        /// <summary>
        /// Fills all five arrays from the binary file and silently does nothing if the file is
        /// missing. Fields are read in the same order Write writes them: row count, then per row
        /// the scan number, multiplet index, peptide count and peptides, fixed modification count
        /// and values, and the flag.
        /// </summary>
        internal void Read() {
            if (!File.Exists(filePath)) {
                return;
            }
            using (BinaryReader r = FileUtils.GetBinaryReader(filePath)) {
                int n = r.ReadInt32();
                scanNumbers = new int[n];
                multipletIndices = new int[n];
                peptides = new AndromedaPeptide[n][];
                FixedModifications = new ushort[n][];
                isHighestScoringCorrect = new bool[n];
                for (int i = 0; i < scanNumbers.Length; i++) {
                    scanNumbers[i] = r.ReadInt32();
                    multipletIndices[i] = r.ReadInt32();
                    int l = r.ReadInt32();
                    peptides[i] = new AndromedaPeptide[l];
                    for (int j = 0; j < peptides[i].Length; j++) {
                        peptides[i][j] = new AndromedaPeptide(r);
                    }
                    l = r.ReadInt32();
                    FixedModifications[i] = new ushort[l];
                    for (int j = 0; j < FixedModifications[i].Length; j++) {
                        FixedModifications[i][j] = r.ReadUInt16();
                    }
                    isHighestScoringCorrect[i] = r.ReadBoolean();
                }
                r.Close();
            }
        }
        /// <summary>
        /// Deletes any existing file and writes every row in the layout Read expects. It does not
        /// call Read, so the arrays must already be in memory; any change to the field order here
        /// must also be made in Read.
        /// </summary>
        public void Write() {
            if (File.Exists(filePath)) {
                File.Delete(filePath);
            }
            using (BinaryWriter w = FileUtils.GetBinaryWriter(filePath)) {
                w.Write(scanNumbers.Length);
                for (int i = 0; i < scanNumbers.Length; i++) {
                    w.Write(scanNumbers[i]);
                    w.Write(multipletIndices[i]);
                    w.Write(peptides[i].Length);
                    for (int j = 0; j < peptides[i].Length; j++) {
                        peptides[i][j].Write(w);
                    }
                    w.Write(FixedModifications[i].Length);
                    for (int j = 0; j < FixedModifications[i].Length; j++) {
                        w.Write(FixedModifications[i][j]);
                    }
                    w.Write(isHighestScoringCorrect[i]);
                }
                w.Flush();
                w.Close();
            }
        }

        /// <summary>
        /// Replaces only the peptide lists; the caller must pass one list per existing row so the
        /// arrays stay aligned.
        /// </summary>
        internal void SetData(AndromedaPeptide[][] peptidesIn)
        {
            peptides = peptidesIn;
        }

        /// <summary>
        /// Replaces all row arrays at once. They must have equal lengths and be sorted by multiplet
        /// index for the binary searches to work.
        /// </summary>
        internal void SetData(AndromedaPeptide[][] peptidesIn, int[] indexIn, int[] scanNumbersIn, ushort[][] fixedModificationsIn, bool[] isHighestScoringCorrectIn)
        {
            peptides = peptidesIn;
            multipletIndices = indexIn;
            scanNumbers = scanNumbersIn;
            FixedModifications = fixedModificationsIn;
            isHighestScoringCorrect = isHighestScoringCorrectIn;
        }

        /// <summary>
        /// Keeps only the rows at the given positions, in the order given, in all five arrays.
        /// </summary>
        public void Extract(int[] indi) {
            scanNumbers = scanNumbers.SubArray(indi);
            multipletIndices = multipletIndices.SubArray(indi);
            peptides = peptides.SubArray(indi);
            FixedModifications = FixedModifications.SubArray(indi);
            isHighestScoringCorrect = isHighestScoringCorrect.SubArray(indi);
        }

        /// <summary>
        /// For each row's best candidate that has a valid sequence and passes the score and
        /// delta-score limits, adds its sequence under the name of every protein it maps to, with
        /// the matching per-protein byte flag. The limits differ for unmodified and modified
        /// peptides, judged by the count of true modifications.
        /// </summary>
        internal void FillProteinToPepTable(Dictionary<string, Dictionary<string, byte>> protIdToPepSeqs, ProteinSet proteinSet, DorleRaParams mqpar, MsmsData msmsData, GroupParams param) {
            if (peptides == null) {
                Read();
            }
            // Without a second-peptide file there is nothing to add.
            if (peptides == null) {
                return;
            }
            // Only the top-ranked candidate of each row is used; lower candidates serve only for
            // the delta score.
            foreach (AndromedaPeptide[] p in peptides) {
                AndromedaPeptide p0 = p[0];
                int[] proteinIndices = p0.Peptide1.ProteinIndices;
                byte[] isDecoys = p0.Peptide1.IsMutated;
                if (!DigestionUtil.ValidPeptide(p0.Peptide1.Sequence)) {
                    continue;
                }
                string pos;
                if (!DigestionUtil.ValidPeptide(pos = p0.Peptide1.Sequence)) {
                    continue;
                }
                PeptideModificationState pmod = p0.Peptide1.Modifications.GetTrueModifications();

                double hscore = p0.Score;
                // The delta score is computed by Identifications.CalcDeltaScore from the whole
                // candidate list, not by GetDeltaScore above.
                double deltaScore = Identifications.CalcDeltaScore(p, pos, hscore);
                if (hscore < (pmod.Count == 0 ? mqpar.minScoreUnmodifiedPeptides : mqpar.minScoreModifiedPeptides)) {
                    continue;
                }
                if (deltaScore < (pmod.Count == 0 ? mqpar.minDeltaScoreUnmodifiedPeptides : mqpar.minDeltaScoreModifiedPeptides)) {
                    continue;
                }
                // proteinIndices and isDecoys are read in step, so both arrays are expected to
                // have the same length.
                for (int index = 0; index < proteinIndices.Length; index++) {
                    int protein = proteinIndices[index];
                    byte isDecoy = isDecoys[index];
                    string name = proteinSet.GetName(protein);

                    if (!protIdToPepSeqs.ContainsKey(name)) {
                        protIdToPepSeqs.Add(name, new Dictionary<string, byte>());
                    }
                    string seq = p0.Peptide1.Sequence;
                    if (!protIdToPepSeqs[name].ContainsKey(seq)) {
                        protIdToPepSeqs[name].Add(seq, isDecoy);
                    } else {
                        // When a sequence is already listed for a protein, the smaller flag is
                        // kept, so one occurrence with 0 wins over any occurrence with 1.
                        protIdToPepSeqs[name][seq] = Math.Min(protIdToPepSeqs[name][seq], isDecoy);
                    }
                }
            }
        }

        /// <summary>
        /// For each row, finds the spectrum's precursor metadata and multiplet, scores the best
        /// candidate against the fragment peaks, and records it as evidence on a matching
        /// identified peptide. If the scan already has a first identification, that peptide's
        /// theoretical ions are removed from the spectrum first. peptideSequences must be sorted
        /// for the binary search below.
        /// </summary>
        internal void ProcessPeptides(
            RankPredictionModel ipm,
            DorleRaParams mqpar,
            int fileIndex,
            Dictionary<string, int> proteinIdToGroupIndex,
            DorleRaLibS.Domains.Peptides.Data.PlistData.GenericPeakListLayerData peakList,
            BaseLibS.Ms.RawFileLayer rf,
            DorleRaLibS.Domains.Peptides.Data.GenericRunLayer run,
            MsmsData msmsData,
            IdentifiedPeptide[] identifiedPeptides,
            string[] peptideSequences,
            DorleRaLibS.Domains.Peptides.Matching.NeucodeQuantResult ncQuantResult,
            ProteinSet proteinSet,
            int[] topIntens,
            IDictionary<string, ICachedAndromedaScore> cachedAndromedaScoresForMassAnalyzer
            ) {
            if (peptides == null) {
                Read();
            }
            if (peptides == null) {
                return;
            }
            GroupParams param = mqpar.GetGroupParamsForFile(fileIndex);
            Dictionary<ushort, Modification2> specialMods = param.GetSpecialMods();

            bool isTims = mqpar.HasTims;
            double[] ms2MonoisotopicMz = rf.Ms2MonoisotopicMz;
            for (int i = 0; i < peptides.Length; i++) {
                AndromedaPeptide[] p = peptides[i];
                int scanNr = scanNumbers[i];
                // With TIMS data the scan number is used directly as the MS2 index; otherwise the
                // raw file maps it, and a negative result leaves the NaN and -1 defaults below in
                // the hit.
                int ms2IndexFromScanNumber = isTims ? scanNr : rf.GetMs2IndexFromScanNumber(scanNr);
                int scanEventNumber = -1;
                double parentMz = double.NaN;
                double charge = double.NaN;
                double ms2Time = double.NaN;
                double fracWin = double.NaN;
                double fracTot = double.NaN;
                double bbabRatio = double.NaN;
                double precMz = double.NaN;
                double ionInjectTime = double.NaN;
                double targetValue = double.NaN;
                int precursorScanNumber = -1;
                int precAccuracy = -1;
                if (ms2IndexFromScanNumber >= 0) {
                    scanEventNumber = rf.GetScanEventNumberForMs2Ind(ms2IndexFromScanNumber);
                    parentMz = rf.GetMs2ParentMz(ms2IndexFromScanNumber, mqpar.ms2PrecursorShift);
                    charge = ms2MonoisotopicMz[ms2IndexFromScanNumber];
                    ms2Time = rf.GetMs2Time(ms2IndexFromScanNumber);
                    fracWin = peakList.GetMs2ParentIntensityFractionWindow(ms2IndexFromScanNumber);
                    fracTot = peakList.GetMs2ParentIntensityFractionTotal(ms2IndexFromScanNumber);
                    bbabRatio = peakList.GetMs2ParentBasePeakFraction(ms2IndexFromScanNumber);
                    peakList.GetMs2PrecursorData(ms2IndexFromScanNumber, out precursorScanNumber, out targetValue, out ionInjectTime, out precAccuracy, out precMz);
                }

                // The multiplet comes from this row's multiplet index, and its charge, not the MS2
                // value, is used to build the theoretical masses below.
                Multiplet m = peakList.GetMultiplet(multipletIndices[i]);
                int charge_ = peakList.GetMultipletCharge(m);
                MsmsSpectrum spectrum = msmsData.GetSpectrumFromScanNumber(scanNr);
                string analyzerName = spectrum.massAnalyzer;
                string dissociationName = spectrum.fragType;
                double[] masses = spectrum.masses;
                float[] intensities = spectrum.intensities;
                // Rows whose spectrum has no mass analyzer name are skipped, since the fragment
                // settings and analyzer are looked up by that name.
                if (analyzerName == null) {
                    continue;
                }
                MsLib.Fragment.FragmentationType ft = FragmentationType.FromName(dissociationName);
                FragmentSpectrumSettings settings = mqpar.msmsParams[analyzerName];
                MsmsMassAnalyzer analyzer = MsmsMassAnalyzer.FromName(analyzerName);
                string seqWithMods;
                // If the scan already has a first identification, its theoretical fragment masses
                // are generated and every observed peak within match tolerance of one is removed.
                // The second peptide is then scored only on the peaks that remain.
                if (run.IsIdentified(scanNr, out seqWithMods, out PeptideModificationState modMasksTrue, out object modPositionsTrue, proteinSet)) {
                    var mods = Modification.ToDictionary(Tables.FromIndices((ushort[])modPositionsTrue));
                    PeptideModificationInfo mi = new PeptideModificationInfo(seqWithMods, mods);
                    ScoreArgs scoreArg = new ScoreArgs(2, true, true, true, true, true, 100000, 10, false, 1.0f, 1.0f, 1.0f);
                    double[] theorMasses = ft.GetQueryMasses(scoreArg, new EmptyRankPredictionModel(), seqWithMods, null, null, null, null, mi, modMasksTrue, ft, charge_, false, true, true, new double[0], new char[0], null, null, specialMods, out PeakAnnotation[] annots, out short[] ionSeq, out short[] scoring, out short[] scoringPos, out short[] elements, analyzer);
                    // Sorted so ClosestIndex can search it.
                    Array.Sort(theorMasses);
                    List<int> keep = new List<int>();
                    for (int j = 0; j < masses.Length; j++) {
                        // A peak is dropped only when its closest theoretical mass matches within
                        // tolerance; peaks with no close theoretical mass are kept.
                        int loc = ArrayUtils.ClosestIndex(theorMasses, masses[j]);
                        if (loc >= 0 && settings.MassMatch(masses[j], theorMasses[loc])) {
                            continue;
                        }
                        keep.Add(j);
                    }
                    int[] keepi = keep.ToArray();
                    masses = masses.SubArray(keepi);
                    intensities = intensities.SubArray(keepi);
                }
                MsmsHit msmsHit = new MsmsHit(
                    p, scanNr, scanEventNumber, fileIndex, MsLib.Util.QueryType.Multiplet, -1,
                    ms2Time, parentMz, charge,
                    FixedModifications[i], param.Multiplicity, param.GetLabels(), ft.Index, analyzer.Index,
                    fracWin, fracTot, bbabRatio, precursorScanNumber, targetValue, ionInjectTime, precAccuracy, precMz, ms2IndexFromScanNumber, null);

                // Scorers are cached per analyzer name in the shared dictionary, so later rows and
                // callers reuse one created here.
                ICachedAndromedaScore cachedAndromedaScore;
                if (!cachedAndromedaScoresForMassAnalyzer.TryGetValue(analyzerName, out cachedAndromedaScore)) {
                    cachedAndromedaScore = new CachedAndromedaScoreDynamic(settings.TopxInterval, 500);
                    cachedAndromedaScoresForMassAnalyzer[analyzerName] = cachedAndromedaScore;
                }
                msmsHit.CalcAndromedaScore(ipm, settings.MatchTolerance, settings.MatchToleranceInPpm, settings.Topx, cachedAndromedaScore, param.fixedModifications, masses, intensities, ft, settings.HigherCharges, settings.IncludeWater, settings.IncludeAmmonia, settings.DependentLosses, 3, specialMods, ft.ConnectedDefault, (float)ft.ConnectedScore0Default, (float)ft.ConnectedScore1Default, (float)ft.ConnectedScore2Default, mqpar.etdIncludeB, topIntens, analyzer);
                // Array.BinarySearch gives a negative result when the sequence is absent, and such
                // hits are skipped. A wrong sort order in peptideSequences also makes hits go
                // missing.
                int loc0 = Array.BinarySearch(peptideSequences, p[0].Peptide1.Sequence);
                if (loc0 < 0) {
                    continue;
                }
                if (Identifications.ValidMatch(msmsHit, mqpar)) {
                    // Collects the distinct protein groups of the best candidate's proteins;
                    // proteins missing from the group map are ignored.
                    HashSet<int> indexInGroupIndices = new HashSet<int>();
                    foreach (var proteinIndex in p[0].Peptide1.ProteinIndices) {
                        var name = proteinSet.GetName(proteinIndex);
                        if (!proteinIdToGroupIndex.ContainsKey(name)) {
                            continue;
                        }
                        var groupInd = proteinIdToGroupIndex[name];
                        if (!indexInGroupIndices.Contains(groupInd)) {
                            indexInGroupIndices.Add(groupInd);
                        }
                    }
                    // Both uniqueness flags are set on the identified peptide each time a hit is
                    // added, so the last valid hit for that sequence decides them.
                    bool isProteinUnique = p[0].Peptide1.ProteinIndices.Length == 1;
                    bool isProteinGroupUnique = indexInGroupIndices.Count == 1;
                    AddSecondPeptideHit(identifiedPeptides[loc0], msmsHit, p, fileIndex, multipletIndices[i], m, peakList, ncQuantResult);
                    identifiedPeptides[loc0].UniqueProtein = isProteinUnique;
                    identifiedPeptides[loc0].UniqueGroup = isProteinGroupUnique;

                }
            }
        }

        /// <summary>
        /// Finds or creates the modification-specific entry keyed by the best candidate's true
        /// modification counts, then adds the evidence to it.
        /// </summary>
        private static void AddSecondPeptideHit(
            IdentifiedPeptide ip, MsmsHit msmsHit, IList<AndromedaPeptide> p, int fileIndex, int multipletId, Multiplet multiplet, DorleRaLibS.Domains.Peptides.Data.PlistData.GenericPeakListLayerData peakList, DorleRaLibS.Domains.Peptides.Matching.NeucodeQuantResult ncQuantResult) {
            PeptideModificationCounts myModKey = p[0].Peptide1.Modifications.GetTrueModifications().ProjectToCounts();
            if (!ip.modifiedPeptides.ContainsKey(myModKey)) {
                // new modification combination 
                ModificationSpecificPeptide msp = new ModificationSpecificPeptide(myModKey);
                ip.modifiedPeptides.Add(myModKey, msp);
            }
            AddSecondPeptideHit(ip.modifiedPeptides[myModKey], msmsHit, fileIndex, multipletId, multiplet, peakList, ncQuantResult);
        }

        /// <summary>
        /// Creates one evidence record from the multiplet's retention time, ratios, intensities and
        /// mass data, with normalized ratios taken from the quant result by multiplet id when one
        /// is given. The evidence is added to the peptide before the MS/MS hit is attached to it.
        /// </summary>
        private static void AddSecondPeptideHit(
            ModificationSpecificPeptide msp, MsmsHit msmsHit, int fileIndex, int multipletId, Multiplet m, DorleRaLibS.Domains.Peptides.Data.PlistData.GenericPeakListLayerData peakList, DorleRaLibS.Domains.Peptides.Matching.NeucodeQuantResult ncQuantResult) {
            double rtcalib = peakList.GetCalibratedRtFromRt(m.RetentionTime);
            double[] normRatios = null;
            if (ncQuantResult != null) {
                normRatios = ncQuantResult.GetAt(multipletId);
            }
            MultipletSecpepEvidence evidence = new MultipletSecpepEvidence(multipletId, fileIndex, peakList.GetMultipletCharge(m),
                                                                    rtcalib,
                                                                    m.RetentionTime, m.RetentionTimeMin, m.RetentionTimeMax,
                                                                    m.Ratios, m.Shifts,
                                                                    m.NormalizedRatios,
                                                                    m.Intensities, m.IntensityCorrection,
                                                                    m.Mass,
                                                                    m.UncalibratedMass,
                                                                    m.HighestPeakMzs,
                                                                    m.Npoints, m.Niso, m.Nscans,
                                                                    normRatios,
                                                                    m.MassDiffs);
            msp.Evidence.Add(evidence);
            evidence.AddMsmsHit(msmsHit);
        }

        /// <summary>
        /// Disposes every peptide and clears all row arrays. Afterwards the lazy getters call Read
        /// again, so the data can be reloaded from filePath if the file exists.
        /// </summary>
        internal void DeepDispose() {
            scanNumbers = null;
            multipletIndices = null;
            if (peptides != null) {
                for (int i = 0; i < peptides.Length; i++) {
                    if (peptides[i] != null) {
                        for (int j = 0; j < peptides[i].Length; j++) {
                            if (peptides[i][j] != null) {
                                peptides[i][j].Dispose();
                                peptides[i][j] = null;
                            }
                        }
                        peptides[i] = null;
                    }
                }
            }
            peptides = null;
            if (FixedModifications != null) {
                for (int i = 0; i < FixedModifications.Length; i++) {
                    FixedModifications[i] = null;
                }
                FixedModifications = null;
            }
            isHighestScoringCorrect = null;
        }

        /// <summary>
        /// Combines rows from another instance without loading either side from file. Both empty:
        /// arrays become empty. Other empty: nothing changes. This empty: other's arrays are taken
        /// and sorted. Both filled: rows are concatenated, sorted by multiplet index and reduced to
        /// one row per index.
        /// </summary>
        internal void Merge(IdentificationsSp other) {
            if (scanNumbers == null && other == null) {
                scanNumbers = new int[0];
                peptides = new AndromedaPeptide[0][];
                multipletIndices = new int[0];
                FixedModifications = new ushort[0][];
            } else if (other?.scanNumbers == null) {
                return;
            } else {
                if (scanNumbers == null) {
                    // The other instance's arrays are taken as they are, and SubArray below then
                    // produces the arrays this instance keeps.
                    scanNumbers = other.scanNumbers;
                    peptides = other.peptides;
                    multipletIndices = other.multipletIndices;
                    FixedModifications = other.FixedModifications;
                    isHighestScoringCorrect = other.isHighestScoringCorrect;
                    int[] o0 = ArrayUtils.Order(multipletIndices);
                    scanNumbers = scanNumbers.SubArray(o0);
                    peptides = peptides.SubArray(o0);
                    multipletIndices = multipletIndices.SubArray(o0);
                    FixedModifications = FixedModifications.SubArray(o0);
                    isHighestScoringCorrect = isHighestScoringCorrect.SubArray(o0);
                } else {
                    scanNumbers = scanNumbers.Concat(other.scanNumbers);
                    peptides = peptides.Concat(other.peptides);
                    multipletIndices = multipletIndices.Concat(other.multipletIndices);
                    FixedModifications = FixedModifications.Concat(other.FixedModifications);
                    isHighestScoringCorrect = isHighestScoringCorrect.Concat(other.isHighestScoringCorrect);
                    int[] o1 = ArrayUtils.Order(multipletIndices);
                    scanNumbers = scanNumbers.SubArray(o1);
                    peptides = peptides.SubArray(o1);
                    multipletIndices = multipletIndices.SubArray(o1);
                    FixedModifications = FixedModifications.SubArray(o1);
                    isHighestScoringCorrect = isHighestScoringCorrect.SubArray(o1);
                    // Needed after concatenation because both inputs may hold the same multiplet
                    // index; the sort just above puts such rows next to each other.
                    Reduce(multipletIndices, scanNumbers, peptides, FixedModifications, isHighestScoringCorrect, out multipletIndices, out scanNumbers, out peptides, out fixedModifications, out isHighestScoringCorrect);
                }
            }
        }

        /// <summary>
        /// Collapses runs of equal multiplet indices into one row, keeping the row whose top
        /// candidate scores highest; input must be sorted by index. Indices 3, 3, 5 with top scores
        /// 40, 60, 10 give indices 3, 5 with the 60 row kept for 3. The test is strict, so on equal
        /// scores the first row stays. Every row must have at least one peptide.
        /// </summary>
        private static void Reduce(IList<int> indices1, IList<int> scanNumbers1,
            IList<AndromedaPeptide[]> peptides1, IList<ushort[]> fixedModifications1, IList<bool> isHighestScoringCorrect1,
            out int[] indices2, out int[] scanNumbers2, out AndromedaPeptide[][] peptides2, out ushort[][] fixedModifications2, out bool[] isHighestScoringCorrect2) {
            if (indices1.Count == 0) {
                indices2 = new int[0];
                scanNumbers2 = new int[0];
                peptides2 = new AndromedaPeptide[0][];
                fixedModifications2 = new ushort[0][];
                isHighestScoringCorrect2 = new bool[0];
            } else {
                List<int> il = new List<int>();
                List<int> ind1 = new List<int>();
                List<AndromedaPeptide[]> pl = new List<AndromedaPeptide[]>();
                List<ushort[]> fixedModificationsLi = new List<ushort[]>();
                List<bool> isHighestScoringCorrectli = new List<bool>();
                il.Add(indices1[0]);
                ind1.Add(scanNumbers1[0]);
                pl.Add(peptides1[0]);
                fixedModificationsLi.Add(fixedModifications1[0]);
                isHighestScoringCorrectli.Add(isHighestScoringCorrect1[0]);
                for (int i = 1; i < indices1.Count; i++) {
                    // Rows are compared with the last kept row, so only neighboring duplicates are
                    // merged.
                    if (indices1[i] == il[il.Count - 1]) {
                        if (pl[pl.Count - 1][0].Score < peptides1[i][0].Score) {
                            pl[pl.Count - 1] = peptides1[i];
                            il[il.Count - 1] = indices1[i];
                            ind1[ind1.Count - 1] = scanNumbers1[i];
                            fixedModificationsLi[fixedModificationsLi.Count - 1] = fixedModifications1[i];
                            isHighestScoringCorrectli[isHighestScoringCorrectli.Count - 1] = isHighestScoringCorrect1[i];
                        }
                    } else {
                        pl.Add(peptides1[i]);
                        il.Add(indices1[i]);
                        ind1.Add(scanNumbers1[i]);
                        fixedModificationsLi.Add(fixedModifications1[i]);
                        isHighestScoringCorrectli.Add(isHighestScoringCorrect1[i]);
                    }
                }
                indices2 = il.ToArray();
                peptides2 = pl.ToArray();
                scanNumbers2 = ind1.ToArray();
                fixedModifications2 = fixedModificationsLi.ToArray();
                isHighestScoringCorrect2 = isHighestScoringCorrectli.ToArray();
            }
        }

        /// <summary>
        /// Adds each row's best candidate sequence to the set; does nothing if no file could be
        /// read.
        /// </summary>
        internal void AddSequences(HashSet<string> x) {
            if (peptides == null) {
                Read();
            }
            if (peptides == null) {
                return;
            }
            foreach (AndromedaPeptide[] ap in peptides) {
                x.Add(ap[0].Peptide1.Sequence);
            }
        }

        /// <summary>
        /// Uses the property, which may call Read, then binary searches the sorted multiplet
        /// indices.
        /// </summary>
        internal bool ContainsIndex(int ind)
        {
            if (MultipletIndices == null)
            {
                return false;
            }
            return Array.BinarySearch(MultipletIndices, ind) >= 0;
        }

        /// <summary>
        /// Same lookup as the overload below, with the fixed modifications and scan number thrown
        /// away.
        /// </summary>
        public AndromedaPeptide[] GetBestPeptidesAt(int index) {
            ushort[] fixedMods;
            int scanNumber;
            return GetBestPeptidesAt(index, out fixedMods, out scanNumber);
        }

        /// <summary>
        /// Finds the rows whose multiplet index equals index and returns the candidate list of the
        /// best one, with its fixed modifications and scan number. When the index is missing or
        /// nothing could be loaded, it returns null with scan number -1.
        /// </summary>
        public AndromedaPeptide[] GetBestPeptidesAt(int index, out ushort[] fixedMods, out int scanNumber) {
            // Reading the property first may trigger Read, which also fills the other arrays used
            // directly below.
            int[] multIndices = MultipletIndices;
            if (multIndices == null)
            {
                fixedMods = null;
                scanNumber = -1;
                return null;
            }
            ArrayUtils.BinarySearchWithTies(multIndices, index, out int ind1, out int ind2);
            if (ind1 >= 0) {
                if (ind1 == ind2) { // unique search item
                    fixedMods = fixedModifications[ind1];
                    scanNumber = scanNumbers[ind1];
                    return peptides[ind1];
                } else { // search key has ties and we need to find the highest scoring one
                    // Strict comparison, so among rows with equal top scores the first one in the
                    // tie range wins.
                    int bestId = -1;
                    double bestValue = double.MinValue;
                    for (int i = ind1; i <= ind2; i++) {
                        AndromedaPeptide[] ps = peptides[i];
                        if (ps[0].Score > bestValue) {
                            bestId = i;
                            bestValue = ps[0].Score;
                        }
                    }
                    fixedMods = fixedModifications[bestId];
                    scanNumber = scanNumbers[bestId];
                    return peptides[bestId];
                }
            }
            fixedMods = null;
            scanNumber = -1;
            return null;
        }
    }
}
