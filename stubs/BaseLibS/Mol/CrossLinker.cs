// Stand-in for BaseLibS.Mol.CrossLinker: a cross-linking reagent with its masses and the residues it links.
namespace BaseLibS.Mol {
	public class CrossLinker : StorableItem {
		/// <summary>Mass added when both ends are linked.</summary>
		public double LinkedMass { get; }
		/// <summary>Mass added when one end reacted and the other was hydrolyzed.</summary>
		public double HydrolyzedMass { get; }
		public string Specificity1 { get; }
		public string Specificity2 { get; }
		public bool DoesCrosslinkProteinNterm1 { get; }
		public bool DoesCrosslinkProteinNterm2 { get; }
		public bool DoesCrosslinkProteinCterm1 => false;
		public bool DoesCrosslinkProteinCterm2 => false;
		/// <summary>MS-cleavable linkers split in the gas phase into a long and a short remnant; both are 0 otherwise.</summary>
		public double CrossFragmentLongMass { get; }
		public double CrossFragmentShortMass { get; }
		public bool IsMsCleavableCrosslinker => CrossFragmentLongMass != 0;

		public CrossLinker(string name, string linked, string hydrolyzed, string spec1, string spec2, bool protNterm1, bool protNterm2,
			string longFragment = null, string shortFragment = null) {
			Name = name;
			LinkedMass = new Molecule(linked).MonoIsotopicMass;
			HydrolyzedMass = new Molecule(hydrolyzed).MonoIsotopicMass;
			Specificity1 = spec1;
			Specificity2 = spec2;
			DoesCrosslinkProteinNterm1 = protNterm1;
			DoesCrosslinkProteinNterm2 = protNterm2;
			if (longFragment != null) CrossFragmentLongMass = new Molecule(longFragment).MonoIsotopicMass;
			if (shortFragment != null) CrossFragmentShortMass = new Molecule(shortFragment).MonoIsotopicMass;
		}
	}
}
