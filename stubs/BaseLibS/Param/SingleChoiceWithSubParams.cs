// Stand-in for BaseLibS.Param.SingleChoiceWithSubParams: one choice out of Values, each with its own sub-parameters.
using System;
using System.Collections.Generic;

namespace BaseLibS.Param {
	[Serializable]
	public class SingleChoiceWithSubParams : ParameterWithSubParams<int> {
		public IList<string> Values { get; set; } = new string[0];
		/// <summary>One set per entry of Values, in the same order.</summary>
		public IList<Parameters> SubParams { get; set; } = new Parameters[0];

		public SingleChoiceWithSubParams(string name) : this(name, 0) { }
		public SingleChoiceWithSubParams(string name, int value) : base(name, value) { }

		/// <summary>Null when the choice has no sub-parameter set.</summary>
		public override Parameters GetSubParameters() => Value >= 0 && Value < SubParams.Count ? SubParams[Value] : null;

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
