// Stand-in for BaseLibS.Mol.FastaFileInfo: a sequence database file with the rules that parse its headers.
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Util;

namespace BaseLibS.Mol {
	/// <summary>
	/// Holds one sequence database file's path, header parse rules and taxonomy id as public
	/// fields, and turns arrays of these into seven-column table rows and back, with the taxonomy
	/// id placed before the variation rule in both the rows and the constructor; a separate list of
	/// string parameters with empty defaults, also keyed by name, sits alongside the fields.
	/// </summary>
	[Serializable]
	public class FastaFileInfo {
		public string fastaFilePath = "";
		public string identifierParseRule = "";
		public string descriptionParseRule = "";
		public string taxonomyParseRule = "";
		public string variationParseRule = "";
		public string modificationParseRule = "";
		public string taxonomyId = "";

		/// <summary>The fields as written to and read from a parameter file, in file order.</summary>
		public readonly List<InputParameter> vals = new List<InputParameter> {
			new InputParameter<string>("fastaFilePath", "fastaFilePath", ""),
			new InputParameter<string>("identifierParseRule", "identifierParseRule", ""),
			new InputParameter<string>("descriptionParseRule", "descriptionParseRule", ""),
			new InputParameter<string>("taxonomyParseRule", "taxonomyParseRule", ""),
			new InputParameter<string>("variationParseRule", "variationParseRule", ""),
			new InputParameter<string>("modificationParseRule", "modificationParseRule", ""),
			new InputParameter<string>("taxonomyId", "taxonomyId", "")
		};
		public readonly Dictionary<string, InputParameter> map;

		public FastaFileInfo() {
			map = vals.ToDictionary(v => v.Name);
		}

		public FastaFileInfo(string fastaFilePath, string identifierParseRule, string descriptionParseRule, string taxonomyParseRule,
			string taxonomyId, string variationParseRule, string modificationParseRule) : this() {
			this.fastaFilePath = fastaFilePath;
			this.identifierParseRule = identifierParseRule;
			this.descriptionParseRule = descriptionParseRule;
			this.taxonomyParseRule = taxonomyParseRule;
			this.taxonomyId = taxonomyId;
			this.variationParseRule = variationParseRule;
			this.modificationParseRule = modificationParseRule;
		}

		/// <summary>One table row per file: path, identifier, description, taxonomy rule, taxonomy id, variation, modification rule.</summary>
		public static string[][] AdaptFastaFiles(FastaFileInfo[] files) {
			return (files ?? new FastaFileInfo[0]).Select(f => new[] {
				f.fastaFilePath, f.identifierParseRule, f.descriptionParseRule, f.taxonomyParseRule, f.taxonomyId,
				f.variationParseRule, f.modificationParseRule
			}).ToArray();
		}

		/// <summary>The inverse of AdaptFastaFiles; missing trailing cells stay empty.</summary>
		public static FastaFileInfo[] AdaptFastaFiles(string[][] rows) {
			return (rows ?? new string[0][]).Select(r => {
				string Cell(int i) => i < r.Length && r[i] != null ? r[i] : "";
				return new FastaFileInfo(Cell(0), Cell(1), Cell(2), Cell(3), Cell(4), Cell(5), Cell(6));
			}).ToArray();
		}

		public static string[] GetFastaFilePath(FastaFileInfo[] files) => files.Select(f => f.fastaFilePath).ToArray();
		public static string[] GetIdentifierParseRule(FastaFileInfo[] files) => files.Select(f => f.identifierParseRule).ToArray();
		public static string[] GetDescriptionParseRule(FastaFileInfo[] files) => files.Select(f => f.descriptionParseRule).ToArray();
		public static string[] GetTaxonomyParseRule(FastaFileInfo[] files) => files.Select(f => f.taxonomyParseRule).ToArray();
		public static string[] GetTaxonomyId(FastaFileInfo[] files) => files.Select(f => f.taxonomyId).ToArray();
		public static string[] GetVariationParseRule(FastaFileInfo[] files) => files.Select(f => f.variationParseRule).ToArray();
		public static string[] GetModificationParseRule(FastaFileInfo[] files) => files.Select(f => f.modificationParseRule).ToArray();
	}
}
