// Stand-in for BaseLibS.Mol.CrossLinker: a cross-linking reagent with its compositions, their masses and the residues it links.
namespace BaseLibS.Mol {
	public class CrossLinker : StorableItem {
		private string linkedComposition, hydrolyzedComposition, longComposition, shortComposition;

		public ushort Index { get; set; }
		/// <summary>Composition added when both ends are linked; LinkedMass follows it.</summary>
		public string LinkedComposition {
			get => linkedComposition;
			set {
				linkedComposition = value;
				LinkedMass = Mass(value);
			}
		}
		/// <summary>Composition added when one end reacted and the other was hydrolyzed; HydrolyzedMass follows it.</summary>
		public string HydrolyzedComposition {
			get => hydrolyzedComposition;
			set {
				hydrolyzedComposition = value;
				HydrolyzedMass = Mass(value);
			}
		}
		/// <summary>Mass added when both ends are linked.</summary>
		[System.Xml.Serialization.XmlIgnore]
		public double LinkedMass { get; private set; }
		/// <summary>Mass added when one end reacted and the other was hydrolyzed.</summary>
		[System.Xml.Serialization.XmlIgnore]
		public double HydrolyzedMass { get; private set; }
		public string Specificity1 { get; set; }
		public string Specificity2 { get; set; }
		public ModificationPosition Position1 { get; set; }
		public ModificationPosition Position2 { get; set; }
		public bool DoesCrosslinkProteinNterm1 { get; set; }
		public bool DoesCrosslinkProteinNterm2 { get; set; }
		public bool DoesCrosslinkProteinCterm1 { get; set; }
		public bool DoesCrosslinkProteinCterm2 { get; set; }
		/// <summary>MS-cleavable linkers split in the gas phase into a long and a short remnant.</summary>
		public bool IsMsCleavableCrosslinker { get; set; }
		public string CrossFragmentLongComposition {
			get => longComposition;
			set {
				longComposition = value;
				CrossFragmentLongMass = Mass(value);
			}
		}
		public string CrossFragmentShortComposition {
			get => shortComposition;
			set {
				shortComposition = value;
				CrossFragmentShortMass = Mass(value);
			}
		}
		/// <summary>Masses of the remnants of an MS-cleavable linker; 0 without their compositions.</summary>
		[System.Xml.Serialization.XmlIgnore]
		public double CrossFragmentLongMass { get; private set; }
		[System.Xml.Serialization.XmlIgnore]
		public double CrossFragmentShortMass { get; private set; }

		/// <summary>An empty cross-linker, filled through its properties (as when read from a configuration file).</summary>
		public CrossLinker() { }

		public CrossLinker(string name, string linked, string hydrolyzed, string spec1, string spec2, bool protNterm1, bool protNterm2,
			string longFragment = null, string shortFragment = null) {
			Name = name;
			LinkedComposition = linked;
			HydrolyzedComposition = hydrolyzed;
			Specificity1 = spec1;
			Specificity2 = spec2;
			DoesCrosslinkProteinNterm1 = protNterm1;
			DoesCrosslinkProteinNterm2 = protNterm2;
			CrossFragmentLongComposition = longFragment;
			CrossFragmentShortComposition = shortFragment;
			IsMsCleavableCrosslinker = longFragment != null;
		}

		private static double Mass(string composition) => string.IsNullOrEmpty(composition) ? 0 : new Molecule(composition).MonoIsotopicMass;
	}
}
