/*
 * Lists MS3 scans as table rows, one row per scan, giving raw file name, scan number, retention
 * time, ion injection time and total ion current. CreateColumns defines the columns, and FillTable
 * fills a data table for one raw file by reading that file's MS3 arrays. The column name strings
 * act as keys, so they must match between the two methods. Ms3ScansTable serves rows lazily from a
 * session object instead of holding them itself.
 */
using System.Collections.Generic;
using BaseLibS.Num;
using BaseLibS.Ms;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Table;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using MsLib.Data.Protein;

namespace DorleRaLibS.Domains.Peptides.Table
{
    public class Ms3ScansTable : VirtualDataTable
    {
        /// <summary>
        /// Gives both the row count and each row's contents; this class stores no rows of its own.
        /// </summary>
        private readonly IMs3ScansTableData serverSession;

        /// <summary>
        /// The count is read once here and handed to the base table as its row count.
        /// </summary>
        public Ms3ScansTable(string name, IMs3ScansTableData serverSession) : base(name, "",
            serverSession.GetMs3ScansTableCount())
        {
            this.serverSession = serverSession;
        }

        /// <summary>
        /// Passes the row index straight to the session and returns the row it gives back
        /// unchanged.
        /// </summary>
        public override object[] GetRowData(long row)
        {
            return serverSession.GetMs3ScansTableRow(row);
        }

        /// <summary>
        /// Each name given here is the key that FillTable writes values under; 120 and 70 are the
        /// column widths.
        /// </summary>
        public static void CreateColumns(ITable table, ICombinedDataProvider serverSession, DorleRaParams mqpar)
        {
            var hasGeneNames = serverSession.HasGeneNames;
            var hasProteinNames = serverSession.HasProteinNames;
            table.AddColumn("Raw file", 120, ColumnType.Text,
                "Name of the RAW file the spectral MS/MS data was extracted from.");
            table.AddColumn("Scan number", 70, ColumnType.Integer,
                "RAW file derived scan number for the MS/MS spectrum.");
            table.AddColumn("Retention time", 70, ColumnType.Numeric,
                "Time point along the elution profile at which the MS/MS data was recorded.");
            table.AddColumn("Ion injection time", 70, ColumnType.Numeric,
                "The ion inject time for the MS/MS scan. This can be used to determine if this time equals to the maximum ion inject time, general indicative of a lower quality spectrum.");
            table.AddColumn("Total ion current", 70, ColumnType.Numeric,
                "The total ion current of the MS/MS scan. For Thermo data this value is calculated by summing all the intensity values found in the mass spectral data, which is different from the Xcalibur reported TIC (Xcalibur TIC is about 25% of the value reported here).");
        }

        public static void FillTable(IDataTable table, string rawFile, int rawFileIndex, CombinedData combinedData,
            ProteinSet proteinSet, DorleRaParams mqpar)
        {
            var run = new Run(rawFile);
            var runLayer = run.GetPosLayer();
            var hasGeneNames = combinedData.HasGeneNames;
            var hasProteinNames = combinedData.HasProteinNames;
            var data = runLayer.PeakListLayer;
            var rawFileLayer = runLayer.RawFileLayer;
            var denovoIdentifications = runLayer.DenovoIdentifications;
            denovoIdentifications.Read();
            var scanNumbers = rawFileLayer.Ms3ScanNumbers;
            var rt = rawFileLayer.Ms3Rt;
            var rawFileName = runLayer.RawFileName;
            var rtLen = rt.Length;
            // Stays at short.MaxValue when no fractions are set; otherwise rawFileIndex must be a
            // valid index into Fractions.
            var fraction = short.MaxValue;
            if (mqpar.HasFractions)
            {
                fraction = mqpar.Fractions[rawFileIndex];
            }

            // Holds a single "Experiment" key only when experiments are configured, and then
            // Experiments needs an entry at rawFileIndex.
            var experimentArray = mqpar.HasExperiments ? new[] {"Experiment"} : new string[0];
            var experimentDictionary = new Dictionary<string, string>();
            foreach (var experiment in experimentArray)
            {
                experimentDictionary[experiment] = mqpar.Experiments[rawFileIndex];
            }

            var ionInjectionTimes = rawFileLayer.Ms3IonInjectionTimes;
            var tic = rawFileLayer.Ms3Tic;
            // The row count is the shorter of rt and scanNumbers; with 10 retention times and 8
            // scan numbers, 8 rows are added.
            for (var rtind = 0; rtind < rtLen; rtind++)
            {
                if (rtind >= scanNumbers.Length)
                {
                    break;
                }

                var scanNumber = scanNumbers[rtind];
                var row = table.NewRow();
                row["Raw file"] = rawFileName;
                row["Scan number"] = scanNumber;
                if (rt.Length > 0)
                {
                    var time = rt[rtind];
                    row["Retention time"] = NumUtils.RoundSignificantDigits(time, 5);
                }
                // Each optional column is set only while its array reaches this index, so with 5
                // TIC values, rows 5 and later have no total ion current.
                if (ionInjectionTimes.Length > 0 && rtind < ionInjectionTimes.Length)
                {
                    row["Ion injection time"] = NumUtils.RoundSignificantDigits(ionInjectionTimes[rtind], 5);
                }
                if (tic.Length > 0 && rtind < tic.Length)
                {
                    row["Total ion current"] = NumUtils.RoundSignificantDigits(tic[rtind], 5);
                }
                table.AddRow(row);
            }

            // Releases the run after the loop, because every array read above comes from its
            // layers.
            run.DeepDispose();
        }
    }
}
