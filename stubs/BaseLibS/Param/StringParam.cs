// Stand-in for BaseLibS.Param.StringParam: a text parameter.
using System;

namespace BaseLibS.Param {
	[Serializable]
	public class StringParam : Parameter<string> {
		public StringParam(string name) : this(name, "") { }
		public StringParam(string name, string value) : base(name, value) { }

		public override string StringValue {
			get => Value;
			set => Value = value;
		}
	}
}
