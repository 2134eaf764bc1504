/*
 * Builds the msScans table for metabolite runs, with one row per full (MS1) scan. Row count and
 * row contents are fetched from the server session. The static helpers declare the columns and
 * write the rows. FillTable opens a run and fills rows from GetLayer(true) and then
 * GetLayer(false), and the Ion mode column tells the two apart. The column names in CreateColumns
 * must equal the keys FillTableLayer writes, and both methods add Fraction and Experiment from the
 * same parameter flags, so they must be given the same settings. Per-scan numbers are rounded to
 * five significant digits, and a value that is not available for a scan is left unset.
 */
namespace DorleRaLibS.Domains.Metabolites.Table
{
    using System.Collections.Generic; // for Dictionary

    using BaseLibS.Num; // for NumUtils, ArrayUtils
    using BaseLibS.Ms; // for RawFileLayer
    using BaseLibS.Table;

    using DorleRaLibS.Base; // for IServerSessionProxy, BasicParams
    using DorleRaLibS.Domains.Metabolites.Basic; // for GroupParamsM
    using DorleRaLibS.Domains.Metabolites.Data; // for RunM, RunLayerM

    /// <summary>
    /// Holds no row data of its own: the count and every row come from the server session.
    /// </summary>
    public class MsScansTableM : VirtualDataTable
    {
        /// <summary>
        /// Used twice: once in the constructor for the row count, then on every GetRowData call.
        /// </summary>
        private readonly IServerSessionProxy serverSession;
        
        /// <summary>
        /// The row count is read from the session once, here, and handed to the base class.
        /// </summary>
        public MsScansTableM(string name, IServerSessionProxy serverSession)
            : base(name, "", serverSession.GetMetabolicMsScansTableCount())
        {
            this.serverSession = serverSession;
        }

        /// <summary>
        /// Each call is a separate request to the session, and the row index is passed through
        /// unchanged.
        /// </summary>
        public override object[] GetRowData(long row)
        {
            return serverSession.GetMetabolicMsScansTableRow(row);
        }

        /// <summary>
        /// The order of the AddColumn calls sets the column order. hasMsms adds the three MS/MS
        /// rate columns. mqpar adds Fraction and Experiment when it reports fractions or
        /// experiments.
        /// </summary>
        public static void CreateColumns(ITable table, bool hasMsms, DorleRaMParams mqpar)
        {
            table.Description = "The msScans table contains information about the full scans, which can be used to verify data quality and generated useful statistics about the interaction between the samples and LC.";
            table.AddColumn("Raw file", 120, ColumnType.Unknown, "The name of the RAW-File the mass spectral data originates from.");
            table.AddColumn("Ion mode", 70, ColumnType.Unknown, "Indicates whether the spectrum belongs to positive or negative ion mode spectra.");
            table.AddColumn("Scan number", 70, ColumnType.Int, "The scan number (defined in the raw-File) at which the full scan was made.");
            table.AddColumn("Scan index", 70, ColumnType.Int, "The consecutive index of this full scan.");
            table.AddColumn("Retention time", 70, ColumnType.Double, "The retention time at which the full scan was made.");
            table.AddColumn("Cycle time", 70, ColumnType.Double, "The total time (full scan including the tandem MS scans) this full scan has taken up.");
            table.AddColumn("Ion injection time", 70, ColumnType.Double, "The total injection time that was required to capture the specified amount of ions. This value is limited by a maximum, which can be used to determine whether the time has maxed out (indicative of a bad acquisition).");
            table.AddColumn("Basepeak intensity", 70, ColumnType.Double, "The intensity of the most intense ion in the spectrum.");
            table.AddColumn("Total ion current", 70, ColumnType.Double, "The total intensity acquired in the full scan.");
            table.AddColumn("MS/MS count", 70, ColumnType.Int, "The number of tandem MS scans that were made based on this full scan (e.g. a top 10 method selects the top 10 most intense ions in the scan and fragments those).");
            table.AddColumn("Mass calibration", 70, ColumnType.Double, "The applied mass correction in Th to the full scan.");
            if (mqpar.HasFractions)
            {
                table.AddColumn("Fraction", 60, ColumnType.Int, "The fraction measured with this full scan.");
            }
            // Runs once, adding a column named "Experiment", when HasExperiments is true, and not
            // at all otherwise. FillTableLayer builds the same array, so the column exists exactly
            // when it writes that key.
            foreach (string parameter in (mqpar.HasExperiments) ? new[] { "Experiment" } : new string[0])
            {
                table.AddColumn(parameter, 35, ColumnType.Unknown, "");
            }
            table.AddColumn("Peak length", 70, ColumnType.Double, "The average time between the start and the end of the peaks detected in the full scan.");
            table.AddColumn("Isotope pattern length", 70, ColumnType.Double, "The average time between the start and the end of the isotope patterns detected in the full scan.");
            table.AddColumn("Multiplet length", 70, ColumnType.Double, "The average time between the start and the end of the isotope patterns of the labeling multiplets detected in the full scan.");
            table.AddColumn("Peaks / s", 70, ColumnType.Double, "The average number of peaks detected per second of chromatography.");
            table.AddColumn("Single peaks / s", 70, ColumnType.Double, "The average number of single peaks detected per second of chromatography.");
            table.AddColumn("Isotope patterns / s", 70, ColumnType.Double, "The average number of isotope patterns detected per second of chromatography.");
            table.AddColumn("Single isotope patterns / s", 70, ColumnType.Double, "The average number of single isotope patterns detected per of second chromatography.");
            table.AddColumn("Multiplets / s", 70, ColumnType.Double, "The average number of labeling multiplets detected per of second chromatography.");
            table.AddColumn("Identified multiplets / s", 70, ColumnType.Double, "The percentage of labeling multiplets actually identified.");
            table.AddColumn("Multiplet identification rate [%]", 70, ColumnType.Double, "The percentage of the detected labeling multiplets that were identified.");
            if (hasMsms)
            {
                table.AddColumn("MS/MS / s", 70, ColumnType.Double, "The average number of MS/MS events per second of chromatography.");
                table.AddColumn("Identified MS/MS / s", 70, ColumnType.Double, "The average number of identified MS/MS events per second of chromatography.");
                table.AddColumn("MS/MS identification rate [%]", 70, ColumnType.Double, "The percentage of tandem MS scans that were identified.");
            }
            table.AddColumn("Intens Comp Factor", 80, ColumnType.String, "Taken from the Thermo RAW File.");
            table.AddColumn("CTCD Comp", 80, ColumnType.String, "Taken from the Thermo RAW File.");
            table.AddColumn("RawOvFtT", 80, ColumnType.String, "For Thermo Fisher only. TIC estimation done with the orbitrap cell.");
            table.AddColumn("AGC Fill", 80, ColumnType.String, "Taken from the Thermo RAW File.");
        }

