// Stand-in for BaseLibS.Mol.ModificationPosition: where in a peptide or protein a modification may sit.
namespace BaseLibS.Mol {
	public enum ModificationPosition { Anywhere, NotNterm, NotCterm, NotTerm, AnyNterm, AnyCterm, ProteinNterm, ProteinCterm,
		/// <summary>The spellings the configuration editor uses.</summary>
		NotNTerm = NotNterm, NotCTerm = NotCterm, NTerm = AnyNterm, CTerm = AnyCterm, ProteinNTerm = ProteinNterm, ProteinCTerm = ProteinCterm }
}
