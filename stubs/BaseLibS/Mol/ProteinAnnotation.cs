// Stand-in for BaseLibS.Mol.ProteinAnnotation: accession and FASTA description of a protein, with names parsed from UniProt-style headers.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace BaseLibS.Mol {
	public class ProteinAnnotation {
		public string Accession { get; }
		public string Description { get; }
		public string ProteinName { get; private set; } = "";
		public string GeneName { get; private set; } = "";
		/// <summary>Positions of known modification sites; none are known here.</summary>
		public int[] ModPosPsp { get; } = new int[0];
		/// <summary>UniProt sequence features by kind; none are known here.</summary>
		public System.Collections.Generic.Dictionary<BaseLibS.Parse.Uniprot.FeatureType, List<BaseLibS.Parse.Uniprot.UniprotFeature>> Features { get; } =
			new System.Collections.Generic.Dictionary<BaseLibS.Parse.Uniprot.FeatureType, List<BaseLibS.Parse.Uniprot.UniprotFeature>>();
		/// <summary>Kinds of the known modification sites (parallel to ModPosPsp); none are known here.</summary>
		public string[] ModTypesPsp { get; } = new string[0];
		/// <summary>Pfam domains: ids, names, first and last positions, parallel; none are known here.</summary>
		public string[] PfamIds { get; } = new string[0];
		public string[] PfamNames { get; } = new string[0];
		public int[] PfamStart { get; } = new int[0];
		public int[] PfamEnd { get; } = new int[0];

		public ProteinAnnotation(string accession, string description) {
			Accession = accession;
			Description = description ?? "";
		}

		public ProteinAnnotation(BinaryReader reader) {
			Accession = reader.ReadString();
			Description = reader.ReadString();
			ProteinName = reader.ReadString();
			GeneName = reader.ReadString();
		}

		public void Write(BinaryWriter writer) {
			writer.Write(Accession);
			writer.Write(Description);
			writer.Write(ProteinName);
			writer.Write(GeneName);
		}

		public bool HasProteinNames => ProteinName.Length > 0;
		public bool HasGeneNames => GeneName.Length > 0;
		/// <summary>Reviewed (Swiss-Prot) entries have descriptions starting with "sp|".</summary>
		public bool IsReviewed => Description.StartsWith("sp|");

		/// <summary>
		/// Sets protein and gene names from descriptions such as "sp|P12345|ALBU_HUMAN Serum albumin OS=Homo sapiens GN=ALB PE=1":
		/// the protein name is the text between the identifier and " OS=", the gene name follows "GN=".
		/// </summary>
		public static void FillInAnnotation(IDictionary<string, ProteinAnnotation> annotations) {
			foreach (var a in annotations.Values) {
				Match m = Regex.Match(a.Description, @"^\S+\s+(.*?)(?:\s+[A-Z]{2}=|$)");
				if (m.Success) a.ProteinName = m.Groups[1].Value.Trim();
				m = Regex.Match(a.Description, @"\bGN=(\S+)");
				if (m.Success) a.GeneName = m.Groups[1].Value;
			}
		}
	}
}
