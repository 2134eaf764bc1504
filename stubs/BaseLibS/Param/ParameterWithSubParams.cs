// Stand-in for BaseLibS.Param.ParameterWithSubParams<T>: a parameter whose value selects a set of sub-parameters.
using System;

namespace BaseLibS.Param {
	[Serializable]
	public abstract class ParameterWithSubParams<T> : Parameter<T> {
		protected ParameterWithSubParams(string name, T value) : base(name, value) { }

		/// <summary>The sub-parameters belonging to the current value.</summary>
		public abstract Parameters GetSubParameters();

		public override void UpdateControlFromValue() {
			base.UpdateControlFromValue();
			GetSubParameters()?.UpdateControlsFromValue();
		}
	}
}
