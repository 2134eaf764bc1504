// Stand-in for the outside library's table whose rows are not held but fetched on request by index.
namespace BaseLibS.Table {
    public abstract class VirtualDataTable : TableBase, ITableModel {
        protected VirtualDataTable(string name, string description, long rowCount) : base(name, description) {
            RowCount = rowCount;
        }
        public long RowCount { get; protected set; }
        /// <summary>The values of the row, one per column in column order.</summary>
        public abstract object[] GetRowData(long row);
        /// <summary>The value of one cell, or null for a column index beyond the row's values.</summary>
        public object GetEntry(long row, int column) {
            object[] data = GetRowData(row);
            return column < data.Length ? data[column] : null;
        }
        int ITableModel.RowCount => (int) RowCount;
        object ITableModel.GetEntry(int row, int column) => GetEntry(row, column);
        public object GetEntry(int row, string columnName) => GetEntry(row, GetColumnIndexOrThrow(columnName));
    }
}
