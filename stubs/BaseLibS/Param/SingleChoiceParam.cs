// Stand-in for BaseLibS.Param.SingleChoiceParam: the index of one choice out of Values.
using System;
using System.Collections.Generic;

namespace BaseLibS.Param {
	[Serializable]
	public class SingleChoiceParam : Parameter<int> {
		public IList<string> Values { get; set; } = new string[0];

		public SingleChoiceParam(string name) : this(name, 0) { }
		public SingleChoiceParam(string name, int value) : base(name, value) { }

		/// <summary>The chosen name; setting an unknown name leaves the choice as it is.</summary>
		public override string StringValue {
			get => Value >= 0 && Value < Values.Count ? Values[Value] : "";
			set {
				int ind = Values.IndexOf(value);
				if (ind >= 0) {
					Value = ind;
				}
			}
		}
	}
}
