// Stand-in for BaseLibS.Mol.AminoAcid: one amino acid residue with its one-letter code and residue mass.
namespace BaseLibS.Mol {
	public class AminoAcid {
		public char Letter { get; }
		public double MonoIsotopicMass { get; }
		internal AminoAcid(char letter, double monoIsotopicMass) {
			Letter = letter;
			MonoIsotopicMass = monoIsotopicMass;
		}
		public override string ToString() => Letter.ToString();
	}
}
