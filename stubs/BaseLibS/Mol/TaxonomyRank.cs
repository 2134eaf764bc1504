// Stand-in for BaseLibS.Mol.TaxonomyRank: the main ranks of the taxonomic tree, from the root down.
namespace BaseLibS.Mol {
	public enum TaxonomyRank { Superkingdom, Kingdom, Phylum, Class, Order, Family, Genus, Species }
}
