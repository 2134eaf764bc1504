// Stand-in for BaseLibS.Mol.ChemElement: a chemical element (or heavy isotope) with its monoisotopic mass, its
// usual valence and the count up to which composition searches try it by default.
using System.Collections.Generic;

namespace BaseLibS.Mol {
	public class ChemElement {
		private static readonly Dictionary<string, int> valences = new Dictionary<string, int> {
			{ "H", 1 }, { "C", 4 }, { "N", 3 }, { "O", 2 }, { "P", 3 }, { "S", 2 }, { "Na", 1 }, { "K", 1 }, { "Cl", 1 }, { "Se", 2 },
			{ "F", 1 }, { "Br", 1 }, { "I", 1 }, { "Fe", 2 }, { "Cu", 2 }, { "Zn", 2 }, { "Ca", 2 }, { "Mg", 2 }
		};
		private static readonly Dictionary<string, int> maxNumDefaults = new Dictionary<string, int> {
			{ "C", 100 }, { "H", 200 }, { "N", 20 }, { "O", 30 }
		};

		public string Symbol { get; }
		public double MonoIsotopicMass { get; }
		public ChemElement(string symbol, double monoIsotopicMass) {
			Symbol = symbol;
			MonoIsotopicMass = monoIsotopicMass;
		}

		/// <summary>The element's usual valence; a heavy isotope has that of its element.</summary>
		public int Valence => valences.TryGetValue(Symbol.TrimEnd('x'), out int v) ? v : 2;
		public bool OddValence => Valence % 2 == 1;
		public int MaxNumDefault => maxNumDefaults.TryGetValue(Symbol.TrimEnd('x'), out int n) ? n : 5;
	}
}
