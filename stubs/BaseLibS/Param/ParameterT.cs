// Stand-in for BaseLibS.Param.Parameter<T>: a parameter holding a typed value and its default.
using System;
using System.Globalization;
using System.Linq;

namespace BaseLibS.Param {
	[Serializable]
	public abstract class Parameter<T> : Parameter {
		public T Value { get; set; }
		public T Default { get; set; }

		protected Parameter(string name) : base(name) { }

		protected Parameter(string name, T value) : base(name) {
			Value = value;
			Default = value;
		}

		/// <summary>The value as the form holds it; without a form this is Value.</summary>
		public T Value2 => Value;

		public override void ResetValue() {
			Value = Default;
		}

		public override void Clear() {
			Value = default(T);
		}

		/// <summary>Scalars in invariant culture; arrays as their items joined by ';'.</summary>
		public override string StringValue {
			get {
				if (Value is Array a) {
					return string.Join(";", a.Cast<object>().Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)));
				}
				return Convert.ToString(Value, CultureInfo.InvariantCulture);
			}
			set {
				Type t = typeof(T);
				if (t.IsArray) {
					string[] items = string.IsNullOrEmpty(value) ? new string[0] : value.Split(';');
					Type e = t.GetElementType();
					Array a = Array.CreateInstance(e, items.Length);
					for (int i = 0; i < items.Length; i++) {
						a.SetValue(Convert.ChangeType(items[i], e, CultureInfo.InvariantCulture), i);
					}
					Value = (T)(object)a;
				} else {
					Value = (T)Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
				}
			}
		}
	}
}
