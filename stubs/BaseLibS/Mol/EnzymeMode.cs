// Stand-in for BaseLibS.Mol.EnzymeMode: how strictly peptide ends must follow the enzyme rules.
namespace BaseLibS.Mol {
	public enum EnzymeMode { Specific, SemispecificFreeNterminus, SemispecificFreeCterminus, Semispecific, Unspecific, None }
}
