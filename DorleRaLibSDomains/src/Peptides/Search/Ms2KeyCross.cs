/*
 * Equality key for MS2 data built from the mass analyzer, fragmentation type, signal type and a
 * byte class derived from the crosslink identification type. Both Equals overloads compare these
 * four values, and the hash built from them is computed once and cached.
 */
using BaseLibS.Ms;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Search
{
    public class Ms2KeyCross
    {
        private readonly MassAnalyzerEnum massAnalyzer;
        private readonly FragmentationTypeEnum fragmentationType;
        private readonly SignalType signalType;
        /// <summary>
        /// Zero means "not yet computed", so a combination that hashes to 0 is recomputed on each
        /// call.
        /// </summary>
        private int hash;

        public byte IdentificationClass { get; }

        public Ms2KeyCross(MassAnalyzerEnum massAnalyzer, FragmentationTypeEnum fragmentationType, SignalType signalType, CrosslinkIdentificationType crosslinkIdentificationType)
        {
            this.massAnalyzer = massAnalyzer;
            this.fragmentationType = fragmentationType;
            this.signalType = signalType;
            IdentificationClass = EnumUtils.GetCrosslinkIdentificationType(crosslinkIdentificationType);
        }
        public Ms2KeyCross(MassAnalyzerEnum massAnalyzer, FragmentationTypeEnum fragmentationType, SignalType signalType, CrosslinkIdentificationType crosslinkIdentificationType, bool doesSeparateFdr)
        {
            this.massAnalyzer = massAnalyzer;
            this.fragmentationType = fragmentationType;
            this.signalType = signalType;
            // The flag chooses which of the two EnumUtils mappings produces the class byte.
            IdentificationClass = doesSeparateFdr ? EnumUtils.GetDiffCrosslinkIdentificationType(crosslinkIdentificationType) : EnumUtils.GetCrosslinkIdentificationType(crosslinkIdentificationType);
        }


        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // The exact type must match, so an instance of a derived type never equals this one.
            return obj.GetType() == typeof(Ms2KeyCross) && Equals((Ms2KeyCross)obj);
        }

        public bool Equals(Ms2KeyCross other)
        {
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // IdentificationClass is the mapped byte, so two identification types that map to the
            // same byte compare equal.
            return Equals(other.massAnalyzer, massAnalyzer) &&
                   Equals(other.fragmentationType, fragmentationType) &&
                   Equals(other.signalType, signalType) && Equals(other.IdentificationClass, IdentificationClass);
        }

        public override int GetHashCode()
        {
            if (hash == 0)
            {
                hash = massAnalyzer.GetHashCode();
                // Each step multiplies by 397 and XORs in the next field, so the field order
                // affects the hash; overflow wraps in C#'s default unchecked context.
                hash = (hash * 397) ^ fragmentationType.GetHashCode();
                hash = (hash * 397) ^ signalType.GetHashCode();
                hash = (hash * 397) ^ IdentificationClass.GetHashCode();
            }
            return hash;
        }
    }
}
