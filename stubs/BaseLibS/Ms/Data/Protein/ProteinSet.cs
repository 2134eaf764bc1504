// Stand-in for BaseLibS.Ms.Data.Protein.ProteinSet: the protein database read from FASTA files, with contaminants and decoys, cached in a folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BaseLibS.Mol;
using BaseLibS.Ms.Decoy;
using BaseLibS.Util;

namespace BaseLibS.Ms.Data.Protein {
	public class ProteinSet : IDisposable {
		public const string decoyPrefix = "REV__";
		public const string contaminantPrefix = "CON__";
		public readonly string folderName;
		private readonly List<Protein> proteins = new List<Protein>();
		private readonly Dictionary<string, int> index = new Dictionary<string, int>();
		private readonly List<string> duplicates = new List<string>();

		private string ProteinFile => Path.Combine(folderName, "proteins");

		/// <summary>Loads a set saved by the other constructor; throws if the folder holds none.</summary>
		public ProteinSet(string folder) {
			folderName = folder;
			foreach (string line in File.ReadLines(ProteinFile)) {
				string[] w = line.Split('\t');
				int flags = int.Parse(w[0]);
				Add(new Protein(w[1], w[2], w[3], (flags & 1) != 0, (flags & 2) != 0, (flags & 4) != 0, w[4]));
			}
		}

		/// <summary>
		/// Reads the FASTA files, then the proteogenomic ones, then (if asked) the contaminants, each accession once
		/// (later repeats are listed as duplicates); with a decoy strategy every protein gets a decoy, added after
		/// all targets. The set is saved in folder.
		/// </summary>
		public ProteinSet(string folder, FastaFileInfo[] fastaFiles, FastaFileInfo[] fastaFilesPg, DecoyStrategy decoyStrategy,
			bool includeContaminants) {
			folderName = folder;
			foreach (var f in fastaFiles) ReadFasta(f, "", false, false);
			foreach (var f in fastaFilesPg ?? new FastaFileInfo[0]) ReadFasta(f, "", false, true);
			if (includeContaminants) {
				FastaFileInfo con = FileUtils.GetContaminantFastaFile();
				if (con != null && File.Exists(con.fastaFilePath)) ReadFasta(con, contaminantPrefix, true, false);
			}
			if (decoyStrategy != null) {
				foreach (var p in proteins.ToArray()) {
					Add(new Protein(decoyPrefix + p.Accession, p.Description, decoyStrategy.ProcessProtein(p.AaSequence), true,
						p.Contaminant, p.Proteogenomic, p.TaxonomyId));
				}
			}
			Directory.CreateDirectory(folderName);
			using (var w = new StreamWriter(ProteinFile)) {
				foreach (var p in proteins) {
					int flags = (p.Decoy ? 1 : 0) | (p.Contaminant ? 2 : 0) | (p.Proteogenomic ? 4 : 0);
					w.WriteLine(flags + "\t" + p.Accession + "\t" + p.Description + "\t" + p.AaSequence + "\t" + p.TaxonomyId);
				}
			}
		}

		private void ReadFasta(FastaFileInfo file, string prefix, bool contaminant, bool proteogenomic) {
			string header = null;
			var seq = new StringBuilder();
			foreach (string line in File.ReadLines(file.fastaFilePath).Concat(new[] { ">" })) {
				if (!line.StartsWith(">")) {
					seq.Append(line.Trim().ToUpperInvariant());
					continue;
				}
				if (header != null && seq.Length > 0) {
					string acc = prefix + Parse(header, file.identifierParseRule, @">\s*([^\s]*)");
					string desc = Parse(header, file.descriptionParseRule, @">(.*)").Replace('\t', ' ');
					string tax = string.IsNullOrEmpty(file.taxonomyParseRule) ? "" : Parse(header, file.taxonomyParseRule, "()");
					if (index.ContainsKey(acc)) duplicates.Add(acc);
					else Add(new Protein(acc, desc, seq.ToString().TrimEnd('*'), false, contaminant, proteogenomic,
						tax.Length > 0 ? tax : file.taxonomyId));
				}
				header = line;
				seq.Clear();
			}
		}

		/// <summary>First group of the rule's match on the header line; the default rule where the rule is empty or fails.</summary>
		private static string Parse(string header, string rule, string defaultRule) {
			Match m = string.IsNullOrEmpty(rule) ? Match.Empty : Regex.Match(header, rule);
			if (!m.Success || m.Groups.Count < 2) m = Regex.Match(header, defaultRule);
			return m.Groups[1].Value.Trim();
		}

		private void Add(Protein p) {
			index[p.Accession] = proteins.Count;
			proteins.Add(p);
		}

		public int Count => proteins.Count;
		public Protein Get(int i) => proteins[i];
		/// <summary>Null for an accession not in the set.</summary>
		public Protein Get(string accession) => index.TryGetValue(accession, out int i) ? proteins[i] : null;
		public bool Exists(string accession) => index.ContainsKey(accession);
		public int GetIndex(string accession) => index.TryGetValue(accession, out int i) ? i : -1;
		public string GetName(int i) => proteins[i].Accession;
		public bool GetIsDecoy(int i) => proteins[i].Decoy;
		public int GetLength(string accession) => Get(accession).Length;

		/// <summary>Accession and index per line.</summary>
		public void WriteShortIndex() {
			File.WriteAllLines(Path.Combine(folderName, "proteins.ind"), proteins.Select((p, i) => p.Accession + "\t" + i));
		}

		public void WriteStatistics() {
			File.WriteAllLines(Path.Combine(folderName, "proteins.stat"), new[] {
				"Key\tValue", "Number of entries\t" + Count, "Number of decoys\t" + proteins.Count(p => p.Decoy),
				"Number of contaminants\t" + proteins.Count(p => p.Contaminant && !p.Decoy)
			});
		}

		/// <summary>Accessions that occurred more than once in the FASTA files; only the first entry was kept.</summary>
		public void WriteDuplicates() {
			File.WriteAllLines(Path.Combine(folderName, "proteins.dup"), duplicates);
		}

		public void Dispose() {
			proteins.Clear();
			index.Clear();
		}
	}
}
