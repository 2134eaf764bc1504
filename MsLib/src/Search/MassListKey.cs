/*
 * Defines dictionary keys that identify a mass list. A key is built from a peptide index, the
 * peptide's encoded variable modifications, its terminal modifications, its fixed-mass residues,
 * its charge and its fragmentation flags. Equality first requires the same concrete type and then
 * compares the shared fields. The CID subclass also compares its neutral-loss and second-loss
 * flags, and the ETD subclass also compares its series type. Each subclass computes its hash
 * lazily and caches it in the shared hash field. Dispose clears that cache and releases the
 * arrays.
 */
using BaseLibS.Mol;
using BaseLibS.Num;
using System;
using System.Collections.Generic;
using System.Linq;
using MsLib.Fragment;

namespace MsLib.Search
{
    public abstract class MassListKey : IDisposable
    {
        protected readonly long peptideIndex;
        /// <summary>
        /// Holds the modification codes followed by their residue positions, as built by
        /// EncodeMods. It is null when the peptide has no variable modification.
        /// </summary>
        protected ushort[] encodedMods;
        protected readonly ushort nTermModification;
        protected readonly ushort cTermModification;
        protected readonly bool higherCharges;
        protected char[] fixedMassesAas;
        protected readonly short charge;
        /// <summary>
        /// A value of 0 means the hash has not been computed yet. Any key whose real hash is 0
        /// recomputes it on every call.
        /// </summary>
        protected int hash;

        protected MassListKey(long peptideIndex, ushort[] encodedMods, ushort nTermModification, ushort cTermModification,
            bool higherCharges, char[] fixedMassesAas, int charge, bool hasRanks)
        {
            this.peptideIndex = peptideIndex;
            this.encodedMods = encodedMods;
            this.nTermModification = nTermModification;
            this.cTermModification = cTermModification;
            this.higherCharges = higherCharges;
            this.fixedMassesAas = fixedMassesAas;
            // The charge changes a list only through its ranks or its doubly charged fragments.
            // Without both it is stored as 0, so keys that differ only in charge become the same key.
            this.charge = hasRanks || higherCharges ? (short)charge : (short)0;
        }        

        public void Dispose()
        {
            // Resetting the cache means that a later GetHashCode call recomputes the hash without
            // the arrays that were just nulled.
            hash = 0;
            fixedMassesAas = null;
            encodedMods = null;
        }

        internal virtual bool Equals(MassListKeyCid other)
        {
            return FieldsEqual(other);
        }

        private bool FieldsEqual(MassListKey other)
        {
            // Two null modification arrays count as equal, while null against non-null does not.
            // This keeps unmodified peptides comparable.
            return other.peptideIndex == peptideIndex
                && (other.encodedMods == null && encodedMods == null ||
                    other.encodedMods != null && encodedMods != null && other.encodedMods.SequenceEqual(encodedMods))
                && other.higherCharges == higherCharges
                && other.fixedMassesAas.EqualArrays(fixedMassesAas)
                && other.nTermModification == nTermModification
                && other.cTermModification == cTermModification
                && other.charge == charge;
        }

        /// <summary>
        /// Unmodified sites carry ushort.MaxValue and are skipped. All codes come first, then all
        /// positions. For example, Modifications [Max, 5, Max, 7] gives codes [5, 7] and positions
        /// [1, 3], so the result is [5, 7, 1, 3].
        /// </summary>
        protected static ushort[] EncodeMods(PeptideModificationState varMods)
        {
            List<ushort> positions = new List<ushort>();
            List<ushort> mods = new List<ushort>();
            for (int i = 0; i < varMods.Modifications.Length; i++)
            {
                if (varMods.Modifications[i] == ushort.MaxValue) continue;
                positions.Add((ushort)i);
                mods.Add(varMods.Modifications[i]);
            }
            ushort[] res = ArrayUtils.Concat(mods, positions);
            // Mapping an empty result to null gives every unmodified peptide the same
            // representation.
            if (res.Length == 0) return null;

            return res;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            // The type check above guarantees both objects have the same runtime type. A CID key
            // therefore goes through the virtual overload, which adds its loss flags, and any
            // other type is compared on the shared fields only.
            return obj is MassListKeyCid ? Equals((MassListKeyCid)obj) : FieldsEqual((MassListKey)obj);
        }
    }

