// Stand-in for BaseLibS.Mol.TaxonomyRank: the main ranks of the taxonomic tree, from the root down.
using System;

namespace BaseLibS.Mol {
	public enum TaxonomyRank { Superkingdom, Kingdom, Phylum, Class, Order, Family, Genus, Species }

	public static class TaxonomyRanks {
		/// <summary>The names of the main ranks, in <see cref="TaxonomyRank"/> order.</summary>
		public static readonly string[] mainRankStrings = Enum.GetNames(typeof(TaxonomyRank));
		/// <summary>The rank of a name, any case; an unknown name throws.</summary>
		public static TaxonomyRank FromString(string s) => (TaxonomyRank)Enum.Parse(typeof(TaxonomyRank), s, true);
	}
}
