/*
 * Writes one row per detected peak of a raw file, with its m/z, intensity, retention time limits
 * and the library molecule it was annotated with. FillTable opens the run, fills the positive
 * layer's rows before the negative layer's, and then disposes the whole run. FillTableLayer loads
 * the peak arrays it needs before its loop and disposes its layer at the end.
 */
using BaseLibS.Table;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Metabolites.Basic;
using DorleRaLibS.Domains.Metabolites.Data;

namespace DorleRaLibS.Domains.Metabolites.Table
{
    /// <summary>
    /// Per-file table of the detected peaks with the library molecule each was annotated with;
    /// each raw file contributes rows from its positive layer and then its negative layer.
    /// FeatureDetectionMUtil reads its "m/z", "Delta [ppm]", "Ion mode", "Composition" and "Raw
    /// file" columns back.
    /// </summary>
    public static class PeaksTable
    {
        /// <summary>
        /// These column names are the keys that FillTableLayer writes to, so a renamed column must
        /// be renamed in both places.
        /// </summary>
        public static void CreateColumns(ITable table, DorleRaMParams mqpar)
        {
            table.AddColumn("Raw file", 120, ColumnType.Char, "Name of the raw file the peak was detected in.");
            table.AddColumn("Ion mode", 70, ColumnType.Char, "+ for positive, - for negative ion mode spectra.");
            table.AddColumn("m/z", 70, ColumnType.Double, "The recalibrated centre m/z of the peak.");
            table.AddColumn("Intensity", 70, ColumnType.Double, "The intensity of the peak.");
            table.AddColumn("Retention time start", 70, ColumnType.Double, "The first retention time of the peak in minutes.");
            table.AddColumn("Retention time end", 70, ColumnType.Double, "The last retention time of the peak in minutes.");
            table.AddColumn("Composition", 70, ColumnType.String, "The composition of the library molecule closest in m/z.");
            table.AddColumn("Charge", 70, ColumnType.Int, "The charge at which that molecule has this m/z.");
            table.AddColumn("Library m/z", 70, ColumnType.Double, "The m/z of that molecule.");
            table.AddColumn("Delta [ppm]", 70, ColumnType.Double, "The distance of the peak to that molecule in ppm.");
        }

        internal static void FillTable(IDataTable table, string rawFile, CombinedDataM combinedData, DorleRaMParams mqpar, GroupParamsM param)
        {
            RunM run = new RunM(rawFile);
            // Positive rows come first, so each file's rows are grouped by ion mode in that order.
            FillTableLayer(table, run.GetLayer(true));
            FillTableLayer(table, run.GetLayer(false));
            // Each layer has already been disposed by FillTableLayer; DeepDispose is called on the
            // run once both layers are done.
            run.DeepDispose();
        }

        private static void FillTableLayer(IDataTable table, RunLayerM runLayer)
        {
            PeakListLayerM peakList = runLayer.PeakListLayer;
            // The four Read calls load the per-peak arrays that the loop indexes by i.
            peakList.ReadCenterMz();
            peakList.ReadIntensities();
            peakList.ReadMinTimes();
            peakList.ReadMaxTimes();
            // The annotation arrays run parallel to the peak arrays and share the peak index i.
            PeakProperties properties = peakList.PeakProperties;
            for (int i = 0; i < peakList.PeakCount; i++)
            {
                DataRow2 row = table.NewRow();
                row["Raw file"] = runLayer.RawFileName;
                row["Ion mode"] = runLayer.Positive ? "+" : "-";
                DorleRaUtils.SetDouble(row, "m/z", peakList.CenterMz[i], 8);
                DorleRaUtils.SetDouble(row, "Intensity", peakList.Intensities[i], 5);
                DorleRaUtils.SetDouble(row, "Retention time start", peakList.MinTimes[i], 5);
                DorleRaUtils.SetDouble(row, "Retention time end", peakList.MaxTimes[i], 5);
                row["Composition"] = properties.Compositions[i];
                // The stored charge is cast to int because the column is of type Int.
                row["Charge"] = (int)properties.Charges[i];
                DorleRaUtils.SetDouble(row, "Library m/z", properties.LibraryMz[i], 8);
                DorleRaUtils.SetDouble(row, "Delta [ppm]", properties.DeltaPpm[i], 5);
                table.AddRow(row);
            }
            runLayer.Dispose();
        }
    }
}
