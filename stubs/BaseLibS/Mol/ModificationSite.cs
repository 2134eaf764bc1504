// Stand-in for BaseLibS.Mol.ModificationSite: a residue a modification can sit on ('-' means any residue at a terminus), with the neutral losses and diagnostic ions it shows on fragmentation.
using System.Linq;

namespace BaseLibS.Mol {
	public class ModificationSite {
		public char Aa { get; set; }
		public string Site => Aa.ToString();
		public NeutralLoss[] neutralloss_collection { get; set; } = new NeutralLoss[0];
		public DiagnosticPeak[] diagnostic_collection { get; set; } = new DiagnosticPeak[0];
		/// <summary>An empty site, filled through its properties (as when read from a configuration file).</summary>
		public ModificationSite() { }
		public ModificationSite(char aa, string[] neutralLosses = null, string[] diagnosticIons = null) {
			Aa = aa;
			neutralloss_collection = (neutralLosses ?? new string[0]).Select(f => new NeutralLoss(f, f) { Composition = f }).ToArray();
			diagnostic_collection = (diagnosticIons ?? new string[0]).Select(f => new DiagnosticPeak(f, f, f, new Molecule(f).MonoIsotopicMass)).ToArray();
		}
		public bool HasNeutralLoss => neutralloss_collection != null && neutralloss_collection.Length > 0;
		public bool HasDiagnosticPeak => diagnostic_collection != null && diagnostic_collection.Length > 0;
	}

	/// <summary>A neutral loss or diagnostic ion, given by its composition; the mass follows the composition.</summary>
	public class SpecialMass {
		private string composition;
		public string Composition {
			get => composition;
			set {
				composition = value;
				Mass = new Molecule(value).MonoIsotopicMass;
			}
		}
		[System.Xml.Serialization.XmlIgnore]
		public double Mass { get; protected set; }
		public string Name { get; set; }
		public string ShortName { get; set; }
		public SpecialMass() { }
		public SpecialMass(string composition) {
			Composition = composition;
		}
	}

	public class NeutralLoss : SpecialMass {
		public NeutralLoss() { }
		public NeutralLoss(string shortName, string name) {
			ShortName = shortName;
			Name = name;
		}
	}

	public class DiagnosticPeak : SpecialMass {
		public DiagnosticPeak() { }
		public DiagnosticPeak(string name, string shortName, string composition, double mass) : base(composition) {
			Name = name;
			ShortName = shortName;
			Mass = mass;
		}
	}
}
