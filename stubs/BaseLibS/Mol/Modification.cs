// Stand-in for BaseLibS.Mol.Modification: a modification table entry with composition, mass, sites and position.
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Mol {
	public class Modification : StorableItem {
		public ushort Index { get; set; }
		private string composition;
		/// <summary>Setting the composition also sets DeltaMass.</summary>
		public string Composition {
			get => composition;
			set {
				composition = value;
				DeltaMass = new Molecule(value).MonoIsotopicMass;
			}
		}
		[System.Xml.Serialization.XmlIgnore]
		public double DeltaMass { get; internal set; }
		/// <summary>The short name shown in a sequence, by default the name's first two letters in lower case.</summary>
		public string Abbreviation {
			get => abbreviation ?? new string((Name ?? "").Take(2).ToArray()).ToLowerInvariant();
			set => abbreviation = value;
		}
		private string abbreviation;
		public ModificationPosition Position { get; set; }
		public ModificationType ModificationType { get; set; }
		public NewTerminusType NewTerminusType { get; set; }
		public ModificationSite[] Sites { get; set; } = new ModificationSite[0];
		/// <summary>The configuration file the modification is kept in.</summary>
		public string Filename { get; set; }

		/// <summary>An empty modification, filled through its properties (as when read from a configuration file).</summary>
		public Modification() { }

		/// <param name="sites">Residue letters; "-" for any residue (terminal modifications).</param>
		/// <param name="neutralLoss">Composition lost on fragmentation from the residues named in lossSites.</param>
		/// <param name="diagnosticIon">Composition of the ion, less a proton, that the modification gives off on fragmentation (an isobaric label's reporter).</param>
		public Modification(string name, string composition, string sites, ModificationPosition position,
			ModificationType type = ModificationType.Standard, NewTerminusType newTerminus = NewTerminusType.None,
			string neutralLoss = null, string lossSites = "", string diagnosticIon = null) {
			Name = name;
			Composition = composition;
			DeltaMass = new Molecule(composition).MonoIsotopicMass;
			Sites = sites.Select(c => new ModificationSite(c, lossSites.IndexOf(c) >= 0 ? new[] { neutralLoss } : null,
				diagnosticIon == null ? null : new[] { diagnosticIon })).ToArray();
			Position = position;
			ModificationType = type;
			NewTerminusType = newTerminus;
		}

		public int AaCount => Sites.Length;
		public char GetAaAt(int i) => Sites[i].Aa;
		public ModificationSite GetSite(char aa) => Sites.FirstOrDefault(s => s.Aa == aa);
		public bool HasAa(char aa) => GetSite(aa) != null;
		public bool IsInternal => Position <= ModificationPosition.NotTerm;
		public bool IsNterminal => Position == ModificationPosition.AnyNterm || Position == ModificationPosition.ProteinNterm;
		public bool IsCterminal => Position == ModificationPosition.AnyCterm || Position == ModificationPosition.ProteinCterm;
		/// <summary>Terminal modifications are applied in a step of their own after the internal ones, one for each terminus.</summary>
		public bool IsNterminalStep => IsNterminal;
		public bool IsCterminalStep => IsCterminal;
		public bool IsProteinTerminal => Position == ModificationPosition.ProteinNterm || Position == ModificationPosition.ProteinCterm;
		/// <summary>Stable-isotope labels change only the isotopes, not the chemistry of the residue.</summary>
		public bool IsIsotopicMod => ModificationType == ModificationType.Label || ModificationType == ModificationType.NeuCodeLabel;
		public string GetFormula() => new Molecule(Composition).GetEmpiricalFormula();

		/// <summary>Only standard modifications are searched as ordinary variable modifications.</summary>
		public static bool IsStandardVarMod(ModificationType type) => type == ModificationType.Standard;

		public static Modification[] FromStrings(string[] names) => Tables.FromStrings(names);
		public static Modification[] FromStrings(IEnumerable<string> names) => Tables.FromStrings(names.ToArray());
		/// <summary>The modifications keyed by their table index; a repeated modification is kept once.</summary>
		public static Dictionary<ushort, Modification> ToDictionary(Modification[] mods) => mods.GroupBy(m => m.Index).ToDictionary(g => g.Key, g => g.First());
		public static string[] ToStrings(Modification[] mods) => mods.Select(m => m.Name).ToArray();
	}
}
