/*
 * Holds one peptide sequence with the protein groups that contain it, a mutation flag and label
 * per protein, missed-cleavage counts per enzyme set, and its modification-specific forms keyed by
 * their modification counts. Evidence, MS/MS hit ids, charges, PEP and score are not stored here
 * but gathered on each call by walking every modification-specific form and its evidence, so every
 * such property builds a new array. The BinaryReader constructor and Write must keep exactly the
 * same field order, since each reads what the other writes.
 */
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Ms;
using BaseLibS.Ms.Search;
using BaseLibS.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MsLib.Data.ModPep;
using MsLib.Data.Evidence;
using MsLib.Data.Evidence.Dia;
using MsLib.Data.Psm;

namespace MsLib.Data.Peptide
{
    public class IdentifiedPeptide
    {
        #region members

        // basic entries
        public string Sequence { get; private set; }
        // protein ids of the proteins containing the peptide
        // the protein ids correspond to the ids in protein group files
        public int[] ProteinGroupIds { get; set; }
        // for each protein contining the peptide a mutation state
        public byte[] Mutated { get; set; }
        // for each protein containing the peptide a string describing the mutation
        // the string is just for the display, the information is not needed for calculation
        public string[] MutationNames { get; set; }

        // occurs only in proteins with unique peptides
        public bool UniqueProtein { get; set; }

        // occurs only in unique proteins
        public bool UniqueGroup { get; set; }

        // 1:n mapping where the missed cleavages depend only on the enzymes
        // -1 is returned for enzymes that are not in the mapping
        private readonly Dictionary<EquatableArray<string>, int> missedCleavages = new();

        // different modified peptides
        public Dictionary<PeptideModificationCounts, ModificationSpecificPeptide> modifiedPeptides = new();

        /// <summary>
        /// Creates missed cleavages 
        /// </summary>
        public IdentifiedPeptide(string sequence,
            IList<Tuple<int, byte, string>> proteinGroupIds,
            IEnumerable<EquatableArray<string>> enzymes, bool independentEnzymes)
        {
            Sequence = sequence;

            // locate missed cleavages
            if (enzymes != null)
                foreach (EquatableArray<string> e in enzymes)
                {
                    // A null enzyme set gets no entry, so GetMissedCleavages later answers -1 for
                    // it.
                    if (e == null) continue;
                    // CleavageIndices returns several arrays of cleavage positions for the
                    // sequence; the count kept is the length of the shortest.
                    int[][] cleavages = DigestionUtil.CleavageIndices(sequence, Tables.ToEnzymes(e.Array), independentEnzymes);
                    int[] numCleavages = new int[cleavages.Length];
                    for (int i = 0; i < cleavages.Length; i++)
                        numCleavages[i] = cleavages[i].Length;
                    // For example, cleavage arrays of lengths 2, 1 and 3 store 1. Dictionary.Add
                    // throws if the same enzyme set appears twice.
                    missedCleavages.Add(e, ArrayUtils.Min(numCleavages));
                }

            // The three arrays are filled index by index from the same tuple, so entry i of each
            // describes the same protein.
            ProteinGroupIds = new int[proteinGroupIds.Count];
            Mutated = new byte[proteinGroupIds.Count];
            MutationNames = new string[proteinGroupIds.Count];
            for (int i = 0; i < proteinGroupIds.Count; i++)
            {
                ProteinGroupIds[i] = proteinGroupIds[i].Item1;
                Mutated[i] = proteinGroupIds[i].Item2;
                MutationNames[i] = proteinGroupIds[i].Item3;
            }
        }

        /// <summary>
        /// The unmodified form is the one whose modification counts are empty; the first such entry
        /// is returned, or null when the peptide was only seen modified.
        /// </summary>
        public ModificationSpecificPeptide GetUnmodifiedPeptide()
        {
            foreach (KeyValuePair<PeptideModificationCounts, ModificationSpecificPeptide> kvp in modifiedPeptides)
            {
                if (kvp.Key.IsEmpty) return kvp.Value;
            }
            return null;
        }