        /// <summary>
        /// Rows from GetLayer(true) come first, then rows from GetLayer(false), so one raw file
        /// adds both sets in that order. The run is disposed only after both layers have been read.
        /// </summary>
        public static void FillTable(IDataTable table, string rawFile, int rawFileIndex, GroupParamsM param, DorleRaMParams mqpar)
        {
            RunM rawFileStat = new RunM(rawFile);
            FillTableLayer(rawFileStat.GetLayer(true), table, rawFileIndex, mqpar);
            FillTableLayer(rawFileStat.GetLayer(false), table, rawFileIndex, mqpar);
            rawFileStat.DeepDispose();
        }

        /// <summary>
        /// Writes one row per MS1 retention time. All other per-scan arrays are read at the same
        /// index i, so they are taken to be aligned with it.
        /// </summary>
        private static void FillTableLayer(RunLayerM runLayer, IDataTable table, int rawFileIndex, BasicParams mqpar)
        {
            PeakListLayerM peakListLayer = runLayer.PeakListLayer;
            RawFileLayer rawFileLayer = runLayer.RawFileLayer;
            int[] ms1ScanNumbers = rawFileLayer.Ms1ScanNumbers;
            double[] ms1RetentionTimes = rawFileLayer.Ms1Rt;
            double[] ms1IonInjectionTimes = rawFileLayer.Ms1IonInjectionTimes;
            double[] ms1BasepeakIntensities = rawFileLayer.Ms1BasepeakIntensities;
            double[] ms1ElapsedTimes = rawFileLayer.Ms1ElapsedTimes;
            double[] ms2ElapsedTimes = rawFileLayer.Ms2ElapsedTimes;
            double[] ms1Tics = rawFileLayer.Ms1Tic;
            double[] ms2RetentionTimes = rawFileLayer.Ms2Rt;
            // Checked for null before use, since the peak list layer may not hold scan-dependent
            // calibration.
            double[] massCalib = peakListLayer.ScanDependentCalibration; // may be null
            // n comes from the retention times, and the other arrays may be empty or shorter. Most
            // of them are therefore checked against their length before being indexed.
            int n = ms1RetentionTimes.Length;
            // short.MaxValue marks "no fraction". The Fraction cell is written only when the value
            // differs, so a stored fraction equal to short.MaxValue also leaves the cell empty.
            short fraction = short.MaxValue;
            if (mqpar.HasFractions)
            {
                fraction = mqpar.Fractions[rawFileIndex];
            }
            // The experiment depends only on the raw file, so it is looked up once by rawFileIndex
            // and reused for every row.
            string[] parameters = (mqpar.HasExperiments) ? new[] { "Experiment" } : new string[0];
            Dictionary<string, string> experimentsByName = new Dictionary<string, string>();
            foreach (string parameter in parameters)
            {
                experimentsByName[parameter] = mqpar.Experiments[rawFileIndex];
            }
            for (int i = 0; i < n; i++)
            {
                var row = table.NewRow();
                row["Raw file"] = runLayer.RawFileName;
                row["Ion mode"] = (runLayer.Positive) ? "+" : "-";
                row["Scan index"] = i;
                // Only emptiness is checked here, not i against the length, so a non-empty
                // scan-number array must have at least n entries.
                if (ms1ScanNumbers.Length != 0)
                {
                    row["Scan number"] = ms1ScanNumbers[i];
                }
                double ms1RetentionTime = 0;
                if (ms1RetentionTimes.Length != 0)
                {
                    ms1RetentionTime = ms1RetentionTimes[i];
                    row["Retention time"] = NumUtils.RoundSignificantDigits(ms1RetentionTime, 5);
                }
                if (ms1RetentionTimes.Length != 0 && ms1ElapsedTimes.Length != 0)
                {
                    // The last full scan has no following scan, so its Cycle time and MS/MS count
                    // cells stay empty.
                    if (i < n - 1)
                    {
                        // The gap to the next MS1 retention time, multiplied by 60. For example,
                        // 10.000 and 10.025 give 0.025 × 60 = 1.5.
                        double cycleTimeInSeconds = (ms1RetentionTimes[i + 1] - ms1RetentionTimes[i]) * 60.0;
                        // CeilIndex and FloorIndex bracket the MS2 retention times that fall
                        // between this full scan and the next, and -1 from either one means there
                        // is no such bracket.
                        int ms2StartIndex = ArrayUtils.CeilIndex(ms2RetentionTimes, ms1RetentionTimes[i]);
                        int ms2EndIndex = ArrayUtils.FloorIndex(ms2RetentionTimes, ms1RetentionTimes[i + 1]);
                        row["Cycle time"] = NumUtils.RoundSignificantDigits(cycleTimeInSeconds, 5);
                        if (ms2ElapsedTimes.Length != 0)
                        {
                            int ms2Count = 0;
                            // If either end of the bracket is -1, the count stays 0 rather than
                            // being computed from a missing index.
                            if (ms2StartIndex != -1 && ms2EndIndex != -1)
                            {
                                // The count includes both ends, so a start of 4 and an end of 6
                                // give 6 - 4 + 1 = 3 MS/MS scans.
                                ms2Count = (ms2EndIndex - ms2StartIndex) + 1;
                            }
                            row["MS/MS count"] = ms2Count;                            
                        }
                    }
                }
                // The i < Length check lets this array be shorter than n, and any scan past its
                // end gets an empty cell.
                if (ms1IonInjectionTimes.Length != 0 && i < ms1IonInjectionTimes.Length)
                {
                    row["Ion injection time"] = NumUtils.RoundSignificantDigits(ms1IonInjectionTimes[i], 5);
                }
                if (ms1BasepeakIntensities.Length != 0 && i < ms1BasepeakIntensities.Length)
                {
                    row["Basepeak intensity"] = NumUtils.RoundSignificantDigits(ms1BasepeakIntensities[i], 5);
                }
                if (ms1Tics.Length != 0 && i < ms1Tics.Length)
                {
                    row["Total ion current"] = NumUtils.RoundSignificantDigits(ms1Tics[i], 5);
                }
                // Writes nothing when the calibration array is null, empty or too short for this
                // scan.
                if (massCalib != null && massCalib.Length != 0 && i < massCalib.Length)
                {
                    row["Mass calibration"] = NumUtils.RoundSignificantDigits(massCalib[i], 5);
                }
                if (fraction != short.MaxValue)
                {
                    row["Fraction"] = fraction;
                }
                foreach (string parameter in parameters)
                {
                    row[parameter] = experimentsByName[parameter];
                }
                // Filled by GetMs1DiagnosticData for scan index i. The four values are written on
                // every row, with no availability check.
                double intCompFactor;
                double ctcdComp;
                double ovFT;
                double ctloFill;
                runLayer.RawFileLayer.GetMs1DiagnosticData(i, out intCompFactor, out ctcdComp, out ovFT, out ctloFill);
                row["Intens Comp Factor"] = intCompFactor;
                row["CTCD Comp"] = ctcdComp;
                row["RawOvFtT"] = ovFT;
                row["AGC Fill"] = ctloFill;
                // The row is appended only after every available cell has been set.
                table.AddRow(row);
            }
        }
    }
}
