// Stand-in for BaseLibS.Num.Matrix.MatrixIndexer and its float/double implementations: a dense 2D matrix.
namespace BaseLibS.Num.Matrix
{
    public enum MatrixAccess
    {
        Rows,
        Columns
    }

    public abstract class MatrixIndexer
    {
        public abstract int RowCount { get; }
        public abstract int ColumnCount { get; }
        public abstract double this[int i, int j] { get; set; }

        /// <summary>Row i (access Rows) or column i (access Columns) as a vector.</summary>
        public double[] GetVector(MatrixAccess access, int i)
        {
            int n = access == MatrixAccess.Rows ? ColumnCount : RowCount;
            var r = new double[n];
            for (int k = 0; k < n; k++) r[k] = access == MatrixAccess.Rows ? this[i, k] : this[k, i];
            return r;
        }

        public int Count(MatrixAccess access) => access == MatrixAccess.Rows ? RowCount : ColumnCount;
    }

    public class FloatMatrixIndexer : MatrixIndexer
    {
        private readonly float[,] values;
        public FloatMatrixIndexer(float[,] values) => this.values = values;
        public override int RowCount => values.GetLength(0);
        public override int ColumnCount => values.GetLength(1);

        public override double this[int i, int j]
        {
            get => values[i, j];
            set => values[i, j] = (float) value;
        }
    }

    public class DoubleMatrixIndexer : MatrixIndexer
    {
        private readonly double[,] values;
        public DoubleMatrixIndexer(double[,] values) => this.values = values;
        public override int RowCount => values.GetLength(0);
        public override int ColumnCount => values.GetLength(1);

        public override double this[int i, int j]
        {
            get => values[i, j];
            set => values[i, j] = value;
        }
    }
}
