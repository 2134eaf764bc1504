/*
 * Stores one MS/MS scan's peptide-spectrum match: the scored candidates, best first, the scan and
 * precursor data, and values derived from the best candidate. The large constructor takes the
 * charge, score and PEP from the top candidate. CalcAndromedaScore then matches that candidate's
 * theoretical fragments to the measured peaks, sets coverages, loss level, ETD series, diagnostic
 * peaks and delta score, and finally calls Localize to spread probability over the placements of
 * the same modifications. The reader constructor and Write serialize the fields in one fixed
 * order, so they must change together. Accessors give positional probabilities, score differences
 * and modification counts, with defaults when data is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Util;
using MsLib.Data.Evidence;
using MsLib.Analyzer;
using MsLib.Annot;
using MsLib.Fragment;
using MsLib.Predict.Rank;
using MsLib.Search;
using MsLib.Util;

namespace MsLib.Data.Psm {
    /// <summary>
    /// A peptide-spectrum match: one MS/MS scan with its Andromeda hits (best first), scores,
    /// localization probabilities and reporter intensities.
    /// </summary>
    public class MsmsHit {
        public int Id { get; set; }
        public int EvidenceId { get; set; }
        public AndromedaPeptide[] Peptides { get; set; }
        public int RawFileIndex { get; set; }
        public int ScanNumber { get; set; }
        public int ScanEventIndex { get; set; }
        public double RetentionTime { get; set; }
        public double Mz { get; set; }
        public int Charge { get; set; }
        /// <summary>
        /// NaN marks a value not computed yet; CalcAndromedaScore, the constructors or the reader
        /// fill these in.
        /// </summary>
        public double Score { get; set; } = double.NaN;
        public double DeltaScore { get; set; } = double.NaN;
        public double Pep { get; set; } = double.NaN;
        public double LocalizationProb { get; set; } = double.NaN;
        /// <summary>Share of the precursor in the isolation window and in the whole MS1 scan, and of the base peak.</summary>
        public double IntensityFractionWindow { get; set; } = double.NaN;
        public double IntensityFractionTotal { get; set; } = double.NaN;
        public double BasePeakFraction { get; set; } = double.NaN;
        /// <summary>Matched peaks: their theoretical masses and the measured minus theoretical mass.</summary>
        public double[] Masses { get; set; } = new double[0];
        public double[] MassDiffs { get; set; } = new double[0];
        /// <summary>Label state (multiplet member) of the identified peptide, one entry per label set.</summary>
        public int[] MultipletIndexArray { get; set; } = { 0 };
        /// <summary>Per modification: the probability of it sitting on each residue.</summary>
        public Dictionary<ushort, double[]> ModProbabilities { get; set; }
        /// <summary>Per modification: best score with it on each residue minus the best score without.</summary>
        public Dictionary<ushort, double[]> ModScoreDiffs { get; set; }
        public ReporterResult ReporterResult { get; set; }
        public IsotopeCalculationResult IsotopeCalculationResult { get; set; }

        /// <summary>The kind of MS1 feature the spectrum was searched for: multiplet, isotope pattern or peak.</summary>
        public QueryType Type { get; set; }
        /// <summary>Monoisotopic m/z of the precursor as the instrument assigned it; 0 when none was.</summary>
        public double MonoisotopicMz { get; set; }
        public ushort[] FixedModifications { get; set; } = new ushort[0];
        /// <summary>The label modifications of each label state of the group.</summary>
        public string[][] Labels { get; set; } = new string[0][];
        /// <summary>
        /// Indices into FragmentationType.AllTypes and MsmsMassAnalyzer.AllMassAnalyzers; they are
        /// turned into objects only when the getters below are called.
        /// </summary>
        private int fragmentationTypeIndex;
        private int massAnalyzerIndex;
        public int PrecursorFullScanNumber { get; set; } = -1;
        public double PrecursorIntensity { get; set; } = double.NaN;
        public double PrecursorApexFraction { get; set; } = double.NaN;
        public int PrecursorApexOffset { get; set; }
        public double PrecursorApexOffsetTime { get; set; } = double.NaN;
        /// <summary>Index of the spectrum among the MS/MS scans of the raw file.</summary>
        public int Ms2Ind { get; set; } = -1;
        /// <summary>Best score minus the best score of another placement of the same modifications.</summary>
        public double ScoreDiff { get; set; } = double.NaN;
        /// <summary>Number of placements of the modifications that were scored.</summary>
        public double Combinatorics { get; set; } = double.NaN;
        /// <summary>The matched peaks: annotation and measured intensity, parallel to Masses.</summary>
        public PeakAnnotation[] Annotation { get; set; } = new PeakAnnotation[0];
        public double[] Intensities { get; set; } = new double[0];
        public double IntensityCoverage { get; set; } = double.NaN;
        public double PeakCoverage { get; set; } = double.NaN;
        /// <summary>1 if no neutral loss ion matched, 2 if one loss, 3 if two losses in a row.</summary>
        public int Nloss { get; set; } = 1;
        public EtdSeriesType EtdType { get; set; } = EtdSeriesType.Unknown;
        /// <summary>Scores of all candidate peptides, best first.</summary>
        public double[] scoresArray = new double[0];
        /// <summary>
        /// Pairs of modification index and residue letter for which a diagnostic ion matched;
        /// FindDiagnosticPeaks fills it, and it is serialized as a ushort array plus a string of
        /// the same length.
        /// </summary>
        private HashSet<Tuple<ushort, char>> diagnosticPeaks = new HashSet<Tuple<ushort, char>>();

        public MsmsHit() { }

        /// <summary>
        /// A hit of the candidates (best first) for one MS/MS scan, with where and how the scan was
        /// measured and its precursor data; labelIndex is the label state of the hit, -1 for none.
        /// </summary>
        public MsmsHit(AndromedaPeptide[] peptides, int scanNumber, int scanEventIndex, int rawFileIndex, QueryType type,
            int labelIndex, double retentionTime, double mz, double monoisotopicMz, ushort[] fixedModifications,
            int multiplicity, string[][] labels, int fragmentationTypeIndex, int massAnalyzerIndex,
            double intensityFractionWindow, double intensityFractionTotal, double basePeakFraction, int precursorFullScanNumber,
            double precursorIntensity, double precursorApexFraction, int precursorApexOffset, double precursorApexOffsetTime,
            int ms2Ind, ReporterResult reporterResult) {
            Peptides = peptides;
            ScanNumber = scanNumber;
            ScanEventIndex = scanEventIndex;
            RawFileIndex = rawFileIndex;
            Type = type;
            // Without multiplexing (multiplicity 1 or less), the label state is stored as -1,
            // which GetMultipletStateString turns into null. Example: multiplicity 3 with
            // labelIndex 2 gives {2}, and multiplicity 1 gives {-1}.
            MultipletIndexArray = new[] { multiplicity > 1 ? labelIndex : -1 };
            RetentionTime = retentionTime;
            Mz = mz;
            MonoisotopicMz = monoisotopicMz;
            // Peptides must hold at least one candidate: the charge, score and PEP come from the
            // first, best one.
            Charge = peptides[0].Charge;
            FixedModifications = fixedModifications ?? new ushort[0];
            Labels = labels ?? new string[0][];
            this.fragmentationTypeIndex = fragmentationTypeIndex;
            this.massAnalyzerIndex = massAnalyzerIndex;
            IntensityFractionWindow = intensityFractionWindow;
            IntensityFractionTotal = intensityFractionTotal;
            BasePeakFraction = basePeakFraction;
            PrecursorFullScanNumber = precursorFullScanNumber;
            PrecursorIntensity = precursorIntensity;
            PrecursorApexFraction = precursorApexFraction;
            PrecursorApexOffset = precursorApexOffset;
            PrecursorApexOffsetTime = precursorApexOffsetTime;
            Ms2Ind = ms2Ind;
            ReporterResult = reporterResult;
            Score = peptides[0].Score;
            Pep = peptides[0].Pep;
            // Keeps every candidate's score in the same order as Peptides.
            scoresArray = peptides.Select(p => p.Score).ToArray();
        }

        /// <summary>
        /// Reads exactly the layout Write produces, field by field. Any field added or moved in one
        /// must be mirrored in the other.
        /// </summary>
        public MsmsHit(BinaryReader reader) {
            Id = reader.ReadInt32();
            EvidenceId = reader.ReadInt32();
            Peptides = new AndromedaPeptide[reader.ReadInt32()];
            for (int i = 0; i < Peptides.Length; i++) {
                Peptides[i] = new AndromedaPeptide(reader);
            }
            RawFileIndex = reader.ReadInt32();
            ScanNumber = reader.ReadInt32();
            ScanEventIndex = reader.ReadInt32();
            RetentionTime = reader.ReadDouble();
            Mz = reader.ReadDouble();
            Charge = reader.ReadInt32();
            Score = reader.ReadDouble();
            DeltaScore = reader.ReadDouble();
            Pep = reader.ReadDouble();
            LocalizationProb = reader.ReadDouble();
            IntensityFractionWindow = reader.ReadDouble();
            IntensityFractionTotal = reader.ReadDouble();
            BasePeakFraction = reader.ReadDouble();
            Masses = FileUtils.ReadDoubleArray(reader);
            MassDiffs = FileUtils.ReadDoubleArray(reader);
            MultipletIndexArray = FileUtils.ReadInt32Array(reader);
            ModProbabilities = ReadDict(reader);
            ModScoreDiffs = ReadDict(reader);
            // A boolean flag precedes each optional object; false leaves it null.
            ReporterResult = reader.ReadBoolean() ? new ReporterResult(reader) : null;
            IsotopeCalculationResult = reader.ReadBoolean() ? new IsotopeCalculationResult(reader) : null;
            Type = (QueryType) reader.ReadInt32();
            MonoisotopicMz = reader.ReadDouble();
            FixedModifications = FileUtils.ReadUshortArray(reader);
            Labels = FileUtils.Read2DStringArray(reader);
            fragmentationTypeIndex = reader.ReadInt32();
            massAnalyzerIndex = reader.ReadInt32();
            PrecursorFullScanNumber = reader.ReadInt32();
            PrecursorIntensity = reader.ReadDouble();
            PrecursorApexFraction = reader.ReadDouble();
            PrecursorApexOffset = reader.ReadInt32();
            PrecursorApexOffsetTime = reader.ReadDouble();
            Ms2Ind = reader.ReadInt32();
            ScoreDiff = reader.ReadDouble();
            Combinatorics = reader.ReadDouble();
            // Annotations are stored as strings and parsed back into PeakAnnotation objects here.
            Annotation = FileUtils.ReadStringArray(reader).Select(t => new PeakAnnotation(t)).ToArray();
            Intensities = FileUtils.ReadDoubleArray(reader);
            IntensityCoverage = reader.ReadDouble();
            PeakCoverage = reader.ReadDouble();
            Nloss = reader.ReadInt32();
            EtdType = (EtdSeriesType) reader.ReadInt32();
            scoresArray = FileUtils.ReadDoubleArray(reader);
            // Diagnostic peaks arrive as a ushort array and a string whose characters pair with it
            // by position; Zip stops at the shorter of the two.
            diagnosticPeaks = new HashSet<Tuple<ushort, char>>(FileUtils.ReadUshortArray(reader)
                .Zip(reader.ReadString(), Tuple.Create));
        }

        /// <summary>
        /// Reads a count, then that many pairs of modification index and double array, in the form
        /// WriteDict writes them; a repeated key would make Dictionary.Add throw.
        /// </summary>
        private static Dictionary<ushort, double[]> ReadDict(BinaryReader reader) {
            int n = reader.ReadInt32();
            var d = new Dictionary<ushort, double[]>();
            for (int i = 0; i < n; i++) {
                d.Add(reader.ReadUInt16(), FileUtils.ReadDoubleArray(reader));
            }
            return d;
        }

        private static void WriteDict(Dictionary<ushort, double[]> d, BinaryWriter writer) {
            // A null dictionary is written as count 0, so it reads back as an empty dictionary,
            // not null.
            writer.Write(d?.Count ?? 0);
            foreach (KeyValuePair<ushort, double[]> kv in d ?? new Dictionary<ushort, double[]>()) {
                writer.Write(kv.Key);
                FileUtils.Write(kv.Value, writer);
            }
        }

        public void Write(BinaryWriter writer) {
            writer.Write(Id);
            writer.Write(EvidenceId);
            // Null Peptides are written as zero candidates and read back as an empty array.
            writer.Write(Peptides?.Length ?? 0);
            foreach (AndromedaPeptide p in Peptides ?? new AndromedaPeptide[0]) {
                p.Write(writer);
            }
            writer.Write(RawFileIndex);
            writer.Write(ScanNumber);
            writer.Write(ScanEventIndex);
            writer.Write(RetentionTime);
            writer.Write(Mz);
            writer.Write(Charge);
            writer.Write(Score);
            writer.Write(DeltaScore);
            writer.Write(Pep);
            writer.Write(LocalizationProb);
            writer.Write(IntensityFractionWindow);
            writer.Write(IntensityFractionTotal);
            writer.Write(BasePeakFraction);
            FileUtils.Write(Masses, writer);
            FileUtils.Write(MassDiffs, writer);
            FileUtils.Write(MultipletIndexArray, writer);
            WriteDict(ModProbabilities, writer);
            WriteDict(ModScoreDiffs, writer);
            writer.Write(ReporterResult != null);
            ReporterResult?.Write(writer);
            writer.Write(IsotopeCalculationResult != null);
            IsotopeCalculationResult?.Write(writer);
            writer.Write((int) Type);
            writer.Write(MonoisotopicMz);
            // Null fixed modifications and labels are written as empty arrays.
            FileUtils.Write(FixedModifications ?? new ushort[0], writer);
            FileUtils.Write(Labels ?? new string[0][], writer);
            writer.Write(fragmentationTypeIndex);
            writer.Write(massAnalyzerIndex);
            writer.Write(PrecursorFullScanNumber);
            writer.Write(PrecursorIntensity);
            writer.Write(PrecursorApexFraction);
            writer.Write(PrecursorApexOffset);
            writer.Write(PrecursorApexOffsetTime);
            writer.Write(Ms2Ind);
            writer.Write(ScoreDiff);
            writer.Write(Combinatorics);
            FileUtils.Write(PeakAnnotation.ToStrings(Annotation), writer);
            FileUtils.Write(Intensities, writer);
            writer.Write(IntensityCoverage);
            writer.Write(PeakCoverage);
            writer.Write(Nloss);
            writer.Write((int) EtdType);
            FileUtils.Write(scoresArray, writer);
            // Both halves enumerate the same HashSet with no change in between, so the indices and
            // the residue letters stay aligned by position.
            FileUtils.Write(diagnosticPeaks.Select(d => d.Item1).ToArray(), writer);
            writer.Write(new string(diagnosticPeaks.Select(d => d.Item2).ToArray()));
        }

        /// <summary>
        /// Null when there are no candidates; Sequence and TrueModifications then return null as
        /// well.
        /// </summary>
        public AndromedaPeptide BestPeptide => Peptides != null && Peptides.Length > 0 ? Peptides[0] : null;
        public string Sequence => BestPeptide?.Peptide1.Sequence;
        public PeptideModificationState TrueModifications => BestPeptide?.Peptide1.Modifications;
        /// <summary>Neutral mass of the precursor.</summary>
        public double Mass => (Mz - Molecule.massProton) * Charge;

        /// <summary>Probability that modification mod sits on residue pos; 0 if it was not localized.</summary>
        public double GetPositionalProbability(ushort mod, int pos) {
            // A modification without an entry, or a position past its array, counts as probability
            // 0.
            if (ModProbabilities == null || !ModProbabilities.TryGetValue(mod, out double[] p) || pos >= p.Length) {
                return 0;
            }
            return p[pos];
        }

        /// <summary>Score difference for modification mod on residue pos; NaN if it was not localized.</summary>
        public double GetScoreDiff(ushort mod, int pos) {
            // NaN separates "not localized" from a real difference of 0.
            if (ModScoreDiffs == null || !ModScoreDiffs.TryGetValue(mod, out double[] d) || pos >= d.Length) {
                return double.NaN;
            }
            return d[pos];
        }

        /// <summary>How often the named modification occurs on the identified peptide, termini included.</summary>
        public int GetModCount(string modName) {
            PeptideModificationState m = TrueModifications;
            // An unknown modification name gives 0 rather than an error.
            if (m == null || !Tables.Modifications.TryGetValue(modName, out Modification modification)) {
                return 0;
            }
            ushort mod = modification.Index;
            // Termini and residues are counted alike. Example: the modification at the N-terminus
            // and on two residues gives 1 + 2 = 3.
            int count = m.NTermModification == mod ? 1 : 0;
            count += m.CTermModification == mod ? 1 : 0;
            for (int i = 0; i < m.Length; i++) {
                count += m.GetModificationAt(i) == mod ? 1 : 0;
            }
            return count;
        }

        /// <summary>
        /// Throws if the stored index lies outside the table.
        /// </summary>
        public FragmentationType GetFragmentationType() => FragmentationType.AllTypes[fragmentationTypeIndex];

        public MsmsMassAnalyzer GetMassAnalyzer() => MsmsMassAnalyzer.AllMassAnalyzers[massAnalyzerIndex];

        /// <summary>The label state of the hit as a number, or null when it has none.</summary>
        public string GetMultipletStateString() {
            // An empty array is treated like -1, the state with no label.
            int state = MultipletIndexArray.Length > 0 ? MultipletIndexArray[0] : -1;
            return state < 0 ? null : state.ToString();
        }

        /// <summary>Whether the spectrum shows a diagnostic ion of the modification on that residue.</summary>
        public bool HasDiagnosticPeak(ushort mod, char aa) => diagnosticPeaks.Contains(Tuple.Create(mod, aa));

        /// <summary>
        /// The fixed modifications (and the label modifications, when given) placed on every residue
        /// or terminus of the sequence they apply to.
        /// </summary>
        public static PeptideModificationState GetFixedAndLabelModifications(string[] fixedMods, string sequence, string[] labelMods) {
            // Starts from an unmodified state of the sequence's length; each matching modification
            // is then set in list order, fixed modifications first, then labels.
            var state = new PeptideModificationState(sequence.Length);
            foreach (Modification mod in Tables.FromStrings(fixedMods.Concat(labelMods ?? new string[0]).ToArray())) {
                // Internal modifications go on every residue they accept. Anything neither
                // internal nor N-terminal is treated as C-terminal.
                if (mod.IsInternal) {
                    for (int i = 0; i < sequence.Length; i++) {
                        if (mod.HasAa(sequence[i])) {
                            state.SetModificationAt(i, mod.Index);
                        }
                    }
                } else if (mod.IsNterminal) {
                    state.NTermModification = mod.Index;
                } else {
                    state.CTermModification = mod.Index;
                }
            }
            return state;
        }

        /// <summary>
        /// Matches the theoretical fragments of the best candidate against the spectrum and keeps
        /// the matched peaks, the intensity and peak coverage, the neutral-loss level and, for
        /// ETD, which ion series explain it. The delta score is the gap to the best candidate of
        /// another sequence. Among the candidates of the same sequence and modification counts,
        /// each placement gets the probability 10^(score/10) over the sum of these, from which
        /// the positional probabilities, score differences and localization probability follow.
        /// </summary>
        public void CalcAndromedaScore(RankPredictionModel ipm, double tolerance, bool toleranceInPpm, int topx,
            ICachedAndromedaScore cachedScore, string[] fixedModifications, double[] masses, float[] intensities,
            FragmentationType fragType, bool higherCharges, bool includeWater, bool includeAmmonia, bool dependentLosses,
            int ncombinations, Dictionary<ushort, Modification2> specialMods, bool connected, float connectedScore0,
            float connectedScore1, float connectedScore2, bool etdIncludeB, int[] topIntens, MsmsMassAnalyzer analyzer) {
            // Only the first, best candidate is fragmented and matched; the others are used for
            // the delta score and for localization.
            AndromedaPeptide best = Peptides[0];
            string sequence = best.Peptide1.Sequence;
            PeptideModificationState varMods = best.Peptide1.Modifications;
            var args = new ScoreArgs(tolerance, toleranceInPpm, higherCharges, includeWater, includeAmmonia, dependentLosses,
                ncombinations, topx, connected, connectedScore0, connectedScore1, connectedScore2);
            var mi = new PeptideModificationInfo(Modification2.FromStrings(fixedModifications), sequence,
                best.Peptide1.IsProteinNterm, best.Peptide1.IsProteinCterm);
            // theor and annots are parallel: annots[i] labels theor[i], which is why the loop
            // below can keep them together.
            double[] theor = fragType.GetQueryMasses(args, ipm, sequence, null, null, null, null, mi, varMods, fragType, Charge,
                false, true, true, new double[0], new char[0], null, null, specialMods, out PeakAnnotation[] annots, out _, out _,
                out _, out _, analyzer);
            var matchedMasses = new List<double>();
            var matchedDiffs = new List<double>();
            var matchedIntens = new List<double>();
            var matchedAnnots = new List<PeakAnnotation>();
            var usedPeaks = new HashSet<int>();
            // Each theoretical mass is matched to its nearest measured peak, so masses must be
            // sorted ascending for the binary search in ClosestPeak. Several theoretical masses
            // may hit one peak; each adds a matched entry, but usedPeaks counts that peak once for
            // the coverages.
            for (int i = 0; i < theor.Length; i++) {
                int peak = ClosestPeak(masses, theor[i]);
                if (peak < 0 || !WithinTolerance(masses[peak], theor[i], tolerance, toleranceInPpm)) {
                    continue;
                }
                matchedMasses.Add(theor[i]);
                matchedDiffs.Add(masses[peak] - theor[i]);
                matchedIntens.Add(intensities[peak]);
                matchedAnnots.Add(annots[i]);
                usedPeaks.Add(peak);
            }
            Masses = matchedMasses.ToArray();
            MassDiffs = matchedDiffs.ToArray();
            Intensities = matchedIntens.ToArray();
            Annotation = matchedAnnots.ToArray();
            double total = intensities.Sum(x => (double) x);
            // Example: peaks of intensity 10, 30 and 60 where the 30 and 60 peaks matched give
            // IntensityCoverage 90/100 = 0.9 and PeakCoverage 2/3. An empty or all-zero spectrum
            // gives 0 instead of dividing by zero.
            IntensityCoverage = total > 0 ? usedPeaks.Sum(p => (double) intensities[p]) / total : 0;
            PeakCoverage = masses.Length > 0 ? usedPeaks.Count / (double) masses.Length : 0;
            // The loss level is the largest count of '-' in any matched loss annotation, capped at
            // 2. For example, one '-' gives Nloss 2, and no loss ions at all give 1.
            int losses = matchedAnnots.OfType<LossPeakAnnotation>().Select(a => a.Loss.Count(c => c == '-')).DefaultIfEmpty(0).Max();
            Nloss = 1 + Math.Min(2, losses);
            EtdType = GetEtdType(fragType, matchedAnnots);
            FindDiagnosticPeaks(varMods, sequence, masses, tolerance, toleranceInPpm);
            Score = best.Score;
            // The delta score stays the full score when every candidate has the same sequence.
            // Otherwise it is the gap to the first candidate of another sequence, which is the
            // best such one because candidates come best first.
            DeltaScore = best.Score;
            for (int i = 1; i < Peptides.Length; i++) {
                if (Peptides[i].Peptide1.Sequence != sequence) {
                    DeltaScore = best.Score - Peptides[i].Score;
                    break;
                }
            }
            // Must run after Score is set, since it reads the candidates' scores and fills
            // LocalizationProb, ScoreDiff, Combinatorics and both per-position dictionaries.
            Localize(sequence, varMods.GetTrueModifications());
        }

        /// <summary>
        /// Binary search for m in sorted masses. On a miss, ~i is the insertion point and the
        /// nearer neighbour wins, the upper one on a tie. Example: masses {100, 200} and m 160 give
        /// insertion point 1; 60 is not less than 40, so index 1 is returned. Only an empty array
        /// gives -1.
        /// </summary>
        private static int ClosestPeak(double[] masses, double m) {
            if (masses.Length == 0) {
                return -1;
            }
            int i = Array.BinarySearch(masses, m);
            if (i >= 0) {
                return i;
            }
            i = ~i;
            if (i == 0) {
                return 0;
            }
            if (i == masses.Length) {
                return masses.Length - 1;
            }
            return m - masses[i - 1] < masses[i] - m ? i - 1 : i;
        }

        private static bool WithinTolerance(double measured, double theoretical, double tolerance, bool inPpm) {
            // A ppm tolerance scales with the theoretical mass: 10 ppm at mass 1000 gives a window
            // of ±0.01.
            return Math.Abs(measured - theoretical) <= (inPpm ? theoretical * tolerance * 1e-6 : tolerance);
        }

        private static EtdSeriesType GetEtdType(FragmentationType fragType, IList<PeakAnnotation> matched) {
            // Only fragmentation types whose name contains ETD, in any case, get a series type.
            if (!fragType.Name.ToUpper().Contains("ETD")) {
                return EtdSeriesType.Unknown;
            }
            // A series counts as present when any matched annotation's series name starts with
            // that letter.
            bool Has(char series) => matched.Any(a => a.Series.Length > 0 && a.Series[0] == series);
            // Complete means both c and z ions matched. y, or y together with b, selects the Plus
            // variants; b without y changes nothing.
            bool complete = Has('c') && Has('z');
            if (Has('y') && Has('b')) {
                return complete ? EtdSeriesType.CompletePlusYb : EtdSeriesType.RestrictedPlusYb;
            }
            if (Has('y')) {
                return complete ? EtdSeriesType.CompletePlusY : EtdSeriesType.RestrictedPlusY;
            }
            return complete ? EtdSeriesType.Complete : EtdSeriesType.Restricted;
        }

        /// <summary>Records each modified residue whose diagnostic ions (singly charged) occur in the spectrum.</summary>
        private void FindDiagnosticPeaks(PeptideModificationState mods, string sequence, double[] masses, double tolerance, bool inPpm) {
            // Cleared first, so the set reflects only the peptide of this call.
            diagnosticPeaks.Clear();
            for (int i = 0; i < mods.Length; i++) {
                ushort mod = mods.GetModificationAt(i);
                // Special labels (indices past the table) give no diagnostic ions.
                if (mod == PeptideModificationState.unmodifiedIndex || mod >= Tables.ModificationList.Length) {
                    continue;
                }
                // The site is null when the residue has no site for that modification; then no
                // diagnostic ions are checked.
                ModificationSite site = Tables.ModificationList[mod].GetSite(sequence[i]);
                foreach (SpecialMass d in site?.diagnostic_collection ?? new SpecialMass[0]) {
                    // Diagnostic masses are neutral; adding one proton gives the singly charged
                    // m/z that is compared with the peaks.
                    double mz = d.Mass + Molecule.massProton;
                    int peak = ClosestPeak(masses, mz);
                    if (peak >= 0 && WithinTolerance(masses[peak], mz, tolerance, inPpm)) {
                        diagnosticPeaks.Add(Tuple.Create(mod, sequence[i]));
                    }
                }
            }
        }

        /// <summary>
        /// Isoforms are the candidates with the same sequence and the same count of each true
        /// modification, kept in the candidates' best-first order. The reported hit, Peptides[0],
        /// always qualifies, so isoforms[0] is the best and the array is never empty.
        /// </summary>
        private void Localize(string sequence, PeptideModificationState trueMods) {
            PeptideModificationCounts counts = trueMods.ProjectToCounts();
            AndromedaPeptide[] isoforms = Peptides.Where(p => p.Peptide1.Sequence == sequence &&
                p.Peptide1.Modifications.GetTrueModifications().ProjectToCounts().Equals(counts)).ToArray();
            // Weights are taken relative to the best isoform, so the top weight is 1 and high
            // scores cannot overflow. Example: scores 50 and 40 give weights 1 and 0.1, so
            // LocalizationProb is 1/1.1 ≈ 0.909.
            double[] weights = isoforms.Select(p => Math.Pow(10, (p.Score - isoforms[0].Score) / 10)).ToArray();
            double sum = weights.Sum();
            Combinatorics = isoforms.Length;
            // NaN when only one placement was scored.
            ScoreDiff = isoforms.Length > 1 ? isoforms[0].Score - isoforms[1].Score : double.NaN;
            LocalizationProb = weights[0] / sum;
            ModProbabilities = new Dictionary<ushort, double[]>();
            ModScoreDiffs = new Dictionary<ushort, double[]>();
            // A position's probability sums the normalized weights of the isoforms carrying the
            // modification there. For a modification that occurs once per isoform, the values over
            // all positions therefore add up to 1.
            foreach (ushort mod in trueMods.GetAllInternalModifications().Distinct()) {
                var prob = new double[sequence.Length];
                var diff = new double[sequence.Length];
                for (int pos = 0; pos < sequence.Length; pos++) {
                    double with = double.NaN, without = double.NaN;
                    for (int k = 0; k < isoforms.Length; k++) {
                        bool here = isoforms[k].Peptide1.Modifications.GetModificationAt(pos) == mod;
                        if (here) {
                            prob[pos] += weights[k] / sum;
                            with = double.IsNaN(with) ? isoforms[k].Score : Math.Max(with, isoforms[k].Score);
                        } else {
                            without = double.IsNaN(without) ? isoforms[k].Score : Math.Max(without, isoforms[k].Score);
                        }
                    }
                    // with or without stays NaN when no isoform, or every isoform, has the
                    // modification at pos, and the difference is then NaN.
                    diff[pos] = with - without;
                }
                ModProbabilities[mod] = prob;
                ModScoreDiffs[mod] = diff;
            }
        }

        /// <summary>
        /// Isobaric labels count as present exactly when a reporter result is attached.
        /// </summary>
        public bool HasIsobaricLabels() => ReporterResult != null;

        public ReporterResult[] GetReporterResults() {
            // Gives an empty array rather than null when there is no reporter result.
            return ReporterResult != null ? new[] { ReporterResult } : new ReporterResult[0];
        }
    }
}
