// Stand-in for BaseLibS.Mol.Tables: the built-in tables of modifications, enzymes and cross-linkers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Mol {
	public static partial class Tables {
		/// <summary>
		/// This stub builds a fixed modification list in code, whereas BaseLibS reads its
		/// modification table from the modifications.xml configuration file, so modifications
		/// defined there are missing here and indices come from the order of this list.
		/// </summary>
		public static readonly Modification[] ModificationList = new[] {
			new Modification("Carbamidomethyl (C)", "H(3) C(2) N O", "C", ModificationPosition.Anywhere),
			new Modification("Oxidation (M)", "O", "M", ModificationPosition.Anywhere),
			new Modification("Acetyl (Protein N-term)", "H(2) C(2) O", "-", ModificationPosition.ProteinNterm),
			new Modification("Acetyl (K)", "H(2) C(2) O", "K", ModificationPosition.NotCterm),
			new Modification("Phospho (STY)", "H O(3) P", "STY", ModificationPosition.Anywhere, neutralLoss: "H(3) O(4) P", lossSites: "ST"),
			new Modification("Deamidation (NQ)", "H(-1) N(-1) O", "NQ", ModificationPosition.Anywhere),
			new Modification("Deamidation (N)", "H(-1) N(-1) O", "N", ModificationPosition.Anywhere),
			new Modification("Gln->pyro-Glu", "H(-3) N(-1)", "Q", ModificationPosition.AnyNterm),
			new Modification("Glu->pyro-Glu", "H(-2) O(-1)", "E", ModificationPosition.AnyNterm),
			new Modification("Amidated (Protein C-term)", "H N O(-1)", "-", ModificationPosition.ProteinCterm),
			new Modification("Methyl (KR)", "H(2) C", "KR", ModificationPosition.Anywhere),
			new Modification("Dimethyl (K)", "H(4) C(2)", "K", ModificationPosition.Anywhere),
			new Modification("GlyGly (K)", "H(6) C(4) N(2) O(2)", "K", ModificationPosition.NotCterm),
			new Modification("Arg6", "C(-6) Cx(6)", "R", ModificationPosition.Anywhere, ModificationType.Label),
			new Modification("Arg10", "C(-6) Cx(6) N(-4) Nx(4)", "R", ModificationPosition.Anywhere, ModificationType.Label),
			new Modification("Lys4", "H(-4) Hx(4)", "K", ModificationPosition.Anywhere, ModificationType.Label),
			new Modification("Lys8", "C(-6) Cx(6) N(-2) Nx(2)", "K", ModificationPosition.Anywhere, ModificationType.Label),
		}.Concat(Tmt6plex()).Concat(NeucodeLysines()).ToArray();

		/// <summary>TMT 6-plex, channels 126 to 131: one tag mass on K and on the peptide N-terminus, each channel with its reporter.</summary>
		private static IEnumerable<Modification> Tmt6plex() => new[] {
			"C(8) H(15) N", "C(8) H(15) Nx", "C(6) Cx(2) H(15) N", "C(6) Cx(2) H(15) Nx", "C(4) Cx(4) H(15) N", "C(4) Cx(4) H(15) Nx"
		}.SelectMany((reporter, i) => new[] {
			new Modification("TMT6plex-Lys" + (126 + i), "H(20) C(8) Cx(4) N Nx O(2)", "K", ModificationPosition.Anywhere, ModificationType.IsobaricLabel, diagnosticIon: reporter),
			new Modification("TMT6plex-Nter" + (126 + i), "H(20) C(8) Cx(4) N Nx O(2)", "-", ModificationPosition.AnyNterm, ModificationType.IsobaricLabel, diagnosticIon: reporter)
		});
		/// <summary>NeuCode lysines, named K and the counts of heavy C, H, N and O: "K6020" is 13C(6) 15N(2), +8.0142; "K3410" is +8.0322.</summary>
		private static IEnumerable<Modification> NeucodeLysines() => new[] {
			"K2020", "K0400", "K6020", "K3410", "K0800", "K5210", "K4400", "K6420", "K1920", "K3900"
		}.Select(name => new Modification(name, string.Join(" ", name.Substring(1).Select((c, i) => (e: "CHNO"[i], n: c - '0')).Where(x => x.n > 0)
			.Select(x => x.e + "(-" + x.n + ") " + x.e + "x(" + x.n + ")")), "K", ModificationPosition.Anywhere, ModificationType.NeuCodeLabel));
		public static readonly Dictionary<string, Modification> Modifications = new Dictionary<string, Modification>();
		static Tables() {
			for (int i = 0; i < ModificationList.Length; i++) {
				ModificationList[i].Index = (ushort)i;
				Modifications.Add(ModificationList[i].Name, ModificationList[i]);
			}
		}

		/// <summary>
		/// The enzymes are also fixed in code in this stub, whereas BaseLibS reads them from the
		/// enzymes.xml configuration file, so any enzyme not listed here throws on lookup.
		/// </summary>
		public static readonly Dictionary<string, Enzyme> Enzymes = new[] {
			new Enzyme("Trypsin", "KR", notBefore: "P"), new Enzyme("Trypsin/P", "KR"),
			new Enzyme("LysC", "K", notBefore: "P"), new Enzyme("LysC/P", "K"), new Enzyme("ArgC", "R", notBefore: "P"),
			new Enzyme("GluC", "E", notBefore: "P"), new Enzyme("AspN", "", "D"), new Enzyme("LysN", "", "K"),
			new Enzyme("Chymotrypsin", "FLWY", notBefore: "P"), new Enzyme("Chymotrypsin+", "FLMWY", notBefore: "P")
		}.ToDictionary(e => e.Name);

		public static readonly Dictionary<string, CrossLinker> CrossLinkers = new[] {
			new CrossLinker("DSS", "C(8) H(10) O(2)", "C(8) H(12) O(3)", "K", "K", true, true),
			new CrossLinker("BS3", "C(8) H(10) O(2)", "C(8) H(12) O(3)", "K", "K", true, true),
			new CrossLinker("DSSO", "C(6) H(6) O(3) S", "C(6) H(8) O(4) S", "K", "K", true, true, "C(3) H(4) O(2) S", "C(3) H(2) O")
		}.ToDictionary(x => x.Name);

		/// <summary>Looks up modifications by name; an unknown name throws.</summary>
		public static Modification[] FromStrings(string[] names) => names.Select(Lookup).ToArray();

		/// <summary>A table entry, or the NeuCode label constructed as "Mass:&lt;aa&gt;:&lt;delta mass&gt;:&lt;group index&gt;" (GroupParams.GetLabels),
		/// which stays out of the table and is indexed as GroupParams.GetSpecialMods keys it.</summary>
		internal static Modification Lookup(string name) {
			if (!name.StartsWith("Mass:")) return Modifications[name];
			string[] w = name.Split(':');
			return new Modification(name, "", w[1], ModificationPosition.Anywhere, ModificationType.NeuCodeLabel) {
				Index = (ushort)(ushort.MaxValue - 1 - int.Parse(w[3])), DeltaMass = double.Parse(w[2])
			};
		}

		/// <summary>All modifications named in the lists, each once.</summary>
		public static Modification[] FromStrings(string[][] names) => FromStrings(names.SelectMany(n => n).Distinct().ToArray());

		public static Modification[] ToModifications(string[] names) => FromStrings(names);
		/// <summary>The internal and the terminal label of each isobaric channel, where given.</summary>
		public static Modification[] ToModifications(IsobaricLabelInfo[] labels) =>
			FromStrings(labels.SelectMany(l => new[] { l.internalLabel, l.terminalLabel }).Where(n => !string.IsNullOrEmpty(n)).ToArray());
		public static ushort[] FromStringsToInds(this string[] names) => FromStrings(names).Select(m => m.Index).ToArray();
		public static ushort[] ToModificationIds(this string[] names) => FromStringsToInds(names);
		public static ushort[] ToModificationIds(this Modification[] mods) => mods.Select(m => m.Index).ToArray();
		public static Modification[] FromIndices(ushort[] indices) => indices.Select(i => ModificationList[i]).ToArray();
		public static string[] ToModificationStrings(ushort[] indices) => indices.Select(i => ModificationList[i].Name).ToArray();

		private static string[] Names(Func<Modification, bool> which) => ModificationList.Where(which).Select(m => m.Name).ToArray();
		public static string[] GetLabelModifications() => Names(m => m.ModificationType == ModificationType.Label);
		public static string[] GetNeucodeModifications() => Names(m => m.ModificationType == ModificationType.NeuCodeLabel);
		public static string[] GetCleavedCrosslinkModifications() => Names(m => m.ModificationType == ModificationType.CleavedCrosslink);
		public static string[] GetNonlabelModifications() => Names(m => m.ModificationType != ModificationType.Label &&
			m.ModificationType != ModificationType.NeuCodeLabel && m.ModificationType != ModificationType.IsobaricLabel);
		public static string[] GetEnzymes() => Enzymes.Keys.ToArray();
		public static string[] GetCrossLinkers() => CrossLinkers.Keys.ToArray();

		/// <summary>Looks up enzymes by name; an unknown name throws.</summary>
		public static Enzyme[] ToEnzymes(this string[] names) => names.Select(n => Enzymes[n]).ToArray();

		public static string[] GetIdentifierParseRules(FastaFileInfo[] fastaFiles) =>
			fastaFiles.Select(f => f.identifierParseRule).ToArray();
	}
}
