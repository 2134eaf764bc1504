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
		/// <summary>The standard amino acids with names, symbols, frequencies, codons, side-chain kinds and hydropathy.</summary>
		public static readonly AminoAcid[] aminoAcids = CreateAminoAcids();

		private static AminoAcid[] CreateAminoAcids() {
			// Letter, name, symbol, frequency in vertebrates, codons, side chain, Kyte-Doolittle hydropathy.
			var data = new[] {
				("A", "Alanine", "Ala", 0.074, "GCT,GCC,GCA,GCG", "aliphatic", 1.8), ("R", "Arginine", "Arg", 0.042, "CGT,CGC,CGA,CGG,AGA,AGG", "basic", -4.5),
				("N", "Asparagine", "Asn", 0.044, "AAT,AAC", "amide", -3.5), ("D", "Aspartic acid", "Asp", 0.059, "GAT,GAC", "acidic", -3.5),
				("C", "Cysteine", "Cys", 0.033, "TGT,TGC", "sulfur-containing", 2.5), ("E", "Glutamic acid", "Glu", 0.058, "GAA,GAG", "acidic", -3.5),
				("Q", "Glutamine", "Gln", 0.037, "CAA,CAG", "amide", -3.5), ("G", "Glycine", "Gly", 0.074, "GGT,GGC,GGA,GGG", "aliphatic", -0.4),
				("H", "Histidine", "His", 0.029, "CAT,CAC", "basic", -3.2), ("I", "Isoleucine", "Ile", 0.038, "ATT,ATC,ATA", "aliphatic", 4.5),
				("L", "Leucine", "Leu", 0.076, "TTA,TTG,CTT,CTC,CTA,CTG", "aliphatic", 3.8), ("K", "Lysine", "Lys", 0.072, "AAA,AAG", "basic", -3.9),
				("M", "Methionine", "Met", 0.018, "ATG", "sulfur-containing", 1.9), ("F", "Phenylalanine", "Phe", 0.040, "TTT,TTC", "aromatic", 2.8),
				("P", "Proline", "Pro", 0.050, "CCT,CCC,CCA,CCG", "cyclic", -1.6), ("S", "Serine", "Ser", 0.081, "TCT,TCC,TCA,TCG,AGT,AGC", "hydroxyl-containing", -0.8),
				("T", "Threonine", "Thr", 0.062, "ACT,ACC,ACA,ACG", "hydroxyl-containing", -0.7), ("W", "Tryptophan", "Trp", 0.013, "TGG", "aromatic", -0.9),
				("Y", "Tyrosine", "Tyr", 0.033, "TAT,TAC", "aromatic", -1.3), ("V", "Valine", "Val", 0.068, "GTT,GTC,GTA,GTG", "aliphatic", 4.2)
			};
			return data.Select(d => new AminoAcid(d.Item1[0], AaMonoMasses[d.Item1[0]]) {
				Name = d.Item2, Abbreviation = d.Item3, Occurence = d.Item4, Codons = d.Item5.Split(','), Type = d.Item6, Gravy = d.Item7
			}).ToArray();
		}

		/// <summary>The residue's atoms, or with free those of the free amino acid (residue plus water).</summary>
		public static Molecule GetResidueMolecule(char letter, bool free) => new Molecule(formulas[letter] + (free ? "H2O" : ""));

		/// <summary>The standard amino acid object for a letter; null for other letters.</summary>
		public static AminoAcid FromLetter(char letter) => standardAminoAcids.FirstOrDefault(a => a.Letter == letter);
		public static char[] GetSingleLetters(AminoAcid[] aas) => aas.Select(a => a.Letter).ToArray();
		public static AminoAcid[] FromLetters(this char[] letters) => letters.Select(FromLetter).ToArray();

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
