// Stand-in for BaseLibS.Param.DoubleParam: a floating-point parameter.
using System;

namespace BaseLibS.Param {
	[Serializable]
	public class DoubleParam : Parameter<double> {
		public DoubleParam(string name, double value) : base(name, value) { }
	}
}