        /// <summary>
        /// Reads fields in the same order Write emits them, including Id, Reverse and Contaminant
        /// at the very end; any change here must be mirrored in Write.
        /// </summary>
        public IdentifiedPeptide(BinaryReader reader)
        {
            Sequence = FileUtils.ReadString(reader);
            missedCleavages = PeptideUtil.ReadMissedCleavages(reader);
            ProteinGroupIds = FileUtils.ReadInt32Array(reader);
            Mutated = FileUtils.ReadByteArray(reader);
            MutationNames = FileUtils.ReadStringArray(reader);
            UniqueProtein = reader.ReadBoolean();
            UniqueGroup = reader.ReadBoolean();
            // A count prefix followed by that many key/value pairs, each key read before its
            // value.
            int l = reader.ReadInt32();
            for (int i = 0; i < l; i++)
            {
                PeptideModificationCounts pmc = new PeptideModificationCounts(reader);
                ModificationSpecificPeptide msp = new ModificationSpecificPeptide(reader);
                modifiedPeptides.Add(pmc, msp);
            }
            Id = reader.ReadInt32();
            Reverse = reader.ReadBoolean();
            Contaminant = reader.ReadBoolean();
        }

        /// <summary>
        /// Counts both MS/MS evidence and multiplet secpep evidence from the given raw files.
        /// </summary>
        public bool IsIdentifiedByMsms(HashSet<int> rawFileIndices)
        {
            AbstractEvidence[] eb = GetMsmsPlusSecpepEvidence(rawFileIndices);
            return eb.Length > 0;
        }

        /// <summary>
        /// Checked in order: no evidence in these files gives NotIdentified, any MS/MS or secpep
        /// evidence gives ByMsms, and anything else counts as ByMatching. The set must be non-null
        /// here because GetEvidence calls Contains on it directly.
        /// </summary>
        public IdentificationType GetIdentificationType(HashSet<int> rawFileIndices)
        {
            AbstractEvidence[] eb = GetEvidence(rawFileIndices);
            if (eb.Length == 0) return IdentificationType.NotIdentified;
            if (IsIdentifiedByMsms(rawFileIndices)) return IdentificationType.ByMsms;
            // otherwise there must be at least one ProtMapping evidence
            return IdentificationType.ByMatching;
        }

        /// <summary>
        /// Keeps the hit with the lowest PEP across all evidence; on equal PEP the first one found
        /// stays. Returns null when no evidence has a best hit.
        /// </summary>
        public MsmsHit GetBestPeptideHit()
        {
            double best = double.MaxValue;
            MsmsHit bestHit = null;
            foreach (AbstractEvidence e in Evidence)
            {
                MsmsHit hit = e.GetBestPepMsmsHit();
                if (hit != null && hit.Pep < best)
                {
                    best = hit.Pep;
                    bestHit = hit;
                }
            }
            return bestHit;
        }

        /// <summary>
        /// Field order must match the BinaryReader constructor exactly; the modified-peptide count
        /// is written before the pairs so the reader knows how many to read.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            FileUtils.WriteString(Sequence, writer);
            PeptideUtil.WriteMissedCleavages(missedCleavages, writer);
            FileUtils.Write(ProteinGroupIds, writer);
            FileUtils.Write(Mutated, writer);
            FileUtils.Write(MutationNames, writer);
            writer.Write(UniqueProtein);
            writer.Write(UniqueGroup);
            writer.Write(modifiedPeptides.Count);
            foreach (PeptideModificationCounts pmc in modifiedPeptides.Keys)
            {
                pmc.Write(writer);
                modifiedPeptides[pmc].Write(writer);
            }
            writer.Write(Id);
            writer.Write(Reverse);
            writer.Write(Contaminant);
        }

        /// <summary>
        /// Flattens the evidence of every modification-specific form into a fresh array, in
        /// dictionary enumeration order.
        /// </summary>
        public AbstractEvidence[] Evidence
        {
            get
            {
                List<AbstractEvidence> evidenceList = [];
                foreach (ModificationSpecificPeptide msp in ModifcationSpecificPeptides)
                {
                    foreach (AbstractEvidence e in msp.Evidence)
                    {
                        evidenceList.Add(e);
                    }
                }
                return [.. evidenceList];
            }
        }

        public int[] EvidenceIDs
        {
            get
            {
                AbstractEvidence[] eb = Evidence;
                int[] ids = new int[eb.Length];
                for (int i = 0; i < ids.Length; i++)
                    ids[i] = eb[i].Id;
                // Sorted ascending, unlike ModifiedPeptideIds, which keep dictionary order.
                Array.Sort(ids);
                return ids;
            }
        }

