// Stand-in for the base library's rounding shorthand: a value rounded to the significant digits used for masses in tables.
using BaseLibS.Num;

namespace BaseLibS.Cl {
	public static class RoundingExtensions {
		/// <summary>The value rounded to 8 significant digits.</summary>
		public static double RoundSignificantDigits(this double d) => NumUtils.RoundSignificantDigits(d, 8);
	}
}
