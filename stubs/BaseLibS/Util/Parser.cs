// Stand-in for the outside library's culture-independent number parsing and formatting.
using System;
using System.Globalization;

namespace BaseLibS.Util {
    public static class Parser {
        private static readonly CultureInfo inv = CultureInfo.InvariantCulture;
        private const NumberStyles styles = NumberStyles.Float | NumberStyles.AllowThousands;

        /// <summary>Parses with the invariant culture; "NaN", "Infinity" and "-Infinity" are accepted.</summary>
        public static double Double(string s) => double.Parse(s.Trim(), styles, inv);
        public static float Float(string s) => float.Parse(s.Trim(), styles, inv);
        public static decimal Decimal(string s) => decimal.Parse(s.Trim(), styles, inv);
        public static int Int(string s) => int.Parse(s.Trim(), NumberStyles.Integer, inv);
        public static bool TryDouble(string s, out double x) => double.TryParse(s?.Trim(), styles, inv, out x);
        public static bool TryFloat(string s, out float x) => float.TryParse(s?.Trim(), styles, inv, out x);
        public static bool TryInt(string s, out int x) => int.TryParse(s?.Trim(), NumberStyles.Integer, inv, out x);

        /// <summary>Round-trip text of the value in the invariant culture.</summary>
        public static string ToString(double x) => x.ToString("R", inv);
        public static string ToString(float x) => x.ToString("R", inv);
        public static string ToString(decimal x) => x.ToString(inv);
        public static string ToString(int x) => x.ToString(inv);
        public static string ToString(long x) => x.ToString(inv);
        public static string ToString(char x) => x.ToString();
        public static string ToString(object x) => x is IFormattable f ? f.ToString(null, inv) : x?.ToString() ?? "";
    }
}
