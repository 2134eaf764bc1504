/*
 * Builds the msmsScans table, with one row per MS/MS scan of each ion-mode layer of a raw file.
 * Rows for the live table come from the server session. FillTableLayer combines three sources for
 * each scan: raw-file arrays (scan numbers, times, intensities, fragmentation and analyzer codes),
 * peak-list arrays (precursor intensity fractions and apex data), and precursor charge, m/z and
 * type from the run layer. The preceding full scan is found by comparing retention times.
 * CreateColumns and FillTableLayer share the column names and must agree on the Fraction and
 * Experiment flags.
 */
namespace DorleRaLibS.Domains.Metabolites.Table
{
    using System.Collections.Generic;

    using BaseLibS.Mol; // for Molecule static fields
    using BaseLibS.Num; // for NumUtils, ArrayUtils
    using BaseLibS.Ms; // for RawFileLayer
    using BaseLibS.Table;
    using MsLib.Analyzer; // for MsmsMassAnalyzer
    using MsLib.Fragment; // for FragmentationType

    using DorleRaLibS.Base; // for IServerSessionProxy, BasicParams
    using DorleRaLibS.Domains.Metabolites.Basic; // for DorleRaMParams
    using DorleRaLibS.Domains.Metabolites.Data; // for CombinedDataM, RunLayerM

    /// <summary>
    /// Holds no row data of its own: the count and the rows come from the server session.
    /// </summary>
    public class MsmsScansTableM : VirtualDataTable
    {
        private readonly IServerSessionProxy serverSession;
        
        /// <summary>
        /// The row count is read from the session once and handed to the base class.
        /// </summary>
        public MsmsScansTableM(string name, IServerSessionProxy serverSession)
            : base(name, "", serverSession.GetMetabolicMsmsScansTableCount())
        {
            this.serverSession = serverSession;
        }

        /// <summary>
        /// Each call is a separate request to the session, and the row index is passed through
        /// unchanged.
        /// </summary>
        public override object[] GetRowData(long row)
        {
            return serverSession.GetMetabolicMsmsScansTableRow(row);
        }

