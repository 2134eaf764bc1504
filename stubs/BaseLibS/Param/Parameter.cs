// Stand-in for BaseLibS.Param.Parameter: one named value of a parameter tree; without a form the value itself is the state.
using System;

namespace BaseLibS.Param {
	[Serializable]
	public abstract class Parameter {
		public string Name { get; }
		public string Help { get; set; }
		public bool Visible { get; set; } = true;
		public int ParamNameWidth { get; set; }
		public int TotalWidth { get; set; }

		protected Parameter(string name) {
			Name = name;
		}

		/// <summary>The value as text, as shown to the user and as stored by name.</summary>
		public abstract string StringValue { get; set; }

		/// <summary>No control is attached in this build, so the value already is what is shown.</summary>
		public virtual void SetValueFromControl() { }

		public virtual void UpdateControlFromValue() { }

		public abstract void ResetValue();

		public override string ToString() => Name + ": " + StringValue;
	}
}