        public int[] LibraryIndices
        {
            get
            {
                HashSet<int> indLi = [];
                foreach (ILibraryDiaEvidence ldie in LibraryDiaEvidence)
                {
                    indLi.Add(ldie.LibraryIndex);
                }

                // Indices are deduplicated, so with several distinct libraries each occurs once.
                int[] ind = [.. indLi];
                Array.Sort(ind);

                return ind;
            }
        }

        /// <summary>
        /// Returns -1 without library DIA evidence and the only index when there is one library.
        /// Otherwise it counts occurrences over all evidence entries, not distinct libraries, so
        /// indices 0, 2, 2 give 2.
        /// </summary>
        public int MajorityLibraryIndex
        {
            get
            {
                int[] ind = LibraryIndices;
                if (ind.Length == 0) return -1;
                if (ind.Length == 1) return ind[0];
                return LibraryDiaEvidence.Select(e => e.LibraryIndex).ToArray().MostFrequentValue();
            }
        }

        /// <summary>
        /// A null collection means every raw file is accepted.
        /// </summary>
        private AbstractEvidence[] GetMsmsPlusSecpepEvidence(ICollection<int> fileIndices)
        {
            List<AbstractEvidence> eb = [];
            foreach (ModificationSpecificPeptide p in ModifcationSpecificPeptides)
            {
                foreach (IMsmsEvidence ie in p.MsmsEvidence)
                {
                    // The cast is needed to read RawFileIndex; it throws for an IMsmsEvidence that
                    // is not an AbstractEvidence.
                    AbstractEvidence ae = (AbstractEvidence)ie;
                    if (fileIndices == null || fileIndices.Contains(ae.RawFileIndex)) eb.Add(ae);
                }
                foreach (MultipletSecpepEvidence ae in p.MultipletSecpepEvidence)
                {
                    if (fileIndices == null || fileIndices.Contains(ae.RawFileIndex)) eb.Add(ae);
                }
            }
            return eb.ToArray();
        }

        internal ILibraryDiaEvidence[] LibraryDiaEvidence
        {
            get
            {
                List<ILibraryDiaEvidence> ldie = [];
                foreach (AbstractEvidence e in Evidence)
                {
                    if (e is ILibraryDiaEvidence diaEvidence)
                    {
                        ldie.Add(diaEvidence);
                    }
                }
                return [.. ldie];
            }
        }

        /// <summary>
        /// Returns evidence from the given raw files only; the collection is used without a null
        /// check.
        /// </summary>
        private AbstractEvidence[] GetEvidence(ICollection<int> fileIndices)
        {
            List<AbstractEvidence> matching = [];
            foreach (AbstractEvidence e in Evidence)
            {
                if (fileIndices.Contains(e.RawFileIndex)) matching.Add(e);
            }

            return [.. matching];
        }

        /// <summary>
        /// Builds a new array on each access, so callers that loop should take it once.
        /// </summary>
        public ModificationSpecificPeptide[] ModifcationSpecificPeptides => [.. modifiedPeptides.Values];

        /// <summary>
        /// -1 stands for an enzyme set not given to the constructor.
        /// </summary>
        public int GetMissedCleavages(EquatableArray<string> enzymes)
        {
            if (missedCleavages.TryGetValue(enzymes, out int value)) return value;
            return -1;
        }

        public int Id { get; set; }

        public bool Reverse { get; set; }

        public bool Contaminant { get; set; }

        public int[] ModifiedPeptideIds
        {
            get
            {
                ModificationSpecificPeptide[] modPeps = ModifcationSpecificPeptides;
                int[] ids = new int[modPeps.Length];
                for (int i = 0; i < modPeps.Length; i++)
                    ids[i] = modPeps[i].Id;
                return ids;
            }
        }

        /// <summary>
        /// Hit ids from every evidence of every form are concatenated and sorted; duplicates are
        /// kept.
        /// </summary>
        public int[] MsmsIDs
        {
            get
            {
                List<int> l = [];
                foreach (AbstractEvidence ae in ModifcationSpecificPeptides.SelectMany(w => w.Evidence))
                {
                    l.AddRange(ae.MsmsHitIds);
                }
                l.Sort();
                int[] ids = [.. l];
                return ids;
            }
        }

