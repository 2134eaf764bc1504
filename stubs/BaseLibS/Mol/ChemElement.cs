// Stand-in for BaseLibS.Mol.ChemElement: a chemical element (or heavy isotope) with its monoisotopic mass.
namespace BaseLibS.Mol {
	public class ChemElement {
		public string Symbol { get; }
		public double MonoIsotopicMass { get; }
		public ChemElement(string symbol, double monoIsotopicMass) {
			Symbol = symbol;
			MonoIsotopicMass = monoIsotopicMass;
		}
	}
}
