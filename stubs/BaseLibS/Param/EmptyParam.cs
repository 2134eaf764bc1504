// Stand-in for BaseLibS.Param.EmptyParam: a label without a value.
using System;

namespace BaseLibS.Param {
	[Serializable]
	public class EmptyParam : Parameter<string> {
		public EmptyParam(string name) : base(name, "") { }

		public override string StringValue {
			get => "";
			set { }
		}
	}
}
