// Stand-in for BaseLibS.Param.MultiStringParam: a list of texts.
using System;

namespace BaseLibS.Param {
	[Serializable]
	public class MultiStringParam : Parameter<string[]> {
		public MultiStringParam(string name) : this(name, new string[0]) { }
		public MultiStringParam(string name, string[] value) : base(name, value) { }
	}
}
