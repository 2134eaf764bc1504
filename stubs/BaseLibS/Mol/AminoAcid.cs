// Stand-in for BaseLibS.Mol.AminoAcid: one amino acid residue with its one-letter code and residue mass.
namespace BaseLibS.Mol {
	public class AminoAcid {
		public char Letter { get; }
		public double MonoIsotopicMass { get; }
		internal AminoAcid(char letter, double monoIsotopicMass) {
			Letter = letter;
			MonoIsotopicMass = monoIsotopicMass;
		}
		public string Name { get; internal set; }
		/// <summary>The three-letter symbol.</summary>
		public string Abbreviation { get; internal set; }
		/// <summary>Frequency in vertebrate proteins, as a fraction.</summary>
		public double Occurence { get; internal set; }
		/// <summary>The DNA codons coding for this amino acid.</summary>
		public string[] Codons { get; internal set; }
		/// <summary>The kind of side chain.</summary>
		public string Type { get; internal set; }
		/// <summary>Hydropathy index (Kyte and Doolittle).</summary>
		public double Gravy { get; internal set; }

		/// <summary>The residue's formula, or with free the free amino acid's (residue plus water).</summary>
		public string GetEmpiricalFormula(bool free) => AminoAcids.GetResidueMolecule(Letter, free).GetEmpiricalFormula();

		public override string ToString() => Letter.ToString();
	}
}
