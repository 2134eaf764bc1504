// Stand-in for BaseLibS.Param.BoolWithSubParams: a yes/no parameter with sub-parameters for each answer.
using System;

namespace BaseLibS.Param {
	[Serializable]
	public class BoolWithSubParams : ParameterWithSubParams<bool> {
		public Parameters SubParamsTrue { get; set; } = new Parameters();
		public Parameters SubParamsFalse { get; set; } = new Parameters();

		public BoolWithSubParams(string name) : this(name, false) { }
		public BoolWithSubParams(string name, bool value) : base(name, value) { }

		public override Parameters GetSubParameters() => Value ? SubParamsTrue : SubParamsFalse;
	}
}
