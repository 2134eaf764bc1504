/*
 * Builds the identified-features table, with one row per feature holding m/z, mass, composition,
 * signed charge, ion mode, calibrated retention time and intensities. CreateColumns defines the
 * columns and Fill writes the cells. Both walk the same list: first a plain "Intensity" column,
 * then one "Intensity <exp>" column per experiment value. A change to one of these walks must be
 * mirrored in the other, or Fill writes to column names that were never created. An instance of
 * the class does not hold rows itself; it reads the row count and each row on demand from a server
 * session proxy.
 */
using BaseLibS.Table;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Metabolites.Basic;
using DorleRaLibS.Domains.Metabolites.Data;

namespace DorleRaLibS.Domains.Metabolites.Table
{
    // The "Evidence" table: Contains data for each identified LC-MS feature.

    public class EvidenceTableM : VirtualDataTable
    {
        /// <summary>
        /// Source of both the row count and the row contents for the virtual table.
        /// </summary>
        private readonly IServerSessionProxy serverSession;

        /// <summary>
        /// The row count is asked from the session once, here, and handed to the base constructor.
        /// </summary>
        public EvidenceTableM(IServerSessionProxy serverSession) : base("IdentifiedFeatures", "", serverSession.GetMetabolicIdentifiedFeaturesTableCount())
        {
            this.serverSession = serverSession;
        }

        /// <summary>
        /// Forwards the row index unchanged to the session; this method does no range check.
        /// </summary>
        public override object[] GetRowData(long row)
        {
            return serverSession.GetMetabolicIdentifiedFeaturesTableRow(row);
        }

        /// <summary>
        /// Column order is fixed first, then the overall intensity, then per-experiment intensities
        /// in the order AllExperimentValues yields them.
        /// </summary>
        public static void CreateColumns(ITable table, CombinedDataM combinedData, DorleRaMParams mqpar)
        {
            table.Description = "";
            table.AddColumn("m/z", 70, ColumnType.Double, "");
            table.AddColumn("Mass", 70, ColumnType.Double, "");
            table.AddColumn("Composition", 70, ColumnType.String, "");
            table.AddColumn("Charge", 70, ColumnType.Int, "");
            table.AddColumn("Mode", 70, ColumnType.String, "");
            table.AddColumn("Calibrated retention time", 70, ColumnType.Double, "");
            // Passing null selects the experiment-independent column, named just "Intensity".
            AddIntensityColumns(table, null);
            // With experiment values "A" and "B", this adds "Intensity A" and "Intensity B" after
            // "Intensity".
            if (mqpar.HasExperiments)
            {
                var exps = mqpar.AllExperimentValues;
                foreach (var exp in exps)
                {
                    AddIntensityColumns(table, exp);
                }
            }
        }

        /// <summary>
        /// Dispatches on null to choose between the plain column and the experiment-suffixed one.
        /// </summary>
        private static void AddIntensityColumns(ITable table, string exp)
        {
            if (exp == null)
            {
                AddSingletIntensityColumns(table);
            }
            else
            {
                AddSingletIntensityColumns(table, exp);
            }
        }

        private static void AddSingletIntensityColumns(ITable table, string exp)
        {
            // The name is "Intensity", a space, then the value, so "A" gives "Intensity A";
            // FillSingletIntensities must build exactly the same string.
            table.AddColumn("Intensity " + exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
        }

        private static void AddSingletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
        }

        /// <summary>
        /// Rows are added in feature index order, 0 to IdentifiedFeatureCount - 1, which is read
        /// once before the loop.
        /// </summary>
        public static void Fill(IDataTable table, CombinedDataM combinedData, DorleRaMParams mqpar)
        {
            var count = combinedData.IdentifiedFeatureCount;
            for (int i = 0; i < count; i++)
            {
                DataRow2 row = table.NewRow();
                IdentifiedFeature massList = combinedData.GetIdentifiedFeatureAt(i);
                // The last argument of SetDouble is 8 for m/z and mass but 5 for retention time
                // and intensities.
                DorleRaUtils.SetDouble(row, "m/z", massList.Mz, 8);
                DorleRaUtils.SetDouble(row, "Mass", massList.Mass, 8);
                DorleRaUtils.SetDouble(row, "Calibrated retention time", massList.CalibratedRetentionTime, 5);
                // The charge is stored signed by ion mode, so charge 2 in negative mode is written
                // as -2, while "Mode" separately holds "+" or "-".
                row["Charge"] = massList.Charge * (massList.PositiveMode ? 1 : -1);
                row["Composition"] = massList.Formula;
                row["Mode"] = massList.PositiveMode ? "+" : "-";
                // Overload resolution picks the private per-feature Fill, which adds the intensity
                // cells before the row is added to the table.
                Fill(massList, row, mqpar);
                table.AddRow(row);
            }
        }

        /// <summary>
        /// Mirrors CreateColumns: the overall intensity first, then one cell per experiment value.
        /// </summary>
        private static void Fill(IdentifiedFeature massList, DataRow2 row, DorleRaMParams mqpar)
        {
            FillIntensities(massList, row, mqpar, null);
            if (mqpar.HasExperiments)
            {
                var exps = mqpar.AllExperimentValues;
                foreach (var exp in exps)
                {
                    FillIntensities(massList, row, mqpar, exp);
                }
            }
        }

        private static void FillIntensities(IdentifiedFeature massList, DataRow2 row, DorleRaMParams mqpar, string exp)
        {
            if (exp == null)
            {
                FillSingletIntensities(massList, row);
            }
            else
            {
                FillSingletIntensities(massList, row, mqpar, exp);
            }
        }

        private static void FillSingletIntensities(IdentifiedFeature massList, DataRow2 row, DorleRaMParams mqpar, string exp)
        {
            // The experiment's intensity is the feature intensity over the file indices that the
            // parameters return for that experiment.
            DorleRaUtils.SetDouble(row, "Intensity " + exp, massList.GetIntensity(mqpar.GetFileIndices(exp)), 5);
        }

        private static void FillSingletIntensities(IdentifiedFeature massList, DataRow2 row)
        {
            // GetIntensity without arguments supplies the value for the plain "Intensity" column.
            DorleRaUtils.SetDouble(row, "Intensity", massList.GetIntensity(), 5);
        }
    }
}
