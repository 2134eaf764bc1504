// Stand-in for the outside library's string helpers: joining, splitting, quoted CSV, replacements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BaseLibS.Util {
    public static class StringUtils {
        /// <summary>Characters that would break a tab-separated table cell, with their replacements.</summary>
        public static readonly Dictionary<string, string> invalidR = new Dictionary<string, string> {
            {"\t", " "}, {"\r\n", " "}, {"\n", " "}, {"\r", " "}
        };

        private static string Str<T>(T o) {
            return o is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : o?.ToString() ?? "";
        }

        /// <summary>The number written with Unicode subscript digits, such as "₁₂" for 12.</summary>
        public static string ToSubscript(this int value) {
            var sb = new System.Text.StringBuilder();
            foreach (char c in value.ToString(System.Globalization.CultureInfo.InvariantCulture)) sb.Append(c == '-' ? '\u208B' : (char) ('\u2080' + (c - '0')));
            return sb.ToString();
        }

        /// <summary>Breaks the text into lines of at most maxLength characters, at whitespace.</summary>
        public static string ReturnAtWhitespace(string s, int maxLength = 80) {
            var lines = new List<string>();
            string line = "";
            foreach (string word in s.Split((char[]) null, StringSplitOptions.RemoveEmptyEntries)) {
                if (line.Length > 0 && line.Length + 1 + word.Length > maxLength) {
                    lines.Add(line);
                    line = word;
                } else line = line.Length == 0 ? word : line + " " + word;
            }
            if (line.Length > 0) lines.Add(line);
            return string.Join("\n", lines);
        }

        public static string Concat<T>(string separator, IEnumerable<T> o) {
            return o == null ? "" : string.Join(separator, o.Select(Str));
        }

        /// <summary>Joins the inner lists with separator2 and the results with separator1.</summary>
        public static string Concat<T>(string separator1, string separator2, IEnumerable<IEnumerable<T>> o) {
            return o == null ? "" : string.Join(separator1, o.Select(x => Concat(separator2, x)));
        }

        /// <summary>Inverse of Concat(separator1, separator2, o); an empty text gives an empty array, the text "null" (written for
        /// a missing list) null.</summary>
        public static string[][] Split(char separator1, char separator2, string s) {
            if (s == "null") return null;
            if (string.IsNullOrEmpty(s)) return new string[0][];
            return s.Split(separator1).Select(x => x.Length == 0 ? new string[0] : x.Split(separator2)).ToArray();
        }

        public static string Replace(this string s, Dictionary<string, string> replacements) {
            if (s == null) return null;
            foreach (KeyValuePair<string, string> p in replacements) s = s.Replace(p.Key, p.Value);
            return s;
        }

        public static string Repeat(char c, int n) => new string(c, Math.Max(0, n));

        public static string Repeat(string s, int n) {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < n; i++) sb.Append(s);
            return sb.ToString();
        }

        public static string IntToStringLeadingZeroes(int n, int digits) => n.ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0');

        /// <summary>The entries of a dictionary (e.g. Exception.Data) as "key=value" pairs.</summary>
        public static string ToString(IDictionary data) {
            if (data == null) return "";
            List<string> parts = new List<string>();
            foreach (DictionaryEntry e in data) parts.Add(e.Key + "=" + e.Value);
            return string.Join(";", parts);
        }

        /// <summary>All start positions of sub in s, overlapping matches included.</summary>
        public static int[] AllIndicesOf(string s, string sub) {
            List<int> result = new List<int>();
            if (string.IsNullOrEmpty(sub)) return new int[0];
            for (int i = s.IndexOf(sub, StringComparison.Ordinal); i >= 0; i = s.IndexOf(sub, i + 1, StringComparison.Ordinal)) {
                result.Add(i);
            }
            return result.ToArray();
        }

        public static bool AreDigits(string s) => s.Length > 0 && s.All(char.IsDigit);

        public static string RemoveWhitespace(string s) => new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray());

        /// <summary>Replaces characters not allowed in file names by '_'.</summary>
        public static string ReplaceCharactersForFilename(this string s) {
            char[] invalid = Path.GetInvalidFileNameChars().Concat(new[] {' ', '/', '\\', ':', '*', '?', '"', '<', '>', '|'}).ToArray();
            return new string(s.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }

        /// <summary>
        /// Cuts the longest prefix common to all strings and, if removeSuffix, the longest common suffix.
        /// </summary>
        public static string[] RemoveCommonSubstrings(IList<string> x, bool removeSuffix) {
            if (x.Count < 2) return x.ToArray();
            int minLen = x.Min(s => s.Length);
            int pre = 0;
            while (pre < minLen && x.All(s => s[pre] == x[0][pre])) pre++;
            int suf = 0;
            while (removeSuffix && suf < minLen - pre && x.All(s => s[s.Length - 1 - suf] == x[0][x[0].Length - 1 - suf])) suf++;
            return x.Select(s => s.Substring(pre, s.Length - pre - suf)).ToArray();
        }

        /// <summary>Each item in double quotes (inner quotes doubled), joined by commas.</summary>
        public static string JoinQuotedCsv(this IEnumerable<string> x) {
            return string.Join(",", x.Select(s => "\"" + (s ?? "").Replace("\"", "\"\"") + "\""));
        }

        /// <summary>Splits comma-separated text in which items may be quoted; inverse of JoinQuotedCsv.</summary>
        public static string[] SplitQuotedCsv(this string s) {
            List<string> result = new List<string>();
            StringBuilder current = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                if (quoted) {
                    if (c == '"' && i + 1 < s.Length && s[i + 1] == '"') {
                        current.Append('"');
                        i++;
                    } else if (c == '"') {
                        quoted = false;
                    } else {
                        current.Append(c);
                    }
                } else if (c == '"') {
                    quoted = true;
                } else if (c == ',') {
                    result.Add(current.ToString());
                    current.Clear();
                } else {
                    current.Append(c);
                }
            }
            result.Add(current.ToString());
            return result.ToArray();
        }
    }
}
