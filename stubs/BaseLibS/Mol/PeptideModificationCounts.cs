// Stand-in for BaseLibS.Mol.PeptideModificationCounts: how often each modification occurs on a peptide, positions left out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BaseLibS.Mol {
	public class PeptideModificationCounts : IDisposable {
		/// <summary>Distinct modification indices, ascending; parallel to the counts.</summary>
		public ushort[] ModificationTypes { get; private set; }
		private int[] counts;

		public PeptideModificationCounts(IEnumerable<ushort> modifications) {
			var g = modifications.GroupBy(m => m).OrderBy(x => x.Key).ToArray();
			ModificationTypes = g.Select(x => x.Key).ToArray();
			counts = g.Select(x => x.Count()).ToArray();
		}

		public PeptideModificationCounts() : this(new ushort[0]) { }

		public PeptideModificationCounts(BinaryReader reader) {
			int n = reader.ReadInt32();
			ModificationTypes = new ushort[n];
			counts = new int[n];
			for (int i = 0; i < n; i++) {
				ModificationTypes[i] = reader.ReadUInt16();
				counts[i] = reader.ReadInt32();
			}
		}

		public void Write(BinaryWriter writer) {
			writer.Write(ModificationTypes.Length);
			for (int i = 0; i < ModificationTypes.Length; i++) {
				writer.Write(ModificationTypes[i]);
				writer.Write(counts[i]);
			}
		}

		private IEnumerable<ushort> Expand() => ModificationTypes.SelectMany((m, i) => Enumerable.Repeat(m, counts[i]));

		public int GetModificationCount(ushort modification) {
			int i = Array.BinarySearch(ModificationTypes, modification);
			return i < 0 ? 0 : counts[i];
		}

		/// <summary>A new object holding the counts of both.</summary>
		public PeptideModificationCounts Add(PeptideModificationCounts other) => new PeptideModificationCounts(Expand().Concat(other.Expand()));

		public bool IsEmpty => ModificationTypes.Length == 0;
		public double DeltaMass => ModificationTypes.Select((m, i) => counts[i] * Tables.ModificationList[m].DeltaMass).Sum();

		/// <summary>Such as "Acetyl (Protein N-term);2 Oxidation (M)"; empty for no modification.</summary>
		public string ToStringSemicolon() =>
			string.Join(";", ModificationTypes.Select((m, i) => (counts[i] > 1 ? counts[i] + " " : "") + Tables.ModificationList[m].Name));

		/// <summary>As the result tables show it: "Unmodified", or such as "Acetyl (Protein N-term),2 Oxidation (M)".</summary>
		public override string ToString() => IsEmpty ? "Unmodified" :
			string.Join(",", ModificationTypes.Select((m, i) => (counts[i] > 1 ? counts[i] + " " : "") + Tables.ModificationList[m].Name));

		public override bool Equals(object obj) => obj is PeptideModificationCounts o && o.ModificationTypes.SequenceEqual(ModificationTypes) &&
			o.counts.SequenceEqual(counts);

		public override int GetHashCode() {
			int h = 17;
			for (int i = 0; i < ModificationTypes.Length; i++) h = (h * 31 + ModificationTypes[i]) * 31 + counts[i];
			return h;
		}

		public void Dispose() {
			ModificationTypes = new ushort[0];
			counts = new int[0];
		}
	}
}
