/*
 * Declares the m/z range table, whose row count and rows are served by CombinedDataM. Both static
 * helpers call ReadFileInfo before anything else. CreateColumns uses HasMsms to decide whether the
 * three MS/MS columns are added. FillTable writes rows only from the run's GetPosLayer layer,
 * through FillTableLayer, and disposes the run afterwards.
 */
namespace DorleRaLibS.Domains.Metabolites.Table
{
    using BaseLibS.Table;

    using DorleRaLibS.Domains.Metabolites.Basic; // for GroupParamsM
    using DorleRaLibS.Domains.Metabolites.Data; // for CombinedDataM

    public partial class MzRangeTableM : VirtualDataTable
    {
        /// <summary>
        /// The source of both the row count and the row contents.
        /// </summary>
        private readonly CombinedDataM combinedData;

        /// <summary>
        /// The row count is read from combinedData once and handed to the base class.
        /// </summary>
        public MzRangeTableM(string name, CombinedDataM combinedData)
            : base(name, "", combinedData.GetMzRangeTableCount())
        {
            this.combinedData = combinedData;
        }

        /// <summary>
        /// The long row index is cast to int, so the index must fit in an int.
        /// </summary>
        public override object[] GetRowData(long row)
        {
            return combinedData.GetMzRangeTableRow((int)row);
        }

        public static void CreateColumns(ITable table, CombinedDataM combinedData)
        {
            // Runs before HasMsms is read below, so the MS/MS columns can depend on that flag.
            combinedData.ReadFileInfo();
            table.AddColumn("Raw file", 120, ColumnType.Unknown, "The name of the RAW-File the mass spectral data was derived from.");
            table.AddColumn("m/z", 80, ColumnType.Double, "The mass-over-charge value.");
            table.AddColumn("Peaks / Da", 70, ColumnType.Double, "The average number of peaks detected per Dalton.");
            table.AddColumn("Single peaks / Da", 70, ColumnType.Double, "The average number of single peaks detected per Dalton.");
            table.AddColumn("Isotope patterns / Da", 70, ColumnType.Double, "The average number of isotope patterns detected per Dalton.");
            table.AddColumn("Single isotope patterns / Da", 70, ColumnType.Double, "The average number of single isotope patterns detected per Dalton.");
            table.AddColumn("SILAC pairs / Da", 70, ColumnType.Double, "The average number of SILAC pairs detected per Dalton.");
            table.AddColumn("Identified SILAC pairs / Da", 70, ColumnType.Double, "The percentage of SILAC pairs actually identified.");
            table.AddColumn("SILAC identification rate [%]", 70, ColumnType.Double, "The percentage of the detected SILAC pairs that were identified.");
            if (combinedData.HasMsms)
            {
                table.AddColumn("MS/MS / Da", 70, ColumnType.Double, "The average number of MS/MS events per Dalton.");
                table.AddColumn("Identified MS/MS / Da", 70, ColumnType.Double, "The average number of identified MS/MS events per Dalton.");
                table.AddColumn("Identification rate [%]", 70, ColumnType.Double, "The percentage of tandem MS scans that were identified.");
            }
        }

        /// <summary>
        /// Only the GetPosLayer layer is passed on, so each raw file adds rows from that single
        /// layer.
        /// </summary>
        public static void FillTable(IDataTable table, string rawFile, int rawFileIndex, CombinedDataM combinedData, GroupParamsM param)
        {
            combinedData.ReadFileInfo();
            RunM rawFileStat = new RunM(rawFile);
            FillTableLayer(rawFileStat.GetPosLayer(), table);
            rawFileStat.DeepDispose();
        }
    }
}
