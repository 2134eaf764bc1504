// Stand-in for BaseLibS.Mol.Molecule: an elemental composition with its monoisotopic mass, and common mass constants.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BaseLibS.Mol {
	public class Molecule {
		public const double massProton = 1.00727646688;
		public const decimal massProtonM = 1.00727646688M;
		public const double massH = 1.00782503207;
		public const double massO = 15.9949146221;
		public const double massWater = 18.0105646837;
		public const double massAmmonia = 17.0265491015;
		public const double c13C12Diff = 1.0033548378;
		public const double sulphurShift = 1.9957959;
		private static readonly Regex token = new Regex(@"([A-Z][a-z]?x?)\s*(?:\((-?\d+)\)|(-?\d+))?");

		/// <summary>Element indices into <see cref="ChemElements.Elements"/>, ascending; parallel to <see cref="AtomCount"/>.</summary>
		public int[] AtomType { get; private set; }
		public int[] AtomCount { get; private set; }

		/// <summary>Parses formulas such as "C2H3NO", "H(3) C(2) N O" or "C(-6) Cx(6)"; counts of the same element add up.</summary>
		public Molecule(string formula) {
			var counts = new SortedDictionary<int, int>();
			foreach (Match m in token.Matches(formula ?? "")) {
				string n = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
				Add(counts, ChemElements.IndexOf(m.Groups[1].Value), n.Length == 0 ? 1 : int.Parse(n));
			}
			Set(counts);
		}

		internal Molecule(SortedDictionary<int, int> counts) {
			Set(counts);
		}

		private void Set(SortedDictionary<int, int> counts) {
			var nonzero = counts.Where(kv => kv.Value != 0).ToArray();
			AtomType = nonzero.Select(kv => kv.Key).ToArray();
			AtomCount = nonzero.Select(kv => kv.Value).ToArray();
		}

		internal static void Add(SortedDictionary<int, int> counts, int type, int n) {
			counts.TryGetValue(type, out int c);
			counts[type] = c + n;
		}

		public double MonoIsotopicMass {
			get {
				double m = 0;
				for (int i = 0; i < AtomType.Length; i++) m += AtomCount[i] * ChemElements.Elements[AtomType[i]].MonoIsotopicMass;
				return m;
			}
		}

		/// <summary>Number of atoms of the element with this symbol ("Cx" for 13C and so on).</summary>
		public int CountAtoms(string symbol) {
			int i = Array.IndexOf(AtomType, ChemElements.IndexOf(symbol));
			return i < 0 ? 0 : AtomCount[i];
		}
		public int GetHCount() => CountAtoms("H");
		public int GetOCount() => CountAtoms("O");
		public int GetSCount() => CountAtoms("S");

		/// <summary>The atoms of both molecules together.</summary>
		public static Molecule Sum(Molecule a, Molecule b) {
			var counts = new SortedDictionary<int, int>();
			foreach (Molecule m in new[] { a, b }) {
				for (int i = 0; i < m.AtomType.Length; i++) Add(counts, m.AtomType[i], m.AtomCount[i]);
			}
			return new Molecule(counts);
		}

		/// <summary>What formula1 has beyond formula2, and what formula2 has beyond formula1.</summary>
		public static Tuple<Molecule, Molecule> GetDifferences(string formula1, string formula2) {
			Molecule a = new Molecule(formula1), b = new Molecule(formula2);
			var d1 = new SortedDictionary<int, int>();
			var d2 = new SortedDictionary<int, int>();
			for (int k = 0; k < ChemElements.Elements.Length; k++) {
				string s = ChemElements.Elements[k].Symbol;
				int diff = a.CountAtoms(s) - b.CountAtoms(s);
				if (diff > 0) d1[k] = diff;
				else if (diff < 0) d2[k] = -diff;
			}
			return Tuple.Create(new Molecule(d1), new Molecule(d2));
		}

		/// <summary>Heavy isotopes of C, H, N, O and S: mass shift from the light isotope and natural abundance.</summary>
		private static readonly Dictionary<string, (double shift, double abundance)[]> heavyIsotopes =
			new Dictionary<string, (double, double)[]> {
				{"C", new[] {(1.0033548378, 0.0107)}}, {"H", new[] {(1.0062767, 0.000115)}}, {"N", new[] {(0.9970349, 0.00364)}},
				{"O", new[] {(1.0042169, 0.00038), (2.0042454, 0.00205)}}, {"S", new[] {(0.9993878, 0.0075), (1.9957959, 0.0425)}}
			};

		/// <summary>
		/// The isotope pattern of the molecule with the deuterium abundance raised by enrichment
		/// above its natural 0.000115: [0] the masses, [1] the relative abundances (summing to 1).
		/// Peaks closer than resolution are merged at their weighted mass; peaks below 1e-6 of
		/// the total are dropped.
		/// </summary>
		public double[][] GetIsotopeDistributionAlteredDeuterium(double enrichment, double resolution) {
			var dist = new List<(double mass, double ab)> {(MonoIsotopicMass, 1)};
			for (int i = 0; i < AtomType.Length; i++) {
				string symbol = ChemElements.Elements[AtomType[i]].Symbol;
				if (!heavyIsotopes.TryGetValue(symbol, out var heavy)) continue;
				var atom = new List<(double, double)>();
				double light = 1;
				foreach (var (shift, natural) in heavy) {
					double ab = symbol == "H" ? Math.Max(0, natural + enrichment) : natural;
					atom.Add((shift, ab));
					light -= ab;
				}
				atom.Insert(0, (0.0, light));
				for (int n = 0; n < AtomCount[i]; n++) {
					var next = new List<(double, double)>();
					foreach (var (m, a) in dist) {
						foreach (var (shift, ab) in atom) next.Add((m + shift, a * ab));
					}
					dist = MergeIsotopePeaks(next, resolution);
				}
			}
			return new[] {dist.Select(d => d.mass).ToArray(), dist.Select(d => d.ab).ToArray()};
		}

		private static List<(double, double)> MergeIsotopePeaks(List<(double mass, double ab)> peaks, double resolution) {
			var result = new List<(double mass, double ab)>();
			foreach (var p in peaks.OrderBy(p => p.mass)) {
				if (result.Count > 0 && p.mass - result[result.Count - 1].mass < resolution) {
					var last = result[result.Count - 1];
					double ab = last.ab + p.ab;
					result[result.Count - 1] = ((last.mass * last.ab + p.mass * p.ab) / ab, ab);
				} else {
					result.Add(p);
				}
			}
			double total = result.Sum(p => p.ab);
			return result.Where(p => p.ab >= 1e-6 * total).Select(p => (p.mass, p.ab / total)).ToList();
		}

		/// <summary>Molecules with the same atoms are equal.</summary>
		public override bool Equals(object obj) => obj is Molecule m && AtomType.SequenceEqual(m.AtomType) && AtomCount.SequenceEqual(m.AtomCount);
		public override int GetHashCode() => GetEmpiricalFormula().GetHashCode();

		/// <summary>The atoms of a less those of b; counts may go negative.</summary>
		public static Molecule Subtract(Molecule a, Molecule b) {
			var counts = new SortedDictionary<int, int>();
			for (int i = 0; i < a.AtomType.Length; i++) Add(counts, a.AtomType[i], a.AtomCount[i]);
			for (int i = 0; i < b.AtomType.Length; i++) Add(counts, b.AtomType[i], -b.AtomCount[i]);
			return new Molecule(counts);
		}

		/// <summary>The same molecule with each heavy isotope ("Cx", "Nx", ...) counted as its common element.</summary>
		public Molecule GetUnlabeledVersion() {
			var counts = new SortedDictionary<int, int>();
			for (int i = 0; i < AtomType.Length; i++) Add(counts, ChemElements.IndexOf(ChemElements.Elements[AtomType[i]].Symbol.TrimEnd('x')), AtomCount[i]);
			return new Molecule(counts);
		}

		/// <summary>The formula as <see cref="GetEmpiricalFormula()"/>, with a space between the elements when asked.</summary>
		public string GetEmpiricalFormula(bool withSpaces) {
			var parts = new List<string>();
			for (int i = 0; i < AtomType.Length; i++) parts.Add(ChemElements.Elements[AtomType[i]].Symbol + (AtomCount[i] != 1 ? AtomCount[i].ToString() : ""));
			return string.Join(withSpaces ? " " : "", parts);
		}

		/// <summary>The neutral mass of an ion seen at m/z with the given charge (protons added or removed).</summary>
		public static double ConvertToMass(double mz, int charge) => (mz - Math.Sign(charge) * massProton) * Math.Abs(charge);

		/// <summary>Isotopes of the elements other than the pure ones: mass above the element's monoisotopic mass, and abundance.</summary>
		private static readonly Dictionary<string, double[][]> isotopes = new Dictionary<string, double[][]> {
			{ "C", new[] { new[] { 0, 0.9893 }, new[] { 1.0033548, 0.0107 } } },
			{ "H", new[] { new[] { 0, 0.999885 }, new[] { 1.0062767, 0.000115 } } },
			{ "N", new[] { new[] { 0, 0.99636 }, new[] { 0.9970349, 0.00364 } } },
			{ "O", new[] { new[] { 0, 0.99757 }, new[] { 1.0042169, 0.00038 }, new[] { 2.0042449, 0.00205 } } },
			{ "S", new[] { new[] { 0, 0.9499 }, new[] { 0.9993878, 0.0075 }, new[] { 1.9957959, 0.0425 }, new[] { 3.9950099, 0.0001 } } },
			{ "K", new[] { new[] { 0, 0.932581 }, new[] { 1.9981186, 0.067302 } } },
			{ "Cl", new[] { new[] { 0, 0.7576 }, new[] { 1.9970499, 0.2424 } } },
			{ "Br", new[] { new[] { 0, 0.5069 }, new[] { 1.9979534, 0.4931 } } },
			{ "Se", new[] { new[] { -5.9991, 0.0089 }, new[] { -3.9972, 0.0937 }, new[] { -2.9988, 0.0763 }, new[] { -1.9996, 0.2377 }, new[] { 0, 0.4961 }, new[] { 1.9999, 0.0873 } } },
			{ "Fe", new[] { new[] { -1.9953, 0.05845 }, new[] { 0, 0.91754 }, new[] { 1.0009, 0.02119 }, new[] { 2.0003, 0.00282 } } },
			{ "Cu", new[] { new[] { 0, 0.6915 }, new[] { 1.9982, 0.3085 } } },
			{ "Zn", new[] { new[] { 0, 0.4863 }, new[] { 1.9972, 0.279 }, new[] { 2.9995, 0.041 }, new[] { 3.9949, 0.1875 }, new[] { 5.9954, 0.0062 } } },
			{ "Ca", new[] { new[] { 0, 0.96941 }, new[] { 1.9964, 0.00647 }, new[] { 2.9963, 0.00135 }, new[] { 3.9956, 0.02086 }, new[] { 7.9941, 0.00187 } } },
			{ "Mg", new[] { new[] { 0, 0.7899 }, new[] { 1.0014, 0.1 }, new[] { 1.9958, 0.1101 } } }
		};

		/// <summary>
		/// The isotope pattern of the molecule at this charge as a profile: each isotope peak a
		/// Gaussian of full width m/z / resolution at half height. Element 0 holds the m/z values,
		/// element 1 the intensities, the highest being 100.
		/// </summary>
		public double[][] GetIsotopeSpectrum(double resolution, int charge) {
			int z = Math.Max(1, Math.Abs(charge));
			var peaks = new List<double[]> { new[] { 0.0, 1.0 } };
			for (int i = 0; i < AtomType.Length; i++) {
				if (!isotopes.TryGetValue(ChemElements.Elements[AtomType[i]].Symbol, out double[][] iso)) continue;
				for (int n = 0; n < AtomCount[i]; n++) {
					var next = new List<double[]>();
					foreach (double[] p in peaks) foreach (double[] q in iso) next.Add(new[] { p[0] + q[0], p[1] * q[1] });
					peaks = Merge(next);
				}
			}
			double mono = MonoIsotopicMass;
			double[] mz = peaks.Select(p => (mono + p[0]) / z).ToArray();
			double width = mz.Average() / resolution / 2.3548;
			double from = mz.Min() - 1.0 / z, to = mz.Max() + 1.0 / z;
			int count = Math.Min(5000, Math.Max(2, (int) ((to - from) / (width / 5))));
			var x = new double[count];
			var y = new double[count];
			for (int k = 0; k < count; k++) {
				x[k] = from + (to - from) * k / (count - 1);
				for (int j = 0; j < mz.Length; j++) y[k] += peaks[j][1] * Math.Exp(-0.5 * Math.Pow((x[k] - mz[j]) / width, 2));
			}
			double max = y.Max();
			return new[] { x, y.Select(v => max > 0 ? 100 * v / max : 0).ToArray() };
		}

		/// <summary>Joins peaks less than 0.005 apart (abundance-weighted) and drops those below 1e-6 of the highest.</summary>
		private static List<double[]> Merge(List<double[]> peaks) {
			peaks.Sort((a, b) => a[0].CompareTo(b[0]));
			var merged = new List<double[]>();
			foreach (double[] p in peaks) {
				double[] last = merged.Count > 0 ? merged[merged.Count - 1] : null;
				if (last != null && p[0] - last[0] < 0.005) {
					double w = last[1] + p[1];
					last[0] = (last[0] * last[1] + p[0] * p[1]) / w;
					last[1] = w;
				} else merged.Add(new[] { p[0], p[1] });
			}
			double top = merged.Max(p => p[1]);
			return merged.Where(p => p[1] >= top * 1e-6).ToList();
		}

		/// <summary>Formula such as "C2H3NO", elements in table order, count omitted when 1.</summary>
		public string GetEmpiricalFormula() {
			var sb = new StringBuilder();
			for (int i = 0; i < AtomType.Length; i++) {
				sb.Append(ChemElements.Elements[AtomType[i]].Symbol);
				if (AtomCount[i] != 1) sb.Append(AtomCount[i]);
			}
			return sb.ToString();
		}
	}
}
