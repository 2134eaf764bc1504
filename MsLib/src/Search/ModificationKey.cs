/*
 * Builds a key that counts a peptide's standard variable modifications by modification code and
 * residue, across one peptide or two, and ignores where the modifications sit. The keys are sorted
 * and stored with a parallel array of counts, so two peptides carrying the same multiset of
 * modifications get equal keys and equal hashes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;

namespace MsLib.Search
{
    public class ModificationKey
    {
        private readonly Tuple<ushort, char>[] q1;
        private readonly int[] q2;
        private int hash;

        public ModificationKey(AndromedaPeptide pep)
        {
            // For example, an N-terminal modification 1 plus modification 3 on two M residues
            // gives (1,'-')→1 and (3,'M')→2.
            IDictionary<Tuple<ushort, char>, int> dict = CountNonlabels(pep);
            q1 = dict.Keys.ToArray();
            // Tuples compare by the code first and then by the residue. Sorting makes the key
            // independent of the order in which the dictionary enumerates.
            Array.Sort(q1);
            q2 = new int[q1.Length];
            for (int i = 0; i < q2.Length; i++)
            {
                // q2[i] is the count for q1[i]. Both arrays have the same length.
                q2[i] = dict[q1[i]];
            }
        }

        private static Dictionary<Tuple<ushort, char>, int> CountNonlabels(AndromedaPeptide pep)
        {
            PeptideModificationState mod = pep.Peptide1.Modifications;
            Dictionary<Tuple<ushort, char>, int> counts = new Dictionary<Tuple<ushort, char>, int>();
            // Terminal modifications are recorded with the residue '-', so an N-terminal and a
            // C-terminal occurrence of the same code are counted together.
            if (mod.NTermModification != ushort.MaxValue &&
                Modification.IsStandardVarMod(Tables.ModificationList[mod.NTermModification].ModificationType))
            {
                AddMod(counts, mod.NTermModification, '-');
            }
            if (mod.CTermModification != ushort.MaxValue &&
                Modification.IsStandardVarMod(Tables.ModificationList[mod.CTermModification].ModificationType))
            {
                AddMod(counts, mod.CTermModification, '-');
            }
            for (int i = 0; i < mod.Modifications.Length; i++)
            {
                ushort m = mod.Modifications[i];
                // A residue is skipped when it is unmodified or when its code is beyond the
                // modification table.
                if (m == ushort.MaxValue || m >= Tables.ModificationList.Length) continue;

                if (Modification.IsStandardVarMod(Tables.ModificationList[m].ModificationType))
                {
                    AddMod(counts, m, pep.Peptide1.Sequence[i]);
                }
            }
            // The second peptide, when it is present, adds to the same counts, so a modification
            // found on both peptides is counted twice.
            if (pep.Peptide2 != null)
            {
                PeptideModificationState mod2 = pep.Peptide2.Modifications;
                if (mod2.NTermModification != ushort.MaxValue &&
                    Modification.IsStandardVarMod(Tables.ModificationList[mod2.NTermModification].ModificationType))
                {
                    AddMod(counts, mod2.NTermModification, '-');
                }
                if (mod2.CTermModification != ushort.MaxValue &&
                    Modification.IsStandardVarMod(Tables.ModificationList[mod2.CTermModification].ModificationType))
                {
                    AddMod(counts, mod2.CTermModification, '-');
                }
                for (int i = 0; i < mod2.Modifications.Length; i++)
                {
                    ushort m = mod2.Modifications[i];
                    if (m == ushort.MaxValue || m >= Tables.ModificationList.Length) continue;

                    if (Modification.IsStandardVarMod(Tables.ModificationList[m].ModificationType))
                    {
                        AddMod(counts, m, pep.Peptide2.Sequence[i]);
                    }
                }
            }

            return counts;
        }

        private static void AddMod(IDictionary<Tuple<ushort, char>, int> counts, ushort mod, char aa)
        {
            var key = new Tuple<ushort, char>(mod, aa);
            if (!counts.ContainsKey(key))
            {
                counts.Add(key, 1);
            }
            else
            {
                counts[key]++;
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            return obj.GetType() == typeof(ModificationKey) && Equals((ModificationKey)obj);
        }

        public bool Equals(ModificationKey other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            // Both arrays must match element by element. Since they are sorted, this amounts to
            // equal multisets of modifications.
            return other.q1.EqualArrays(q1) && other.q2.EqualArrays(q2);
        }

        public override int GetHashCode()
        {
            // The hash is computed on the first call and cached. A computed value of 0 is
            // recomputed on each call.
            if (hash == 0)
            {
                hash = ((q1 != null ? q1.GetArrayHashCode() : 0) * 397) ^ (q2 != null ? q2.GetArrayHashCode() : 0);
            }
            return hash;
        }
    }
}
