// Stand-in for BaseLibS.Mol.AminoAcids: residue compositions and monoisotopic masses of the amino acids.
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Mol {
	public static class AminoAcids {
		/// <summary>Residue formulas (amino acid minus water) by one-letter code; U is selenocysteine, O pyrrolysine.</summary>
		private static readonly Dictionary<char, string> formulas = new Dictionary<char, string> {
			{'A', "C3H5NO"}, {'R', "C6H12N4O"}, {'N', "C4H6N2O2"}, {'D', "C4H5NO3"}, {'C', "C3H5NOS"},
			{'E', "C5H7NO3"}, {'Q', "C5H8N2O2"}, {'G', "C2H3NO"}, {'H', "C6H7N3O"}, {'I', "C6H11NO"},
			{'L', "C6H11NO"}, {'K', "C6H12N2O"}, {'M', "C5H9NOS"}, {'F', "C9H9NO"}, {'P', "C5H7NO"},
			{'S', "C3H5NO2"}, {'T', "C4H7NO2"}, {'W', "C11H10N2O"}, {'Y', "C9H9NO2"}, {'V', "C5H9NO"},
			{'U', "C3H5NOSe"}, {'O', "C12H19N3O2"}
		};
		public const string StandardSingleLetterAas = "ACDEFGHIKLMNPQRSTVWY";
		public const double massNormalNTerminus = Molecule.massH;
		public const double massNormalCTerminus = Molecule.massWater - Molecule.massH;
		/// <summary>a ions are b ions minus CO.</summary>
		public const double aIonMassOffset = -27.99491461956;
		/// <summary>Residue masses by one-letter code; looking up an unknown letter throws.</summary>
		public static readonly Dictionary<char, double> AaMonoMasses = formulas.ToDictionary(kv => kv.Key, kv => new Molecule(kv.Value).MonoIsotopicMass);

		public static readonly char[] SingleLetterAas = StandardSingleLetterAas.ToCharArray();
		/// <summary>The standard amino acids, one object each, in <see cref="StandardSingleLetterAas"/> order.</summary>
		public static readonly AminoAcid[] standardAminoAcids = SingleLetterAas.Select(c => new AminoAcid(c, AaMonoMasses[c])).ToArray();
		/// <summary>The standard amino acid object for a letter; null for other letters.</summary>
		public static AminoAcid FromLetter(char letter) => standardAminoAcids.FirstOrDefault(a => a.Letter == letter);
		public static char[] GetSingleLetters(AminoAcid[] aas) => aas.Select(a => a.Letter).ToArray();

		/// <summary>Mass of the free peptide: residues plus water.</summary>
		public static double CalcMonoisotopicMass(string sequence) {
			double m = Molecule.massWater;
			foreach (char c in sequence) m += AaMonoMasses[c];
			return m;
		}

		/// <summary>Mass of the free peptide carrying the fixed modifications: residue modifications on every matching residue, terminal ones once.</summary>
		public static double CalcMonoisotopicMass(string sequence, Modification[] fixedMods) {
			double m = CalcMonoisotopicMass(sequence);
			foreach (Modification mod in fixedMods) {
				if (mod.IsInternal) m += sequence.Count(c => mod.HasAa(c)) * mod.DeltaMass;
				else m += mod.DeltaMass;
			}
			return m;
		}

		/// <summary>As above, with the fixed modifications given by name.</summary>
		public static double CalcMonoisotopicMass(string sequence, string[] fixedMods) => CalcMonoisotopicMass(sequence, Tables.FromStrings(fixedMods));

		public static bool ValidSequence(string sequence) {
			foreach (char c in sequence) if (StandardSingleLetterAas.IndexOf(c) < 0) return false;
			return true;
		}

		/// <summary>Elemental composition of the free peptide (residues plus H2O).</summary>
		public static Molecule GetPeptideMolecule(string sequence) {
			var counts = new SortedDictionary<int, int>();
			Molecule.Add(counts, ChemElements.IndexOf("H"), 2);
			Molecule.Add(counts, ChemElements.IndexOf("O"), 1);
			foreach (char c in sequence) {
				var m = new Molecule(formulas[c]);
				for (int i = 0; i < m.AtomType.Length; i++) Molecule.Add(counts, m.AtomType[i], m.AtomCount[i]);
			}
			return new Molecule(counts);
		}
	}
}
