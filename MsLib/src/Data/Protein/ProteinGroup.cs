/*
 * Holds one group of proteins together with the peptides assigned to it. It stores the group in a
 * binary format and derives from it the group's annotations, evidence lists, peptide counts,
 * sequence coverage, quantities and taxonomy. Most queries take a peptide map from peptide id to
 * IdentifiedPeptide, turn PeptideIds into peptides in the same order through SubArray, and then
 * walk each peptide's modification-specific forms and their evidence. The quantification getters
 * share one filter chain driven by QuantMode, useCounterparts and restrictProteinQuantification,
 * then pass the surviving evidence to ProteinRatiosAndSignificance for intensities, iBAQ, ratios
 * and reporter intensities. Arrays indexed by protein position, and arrays indexed by peptide
 * position, run in parallel, so an edit to one must change its partners the same way.
 */
using BaseLibS.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MsLib.Data.Peptide;
using MsLib.Data.Evidence;
using BaseLibS.Mol;
using MsLib.Data.Evidence.Dia;
using BaseLibS.Num;
using BaseLibS.Ms.Data.Protein;
using MsLib.Search;
using MsLib.Data.ModPep;
using BaseLibS.Ms.Fasta;
using MsLib.Data.Sites;

namespace MsLib.Data.Protein {
    /// <summary>
    /// Marked serializable for the runtime serializer. The Write method and the BinaryReader
    /// constructor form a separate hand-written format that does not depend on this attribute.
    /// </summary>
    [Serializable]
    public class ProteinGroup {
        /// <summary>
        /// One entry per protein, parallel to ProteinIds. Entries may be null, and FastaHeaders,
        /// ProteinNames, GeneNames, HasProteinNames and HasGeneNames skip those.
        /// </summary>
        public ProteinAnnotation[] ProteinAnnotations { get; set; }
        /// <summary>
        /// Protein identifiers in group order. Position 0 is the reference protein for
        /// IncludeProtein and the only one CalcMolecularWeight reads. The binary format writes this
        /// array's length as the protein count for all per-protein arrays.
        /// </summary>
        public string[] ProteinIds { get; set; }

        /// <summary>
        /// Per-protein count of all peptides, parallel to ProteinIds. IncludeProtein compares each
        /// entry against entry 0, so the first protein is the reference for majority membership.
        /// </summary>
        public int[] PeptideCountsAll { get; set; }
        /// <summary>
        /// Per-protein razor peptide counts, parallel to ProteinIds and serialized inside each
        /// protein's entry.
        /// </summary>
        public int[] PeptideCountsRazor { get; set; }
        /// <summary>
        /// Per-protein unique peptide counts, parallel to ProteinIds and serialized right after the
        /// razor count of each protein.
        /// </summary>
        public int[] PeptideCountsUnique { get; set; }

        /// <summary>
        /// Ids of the group's peptides, used as keys into the peptide map that most methods take.
        /// RazorPeptide is parallel to this array: the constructor reads each id together with its
        /// flag, and Write writes them together.
        /// </summary>
        public int[] PeptideIds { get; set; }
        public int[] Mutated { get; set; }
        /// <summary>
        /// Peptide ids grouped per protein, read and written through FileUtils after the scalar
        /// group fields.
        /// </summary>
        public int[][] PeptideIdsPerProtein { get; set; }
        /// <summary>
        /// Per-entry flags serialized through FileUtils, separate from the group-level IsReverse
        /// flag.
        /// </summary>
        public bool[] Reverse { get; set; }
        /// <summary>
        /// Candidate taxonomy ids that GetTaxonomyId scans in order, skipping negative ids and ids
        /// missing from the taxonomy table.
        /// </summary>
        public int[] TaxonomyIds { get; set; }

        /// <summary>
        /// Razor flag for each entry of PeptideIds. Any QuantMode other than All drops peptides
        /// whose flag is false. GetQuantPeptideCount, GetRazorPeptideCount and
        /// CalcRazorSequenceCoverage count only flagged peptides.
        /// </summary>
        public bool[] RazorPeptide { get; set; }

        /// <summary>
        /// Site ids per modification index. siteIds[j] lists the ids that GetSitePositions resolves
        /// with combinedData.GetSiteAt(id, j). HasSite is true when any of these lists is
        /// non-empty.
        /// </summary>
        public int[][] siteIds;
        /// <summary>
        /// Same jagged layout as siteIds. Write replaces a null value with an empty array, so the
        /// stream always carries a count for it.
        /// </summary>
        public int[][] dependentSiteIds;

        /// <summary>
        /// Group-level flag. It and the flags and scores below are serialized in declaration order
        /// right after the dependent site ids.
        /// </summary>
        public bool SavedBySite { get; set; }

        public bool IsReverse { get; set; }

        public bool IsContaminant { get; set; }

        public double QValue { get; set; }

        public double Score { get; set; }

        /// <summary>
        /// Reads the layout produced by Write, field by field and in the same order: protein block,
        /// peptide block, site ids, dependent site ids, flags and scores, then the three FileUtils
        /// arrays. A change to one side must be mirrored in the other, or every later field is read
        /// from the wrong offset.
        /// </summary>
        public ProteinGroup(BinaryReader reader) {
            // The protein count n sizes all five per-protein arrays. The loop then fills them one
            // protein at a time, reading id, annotation and the three counts for each protein.
            var n = reader.ReadInt32();
            ProteinIds = new string[n];
            ProteinAnnotations = new ProteinAnnotation[n];
            PeptideCountsAll = new int[n];
            PeptideCountsRazor = new int[n];
            PeptideCountsUnique = new int[n];
            for (var i = 0; i < n; i++) {
                ProteinIds[i] = FileUtils.ReadString(reader);
                ProteinAnnotations[i] = new ProteinAnnotation(reader);
                PeptideCountsAll[i] = reader.ReadInt32();
                PeptideCountsRazor[i] = reader.ReadInt32();
                PeptideCountsUnique[i] = reader.ReadInt32();
            }
            // Peptide block: each peptide id is followed directly by its razor flag, which keeps
            // PeptideIds and RazorPeptide parallel.
            n = reader.ReadInt32();
            PeptideIds = new int[n];
            RazorPeptide = new bool[n];
            for (var i = 0; i < n; i++) {
                PeptideIds[i] = reader.ReadInt32();
                RazorPeptide[i] = reader.ReadBoolean();
            }

            // Each inner array is prefixed by its own length, so rows may differ in size. A row
            // written with length 0 becomes an empty array, not null.
            n = reader.ReadInt32();
            siteIds = new int[n][];
            for (var j = 0; j < n; j++) {
                var n2 = reader.ReadInt32();
                siteIds[j] = new int[n2];
                for (var i = 0; i < n2; i++) {
                    siteIds[j][i] = reader.ReadInt32();
                }
            }

            // The count is always present in the stream because Write substitutes an empty array
            // for null. In that case reading gives back an empty outer array.
            n = reader.ReadInt32();
            dependentSiteIds = new int[n][];
            for (var j = 0; j < n; j++) {
                var n2 = reader.ReadInt32();
                dependentSiteIds[j] = new int[n2];
                for (var i = 0; i < n2; i++) {
                    dependentSiteIds[j][i] = reader.ReadInt32();
                }
            }
            SavedBySite = reader.ReadBoolean();
            IsReverse = reader.ReadBoolean();
            IsContaminant = reader.ReadBoolean();
            QValue = reader.ReadDouble();
            Score = reader.ReadDouble();
            // These three use FileUtils helpers, whose encoding must match the FileUtils.Write
            // calls at the end of Write.
            PeptideIdsPerProtein = FileUtils.Read2DInt32Array(reader);
            Reverse = FileUtils.ReadBooleanArray(reader);
            TaxonomyIds = FileUtils.ReadInt32Array(reader);
        }
        
        /// <summary>
        /// Leaves every array null. ProteinIds, ProteinAnnotations, the count arrays, PeptideIds,
        /// RazorPeptide and siteIds must be assigned before Write or most getters run, since those
        /// members dereference them.
        /// </summary>
        public ProteinGroup() { }

