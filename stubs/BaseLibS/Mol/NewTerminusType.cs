// Stand-in for BaseLibS.Mol.NewTerminusType: which peptide terminus a residue modification also modifies.
namespace BaseLibS.Mol {
	public enum NewTerminusType { None, Nterm, Cterm, NTerm = Nterm, CTerm = Cterm }
}
