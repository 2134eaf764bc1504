// Stand-in for BaseLibS.Ms.Data.Protein.Protein: one database protein with its flags, digestible into peptides.
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Ms.Search;

namespace BaseLibS.Ms.Data.Protein {
	public class Protein {
		public string Accession { get; }
		public string Description { get; }
		public string AaSequence { get; }
		public bool Decoy { get; set; }
		public bool Contaminant { get; }
		/// <summary>From the proteogenomics FASTA files.</summary>
		public bool Proteogenomic { get; }
		/// <summary>NCBI taxonomy id of the source organism; empty if not known.</summary>
		public string TaxonomyId { get; }

		public Protein(string accession, string description, string aaSequence, bool decoy, bool contaminant, bool proteogenomic,
			string taxonomyId = "") {
			Accession = accession;
			Description = description;
			AaSequence = aaSequence;
			Decoy = decoy;
			Contaminant = contaminant;
			Proteogenomic = proteogenomic;
			TaxonomyId = taxonomyId ?? "";
		}

		public int Length => AaSequence.Length;

		/// <summary>Monoisotopic mass of the whole chain in Da; residues of unknown mass count as 0.</summary>
		public double MolecularWeight => Molecule.massWater + AaSequence.Sum(c => AminoAcids.AaMonoMasses.TryGetValue(c, out double m) ? m : 0);

		/// <summary>
		/// Digests the sequence and calls found(sequence, isProteinNterm, isProteinCterm, isMutated, mutationNames,
		/// baseSequence) once per distinct peptide, flags joined over its occurrences. Peptides holding residues
		/// of unknown mass are skipped. Sequence variants are not generated, so isMutated is 0 and the names and
		/// base sequence are null whatever the variation mode.
		/// </summary>
		public void Digest(EnzymeMode mode, int minLen, int maxLen, int missedCleavages, Enzyme[] enzymes, bool independentEnzymes,
			Action<string, bool, bool, byte, string[], string> found, VariationMode variationMode, string variationParseRule,
			bool reportVariants) {
			string seq = AaSequence;
			var peptides = new Dictionary<string, (bool n, bool c)>();
			var order = new List<string>();
			bool met = seq.Length > 1 && seq[0] == 'M';
			DigestionUtil.Digest(seq, mode, minLen, maxLen, missedCleavages, enzymes, independentEnzymes, (s, e) => {
				string p = seq.Substring(s, e - s);
				if (p.Any(c => !AminoAcids.AaMonoMasses.ContainsKey(c))) return;
				bool isN = s == 0 || s == 1 && met, isC = e == seq.Length;
				if (peptides.TryGetValue(p, out var f)) {
					peptides[p] = (f.n || isN, f.c || isC);
				} else {
					peptides.Add(p, (isN, isC));
					order.Add(p);
				}
			});
			foreach (string p in order) found(p, peptides[p].n, peptides[p].c, 0, null, null);
		}
	}
}