        /// <summary>
        /// Serializes in exactly the order the BinaryReader constructor reads. ProteinAnnotations
        /// and the three count arrays must be at least as long as ProteinIds, and RazorPeptide at
        /// least as long as PeptideIds, because their entries are written by the same index.
        /// </summary>
        public void Write(BinaryWriter writer) {
            writer.Write(ProteinIds.Length);
            for (var i = 0; i < ProteinIds.Length; i++) {
                FileUtils.WriteString(ProteinIds[i], writer);
                ProteinAnnotations[i].Write(writer);
                writer.Write(PeptideCountsAll[i]);
                writer.Write(PeptideCountsRazor[i]);
                writer.Write(PeptideCountsUnique[i]);
            }
            writer.Write(PeptideIds.Length);
            for (var i = 0; i < PeptideIds.Length; i++) {
                writer.Write(PeptideIds[i]);
                writer.Write(RazorPeptide[i]);
            }
            // Writes the outer count first, then for each modification index its length followed
            // by its ids.
            writer.Write(siteIds.Length);
            foreach (var unknownModi in siteIds) {
                writer.Write(unknownModi.Length);
                foreach (var pos in unknownModi) {
                    writer.Write(pos);
                }
            }
            // Normalizes a null value in place, so after writing the object itself holds an empty
            // array.
            if (dependentSiteIds == null) dependentSiteIds = new int[0][];
            writer.Write(dependentSiteIds.Length);
            foreach (var unknownModi in dependentSiteIds) {
                writer.Write(unknownModi.Length);
                foreach (var pos in unknownModi) {
                    writer.Write(pos);
                }
            }
            writer.Write(SavedBySite);
            writer.Write(IsReverse);
            writer.Write(IsContaminant);
            writer.Write(QValue);
            writer.Write(Score);
            FileUtils.Write(PeptideIdsPerProtein, writer);
            FileUtils.Write(Reverse, writer);
            FileUtils.Write(TaxonomyIds, writer);
        }

        /// <summary>
        /// Builds the id-to-peptide map that most other methods take as peptideMap, fetching each
        /// peptide from qdata by its id. Dictionary.Add throws if PeptideIds holds the same id
        /// twice.
        /// </summary>
        public Dictionary<int, IdentifiedPeptide> GetPeptideMap(IProteinQuantData qdata) {
            var peptideMap = new Dictionary<int, IdentifiedPeptide>();
            foreach (var peptideId in PeptideIds) {
                var peptide = qdata.GetPeptideAt(peptideId);
                peptideMap.Add(peptideId, peptide);
            }
            return peptideMap;
        }
        
        /// <summary>
        /// Decides majority membership: a protein counts when it has at least half as many peptides
        /// as protein 0. With PeptideCountsAll[0] = 10, a protein with 5 passes (10 &gt;= 10) and
        /// one with 4 fails (8 &lt; 10). Index 0 passes for any non-negative count. Doubling the
        /// left side keeps the test in integer arithmetic with no rounding.
        /// </summary>
        public bool IncludeProtein(int index) {
            return 2 * PeptideCountsAll[index] >= PeptideCountsAll[0];
        }

        /// <summary>
        /// Descriptions of the majority proteins in group order, skipping proteins that have no
        /// annotation. Unlike ProteinNames and GeneNames, duplicates are kept.
        /// </summary>
        public string[] FastaHeaders {
            get {
                var header = new List<string>();
                for (var i = 0; i < ProteinAnnotations.Length; i++) {
                    if (!IncludeProtein(i)) continue;
                    if (ProteinAnnotations[i] == null) continue;
                    header.Add(ProteinAnnotations[i].Description);
                }
                return header.ToArray();
            }
        }
        
        /// <summary>
        /// Ids passing IncludeProtein, in group order. Protein 0 is included whenever its count is
        /// non-negative.
        /// </summary>
        public string[] MajorityProteinIds {
            get {
                var protIds = new List<string>();
                for (var i = 0; i < ProteinIds.Length; i++) {
                    if (!IncludeProtein(i)) continue;
                    protIds.Add(ProteinIds[i]);
                }
                return protIds.ToArray();
            }
        }

        /// <summary>
        /// Distinct protein names of the majority proteins that have names, in order of first
        /// appearance. The HashSet catches repeats while the List keeps the order, so names A, B, A
        /// give [A, B].
        /// </summary>
        public string[] ProteinNames {
            get {
                var set = new HashSet<string>();
                var list = new List<string>();
                for (var i = 0; i < ProteinAnnotations.Length; i++) {
                    if (ProteinAnnotations[i] == null) continue;
                    if (IncludeProtein(i) && ProteinAnnotations[i].HasProteinNames) {
                        var name = ProteinAnnotations[i].ProteinName;
                        if (set.Contains(name)) continue;
                        set.Add(name);
                        list.Add(name);
                    }
                }
                return list.ToArray();
            }
        }

        /// <summary>
        /// Same scheme as ProteinNames, applied to gene names: majority proteins only, duplicates
        /// dropped, first-seen order kept.
        /// </summary>
        public string[] GeneNames {
            get {
                var set = new HashSet<string>();
                var list = new List<string>();
                for (var i = 0; i < ProteinAnnotations.Length; i++) {
                    if (ProteinAnnotations[i] == null) continue;
                    if (IncludeProtein(i) && ProteinAnnotations[i].HasGeneNames) {
                        var label = ProteinAnnotations[i].GeneName;
                        if (set.Contains(label)) continue;
                        set.Add(label);
                        list.Add(label);
                    }
                }
                return list.ToArray();
            }
        }
                

        /// <summary>
        /// Checks every protein, majority or not, so it can be true while ProteinNames is empty.
        /// </summary>
        public bool HasProteinNames => ProteinAnnotations.Any(x => x != null && x.HasProteinNames);

        /// <summary>
        /// Like HasProteinNames, checks all proteins rather than only those passing IncludeProtein.
        /// </summary>
        public bool HasGeneNames => ProteinAnnotations.Any(x => x != null && x.HasGeneNames);

        
        /// <summary>
        /// Distinct library indices over all library DIA evidence of the group, sorted ascending.
        /// For example, evidence with indices 5, 2, 5 yields [2, 5].
        /// </summary>
        public int[] GetLibraryIndices(Dictionary<int, IdentifiedPeptide> peptideMap) {
            var set = new HashSet<int>();
            foreach (var e in GetLibraryDiaEvidence(peptideMap)) {
                set.Add(e.LibraryIndex);
            }
            var libInds = set.ToArray();
            Array.Sort(libInds);
            return libInds;
        }
        
        /// <summary>
        /// Returns -1 when there is no library DIA evidence, and the single index when only one
        /// occurs. Otherwise each evidence casts one vote, so indices 2, 2, 5 give 2. The evidence
        /// is gathered a second time here because GetLibraryIndices keeps only distinct values and
        /// loses the counts.
        /// </summary>
        public int GetMajorityLibraryIndex(Dictionary<int, IdentifiedPeptide> peptideMap) {
            var a = GetLibraryIndices(peptideMap);
            if (a.Length == 0)
                return -1;
            if (a.Length == 1)
                return a[0];
            return ArrayUtils.MostFrequentValue(GetLibraryDiaEvidence(peptideMap).Select(e => e.LibraryIndex).ToArray());
        }

        /// <summary>
        /// Keeps only the items from GetEvidence that implement ILibraryDiaEvidence, in their
        /// original order. No quantification filter is applied.
        /// </summary>
        internal ILibraryDiaEvidence[] GetLibraryDiaEvidence(Dictionary<int, IdentifiedPeptide> peptideMap) {
            var evidence = new List<ILibraryDiaEvidence>();
            foreach (var e in GetEvidence(peptideMap)) {
                if (e is ILibraryDiaEvidence le) {
                    evidence.Add(le);
                }
            }
            return evidence.ToArray();
        }

