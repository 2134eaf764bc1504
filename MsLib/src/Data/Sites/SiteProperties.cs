/*
 * Groups a sequence, charge and modification counts into a value whose equality and hash cover all
 * three fields, so it can serve as a dictionary or set key.
 */
using System;
using BaseLibS.Graph;
using BaseLibS.Mol;

namespace MsLib.Data.Sites
{
    public class SiteProperties
    {

        public string Sequence { get; }

        public PeptideModificationCounts Counts { get; }

        public int Charge { get; }


        public SiteProperties(string sequence, int charge, PeptideModificationCounts counts)
        {
            Sequence = sequence;
            Charge = charge;
            Counts = counts;
        }

        protected bool Equals(SiteProperties other)
        {
            // The static object.Equals treats two null Counts as equal and otherwise calls Counts'
            // own Equals.
            return string.Equals(Sequence, other.Sequence) && Charge == other.Charge && Equals(Counts, other.Counts);
        }
        
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = (Sequence != null ? Sequence.GetHashCode() : 0);
                // Uses multiply-by-397 then XOR, with unchecked letting overflow wrap. For a null
                // Sequence, Charge 2 and null Counts: 0, then (0*397)^2 = 2, then (2*397)^0 = 794.
                hashCode = (hashCode * 397) ^ Charge;
                hashCode = (hashCode * 397) ^ (Counts != null ? Counts.GetHashCode() : 0);
                return hashCode;
            }
        }
        
        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Requires the exact same runtime type, so an instance of a derived class never equals
            // a base instance.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            return Equals((SiteProperties) obj);
        }

    }
}
