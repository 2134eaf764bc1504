// Stand-in for the outside library's table interfaces: column definitions (ITable) and row filling (IDataTable).
using System.Collections.Generic;

namespace BaseLibS.Table {
    /// <summary>Read-only view of a table's name, description and columns.</summary>
    public interface ITableModel {
        string Name { get; }
        string Description { get; }
        int ColumnCount { get; }
        string GetColumnName(int index);
        string GetColumnDescription(int index);
    }

    public interface ITable : ITableModel {
        new string Name { get; set; }
        new string Description { get; set; }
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

    /// <summary>Keeps the column list shared by the table kinds.</summary>
    [System.Serializable]
    public abstract class TableBase : ITable {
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

        public DataRow2 NewRow() => new DataRow2(this);
    }
}
