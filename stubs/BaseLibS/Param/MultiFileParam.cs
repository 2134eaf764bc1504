// Stand-in for BaseLibS.Param.MultiFileParam: a list of file paths.
using System;

namespace BaseLibS.Param {
	[Serializable]
	public class MultiFileParam : MultiStringParam {
		public string Filter { get; set; }
		public MultiFileParam(string name) : this(name, new string[0]) { }
		public MultiFileParam(string name, string[] value) : base(name, value) { }
	}
}
