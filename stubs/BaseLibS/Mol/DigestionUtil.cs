// Stand-in for BaseLibS.Mol.DigestionUtil: where enzymes cut a sequence and which peptides that yields.
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Mol {
	public static class DigestionUtil {
		/// <summary>
		/// Positions i whose bond to i + 1 is cut. With independent enzymes one array per enzyme, otherwise one
		/// array for all enzymes together.
		/// </summary>
		public static int[][] CleavageIndices(string sequence, Enzyme[] enzymes, bool independentEnzymes) {
			Enzyme[][] sets = independentEnzymes ? enzymes.Select(e => new[] { e }).ToArray() : new[] { enzymes };
			return sets.Select(set => Enumerable.Range(0, Math.Max(0, sequence.Length - 1))
				.Where(i => set.Any(e => e.Cleaves(sequence[i], sequence[i + 1]))).ToArray()).ToArray();
		}

		/// <summary>
		/// Missed cleavages inside the peptide (fewest over the enzyme sets). pseudo tells whether a residue the enzymes
		/// cut after stays uncut inside the peptide, as K before P for trypsin.
		/// </summary>
		public static int GetNcleave(Enzyme[] enzymes, bool independentEnzymes, string sequence, out bool pseudo) {
			int n = CleavageIndices(sequence, enzymes, independentEnzymes).Min(c => c.Length);
			string special = string.Concat(enzymes.Select(e => e.GetSpecialAas()));
			int sites = sequence.Take(Math.Max(0, sequence.Length - 1)).Count(c => special.IndexOf(c) >= 0);
			pseudo = sites > n;
			return n;
		}

		/// <summary>True if every residue has a known mass.</summary>
		public static bool ValidPeptide(string sequence) => sequence.All(AminoAcids.AaMonoMasses.ContainsKey);

		/// <summary>Number of distinct fully cleaved peptides without missed cleavages whose length is in [minLen, maxLen].</summary>
		public static int CountPeptides(string sequence, Enzyme[] enzymes, bool independentEnzymes, int minLen, int maxLen) {
			var found = new HashSet<(int, int)>();
			Digest(sequence, EnzymeMode.Specific, minLen, maxLen, 0, enzymes, independentEnzymes, (s, e) => found.Add((s, e)));
			return found.Count;
		}

		/// <summary>
		/// Calls found(start, end) for each peptide sequence[start..end) that the enzyme mode allows, at most once per
		/// position pair. Peptides starting after an initiator methionine count as protein N-terminal, like those at 0.
		/// </summary>
		public static void Digest(string sequence, EnzymeMode mode, int minLen, int maxLen, int missedCleavages, Enzyme[] enzymes,
			bool independentEnzymes, Action<int, int> found) {
			int n = sequence.Length;
			var done = new HashSet<(int, int)>();
			void Emit(int s, int e) {
				if (e - s >= minLen && e - s <= maxLen && done.Add((s, e))) found(s, e);
			}
			if (mode == EnzymeMode.None) {
				Emit(0, n);
				return;
			}
			if (mode == EnzymeMode.Unspecific) {
				for (int s = 0; s < n; s++) for (int e = s + minLen; e <= Math.Min(n, s + maxLen); e++) Emit(s, e);
				return;
			}
			bool met = n > 1 && sequence[0] == 'M';
			foreach (int[] cuts in CleavageIndices(sequence, enzymes, independentEnzymes)) {
				// Peptide boundaries: protein start, after each cut, protein end.
				var bounds = new List<int> { 0 };
				bounds.AddRange(cuts.Select(i => i + 1));
				bounds.Add(n);
				for (int a = 0; a < bounds.Count - 1; a++) {
					for (int b = a + 1; b < bounds.Count && b <= a + missedCleavages + 1; b++) {
						int s = bounds[a], e = bounds[b];
						if (mode == EnzymeMode.Specific) {
							Emit(s, e);
							if (s == 0 && met) Emit(1, e);
							continue;
						}
						// Semispecific: one end at a boundary, the other anywhere inside the missed-cleavage window.
						if (mode == EnzymeMode.SemispecificFreeNterminus || mode == EnzymeMode.Semispecific) {
							for (int s1 = s; s1 < e; s1++) Emit(s1, e);
						}
						if (mode == EnzymeMode.SemispecificFreeCterminus || mode == EnzymeMode.Semispecific) {
							for (int e1 = s + 1; e1 <= e; e1++) Emit(s, e1);
							if (s == 0 && met) for (int e1 = 2; e1 <= e; e1++) Emit(1, e1);
						}
					}
				}
			}
		}
	}
}
