/*
 * Turns parsed peptide evidence into protein groups, then filters groups, peptides and
 * modification sites by a decoy-based FDR. Parse builds temporary groups from protein-to-peptide
 * tables, writes them to the "tpg" file and calls AssembleProteins. AssembleProteins reads the
 * groups back, attaches evidence to the sorted peptides and hands off to FinishProteinAssembly.
 * That method digests proteins, gathers annotations, builds final ProteinGroup objects through
 * FinishAssembly and Link, finds sites, and runs ApplyFdrs, whose steps must run in a set order
 * because each renumbers ids that the next one reads. Peptide lists live in files under the
 * combined folder; each is rewritten by filling "identifiedPeptidesTmp", deleting the old list and
 * moving the new one to "identifiedPeptides".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Ms;
using BaseLibS.Ms.Data;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Ms.Decoy;
using BaseLibS.Num;
using BaseLibS.Ms.Search;
using MsLib.Data.Evidence;
using MsLib.Data.Evidence.Dia;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using BaseLibS.Util;
using MsLib.Data.Psm;
using MsLib.Data.Sites;
using MsLib.Search;

namespace MsLib.Data.Protein {
    /// <summary>
    /// All members are static, and there are no static fields, so methods share data only through
    /// their arguments, the IProteinQuantData and EvidenceInfo objects, and files in the combined
    /// folder.
    /// </summary>
    public static class ProtAssembly {

        /// <summary>
        /// Each evidence entry is matched to its peptide by binary search on the sequence, so
        /// peptides must already be sorted by sequence; CreatePeptides produces that order.
        /// Evidence is grouped per modification state into ModificationSpecificPeptide objects.
        /// Every peptide is then written to the "identifiedPeptides" list before
        /// FinishProteinAssembly runs the rest of the pipeline.
        /// </summary>
        public static void AssembleProteins(string combinedFolder, EvidenceInfo ei, IdentifiedPeptide[] peptides,
            ProteinSet proteinSet, ProteinQuantParams pqp) {
            // Reads the groups written by Parse; a group's position in this array is the group
            // index stored in protein2Group.
            TmpProteinGroup[] tmpProteinGroups = ReadTmpProteinGroups(combinedFolder);
            // File-backed list under the combined folder; every peptide is added to it below, and
            // it becomes the input of FinishAssembly.
            IdentifiedPeptideList allPeptides = new IdentifiedPeptideList(combinedFolder + Path.DirectorySeparatorChar + "identifiedPeptides");
            Dictionary<string, int> protein2Group = new Dictionary<string, int>();
            // Dictionary.Add throws on a repeated key, so each protein id may appear in only one
            // temporary group.
            for (var i = 0; i < tmpProteinGroups.Length; i++) {
                foreach (string s in tmpProteinGroups[i].ProteinIds) {
                    protein2Group.Add(s, i);
                }
            }
            // Runs parallel to peptides, so a binary-search hit index is also that peptide's
            // index.
            string[] allPeptideSequences = AllPeptideSequences(peptides);
            foreach (ProjectEvidenceInfo projectEvidenceInfo in ei.projectEvidence) {
                for (int i = 0; i < projectEvidenceInfo.Count; i++) {
                    var evidenceEntry = projectEvidenceInfo.GetEntry(i);
                    // Reporter-type evidence is filtered on pif only when minPif is positive. With
                    // minPif 0.75, an entry whose pif is 0.6 is skipped; minPif 0 keeps every
                    // entry.
                    if (projectEvidenceInfo.evidenceFileType == EvidenceFileType.Reporter && pqp.minPif > 0 && evidenceEntry.pif < pqp.minPif) {
                        continue;
                    }
                    string modSeq = evidenceEntry.modSequence;
                    // Only the second element of the parsed tuple is used. The state is reduced to
                    // per-modification counts, and those counts are the dictionary key, so
                    // modified forms with equal counts share one ModificationSpecificPeptide.
                    PeptideModificationState pms = PeptideModificationState.FromString(modSeq).Item2;
                    PeptideModificationCounts mods = pms.ProjectToCounts();
                    // A negative result means the sequence is not among the assembled peptides,
                    // and the entry is dropped.
                    int arrayIndex = Array.BinarySearch(allPeptideSequences, evidenceEntry.sequence);
                    if (arrayIndex < 0) continue;
                    IdentifiedPeptide peptide = peptides[arrayIndex];
                    if (!peptide.modifiedPeptides.ContainsKey(mods))
                        peptide.modifiedPeptides.Add(mods, new ModificationSpecificPeptide(mods));
                    ModificationSpecificPeptide msp = peptide.modifiedPeptides[mods];
                    // Collects the distinct group indices of the entry's proteins. Protein ids
                    // without a group are ignored, so an entry listing one grouped protein plus
                    // ungrouped ones still counts as unique to a group.
                    HashSet<int> groupIndexes = new HashSet<int>();
                    foreach (string proteinId in evidenceEntry.proteins) {
                        if (!protein2Group.ContainsKey(proteinId)) continue;
                        int groupIndex = protein2Group[proteinId];
                        if (!groupIndexes.Contains(groupIndex)) groupIndexes.Add(groupIndex);
                    }
                    // Each evidence kind becomes a pseudo evidence object carrying only the raw
                    // file, charge, calibrated retention times, the single intensity and, where
                    // the type has them, reporter intensities. The remaining constructor slots get
                    // NaN, -1, zero or empty arrays. Types not listed add no evidence but still
                    // update the uniqueness flags below.
                    switch (evidenceEntry.Type) {
                        case EvidenceEnum.MultiMsms:
                            PseudoMultipletMsmsEvidence multipleMsmsEvidence = new PseudoMultipletMsmsEvidence(-1, evidenceEntry.rawFileIndex, evidenceEntry.charge, evidenceEntry.calRt, double.NaN, evidenceEntry.calRtsMin, evidenceEntry.calRtsMax, new double[0], new int[0], new double[0], new[] { evidenceEntry.intensity }, double.NaN, double.NaN, double.NaN, new double[0], 0, 0, 0, new double[0], new double[0], evidenceEntry.reporterIntensities, evidenceEntry.reporterIntensitiesCorrected);
                            msp.Evidence.Add(multipleMsmsEvidence);
                            break;
                        case EvidenceEnum.Msms:
                            PseudoPeakMsmsEvidence msmsEvidence = new PseudoPeakMsmsEvidence(evidenceEntry.rawFileIndex, evidenceEntry.charge, double.NaN, evidenceEntry.calRt, evidenceEntry.reporterIntensities, evidenceEntry.reporterIntensitiesCorrected);
                            msp.Evidence.Add(msmsEvidence);
                            break;
                        case EvidenceEnum.MultiSecpep:
                            MultipletSecpepEvidence secp = new MultipletSecpepEvidence(-1, evidenceEntry.rawFileIndex, evidenceEntry.charge, evidenceEntry.calRt, double.NaN, evidenceEntry.calRtsMin, evidenceEntry.calRtsMax, new double[0], new int[0], new double[0], new[] { evidenceEntry.intensity }, double.NaN, double.NaN, double.NaN, new double[0], 0, 0, 0, new double[0], new double[0]);
                            msp.Evidence.Add(secp);
                            break;
                        // Both match types are kept only when includeMatches is set. Otherwise the
                        // peptide's modification entry is still created but receives no evidence
                        // from this entry.
                        case EvidenceEnum.MultiMatch:
                            if (pqp.includeMatches) {
                                PseudoMultipletMatchNoMsmsEvidence evidence2 = new PseudoMultipletMatchNoMsmsEvidence(-1, evidenceEntry.rawFileIndex, evidenceEntry.charge, evidenceEntry.calRt, null, double.NaN, double.NaN, null, double.NaN, evidenceEntry.calRt, evidenceEntry.calRtsMin, evidenceEntry.calRtsMax, new double[0], new int[0], new double[0], new[] { evidenceEntry.intensity }, double.NaN, double.NaN, double.NaN, new double[0], 0, 0, 0, double.NaN, null, new double[0]);
                                msp.Evidence.Add(evidence2);
                            }
                            break;
                        case EvidenceEnum.MultiMatchMsms:
                            if (pqp.includeMatches) {
                                PseudoMultipletMatchMsmsEvidence eviWithMsms = new PseudoMultipletMatchMsmsEvidence(-1, evidenceEntry.rawFileIndex, evidenceEntry.charge, evidenceEntry.calRt, null, double.NaN, double.NaN, null, double.NaN, evidenceEntry.calRt, evidenceEntry.calRtsMin, evidenceEntry.calRtsMax, new double[0], new int[0], new double[0], new[] { evidenceEntry.intensity }, double.NaN, double.NaN, double.NaN, new double[0], 0, 0, 0, double.NaN, null, new double[0], evidenceEntry.reporterIntensities, evidenceEntry.reporterIntensitiesCorrected);
                                msp.Evidence.Add(eviWithMsms);
                            }
                            break;
                    }
                    // Both flags are overwritten by each evidence entry of the peptide, so the
                    // last entry processed decides them. UniqueGroup is also false when none of
                    // the entry's proteins belongs to a group.
                    peptides[arrayIndex].UniqueProtein = evidenceEntry.proteins.Length == 1;
                    peptides[arrayIndex].UniqueGroup = groupIndexes.Count == 1;
                }
            }
            // Copies every peptide into the file-backed list and then disposes it; after the next
            // loop the caller's array holds only nulls.
            foreach (IdentifiedPeptide peptide in peptides) {
                allPeptides.Add(peptide);
                peptide.Dispose();
            }
            for (int i = 0; i < peptides.Length; i++) peptides[i] = null;
            protein2Group.Clear();
            // The list is written and closed for filling before FinishProteinAssembly reads
            // peptides back from it.
            allPeptides.Write();
            allPeptides.FillingFinished();
            FinishProteinAssembly(allPeptides, tmpProteinGroups, proteinSet, combinedFolder, ei, pqp);
        }

        /// <summary>
        /// Processes the assigned proteinIndizes from the tmpProteinGroups
        /// </summary>
        public static ProtInfo1 GetInfo2(IEnumerable<TmpProteinGroup> proteinGroups, ProteinSet set,
            Func<int, (EnzymeMode, int, string[])> gps, int gc, string combinedFolder, bool independentEnzymes,
            VariationMode variationMode, string variationParseRule, int maxPeptideLengthForUnspecificSearch, DecoyStrategy decoyStrategy,
            int minPepLen) {
            // For each distinct protein id across all groups, stores the sorted in-silico peptide
            // list from GetPeptideToIndex2; a protein listed in several groups is digested once. A
            // protein whose lookup or digestion throws is left out, and the loop continues.
            ProtInfo1 pi = new ProtInfo1(combinedFolder);
            foreach (TmpProteinGroup pg in proteinGroups) {
                foreach (string proteinId in pg.ProteinIds) {
                    if (!pi.ContainsKey(proteinId)) {
                        try {
                            pi.Add(proteinId, GetPeptideToIndex2(set.Get(proteinId), gps, gc, independentEnzymes, variationMode, variationParseRule, maxPeptideLengthForUnspecificSearch, decoyStrategy, minPepLen));
                        }
                        catch (Exception) {
                        }
                    }
                }
            }
            // Called after the last Add and before the object is returned to callers that query it
            // with Contains.
            pi.Finish();
            return pi;
        }

        /// <summary>
        /// Digests the protein once per enzyme setting j from 0 to gc-1, as returned by gps(j), and
        /// merges the peptides into a sorted array of distinct sequences. Non-specific modes are
        /// capped at maxPeptideLengthForUnspecificSearch residues, while Specific mode passes
        /// ushort.MaxValue (65535). A null protein yields an empty array.
        /// </summary>
        internal static string[] GetPeptideToIndex2(BaseLibS.Ms.Data.Protein.Protein p, Func<int, (EnzymeMode, int, string[])> gps, int gc, bool independentEnzymes,
            VariationMode variationMode, string variationParseRule, int maxPeptideLengthForUnspecificSearch, DecoyStrategy decoyStrategy,
            int minPepLen) {
            HashSet<string> allPeptides = new HashSet<string>();
            if (p == null) {
                return new string [0];
            }
            for (int j = 0; j < gc; j++) {
                var gp = gps(j);
                p.Digest(gp.Item1, minPepLen, gp.Item1 != EnzymeMode.Specific ? maxPeptideLengthForUnspecificSearch : ushort.MaxValue, gp.Item2,
                    Tables.ToEnzymes(gp.Item3), independentEnzymes,
                    (s, _, _, _, _, _) => {
                        // Peptides of decoy proteins pass through the decoy strategy, when one is
                        // given, before they are stored.
                        if (p.Decoy && decoyStrategy != null)
                            s = decoyStrategy.ProcessPeptide(s);
                        if (!allPeptides.Contains(s)) allPeptides.Add(s);
                    }, variationMode, variationParseRule, false);
            }
            // The sorted order lets callers look sequences up by binary search.
            string[] a = allPeptides.ToArray();
            Array.Sort(a);
            return a;
        }

        public static void SetCustomProteinGroups(Dictionary<string, HashSet<string>> map) {
            if (map == null) return;
            ProteinGroup[] proteinGroups = new ProteinGroup[map.Count];
            string[] proteins = map.Keys.ToArray();
            Array.Sort(proteins);
            for (int i = 0; i < proteinGroups.Length; i++) {
                string protein = proteins[i];
                string[] sequences = map[protein].ToArray();
                Array.Sort(sequences);
                proteinGroups[i] = new ProteinGroup {ProteinIds = new[] {protein}};
            }
        }

        /// <summary>
        /// Returns sequences in peptide index order, so position j matches GetPeptideAt(j);
        /// FinishProteinAssembly writes this array to the "pepSeqs" file.
        /// </summary>
        public static string[] GetAllPepSeqs(IProteinQuantData data) {
            var alls = new List<string>();
            for (int j = 0; j < data.PeptideCount; j++) {
                alls.Add(data.GetPeptideAt(j).Sequence);
            }
            return alls.ToArray();
        }

        /// <summary>
        /// Positions match the input list. When the list is sorted by sequence, as CreatePeptides
        /// makes it, the result is sorted too, and binary-search hits equal peptide indices.
        /// </summary>
        public static string[] AllPeptideSequences(IList<IdentifiedPeptide> peptides) {
            string[] allPeptideSequences = new string[peptides.Count];
            for (int p = 0; p < allPeptideSequences.Length; p++) {
                allPeptideSequences[p] = peptides[p].Sequence;
            }
            return allPeptideSequences;
        }

        /// <summary>
        /// Reads one "upeptideSplit_" file: an int count followed by that many serialized peptides.
        /// The file is deleted after reading, so each split can be read only once.
        /// </summary>
        public static UnidentifiedPeptide[] ReadPeptidesU(string combinedFolder, int fileIndex) {
            BinaryReader br = FileUtils.GetBinaryReader(combinedFolder + Path.DirectorySeparatorChar + "upeptideSplit_" + fileIndex);
            int nPeptides = br.ReadInt32();
            UnidentifiedPeptide[] peptides = new UnidentifiedPeptide[nPeptides];
            for (int i = 0; i < peptides.Length; i++) {
                peptides[i] = new UnidentifiedPeptide(br);
            }
            br.Close();
            File.Delete(combinedFolder + Path.DirectorySeparatorChar + "upeptideSplit_" + fileIndex);
            return peptides;
        }

        /// <summary>
        /// Same layout and delete-after-read behaviour as ReadPeptidesU, applied to the
        /// "peptideSplit_" files of identified peptides.
        /// </summary>
        public static IdentifiedPeptide[] ReadPeptides(string combinedFolder, int fileIndex) {
            BinaryReader br = FileUtils.GetBinaryReader(combinedFolder + Path.DirectorySeparatorChar + "peptideSplit_" + fileIndex);
            int nPeptides = br.ReadInt32();
            IdentifiedPeptide[] peptides = new IdentifiedPeptide[nPeptides];
            for (int i = 0; i < peptides.Length; i++) {
                peptides[i] = new IdentifiedPeptide(br);
            }
            br.Close();
            File.Delete(combinedFolder + Path.DirectorySeparatorChar + "peptideSplit_" + fileIndex);
            return peptides;
        }

        /// <summary>
        /// Reads the split count stored as a single int in "nsplits"; ReadNfilesU does the same for
        /// "nsplitsU".
        /// </summary>
        public static int ReadNfiles(string combinedFolder) {
            BinaryReader br = FileUtils.GetBinaryReader(combinedFolder + Path.DirectorySeparatorChar + "nsplits");
            int nFiles = br.ReadInt32();
            br.Close();
            return nFiles;
        }

        public static int ReadNfilesU(string combinedFolder) {
            BinaryReader br = FileUtils.GetBinaryReader(combinedFolder + Path.DirectorySeparatorChar + "nsplitsU");
            int nFiles = br.ReadInt32();
            br.Close();
            return nFiles;
        }

        /// <summary>
        /// Reads the "tpg" file written by Parse: an int count followed by that many serialized
        /// groups, in write order. Unlike the split readers, it leaves the file in place.
        /// </summary>
        public static TmpProteinGroup[] ReadTmpProteinGroups(string combinedFolder) {
            string path = combinedFolder + Path.DirectorySeparatorChar + "tpg";
            BinaryReader br = FileUtils.GetBinaryReader(path);
            int nPepSeqGroups = br.ReadInt32();
            TmpProteinGroup[] groups = new TmpProteinGroup[nPepSeqGroups];
            for (int i = 0; i < groups.Length; i++) {
                groups[i] = new TmpProteinGroup(br);
            }
            br.Close();
            return groups;
        }

        /// <summary>
        /// Inverts groups into peptides: each distinct sequence collects a (group index, mutated
        /// flag, mutation name) entry for every group that lists it. The output is sorted by
        /// sequence, which AssembleProteins and later binary searches rely on. Example: group 0
        /// with [AK, CK] and group 1 with [CK] give AK with one entry for group 0, and CK with
        /// entries for groups 0 and 1.
        /// </summary>
        public static IdentifiedPeptide[] CreatePeptides(IList<TmpProteinGroup> tmpProteinGroups, bool independentEnzymes,
            EquatableArray<string>[] enzymes) {
            Dictionary<string, List<Tuple<int, byte, string>>> peptideSequences2Summary = new Dictionary<string, List<Tuple<int, byte, string>>>();
            for (int i = 0; i < tmpProteinGroups.Count; i++) {
                for (int j = 0; j < tmpProteinGroups[i].PeptideSequences.Length; j++) {
                    string peptideSequence = tmpProteinGroups[i].PeptideSequences[j];
                    if (!peptideSequences2Summary.ContainsKey(peptideSequence)) peptideSequences2Summary.Add(peptideSequence, new List<Tuple<int, byte, string>>());
                    // Mutated and MutationNames are read at the same position j as the sequence,
                    // so a group's three arrays must have equal length.
                    peptideSequences2Summary[peptideSequence].Add(new Tuple<int, byte, string>(i, tmpProteinGroups[i].Mutated[j], tmpProteinGroups[i].MutationNames[j]));
                }
            }
            string[] sequences = peptideSequences2Summary.Keys.ToArray();
            Array.Sort(sequences);
            IdentifiedPeptide[] peptides = new IdentifiedPeptide[sequences.Length];
            for (int index = 0; index < peptides.Length; index++) {
                string sequence = sequences[index];
                Tuple<int, byte, string>[] proteinIndicesAndMods = peptideSequences2Summary[sequence].ToArray();
                peptides[index] = new IdentifiedPeptide(sequence, proteinIndicesAndMods, enzymes, independentEnzymes);
            }
            return peptides;
        }

        /// <summary>
        /// Gets protein info per protein from fasta by proteinId
        /// </summary>
        public static Dictionary<string, ProtInfo3> GetInfo3(IList<TmpProteinGroup> proteinGroups, ProteinSet set,
            int nthreads, bool isDia) {
            // Each thread writes only its own dictionary and its own ProteinSet, so no locking is
            // needed. Thread 0 reuses the caller's set; every other thread opens a new ProteinSet
            // on the same folder the first time it gets a task.
            Dictionary<string, ProtInfo3>[] infos = new Dictionary<string, ProtInfo3>[nthreads];
            for (int i = 0; i < infos.Length; i++) infos[i] = new Dictionary<string, ProtInfo3>();
            ProteinSet[] sets = new ProteinSet[nthreads];
            // One task per temporary group; the delegate receives the task index and the index of
            // the thread running it.
            ThreadDistributor distributor = new ThreadDistributor(nthreads, proteinGroups.Count, delegate (int itask, int ithread) {
                TmpProteinGroup pg = proteinGroups[itask];
                Dictionary<string, ProtInfo3> info = infos[ithread];
                if (sets[ithread] == null) {
                    sets[ithread] = ithread == 0 ? set : new ProteinSet(set.folderName);
                }
                foreach (string proteinId in pg.ProteinIds) {
                    // Skips ids this thread has already handled; other threads may still look up
                    // the same id, and the merge below resolves that.
                    if (!info.ContainsKey(proteinId)) {
                        BaseLibS.Ms.Data.Protein.Protein prot = null;
                        // A lookup that throws or returns null leaves the protein out of the
                        // result.
                        try {
                            prot = sets[ithread].Get(proteinId);
                        }
                        catch (Exception) {}
                        if (prot == null) {
                            continue;
                        }
                        // For DIA input, the decoy flag is reset from the id alone: ids starting
                        // with "rev_" in any letter case, such as "REV_ABC", count as decoys.
                        if (isDia) prot.Decoy = proteinId.ToLower().StartsWith("rev_");
                        info.Add(proteinId, new ProtInfo3(prot));
                    }
                }
            });
            distributor.Start();
            // The merge reads the per-thread dictionaries in thread order, and the first
            // dictionary holding an id supplies its entry.
            var fineInfo = new Dictionary<string, ProtInfo3>();
            foreach (Dictionary<string, ProtInfo3> thisInfo in infos) {
                foreach (KeyValuePair<string, ProtInfo3> info in thisInfo) {
                    if (!fineInfo.ContainsKey(info.Key)) fineInfo.Add(info.Key, info.Value);
                }
            }
            return fineInfo;
        }

        /// <summary>
        /// Turns temporary groups into final ProteinGroup objects in several steps. It assigns
        /// razor peptides on the temporary groups and keeps the groups that meet the minimum
        /// peptide, razor and unique counts. It then renumbers peptide group ids, builds and orders
        /// the groups in parallel, and assigns ids through Link. Finally it recomputes razor
        /// peptides and per-protein counts on the final groups.
        /// </summary>
        public static void FinishAssembly(IdentifiedPeptideList peptides, UnidentifiedPeptideList upeptides,
            TmpProteinGroup[] tmpProteinGroups, string combinedFolder,
            IProteinQuantData cdata, int nthreads,
            ProtInfo1 info, Dictionary<string, ProtInfo3> info3,
            int minPeptides,
            int minRazorPeptides, int minUniquePeptides, bool noFasta,
            Dictionary<string, HashSet<string>> map1) {
            // Holds a score per sequence; Add throws on a repeated sequence, so the list must hold
            // each sequence once.
            Dictionary<string, double> pepSeq2Score = FillPepSeq2Score(peptides);
            for (int j = 0; j < peptides.Count; j++) {
                IdentifiedPeptide peptide = peptides.Get(j);
                int maxPeptides = 0;
                double maxScore = 0;
                int bestProteinGroup = -1;
                // Razor rule: the peptide goes to the group with the most peptides, and on equal
                // counts to the one with the higher summed score. A later group must be strictly
                // better to win. Example: groups with (3 peptides, score 40), (5, 20) and (5, 25)
                // choose the third.
                foreach (int i in peptide.ProteinGroupIds) {
                    TmpProteinGroup tpg = tmpProteinGroups[i];
                    int nPep = tpg.PeptideSequences.Length;
                    double score = tpg.GetScore(pepSeq2Score);
                    if (nPep > maxPeptides) {
                        maxPeptides = nPep;
                        bestProteinGroup = i;
                        maxScore = score;
                    } else if (nPep == maxPeptides) {
                        if (score > maxScore) {
                            maxPeptides = nPep;
                            bestProteinGroup = i;
                            maxScore = score;
                        }
                    }
                }
                // The razor mark is stored by sequence on the temporary group; GetCounts later
                // uses that group's CountRazors as its razor count.
                TmpProteinGroup br = tmpProteinGroups[bestProteinGroup];
                br.SetRazorPeptide(peptide.Sequence);
            }
            // order lists surviving group indices sorted by first protein id, and inverse maps
            // each old index to its new position. For example, order [4, 1] gives inverse {4→0,
            // 1→1}.
            int[] order = ExtractProteinGroups(minPeptides, minRazorPeptides, minUniquePeptides, tmpProteinGroups, peptides);
            Dictionary<int, int> inverse = new Dictionary<int, int>();
            for (int i = 0; i < order.Length; i++) {
                inverse.Add(order[i], i);
            }
            // Groups are now in first-protein-id order, and group ids from here on index this
            // array.
            tmpProteinGroups = tmpProteinGroups.SubArray(order);
            string tempPepFile = combinedFolder + Path.DirectorySeparatorChar + "identifiedPeptidesTmp";
            IdentifiedPeptideList newPeptides = new IdentifiedPeptideList(tempPepFile);
            for (int i = 0; i < peptides.Count; i++) {
                IdentifiedPeptide pepi = peptides.Get(i);
                // A peptide left with no group ids after the mapping is not carried into the new
                // list.
                pepi.ApplyProteinGroupIdMapping(inverse);
                if (pepi.ProteinGroupIds.Length == 0) {
                    continue;
                }
                newPeptides.Add(pepi);
            }
            newPeptides.FillingFinished();
            // The old list is deleted and the temporary one renamed to "identifiedPeptides", so
            // later steps read the filtered list under the usual name.
            peptides.Delete();
            newPeptides.Move(combinedFolder + Path.DirectorySeparatorChar + "identifiedPeptides");
            peptides = newPeptides;
            var proteinGroups = new ProteinGroup[tmpProteinGroups.Length];
            // Sequences of the filtered list, in its order. Init binary-searches them, so group
            // peptide ids become indices into this list.
            string[] pepSeqs = AllPeptideSequences(peptides);
            // Each group reserves one site-id array per internal modification.
            int nmod = cdata.GetInternalModifications().Length;
            // Without a fasta no annotations are built, and Init gives every protein an empty
            // description.
            Dictionary<string, ProteinAnnotation> annotations = noFasta ? null : GetAnnotations(tmpProteinGroups, info3);
            if (!noFasta) ProteinAnnotation.FillInAnnotation(annotations);
            Dictionary<string, HashSet<string>> protein2Peptides = new Dictionary<string, HashSet<string>>();
            foreach (var tmpProteinGroup in tmpProteinGroups) {
                CollectProt2Pep(tmpProteinGroup, protein2Peptides);
            }
            // contains[protein][sequence] tells whether the sequence occurs among that protein's
            // in-silico peptides. It is null when no digestion info was passed, and per-protein
            // counts then stay zero.
            Dictionary<string, Dictionary<string, bool>> contains = info?.Contains(protein2Peptides);
            // Each task writes only proteinGroups[i], so the groups are built independently across
            // threads.
            ThreadDistributor distributor = new ThreadDistributor(nthreads, proteinGroups.Length,
                delegate(int i) {
                    proteinGroups[i] = new ProteinGroup();
                    Init(proteinGroups[i], tmpProteinGroups[i], pepSeqs, annotations, nmod, contains, info3);
                });
            distributor.Start();
            // Link assigns final ids and stores the groups and peptides in cdata; the list it
            // returns replaces the local one.
            peptides = Link(cdata, proteinGroups, peptides, upeptides);
            // Second razor pass on the final groups. It uses the same rule as the first, but with
            // group scores summed from cdata, and it sets razor flags by peptide id.
            double[] proteinGroupScores = new double[proteinGroups.Length];
            for (int i = 0; i < proteinGroups.Length; i++) proteinGroupScores[i] = GetScore(proteinGroups[i], cdata);
            for (int j = 0; j < peptides.Count; j++) {
                IdentifiedPeptide peptide = peptides.Get(j);
                int maxPeptides = 0;
                double maxScore = 0;
                int bestProteinGroup = -1;
                foreach (int i in peptide.ProteinGroupIds) {
                    ProteinGroup tpg = proteinGroups[i];
                    int nPep = tpg.PeptideIds.Length;
                    double score = proteinGroupScores[i];
                    if (nPep > maxPeptides) {
                        maxPeptides = nPep;
                        bestProteinGroup = i;
                        maxScore = score;
                    } else if (nPep == maxPeptides) {
                        if (score > maxScore) {
                            maxPeptides = nPep;
                            bestProteinGroup = i;
                            maxScore = score;
                        }
                    }
                }
                ProteinGroup br = proteinGroups[bestProteinGroup];
                br.SetRazorPeptide(peptide.Id);
            }
            // Counts run after the razor pass because razor counts read the RazorPeptide flags.
            foreach (ProteinGroup proteinGroup in proteinGroups) {
                CountPeptides(proteinGroup, peptides, contains);
            }
            SetCustomProteinGroups(map1);
        }

        /// <summary>
        /// Sums the scores of the group's peptides, looked up by id in combinedData; a group
        /// without peptides scores 0.
        /// </summary>
        public static double GetScore(ProteinGroup pg, IProteinQuantData combinedData) {
            double sum = 0;
            foreach (int index in pg.PeptideIds) {
                IdentifiedPeptide peptide = combinedData.GetPeptideAt(index);
                sum += peptide.GetScore();
            }
            return sum;
        }

        /// <summary>
        /// Recomputes unique and razor counts per protein from zero. A peptide counts for protein i
        /// only when contains says its sequence occurs in that protein. Unique counts also need the
        /// peptide to map to a single group, and razor counts need the group's razor flag at that
        /// position. With contains null both arrays stay zero. The inner lookup expects an entry
        /// for each counted sequence of every listed protein.
        /// </summary>
        public static void CountPeptides(ProteinGroup pg, IdentifiedPeptideList peptides, IDictionary<string, Dictionary<string, bool>> contains) {
            for (int j=0; j<pg.PeptideCountsUnique.Length; j++) {
                pg.PeptideCountsUnique[j] = 0;
            }
            for (int j=0; j<pg.PeptideCountsRazor.Length; j++) {
                pg.PeptideCountsRazor[j] = 0;
            }
            for (int j = 0; j < pg.PeptideIds.Length; j++) {
                IdentifiedPeptide peptide = peptides.Get(pg.PeptideIds[j]);
                string pepSeq = peptide.Sequence;
                if (peptide.UniqueGroup && contains != null) {
                    for (int i = 0; i < pg.ProteinIds.Length; i++) {
                        if (contains.ContainsKey(pg.ProteinIds[i])) {
                            if (contains[pg.ProteinIds[i]][pepSeq]) {
                                pg.PeptideCountsUnique[i]++;
                            }
                        }
                    }
                }
                if (pg.RazorPeptide[j] && contains != null) {
                    for (int i = 0; i < pg.ProteinIds.Length; i++) {
                        if (contains.ContainsKey(pg.ProteinIds[i])) {
                            if (contains[pg.ProteinIds[i]][pepSeq]) {
                                pg.PeptideCountsRazor[i]++;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the sequence-to-score table used to score temporary groups during the first razor
        /// pass.
        /// </summary>
        private static Dictionary<string, double> FillPepSeq2Score(IdentifiedPeptideList peptides) {
            var result = new Dictionary<string, double>();
            for (var i = 0; i < peptides.Count; i++) {
                IdentifiedPeptide peptide = peptides.Get(i);
                result.Add(peptide.Sequence, peptide.GetScore());
            }
            return result;
        }

        /// <summary>
        /// Keeps temporary groups that meet all three minimum counts, then orders them by first
        /// protein id. Example: FinishProteinAssembly passes minimums 1, 1 and 0, so a group needs
        /// at least one peptide and one razor peptide, and no unique peptide is required.
        /// </summary>
        private static int[] ExtractProteinGroups(int minPeptides, int minRazorPeptides, int minUniquePeptides,
            IList<TmpProteinGroup> tmpProteinGroups, IdentifiedPeptideList peptides) {
            string[] sequences = AllPeptideSequences(peptides);
            List<int> valids = new List<int>();
            for (int i = 0; i < tmpProteinGroups.Count; i++) {
                GetCounts(out int pepCount, out int razorPepCount, out int uniquePepCount, peptides, sequences, tmpProteinGroups[i]);
                if (pepCount < minPeptides) continue;
                if (razorPepCount < minRazorPeptides) continue;
                if (uniquePepCount < minUniquePeptides) continue;
                valids.Add(i);
            }
            string[] firstProts = new string[valids.Count];
            for (int i = 0; i < valids.Count; i++) {
                firstProts[i] = tmpProteinGroups[valids[i]].ProteinIds[0];
            }
            // Order gives the positions that sort firstProts ascending; applying it to valids
            // yields original group indices in that order.
            int[] order = ArrayUtils.Order(firstProts);
            return valids.SubArray(order);
        }

        private static string[] AllPeptideSequences(IdentifiedPeptideList peptides) {
            string[] result = new string[peptides.Count];
            for (int i = 0; i < result.Length; i++) {
                result[i] = peptides.GetSequence(i);
            }
            return result;
        }

        /// <summary>
        /// Unique peptides are found by binary-searching the group's sequences in the sorted
        /// sequence array, so the list must be sorted by sequence. The razor count comes from the
        /// marks set during FinishAssembly's first razor pass.
        /// </summary>
        private static void GetCounts(out int pepCount, out int razorPepCount, out int uniquePepCount, IdentifiedPeptideList peptides, string[] sequences, TmpProteinGroup pg) {
            pepCount = pg.PeptideSequences.Length;
            uniquePepCount = 0;
            razorPepCount = pg.CountRazors;
            foreach (string peptideSequence in pg.PeptideSequences) {
                int index = Array.BinarySearch(sequences, peptideSequence);
                if (peptides.IsUniqueGroup(index)) uniquePepCount++;
            }
        }

        /// <summary>
        /// Only proteins with fasta info get an annotation here; Init gives ids missing from info3
        /// an empty description. Add throws if one protein id appears in two groups.
        /// </summary>
        private static Dictionary<string, ProteinAnnotation> GetAnnotations(IEnumerable<TmpProteinGroup> tmpProteinGroups, Dictionary<string, ProtInfo3> info3) {
            Dictionary<string, ProteinAnnotation> annotations = new Dictionary<string, ProteinAnnotation>();
            foreach (TmpProteinGroup tpg in tmpProteinGroups) {
                foreach (string proteinId in tpg.ProteinIds) {
                    if (!info3.ContainsKey(proteinId)) continue;
                    annotations.Add(proteinId, new ProteinAnnotation(proteinId, info3[proteinId].Description));
                }
            }
            return annotations;
        }

        /// <summary>
        /// Walks the peptides in order and hands out consecutive ids at each level: peptide,
        /// modification-specific peptide, evidence, MS/MS hit, and DIA fragment hit for DIA
        /// evidence. Each child level gets two parallel arrays: the parent id of each child and the
        /// child's position within its parent. Example: if peptide 0 has modified forms with 2 and
        /// 1 evidences, evidence ids 0, 1, 2 get parent ids [0, 0, 1] and positions [0, 1, 0].
        /// </summary>
        private static IdentifiedPeptideList Link(IProteinQuantData cdata, ProteinGroup[] proteinGroups, IdentifiedPeptideList peptides, UnidentifiedPeptideList upeptides) {
            var eviPeptideIds = new List<int>();
            var eviIndices = new List<int>();
            var msmsHitEviIds = new List<int>();
            var msmsHitIndices = new List<int>();
            var modifiedPeptideIds = new List<int>();
            var pepIndices = new List<int>();
            var diaFragmentHitEviIds = new List<int>();
            var diaFragmentHitIndices = new List<int>();
            IdentifiedPeptideList newPeptides =
                new IdentifiedPeptideList(cdata.Folder + Path.DirectorySeparatorChar + "identifiedPeptidesTmp");
            for (int i = 0; i < peptides.Count; i++) {
                IdentifiedPeptide pep = peptides.Get(i);
                pep.Id = i;
                // A peptide is marked reverse only when every group it belongs to is reverse, and
                // contaminant when any of them is contaminant.
                bool reverse = true;
                bool contaminant = false;
                foreach (int proteinGroupId in pep.ProteinGroupIds) {
                    ProteinGroup pg = proteinGroups[proteinGroupId];
                    if (!pg.IsReverse) reverse = false;
                    if (pg.IsContaminant) contaminant = true;
                }
                pep.Reverse = reverse;
                pep.Contaminant = contaminant;
                ModificationSpecificPeptide[] modps = pep.ModifcationSpecificPeptides;
                for (int j = 0; j < modps.Length; j++) {
                    ModificationSpecificPeptide modp = modps[j];
                    modp.Id = modifiedPeptideIds.Count;
                    modp.PeptideId = i;
                    modp.Reverse = reverse;
                    List<AbstractEvidence> eviList = modp.Evidence;
                    modifiedPeptideIds.Add(pep.Id);

                    pepIndices.Add(j);
                    for (var k = 0; k < eviList.Count; k++) {
                        AbstractEvidence evidence = eviList[k];
                        // Evidence ids keep counting across peptides, so they are global indices
                        // into the evidence arrays passed to SetData.
                        evidence.Id = eviPeptideIds.Count;
                        evidence.ModifiedPeptideId = modp.Id;
                        eviPeptideIds.Add(modp.Id);

                        eviIndices.Add(k);
                        List<MsmsHit> msmsHitsAll = evidence.MsmsHits;
                        for (int jx = 0; jx < msmsHitsAll.Count; jx++) {
                            MsmsHit mhx = msmsHitsAll[jx];
                            mhx.Id = msmsHitEviIds.Count;
                            mhx.EvidenceId = evidence.Id;
                            msmsHitEviIds.Add(evidence.Id);
                            msmsHitIndices.Add(jx);
                        }
                        // DIA evidence also numbers its fragment hits, using the same parent-id
                        // and position scheme.
                        if (evidence is DiaEvidence) {
                            DiaEvidence diaEvidence = (DiaEvidence) evidence;
                            List<DiaFragmentHit> diaHits = diaEvidence.fragments;
                            for (int l = 0; l < diaHits.Count; l++) {
                                DiaFragmentHit df = diaHits[l];
                                df.Id = diaFragmentHitEviIds.Count;
                                df.EvidenceId = evidence.Id;
                                diaFragmentHitEviIds.Add(evidence.Id);
                                diaFragmentHitIndices.Add(l);
                            }
                        }
                    }
                }
                newPeptides.Add(pep);
            }
            newPeptides.FillingFinished();
            // Replaces the file-backed list in cdata's folder in the same way as FinishAssembly.
            peptides.Delete();
            newPeptides.Move(cdata.Folder + Path.DirectorySeparatorChar + "identifiedPeptides");
            // Unidentified peptides are set first; the groups, peptides and all id-mapping arrays
            // follow in one call.
            cdata.SetData(upeptides);
            cdata.SetData(proteinGroups, newPeptides, modifiedPeptideIds.ToArray(), pepIndices.ToArray(), eviPeptideIds.ToArray(), eviIndices.ToArray(), msmsHitEviIds.ToArray(), msmsHitIndices.ToArray(), diaFragmentHitEviIds.ToArray(), diaFragmentHitIndices.ToArray());
            return newPeptides;
        }

        /// <summary>
        /// Fills one ProteinGroup from its temporary group and orders its proteins. Peptide ids are
        /// the positions of the group's sequences in allPeptideSequences, and a missing sequence
        /// throws. Proteins are reordered four times: longest first, then reviewed first, then
        /// fewest ModPosPsp entries first, and finally most matching in-silico peptides first. Each
        /// reordering applies the same permutation to ids and annotations so they stay aligned.
        /// </summary>
        private static void Init(ProteinGroup pg, TmpProteinGroup x, string[] allPeptideSequences,
                    IDictionary<string, ProteinAnnotation> annotations, int nmod,
                    IDictionary<string, Dictionary<string, bool>> contains, Dictionary<string, ProtInfo3> info3) {
            pg.ProteinIds = x.ProteinIds;
            pg.ProteinAnnotations = new ProteinAnnotation[pg.ProteinIds.Length];
            for (int i = 0; i < pg.ProteinIds.Length; i++) {
                string proteinId = pg.ProteinIds[i];
                pg.ProteinAnnotations[i] = annotations != null && annotations.ContainsKey(proteinId) ? annotations[proteinId] : new ProteinAnnotation(proteinId, "");
            }
            pg.PeptideIds = new int[x.PeptideSequences.Length];
            for (int i = 0; i < pg.PeptideIds.Length; i++) {
                int index = Array.BinarySearch(allPeptideSequences, x.PeptideSequences[i]);
                if (index < 0) throw new Exception("Peptide sequence is not contained.");
                pg.PeptideIds[i] = index;
            }
            pg.RazorPeptide = new bool[pg.PeptideIds.Length];
            pg.siteIds = new int[nmod][];
            // Starts every modification with an empty site list; SetSites fills them later.
            for (int i = 0; i < nmod; i++) pg.siteIds[i] = new int[0];
            int[] orderL = new int[pg.ProteinIds.Length];
            for (int i = 0; i < orderL.Length; i++) {
                int score = 0;
                // The negated length puts the longest protein first under ascending order.
                // Proteins without fasta info score 0 and so sort after every protein of known
                // length.
                if (info3 != null && info3.ContainsKey(pg.ProteinIds[i])) score = -info3[pg.ProteinIds[i]].Length;
                orderL[i] = score;
            }
            int[] order1 = ArrayUtils.Order(orderL);
            pg.ProteinIds = pg.ProteinIds.SubArray(order1);
            pg.ProteinAnnotations = pg.ProteinAnnotations.SubArray(order1);
            int[] orderS = new int[pg.ProteinIds.Length];
            for (int i = 0; i < orderS.Length; i++) {
                orderS[i] = pg.GetProteinAnnotation(i).IsReviewed ? 0 : 1;
            }
            int[] order2 = ArrayUtils.Order(orderS);
            pg.ProteinIds = pg.ProteinIds.SubArray(order2);
            pg.ProteinAnnotations = pg.ProteinAnnotations.SubArray(order2);
            int[] orderP = new int[pg.ProteinIds.Length];
            for (var i = 0; i < orderP.Length; i++) {
                orderP[i] = pg.GetProteinAnnotation(i).ModPosPsp.Length;
            }
            int[] order3 = ArrayUtils.Order(orderP);
            pg.ProteinIds = pg.ProteinIds.SubArray(order3);
            pg.ProteinAnnotations = pg.ProteinAnnotations.SubArray(order3);
            pg.PeptideCountsAll = new int[pg.ProteinIds.Length];
            pg.PeptideCountsRazor = new int[pg.ProteinIds.Length];
            pg.PeptideCountsUnique = new int[pg.ProteinIds.Length];
            // PeptideCountsAll[i] counts the group's sequences found among protein i's in-silico
            // peptides; without contains every count is 0.
            if (contains != null) {
                for (int i = 0; i < pg.ProteinIds.Length; i++) {
                    foreach (string peptideSequence in x.PeptideSequences) {
                        if (contains.ContainsKey(pg.ProteinIds[i])) {
                            if (contains[pg.ProteinIds[i]][peptideSequence]) pg.PeptideCountsAll[i]++;
                        }
                    }
                }
            }
            // Order is ascending, so reversing it puts the protein with the most matching peptides
            // first. PeptideCountsRazor and PeptideCountsUnique are not permuted here; they are
            // still all zero, and CountPeptides fills them later.
            int[] orderX = ArrayUtils.Order(pg.PeptideCountsAll);
            ArrayUtils.Revert(orderX);
            pg.ProteinIds = pg.ProteinIds.SubArray(orderX);
            pg.PeptideCountsAll = pg.PeptideCountsAll.SubArray(orderX);
            pg.ProteinAnnotations = pg.ProteinAnnotations.SubArray(orderX);
            // Decoy and contaminant status consider only proteins that IncludeProtein accepts; one
            // included contaminant marks the whole group.
            pg.IsReverse = CalcDecoy(pg, info3);
            for (int i = 0; i < pg.ProteinIds.Length; i++) {
                if (pg.IncludeProtein(i)) {
                    if (info3 != null && info3.ContainsKey(pg.ProteinIds[i])) {
                        if (info3[pg.ProteinIds[i]].Contaminant) {
                            pg.IsContaminant = true;
                            break;
                        }
                    }
                }
            }
            // Per-protein peptide lists start empty; ExtractPeptides fills them after peptide
            // filtering.
            pg.PeptideIdsPerProtein = new int[pg.ProteinIds.Length][];
            for (int i=0; i<pg.ProteinIds.Length; i++) {
                pg.PeptideIdsPerProtein[i] = new int[0];
            }

            pg.Reverse = new bool[pg.ProteinIds.Length];
            pg.TaxonomyIds = new int[pg.ProteinIds.Length];
        }

        /// <summary>
        /// A group is a decoy unless one of its included proteins is a known target in info3.
        /// Included proteins missing from info3 are ignored, so a group with no known included
        /// protein counts as a decoy. Returns false when info3 is null.
        /// </summary>
        public static bool CalcDecoy(ProteinGroup pg, Dictionary<string, ProtInfo3> info3) {
            if (info3 == null) return false;
            for (int i = 0; i < pg.ProteinIds.Length; i++) {
                if (pg.IncludeProtein(i)) {
                    if (info3.ContainsKey(pg.ProteinIds[i]) && !info3[pg.ProteinIds[i]].Decoy) {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Maps each protein id to the union of peptide sequences from all groups that list it.
        /// </summary>
        private static void CollectProt2Pep(TmpProteinGroup pg, IDictionary<string, HashSet<string>> map) {
            foreach (string pep in pg.PeptideSequences) {
                foreach (string protein in pg.ProteinIds) {
                    if (!map.ContainsKey(protein)) map.Add(protein, new HashSet<string>());
                    map[protein].Add(pep);
                }
            }
        }

        /// <summary>
        /// Collects PEPs of the group's razor peptides only, in peptide order; FilterProteins uses
        /// it when the protein FDR is razor-based.
        /// </summary>
        public static double[] GetRazorPeptidePeps(ProteinGroup pg, IProteinQuantData cData) {
            List<double> peps = new List<double>();
            for (int j = 0; j < pg.PeptideIds.Length; j++) {
                if (pg.RazorPeptide[j]) {
                    IdentifiedPeptide peptide = cData.GetPeptideAt(pg.PeptideIds[j]);
                    peps.Add(peptide.GetPep());
                }
            }
            return peps.ToArray();
        }

        /// <summary>
        /// Collects PEPs of all the group's peptides, position j matching PeptideIds[j].
        /// </summary>
        public static double[] GetPeptidePeps(ProteinGroup pg, IProteinQuantData cData) {
            var peps = new double[pg.PeptideIds.Length];
            for (var j = 0; j < pg.PeptideIds.Length; j++) {
                IdentifiedPeptide peptide = cData.GetPeptideAt(pg.PeptideIds[j]);
                peps[j] = peptide.GetPep();
            }
            return peps;
        }

        /// <summary>
        /// Protein-level FDR filter. Each group gets a list of peptide PEPs, razor-only or all, and
        /// GetValids keeps the groups that pass the target-decoy cut. Groups that fail but carry a
        /// site are added back with q-value 1 and raw score 100, so their Score becomes -log10(100)
        /// = -2 in ExtractProteinGroups. The combined list is sorted by original index and applied
        /// to cdata, which renumbers groups in sites and peptides.
        /// </summary>
        public static void FilterProteins(bool razorProteinFdr, double proteinFdr, IProteinQuantData cData) {
            int gc = cData.ProteinGroupCount;
            double[][] peptidePeps = new double[gc][];
            bool[] reverse = new bool[gc];
            bool[] hasSite = new bool[gc];
            for (int i = 0; i < gc; i++) {
                ProteinGroup pg = cData.GetProteinGroupAt(i);
                peptidePeps[i] = razorProteinFdr ? GetRazorPeptidePeps(pg, cData) : GetPeptidePeps(pg, cData);
                reverse[i] = pg.IsReverse;
                hasSite[i] = pg.HasSite;
            }
            GC.Collect();
            int[] valids = GetValids(proteinFdr, peptidePeps, reverse, out double[] qvals, out double[] scores);
            // GetValids returns groups in PEP order. Sorting by index restores the original order,
            // keeps q-values and scores aligned, and allows the binary search below.
            int[] order = ArrayUtils.Order(valids);
            valids = ArrayUtils.SubArray(valids, order);
            qvals = ArrayUtils.SubArray(qvals, order);
            scores = ArrayUtils.SubArray(scores, order);
            List<int> included = new List<int>();
            for (int i = 0; i < gc; i++) {
                if (Array.BinarySearch(valids, i) < 0 && hasSite[i]) {
                    included.Add(i);
                    ProteinGroup pg = cData.GetProteinGroupAt(i);
                    pg.SavedBySite = true;
                }
            }
            valids = ArrayUtils.Concat(valids, included.ToArray());
            // Site-rescued groups get q-value 1 and raw score 100, appended in the same positions
            // as their indices.
            qvals = ArrayUtils.Concat(qvals, ArrayUtils.FillArray(1.0, included.Count));
            scores = ArrayUtils.Concat(scores, ArrayUtils.FillArray(100.0, included.Count));
            order = ArrayUtils.Order(valids);
            valids = ArrayUtils.SubArray(valids, order);
            qvals = ArrayUtils.SubArray(qvals, order);
            scores = ArrayUtils.SubArray(scores, order);
            Dictionary<int, int> inverse = CreateInverse(valids);
            ExtractProteinGroups(cData, valids, inverse, qvals, scores);
        }

        /// <summary>
        /// Searches a per-peptide factor f over a geometric grid from 0.0001 to 10000 in steps of
        /// 0.3% (about 6,150 values). It keeps the f that lets the most groups pass a fixed 1% FDR,
        /// and ties keep the smaller f. The chosen f is then used once with fdrThresh to produce
        /// the result.
        /// </summary>
        public static int[] GetValids(double fdrThresh, IList<double[]> peptidePeps, IList<bool> reverse, out double[] qvals, out double[] scores) {
            double maxScore = 1;
            int maxCount = 0;
            for (double f = 0.0001d; f < 10000; f *= 1.003) {
                int count = GetValids(0.01, peptidePeps, reverse, f, out _, out _).Length;
                if (count > maxCount) {
                    maxCount = count;
                    maxScore = f;
                }
            }
            return GetValids(fdrThresh, peptidePeps, reverse, maxScore, out qvals, out scores);
        }

        /// <summary>
        /// Scores a group by the product of its peptide PEPs, each multiplied by f. A group with n
        /// peptides therefore scores f^n times its plain PEP product: f above 1 raises the scores
        /// of groups with many peptides, and f below 1 lowers them. Example: PEPs 0.1 and 0.2 with
        /// f = 2 give 0.2 × 0.4 = 0.08 instead of 0.02. A group with no peptides scores 1. Scores
        /// are returned only for passing groups.
        /// </summary>
        public static int[] GetValids(double fdrThresh, IList<double[]> peptidePeps, IList<bool> reverse, double f, out double[] qvals, out double[] scores) {
            double[] peps = new double[peptidePeps.Count];
            for (int i = 0; i < peps.Length; i++) {
                peps[i] = 1;
                for (int j = 0; j < peptidePeps[i].Length; j++) peps[i] *= peptidePeps[i][j] * f;
            }
            int[] valids = GetValids(fdrThresh, peps, reverse, out qvals);
            scores = ArrayUtils.SubArray(peps, valids);
            return valids;
        }

        /// <summary>
        /// Target-decoy filter: ranks items by ascending score, computes decoys over targets at
        /// each rank, and keeps the longest prefix whose last ratio is within fdrThresh. Example:
        /// ranks F, F, R, F give ratios 0, 0, 0.5 and 0.33, and a threshold of 0.01 keeps the first
        /// two. A decoy at rank one gives 1/0 = infinity, which never passes. qvals are the ratios
        /// of the kept ranks; when none pass, both outputs are empty.
        /// </summary>
        public static int[] GetValids(double fdrThresh, IList<double> peps, IList<bool> reverse, out double[] qvals) {
            int[] order = ArrayUtils.Order(peps);
            var fdrs = new double[peps.Count];
            int r = 0;
            int f = 0;
            for (int i = 0; i < order.Length; i++) {
                if (reverse[order[i]]) r++;
                else f++;
                fdrs[i] = r / (double)f;
            }
            for (int i = order.Length - 1; i >= 0; i--) {
                if (fdrs[i] <= fdrThresh) {
                    Array.Resize(ref order, i + 1);
                    Array.Resize(ref fdrs, i + 1);
                    qvals = fdrs;
                    return order;
                }
            }
            qvals = new double[0];
            return new int[0];
        }

        /// <summary>
        /// Maps each kept old index to its new position; Add throws on a repeated index.
        /// </summary>
        public static Dictionary<int, int> CreateInverse(IList<int> valids) {
            Dictionary<int, int> inverse = new Dictionary<int, int>();
            for (int i = 0; i < valids.Count; i++) {
                inverse.Add(valids[i], i);
            }
            return inverse;
        }

        /// <summary>
        /// Applies a group selection. It keeps groups in valids order and stores their q-values and
        /// scores; Score is -log10 of the product score, floored at double.Epsilon so a product of
        /// 0 gives about 323.3. It then remaps site group ids and positions, dropping removed
        /// groups, and rewrites the peptide list with remapped group ids and matching mutation
        /// flags.
        /// </summary>
        public static void ExtractProteinGroups(IProteinQuantData cdata, int[] valids, Dictionary<int, int> inverse, double[] qvals, double[] scores) {
            cdata.ProteinGroups = cdata.ProteinGroups.SubArray(valids);
            for (int i = 0; i < cdata.ProteinGroups.Length; i++) {
                ProteinGroup pg = cdata.ProteinGroups[i];
                pg.QValue = qvals[i];
                pg.Score = -Math.Log10(Math.Max(scores[i], double.Epsilon));
            }
            foreach (Site[] sites in cdata.Sites) {
                foreach (Site site in sites) {
                    List<int> protIds = site.ProtGroupIds;
                    List<int> posWithinProt = site.PosWithinProt;
                    List<int> newProtIds = new List<int>();
                    List<int> newPosWithinProt = new List<int>();
                    for (int i = 0; i < protIds.Count; i++) {
                        int protId = protIds[i];
                        if (inverse.ContainsKey(protId)) {
                            newProtIds.Add(inverse[protId]);
                            newPosWithinProt.Add(posWithinProt[i]);
                        }
                    }
                    site.ProtGroupIds = newProtIds;
                    site.PosWithinProt = newPosWithinProt;
                }
            }
            IdentifiedPeptideList peptides = new IdentifiedPeptideList(Path.Combine(cdata.Folder, "identifiedPeptidesTmp"));
            // Peptides are read from disk first if cdata has not loaded them.
            if (cdata.Peptides == null) cdata.ReadPeptides();
            for (int i = 0; i < cdata.PeptideCount; i++) {
                IdentifiedPeptide pep = cdata.GetPeptideAt(i);
                int[] proteinGroupIds = pep.ProteinGroupIds;
                byte[] mutated = pep.Mutated;
                List<int> newProteinGroupIds = new List<int>();
                List<byte> newMutated = new List<byte>();
                for (int j = 0; j < proteinGroupIds.Length; j++) {
                    int ix = proteinGroupIds[j];
                    if (inverse.ContainsKey(ix)) {
                        newProteinGroupIds.Add(inverse[ix]);
                        newMutated.Add(mutated[j]);
                    }
                }
                pep.ProteinGroupIds = newProteinGroupIds.ToArray();
                pep.Mutated = newMutated.ToArray();
                peptides.Add(pep);
            }
            peptides.FillingFinished();
            // Deleting the old list is retried: each attempt waits one second first, and the
            // exception is rethrown when the 31st attempt fails.
            int n = 0;
            while (true) {
                try {
                    n++;
                    System.Threading.Thread.Sleep(1000);
                    cdata.Peptides.Delete();
                    break;
                } catch (Exception) {
                    if (n > 30) throw;
                }
            }
            peptides.Move(Path.Combine(cdata.Folder, "identifiedPeptides"));
            cdata.Peptides = peptides;
        }

        /// <summary>
        /// Drops peptides with no protein group left after FilterProteins. It renumbers peptides,
        /// modification-specific peptides, evidence, MS/MS hits and DIA fragment hits the same way
        /// Link does, and passes the mapping arrays to SetData in the same order. valids records
        /// the old index of each kept peptide, and ExtractPeptides uses the inverse map to fix the
        /// ids held by sites and groups.
        /// </summary>
        public static void FilterPeptides(IProteinQuantData cData, ProtInfo1 info, Dictionary<string, ProtInfo3> info3) {
            IdentifiedPeptideList peptides = cData.GetPeptides();
            List<int> modseqids = new List<int>();
            List<int> msmshitids = new List<int>();
            List<int> msmsids = new List<int>();
            List<int> modpepids = new List<int>();
            List<int> pepids = new List<int>();
            List<int> pepseqids = new List<int>();
            List<int> diaFragmentHitids = new List<int>();
            List<int> diaFragmentids = new List<int>();
            IdentifiedPeptideList newPeptides = new IdentifiedPeptideList(cData.Folder + Path.DirectorySeparatorChar + "identifiedPeptidesTmp");
            List<int> valids = new List<int>();
            for (int i = 0; i < peptides.Count; i++) {
                IdentifiedPeptide peptide = peptides.Get(i);
                if (peptide.ProteinGroupIds.Length == 0) {
                    continue;
                }
                // New peptide ids count only kept peptides, so they equal each peptide's position
                // in newPeptides.
                peptide.Id = valids.Count;
                ModificationSpecificPeptide[] modps = peptide.ModifcationSpecificPeptides;
                for (int j = 0; j < modps.Length; j++) {
                    ModificationSpecificPeptide modp = modps[j];
                    modp.Id = modpepids.Count;
                    modp.PeptideId = valids.Count;
                    List<AbstractEvidence> eviList = modp.Evidence;
                    modpepids.Add(peptide.Id);

                    pepseqids.Add(j);
                    for (var k = 0; k < eviList.Count; k++) {
                        AbstractEvidence eviDdd = eviList[k];
                        eviDdd.Id = msmsids.Count;
                        eviDdd.ModifiedPeptideId = modp.Id;
                        msmsids.Add(modp.Id);

                        pepids.Add(k);
                        List<MsmsHit> msmsHitsAll = eviDdd.MsmsHits;
                        for (int jx = 0; jx < msmsHitsAll.Count; jx++) {
                            MsmsHit mhx = msmsHitsAll[jx];
                            mhx.Id = msmshitids.Count;
                            mhx.EvidenceId = eviDdd.Id;
                            msmshitids.Add(eviDdd.Id);
                            modseqids.Add(jx);
                        }
                        if (eviDdd is DiaEvidence) {
                            DiaEvidence diaEvidence = (DiaEvidence) eviDdd;
                            List<DiaFragmentHit> diaHits = diaEvidence.fragments;
                            for (int l = 0; l < diaHits.Count; l++) {
                                DiaFragmentHit df = diaHits[l];
                                df.Id = diaFragmentHitids.Count;
                                df.EvidenceId = eviDdd.Id;
                                diaFragmentHitids.Add(eviDdd.Id);
                                diaFragmentids.Add(l);
                            }
                        }
                    }
                }
                valids.Add(i);
                newPeptides.Add(peptide);
            }
            newPeptides.FillingFinished();
            peptides.Delete();
            newPeptides.Move(cData.Folder + Path.DirectorySeparatorChar + "identifiedPeptides");
            cData.SetData(null, newPeptides, 
                modpepids.ToArray(), pepseqids.ToArray(), 
                msmsids.ToArray(), pepids.ToArray(), 
                msmshitids.ToArray(), modseqids.ToArray(), 
                diaFragmentHitids.ToArray(), diaFragmentids.ToArray());
            Dictionary<int, int> inverse = CreateInverse(valids.ToArray());
            ExtractPeptides(cData, inverse, info, info3);
        }

        /// <summary>
        /// Remaps peptide ids held by sites and protein groups through inverse, dropping removed
        /// peptides together with their positions and razor flags. It then rebuilds, per protein,
        /// the decoy flag, the taxonomy id (-1 when unknown or not an integer), and the sorted ids
        /// of group peptides found in that protein's in-silico digest.
        /// </summary>
        public static void ExtractPeptides(IProteinQuantData cdata, Dictionary<int, int> inverse, ProtInfo1 info, Dictionary<string, ProtInfo3> info3) {
            foreach (Site[] sites in cdata.Sites)
            {
                foreach (Site site in sites)
                {
                    List<int> pepIds = site.PepIds;
                    List<int> posWithinPep = site.PosWithinPep;
                    List<int> newPepIds = new List<int>();
                    List<int> newPosWithinPep = new List<int>();
                    for (int i = 0; i < pepIds.Count; i++) {
                        int pepId = pepIds[i];
                        if (inverse.ContainsKey(pepId)) {
                            newPepIds.Add(inverse[pepId]);
                            newPosWithinPep.Add(posWithinPep[i]);
                        }
                    }
                    site.PepIds = newPepIds;
                    site.PosWithinPep = newPosWithinPep;
                }
            }
            Dictionary<string, HashSet<string>> map = new Dictionary<string, HashSet<string>>();
            foreach (ProteinGroup pg in cdata.ProteinGroups) {
                int[] pepids = pg.PeptideIds;
                bool[] razors = pg.RazorPeptide;
                List<int> newPep = new List<int>();
                List<bool> newRazors = new List<bool>();
                for (int i = 0; i < pepids.Length; i++) {
                    int pepId = pepids[i];
                    if (inverse.ContainsKey(pepId)) {
                        newPep.Add(inverse[pepId]);
                        newRazors.Add(razors[i]);
                    }
                }
                pg.PeptideIds = newPep.ToArray();
                pg.RazorPeptide = newRazors.ToArray();
                string[] sequences = new string[pg.PeptideIds.Length];
                for (int i = 0; i < sequences.Length; i++) {
                    IdentifiedPeptide peptide = cdata.GetPeptideAt(pg.PeptideIds[i]);
                    sequences[i] = peptide.Sequence;
                }
                string[] proteinIds = pg.ProteinIds;
                foreach (string proteinId in proteinIds) {
                    foreach (string sequence in sequences) {
                        if (!map.ContainsKey(proteinId))  map.Add(proteinId, new HashSet<string>());
                        map[proteinId].Add(sequence);
                    }
                }
            }
            // Queried only with the remapped groups' sequences. It is null when no digestion info
            // was passed, and each per-protein list then stays empty.
            Dictionary<string, Dictionary<string, bool>> contains = info?.Contains(map);
            foreach (ProteinGroup pg in cdata.ProteinGroups) {
                string[] sequences = new string[pg.PeptideIds.Length];
                for (int i = 0; i < sequences.Length; i++) {
                    IdentifiedPeptide peptide = cdata.GetPeptideAt(pg.PeptideIds[i]);
                    sequences[i] = peptide.Sequence;
                }
                string[] proteinIds = pg.ProteinIds;
                pg.Reverse = new bool[proteinIds.Length];
                pg.TaxonomyIds = new int[proteinIds.Length];
                for (int i = 0; i < proteinIds.Length; i++) {
                    pg.Reverse[i] = info3 != null && info3.ContainsKey(proteinIds[i]) && info3[proteinIds[i]].Decoy;
                    // TaxonomyId is held as a string, so "123" becomes 123 and a non-numeric value
                    // becomes -1.
                    pg.TaxonomyIds[i] = info3 != null && info3.ContainsKey(proteinIds[i]) ? Parser.TryInt(info3[proteinIds[i]].TaxonomyId, out int result) ? result : -1 : -1;
                    List<int> list = new List<int>();
                    for (int j = 0; j < sequences.Length; j++) {
                        if (contains != null && contains.ContainsKey(proteinIds[i])) {
                            if (contains[proteinIds[i]][sequences[j]]) {
                                list.Add(pg.PeptideIds[j]);
                            }
                        }
                    }
                    list.Sort();
                    pg.PeptideIdsPerProtein[i] = list.ToArray();
                }
            }
        }

        /// <summary>
        /// Reruns razor assignment after filtering. It clears razor flags, rescores groups from
        /// their remaining peptides, and applies the same rule: most peptides first, then highest
        /// score. Per-protein unique and razor counts are then recomputed from sequences that are
        /// group-unique or razor; when info is null the counts keep their earlier values.
        /// </summary>
        public static void CorrectRazors(IProteinQuantData cdata, ProtInfo1 info) {
            double[] score = new double[cdata.ProteinGroupCount];
            for (int i = 0; i < cdata.ProteinGroupCount; i++) {
                ProteinGroup pg = cdata.GetProteinGroupAt(i);
                pg.EmptyRazors();
                score[i] = GetScore(pg, cdata);
            }
            for (int j = 0; j < cdata.PeptideCount; j++) {
                IdentifiedPeptide peptide = cdata.GetPeptideAt(j);
                int maxPeptides = 0;
                double maxScore = 0;
                int bestProteinGroup = -1;
                foreach (int i in peptide.ProteinGroupIds) {
                    ProteinGroup tpg = cdata.GetProteinGroupAt(i);
                    int nPep = tpg.PeptideIds.Length;
                    double geneScore = score[i];
                    if (nPep > maxPeptides) {
                        maxPeptides = nPep;
                        bestProteinGroup = i;
                        maxScore = geneScore;
                    } else if (nPep == maxPeptides) {
                        if (geneScore > maxScore) {
                            maxPeptides = nPep;
                            bestProteinGroup = i;
                            maxScore = geneScore;
                        }
                    }
                }
                ProteinGroup br = cdata.GetProteinGroupAt(bestProteinGroup);
                br.SetRazorPeptide(peptide.Id);
            }
            IdentifiedPeptideList peptides = cdata.GetPeptides();
            Dictionary<string, HashSet<string>> map = new Dictionary<string, HashSet<string>>();
            for (int i = 0; i < cdata.ProteinGroupCount; i++) {
                CollectProt2Pep(cdata.GetProteinGroupAt(i), peptides, map);
            }
            if (info != null) {
                Dictionary<string, Dictionary<string, bool>> contains = info.Contains(map);
                for (var i = 0; i < cdata.ProteinGroupCount; i++) {
                    CountPeptides(cdata.GetProteinGroupAt(i), peptides, contains);
                }
            }
        }

        /// <summary>
        /// Unlike the TmpProteinGroup overload, it collects only peptides that are unique to one
        /// group or are razor peptides of this group, which are the only ones CountPeptides looks
        /// up.
        /// </summary>
        private static void CollectProt2Pep(ProteinGroup pg, IdentifiedPeptideList peptides, IDictionary<string, HashSet<string>> map)         {
            for (int j = 0; j < pg.PeptideIds.Length; j++) {
                IdentifiedPeptide peptide = peptides.Get(pg.PeptideIds[j]);
                string sequence = peptide.Sequence;
                if (peptide.UniqueGroup || pg.RazorPeptide[j]) {
                    foreach (string protein in pg.ProteinIds) {
                        if (!map.ContainsKey(protein)) map.Add(protein, new HashSet<string>());
                        map[protein].Add(sequence);
                    }
                }
            }
        }

        /// <summary>
        /// Works per modification. Each site is scored by its best-PEP evidence, with score 0 and
        /// PEP 1 when there is none, and sites are filtered by FDR separately for each residue the
        /// modification can sit on. ExtractSites then drops the rest and renumbers site ids in the
        /// groups.
        /// </summary>
        public static void FilterSites(double siteFdr, IProteinQuantData cData) {
            cData.ReadSites();
            string[] mods = cData.GetInternalModifications();
            for (int nmod = mods.Length, j = 0; j < nmod; j++) {
                Modification m = Tables.Modifications[mods[j]];
                Dictionary<char, int> aa2ind = GetAa2Ind(m, true);
                int c = cData.GetSiteCount(j);
                var scores = new double[c];
                var peps = new double[c];
                var aas = new int[c];
                var reverse = new bool[c];
                for (int i = 0; i < c; i++) {
                    Site site = cData.GetSiteAt(i, j);
                    AbstractEvidence best = cData.GetEvidenceAt(site.BestPepEvidenceIndex);
                    scores[i] = best != null ? best.GetScore() : 0;
                    peps[i] = best != null ? best.GetPep() : 1;
                    aas[i] = aa2ind[site.Aa];
                    // A site counts as decoy only if all of its peptides are reverse.
                    reverse[i] = IsReverse(site, cData);
                }
                int[] valids = GetValidSites(siteFdr, scores, peps, aas, reverse);
                Dictionary<int, int> inv = CreateInverse(valids);
                ExtractSites(cData, j, valids, inv);
            }
        }

        /// <summary>
        /// Sites must already be read into cdata; groups are loaded on demand. Site ids in each
        /// group are remapped through inverse, and removed sites disappear.
        /// </summary>
        public static void ExtractSites(IProteinQuantData cdata, int mod, int[] valids, Dictionary<int, int> inverse) {
            if (cdata.ProteinGroups == null) cdata.ReadProteinGroups();
            // Keeps the selected sites in valids order, so new site index k is old site valids[k].
            cdata.Sites[mod] = cdata.Sites[mod].SubArray(valids);
            foreach (ProteinGroup pg in cdata.ProteinGroups) {
                int[] ids = pg.GetSiteIds(mod);
                List<int> sitesPg = new List<int>();
                foreach (int s in ids) {
                    if (inverse.ContainsKey(s)) sitesPg.Add(inverse[s]);
                }
                pg.SetSiteIds(sitesPg.ToArray(), mod);
            }
        }

        /// <summary>
        /// True when every peptide of the site is reverse, and also for a site with no peptides.
        /// </summary>
        public static bool IsReverse(Site site, IProteinQuantData combinedData) {
            foreach (int pepIx in site.PepIds) {
                IdentifiedPeptide peptide = combinedData.GetPeptideAt(pepIx);
                if (!peptide.Reverse) return false;
            }
            return true;
        }

        /// <summary>
        /// With separateAas, each residue gets its own class index (for residues S, T and Y: 0, 1
        /// and 2); otherwise all map to 0 and share one FDR. Add throws if the modification lists a
        /// residue twice.
        /// </summary>
        public static Dictionary<char, int> GetAa2Ind(Modification m, bool separateAas) {
            Dictionary<char, int> aa2ind = new Dictionary<char, int>();
            for (int i = 0; i < m.AaCount; i++) {
                aa2ind.Add(m.GetAaAt(i), separateAas ? i : 0);
            }
            return aa2ind;
        }

        /// <summary>
        /// Runs GetValidsScores once per residue class and returns the union of kept site indices
        /// in ascending order, so each residue type must meet the threshold on its own.
        /// </summary>
        public static int[] GetValidSites(double fdr, IList<double> scores, IList<double> peps, IList<int> aa, IList<bool> reverse) {
            List<int> valid = new List<int>();
            int[] aas = ArrayUtils.UniqueValues(aa);
            foreach (int type in aas) {
                int[] indices = ArrayUtils.IndicesOf(aa, type);
                int[] aix = GetValidsScores(fdr, ArrayUtils.SubArray(scores, indices),
                    ArrayUtils.SubArray(peps, indices), ArrayUtils.SubArray(reverse, indices));
                valid.AddRange(ArrayUtils.SubArray(indices, aix));
            }
            valid.Sort();
            return valid.ToArray();
        }

        /// <summary>
        /// Ranks by ascending PEP and keeps the longest prefix whose decoy/target ratio is within
        /// the threshold, as in the protein filter. Sites with a NaN score are skipped when
        /// counting and removed from the kept prefix.
        /// </summary>
        public static int[] GetValidsScores(double fdrThresh, IList<double> scores, IList<double> peps, IList<bool> reverse) {
            int[] order = ArrayUtils.Order(peps);
            var fdrs = new double[scores.Count];
            int r = 0;
            int f = 0;
            for (int i = 0; i < order.Length; i++) {
                if (double.IsNaN(scores[order[i]])) continue;
                if (reverse[order[i]]) r++;
                else f++;
                fdrs[i] = r / (double)f;
            }
            for (int i = order.Length - 1; i >= 0; i--) {
                if (fdrs[i] <= fdrThresh) {
                    Array.Resize(ref order, i + 1);
                    var res = new List<int>();
                    foreach (int o in order) {
                        if (!double.IsNaN(scores[o])) res.Add(o);
                    }
                    return res.ToArray();
                }
            }
            return new int[0];
        }

        /// <summary>
        /// Recomputes the localization fields of every site after filtering: first over all
        /// evidence, then per experiment when experiments exist. getFileIndices gives the raw files
        /// of an experiment.
        /// </summary>
        public static void UpdateSites(IProteinQuantData cdata, Func<string, HashSet<int>> getFileIndices, bool hasExperiments, string[] allExperimentValues) {
            string[] mods = cdata.GetInternalModifications();
            for (int nmod = mods.Length, j = 0; j < nmod; j++) {
                Modification m = Tables.Modifications[mods[j]];
                for (int i = 0; i < cdata.GetSiteCount(j); i++) {
                    Site site = cdata.GetSiteAt(i, j);
                    // Keyed by peptide id, since CalcBestLocalizationGeN looks up site.PepIds in
                    // it.
                    var peptideMap = site.GetPeptideMapSmall(cdata);
                    CalcBestLocalization(site, m.Index, peptideMap);
                    if (hasExperiments) {
                        foreach (string experiment in allExperimentValues) {
                            CalcBestLocalization(site, m.Index, experiment, getFileIndices(experiment), peptideMap);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Whole-data version: evidence is not restricted by raw file, and the results go into the
        /// site's best-* fields.
        /// </summary>
        public static void CalcBestLocalization(Site site, ushort modIndex, IDictionary<int, IdentifiedPeptide> peptideMap) {
            CalcBestLocalization(site, modIndex, null, out double bestProb, out double bestScoreDiff, out int bestLocEvidenceIndex, 
                out int bestScoreEvidenceIndex, out int bestDeltaScorEvidenceIndex, out int bestPepEvidenceIndex, peptideMap);
            site.BestLocProb = bestProb;
            site.BestLocScoreDiff = bestScoreDiff;
            site.BestLocEvidenceIndex = bestLocEvidenceIndex;
            site.BestScoreEvidenceIndex = bestScoreEvidenceIndex;
            site.BestDeltaScoreEvidenceIndex = bestDeltaScorEvidenceIndex;
            site.BestPepEvidenceIndex = bestPepEvidenceIndex;
        }

        /// <summary>
        /// Per-experiment version: only evidence from the given raw files counts, and the results
        /// are added to the site under the experiment name.
        /// </summary>
        public static void CalcBestLocalization(Site site, ushort modIndex, string exp, ICollection<int> rawFileIndices, IDictionary<int, IdentifiedPeptide> peptideMap) {
            CalcBestLocalization(site, modIndex, rawFileIndices, out double bestProb, out double bestScoreDiff, out int bestLocEvidenceIndex, 
                out int bestScoreEvidenceIndex, out int bestDeltaScorEvidenceIndex, out int bestPepEvidenceIndex, peptideMap);
            site.AddLocalization(exp, bestProb, bestScoreDiff, bestLocEvidenceIndex);
            site.AddBestScore(exp, bestScoreEvidenceIndex, bestPepEvidenceIndex);
            
        }

        /// <summary>
        /// Requires the modification to occur at least once on a modified form (nmod 1).
        /// </summary>
        public static void CalcBestLocalization(Site site, ushort modIndex, ICollection<int> rawFileIndices,
            out double bestProb, out double bestScoreDiff, out int bestLocEvidenceIndex, out int bestScoreEvidenceIndex, out int bestDeltaScoreEvidenceIndex, out int bestPepEvidenceIndex,
            IDictionary<int, IdentifiedPeptide> peptideMap) {
            CalcBestLocalizationGeN(site, modIndex, rawFileIndices, out bestProb, out bestScoreDiff, out bestLocEvidenceIndex,
                out bestScoreEvidenceIndex, out bestDeltaScoreEvidenceIndex, out bestPepEvidenceIndex, 1, peptideMap);
        }

        /// <summary>
        /// Scans each peptide of the site and every modified form that carries the modification at
        /// least nmod times. It picks the evidence with the highest localization probability at the
        /// site position, the highest score, the highest delta score and the lowest PEP. Evidence
        /// qualifies only when its score difference at the position is at least -0.0001. The
        /// comparisons use &gt;= and &lt;=, so on ties the later evidence wins.
        /// </summary>
        public static void CalcBestLocalizationGeN(Site site, ushort modIndex, ICollection<int> rawFileIndices,
            out double bestProb, out double bestScoreDiff, out int bestLocEvidenceIndex, out int bestScoreEvidenceIndex, out int bestDeltaScoreEvidenceIndex, out int bestPepEvidenceIndex,
            int nmod, IDictionary<int, IdentifiedPeptide> peptideMap) {
            bestProb = 0;
            bestScoreDiff = double.NaN;
            bestLocEvidenceIndex = -1;
            bestScoreEvidenceIndex = -1;
            bestDeltaScoreEvidenceIndex = -1;
            bestPepEvidenceIndex = -1;
            double bestScore = 0;
            double bestDeltaScore = 0;
            double bestPepValue = double.MaxValue;
            var pepIds = site.PepIds;
            var posWithin = site.PosWithinPep;
            for (var i = 0; i < pepIds.Count; i++) {
                // posWithin[i] is the site's position inside peptide i, matched to PepIds by
                // index.
                IdentifiedPeptide pep = peptideMap[pepIds[i]];
                foreach (ModificationSpecificPeptide modp in pep.ModifcationSpecificPeptides) {
                    int modCount = modp.Counts.GetModificationCount(modIndex);
                    if (modCount < nmod) {
                        continue;
                    }
                    foreach (AbstractEvidence evidence in modp.Evidence) {
                        if (rawFileIndices != null && !rawFileIndices.Contains(evidence.RawFileIndex)) continue;
                        MsmsHit best = evidence.GetBestScoreMsmsHit();
                        MsmsHit bestDelta = evidence.GetBestDeltaScoreMsmsHit();
                        MsmsHit bestPepHit = evidence.GetBestPepMsmsHit();
                        if (best != null) {
                            double a = best.Score;
                            double b = bestDelta.Score;
                            double c = best.GetPositionalProbability(modIndex, posWithin[i]);
                            double scoreDiff = best.GetScoreDiff(modIndex, posWithin[i]);
                            // Example: evidence with probability 0.9 and score difference 3
                            // replaces a previous best of 0.8, while one with probability 0.95 but
                            // score difference -2 does not qualify.
                            if (c >= bestProb && scoreDiff >= -0.0001) {
                                bestProb = c;
                                bestLocEvidenceIndex = evidence.Id;
                                bestScoreDiff = scoreDiff;
                            }
                            if (a >= bestScore && scoreDiff >= -0.0001) {
                                bestScore = a;
                                bestScoreEvidenceIndex = evidence.Id;
                            }
                            if (b >= bestDeltaScore && scoreDiff >= -0.0001) {
                                bestDeltaScore = b;
                                bestDeltaScoreEvidenceIndex = evidence.Id;
                            }
                            if (bestPepHit != null) {
                                double pepValue = bestPepHit.Pep;
                                if (pepValue <= bestPepValue) {
                                    if (scoreDiff >= -0.0001) {
                                        bestPepValue = pepValue;
                                        bestPepEvidenceIndex = evidence.Id;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Evidence without an MS/MS hit wins a category only while that
                            // category's best value is still 0, or for PEP still unset, so any
                            // evidence with a positive value keeps precedence. Its score
                            // difference is recorded as 0.
                            if (0 >= bestProb)
                            {
                                bestProb = 0;
                                bestLocEvidenceIndex = evidence.Id;
                                bestScoreDiff = 0;
                            }
                            if (0 >= bestScore)
                            {
                                bestScore =0;
                                bestScoreEvidenceIndex = evidence.Id;
                            }
                            if (0 >= bestDeltaScore)
                            {
                                bestDeltaScore = 0;
                                bestDeltaScoreEvidenceIndex = evidence.Id;
                            }
                            if (bestPepValue == double.MaxValue)
                            {
                                bestPepEvidenceIndex = evidence.Id;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns zero-based indices of every occurrence of c in seq; "PEPTIDE" with 'P' gives 0
        /// and 2.
        /// </summary>
        public static IEnumerable<int> GetPositions(string seq, char c) {
            var ls = new List<int>();
            for (var i = 0; i < seq.Length; i++) {
                char t = seq[i];
                if (t == c) ls.Add(i);
            }
            return ls.ToArray();
        }
        
        /// <summary>
        /// Builds sites for each internal modification in order and stores them at that
        /// modification's index; with no modifications, cdata's site structure is only initialized.
        /// </summary>
        public static void DetermineSites(IProteinQuantData cdata, Func<string, HashSet<int>> getFileIndices, ProteinSet proteinSet, bool hasDia, bool hasExperiments, string[] allExperimentValues) {
            string[] mods = cdata.GetInternalModifications();
            for (int i = 0;i < mods.Length;i++) {
                string mod = mods[i];
                Site[] sites = DetermineSites(cdata, Tables.Modifications[mod], getFileIndices, proteinSet, hasDia, hasExperiments, allExperimentValues);
                SetSites(cdata, sites, i, mods.Length);
            }
            if (mods.Length == 0) cdata.InitSites();
        }

        /// <summary>
        /// Creates the outer site array with nmod slots on first use, stores the sites, and gives
        /// each group the indices of the sites that list it.
        /// </summary>
        public static void SetSites(IProteinQuantData cdata, Site[] s, int imod, int nmod) {
            if (cdata.Sites == null) cdata.Sites = new Site[nmod][];
            cdata.Sites[imod] = s;
            Dictionary<int, List<int>> map = new Dictionary<int, List<int>>();
            for (int i = 0; i < s.Length; i++) {
                foreach (int j in s[i].ProtGroupIds) {
                    if (!map.ContainsKey(j))
                        map.Add(j, new List<int>());
                    map[j].Add(i);
                }
            }
            foreach (int j in map.Keys) {
                cdata.ProteinGroups[j].SetSiteIds(map[j].ToArray(), imod);
            }
        }

        /// <summary>
        /// For each residue of the modification and each group, derives sites from peptides whose
        /// modified forms carry the modification, placed on the group's first protein. A peptide
        /// found in that protein's sequence gives positions offset by its start. A peptide not
        /// found is skipped unless hasDia, and when the first protein is absent from the set,
        /// positions stay relative to the peptide. Each site gets its localization computed, and
        /// equal sites from different groups are then merged.
        /// </summary>
        private static Site[] DetermineSites(IProteinQuantData cdata, Modification mod, Func<string, HashSet<int>> getFileIndices, ProteinSet proteinSet, bool hasDia, bool hasExperiments, string[] allExperimentValues) {
            int gc = cdata.ProteinGroupCount;
            List<Site> validSites = new List<Site>();
            for (int aai = 0; aai < mod.AaCount; aai++) {
                List<Site> sites = new List<Site>();
                for (int i = 0; i < gc; i++) {
                    ProteinGroup pg = cdata.GetProteinGroupAt(i);
                    IDictionary<int, IdentifiedPeptide> peptideMap = pg.GetPeptideMap(cdata);
                    // Positions refer to the group's first protein, which Init chose by peptide
                    // count, ModPosPsp entries, review status and length.
                    string proteinId = pg.GetProteinId(0);
                    string aas = null;
                    if (proteinSet.Exists(proteinId))
                        aas = proteinSet.Get(proteinId).AaSequence;
                    var map = new Dictionary<int, Site>();
                    var peptidesCovered = new HashSet<int>();
                    foreach (int id in pg.GetModifiedPeptideIds(peptideMap)) {
                        ModificationSpecificPeptide modPep =
                            cdata.GetModifiedPeptideAt(id, peptideMap);
                        int c = modPep.Counts.GetModificationCount(mod.Index);
                        if (c == 0) continue;
                        // Each peptide contributes once per group, even when several of its
                        // modified forms carry the modification.
                        if (peptidesCovered.Contains(modPep.PeptideId)) continue;
                        peptidesCovered.Add(modPep.PeptideId);
                        IdentifiedPeptide pep = peptideMap[modPep.PeptideId];
                        string seq = pep.Sequence;
                        // IndexOf gives only the first match. Peptide "AK" in "MAKAK" starts at 1,
                        // so its K at index 1 becomes site position 2.
                        int offset = aas?.IndexOf(seq, StringComparison.InvariantCulture) ?? 0;
                        if (offset < 0 && !hasDia) continue;
                        IEnumerable<int> inds = GetPositions(seq, mod.GetAaAt(aai));
                        foreach (int ind in inds) {
                            int within = offset + ind;
                            if (!map.ContainsKey(within))
                                map.Add(within, new Site(i, within, mod.GetAaAt(aai), mod.Index));
                            map[within].AddPeptide(modPep.PeptideId, ind);
                        }
                    }
                    Site[] thisSites = map.Values.ToArray();
                    foreach (Site thisSite in thisSites) {
                        Dictionary<int, IdentifiedPeptide> dictionary = thisSite.GetPeptideMapSmall(cdata);
                        CalcBestLocalization(thisSite, mod.Index, dictionary);
                        if (hasExperiments) {
                            foreach (string experiment in allExperimentValues) {
                                CalcBestLocalization(thisSite, mod.Index, experiment, getFileIndices(experiment), dictionary);
                            }
                        }
                        // A site whose score difference stayed NaN, because no evidence qualified,
                        // fails this comparison and is dropped.
                        if (thisSite.BestLocScoreDiff >= -1e-7) sites.Add(thisSite);
                    }
                }
                foreach (Site s in sites) {
                    s.Sort2();
                }
                // Pairwise merge: each later site equal to an earlier one is folded into it and
                // set to null, so it is neither compared again nor returned.
                for (int si = 0; si < sites.Count; si++) {
                    if (sites[si] == null) continue;
                    for (int sj = si + 1; sj < sites.Count; sj++) {
                        if (sites[sj] == null) continue;
                        if (sites[si].SameAs(sites[sj])) {
                            sites[si].Incorporate(sites[sj]);
                            sites[sj] = null;
                        }
                    }
                }
                foreach (Site s in sites) {
                    if (s != null) validSites.Add(s);
                }
            }
            return validSites.ToArray();
        }

        /// <summary>
        /// The order matters. Sites are filtered first, while peptide reverse flags and ids are
        /// intact. Protein filtering then renumbers groups in sites and peptides, and peptide
        /// filtering drops peptides left without groups and renumbers evidence. Site localization
        /// is recomputed against the new evidence ids, and razor peptides are reassigned on the
        /// surviving groups.
        /// </summary>
        public static void ApplyFdrs(IProteinQuantData cdata, Func<string, HashSet<int>> getFileIndices, ProtInfo1 info, Dictionary<string, ProtInfo3> info3, bool hasExperiments, string[] allExperimentValues, bool razorProteinFdr, double proteinFdr, double siteFdr) {
            FilterSites(siteFdr, cdata);
            FilterProteins(razorProteinFdr, proteinFdr, cdata);
            GC.Collect();
            FilterPeptides(cdata, info, info3);
            UpdateSites(cdata, getFileIndices, hasExperiments, allExperimentValues);
            CorrectRazors(cdata, info);
        }


        /// <summary>
        /// Runs the fixed-parameter pipeline after assembly: one enzyme setting ("Trypsin/P",
        /// Specific mode, second tuple value 2), maximum unspecific length 25, minimum peptide
        /// length 7, a single thread, and group minimums of one peptide and one razor peptide.
        /// Results are written through combinedData, and peptide sequences go to "pepSeqs".
        /// </summary>
        public static void FinishProteinAssembly(IdentifiedPeptideList peptides, TmpProteinGroup[] tmpProteinGroups,
    ProteinSet proteinSet3,
    string combinedFolder, EvidenceInfo combinedData,
    ProteinQuantParams pqp) {

            ProtInfo1 info = ProtAssembly.GetInfo2(tmpProteinGroups, proteinSet3, i => (EnzymeMode.Specific, 2, new[] { "Trypsin/P" }), 1, combinedFolder, false, VariationMode.none, "", 25 , new DecoyStrategyRevert("KR"), 7);
            Dictionary<string, ProtInfo3> info3 = ProtAssembly.GetInfo3(tmpProteinGroups, proteinSet3, 1, false);
            ProtAssembly.FinishAssembly(peptides, null, tmpProteinGroups, combinedFolder, combinedData, 1, info, info3, 1, 1, 0, false, null);
            // Called after FinishAssembly has built the final lists and stored them in
            // combinedData.
            peptides.CloseIo();
            ProtAssembly.DetermineSites(combinedData, ii, proteinSet3, false, true, combinedData.allGlobalExperimentValues);
            ProtAssembly.ApplyFdrs(combinedData, ii, info, info3, true, combinedData.allGlobalExperimentValues, pqp.razorProteinFdr, pqp.proteinFdr, pqp.siteFdr);
            combinedData.Write();

            // Sequences are taken after all filtering, so they match the peptides written with
            // combinedData.
            string[] pepSeqs = ProtAssembly.GetAllPepSeqs(combinedData);
            BinaryWriter bw3 = FileUtils.GetBinaryWriter(combinedFolder + Path.DirectorySeparatorChar + "pepSeqs");
            FileUtils.Write(pepSeqs, bw3);
            bw3.Close();

            // Resolves an experiment name to the raw file indices of its evidence file. A name
            // ending in "NoExperiment" whose file has no mapping gives 0 to n-1 for its n
            // experiment entries. Otherwise the part after the first "_:_" ("b" from "a_:_b") is
            // binary-searched in the file's experiment values, which must therefore be sorted.
            HashSet<int> ii(string exp) {
                int globalEvidenceIndex = combinedData.globalExpName2EvidenceFileIndex[exp];
                ProjectEvidenceInfo pse = combinedData.projectEvidence[globalEvidenceIndex];
                if (exp.EndsWith("NoExperiment") && pse.expInd2GlobalRawFileIndices == null) return new HashSet<int>(ArrayUtils.ConsecutiveInts(pse.experiments.Length));
                string exp2 = exp.Contains("_:_") ? exp.Substring(exp.IndexOf("_:_", StringComparison.InvariantCulture) + "_:_".Length) : exp;
                string[] allExp = pse.allExperimentValues;
                int localEvidenceIndex = Array.BinarySearch(allExp, exp2);
                return pse.expInd2GlobalRawFileIndices[localEvidenceIndex];
            }
        }

        /// <summary>
        /// Reads the evidence files and builds a protein-to-peptide table limited to proteins in
        /// proteinSet. It turns the table into candidate protein and peptide lists, clusters them
        /// into temporary groups, and creates sorted peptides. It then writes the groups to "tpg"
        /// and runs AssembleProteins, which reads that file back.
        /// </summary>
        public static EvidenceInfo Parse(string[] evidenceFilePaths, string combinedFolder, ProteinSet proteinSet, Action<string> message, ProteinQuantParams pqp) {
            EvidenceInfo combinedData = new EvidenceInfo(evidenceFilePaths, combinedFolder, message, pqp);

            message("Done parsing files. Creating protein list.");

            // Proteins absent from proteinSet are left out here, so they never form groups.
            Dictionary<string, Dictionary<string, byte>> protein2PeptideTable = GetProtein2PeptideTable(combinedData.projectEvidence, proteinSet);

            PepUtils.CreateProteinAndPeptideLists(protein2PeptideTable, out string[][] proteinCand, out string[][] peptideCand, out byte[][] mutated,
                false, TaxonomyRank.Species, proteinSet);
            message("Clustering proteins.");
            // Clustering rewrites the three parallel arrays in place.
            PepUtils.ClusterProteins(ref proteinCand, ref peptideCand, ref mutated, false, TaxonomyRank.Species, proteinSet);
            message("Done clustering proteins.");
            // Entry i of the three candidate arrays holds the proteins, peptides and mutation
            // flags of one group.
            TmpProteinGroup[] tmpProteinGroups = new TmpProteinGroup[proteinCand.Length];
            for (int i = 0; i < tmpProteinGroups.Length; i++) {
                tmpProteinGroups[i] = new TmpProteinGroup(proteinCand[i], peptideCand[i], mutated[i]);
            }
            IdentifiedPeptide[] peptides = CreatePeptides(tmpProteinGroups, false, null);
            // Layout is the group count followed by each group, matching what ReadTmpProteinGroups
            // reads.
            BinaryWriter bw2 = FileUtils.GetBinaryWriter(combinedFolder + Path.DirectorySeparatorChar + "tpg");
            bw2.Write(tmpProteinGroups.Length);
            foreach (TmpProteinGroup tpg in tmpProteinGroups) {
                tpg.Write(bw2);
            }
            bw2.Close();
            message("Assemble proteins.");
            ProtAssembly.AssembleProteins(combinedFolder, combinedData, peptides, proteinSet, pqp);
            message("Done assembling proteins.");
            return combinedData;
        }

        private static Dictionary<string, Dictionary<string, byte>> GetProtein2PeptideTable(ProjectEvidenceInfo[] peis, ProteinSet proteinSet) {
            Dictionary<string, Dictionary<string, byte>> protein2Pep = new Dictionary<string, Dictionary<string, byte>>();
            foreach (ProjectEvidenceInfo pei in peis) {
                Add(pei, protein2Pep, proteinSet);
            }
            return protein2Pep;
        }

        /// <summary>
        /// Protein lists are semicolon-separated, so "P1;;P2" yields P1 and P2. Empty pieces and
        /// proteins unknown to the set are skipped, and each sequence is recorded once per protein
        /// with value 0.
        /// </summary>
        private static void Add(ProjectEvidenceInfo pei, Dictionary<string, Dictionary<string, byte>> protein2Pep, ProteinSet proteinSet)
        {
            for (var i = 0; i < pei.sequences.Length; i++) {
                var proteins = pei.proteins[i].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                string sequence = pei.sequences[i];
                foreach (string protein in proteins) {
                    if (!proteinSet.Exists(protein)) continue;
                    if (!protein2Pep.ContainsKey(protein)) protein2Pep.Add(protein, new Dictionary<string, byte>());
                    if (!protein2Pep[protein].ContainsKey(sequence)) protein2Pep[protein].Add(sequence, 0);
                }
            }
        }

        /// <summary>
        /// True when a path occurs more than once under exact string comparison, because the set
        /// then holds fewer entries than the array.
        /// </summary>
        public static bool CheckDuplicates(string[] evidenceFilePaths) {
            var hs = new HashSet<string>();
            foreach (string f in evidenceFilePaths) hs.Add(f);
            return hs.Count != evidenceFilePaths.Length;
        }
    }
}
