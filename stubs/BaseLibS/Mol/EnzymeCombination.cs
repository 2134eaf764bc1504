// Stand-in for BaseLibS.Mol.EnzymeCombination: an enzyme mode with its enzymes, as used by one group of samples.
using System;
using System.Linq;

namespace BaseLibS.Mol {
	public class EnzymeCombination : IComparable<EnzymeCombination> {
		public EnzymeMode EnzymeMode { get; }
		public string[] Enzymes { get; }
		public EnzymeCombination(EnzymeMode enzymeMode, string[] enzymes) {
			EnzymeMode = enzymeMode;
			Enzymes = enzymes ?? new string[0];
		}
		public override bool Equals(object obj) => obj is EnzymeCombination o && o.EnzymeMode == EnzymeMode && o.Enzymes.SequenceEqual(Enzymes);
		public override int GetHashCode() => Enzymes.Aggregate((int)EnzymeMode, (h, e) => h * 31 + StringComparer.Ordinal.GetHashCode(e));
		/// <summary>By mode, then by the enzyme names in order.</summary>
		public int CompareTo(EnzymeCombination other) {
			int c = EnzymeMode.CompareTo(other.EnzymeMode);
			for (int i = 0; c == 0 && i < Math.Min(Enzymes.Length, other.Enzymes.Length); i++) c = string.CompareOrdinal(Enzymes[i], other.Enzymes[i]);
			return c != 0 ? c : Enzymes.Length.CompareTo(other.Enzymes.Length);
		}
		public override string ToString() => EnzymeMode + ":" + string.Join(",", Enzymes);
	}
}
