// Stand-in for BaseLibS.Mol.Modification: a modification table entry with composition, mass, sites and position.
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Mol {
	public class Modification : StorableItem {
		public ushort Index { get; internal set; }
		public string Composition { get; }
		public double DeltaMass { get; }
		public ModificationPosition Position { get; }
		public ModificationType ModificationType { get; }
		public NewTerminusType NewTerminusType { get; }
		public ModificationSite[] Sites { get; }

		/// <param name="sites">Residue letters; "-" for any residue (terminal modifications).</param>
		/// <param name="neutralLoss">Composition lost on fragmentation from the residues named in lossSites.</param>
		public Modification(string name, string composition, string sites, ModificationPosition position,
			ModificationType type = ModificationType.Standard, NewTerminusType newTerminus = NewTerminusType.None,
			string neutralLoss = null, string lossSites = "") {
			Name = name;
			Composition = composition;
			DeltaMass = new Molecule(composition).MonoIsotopicMass;
			Sites = sites.Select(c => new ModificationSite(c, lossSites.IndexOf(c) >= 0 ? new[] { neutralLoss } : null)).ToArray();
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
		/// <summary>The modifications keyed by their table index.</summary>
		public static Dictionary<ushort, Modification> ToDictionary(Modification[] mods) => mods.ToDictionary(m => m.Index);
		public static string[] ToStrings(Modification[] mods) => mods.Select(m => m.Name).ToArray();
	}
}
