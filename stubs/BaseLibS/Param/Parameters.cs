// Stand-in for BaseLibS.Param.Parameters: parameters in named groups, looked up by name.
using System;
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Param {
	[Serializable]
	public class Parameters {
		private readonly List<ParameterGroup> groups = new List<ParameterGroup>();

		public Parameters() { }
		public Parameters(params Parameter[] param) : this((IList<Parameter>)param, null) { }
		public Parameters(IList<Parameter> param) : this(param, null) { }

		public Parameters(IList<Parameter> param, string name) {
			AddParameterGroup(param, name, false);
		}

		public void AddParameterGroup(IList<Parameter> param, string name, bool collapsed = false) {
			groups.Add(new ParameterGroup(param, name, collapsed));
		}

		public int GroupCount => groups.Count;
		public ParameterGroup GetGroup(int index) => groups[index];
		public int Count => groups.Sum(g => g.Count);

		public string[] GetAllGroupHeadings() => groups.Select(g => g.Name).ToArray();

		public Parameters GetSubGroupAt(int index) => new Parameters(groups[index].Parameters, groups[index].Name);

		/// <summary>Replaces every parameter, sub-parameters included, by what convert makes of it.</summary>
		public void Convert(Func<Parameter, Parameter> convert) {
			foreach (ParameterGroup g in groups) {
				for (int i = 0; i < g.Parameters.Count; i++) {
					Parameter p = convert(g.Parameters[i]);
					g.Parameters[i] = p;
					switch (p) {
						case BoolWithSubParams b:
							b.SubParamsTrue.Convert(convert);
							b.SubParamsFalse.Convert(convert);
							break;
						case SingleChoiceWithSubParams s:
							foreach (Parameters sub in s.SubParams) {
								sub.Convert(convert);
							}
							break;
					}
				}
			}
		}

		public Parameter[] GetAllParameters() => groups.SelectMany(g => g.Parameters).ToArray();

		/// <summary>The first parameter of this name in any group, or null; sub-parameters are not searched.</summary>
		public Parameter FindParameter(string name) {
			foreach (ParameterGroup g in groups) {
				foreach (Parameter p in g.Parameters) {
					if (p.Name == name) {
						return p;
					}
				}
			}
			return null;
		}

		public Parameter GetParam(string name) {
			return FindParameter(name) ?? throw new ArgumentException("No parameter named '" + name + "'.");
		}

		public Parameter<T> GetParam<T>(string name) => (Parameter<T>)GetParam(name);

		public ParameterWithSubParams<T> GetParamWithSubParams<T>(string name) => (ParameterWithSubParams<T>)GetParam(name);

		public void SetValuesFromControls() {
			foreach (Parameter p in GetAllParameters()) {
				p.SetValueFromControl();
			}
		}

		public void UpdateControlsFromValue() {
			foreach (Parameter p in GetAllParameters()) {
				p.UpdateControlFromValue();
			}
		}

		public void ResetValues() {
			foreach (Parameter p in GetAllParameters()) {
				p.ResetValue();
			}
		}
	}
}