        /// <summary>
        /// Collects multiplet evidence through the filter chain that the other Restricted getters
        /// repeat. With any QuantMode other than All, a peptide needs its razor flag; with Unique
        /// it must also be unique to this group. When restrictProteinQuantification is set,
        /// useCounterparts decides the scope. If it is false, one modified form with
        /// non-quantifiable modifications drops the whole peptide. If it is true, only those forms
        /// are dropped and the other forms still contribute.
        /// </summary>
        public MultipletEvidence[] GetMultipletEvidenceRestricted(IProteinQuantData combinedData, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap) {
            var peptideEvidence = new List<MultipletEvidence>();
            // SubArray keeps the order of PeptideIds, which is what lets RazorPeptide[i] below
            // refer to peptides[i].
            var peptides = SubArray(PeptideIds, peptideMap);
            for (var i = 0; i < peptides.Length; i++) {
                if (quantMode != QuantMode.All && !RazorPeptide[i]) continue;
                var p = peptides[i];
                if (quantMode == QuantMode.Unique && !p.UniqueGroup) continue;
                // This pre-pass can skip a peptide only when restrictProteinQuantification is
                // true; with it false, the inner condition never holds.
                if (!useCounterparts) {
                    var skip = false;
                    foreach (var pep in p.ModifcationSpecificPeptides) {
                        if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(pep.Counts.ModificationTypes)) {
                            skip = true;
                            break;
                        }
                    }
                    if (skip) continue;
                }
                // Per-form check. It runs either with useCounterparts true, or after the pre-pass
                // has found every form quantifiable, in which case it removes nothing further.
                foreach (var pep in p.ModifcationSpecificPeptides) {
                    if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(pep.Counts.ModificationTypes)) continue;
                    foreach (var e in pep.MultipletEvidence) {
                        peptideEvidence.Add(e);
                    }
                }
            }
            return peptideEvidence.ToArray();
        }        

        /// <summary>
        /// Applies the same filters as GetLfqEvidenceRestricted over all files, but groups the LFQ
        /// evidence by peptide id. A peptide gets a key only when at least one of its evidence
        /// survives, so peptides without evidence are absent rather than mapped to an empty list.
        /// </summary>
        public Dictionary<int, List<ILfqEvidence>> GetLfqEvidenceRestrictedByPeptide(IProteinQuantData combinedData, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap) {
            var dict = new Dictionary<int, List<ILfqEvidence>>();
            var peptides = SubArray(PeptideIds, peptideMap);
            for (var i = 0; i < peptides.Length; i++) {
                if (quantMode != QuantMode.All && !RazorPeptide[i]) continue;
                var p = peptides[i];
                if (quantMode == QuantMode.Unique && !p.UniqueGroup) continue;
                if (!useCounterparts) {
                    var skip = false;
                    foreach (var pep in p.ModifcationSpecificPeptides) {
                        if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(pep.Counts.ModificationTypes)) {
                            skip = true;
                            break;
                        }
                    }
                    if (skip) continue;
                }
                foreach (var pep in p.ModifcationSpecificPeptides) {
                    if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(pep.Counts.ModificationTypes)) continue;
                    foreach (var e in pep.LfqEvidence) {
                        if (!dict.ContainsKey(p.Id))
                            dict.Add(p.Id, new List<ILfqEvidence>());
                        dict[p.Id].Add(e);
                    }
                }
            }
            return dict;
        }

        /// <summary>
        /// Groups LFQ evidence by the pair (modified-peptide id, charge) after the usual filters,
        /// limited to raw files in fileInds, where null means every file. As a side effect, it
        /// records in the caller's mpId2Sequence the peptide sequence and the best hit's true
        /// modifications for each modified form that passes the modification filter. This happens
        /// even when none of that form's evidence passes the file filter.
        /// </summary>
        public Dictionary<Tuple<int, int>, List<ILfqEvidence>> GetLfqEvidenceRestrictedByModPepAndCharge(IProteinQuantData combinedData, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, Tuple<string, PeptideModificationState>> mpId2Sequence, HashSet<int> fileInds) {
            var dict = new Dictionary<Tuple<int, int>, List<ILfqEvidence>>();
            var peptides = SubArray(PeptideIds, peptideMap);
            for (var i = 0; i < peptides.Length; i++) {
                if (quantMode != QuantMode.All && !RazorPeptide[i]) continue;
                var p = peptides[i];
                if (quantMode == QuantMode.Unique && !p.UniqueGroup) continue;
                if (!useCounterparts) {
                    var skip = false;
                    foreach (var pep in p.ModifcationSpecificPeptides) {
                        if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(pep.Counts.ModificationTypes)) {
                            skip = true;
                            break;
                        }
                    }
                    if (skip) continue;
                }
                foreach (var pep in p.ModifcationSpecificPeptides) {
                    if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(pep.Counts.ModificationTypes)) continue;
                    // The ContainsKey guard lets one dictionary be shared with the isotope variant
                    // without duplicate-key exceptions.
                    if (!mpId2Sequence.ContainsKey(pep.Id)) {
                        mpId2Sequence.Add(pep.Id, new Tuple<string, PeptideModificationState>(p.Sequence, pep.GetBestPeptideHit().TrueModifications));
                    }
                    foreach (var e in pep.LfqEvidence) {
                        if (fileInds != null && !fileInds.Contains(e.RawFileIndex))
                            continue;
                        // Tuple keys compare by value, so evidence of one form at one charge from
                        // different files lands in the same list. Charges 2 and 3 of form 17
                        // become separate keys, (17, 2) and (17, 3).
                        var t = new Tuple<int, int>(pep.Id, e.Charge);
                        if (!dict.ContainsKey(t)) {
                            dict.Add(t, new List<ILfqEvidence>());
                        }
                        dict[t].Add(e);
                    }
                }
            }
            return dict;
        }

        /// <summary>
        /// Flat LFQ evidence list over all raw files after the shared filters. Unlike the
        /// file-restricted overload, it keeps evidence whose intensity sum is zero.
        /// </summary>
        public ILfqEvidence[] GetLfqEvidenceRestricted(IProteinQuantData combinedData, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap) {
            var peptideEvidence = new List<ILfqEvidence>();
            var peptides = SubArray(PeptideIds, peptideMap);
            for (var i = 0; i < peptides.Length; i++) {
                if (quantMode != QuantMode.All && !RazorPeptide[i]) continue;
                var p = peptides[i];
                if (quantMode == QuantMode.Unique && !p.UniqueGroup) continue;
                if (!useCounterparts) {
                    var skip = false;
                    foreach (var pep in p.ModifcationSpecificPeptides) {
                        if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(pep.Counts.ModificationTypes)) {
                            skip = true;
                            break;
                        }
                    }
                    if (skip) continue;
                }
                foreach (var pep in p.ModifcationSpecificPeptides) {
                    if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(pep.Counts.ModificationTypes)) continue;
                    foreach (var e in pep.LfqEvidence) {
                        peptideEvidence.Add(e);
                    }
                }
            }
            return peptideEvidence.ToArray();
        }

        /// <summary>
        /// Returns MS/MS evidence after the shared filters, plus a parallel array through
        /// normChannels: entry k is commonChannels[RawFileIndex] of evidence k. When commonChannels
        /// is null, normChannels comes back empty, not null.
        /// </summary>
        public IMsmsEvidence[] GetMsmsEvidenceRestricted(IProteinQuantData combinedData, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap, int[][] commonChannels, out int[][] normChannels) {
            var peptideEvidence = new List<IMsmsEvidence>();
            var normChannelsL = new List<int[]>();
            var peptides = SubArray(PeptideIds, peptideMap);
            for (var i = 0; i < peptides.Length; i++) {
                if (quantMode != QuantMode.All && !RazorPeptide[i]) continue;
                var p = peptides[i];
                if (quantMode == QuantMode.Unique && !p.UniqueGroup) continue;
                if (!useCounterparts) {
                    var skip = false;
                    foreach (var pep in p.ModifcationSpecificPeptides) {
                        if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(pep.Counts.ModificationTypes)) {
                            skip = true;
                            break;
                        }
                    }
                    if (skip) continue;
                }
                foreach (var pep in p.ModifcationSpecificPeptides) {
                    if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(pep.Counts.ModificationTypes)) continue;
                    foreach (var e in pep.MsmsEvidence) {
                        peptideEvidence.Add(e);
                        // Appending here, right next to the evidence, keeps the two outputs
                        // aligned. commonChannels must have an entry for every raw file index that
                        // occurs.
                        if (commonChannels != null)
                            normChannelsL.Add(commonChannels[e.RawFileIndex]);
                    }
                }
            }
            normChannels = normChannelsL.ToArray();
            return peptideEvidence.ToArray();
        }        

        /// <summary>
        /// Isotope MS/MS evidence from all raw files after the shared filters. It feeds intensities
        /// directly, and ratios through the requantified-only subset.
        /// </summary>
        public IsotopeMsmsEvidence[] GetIsotopeMsmsEvidenceRestricted(IProteinQuantData combinedData, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap) {
            var peptideEvidence = new List<IsotopeMsmsEvidence>();
            var peptides = SubArray(PeptideIds, peptideMap);
            for (var i = 0; i < peptides.Length; i++) {
                if (quantMode != QuantMode.All && !RazorPeptide[i]) continue;
                var p = peptides[i];
                if (quantMode == QuantMode.Unique && !p.UniqueGroup) continue;
                if (!useCounterparts) {
                    var skip = false;
                    foreach (var pep in p.ModifcationSpecificPeptides) {
                        if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(pep.Counts.ModificationTypes)) {
                            skip = true;
                            break;
                        }
                    }
                    if (skip) continue;
                }
                foreach (var pep in p.ModifcationSpecificPeptides) {
                    if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(pep.Counts.ModificationTypes)) continue;
                    foreach (var e in pep.IsotopeMsmsEvidence) {
                        peptideEvidence.Add(e);
                    }
                }
            }
            return peptideEvidence.ToArray();
        }

        /// <summary>
        /// Per-peptide grouping of isotope MS/MS evidence, keyed like
        /// GetLfqEvidenceRestrictedByPeptide so GetIntensitiesPerPeptide can merge both sources by
        /// the same peptide id.
        /// </summary>
        public Dictionary<int, List<IsotopeMsmsEvidence>> GetIsotopeMsmsEvidenceRestrictedByPeptide(IProteinQuantData combinedData, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap) {
            var dict = new Dictionary<int, List<IsotopeMsmsEvidence>>();
            var peptides = SubArray(PeptideIds, peptideMap);
            for (var i = 0; i < peptides.Length; i++) {
                if (quantMode != QuantMode.All && !RazorPeptide[i]) continue;
                var p = peptides[i];
                if (quantMode == QuantMode.Unique && !p.UniqueGroup) continue;
                if (!useCounterparts) {
                    var skip = false;
                    foreach (var pep in p.ModifcationSpecificPeptides) {
                        if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(pep.Counts.ModificationTypes)) {
                            skip = true;
                            break;
                        }
                    }
                    if (skip) continue;
                }
                foreach (var pep in p.ModifcationSpecificPeptides) {
                    if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(pep.Counts.ModificationTypes)) continue;
                    foreach (var e in pep.IsotopeMsmsEvidence) {
                        if (!dict.ContainsKey(p.Id)) {
                            dict.Add(p.Id, new List<IsotopeMsmsEvidence>());
                        }
                        dict[p.Id].Add(e);
                    }
                }
            }
            return dict;
        }

        /// <summary>
        /// Isotope counterpart of GetLfqEvidenceRestrictedByModPepAndCharge, with the same keys,
        /// the same file filter and the same side effect on mpId2Sequence.
        /// </summary>
        public Dictionary<Tuple<int, int>, List<IsotopeMsmsEvidence>> GetIsotopeMsmsEvidenceRestrictedByModPepAndCharge(IProteinQuantData combinedData, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap, Dictionary<int, Tuple<string, PeptideModificationState>> mpId2Sequence, HashSet<int> fileInds) {
            var dict = new Dictionary<Tuple<int, int>, List<IsotopeMsmsEvidence>>();
            var peptides = SubArray(PeptideIds, peptideMap);
            for (var i = 0; i < peptides.Length; i++) {
                if (quantMode != QuantMode.All && !RazorPeptide[i]) continue;
                var p = peptides[i];
                if (quantMode == QuantMode.Unique && !p.UniqueGroup) continue;
                if (!useCounterparts) {
                    var skip = false;
                    foreach (var pep in p.ModifcationSpecificPeptides) {
                        if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(pep.Counts.ModificationTypes)) {
                            skip = true;
                            break;
                        }
                    }
                    if (skip) continue;
                }
                foreach (var pep in p.ModifcationSpecificPeptides) {
                    if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(pep.Counts.ModificationTypes)) continue;
                    if (!mpId2Sequence.ContainsKey(pep.Id)) {
                        mpId2Sequence.Add(pep.Id, new Tuple<string, PeptideModificationState>(p.Sequence, pep.GetBestPeptideHit().TrueModifications));
                    }
                    foreach (var e in pep.IsotopeMsmsEvidence) {
                        if (fileInds != null && !fileInds.Contains(e.RawFileIndex))
                            continue;
                        var t = new Tuple<int, int>(pep.Id, e.Charge);
                        if (!dict.ContainsKey(t)) {
                            dict.Add(t, new List<IsotopeMsmsEvidence>());
                        }
                        dict[t].Add(e);
                    }
                }
            }
            return dict;
        }        

        /// <summary>
        /// Narrows the all-files isotope evidence to entries with IsRequantified set, keeping their
        /// relative order. ArrayUtils.SubArray selects them by the recorded indices.
        /// </summary>
        private IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestricted(IProteinQuantData combinedData, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap) {
            var evidenceIntegral = GetIsotopeMsmsEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            var quantifiableIndices = new List<int>();
            for (var i = 0; i < evidenceIntegral.Length; i++) {
                var e = evidenceIntegral[i];
                if (e.IsRequantified) {
                    quantifiableIndices.Add(i);
                }
            }
            
            var subInds = quantifiableIndices.ToArray();
            return ArrayUtils.SubArray(evidenceIntegral, subInds);
        }



        /// <summary>
        /// File-restricted multiplet variant: applies the same filters, then keeps evidence whose
        /// RawFileIndex is in fileIndices. A null set accepts every file.
        /// </summary>
        public MultipletEvidence[] GetMultipletEvidenceRestricted(IProteinQuantData combinedData, HashSet<int> fileIndices, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap) {
            var peptideEvidence = new List<MultipletEvidence>();
            var peptides = SubArray(PeptideIds, peptideMap);
            for (var i = 0; i < peptides.Length; i++) {
                if (quantMode != QuantMode.All && !RazorPeptide[i]) continue;
                var p = peptides[i];
                if (quantMode == QuantMode.Unique && !p.UniqueGroup) continue;
                if (!useCounterparts) {
                    var skip = false;
                    foreach (var pep in p.ModifcationSpecificPeptides) {
                        if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(pep.Counts.ModificationTypes)) {
                            skip = true;
                            break;
                        }
                    }
                    if (skip) continue;
                }
                foreach (var pep in p.ModifcationSpecificPeptides) {
                    if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(pep.Counts.ModificationTypes)) continue;
                    foreach (var e in pep.MultipletEvidence) {
                        var index = e.RawFileIndex;
                        if (fileIndices == null || fileIndices.Contains(index)) {
                            peptideEvidence.Add(e);
                        }
                    }
                }
            }
            return peptideEvidence.ToArray();
        }

        /// <summary>
        /// File-restricted LFQ variant. Besides the file test, it drops evidence whose
        /// GetIntensitySum is not positive, so zero-intensity evidence affects neither the
        /// file-restricted GetIntensity nor the DIA branch of GetMsmsCount.
        /// </summary>
        public ILfqEvidence[] GetLfqEvidenceRestricted(IProteinQuantData pqd, HashSet<int> fileIndices, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap) {
            var peptideEvidence = new List<ILfqEvidence>();
            var peptides = SubArray(PeptideIds, peptideMap);
            for (var i = 0; i < peptides.Length; i++) {
                if (quantMode != QuantMode.All && !RazorPeptide[i]) continue;
                var p = peptides[i];
                if (quantMode == QuantMode.Unique && !p.UniqueGroup) continue;
                if (!useCounterparts) {
                    var skip = false;
                    foreach (var pep in p.ModifcationSpecificPeptides) {
                        if (restrictProteinQuantification && !pqd.AreQuantifiableModifications(pep.Counts.ModificationTypes)) {
                            skip = true;
                            break;
                        }
                    }
                    if (skip) continue;
                }
                foreach (var pep in p.ModifcationSpecificPeptides) {
                    if (restrictProteinQuantification && !pqd.AreQuantifiableModifications(pep.Counts.ModificationTypes)) continue;
                    foreach (var e in pep.LfqEvidence) {
                        var index = e.RawFileIndex;
                        if (fileIndices == null || fileIndices.Contains(index)) {
                            if (e.GetIntensitySum() > 0) {
                                peptideEvidence.Add(e);
                            }
                        }
                    }
                }
            }
            return peptideEvidence.ToArray();
        }

        /// <summary>
        /// File-restricted MS/MS variant. normChannels stays parallel to the returned evidence
        /// because both are appended under the same file test.
        /// </summary>
        public IMsmsEvidence[] GetMsmsEvidenceRestricted(IProteinQuantData combinedData, HashSet<int> fileIndices, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap, int[][] commonChannels, out int[][] normChannels) {
            var peptideEvidence = new List<IMsmsEvidence>();
            var normChannelsList = new List<int[]>();
            var peptides = SubArray(PeptideIds, peptideMap);
            for (var i = 0; i < peptides.Length; i++) {
                if (quantMode != QuantMode.All && !RazorPeptide[i]) continue;
                var p = peptides[i];
                if (quantMode == QuantMode.Unique && !p.UniqueGroup) continue;
                if (!useCounterparts) {
                    var skip = false;
                    foreach (var pep in p.ModifcationSpecificPeptides) {
                        if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(pep.Counts.ModificationTypes)) {
                            skip = true;
                            break;
                        }
                    }
                    if (skip) continue;
                }
                foreach (var pep in p.ModifcationSpecificPeptides) {
                    if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(pep.Counts.ModificationTypes)) continue;
                    foreach (var e in pep.MsmsEvidence) {
                        var index = e.RawFileIndex;
                        if (fileIndices == null || fileIndices.Contains(index)) {
                            peptideEvidence.Add(e);
                            if (commonChannels != null)
                                normChannelsList.Add(commonChannels[index]);
                        }
                    }
                }
            }
            normChannels = normChannelsList.ToArray();
            return peptideEvidence.ToArray();
        }

        /// <summary>
        /// Gathers MS/MS evidence and secondary-peptide multiplet evidence from the allowed files,
        /// applying only the razor and unique tests of quantMode. The modification restrictions and
        /// useCounterparts play no part here. IsIdentifiedByMsms checks only whether the result is
        /// empty.
        /// </summary>
        private AbstractEvidence[] GetMsmsPlusSecpepEvidence(ICollection<int> fileIndices, QuantMode quantMode, IDictionary<int, IdentifiedPeptide> peptideMap)
        {
            var peptideEvidence = new List<AbstractEvidence>();
            var peptides = SubArray(PeptideIds, peptideMap);
            for (var i = 0; i < peptides.Length; i++) {
                if (quantMode != QuantMode.All && !RazorPeptide[i]) continue;
                var p = peptides[i];
                if (quantMode == QuantMode.Unique && !p.UniqueGroup) continue;
                foreach (var pep in p.ModifcationSpecificPeptides) {
                    foreach (var e in pep.MsmsEvidence) {
                        // The cast throws InvalidCastException for any MS/MS evidence that does
                        // not derive from AbstractEvidence.
                        var ae = (AbstractEvidence)e;
                        var index = ae.RawFileIndex;
                        if (fileIndices == null || fileIndices.Contains(index)) {
                            peptideEvidence.Add(ae);
                        }
                    }
                    foreach (var e in pep.MultipletSecpepEvidence) {
                        var index = e.RawFileIndex;
                        if (fileIndices == null || fileIndices.Contains(index)) {
                            peptideEvidence.Add(e);
                        }
                    }
                }                
            }
            return peptideEvidence.ToArray();
        }
        
        /// <summary>
        /// LFQ peptide count: distinct sequences of peptides unique to this group that have
        /// non-matching evidence in the given files.
        /// </summary>
        public int GetPeptideCountLfq(ICollection<int> fileIndices, IDictionary<int, IdentifiedPeptide> peptideMap) {
            return GetPeptideCount(fileIndices, peptideMap, true, true);
        }

        /// <summary>
        /// Counts distinct sequences, so two peptides with the same sequence count once.
        /// </summary>
        public int GetPeptideCount(ICollection<int> fileIndices, IDictionary<int, IdentifiedPeptide> peptideMap, bool uniqueGroup, bool noMatching) {
            return GetPeptideSequences(fileIndices, peptideMap, uniqueGroup, noMatching).Length;
        }

        /// <summary>
        /// Returns the distinct sequences of peptides that have at least one evidence in
        /// fileIndices, which must not be null. uniqueGroup keeps only group-unique peptides.
        /// noMatching ignores MultipletMatchEvidence, so a peptide seen in those files only through
        /// matching is left out.
        /// </summary>
        public string[] GetPeptideSequences(ICollection<int> fileIndices, IDictionary<int, IdentifiedPeptide> peptideMap, bool uniqueGroup, bool noMatching) {
            var seqs = new HashSet<string>();
            var peptides = SubArray(PeptideIds, peptideMap);
            foreach (var p in peptides) {
                if (uniqueGroup && !p.UniqueGroup) continue;
                foreach (var pep in p.ModifcationSpecificPeptides) {
                    foreach (var e in pep.Evidence) {
                        if (noMatching && e is MultipletMatchEvidence) continue;
                        if (fileIndices.Contains(e.RawFileIndex)) {
                            seqs.Add(p.Sequence);
                            // Ends only the evidence loop of this modified form. The remaining
                            // forms are still visited, but the HashSet absorbs the repeated
                            // sequence.
                            break;
                        }
                    }
                }
            }
            return seqs.ToArray();
        }

        /// <summary>
        /// File-restricted isotope variant. In this method fileIndices must not be null, since
        /// Contains is called on it directly.
        /// </summary>
        public IsotopeMsmsEvidence[] GetIsotopeMsmsEvidenceRestricted(IProteinQuantData combinedData, HashSet<int> fileIndices, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap) {
            var peptideEvidence = new List<IsotopeMsmsEvidence>();
            var peptides = SubArray(PeptideIds, peptideMap);
            for (var i = 0; i < peptides.Length; i++) {
                if (quantMode != QuantMode.All && !RazorPeptide[i]) continue;
                var p = peptides[i];
                if (quantMode == QuantMode.Unique && !p.UniqueGroup) continue;
                if (!useCounterparts) {
                    var skip = false;
                    foreach (var pep in p.ModifcationSpecificPeptides) {
                        if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(pep.Counts.ModificationTypes)) {
                            skip = true;
                            break;
                        }
                    }
                    if (skip) continue;
                }
                foreach (var pep in p.ModifcationSpecificPeptides) {
                    if (restrictProteinQuantification && !combinedData.AreQuantifiableModifications(pep.Counts.ModificationTypes)) continue;
                    foreach (var e in pep.IsotopeMsmsEvidence) {
                        var index = e.RawFileIndex;
                        if (fileIndices.Contains(index)) {
                            peptideEvidence.Add(e);
                        }
                    }
                }
            }
            return peptideEvidence.ToArray();
        }

        /// <summary>
        /// Requantified-only subset of the file-restricted isotope evidence, which feeds the
        /// file-restricted GetRatio.
        /// </summary>
        private IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestricted(IProteinQuantData combinedData, HashSet<int> fileIndices, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap) {
            var evidenceIntegral = GetIsotopeMsmsEvidenceRestricted(combinedData, fileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            var quantifiableIndices = new List<int>();
            for (var i = 0; i < evidenceIntegral.Length; i++) {
                var e = evidenceIntegral[i];
                if (e.IsRequantified) {
                    quantifiableIndices.Add(i);
                }
            }
            var subInds = quantifiableIndices.ToArray();
            return ArrayUtils.SubArray(evidenceIntegral, subInds);
        }

        /// <summary>
        /// All evidence of all peptides, in PeptideIds order, with no quantification or file
        /// filter.
        /// </summary>
        public AbstractEvidence[] GetEvidence(Dictionary<int, IdentifiedPeptide> peptideMap) {
            var peptideEvidence = new List<AbstractEvidence>();
            var peptides = SubArray(PeptideIds, peptideMap);
            foreach (var p in peptides) {
                foreach (var e in p.Evidence) {
                    peptideEvidence.Add(e);
                }
            }
            return peptideEvidence.ToArray();
        }        

        /// <summary>
        /// Same walk, limited to evidence whose raw file is in rawFileIndices, which must not be
        /// null. GetIdentificationType treats an empty result as not identified.
        /// </summary>
        public AbstractEvidence[] GetEvidence(HashSet<int> rawFileIndices, Dictionary<int, IdentifiedPeptide> peptideMap) {
            var peptideEvidence = new List<AbstractEvidence>();
            var peptides = SubArray(PeptideIds, peptideMap);
            foreach (var p in peptides) {
                foreach (var e in p.Evidence) {
                    if (rawFileIndices.Contains(e.RawFileIndex)) {
                        peptideEvidence.Add(e);
                    }
                }
            }
            return peptideEvidence.ToArray();
        }

        /// <summary>
        /// Concatenates each peptide's modified-peptide ids in peptide order, without removing
        /// repeats.
        /// </summary>
        public int[] GetModifiedPeptideIds(IDictionary<int, IdentifiedPeptide> peptideMap) {
            var list = new List<int>();
            var peptides = SubArray(PeptideIds, peptideMap);
            foreach (var p in peptides) {
                foreach (var pepId in p.ModifiedPeptideIds) {
                    list.Add(pepId);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Evidence ids in the same order that GetEvidence returns the evidence.
        /// </summary>
        public int[] GetEvidenceIds(Dictionary<int, IdentifiedPeptide> peptideMap) {
            var list = new List<int>();
            var peptides = SubArray(PeptideIds, peptideMap);
            foreach (var p in peptides) {
                foreach (var evidence in p.Evidence) {
                    list.Add(evidence.Id);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// All MS/MS hit ids over every evidence, in evidence order, without removing repeats.
        /// </summary>
        public int[] GetMsmsIds(IDictionary<int, IdentifiedPeptide> peptideMap) {
            var list = new List<int>();
            var peptides = SubArray(PeptideIds, peptideMap);
            foreach (var p in peptides) {
                foreach (var evidence in p.Evidence) {
                    foreach (var id in evidence.MsmsHitIds) {
                        list.Add(id);
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// One id per peptide, taken from the best hit. Peptides for which GetBestPeptideHit
        /// returns null are skipped, so the result can be shorter than PeptideIds.
        /// </summary>
        public int[] GetBestMsmsIds(IDictionary<int, IdentifiedPeptide> peptideMap) {
            var list = new List<int>();
            var peptides = SubArray(PeptideIds, peptideMap);
            foreach (var p in peptides) {
                var h = p.GetBestPeptideHit();
                if (h != null) {
                    list.Add(h.Id);
                }
            }
            return list.ToArray();
        }
        
        /// <summary>
        /// Maps ids to peptides position by position, so callers can pair peptides[i] with
        /// RazorPeptide[i]. With a Dictionary, an id missing from peptideMap makes the indexer
        /// throw KeyNotFoundException.
        /// </summary>
        static IdentifiedPeptide[] SubArray(IList<int> peptideIds, IDictionary<int, IdentifiedPeptide> peptideMap) {
            var r = new IdentifiedPeptide[peptideIds.Count];
            for (var i = 0; i < r.Length; i++) {
                r[i] = peptideMap[peptideIds[i]];
            }
            return r;
        }

        /// <summary>
        /// With DIA data, each positive-intensity LFQ evidence from the files counts as one.
        /// Otherwise the MS/MS hits of the filtered MS/MS evidence are summed. Passing null for
        /// commonChannels leaves normChannels empty, which this count does not need.
        /// </summary>
        public int GetMsmsCount(IProteinQuantData combinedData, HashSet<int> rawFileIndices, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap, bool hasDia) {
            if (hasDia) {
                var evidence = GetLfqEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
                return GetMsmsCount(evidence);
            } else {
                int[][] normChannels;
                var evidence = GetMsmsEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap, null, out normChannels);
                return GetMsmsCount(evidence);
            }
        }

        /// <summary>
        /// Counts evidence items, one per item.
        /// </summary>
        public static int GetMsmsCount(IEnumerable<ILfqEvidence> evidence) {
            return evidence.Count();
        }

        /// <summary>
        /// Sums MsmsHits.Count over items that are AbstractEvidence; other items add nothing. Three
        /// evidence with 2, 1 and 4 hits give 7.
        /// </summary>
        public static int GetMsmsCount(IEnumerable<IMsmsEvidence> evidence) {
            var num = 0;
            foreach (var e in evidence) {
                if (e is AbstractEvidence ae) {
                    num += ae.MsmsHits.Count;
                }
            }
            return num;
        }

        /// <summary>
        /// Combines the file-restricted, positive-intensity LFQ evidence with file-restricted
        /// isotope evidence. which is passed unchanged to
        /// ProteinRatiosAndSignificance.GetIntensity.
        /// </summary>
        public double GetIntensity(IProteinQuantData combinedData, HashSet<int> rawFileIndices, int which, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap) {
            var peptideEvidence = GetLfqEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            var isotopeEvidence = GetIsotopeMsmsEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            return ProteinRatiosAndSignificance.GetIntensity(peptideEvidence, isotopeEvidence, which);
        }

        /// <summary>
        /// Neucode intensities from file-restricted multiplet evidence. len and minRatioCount are
        /// passed through to ProteinRatiosAndSignificance.
        /// </summary>
        public double[] GetNeucodeIntensities(IProteinQuantData combinedData, HashSet<int> rawFileIndices, int len, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap, int minRatioCount, bool x) {
            var evidence = GetMultipletEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            return ProteinRatiosAndSignificance.GetNeucodeIntensities(evidence, len, minRatioCount);
        }

        /// <summary>
        /// iBAQ value from file-restricted multiplet and isotope evidence. pepCount, a, b, logFit
        /// and enhanced are passed straight to ProteinRatiosAndSignificance.GetIbaq.
        /// </summary>
        public double GetIbaq(IProteinQuantData combinedData, HashSet<int> rawFileIndices, int which, int pepCount, double a, double b, bool logFit, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap, bool enhanced = false) {
            var pQuantEvidence = GetMultipletEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            var isoMsmsEv = GetIsotopeMsmsEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            return ProteinRatiosAndSignificance.GetIbaq(pQuantEvidence, isoMsmsEv, which, pepCount, a, b, logFit, enhanced);
        }

        /// <summary>
        /// All-files intensity. Its LFQ evidence keeps zero-sum entries, unlike the file-restricted
        /// overload.
        /// </summary>
        public double GetIntensity(IProteinQuantData combinedData, int which, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap) {
            var peptideEvidence = GetLfqEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            var isotopeEvidence = GetIsotopeMsmsEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            return ProteinRatiosAndSignificance.GetIntensity(peptideEvidence, isotopeEvidence, which);
        }

        /// <summary>
        /// Sums, per peptide id, GetIntensity(which) of its LFQ evidence and GetIsoMsmsIntensity of
        /// its isotope evidence. A key exists when either source has evidence for that peptide. For
        /// example, LFQ values 3.0 and 1.0 plus an isotope value 2.0 for peptide 8 give 8 mapped to
        /// 6.0.
        /// </summary>
        public Dictionary<int, double> GetIntensitiesPerPeptide(IProteinQuantData combinedData, int which, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap) {
            var peptideEvidences = GetLfqEvidenceRestrictedByPeptide(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            var isotopeEvidences = GetIsotopeMsmsEvidenceRestrictedByPeptide(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            var dict = new Dictionary<int, double>();
            foreach (var kvp in peptideEvidences) {
                if (!dict.ContainsKey(kvp.Key)) {
                    dict.Add(kvp.Key, 0);
                }
                foreach (var pe in kvp.Value) {
                    dict[kvp.Key] += pe.GetIntensity(which);
                }
            }
            foreach (var kvp in isotopeEvidences) {
                if (!dict.ContainsKey(kvp.Key)) {
                    dict.Add(kvp.Key, 0);
                }
                foreach (var pe in kvp.Value) {
                    dict[kvp.Key] += ProteinRatiosAndSignificance.GetIsoMsmsIntensity(pe, which);
                }
            }
            return dict;
        }

        /// <summary>
        /// Same summing, keyed by (modified-peptide id, charge) and restricted to fileInds when
        /// given. Both evidence getters write into one mpId2Sequence, which is returned alongside
        /// so callers can turn the first item of each key into a sequence and modification state.
        /// It may hold forms that have no summed entry.
        /// </summary>
        public (Dictionary<Tuple<int, int>, double>, Dictionary<int, Tuple<string, PeptideModificationState>>) GetIntensitiesPerModPepAndCharge(IProteinQuantData combinedData, int which, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap, HashSet<int> fileInds) {
            var mpId2Sequence = new Dictionary<int, Tuple<string, PeptideModificationState>>();
            var peptideEvidences = GetLfqEvidenceRestrictedByModPepAndCharge(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap, mpId2Sequence, fileInds);
            var isotopeEvidences = GetIsotopeMsmsEvidenceRestrictedByModPepAndCharge(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap, mpId2Sequence, fileInds);
            var dict = new Dictionary<Tuple<int, int>, double>();
            foreach (var kvp in peptideEvidences) {
                if (!dict.ContainsKey(kvp.Key)) {
                    dict.Add(kvp.Key, 0);
                }
                foreach (var pe in kvp.Value) {
                    dict[kvp.Key] += pe.GetIntensity(which);
                }
            }
            foreach (var kvp in isotopeEvidences) {
                if (!dict.ContainsKey(kvp.Key)) {
                    dict.Add(kvp.Key, 0);
                }
                foreach (var pe in kvp.Value) {
                    dict[kvp.Key] += ProteinRatiosAndSignificance.GetIsoMsmsIntensity(pe, which);
                }
            }
            return (dict, mpId2Sequence);
        }

        /// <summary>
        /// All-files Neucode intensities from multiplet evidence.
        /// </summary>
        public double[] GetNeucodeIntensities(IProteinQuantData combinedData, int len, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap, int minRatioCount) {
            var peptideEvidence = GetMultipletEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            return ProteinRatiosAndSignificance.GetNeucodeIntensities(peptideEvidence, len, minRatioCount);
        }

        /// <summary>
        /// All-files iBAQ, built from LFQ evidence together with isotope evidence.
        /// </summary>
        public double GetIbaq(IProteinQuantData combinedData, int which, int pepCount, double a, double b, bool logFit, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, IDictionary<int, IdentifiedPeptide> peptideMap, bool enhanced = false) {
            var pQuantEvidence = GetLfqEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            var isoMsmsEv = GetIsotopeMsmsEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            return ProteinRatiosAndSignificance.GetIbaq(pQuantEvidence, isoMsmsEv, which, pepCount, a, b, logFit, enhanced);
        }
        
        /// <summary>
        /// True when any MS/MS or secondary-peptide evidence in the given files passes the razor
        /// and unique tests.
        /// </summary>
        public bool IsIdentifiedByMsms(HashSet<int> rawFileIndices, QuantMode quantMode, IDictionary<int, IdentifiedPeptide> peptideMap) {
            var peptides = GetMsmsPlusSecpepEvidence(rawFileIndices, quantMode, peptideMap);
            return peptides.Length != 0;
        }

        /// <summary>
        /// Classifies the group for a file set: NotIdentified if it has no evidence there, ByMsms
        /// if IsIdentifiedByMsms holds, otherwise ByMatching. The first test ignores quantMode but
        /// the second applies it. So when only non-razor peptides have MS/MS evidence and a razor
        /// mode is used, the result is ByMatching.
        /// </summary>
        public IdentificationType GetIdentificationType(HashSet<int> rawFileIndices, QuantMode quantMode, Dictionary<int, IdentifiedPeptide> peptideMap) {
            var peptides = GetEvidence(rawFileIndices, peptideMap);
            if (peptides.Length == 0) {
                return IdentificationType.NotIdentified;
            }
            if (IsIdentifiedByMsms(rawFileIndices, quantMode, peptideMap)) {
                return IdentificationType.ByMsms;
            }
            return IdentificationType.ByMatching;
        }

        /// <summary>
        /// Convenience overload that discards the RatioEstimation output of the full
        /// file-restricted overload.
        /// </summary>
        public void GetRatio(int ind1, int ind2, HashSet<int> rawFileIndices, IProteinQuantData combinedData, out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, double pvalThres, IDictionary<int, IdentifiedPeptide> peptideMap, bool x) {
            RatioEstimation rat;
            GetRatio(ind1, ind2, rawFileIndices, combinedData, out ratio, out normalizedRatio, out count, out isoCount, out dev, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres, peptideMap, out rat);
        }

        /// <summary>
        /// File-restricted ratio between indices ind1 and ind2, computed from multiplet evidence
        /// plus requantified isotope evidence. Every output is set by
        /// ProteinRatiosAndSignificance.GetRatio.
        /// </summary>
        public void GetRatio(int ind1, int ind2, HashSet<int> rawFileIndices, IProteinQuantData combinedData, out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, double pvalThres, IDictionary<int, IdentifiedPeptide> peptideMap, out RatioEstimation ratioEstimation) {
            var peptideEvidence = GetMultipletEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            var isotopeEvidence = GetQuantifiableIsotopeMsmsEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, peptideEvidence, isotopeEvidence, minRatioCount, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres, out ratioEstimation);
        }

        /// <summary>
        /// All-files overload that discards the RatioEstimation output.
        /// </summary>
        public void GetRatio(int ind1, int ind2, IProteinQuantData combinedData, out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, double pvalThres, IDictionary<int, IdentifiedPeptide> peptideMap) {
            RatioEstimation rat;
            GetRatio(ind1, ind2, combinedData, out ratio, out normalizedRatio, out count, out isoCount, out dev, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres, peptideMap, out rat);
        }

        /// <summary>
        /// All-files ratio, using the same evidence kinds as the file-restricted version.
        /// </summary>
        public void GetRatio(int ind1, int ind2, IProteinQuantData combinedData, out double ratio, out double normalizedRatio, out int count, out int isoCount, out double dev, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, bool advancedRatios, double pvalThres, IDictionary<int, IdentifiedPeptide> peptideMap, out RatioEstimation ratioEstimation) {
            var peptideEvidence = GetMultipletEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            var isotopeEvidence = GetQuantifiableIsotopeMsmsEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2, peptideEvidence, isotopeEvidence, minRatioCount, out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres, out ratioEstimation);
        }

        /// <summary>
        /// Reporter intensities from file-restricted MS/MS evidence. commonChannel is expanded to
        /// one normalization entry per evidence, so ProteinRatiosAndSignificance can pair them by
        /// position.
        /// </summary>
        public void GetReporterIntensities(int mult, HashSet<int> rawFileIndices, IProteinQuantData combinedData, out double[] intens, out double[] intensNotCorrected, out int[] counts, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, bool filterPif, double reporterPif, double repFracThreshold, double bpfThreshold, IDictionary<int, IdentifiedPeptide> peptideMap, bool onMonoisotopeOnly, ReporterNormalization normalization, int[][] commonChannel, double isobaricWeightExponent, bool useFillTime) {
            int[][] normChannels;
            var evidence = GetMsmsEvidenceRestricted(combinedData, rawFileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap, commonChannel, out normChannels);
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, reporterPif, repFracThreshold, bpfThreshold, mult, evidence, normChannels, out intens, out intensNotCorrected, out counts, onMonoisotopeOnly, normalization, isobaricWeightExponent, useFillTime);
        }

        /// <summary>
        /// All-files reporter intensities, with the same positional pairing of evidence and
        /// normalization channels.
        /// </summary>
        public void GetReporterIntensities(int mult, IProteinQuantData combinedData, out double[] intens, out double[] intensNotCorrected, out int[] counts, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, bool filterPif, double reporterPif, double repFracThreshold, double bpfThreshold, IDictionary<int, IdentifiedPeptide> peptideMap, bool onMonoisotopeOnly, ReporterNormalization normalization, int[][] commonChannel, double isobaricWeightExponent, bool useFillTime) {
            int[][] normChannels;
            var evidence = GetMsmsEvidenceRestricted(combinedData, quantMode, useCounterparts, restrictProteinQuantification, peptideMap, commonChannel, out normChannels);
            ProteinRatiosAndSignificance.GetReporterIntensities(filterPif, reporterPif, repFracThreshold, bpfThreshold, mult, evidence, normChannels, out intens, out intensNotCorrected, out counts, onMonoisotopeOnly, normalization, isobaricWeightExponent, useFillTime);
        }

        /// <summary>
        /// Counts all proteins, majority or not.
        /// </summary>
        public int ProteinCount => ProteinIds.Length;

        /// <summary>
        /// Scans the modification slots in order and stops at the first non-empty site list. Zero
        /// slots, or only empty slots, give false.
        /// </summary>
        public bool HasSite {
            get {
                foreach (var unknownModi in siteIds) {
                    if (unknownModi.Length > 0) {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Total peptide count, with no file, razor or unique filter.
        /// </summary>
        public int GetPeptideCount() {
            return PeptideIds.Length;
        }

        /// <summary>
        /// Counts peptides flagged IsAlwaysMutated that occur in the given files. A null
        /// rawFileIndices counts them regardless of file.
        /// </summary>
        public int GetMutatedPeptideCount(HashSet<int> rawFileIndices, Dictionary<int, IdentifiedPeptide> peptideMap) {
            var cnt = 0;
            foreach (var peptideId in PeptideIds) {
                var pep = peptideMap[peptideId];
                if (pep.IsAlwaysMutated && (rawFileIndices == null || pep.OccursInFiles(rawFileIndices))) {
                    cnt++;
                }
            }
            return cnt;
        }

        /// <summary>
        /// Collects the mutation names of such peptides for this group, taking each name at the
        /// position where protGroupId appears in that peptide's ProteinGroupIds. protGroupId must
        /// be present there, or the lookup at index -1 throws. Names are deduplicated and joined
        /// with semicolons.
        /// </summary>
        public string GetMutatedPeptideNames(HashSet<int> rawFileIndices, Dictionary<int, IdentifiedPeptide> peptideMap, int protGroupId) {
            var list = new HashSet<string>();
            foreach (var peptideId in PeptideIds) {
                var pep = peptideMap[peptideId];
                if (pep.IsAlwaysMutated && (rawFileIndices == null || pep.OccursInFiles(rawFileIndices))) {
                    list.Add(pep.MutationNames[Array.IndexOf(pep.ProteinGroupIds, protGroupId)]);
                }
            }
            return StringUtils.Concat(";", list);
        }

        /// <summary>
        /// Counts peptides for which OccursInFiles is true for the given files.
        /// </summary>
        public int GetPeptideCount(HashSet<int> rawFileIndices, Dictionary<int, IdentifiedPeptide> peptideMap) {
            var num = 0;
            foreach (var peptideId in PeptideIds) {
                var pep = peptideMap[peptideId];
                if (pep.OccursInFiles(rawFileIndices)) {
                    num++;
                }
            }
            return num;
        }

        /// <summary>
        /// Counts group-unique peptides over all files.
        /// </summary>
        public int GetUniquePeptideCount(Dictionary<int, IdentifiedPeptide> peptideMap) {
            var num = 0;
            foreach (var peptideId in PeptideIds) {
                if (peptideMap[peptideId].UniqueGroup) num++;
            }
            return num;
        }

        /// <summary>
        /// Counts razor-flagged peptides over all files, which equals the number of true entries in
        /// RazorPeptide.
        /// </summary>
        public int GetQuantPeptideCount() {
            var razPepCount = 0;
            for (var i = 0; i < PeptideIds.Length; i++) {
                if (RazorPeptide[i]) razPepCount++;
            }
            return razPepCount;
        }

        /// <summary>
        /// Counts group-unique peptides that also occur in the given files.
        /// </summary>
        public int GetUniquePeptideCount(HashSet<int> rawFileIndices, Dictionary<int, IdentifiedPeptide> peptideMap) {
            var num = 0;
            foreach (var peptideId in PeptideIds) {
                var pep = peptideMap[peptideId];
                if (pep.UniqueGroup && pep.OccursInFiles(rawFileIndices)) {
                    num++;
                }
            }
            return num;
        }

        /// <summary>
        /// Counts razor-flagged peptides that occur in the given files, pairing each flag with its
        /// peptide by index.
        /// </summary>
        public int GetRazorPeptideCount(HashSet<int> rawFileIndices, Dictionary<int, IdentifiedPeptide> peptideMap) {
            var num = 0;
            for (var i = 0; i < PeptideIds.Length; i++) {
                var p = peptideMap[PeptideIds[i]];
                if (RazorPeptide[i] && p.OccursInFiles(rawFileIndices)) {
                    num++;
                }
            }
            return num;
        }

        public string GetProteinId(int i) {
            return ProteinIds[i];
        }

        /// <summary>
        /// Sequence of the first protein, in group order, that the set knows and that is not a
        /// decoy. Returns null when none qualifies, which the coverage methods turn into 0.
        /// </summary>
        public string GetFirstForwardProteinSequence(ProteinSet set) {
            foreach (var pid in ProteinIds) {
                var p = set.Get(pid);
                if (p == null || p.Decoy) continue;
                return p.AaSequence;
            }
            return null;
        }

        /// <summary>
        /// Coverage from razor peptides only. Repeated sequences are not removed, which does not
        /// change the result because covered positions are boolean flags.
        /// </summary>
        public double CalcRazorSequenceCoverage(ProteinSet set, Dictionary<int, IdentifiedPeptide> peptideMap) {
            var seqs = new List<string>();
            for (var i = 0; i < PeptideIds.Length; i++) {
                if (!RazorPeptide[i]) continue;
                var p = peptideMap[PeptideIds[i]];
                seqs.Add(p.Sequence);
            }
            var sequence = GetFirstForwardProteinSequence(set);
            return string.IsNullOrEmpty(sequence) ? 0 : CalcSequenceCoverage(sequence, seqs);
        }

        /// <summary>
        /// Coverage from group-unique peptides over all files.
        /// </summary>
        public double CalcUniqueSequenceCoverage(ProteinSet set, Dictionary<int, IdentifiedPeptide> peptideMap) {
            var seqs = new List<string>();
            foreach (var peptideId in PeptideIds) {
                var p = peptideMap[peptideId];
                if (p.UniqueGroup) seqs.Add(p.Sequence);
            }
            var sequence = GetFirstForwardProteinSequence(set);
            return string.IsNullOrEmpty(sequence) ? 0 : CalcSequenceCoverage(sequence, seqs);
        }

        /// <summary>
        /// Coverage from every peptide of the group.
        /// </summary>
        public double CalcSequenceCoverage(ProteinSet set, Dictionary<int, IdentifiedPeptide> peptideMap) {
            var seqs = new string[PeptideIds.Length];
            for (var i = 0; i < seqs.Length; i++) {
                seqs[i] = peptideMap[PeptideIds[i]].Sequence;
            }
            var sequence = GetFirstForwardProteinSequence(set);
            return string.IsNullOrEmpty(sequence) ? 0 : CalcSequenceCoverage(sequence, seqs);
        }

        /// <summary>
        /// Coverage from peptides with evidence in the given files, including matching evidence.
        /// </summary>
        public double CalcSequenceCoverage(ProteinSet set, HashSet<int> rawFileIndices, IDictionary<int, IdentifiedPeptide> peptideMap) {
            var seqs = GetPeptideSequences(rawFileIndices, peptideMap, false, false);
            var sequence = GetFirstForwardProteinSequence(set);
            return string.IsNullOrEmpty(sequence) ? 0 : CalcSequenceCoverage(sequence, seqs);
        }

        /// <summary>
        /// Weight of the first protein divided by 1000, so 52,300 becomes 52.3. NaN when the set
        /// lacks that protein.
        /// </summary>
        public double CalcMolecularWeight(ProteinSet set) {
            var p = set.Get(ProteinIds[0]);
            return p != null ? p.MolecularWeight / 1000.0 : double.NaN;
        }

        /// <summary>
        /// Lengths in group order. Any exception from the lookup yields -1 for that protein, so the
        /// array always has one entry per protein.
        /// </summary>
        public int[] GetSequenceLengths(ProteinSet set) {
            var lengths = new int[ProteinIds.Length];
            for (var i = 0; i < lengths.Length; i++) {
                try {
                    lengths[i] = set.GetLength(ProteinIds[i]);
                } catch (Exception) {
                    lengths[i] = -1;
                }
            }
            return lengths;
        }

        /// <summary>
        /// Percentage of sequence positions covered by any occurrence of any peptide, rounded to
        /// one decimal. Each occurrence marks seq.Length flags, so overlapping occurrences count
        /// once. For 37 covered of 120 residues: 37 * 1000 / 120 = 308.33, rounded to 308, then
        /// divided by 10 gives 30.8. An empty sequence would give 0 / 0 = NaN, which is why the
        /// instance callers return 0 first.
        /// </summary>
        public static double CalcSequenceCoverage(string sequence, IEnumerable<string> seqs) {
            var coveredAa = new bool[sequence.Length];
            foreach (var seq in seqs) {
                var allInds = StringUtils.AllIndicesOf(sequence, seq);
                foreach (var ind in allInds) {
                    for (var j = 0; j < seq.Length; j++) {
                        coveredAa[ind + j] = true;
                    }
                }
            }
            var sum = 0.0;
            foreach (var aa in coveredAa) {
                if (aa) sum++;
            }
            return Math.Round(sum * 1000.0 / coveredAa.Length) / 10.0;
        }

        /// <summary>
        /// Replaces the site list of modification index imod. The outer array must already have
        /// that slot, since it is not resized.
        /// </summary>
        public void SetSiteIds(int[] ids, int imod) {
            siteIds[imod] = ids;
        }

        public int[] GetSiteIds(int imod) {
            return siteIds[imod];
        }

        public ProteinAnnotation GetProteinAnnotation(int i) {
            return ProteinAnnotations[i];
        }

        /// <summary>
        /// Flags the first position holding pepId as razor. Throws if the group does not contain
        /// the peptide.
        /// </summary>
        public void SetRazorPeptide(int pepId) {
            for (var i = 0; i < PeptideIds.Length; i++) {
                if (PeptideIds[i] == pepId) {
                    RazorPeptide[i] = true;
                    return;
                }
            }
            throw new Exception("Peptide not found.");
        }

        /// <summary>
        /// Returns the razor flag at the first position holding peptideId. Throws when the id is
        /// absent, rather than returning false.
        /// </summary>
        public bool IsRazor(int peptideId) {
            for (var i = 0; i < PeptideIds.Length; i++) {
                if (PeptideIds[i] == peptideId) {
                    return RazorPeptide[i];
                }
            }
            throw new Exception("Peptide not contained.");
        }

        /// <summary>
        /// Resolves each site id of modification index j through combinedData and asks the site for
        /// its position within protein group id. The result is parallel to siteIds[j].
        /// </summary>
        public int[] GetSitePositions(int j, IProteinQuantData combinedData, int id) {
            var poss = new int[siteIds[j].Length];
            for (var i = 0; i < poss.Length; i++) {
                var site = combinedData.GetSiteAt(siteIds[j][i], j);
                poss[i] = site.GetPosWithinProteinGroup(id);
            }
            return poss;
        }

        /// <summary>
        /// Clears every razor flag. Until SetRazorPeptide sets some again, any QuantMode other than
        /// All filters out all peptides.
        /// </summary>
        public void EmptyRazors() {
            for (var i = 0; i < RazorPeptide.Length; i++) {
                RazorPeptide[i] = false;
            }
        }

        /// <summary>
        /// First taxonomy id that is non-negative and known to the shared taxonomy table, or -1 if
        /// there is none.
        /// </summary>
        public int GetTaxonomyId() {
            foreach (var t in TaxonomyIds) {
                if (t < 0) continue;
                if (!TaxonomyItems.GetTaxonomyItems().taxId2Item.ContainsKey(t)) continue;
                return t;
            }
            return -1;
        }

        /// <summary>
        /// Scientific name of the ancestor at the given rank. Returns an empty string when no
        /// taxonomy id is known or no such ancestor exists.
        /// </summary>
        public string GetTaxonomyString(TaxonomyRank rank) {
            var taxId = GetTaxonomyId();
            if (taxId < 0) return "";
            var item = TaxonomyItems.GetTaxonomyItems().taxId2Item[taxId].GetParentOfRank(TaxonomyItems.GetTaxonomyItems(), rank);
            return item == null ? "" : item.GetScientificName();
        }
    }
}
