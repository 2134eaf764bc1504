using System.Collections.Generic;

namespace Utils.Ngs.Calling
{
	/// <summary>
	/// The standard genetic code; stop codons give '*'.
	/// </summary>
	static class Aa
	{
		private const string bases = "TCAG";
		private const string code = "FFLLSSSSYY**CC*WLLLLPPPPHHQQRRRRIIIMTTTTNNKKSSRRVVVVAAAADDEEGGGG";

		public static readonly Dictionary<string, char> Codon2Aa = new Dictionary<string, char>();
		/// <summary>
		/// Keyed by the forward-strand bases of a codon that is read on the reverse strand.
		/// </summary>
		public static readonly Dictionary<string, char> Codon2AaRevComp = new Dictionary<string, char>();

		static Aa()
		{
			for (var i = 0; i < 64; i++)
			{
				var codon = new string(new[] {bases[i / 16], bases[i / 4 % 4], bases[i % 4]});
				Codon2Aa[codon] = code[i];
				Codon2AaRevComp[ReverseComplement(codon)] = code[i];
			}
		}

		public static string ReverseComplement(string dna)
		{
			var c = new char[dna.Length];
			for (var i = 0; i < dna.Length; i++)
			{
				c[dna.Length - 1 - i] = Complement(dna[i]);
			}
			return new string(c);
		}

		public static char Complement(char b)
		{
			switch (b)
			{
				case 'A': return 'T';
				case 'T': return 'A';
				case 'C': return 'G';
				case 'G': return 'C';
				default: return 'N';
			}
		}
	}
}
