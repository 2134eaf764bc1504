// Stand-in for the outside library's table row: one value per column, set and read by column name or index.
using System;
using BaseLibS.Num;

namespace BaseLibS.Table {
    [System.Serializable]
    public class DataRow2 {
        private readonly ITable table;
        private object[] values;
        public DataRow2(ITable table) {
            this.table = table;
            values = new object[table.ColumnCount];
        }

        /// <summary>The value of each column in column order; unset cells are null.</summary>
        public object[] ItemArray {
            get {
                if (values.Length < table.ColumnCount) Array.Resize(ref values, table.ColumnCount);
                return values;
            }
        }

        public object this[int index] {
            get => index < values.Length ? values[index] : null;
            set => ItemArray[index] = value;
        }

        /// <summary>An unknown column name throws ArgumentException.</summary>
        public object this[string name] {
            get => this[Index(name)];
            set => this[Index(name)] = value;
        }

        private int Index(string name) {
            int i = table.GetColumnIndex(name);
            if (i < 0) throw new ArgumentException("Column " + name + " does not exist in table " + table.Name + ".");
            return i;
        }

        /// <summary>Sets the value rounded to the given number of significant digits.</summary>
        public void SetDouble(string name, double value, int significantDigits) {
            this[name] = NumUtils.RoundSignificantDigits(value, significantDigits);
        }
    }
}
