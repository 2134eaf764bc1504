// Stand-in for BaseLibS.Mol.PeptideModificationState: the modification (table index) on each residue and on both termini of a peptide.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BaseLibS.Mol {
	public class PeptideModificationState {
		public const ushort unmodifiedIndex = ushort.MaxValue;
		public ushort[] Modifications { get; }
		public ushort NTermModification { get; set; } = unmodifiedIndex;
		public ushort CTermModification { get; set; } = unmodifiedIndex;

		public PeptideModificationState(int length) {
			Modifications = Enumerable.Repeat(unmodifiedIndex, length).ToArray();
		}

		private PeptideModificationState(ushort[] mods, ushort nterm, ushort cterm) {
			Modifications = mods;
			NTermModification = nterm;
			CTermModification = cterm;
		}

		public int Length => Modifications.Length;
		public ushort GetModificationAt(int i) => Modifications[i];
		public void SetModificationAt(int i, ushort mod) => Modifications[i] = mod;
		public PeptideModificationState Clone() => new PeptideModificationState((ushort[])Modifications.Clone(), NTermModification, CTermModification);

		/// <summary>Modified positions, termini included.</summary>
		public int Count => GetAllModifications().Length;

		/// <summary>Modification indices of the N-terminus, the residues and the C-terminus, unmodified ones left out.</summary>
		public ushort[] GetAllModifications() =>
			new[] { NTermModification }.Concat(Modifications).Concat(new[] { CTermModification }).Where(m => m != unmodifiedIndex).ToArray();

		public ushort[] GetAllInternalModifications() => Modifications.Where(m => m != unmodifiedIndex).ToArray();

		public double GetDeltaMass() => GetAllModifications().Sum(m => Tables.ModificationList[m].DeltaMass);

		public double CalcMass() => GetDeltaMass();

		/// <summary>Number of residues carrying one of the given modifications.</summary>
		public int GetCount(ICollection<ushort> modifications) => Modifications.Count(modifications.Contains);

		/// <summary>The residue modifications in reverse order; the terminal ones stay.</summary>
		public PeptideModificationState Revert() =>
			new PeptideModificationState(Modifications.Reverse().ToArray(), NTermModification, CTermModification);

		/// <summary>A copy without stable-isotope and isobaric labels.</summary>
		public PeptideModificationState RemoveLabelModifications() {
			ushort Keep(ushort m) => IsLabel(m) ? unmodifiedIndex : m;
			return new PeptideModificationState(Modifications.Select(Keep).ToArray(), Keep(NTermModification), Keep(CTermModification));
		}

		/// <summary>An index past the table is a special label of the search (a NeuCode label, GroupParams.GetSpecialMods).</summary>
		private static bool IsLabel(ushort m) => m != unmodifiedIndex && (m >= Tables.ModificationList.Length || Tables.ModificationList[m].IsIsotopicMod ||
			Tables.ModificationList[m].ModificationType == ModificationType.IsobaricLabel);

		/// <summary>
		/// A state holding only labels: those of this state, and fixed label modifications on the matching residues
		/// of sequence that this state leaves unmodified.
		/// </summary>
		public PeptideModificationState GetLabelModifications(ushort[] fixedMods, string sequence) {
			ushort Label(ushort m) => IsLabel(m) ? m : unmodifiedIndex;
			var result = new PeptideModificationState(Modifications.Select(Label).ToArray(), Label(NTermModification), Label(CTermModification));
			foreach (ushort f in fixedMods.Where(IsLabel)) {
				Modification mod = Tables.ModificationList[f];
				for (int i = 0; i < sequence.Length && i < Length; i++) {
					if (mod.IsInternal && mod.HasAa(sequence[i]) && Modifications[i] == unmodifiedIndex) result.Modifications[i] = f;
				}
			}
			return result;
		}

		/// <summary>Indices joined by commas: N-terminus, each residue, C-terminus; unmodified places are empty.</summary>
		public override string ToString() => string.Join(",", new[] { NTermModification }.Concat(Modifications).Concat(new[] { CTermModification })
			.Select(m => m == unmodifiedIndex ? "" : m.ToString()));

		/// <summary>Reads what <see cref="ToString"/> wrote.</summary>
		public static PeptideModificationState Parse(string s) {
			ushort[] v = s.Split(',').Select(x => x.Length == 0 ? unmodifiedIndex : ushort.Parse(x)).ToArray();
			return new PeptideModificationState(v.Skip(1).Take(v.Length - 2).ToArray(), v[0], v[v.Length - 1]);
		}

		/// <summary>The modifications that change the chemistry of the peptide, labels left out.</summary>
		public PeptideModificationState GetTrueModifications() => RemoveLabelModifications();

		/// <summary>Splits "_(mod)PEPM(mod)K_" into the N-terminal part "_(mod)", the residues "PEPM(mod)K" and the C-terminal "_".</summary>
		public static void SplitTermini(string modifiedSequence, out string nterm, out string cterm, out string main) {
			int start = modifiedSequence.StartsWith("_") ? 1 : 0;
			if (start < modifiedSequence.Length && modifiedSequence[start] == '(') start = ClosingParenthesis(modifiedSequence, start) + 1;
			int end = modifiedSequence.EndsWith("_") ? modifiedSequence.Length - 1 : modifiedSequence.Length;
			nterm = modifiedSequence.Substring(0, start);
			cterm = modifiedSequence.Substring(end);
			main = modifiedSequence.Substring(start, Math.Max(0, end - start));
		}

		/// <summary>One part per residue, each with the modification in parentheses that follows it.</summary>
		public static string[] SplitMainSequence(string main) {
			var parts = new List<string>();
			for (int i = 0; i < main.Length; i++) {
				int end = i + 1 < main.Length && main[i + 1] == '(' ? ClosingParenthesis(main, i + 1) : i;
				parts.Add(main.Substring(i, end - i + 1));
				i = end;
			}
			return parts.ToArray();
		}

		private static int ClosingParenthesis(string s, int open) {
			int depth = 0;
			for (int j = open; j < s.Length; j++) {
				if (s[j] == '(') depth++;
				else if (s[j] == ')' && --depth == 0) return j;
			}
			return s.Length - 1;
		}

		public PeptideModificationCounts ProjectToCounts() => new PeptideModificationCounts(GetAllModifications());

		public void Write(BinaryWriter writer) {
			writer.Write(Modifications.Length);
			writer.Write(NTermModification);
			writer.Write(CTermModification);
			foreach (ushort m in Modifications) writer.Write(m);
		}

		public static PeptideModificationState Read(BinaryReader reader) {
			int n = reader.ReadInt32();
			ushort nterm = reader.ReadUInt16(), cterm = reader.ReadUInt16();
			var mods = new ushort[n];
			for (int i = 0; i < n; i++) mods[i] = reader.ReadUInt16();
			return new PeptideModificationState(mods, nterm, cterm);
		}

		/// <summary>
		/// Parses a modified sequence such as "_(Acetyl (Protein N-term))PEPM(Oxidation (M))K_" into the plain sequence
		/// and its modifications. A modification may be given by its full name or by the first two letters of it in
		/// lower case ("(ac)", "(ox)"); one before the first residue is N-terminal, one after the last residue is
		/// C-terminal if it is a C-terminal modification.
		/// </summary>
		public static (string, PeptideModificationState) FromString(string modifiedSequence) {
			var seq = new List<char>();
			var mods = new List<(int pos, string name)>();
			string s = modifiedSequence.Trim('_');
			for (int i = 0; i < s.Length; i++) {
				if (s[i] != '(') {
					seq.Add(s[i]);
					continue;
				}
				int j = ClosingParenthesis(s, i);
				mods.Add((seq.Count - 1, s.Substring(i + 1, j - i - 1)));
				i = j;
			}
			var result = new PeptideModificationState(seq.Count);
			foreach (var (pos, name) in mods) {
				bool nterm = pos < 0, last = pos == seq.Count - 1;
				Modification mod = Lookup(name, m => nterm ? m.IsNterminal : m.IsInternal && m.GetSite(seq[pos]) != null || last && m.IsCterminal);
				if (nterm) result.NTermModification = mod.Index;
				else if (last && mod.IsCterminal) result.CTermModification = mod.Index;
				else result.Modifications[pos] = mod.Index;
			}
			return (new string(seq.ToArray()), result);
		}

		private static Modification Lookup(string name, Func<Modification, bool> fits) {
			if (Tables.Modifications.TryGetValue(name, out Modification m)) return m;
			var candidates = Tables.ModificationList.Where(x => x.Name.Length >= 2 && x.Name.Substring(0, 2).ToLowerInvariant() == name).ToArray();
			return candidates.FirstOrDefault(fits) ?? candidates.FirstOrDefault() ?? throw new ArgumentException("Unknown modification: " + name);
		}

		public override bool Equals(object obj) => obj is PeptideModificationState o && o.NTermModification == NTermModification &&
			o.CTermModification == CTermModification && o.Modifications.SequenceEqual(Modifications);

		/// <summary>Depends on the content only, so equal states hash alike in every process.</summary>
		public override int GetHashCode() {
			int h = NTermModification * 31 + CTermModification;
			foreach (ushort m in Modifications) h = h * 31 + m;
			return h;
		}
	}
}
