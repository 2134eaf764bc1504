// Stand-in for BaseLibS.Param.Ms1LabelParam: the label modifications of each MS1 channel.
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Param {
	[Serializable]
	public class Ms1LabelParam : Parameter<string[][]> {
		/// <summary>The label modifications offered for each channel.</summary>
		public IList<string> Values { get; set; } = new string[0];

		public Ms1LabelParam(string name, int multiplicity) : base(name, Enumerable.Range(0, multiplicity).Select(i => new string[0]).ToArray()) { }

		public int Multiplicity => Value.Length;

		/// <summary>The labels of channel ind; a channel past the end has none.</summary>
		public string[] GetLabels(int ind) => ind < Value.Length ? Value[ind] : new string[0];

		/// <summary>Takes labels for as many channels as this parameter has; missing channels get none.</summary>
		public void SetLabels(string[][] labels) {
			Value = Enumerable.Range(0, Value.Length).Select(i => i < labels.Length ? labels[i] : new string[0]).ToArray();
		}

		/// <summary>Channels separated by '|', labels within a channel by ';'.</summary>
		public override string StringValue {
			get => string.Join("|", Value.Select(c => string.Join(";", c)));
			set => SetLabels((value ?? "").Split('|').Select(c => c.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)).ToArray());
		}
	}
}
