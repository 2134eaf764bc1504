// Stand-in for BaseLibS.Param.MultiChoiceParam: the indices of any number of choices out of Values.
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Param {
	[Serializable]
	public class MultiChoiceParam : Parameter<int[]> {
		public IList<string> Values { get; set; } = new string[0];
		/// <summary>Named presets, each a list of choice names.</summary>
		public Dictionary<string, string[]> DefaultSelectors { get; } = new Dictionary<string, string[]>();

		public MultiChoiceParam(string name) : this(name, new int[0]) { }
		public MultiChoiceParam(string name, int[] value) : base(name, value) { }

		public void AddDefaultSelector(string name, string[] values) {
			DefaultSelectors[name] = values;
		}

		/// <summary>The chosen names joined by ';'; names not in Values are dropped when set.</summary>
		public override string StringValue {
			get => string.Join(";", Value.Where(i => i >= 0 && i < Values.Count).Select(i => Values[i]));
			set {
				string[] names = (value ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
				Value = names.Select(n => Values.IndexOf(n)).Where(i => i >= 0).ToArray();
			}
		}
	}
}
