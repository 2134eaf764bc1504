// Stand-in for BaseLibS.Param.ParameterGroup: a named section of a parameter tree.
using System;
using System.Collections.Generic;

namespace BaseLibS.Param {
	[Serializable]
	public class ParameterGroup {
		public string Name { get; }
		public bool Collapsed { get; set; }
		public List<Parameter> Parameters { get; }

		public ParameterGroup(IList<Parameter> param, string name, bool collapsed) {
			Parameters = new List<Parameter>(param ?? new Parameter[0]);
			Name = name;
			Collapsed = collapsed;
		}

		public int Count => Parameters.Count;
	}
}
