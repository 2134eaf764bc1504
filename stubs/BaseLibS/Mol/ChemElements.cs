// Stand-in for BaseLibS.Mol.ChemElements: the element table, C and H first; heavy isotopes carry an 'x' (Cx = 13C, Nx = 15N, Hx = 2H, Ox = 18O).
using System.Collections.Generic;

namespace BaseLibS.Mol {
	public static class ChemElements {
		public static readonly ChemElement[] Elements = {
			new ChemElement("C", 12.0), new ChemElement("Cx", 13.0033548378), new ChemElement("H", 1.00782503207),
			new ChemElement("Hx", 2.0141017778), new ChemElement("N", 14.0030740048), new ChemElement("Nx", 15.0001088982),
			new ChemElement("O", 15.99491461956), new ChemElement("Ox", 17.999161), new ChemElement("P", 30.97376163),
			new ChemElement("S", 31.972071), new ChemElement("Na", 22.9897692809), new ChemElement("K", 38.96370668),
			new ChemElement("Cl", 34.96885268), new ChemElement("Se", 79.9165213), new ChemElement("F", 18.99840322),
			new ChemElement("Br", 78.9183371), new ChemElement("I", 126.904473), new ChemElement("Fe", 55.9349375),
			new ChemElement("Cu", 62.9295975), new ChemElement("Zn", 63.9291422), new ChemElement("Ca", 39.96259098),
			new ChemElement("Mg", 23.9850417)
		};
		/// <summary>Monoisotopic mass of a composition such as "H(2) O"; 0 for an empty one.</summary>
		public static double GetMassFromComposition(string composition) => new Molecule(composition).MonoIsotopicMass;

		/// <summary>The elements by symbol.</summary>
		public static readonly Dictionary<string, ChemElement> ElementDictionary = CreateDictionary();
		private static Dictionary<string, ChemElement> CreateDictionary() {
			var d = new Dictionary<string, ChemElement>();
			foreach (ChemElement e in Elements) d[e.Symbol] = e;
			return d;
		}

		private static Dictionary<string, int> index;
		/// <summary>Position of an element symbol in <see cref="Elements"/>; throws for unknown symbols.</summary>
		public static int IndexOf(string symbol) {
			if (index == null) {
				var d = new Dictionary<string, int>();
				for (int i = 0; i < Elements.Length; i++) d[Elements[i].Symbol] = i;
				index = d;
			}
			if (!index.TryGetValue(symbol, out int k)) throw new System.ArgumentException("Unknown element: " + symbol);
			return k;
		}
	}
}
