// Stand-in for the outside library's UniProt sequence feature (type, begin/end position as text, description).
using System;

namespace BaseLibS.Parse.Uniprot {
    /// <summary>Kind of a UniProt feature, e.g. "domain" or "modified residue"; compared by name.</summary>
    public class FeatureType : IComparable<FeatureType>, IComparable, IEquatable<FeatureType> {
        public string Name { get; }
        public FeatureType(string name) {
            Name = name ?? "";
        }
        public int CompareTo(FeatureType other) => string.CompareOrdinal(Name, other?.Name);
        public int CompareTo(object obj) => CompareTo(obj as FeatureType);
        public bool Equals(FeatureType other) => other != null && other.Name == Name;
        public override bool Equals(object obj) => Equals(obj as FeatureType);
        public override int GetHashCode() => Name.GetHashCode();
        public override string ToString() => Name;
        /// <summary>The kind's name as UniProt writes it.</summary>
        public string UniprotName => Name;
        /// <summary>The kind with this UniProt name.</summary>
        public static FeatureType GetFeatureType(string uniprotName) => new FeatureType(uniprotName);
    }

    public class UniprotFeature {
        public FeatureType Type { get; set; }
        /// <summary>1-based first position, as written in the UniProt entry.</summary>
        public string FeatureBegin { get; set; }
        /// <summary>1-based last position, as written in the UniProt entry.</summary>
        public string FeatureEnd { get; set; }
        public string FeatureDescription { get; set; }
        public UniprotFeature(FeatureType type, string begin, string end, string description) {
            Type = type;
            FeatureBegin = begin;
            FeatureEnd = end;
            FeatureDescription = description;
        }
    }
}
