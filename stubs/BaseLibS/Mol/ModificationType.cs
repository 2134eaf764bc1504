// Stand-in for BaseLibS.Mol.ModificationType: kind of a modification.
namespace BaseLibS.Mol {
	public enum ModificationType { Standard, Label, IsobaricLabel, NeuCodeLabel, Glycan, Substitution, CleavedCrosslink }
}
