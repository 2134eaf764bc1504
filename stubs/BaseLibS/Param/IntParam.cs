// Stand-in for BaseLibS.Param.IntParam: an integer parameter.
using System;

namespace BaseLibS.Param {
	[Serializable]
	public class IntParam : Parameter<int> {
		public IntParam(string name, int value) : base(name, value) { }
	}
}
