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
				int depth = 0, j = i;
				for (; j < s.Length; j++) {
					if (s[j] == '(') depth++;
					else if (s[j] == ')' && --depth == 0) break;
				}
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
