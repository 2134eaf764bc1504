// Stand-in for BaseLibS.Param.TableParam: rows of texts under fixed column names.
using System;
using System.Linq;

namespace BaseLibS.Param {
	[Serializable]
	public class TableParam : Parameter<string[][]> {
		public string[] ColumnNames { get; set; } = new string[0];

		public TableParam(string name) : this(name, new string[0][]) { }
		public TableParam(string name, string[][] value) : base(name, value) { }

		/// <summary>Rows separated by '|', cells within a row by ';'.</summary>
		public override string StringValue {
			get => string.Join("|", Value.Select(r => string.Join(";", r)));
			set => Value = string.IsNullOrEmpty(value) ? new string[0][] : value.Split('|').Select(r => r.Split(';')).ToArray();
		}
	}
}
