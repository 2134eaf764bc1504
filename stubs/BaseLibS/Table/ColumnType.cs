// Stand-in for the outside library's kinds of table columns.
namespace BaseLibS.Table {
    /// <summary>
    /// Callers use several spellings for the same kind of column (e.g. Double, DOUBLE, double64, Real, Numeric);
    /// each spelling they use is listed as an equal value of its kind.
    /// </summary>
    public enum ColumnType {
        String,
        Text = String,
        StringLong = String,
        StringMemo = String,
        StringType = String,
        StringReadOnly = String,
        Char = String,
        Integer,
        Int = Integer,
        INT32 = Integer,
        int32 = Integer,
        Double,
        DOUBLE = Double,
        double64 = Double,
        Real = Double,
        Numeric = Double,
        Float2 = Double,
        Categorical,
        Category = Categorical,
        Flag,
        Boolean = Flag,
        Expression,
        IntegerArray,
        IntArray = IntegerArray,
        DoubleArray,
        DoubleList = DoubleArray,
        Array = DoubleArray,
        StringList,
        List = StringList,
        Object,
        ObjectArray = Object,
        Other = Object,
        Unknown = Object,
        Label,
        Sequence,
        DateTime,
        Date = DateTime
    }
}