        public int[] Charges
        {
            get
            {
                List<int> l = [];
                foreach (ModificationSpecificPeptide p in ModifcationSpecificPeptides)
                {
                    l.AddRange(p.Charges);
                }
                int[] ids = l.UniqueValues();
                return ids;
            }
        }

        /// <summary>
        /// Deuterium fractions come from the unmodified form only; both outputs are NaN when there
        /// is none.
        /// </summary>
        public void GetDeuteriumFraction(out double dfMass, out double dfRatio)
        {
            ModificationSpecificPeptide p = GetUnmodifiedPeptide();
            if (p == null)
            {
                dfMass = double.NaN;
                dfRatio = double.NaN;
                return;
            }
            p.GetDeuteriumFraction(out dfMass, out dfRatio);
        }

        /// <summary>
        /// "No" when no protein carries a mutation, "Yes" when all do, "Mixed" otherwise; an empty
        /// Mutated array gives "No" because the zero check runs first.
        /// </summary>
        public string MutationString
        {
            get
            {
                int m = MutationCount;
                if (m == 0) return "No";
                return m == Mutated.Length ? "Yes" : "Mixed";
            }
        }

        public int MutationCount
        {
            get
            {
                int mutationCount = 0;
                foreach (byte b in Mutated)
                {
                    // Any nonzero state counts as mutated.
                    if (b > 0) mutationCount++;
                }
                return mutationCount;
            }
        }

        /// <summary>
        /// True for an empty Mutated array, since 0 equals 0.
        /// </summary>
        public bool IsAlwaysMutated => MutationCount == Mutated.Length;

        /// <summary>
        /// Ids with a mapping are replaced by their mapped value in their original order; ids
        /// without one are dropped, so the array can shrink.
        /// </summary>
        public void ApplyProteinGroupIdMapping(Dictionary<int, int> order)
        {
            List<int> l = [];
            foreach (int pgId in ProteinGroupIds)
            {
                if (order.ContainsKey(pgId))
                    l.Add(order[pgId]);
            }
            ProteinGroupIds = [.. l];
        }

        /// <summary>
        /// Lowest PEP over all forms; with no forms the MaxValue start is never lowered and 1.0 is
        /// returned.
        /// </summary>
        public double GetPep()
        {
            double p = double.MaxValue;
            foreach (ModificationSpecificPeptide msp in ModifcationSpecificPeptides)
            {
                double pMsp = msp.GetPep();
                if (pMsp < p) p = pMsp;
            }
            if (p == double.MaxValue) return 1.0;
            return p;
        }

        /// <summary>
        /// Highest best score over all forms, or NaN when there are none. A NaN score from a form
        /// never replaces p, since comparisons with NaN are false.
        /// </summary>
        public double GetScore()
        {
            double p = double.MinValue;
            foreach (ModificationSpecificPeptide msp in ModifcationSpecificPeptides)
            {
                double pMsp = msp.GetBestScore();
                if (pMsp > p) p = pMsp;
            }
            if (p == double.MinValue) return double.NaN;
            return p;
        }

        internal bool OccursInFiles(HashSet<int> rawFileIndices)
        {
            foreach (AbstractEvidence ae in Evidence)
            {
                // Stops at the first evidence from one of the given files.
                if (rawFileIndices.Contains(ae.RawFileIndex)) return true;
            }
            return false;
        }

        /// <summary>
        /// Each form and its key are disposed before the dictionary is cleared and dropped; the
        /// null check lets a second call pass without touching it.
        /// </summary>
        public void Dispose()
        {
            Sequence = null;
            ProteinGroupIds = null;
            Mutated = null;
            if (modifiedPeptides != null)
            {
                foreach (PeptideModificationCounts pmc in modifiedPeptides.Keys)
                {
                    modifiedPeptides[pmc].Dispose();
                    pmc.Dispose();
                }
                modifiedPeptides.Clear();
                modifiedPeptides = null;
            }
        }

        /// <summary>
        /// Test whether any peptide has any of the specified modifications
        /// </summary>
        public bool HasAnyModification(HashSet<ushort> mods)
        {
            // Returns at the first modification type found in the set, across all forms.
            foreach (PeptideModificationCounts pmc in modifiedPeptides.Keys)
            {
                foreach (ushort aMt in pmc.ModificationTypes)
                {
                    if (mods.Contains(aMt)) return true;
                }
            }
            return false;
        }
        #endregion
    }
}
