// Stand-in for the outside library's reader of columns from a delimited text table with a header line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLibS.Util;

namespace BaseLibS.Parse {
    public static class TabSep {
        /// <summary>Null if the file can be opened for reading, else the reason it cannot.</summary>
        public static string CanOpen(string filename) {
            try {
                using (new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) return null;
            } catch (Exception e) {
                return e.Message;
            }
        }

        public static string[] GetColumnNames(string filename, char separator = '\t') {
            using (StreamReader reader = new StreamReader(filename)) {
                string header = reader.ReadLine();
                return header == null ? new string[0] : header.Split(separator).Select(s => s.Trim()).ToArray();
            }
        }

        public static bool HasColumn(string name, string filename, char separator = '\t') => GetColumnNames(filename, separator).Contains(name);

        /// <summary>Whether the file has a column of this name in any case; columnName is its name as written there.</summary>
        public static bool HasColumnCaseInsensitive(string name, string filename, char separator, out string columnName) {
            columnName = GetColumnNames(filename, separator).FirstOrDefault(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase));
            return columnName != null;
        }

        /// <summary>
        /// The named columns, one array per name, in file order; nskip lines after the header are skipped.
        /// A missing column throws ArgumentException; short rows give empty cells.
        /// </summary>
        public static string[][] GetColumns(IList<string> names, string filename, int nskip = 0, char separator = '\t') {
            string[] header = GetColumnNames(filename, separator);
            int[] inds = names.Select(n => Array.IndexOf(header, n)).ToArray();
            for (int i = 0; i < inds.Length; i++) {
                if (inds[i] < 0) throw new ArgumentException("Column " + names[i] + " is missing in " + filename);
            }
            List<string>[] cols = inds.Select(_ => new List<string>()).ToArray();
            using (StreamReader reader = new StreamReader(filename)) {
                reader.ReadLine();
                for (int i = 0; i < nskip; i++) reader.ReadLine();
                string line;
                while ((line = reader.ReadLine()) != null) {
                    if (line.Length == 0) continue;
                    string[] w = line.Split(separator);
                    for (int i = 0; i < inds.Length; i++) cols[i].Add(inds[i] < w.Length ? w[inds[i]].Trim() : "");
                }
            }
            return cols.Select(c => c.ToArray()).ToArray();
        }

        public static string[] GetColumn(string name, string filename, char separator = '\t') => GetColumns(new[] {name}, filename, 0, separator)[0];

        private static double ToDouble(string s) => Parser.TryDouble(s, out double d) ? d : double.NaN;

        /// <summary>Numeric columns; empty or unparsable cells become NaN.</summary>
        public static double[][] GetDoubleColumns(IList<string> names, string filename, char separator = '\t') =>
            GetColumns(names, filename, 0, separator).Select(c => c.Select(ToDouble).ToArray()).ToArray();

        public static float[][] GetFloatColumns(IList<string> names, string filename, char separator = '\t') =>
            GetColumns(names, filename, 0, separator).Select(c => c.Select(s => (float) ToDouble(s)).ToArray()).ToArray();

        public static double[] GetDoubleColumn(string name, string filename, char separator = '\t') => GetDoubleColumns(new[] {name}, filename, separator)[0];
        public static float[] GetFloatColumn(string name, string filename, char separator = '\t') => GetFloatColumns(new[] {name}, filename, separator)[0];
        public static int[] GetIntColumn(string name, string filename, char separator = '\t') => GetColumn(name, filename, separator).Select(Parser.Int).ToArray();
        public static short[] GetShortColumn(string name, string filename, char separator = '\t') => GetColumn(name, filename, separator).Select(s => short.Parse(s)).ToArray();
    }
}
