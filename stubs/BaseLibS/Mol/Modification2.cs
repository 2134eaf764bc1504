// Stand-in for BaseLibS.Mol.Modification2: a modification looked up by name in the modification table.
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Mol {
	public class Modification2 {
		private readonly Modification mod;
		public Modification2(string name) : this(Tables.Lookup(name)) { }
		public Modification2(Modification mod) {
			this.mod = mod;
		}
		public string Name => mod.Name;
		public ushort Index => mod.Index;
		public double DeltaMass => mod.DeltaMass;
		public ModificationPosition Position => mod.Position;
		public ModificationType ModificationType => mod.ModificationType;
		public int AaCount => mod.AaCount;
		public char GetAaAt(int i) => mod.GetAaAt(i);
		public bool IsInternal => mod.IsInternal;
		public bool IsNterminal => mod.IsNterminal;
		public bool IsProteinTerminal => mod.IsProteinTerminal;
		public bool HasNeutralLoss => mod.Sites.Any(s => s.neutralloss_collection.Length > 0);
		public double CalcMonoisotopicMass() => mod.DeltaMass;
		/// <summary>
		/// Mass of the free peptide carrying the fixed modifications: internal ones on every residue they apply to,
		/// terminal ones once, protein-terminal ones only at a protein terminus.
		/// </summary>
		public static double CalcMonoisotopicMass(string sequence, Modification2[] fixedMods, bool isProteinNterm, bool isProteinCterm) {
			double m = AminoAcids.CalcMonoisotopicMass(sequence);
			foreach (Modification2 fm in fixedMods) {
				Modification mod = fm.mod;
				if (mod.IsInternal) m += sequence.Count(mod.HasAa) * mod.DeltaMass;
				else if (!mod.IsProteinTerminal || (mod.IsNterminal ? isProteinNterm : isProteinCterm)) m += mod.DeltaMass;
			}
			return m;
		}
		public static Modification2[] FromStrings(IEnumerable<string> names) => names.Select(n => new Modification2(n)).ToArray();
		public override string ToString() => Name;
	}
}
