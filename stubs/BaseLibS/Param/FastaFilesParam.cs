// Stand-in for BaseLibS.Param.FastaFilesParam: a table of sequence files, one row per file (path, then its parse rules).
using System;

namespace BaseLibS.Param {
	[Serializable]
	public class FastaFilesParam : Parameter<string[][]> {
		public bool HasVariationData { get; set; }
		public bool HasModifications { get; set; }

		public FastaFilesParam(string name) : this(name, new string[0][]) { }
		public FastaFilesParam(string name, string[][] value) : base(name, value) { }

		/// <summary>The file paths (first column) joined by ';'.</summary>
		public override string StringValue {
			get => string.Join(";", Array.ConvertAll(Value, row => row.Length > 0 ? row[0] : ""));
			set => Value = Array.ConvertAll((value ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries), s => new[] { s });
		}
	}
}
