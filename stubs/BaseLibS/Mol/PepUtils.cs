// Stand-in for BaseLibS.Mol.PepUtils: protein grouping by shared peptides, and label-dependent modifications.
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Ms.Data.Protein;

namespace BaseLibS.Mol {
	public static class PepUtils {
		/// <summary>
		/// For each label modification, the table modifications that stand for the label and a variable modification
		/// together on the same residue (delta mass equal to the sum). The flag tells whether any exist.
		/// </summary>
		public static (Modification2[][][], bool) CreateDependentMods(Modification2[][] labelMods, Modification[] varMods) {
			bool any = false;
			var result = labelMods.Select(state => state.Select(label => {
				var deps = Tables.ModificationList.Where(m => varMods.Any(v =>
					Enumerable.Range(0, label.AaCount).Any(i => v.HasAa(label.GetAaAt(i)) && m.HasAa(label.GetAaAt(i))) &&
					Math.Abs(m.DeltaMass - label.DeltaMass - v.DeltaMass) < 1e-6)).Select(m => new Modification2(m)).ToArray();
				any |= deps.Length > 0;
				return deps;
			}).ToArray()).ToArray();
			return (result, any);
		}

		/// <summary>
		/// Joins proteins with identical peptide sets into one group. Groups come with more peptides first, then by
		/// name; peptides are sorted, and the flag of each peptide is taken from the first protein of the group.
		/// </summary>
		public static void CreateProteinAndPeptideLists(Dictionary<string, Dictionary<string, byte>> protein2Peptides,
			out string[][] proteins, out string[][] peptides, out byte[][] flags, bool splitByTaxonomy = false,
			TaxonomyRank rank = TaxonomyRank.Species, ProteinSet proteinSet = null) {
			var groups = protein2Peptides.OrderBy(kv => kv.Key, StringComparer.Ordinal)
				.GroupBy(kv => string.Join(";", kv.Value.Keys.OrderBy(p => p, StringComparer.Ordinal)))
				.Select(g => g.ToArray()).OrderByDescending(g => g[0].Value.Count).ThenBy(g => g[0].Key, StringComparer.Ordinal).ToArray();
			proteins = groups.Select(g => g.Select(kv => kv.Key).ToArray()).ToArray();
			string[][] pep = groups.Select(g => g[0].Value.Keys.OrderBy(p => p, StringComparer.Ordinal).ToArray()).ToArray();
			flags = groups.Select((g, i) => pep[i].Select(p => g[0].Value[p]).ToArray()).ToArray();
			peptides = pep;
		}

		/// <summary>
		/// A group whose peptides all belong to a larger group is merged into the first such group, its proteins
		/// appended after that group's proteins.
		/// </summary>
		public static void ClusterProteins(ref string[][] proteins, ref string[][] peptides, ref byte[][] flags,
			bool splitByTaxonomy = false, TaxonomyRank rank = TaxonomyRank.Species, ProteinSet proteinSet = null) {
			string[][] pep = peptides, prot = proteins;
			byte[][] fl = flags;
			int[] order = Enumerable.Range(0, prot.Length).OrderByDescending(i => pep[i].Length).ThenBy(i => i).ToArray();
			var kept = new List<int>();
			var members = new Dictionary<int, List<string>>();
			var sets = pep.Select(p => new HashSet<string>(p)).ToArray();
			foreach (int i in order) {
				int host = kept.FindIndex(k => pep[k].Length > pep[i].Length && sets[i].IsSubsetOf(sets[k]));
				if (host >= 0) {
					members[kept[host]].AddRange(prot[i]);
				} else {
					kept.Add(i);
					members[i] = new List<string>(prot[i]);
				}
			}
			proteins = kept.Select(k => members[k].ToArray()).ToArray();
			peptides = kept.Select(k => pep[k]).ToArray();
			flags = kept.Select(k => fl[k]).ToArray();
		}
	}
}
