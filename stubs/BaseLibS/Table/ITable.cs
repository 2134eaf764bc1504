// Stand-in for the outside library's table interfaces: column definitions (ITable), row filling (IDataTable)
// and the rows and cells a table view shows (ITableModel).
using System.Collections.Generic;

namespace BaseLibS.Table {
    /// <summary>Read-only view of a table's name, description, columns and cells.</summary>
    public interface ITableModel {
        string Name { get; }
        string Description { get; }
        int ColumnCount { get; }
        string GetColumnName(int index);
        string GetColumnDescription(int index);
        int GetColumnWidth(int index);
        ColumnType GetColumnType(int index);
        /// <summary>Index of the named column, or -1.</summary>
        int GetColumnIndex(string name);
        int RowCount { get; }
        /// <summary>The value of one cell; null when unset.</summary>
        object GetEntry(int row, int column);
        /// <summary>The value of one cell; an unknown column name throws ArgumentException.</summary>
        object GetEntry(int row, string columnName);
    }

    public interface ITable {
        string Name { get; set; }
        string Description { get; set; }
        int ColumnCount { get; }
        string GetColumnName(int index);
        string GetColumnDescription(int index);
        IList<TableColumn> Columns { get; }
        void AddColumn(string name, int width, ColumnType columnType, string description = "");
        /// <summary>Index of the named column, or -1.</summary>
        int GetColumnIndex(string name);
    }

    public interface IDataTable : ITable {
        long RowCount { get; }
        DataRow2 NewRow();
        void AddRow(DataRow2 row);
        void Clear();
    }

    [System.Serializable]
    public class TableColumn {
        public string Name { get; }
        public int Width { get; }
        public ColumnType ColumnType { get; }
        public string Description { get; }
        public TableColumn(string name, int width, ColumnType columnType, string description) {
            Name = name;
            Width = width;
            ColumnType = columnType;
            Description = description ?? "";
        }
    }

    /// <summary>
    /// Keeps the column list shared by the table kinds. Over remoting a table goes by reference, for as long as the
    /// process that holds it, so that an edit of a table handed out by a server lands in the server's table.
    /// </summary>
    [System.Serializable]
    public abstract class TableBase : System.MarshalByRefObject, ITable {
        public override object InitializeLifetimeService() => null;
        private readonly List<TableColumn> columns = new List<TableColumn>();
        private readonly Dictionary<string, int> nameToIndex = new Dictionary<string, int>();
        protected TableBase(string name, string description) {
            Name = name;
            Description = description;
        }
        public string Name { get; set; }
        public string Description { get; set; }
        public int ColumnCount => columns.Count;
        public IList<TableColumn> Columns => columns;

        /// <summary>A column whose name is already present is ignored.</summary>
        public void AddColumn(string name, int width, ColumnType columnType, string description = "") {
            if (nameToIndex.ContainsKey(name)) return;
            nameToIndex.Add(name, columns.Count);
            columns.Add(new TableColumn(name, width, columnType, description));
        }

        public int GetColumnIndex(string name) => nameToIndex.TryGetValue(name, out int i) ? i : -1;
        public string GetColumnName(int index) => columns[index].Name;
        public string GetColumnDescription(int index) => columns[index].Description;
        public int GetColumnWidth(int index) => columns[index].Width;
        public ColumnType GetColumnType(int index) => columns[index].ColumnType;

        /// <summary>Index of the named column; an unknown name throws ArgumentException.</summary>
        protected int GetColumnIndexOrThrow(string name) {
            int i = GetColumnIndex(name);
            if (i < 0) throw new System.ArgumentException("Column " + name + " does not exist in table " + Name + ".");
            return i;
        }

        public DataRow2 NewRow() => new DataRow2(this);
    }
}
