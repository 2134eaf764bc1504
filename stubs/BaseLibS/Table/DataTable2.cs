// Stand-in for the outside library's in-memory table.
using System.Collections.Generic;

namespace BaseLibS.Table {
    [System.Serializable]
    public class DataTable2 : TableBase, IDataTable {
        private readonly List<DataRow2> rows = new List<DataRow2>();
        public DataTable2(string name, string description = "") : base(name, description) { }
        public long RowCount => rows.Count;
        public void AddRow(DataRow2 row) => rows.Add(row);
        public void Clear() => rows.Clear();
        public DataRow2 GetRow(int index) => rows[index];
        public IList<DataRow2> Rows => rows;
    }
}
