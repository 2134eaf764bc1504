// Stand-in for BaseLibS.Param.BoolParam: a yes/no parameter.
using System;

namespace BaseLibS.Param {
	[Serializable]
	public class BoolParam : Parameter<bool> {
		public BoolParam(string name) : this(name, false) { }
		public BoolParam(string name, bool value) : base(name, value) { }
	}
}
