// Stand-in for BaseLibS.Mol.ModificationSite: a residue a modification can sit on ('-' means any residue at a terminus), with the neutral losses and diagnostic ions it shows on fragmentation.
using System.Linq;

namespace BaseLibS.Mol {
	public class ModificationSite {
		public char Aa { get; }
		public string Site => Aa.ToString();
		public SpecialMass[] neutralloss_collection { get; }
		public SpecialMass[] diagnostic_collection { get; }
		public ModificationSite(char aa, string[] neutralLosses = null, string[] diagnosticIons = null) {
			Aa = aa;
			neutralloss_collection = (neutralLosses ?? new string[0]).Select(f => new SpecialMass(f)).ToArray();
			diagnostic_collection = (diagnosticIons ?? new string[0]).Select(f => new SpecialMass(f)).ToArray();
		}
		public bool HasDiagnosticPeak => diagnostic_collection.Length > 0;
	}

	/// <summary>A neutral loss or diagnostic ion, given by its composition.</summary>
	public class SpecialMass {
		public string Composition { get; }
		public double Mass { get; }
		public SpecialMass(string composition) {
			Composition = composition;
			Mass = new Molecule(composition).MonoIsotopicMass;
		}
	}
}
