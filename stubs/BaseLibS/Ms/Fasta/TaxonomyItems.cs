// Stand-in for BaseLibS.Ms.Fasta.TaxonomyItems: the taxonomy tree, read from conf/taxonomy.txt beside the program (id, parent id, rank, name per line) when present.
using System;
using System.Collections.Generic;
using System.IO;
using BaseLibS.Mol;

namespace BaseLibS.Ms.Fasta {
	public class TaxonomyItems {
		private static TaxonomyItems instance;
		public readonly Dictionary<int, TaxonomyItem> taxId2Item = new Dictionary<int, TaxonomyItem>();

		public static TaxonomyItems GetTaxonomyItems() {
			if (instance != null) return instance;
			var items = new TaxonomyItems();
			string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "conf", "taxonomy.txt");
			if (File.Exists(file)) {
				foreach (string line in File.ReadLines(file)) {
					string[] w = line.Split('\t');
					if (w.Length < 4 || !int.TryParse(w[0], out int id)) continue;
					Enum.TryParse(w[2], true, out TaxonomyRank rank);
					items.taxId2Item[id] = new TaxonomyItem(id, int.Parse(w[1]), Enum.IsDefined(typeof(TaxonomyRank), rank) && w[2].Length > 0 ? rank : (TaxonomyRank?)null, w[3]);
				}
			}
			return instance = items;
		}
	}

	public class TaxonomyItem {
		public int Id { get; }
		public int ParentId { get; }
		public TaxonomyRank? Rank { get; }
		private readonly string name;
		public TaxonomyItem(int id, int parentId, TaxonomyRank? rank, string name) {
			Id = id;
			ParentId = parentId;
			Rank = rank;
			this.name = name;
		}
		public string GetScientificName() => name;

		/// <summary>This item or the nearest ancestor of the given rank; null if there is none.</summary>
		public TaxonomyItem GetParentOfRank(TaxonomyItems items, TaxonomyRank rank) {
			for (TaxonomyItem t = this; t != null; t = t.ParentId != t.Id && items.taxId2Item.TryGetValue(t.ParentId, out var p) ? p : null) {
				if (t.Rank == rank) return t;
			}
			return null;
		}
	}
}
