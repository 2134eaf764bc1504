/*
 * Counts each raw file's MS and MS/MS scans and isotope patterns, summed over both ion modes, and
 * how many identified features have evidence in that file. It writes those rows in file order,
 * followed by a Total row. CreateColumns and Fill must agree on the optional Experiment column,
 * which both add only when the parameters have experiments.
 */
using System.Linq;
using BaseLibS.Table;
using DorleRaLibS.Domains.Metabolites.Basic;
using DorleRaLibS.Domains.Metabolites.Data;

namespace DorleRaLibS.Domains.Metabolites.Table
{
    /// <summary>
    /// One row per raw file with its scan, isotope pattern and identified feature counts, then one
    /// row of totals.
    /// </summary>
    public static class SummaryTableM
    {
        public static void CreateColumns(ITable table, CombinedDataM combinedData, DorleRaMParams mqpar)
        {
            table.AddColumn("Raw file", 120, ColumnType.Char, "Name of the raw file, or Total.");
            if (mqpar.HasExperiments)
            {
                table.AddColumn("Experiment", 70, ColumnType.Char, "The experiment of the raw file.");
            }
            table.AddColumn("MS", 70, ColumnType.Int, "The number of MS scans of both ion modes.");
            table.AddColumn("MS/MS", 70, ColumnType.Int, "The number of MS/MS scans of both ion modes.");
            table.AddColumn("Isotope patterns", 70, ColumnType.Int, "The number of isotope patterns detected in both ion modes.");
            table.AddColumn("Identified features", 70, ColumnType.Int, "The number of identified features with evidence in the raw file.");
        }

        public static void Fill(IDataTable table, CombinedDataM combinedData, DorleRaMParams mqpar, string combinedFolder)
        {
            int n = mqpar.FilePaths.Length;
            int[] ms = new int[n], msms = new int[n], patterns = new int[n], features = new int[n];
            for (int i = 0; i < n; i++)
            {
                RunM run = new RunM(mqpar.FilePaths[i]);
                // Each layer is opened in turn and disposed right after its counts are read,
                // before the run itself is disposed.
                foreach (bool positive in new[] { true, false })
                {
                    RunLayerM layer = run.GetLayer(positive);
                    ms[i] += layer.RawFileLayer.Ms1Count;
                    msms[i] += layer.RawFileLayer.Ms2Count;
                    patterns[i] += layer.PeakListLayer.IsotopePatternCount;
                    layer.Dispose();
                }
                run.DeepDispose();
            }
            for (int j = 0; j < combinedData.IdentifiedFeatureCount; j++)
            {
                // Distinct counts a feature once per raw file even when it has several pieces of
                // evidence there; a feature seen in three files adds one to each of those files.
                foreach (int i in combinedData.GetIdentifiedFeatureAt(j).GetMultipletEvidence().Select(e => e.RawFileIndex).Distinct())
                {
                    features[i]++;
                }
            }
            // The loop runs one step past the last file, and index n is the Total row.
            for (int i = 0; i <= n; i++)
            {
                DataRow2 row = table.NewRow();
                row["Raw file"] = i < n ? mqpar.GetFileNameWithoutExtension(i) : "Total";
                if (mqpar.HasExperiments)
                {
                    row["Experiment"] = i < n ? mqpar.Experiments[i] : "";
                }
                row["MS"] = i < n ? ms[i] : ms.Sum();
                row["MS/MS"] = i < n ? msms[i] : msms.Sum();
                row["Isotope patterns"] = i < n ? patterns[i] : patterns.Sum();
                // The total is the feature count, not the sum of the file counts: one feature
                // found in two files adds 1 to each file but only 1 to the total.
                row["Identified features"] = i < n ? features[i] : combinedData.IdentifiedFeatureCount;
                table.AddRow(row);
            }
        }
    }
}
