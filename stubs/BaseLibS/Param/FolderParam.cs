// Stand-in for BaseLibS.Param.FolderParam: the path of one folder.
using System;

namespace BaseLibS.Param {
	[Serializable]
	public class FolderParam : StringParam {
		public FolderParam(string name) : this(name, "") { }
		public FolderParam(string name, string value) : base(name, value) { }
	}
}
