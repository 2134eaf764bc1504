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

		/// <summary>
		/// A parameter that makes its own control (CreateControl) copies the control's content into its value
		/// here; for the others the parameter panel keeps the value in step with the control it makes.
		/// </summary>
		public virtual void SetValueFromControl() { }

		/// <summary>Set by the parameter panel that made the field of a parameter: shows the value in that field.</summary>
		[NonSerialized] public Action ShowValueInField;

		/// <summary>Shows the value in the parameter's field, for a value set after the field was made.</summary>
		public virtual void UpdateControlFromValue() => ShowValueInField?.Invoke();

		/// <summary>The parameter's own editing control, or null when the parameter panel makes the control.</summary>
		public virtual object CreateControl() => null;

		public abstract void ResetValue();

		/// <summary>Sets the value to the empty value of its kind.</summary>
		public abstract void Clear();

		public override string ToString() => Name + ": " + StringValue;
	}
}
