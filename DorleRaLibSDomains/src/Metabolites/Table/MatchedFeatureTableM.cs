/*
 * Builds the matched-features table for features that carry no identification, with the same
 * column layout and filling scheme as the identified-features table. CreateColumns sets a
 * description and the columns: the fixed columns, a plain "Intensity" column, and one "Intensity
 * <exp>" column per experiment value. Fill takes its rows from the unidentified entries of the
 * combined data and must use the same experiment walk, so that every written name exists as a
 * column. As a virtual table, an instance reads its row count and rows from a server session
 * proxy.
 */
using BaseLibS.Table;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Metabolites.Basic;
using DorleRaLibS.Domains.Metabolites.Data;

namespace DorleRaLibS.Domains.Metabolites.Table
{
    public class MatchedFeatureTableM : VirtualDataTable
    {
        /// <summary>
        /// Supplies both the row count, asked once in the constructor, and each row's values.
        /// </summary>
        private readonly IServerSessionProxy serverSession;

        public MatchedFeatureTableM(IServerSessionProxy serverSession) : base("MatchedFeatures", "", serverSession.GetMetabolicMatchedFeaturesTableCount())
        {
            this.serverSession = serverSession;
        }

        /// <summary>
        /// Passes the index straight to the session without checking its range.
        /// </summary>
        public override object[] GetRowData(long row)
        {
            return serverSession.GetMetabolicMatchedFeaturesTableRow(row);
        }

        public static void CreateColumns(ITable table, DorleRaMParams mqpar)
        {
            table.Description = "The matched features table contains information on peptide features that have been combined "+
                "by 'matching between runs' among the processed raw-files.";
            table.AddColumn("m/z", 70, ColumnType.Double, "");
            table.AddColumn("Mass", 70, ColumnType.Double, "");
            table.AddColumn("Composition", 70, ColumnType.String, "");
            table.AddColumn("Charge", 70, ColumnType.Int, "");
            table.AddColumn("Mode", 70, ColumnType.String, "");
            table.AddColumn("Calibrated retention time", 70, ColumnType.Double, "");
            // Null adds the experiment-independent "Intensity" column ahead of any per-experiment
            // columns.
            AddIntensityColumns(table, null);
            if (mqpar.HasExperiments)
            {
                var exps = mqpar.AllExperimentValues;
                foreach (var exp in exps)
                {
                    AddIntensityColumns(table, exp);
                }
            }
        }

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
            // "Intensity " plus the experiment value; this must match the name built in
            // FillSingletIntensities.
            table.AddColumn("Intensity " + exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
        }

        private static void AddSingletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
        }

        public static void Fill(IDataTable table, CombinedDataM combinedData, DorleRaMParams mqpar)
        {
            // UnidentifiedMoleculeCount is read again on every pass of the loop condition; rows
            // come from GetUnidentifiedPeptideAt in index order.
            for (int i = 0; i < combinedData.UnidentifiedMoleculeCount; i++)
            {
                DataRow2 row = table.NewRow();
                UnidentifiedMatchedFeature feature = combinedData.GetUnidentifiedPeptideAt(i);
                DorleRaUtils.SetDouble(row, "m/z", feature.Mz, 8);
                DorleRaUtils.SetDouble(row, "Mass", feature.Mass, 8);
                DorleRaUtils.SetDouble(row, "Calibrated retention time", feature.CalibratedRetentionTime, 5);
                // The charge is signed by ion mode, e.g. charge 1 in negative mode is written as
                // -1.
                row["Charge"] = feature.Charge * (feature.PositiveMode ? 1 : -1);
                row["Composition"] = feature.Formula;
                row["Mode"] = feature.PositiveMode ? "+" : "-";
                Fill(feature, row, mqpar);
                table.AddRow(row);
            }
        }

        private static void Fill(UnidentifiedMatchedFeature massList, DataRow2 row, DorleRaMParams mqpar)
        {
            // Writes the overall intensity first, then one value per experiment, in the same order
            // the columns were created.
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

        private static void FillIntensities(UnidentifiedMatchedFeature massList, DataRow2 row, DorleRaMParams mqpar, string exp)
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

        private static void FillSingletIntensities(UnidentifiedMatchedFeature massList, DataRow2 row, DorleRaMParams mqpar, string exp)
        {
            // Sums the intensity over the file indices that the parameters map to this experiment.
            DorleRaUtils.SetDouble(row, "Intensity " + exp, massList.GetIntensity(mqpar.GetFileIndices(exp)), 5);
        }

        private static void FillSingletIntensities(UnidentifiedMatchedFeature massList, DataRow2 row)
        {
            DorleRaUtils.SetDouble(row, "Intensity", massList.GetIntensity(), 5);
        }
    }
}
