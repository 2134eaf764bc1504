/*
 * Builds the parameters table as Parameter/Value string pairs, with rows served by CombinedDataM.
 * Fill writes the executing assembly's version first. FillIdentifyParams then adds two rows for
 * each key in msmsParams, and then three global settings. Each added row goes through Add, which
 * sets both cells and appends the row.
 */
namespace DorleRaLibS.Domains.Metabolites.Table
{
    using BaseLibS.Table; // for IDataTable

    using DorleRaLibS.Domains.Metabolites.Basic; // for DorleRaMParams
    using DorleRaLibS.Domains.Metabolites.Data; // for CombinedDataM

    public class ParameterTableM : VirtualDataTable
    {
        private readonly CombinedDataM combinedData;

        /// <summary>
        /// The row count is read from combinedData once and handed to the base class.
        /// </summary>
        public ParameterTableM(string name, CombinedDataM combinedData)
            : base(name, "", combinedData.GetParametersTableCount())
        {
            this.combinedData = combinedData;
        }

        public override object[] GetRowData(long row)
        {
            // The long row index is cast to int before the lookup.
            return combinedData.GetParametersTableRow((int)row);
        }

        public static void CreateColumns(ITable table)
        {
            table.Description = "This table contains the values of all parameters that were used for processing the data.";
            table.AddColumn("Parameter", 200, ColumnType.String, "The name of the paramater.");
            table.AddColumn("Value", 120, ColumnType.String, "The value of the parameter.");
        }

        public static void Fill(IDataTable table, DorleRaMParams mqpar)
        {
            // General
            DataRow2 row = table.NewRow();
            // GetExecutingAssembly returns the assembly that contains this code, so the version
            // shown is that assembly's version.
            Add(row, table, "Version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());//version
            FillIdentifyParams(table, mqpar);
        }

        /// <summary>
        /// Writes a Top MS/MS peaks row and a deisotoping row for each key of msmsParams, with the
        /// key in parentheses. The row order follows the order of its Keys enumeration.
        /// </summary>
        private static void FillIdentifyParams(IDataTable table, DorleRaMParams mqpar)
        {
            DataRow2 row = table.NewRow();

            foreach (string tolUnit in mqpar.msmsParams.Keys)
            {
                MsLib.Fragment.FragmentSpectrumSettings settings = mqpar.msmsParams[tolUnit];

                Add(row, table, "Top MS/MS peaks per 100 Da. (" + tolUnit + ")", settings.Topx.ToString() ?? "");
                Add(row, table, "MS/MS deisotoping (" + tolUnit + ")", settings.Deisotope.ToString() ?? "");
            }

            Add(row, table, "MS/MS recalibration", mqpar.msmsRecalibration.ToString() ?? "");
            Add(row, table, "Matching time window [min]", mqpar.matchingTimeWindow.ToString() ?? "");
            Add(row, table, "Alignment time window [min]", mqpar.alignmentTimeWindow.ToString() ?? "");
        }

        /// <summary>
        /// Overwrites both cells of the row it is given and appends it. Callers pass the same row
        /// object for every entry they add.
        /// </summary>
        private static void Add(DataRow2 row, IDataTable table, string key, string value)
        {
            row["Parameter"] = key;
            row["Value"] = value;
            table.AddRow(row);
        }
    }
}
