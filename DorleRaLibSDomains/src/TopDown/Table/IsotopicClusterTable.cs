/*
 * Maps isotopic clusters to and from a twelve-column table. CreateColumns adds the columns from
 * Cols in id order. FillTable writes one row per cluster into any IDataTable, setting cells by
 * column name. GetIsotopicClusters rebuilds clusters from rows that GetRowData fetches from the
 * IIsotopicClusterTableData given to the constructor. Writing and reading share two conventions:
 * the column positions in ColumnIds and the ';'-joined isotope intensity string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeconPluginLib;
using BaseLibS.Num;
using BaseLibS.Param;
using BaseLibS.Table;
using BaseLibS.Util;
using DorleRaLibS.Base;

namespace DorleRaLibS.Domains.TopDown.Table
{
    /// <summary>
    /// Table view of isotopic clusters; column ids are also the column positions.
    /// </summary>
    public class IsotopicClusterTable : VirtualDataTable
    {
        /// <summary>
        /// TotalNumber is the column count, not a column of its own. A new column needs id
        /// TotalNumber, with TotalNumber then raised by one, plus a matching entry in Cols.
        /// </summary>
        private static class ColumnIds
        {
            public static int
                Cluster = 0,
                Index = 1,
                RtStart = 2,
                SpectrumIndex = 3,
                Charge = 4,
                Mass = 5,
                Merit = 6,
                Intensity = 7,
                FileName = 8,
                DeconvolutionName = 9,
                IsotopeIntensities = 10,
                RtEnd = 11,
                TotalNumber = 12;
        }

        /// <summary>
        /// Keyed by column id; CreateColumns adds ids 0 to TotalNumber - 1 in order, so every id in
        /// that range needs an entry here or the lookup throws.
        /// </summary>
        private static readonly Dictionary<int, (string, int, ColumnType type, string)> Cols =
            new Dictionary<int, (string, int, ColumnType type, string)>
            {
                {ColumnIds.Index, ("Index", 70, ColumnType.Int, "The scan number (defined in the raw-file) at which the full scan was made.")},
                {ColumnIds.FileName, ("Raw File", 70, ColumnType.String, "Raw file name")},
                {ColumnIds.DeconvolutionName, ("DeconvolutionName", 70, ColumnType.String, "Deconvolution algorithm")},
                {ColumnIds.Cluster, ("Charge state cluster", 70, ColumnType.Int, "The scan number (defined in the raw-file) at which the full scan was made")},
                {ColumnIds.RtStart, ("Start time", 70, ColumnType.Double, "Start retention time.")},
                {ColumnIds.RtEnd, ("End time", 70, ColumnType.Double, "End retention time.")},
                {ColumnIds.SpectrumIndex, ("Spectrum index", 70, ColumnType.Int, "The spectrum index.")},
                {ColumnIds.Charge, ("Charge", 70, ColumnType.Int, "The consecutive index of this full scan.")},
                {ColumnIds.Mass, ("Mass", 70, ColumnType.Double, "")},
                {ColumnIds.Merit, ("Merit", 70, ColumnType.Double, "")},
                {ColumnIds.Intensity, ("Intensity", 70, ColumnType.Double, "")},
                {ColumnIds.IsotopeIntensities, ("Isotope intensities", 70, ColumnType.String, "Isotope intensities values")}
            };

        /// <summary>
        /// Supplies both the row count handed to the base constructor and the cell values of each
        /// row on request.
        /// </summary>
        private readonly IIsotopicClusterTableData _data;

        /// <summary>
        /// The row count is fixed here from data.GetIsotopicClusterTableCount(). A null data throws
        /// before the body runs, because it is dereferenced in the base call.
        /// </summary>
        public IsotopicClusterTable(string name, string description, IIsotopicClusterTableData data)
            : base(name, description, data.GetIsotopicClusterTableCount())
        {
            Description = "The top-down features detected by deconvolution algorithm";
            _data = data;
            // Runs after _data is assigned. The table itself is passed as the ITable, so its
            // columns come out in the same order as in the written per-file tables.
            CreateColumns(this);
        }

        public static void CreateColumns(ITable dataTable)
        {
            dataTable.Description = "The top-down features detected by deconvolution algorithm";
            // The loop order fixes the column positions: id i becomes column i. For example, Mass
            // with id 5 is the sixth column, which is why row arrays can be indexed by id.
            for (int i = 0; i < ColumnIds.TotalNumber; i++)
            {
                var col = Cols[i];
                dataTable.AddColumn(col.Item1, col.Item2, col.Item3, col.Item4);
            }
        }

        /// <summary>
        /// Turns table rows back into clusters; the column indices used here must match the column
        /// order from CreateColumns.
        /// </summary>
        public IsotopicCluster[] GetIsotopicClusters(IEnumerable<int> rows)
        {
            // ToArray makes the conversion eager, so each row index is read once, in the order
            // given. Duplicate indices yield duplicate clusters.
            return rows.Select(row =>
            {
                var data = GetRowData(row);
                IsotopicCluster isotopicCluster = new IsotopicCluster();
                isotopicCluster.Index = Convert.ToInt32(data[ColumnIds.Index]);
                isotopicCluster.RawFile = data[ColumnIds.FileName].ToString();
                isotopicCluster.DeconvolutionPlugin = data[ColumnIds.DeconvolutionName].ToString();
                isotopicCluster.ChargeStateCluster = Convert.ToInt32(data[ColumnIds.Cluster]);
                isotopicCluster.SpectrumIndex = Convert.ToInt32(data[ColumnIds.SpectrumIndex]);
                // Double columns are unboxed with a cast, so the row data must hold boxed doubles
                // there. Integer columns go through Convert.ToInt32, which accepts any convertible
                // numeric value.
                isotopicCluster.RtStart = (double) data[ColumnIds.RtStart];
                isotopicCluster.RtEnd = (double) data[ColumnIds.RtEnd];
                isotopicCluster.Charge = Convert.ToInt32(data[ColumnIds.Charge]);
                isotopicCluster.Mass = (double) data[ColumnIds.Mass];
                isotopicCluster.Merit = (double) data[ColumnIds.Merit];
                isotopicCluster.Intensity = (double) data[ColumnIds.Intensity];
                // Isotope intensities are stored as one ';'-joined string written by FillTable; an
                // empty string makes double.Parse throw.
                isotopicCluster.IsotopeIntensities = data[ColumnIds.IsotopeIntensities].ToString().Split(';').Select(double.Parse).ToArray();
                return isotopicCluster;
            }).ToArray();
        }

        /// <summary>
        /// Cells are set by column name, so renaming a column in Cols changes both writing and
        /// reading.
        /// </summary>
        internal static void FillTable(IDataTable table, IsotopicCluster[] isotopicClusters, string fileName, string deconvolutionName)
        {
            foreach (var ic in isotopicClusters)
            {
                DataRow2 row = table.NewRow();
                row[Cols[ColumnIds.FileName].Item1] = fileName;
                row[Cols[ColumnIds.DeconvolutionName].Item1] = deconvolutionName;
                row[Cols[ColumnIds.Cluster].Item1] = ic.ChargeStateCluster;
                row[Cols[ColumnIds.Index].Item1] = ic.Index;
                row[Cols[ColumnIds.RtStart].Item1] = ic.RtStart;
                row[Cols[ColumnIds.RtEnd].Item1] = ic.RtEnd;
                row[Cols[ColumnIds.SpectrumIndex].Item1] = ic.SpectrumIndex;
                row[Cols[ColumnIds.Charge].Item1] = ic.Charge;
                row[Cols[ColumnIds.Mass].Item1] = ic.Mass;
                row[Cols[ColumnIds.Merit].Item1] = ic.Merit;
                row[Cols[ColumnIds.Intensity].Item1] = ic.Intensity;
                // string.Join uses each double's default text form, which GetIsotopicClusters
                // parses back with double.Parse. For example, intensities {3, 4} are written as
                // "3;4", while an empty array is written as an empty string.
                row[Cols[ColumnIds.IsotopeIntensities].Item1] = string.Join(";", ic.IsotopeIntensities);
                // Every row from one call carries the same fileName and deconvolutionName, so each
                // plugin's clusters for a file are added in a separate call.
                table.AddRow(row);
            }
        }

        /// <summary>
        /// Returns one object per column, indexed by column id, as GetIsotopicClusters expects.
        /// </summary>
        public override object[] GetRowData(long row)
        {
            return _data.GetIsotopicClusterTableRow(row);
        }
    }
}
