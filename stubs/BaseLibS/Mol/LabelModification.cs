// Stand-in for BaseLibS.Mol.LabelModification: the residue a label modification sits on.
namespace BaseLibS.Mol {
	public static class LabelModification {
		/// <summary>The standard amino acid of the label's first site; null for an unknown label or a terminal one.</summary>
		public static AminoAcid GetAminoAcidFromLabel(string label) =>
			Tables.Modifications.TryGetValue(label, out Modification m) && m.AaCount > 0 ? AminoAcids.FromLetter(m.GetAaAt(0)) : null;
	}
}
