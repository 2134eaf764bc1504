// Stand-in for BaseLibS.Mol.LabelModification: a label modification with its mass, on a residue or a terminus.
namespace BaseLibS.Mol {
	public abstract class LabelModification {
		public string Name { get; }
		public double DeltaMass { get; }
		protected LabelModification(string name, string formula) {
			Name = name;
			DeltaMass = new Molecule(formula).MonoIsotopicMass;
		}

		/// <summary>The standard amino acid of the label's first site ("Mass:K:8.1:0" for a constructed NeuCode label);
		/// null for an unknown label or a terminal one.</summary>
		public static AminoAcid GetAminoAcidFromLabel(string label) =>
			label.StartsWith("Mass:") && label.Length > 5 ? AminoAcids.FromLetter(label[5]) :
			Tables.Modifications.TryGetValue(label, out Modification m) && m.AaCount > 0 ? AminoAcids.FromLetter(m.GetAaAt(0)) : null;
	}

	/// <summary>A label on one amino acid.</summary>
	public class AminoAcidLabel : LabelModification {
		public char Aa { get; }
		public AminoAcidLabel(string name, string formula, char aa) : base(name, formula) {
			Aa = aa;
		}
	}

	/// <summary>A label on the peptide's N- or C-terminus.</summary>
	public class TerminalLabel : LabelModification {
		public bool Nterm { get; }
		public TerminalLabel(string name, string formula, bool nterm) : base(name, formula) {
			Nterm = nterm;
		}
	}
}