    internal class MassListKeyCid : MassListKey
    {
        private readonly bool neutralLoss;
        private readonly bool secondLoss;

        internal MassListKeyCid(long peptideIndex, PeptideModificationState varMods, bool higherCharges,
            bool neutralLoss, bool secondLoss, char[] fixedMassesAas, int charge, bool hasRanks) 
            : base(peptideIndex, EncodeMods(varMods), varMods.NTermModification, varMods.CTermModification,
                 higherCharges, fixedMassesAas, charge, hasRanks)
        {
            this.neutralLoss = neutralLoss;
            this.secondLoss = secondLoss;
        }

        internal override bool Equals(MassListKeyCid other)
        {
            // The base call reaches FieldsEqual, so the two loss flags are checked only after all
            // the shared fields match.
            return base.Equals(other) && other.neutralLoss == neutralLoss && other.secondLoss == secondLoss;
        }

        public override int GetHashCode()
        {
            // The hash folds every field that Equals compares into the result, multiplying by 397
            // and XORing at each step. The order of the steps is part of the hash value.
            if (hash == 0)
            {
                int result = peptideIndex.GetHashCode();
                if (encodedMods != null)
                {
                    foreach (ushort m in encodedMods)
                    {
                        result = (result * 397) ^ m.GetHashCode();
                    }
                }
                result = (result * 397) ^ higherCharges.GetHashCode();
                result = (result * 397) ^ nTermModification.GetHashCode();
                result = (result * 397) ^ cTermModification.GetHashCode();
                result = (result * 397) ^ charge.GetHashCode();
                result = (result * 397) ^ neutralLoss.GetHashCode();
                result = (result * 397) ^ secondLoss.GetHashCode();
                if (fixedMassesAas != null)
                {
                    foreach (char aa in fixedMassesAas)
                    {
                        result = (result * 397) ^ aa.GetHashCode();
                    }
                }
                hash = result;
            }
            return hash;
        }
    }

    internal class MassListKeyEtd : MassListKey
    {
        private readonly EtdSeriesType type;

        internal MassListKeyEtd(long peptideIndex, PeptideModificationState varMods,
            bool higherCharges, char[] fixedMassesAas, int charge, bool hasRanks, EtdSeriesType type) 
            : base(peptideIndex, EncodeMods(varMods), varMods.NTermModification, varMods.CTermModification,
                higherCharges, fixedMassesAas, charge, hasRanks)
        {
            this.type = type;
        }

        /// <summary>
        /// The cast cannot fail once base.Equals returns true, because that call has already
        /// required the same runtime type.
        /// </summary>
        public override bool Equals(object obj)
        {
            // ETD keys also have to agree on the series type the list was built for.
            return base.Equals(obj) && ((MassListKeyEtd)obj).type == type;
        }

        public override int GetHashCode()
        {
            if (hash == 0)
            {
                int result = peptideIndex.GetHashCode();
                if (encodedMods != null)
                {
                    foreach (ushort m in encodedMods)
                    {
                        result = (result * 397) ^ m.GetHashCode();
                    }
                }
                result = (result * 397) ^ higherCharges.GetHashCode();
                result = (result * 397) ^ nTermModification.GetHashCode();
                result = (result * 397) ^ cTermModification.GetHashCode();
                result = (result * 397) ^ charge.GetHashCode();
                // The series type takes the place that the two loss flags hold in the CID hash.
                result = (result * 397) ^ type.GetHashCode();
                if (fixedMassesAas != null)
                {
                    foreach (char aa in fixedMassesAas)
                    {
                        result = (result * 397) ^ aa.GetHashCode();
                    }
                }
                hash = result;
            }
            return hash;
        }
    }
}
