// Stand-in for BaseLibS.Ms.Search.VariationMode.
namespace BaseLibS.Ms.Search {
	public enum VariationMode { none, codons, FASTA }
}