        /// <summary>
        /// Apart from Fraction and Experiment, every column is always declared. The five precursor
        /// columns stay empty for layers whose peak list has no precursor intensities.
        /// </summary>
        public static void CreateColumns(ITable table, DorleRaMParams mqpar)
        {
            table.AddColumn("Raw file", 120, ColumnType.Unknown, "Name of the RAW File the spectral MS/MS data was extracted from.");
            table.AddColumn("Ion mode", 70, ColumnType.Unknown, "Indicates whether the spectrum belongs to positive or negative ion mode spectra.");
            table.AddColumn("Scan number", 70, ColumnType.Int, "RAW File derived scan number for the MS/MS spectrum.");
            table.AddColumn("Scan index", 70, ColumnType.Int, "Consecutive index of the MS/MS spectrum.");
            table.AddColumn("MS scan index", 70, ColumnType.Int, "Consecutive index of the MS spectrum prior to this MS/MS spectrum.");
            table.AddColumn("MS scan number", 70, ColumnType.Int, "Scan number of the MS spectrum prior to this MS/MS spectrum.");
            table.AddColumn("Retention time", 70, ColumnType.Double, "Time point along the elution profile at which the MS/MS data was recorded.");
            table.AddColumn("Ion injection time", 70, ColumnType.Double, "The ion inject time for the MS/MS scan. This can be used to determine if this time equals to the maximum ion inject time, general indicative of a lower quality spectrum.");
            table.AddColumn("Total ion current", 70, ColumnType.Double, "The total ion current of the MS/MS scan. This value is calculated by summing all the intensity values found in the mass spectral data, which is different from the Xcalibur reported TIC (Xcalibur TIC is 25% of the value reported here).");
            table.AddColumn("Base peak intensity", 70, ColumnType.Double, "The intensity of the most intense ion in the spectrum.");
            table.AddColumn("Elapsed time", 70, ColumnType.Double, "The time the MS/MS scan took to complete.");
            table.AddColumn("Filtered peaks", 200, ColumnType.Int, "Number of peaks after the 'top X per 100 Da' filtering.");
            table.AddColumn("m/z", 80, ColumnType.Double, "Recalibrated m/z of the precursor ion.");
            table.AddColumn("Mass", 80, ColumnType.Double, "Charge corrected mass of the precursor ion.");
            table.AddColumn("Charge", 80, ColumnType.Int, "Charge state of the precursor ion.");
            table.AddColumn("Type", 80, ColumnType.Unknown, "The type of precursor ion as identified by DorleRa. ISO – isotopic cluster.\nPEAK – single peak.\nMULTI – labeling cluster.");
            table.AddColumn("Fragmentation", 80, ColumnType.Unknown, "The type of fragmentation used to create the MS/MS spectrum. CID – Collision Induced Dissociation.\nHCD – High energy Collision induced Dissociation.\nETD – Electron Transfer Dissociation.");
            table.AddColumn("Mass analyzer", 70, ColumnType.Unknown, "The mass analyzer used to record the MS/MS spectrum. ITMS – Ion trap.\nFTMS – Fourier transform ICR or orbitrap cell.\nTOF – Time of flight.");
            table.AddColumn("Parent intensity fraction", 70, ColumnType.Double, "The percentage the parent ion intensity makes up of the total intensity in the selection window.");
            table.AddColumn("Fraction of total spectrum", 70, ColumnType.Double, "The percentage the parent ion intensity makes up of the total intensity of the whole MS spectrum.");
            table.AddColumn("Base peak fraction", 70, ColumnType.Double, "The percentage the parent ion intensity in comparison to the highest peak in he MS spectrum.");
            table.AddColumn("Precursor full scan number", 70, ColumnType.Int, "The full scan number where the precursor ion was selected for fragmentation.");
            table.AddColumn("Precursor intensity", 70, ColumnType.Double, "The intensity of the precursor ion at the scannumber it was selected.");
            table.AddColumn("Precursor apex fraction", 70, ColumnType.Double, "The fraction the intensity of the precursor ion makes up of the peak (apex) intensity.");
            table.AddColumn("Precursor apex offset", 70, ColumnType.Int, "How many full scans the precursor ion is offset from the peak (apex) position.");
            table.AddColumn("Precursor apex offset time", 70, ColumnType.Double, "How much time the precursor ion is offset from the peak (apex) position.");
            table.AddColumn("Scan event number", 80, ColumnType.Int, "This number indicates which MS/MS scan this one is in the consecutive order of the MS/MS scans that are acquired after an MS scan.");
            if (mqpar.HasFractions)
            {
                table.AddColumn("Fraction", 60, ColumnType.Int, "The identifier of the fraction the sample was taken from.");
            }
            // Adds the Experiment column only when HasExperiments is true, matching the parameter
            // array FillTableLayer builds.
            foreach (string parameter in (mqpar.HasExperiments) ? new[] { "Experiment" } : new string[0])
            {
                table.AddColumn(parameter, 35, ColumnType.String, "");
            }
        }

        /// <summary>
        /// Fills GetLayer(true) and then GetLayer(false) from the same RunM, and disposes the run
        /// after both.
        /// </summary>
        public static void FillTable(IDataTable table, string rawFile, int rawFileIndex, CombinedDataM combinedData, DorleRaMParams mqpar)
        {
            RunM rawFileStat = new RunM(rawFile);
            FillTableLayer(rawFileStat.GetLayer(true), table, rawFileIndex, mqpar);
            FillTableLayer(rawFileStat.GetLayer(false), table, rawFileIndex, mqpar);
            rawFileStat.DeepDispose();
        }
       
