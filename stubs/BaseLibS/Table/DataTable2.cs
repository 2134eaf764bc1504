// Stand-in for the outside library's in-memory table.
using System.Collections.Generic;
using System.Linq;

namespace BaseLibS.Table {
    [System.Serializable]
    public class DataTable2 : TableBase, IDataTable, ITableModel {
        private readonly List<DataRow2> rows = new List<DataRow2>();
        public DataTable2(string name, string description = "") : base(name, description) { }
        public long RowCount => rows.Count;
        int ITableModel.RowCount => rows.Count;
        public void AddRow(DataRow2 row) => rows.Add(row);
        public void Clear() => rows.Clear();
        public DataRow2 GetRow(int index) => rows[index];
        public IList<DataRow2> Rows => rows;

        public object GetEntry(int row, int column) => rows[row][column];
        public object GetEntry(int row, string columnName) => rows[row][GetColumnIndexOrThrow(columnName)];
        public void SetEntry(int row, int column, object value) => rows[row][column] = value;

        /// <summary>Removes the rows at the given indices; the rows after them move up.</summary>
        public void RemoveRows(IEnumerable<int> indices) {
            foreach (int i in indices.Distinct().OrderByDescending(i => i)) {
                rows.RemoveAt(i);
            }
        }
    }
}
