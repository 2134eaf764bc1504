/*
 * Immutable key of three enum values. Two keys are equal when all three values match, and the hash
 * mixes the same three values, so keys built from the same analyzer, fragmentation and signal type
 * fall into one group of a dictionary or set.
 */
using System;
using BaseLibS.Ms;

namespace DorleRaLibS.Domains.Peptides.Search
{
    /// <summary>
    /// Groups spectra for per-group PEP models by mass analyzer, fragmentation and signal type.
    /// </summary>
    public class Ms2Key : IEquatable<Ms2Key>
    {
        private readonly MassAnalyzerEnum massAnalyzer;
        private readonly FragmentationTypeEnum fragmentationType;
        private readonly SignalType signalType;

        public Ms2Key(MassAnalyzerEnum massAnalyzer, FragmentationTypeEnum fragmentationType, SignalType signalType)
        {
            this.massAnalyzer = massAnalyzer;
            this.fragmentationType = fragmentationType;
            this.signalType = signalType;
        }

        public override bool Equals(object obj)
        {
            // The as cast yields null for null or for any object that is not an Ms2Key, and
            // Equals(Ms2Key) then returns false.
            return Equals(obj as Ms2Key);
        }

        public bool Equals(Ms2Key other)
        {
            return other != null && other.massAnalyzer == massAnalyzer && other.fragmentationType == fragmentationType &&
                   other.signalType == signalType;
        }

        public override int GetHashCode()
        {
            // Each step multiplies by 397 and XORs in the next value, so the order of the fields
            // counts. The fields are readonly, so the hash cannot change while the key sits in a
            // dictionary.
            int hash = massAnalyzer.GetHashCode();
            hash = (hash * 397) ^ fragmentationType.GetHashCode();
            return (hash * 397) ^ signalType.GetHashCode();
        }
    }
}