        /// <summary>
        /// Loops over MS2 retention times. Most raw-file and peak-list arrays are indexed by i
        /// without a length check, so they must cover every scan that is processed.
        /// </summary>
        private static void FillTableLayer(RunLayerM runLayer, IDataTable table, int rawFileIndex, BasicParams mqpar)
        {
            PeakListLayerM peakListLayer = runLayer.PeakListLayer;
            RawFileLayer rawFileLayer = runLayer.RawFileLayer;
            int[] ms2ScanNumbers = rawFileLayer.Ms2ScanNumbers;
            int[] ms1ScanNumbers = rawFileLayer.Ms1ScanNumbers;
            double[] ms1RetentionTimes = rawFileLayer.Ms1Rt;
            double[] ms2RetentionTimes = rawFileLayer.Ms2Rt;
            double[] ms2IonInjectionTimes = rawFileLayer.Ms2IonInjectionTimes;
            double[] ms2BasepeakIntensities = rawFileLayer.Ms2BasepeakIntensities;
            int[] ms2FragmentationTypes = rawFileLayer.Ms2FragTypes;
            int[] ms2MassAnalyzers = rawFileLayer.Ms2MassAnalyzers;
            int[] ms2ScanEventNumbers = rawFileLayer.Ms2ScanEventNumbers;
            double[] ms2ElapsedTimes = rawFileLayer.Ms2ElapsedTimes;
            double[] ms2Tics = rawFileLayer.Ms2Tic;
            double[] intensityFractionsWindow = peakListLayer.IntensityFractionWindow;
            double[] intensityFractionsTotal = peakListLayer.IntensityFractionTotal;
            double[] basePeakFractions = peakListLayer.BasePeakFraction;
            double[] precursorIntens = peakListLayer.PrecursorIntensity;
            int[] precursorFullScanNumbers = peakListLayer.PrecursorFullScanNumber;
            double[] precursorApexFractions = peakListLayer.PrecursorApexFraction;
            int[] precursorApexOffsets = peakListLayer.PrecursorApexOffset;
            double[] precursorApexOffsetTimes = peakListLayer.PrecursorApexOffsetTime;
            string rawFileName = runLayer.RawFileName;
            // n is the number of MS2 retention times. The loop can end earlier if there are fewer
            // scan numbers.
            int n = ms2RetentionTimes.Length;
            // short.MaxValue marks "no fraction", and the Fraction cell is written only when the
            // value differs.
            short fraction = short.MaxValue;
            if (mqpar.HasFractions)
            {
                fraction = mqpar.Fractions[rawFileIndex];
            }
            string[] parameters = (mqpar.HasExperiments) ? new[] { "Experiment" } : new string[0];
            Dictionary<string, string> experimentsByName = new Dictionary<string, string>();
            foreach (string parameter in parameters)
            {
                experimentsByName[parameter] = mqpar.Experiments[rawFileIndex];
            }
            for (int i = 0; i < n; i++)
            {
                // Returns from the whole method rather than skipping one scan, so once the scan
                // numbers run out, no later rows of this layer are added.
                if (i >= ms2ScanNumbers.Length)
                {
                    return;
                }
                var scanNumber = ms2ScanNumbers[i];
                var row = table.NewRow();
                row["Raw file"] = rawFileName;
                row["Ion mode"] = (runLayer.Positive) ? "+" : "-";
                row["Scan number"] = scanNumber;
                row["Scan index"] = i;
                if (ms2RetentionTimes.Length != 0)
                {
                    double ms2RetentionTime = ms2RetentionTimes[i];
                    // Finds the full scan at or before this MS/MS scan by retention time. For
                    // example, MS1 times 10.0, 10.1 and 10.2 with an MS2 time of 10.15 give index
                    // 1.
                    int ms1Index = ArrayUtils.FloorIndex(ms1RetentionTimes, ms2RetentionTime); // the lower index
                    row["Retention time"] = NumUtils.RoundSignificantDigits(ms2RetentionTime, 5);
                    // The index is stored even when it is negative. The MS scan number is filled
                    // only for an index inside the scan-number array.
                    row["MS scan index"] = ms1Index;
                    if (ms1Index >= 0 && ms1Index < ms1ScanNumbers.Length)
                    {
                        row["MS scan number"] = ms1ScanNumbers[ms1Index];
                    }
                }
                // Each guarded array may be shorter than n, and a scan past its end gets an empty
                // cell.
                if (ms2IonInjectionTimes.Length != 0 && i < ms2IonInjectionTimes.Length)
                {
                    row["Ion injection time"] = NumUtils.RoundSignificantDigits(ms2IonInjectionTimes[i], 5);
                }
                if (ms2BasepeakIntensities.Length != 0 && i < ms2BasepeakIntensities.Length)
                {
                    row["Base peak intensity"] = NumUtils.RoundSignificantDigits(ms2BasepeakIntensities[i], 5);
                }
                if (ms2Tics.Length != 0 && i < ms2Tics.Length)
                {
                    row["Total ion current"] = NumUtils.RoundSignificantDigits(ms2Tics[i], 5);
                }
                if (ms2ElapsedTimes.Length != 0 && i < ms2ElapsedTimes.Length)
                {
                    row["Elapsed time"] = NumUtils.RoundSignificantDigits(ms2ElapsedTimes[i], 5);
                }
                byte charge;
                double mz;
                byte type;
                // Precursor data is looked up by the raw scan number, not by the position i.
                runLayer.GetPrecursorInfo(out charge, out mz, out type, ms2ScanNumbers[i]); 
                row["m/z"] = mz;
                // Mass is (m/z − proton mass) × charge, and a charge of 0 gives NaN. For example,
                // m/z 300.5 at charge 2 gives (300.5 − 1.007276) × 2 ≈ 598.985.
                double mass = (charge > 0) ? (mz - Molecule.massProton) * charge: double.NaN;
                row["Mass"] = mass;
                row["Charge"] = charge;
                string typeString;
                // Maps type codes 0, 1 and 2 to MULTI, ISO and PEAK. Any other code throws, which
                // stops filling this layer and every later step of FillTable.
                switch (type)
                {
                    case 0:
                        typeString = "MULTI";
                        break;
                    case 1:
                        typeString = "ISO";
                        break;
                    case 2:
                        typeString = "PEAK";
                        break;
                    default:
                        throw new System.Exception("Never get here.");
                }
                row["Type"] = typeString;
                // The stored codes are used directly as positions in the AllTypes and
                // AllMassAnalyzers lists, so each code must be a valid position.
                row["Fragmentation"] = FragmentationType.AllTypes[ms2FragmentationTypes[i]].Name;
                row["Mass analyzer"] = MsmsMassAnalyzer.AllMassAnalyzers[ms2MassAnalyzers[i]].Name;
                // These three peak-list arrays are read without a null or length check, so they
                // must exist and cover index i.
                row["Parent intensity fraction"] = intensityFractionsWindow[i];
                row["Fraction of total spectrum"] = intensityFractionsTotal[i];
                row["Base peak fraction"] = basePeakFractions[i];
                // A non-null precursor intensity array is the only test, and the other four
                // precursor arrays are then indexed as if present. When it is null, all five cells
                // stay empty.
                bool dorleRaPeakList = precursorIntens != null;
                if (dorleRaPeakList)
                {
                    row["Precursor full scan number"] = precursorFullScanNumbers[i];
                    row["Precursor intensity"] = precursorIntens[i];
                    row["Precursor apex fraction"] = precursorApexFractions[i];
                    row["Precursor apex offset"] = precursorApexOffsets[i];
                    row["Precursor apex offset time"] = precursorApexOffsetTimes[i];
                }
                row["Scan event number"] = ms2ScanEventNumbers[i];
                if (fraction != short.MaxValue)
                {
                    row["Fraction"] = fraction;
                }
                // Writes the experiment looked up once for this raw file, using the same key the
                // column was created with.
                foreach (string parameter in parameters)
                {
                    row[parameter] = experimentsByName[parameter];
                }
                table.AddRow(row);
            }
        }
    }
}
