// Stand-in for BaseLibS.Param.FileParam: the path of one file.
using System;

namespace BaseLibS.Param {
	[Serializable]
	public class FileParam : StringParam {
		public string Filter { get; set; }
		/// <summary>Applied to a chosen path before it becomes the value, e.g. to keep only the file name.</summary>
		public Func<string, string> ProcessFileName { get; set; }
		public FileParam(string name) : this(name, "") { }
		public FileParam(string name, string value) : base(name, value) { }
	}
}
