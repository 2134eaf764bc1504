// Stand-in for BaseLibS.Util.InputParameter: names one setting of a parameter file (its element name and the member it fills) with its type and default.
using System;
using BaseLibS.Mol;

namespace BaseLibS.Util {
	[Serializable]
	public abstract class InputParameter {
		/// <summary>The element name in the file.</summary>
		public string Name { get; }
		/// <summary>The public field or property of the owning object that holds the value.</summary>
		public string VariableName { get; }

		protected InputParameter(string name, string variableName) {
			Name = name;
			VariableName = variableName;
		}

		public abstract Type ValueType { get; }
		public abstract object DefaultValue { get; }

		public bool IsArray => ValueType.IsArray;
		public bool IsFastaFileInfo => ValueType == typeof(FastaFileInfo[]);
		public bool IsIsobaricLabelInfo => ValueType == typeof(IsobaricLabelInfo[]);
	}

	[Serializable]
	public class InputParameter<T> : InputParameter {
		private readonly T defaultValue;

		public InputParameter(string name, string variableName, T defaultValue = default) : base(name, variableName) {
			this.defaultValue = defaultValue;
		}

		public override Type ValueType => typeof(T);
		public override object DefaultValue => defaultValue;
	}
}
