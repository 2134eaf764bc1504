// Stand-in for the outside library's table that writes its rows to a tab-separated text file and,
// optionally, each row as a serialised object[] to a second file whose row offsets it records.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace BaseLibS.Table {
    public class DataTableWriterSerializer : TableBase, IDataTable {
        private readonly string txtPath;
        private readonly string serPath;
        private readonly bool verboseColumnHeaders;
        private readonly bool omitHeader;
        private readonly bool serialize;
        private StreamWriter txtWriter;
        private FileStream serStream;
        private readonly BinaryFormatter formatter = new BinaryFormatter();
        private readonly List<long> filePos = new List<long>();

        /// <summary>
        /// serPath may be null, then no serialised rows are written. With verboseColumnHeaders a second
        /// header line holds the column descriptions.
        /// </summary>
        public DataTableWriterSerializer(string txtPath, string serPath, bool verboseColumnHeaders)
            : this(txtPath, serPath, false, serPath != null, verboseColumnHeaders) { }

        /// <summary>
        /// A table written in parts that are later joined: every part but the first is made with
        /// continuation, so that only the first starts with the header. Without serialize no serialised
        /// rows are written; noHeader leaves out the header whatever the part.
        /// </summary>
        public DataTableWriterSerializer(string txtPath, string serPath, bool continuation, bool serialize,
            bool verboseColumnHeaders, bool noHeader = false) : base(Path.GetFileNameWithoutExtension(txtPath), "") {
            this.txtPath = txtPath;
            this.serPath = serPath;
            this.verboseColumnHeaders = verboseColumnHeaders;
            omitHeader = continuation || noHeader;
            this.serialize = serialize && serPath != null;
        }

        public long RowCount => filePos.Count;

        public void AddRow(DataRow2 row) {
            if (txtWriter == null) Open();
            object[] values = row.ItemArray;
            txtWriter.WriteLine(string.Join("\t", values.Select(Format)));
            filePos.Add(serStream?.Position ?? filePos.Count);
            if (serStream != null) formatter.Serialize(serStream, values);
        }

        private void Open() {
            txtWriter = new StreamWriter(txtPath, false, new UTF8Encoding(false));
            if (!omitHeader) txtWriter.WriteLine(string.Join("\t", Columns.Select(c => c.Name)));
            if (!omitHeader && verboseColumnHeaders) txtWriter.WriteLine(string.Join("\t", Columns.Select(c => c.Description.Replace("\t", " ").Replace("\r", " ").Replace("\n", " "))));
            if (serialize) serStream = new FileStream(serPath, FileMode.Create, FileAccess.Write);
        }

        /// <summary>Cell text: numbers in the invariant culture, lists joined by ';', null as empty.</summary>
        private static string Format(object o) {
            switch (o) {
                case null: return "";
                case string s: return s;
                case double d: return double.IsNaN(d) ? "NaN" : d.ToString(CultureInfo.InvariantCulture);
                case float f: return float.IsNaN(f) ? "NaN" : f.ToString(CultureInfo.InvariantCulture);
                case IFormattable x: return x.ToString(null, CultureInfo.InvariantCulture);
                case IEnumerable e: return string.Join(";", e.Cast<object>().Select(Format));
                default: return o.ToString();
            }
        }

        /// <summary>Removes the rows written so far; the column definitions stay.</summary>
        public void Clear() {
            txtWriter?.Dispose();
            serStream?.Dispose();
            txtWriter = null;
            serStream = null;
            filePos.Clear();
        }

        /// <summary>Offset of each row in the serialised file.</summary>
        public long[] GetFilePos() => filePos.ToArray();

        /// <summary>Finishes both files; a table without rows still gets its header line.</summary>
        public void Close() {
            if (txtWriter == null) Open();
            txtWriter.Dispose();
            serStream?.Dispose();
            txtWriter = null;
            serStream = null;
        }
    }
}
