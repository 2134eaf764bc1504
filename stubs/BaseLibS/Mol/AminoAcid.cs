// Stand-in for BaseLibS.Mol.AminoAcid: one amino acid residue with its one-letter code and residue mass.
namespace BaseLibS.Mol {
	public class AminoAcid {
		public char Letter { get; }
		public double MonoIsotopicMass { get; }
		internal AminoAcid(char letter, double monoIsotopicMass) {
			Letter = letter;
			MonoIsotopicMass = monoIsotopicMass;
		}
		/// <summary>The three-letter code, e.g. "Ala"; the letter itself for codes outside the standard set.</summary>
		public string Abbreviation => abbreviations.TryGetValue(Letter, out string a) ? a : Letter.ToString();
		private static readonly System.Collections.Generic.Dictionary<char, string> abbreviations = new System.Collections.Generic.Dictionary<char, string> {
			{'A', "Ala"}, {'R', "Arg"}, {'N', "Asn"}, {'D', "Asp"}, {'C', "Cys"}, {'E', "Glu"}, {'Q', "Gln"}, {'G', "Gly"},
			{'H', "His"}, {'I', "Ile"}, {'L', "Leu"}, {'K', "Lys"}, {'M', "Met"}, {'F', "Phe"}, {'P', "Pro"}, {'S', "Ser"},
			{'T', "Thr"}, {'W', "Trp"}, {'Y', "Tyr"}, {'V', "Val"}, {'U', "Sec"}, {'O', "Pyl"}
		};
		public override string ToString() => Letter.ToString();
	}
}
