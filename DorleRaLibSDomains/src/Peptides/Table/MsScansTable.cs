/*
 * Builds a quality table with one row per full (MS1) scan of a raw file. `CreateColumns` declares
 * the columns, several of which depend on run flags. `FillTable` opens the run, walks every MS1
 * scan in order and fills each row from the raw-file arrays, the complexity curves looked up at
 * the scan's retention time, and per-scan diagnostic values. `MsScansTable` itself serves rows on
 * demand from a session object. `CreateColumns` must run before `FillTable`, because rows can only
 * be given values for columns that exist, and the conditional columns in both methods use matching
 * gates.
 */
using System;
using System.Collections.Generic;

using BaseLibS.Ms;
using BaseLibS.Num;
using BaseLibS.Table;

using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using RunTypes = DorleRaLibS.Domains.Peptides.Data.RunTypes;

using MsLib.Data.Protein;

namespace DorleRaLibS.Domains.Peptides.Table
{
    /// <summary>
    /// Virtual table whose row count is fixed once at construction; row contents are fetched from
    /// the session only when a row is requested.
    /// </summary>
    public class MsScansTable : VirtualDataTable
    {
        private readonly IMsScansTableData serverSession;

        /// <summary>
        /// The row count is read from the session inside the base-constructor call, so
        /// `serverSession` must be non-null before any field is set.
        /// </summary>
        public MsScansTable(string name, IMsScansTableData serverSession)
            : base(name, "", serverSession.GetMsScansTableCount())
        {
            this.serverSession = serverSession;
        }

        /// <summary>
        /// Passes the request straight through; the session decides the row layout, which has to
        /// match the columns declared by `CreateColumns`.
        /// </summary>
        public override object[] GetRowData(long row)
        {
            return this.serverSession.GetMsScansTableRow(row);
        }

        /// <summary>
        /// Column order here is the table's column order; the optional columns appear only when
        /// their flags are set, and `FillTable` writes them under matching conditions.
        /// </summary>
        public static void CreateColumns(ITable table, ICombinedDataProvider serverSession, DorleRaParams mqpar)
        {
            bool hasTims = mqpar.HasTims;

            table.Description = "The msScans table contains information about the full scans, which can be used to verify data quality and generated useful statistics about the interaction between the samples and LC.";

            table.AddColumn("Raw file", 120, ColumnType.Text, "The name of the RAW-file the mass spectral data originates from.");
            table.AddColumn("Scan number", 70, ColumnType.Int, "The scan number (defined in the raw-file) at which the full scan was made.");
            table.AddColumn("Scan index", 70, ColumnType.Int, "The consecutive index of this full scan.");
            table.AddColumn("Retention time", 70, ColumnType.Double, "The retention time at which the full scan was made.");
            table.AddColumn("Cycle time", 70, ColumnType.Double, "The total time (full scan including the tandem MS scans) this full scan has taken up.");
            table.AddColumn("Ion injection time", 70, ColumnType.Double, "The total injection time that was required to capture the specified amount of ions. This value is limited by a maximum, which can be used to determine whether the time has maxed out (indicative of a bad acquisition).");
            table.AddColumn("Base peak intensity", 70, ColumnType.Double, "The intensity of the most intense ion in the spectrum.");
            table.AddColumn("Total ion current", 70, ColumnType.Double, "The total intensity acquired in the full scan.");
            table.AddColumn("MS/MS count", 70, ColumnType.Int, "The number of tandem MS scans that were made based on this full scan (e.g. a top 10 method selects the top 10 most intense ions in the scan and fragments those).");
            // Same gate as the PASEF block in `FillTable`, so that precursor counts are only
            // written when this column exists.
            if (hasTims && !Utils.BuildType.publicVersion)
                table.AddColumn("PASEF precursors count", 70, ColumnType.Int, "Number of precursors targeted for tandem MS scans");
            table.AddColumn("Mass calibration", 70, ColumnType.Double, "The applied mass correction in Th to the full scan.");
            if (mqpar.HasFractions)
                table.AddColumn("Fraction", 60, ColumnType.Int, "The fraction measured with this full scan.");
            // Yields zero or one column name; `FillTable` builds the identical array so the
            // written experiment values line up with the declared columns.
            foreach (string s in mqpar.HasExperiments ? new string[] { "Experiment" } : new string[0])
                table.AddColumn(s, 35, ColumnType.Text);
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
            // MS/MS rate columns are declared from the session's flag, while `FillTable` writes
            // them only for the standard run type with MS/MS data.
            if (serverSession.HasMsms)
            {
                table.AddColumn("MS/MS / s", 70, ColumnType.Double, "The average number of MS/MS events per second of chromatography.");
                table.AddColumn("Identified MS/MS / s", 70, ColumnType.Double, "The average number of identified MS/MS events per second of chromatography.");
                table.AddColumn("MS/MS identification rate [%]", 70, ColumnType.Double, "The percentage of tandem MS scans that were identified.");
            }
            // These diagnostic columns are always declared, because `FillTable` writes them for
            // every row from `GetMs1DiagnosticData`.
            table.AddColumn("Intens Comp Factor", 80, ColumnType.Expression, "Taken from the Thermo RAW file.");
            table.AddColumn("CTCD Comp", 80, ColumnType.Expression, "Taken from the Thermo RAW file.");
            table.AddColumn("RawOvFtT", 80, ColumnType.Expression, "For Thermo Fisher only. TIC estimation done with the orbitrap cell.");
            table.AddColumn("AGC Fill", 80, ColumnType.Expression, "Taken from the Thermo RAW file.");
        }

        /// <summary>
        /// Maps an MS2 scan index to all PASEF entries whose frame is that scan, finding the index
        /// by binary search, so `Ms2ScanNumbers` must be sorted ascending. Entries sharing a frame
        /// collect in one list; for example, frames 5, 5, 9 against scan numbers [3, 5, 9] give {1:
        /// [a, b], 2: [c]}.
        /// </summary>
        private static Dictionary<int, List<PasefFrameMsMsInfo>> GetMs2ScanIndexToPasefMs2Infos(RawFileLayer rf)
        {
            var result = new Dictionary<int, List<PasefFrameMsMsInfo>>();
            for (int i = 0; i < rf.PasefMsmsCount; i++)
            {
                var pasefMsMsInfo = rf.GetPasefMsmsInfo(i);
                int ms2FrameIndex = pasefMsMsInfo.Frame;
                int ms2Index = Array.BinarySearch(rf.Ms2ScanNumbers, ms2FrameIndex);
                if (ms2FrameIndex < 0)
                {
                    throw new Exception();
                }
                if (!result.TryGetValue(ms2Index, out var list))
                {
                    result[ms2Index] = new List<PasefFrameMsMsInfo>() { pasefMsMsInfo };
                }
                else
                {
                    list.Add(pasefMsMsInfo);
                }
            }
            return result;
        }

        /// <summary>
        /// Opens a TIMS or standard run for the file and adds one row per MS1 scan. The run is
        /// disposed only after the loop finishes, so the layer arrays read below stay valid
        /// throughout.
        /// </summary>
        public static void FillTable(IDataTable table, string rawFile, int rawFileIndex, GroupParams param, DorleRaParams mqpar, CombinedData data)
        {
            bool hasTims = mqpar.HasTims;

            GenericRun run;
            if (hasTims)
                run = new TimsRun(rawFile, false);
            else
                run = new Run(rawFile);
            GenericRunLayer posLayer_gen = run.GetPosLayerGeneric();
            var genericPeakListLayer = posLayer_gen.GenericPeakListLayer;
            var rawFileLayer = posLayer_gen.RawFileLayer;
            int[] ms1ScanNumbers = rawFileLayer.Ms1ScanNumbers;
            double[] retentionsTime = rawFileLayer.Ms1Rt;
            double[] ionInjectionTimes = rawFileLayer.Ms1IonInjectionTimes;
            double[] basePeakIntensity = rawFileLayer.Ms1BasepeakIntensities;
            double[] ms1ElapsedTime = rawFileLayer.Ms1ElapsedTimes;
            double[] ms2ElapsedTime = rawFileLayer.Ms2ElapsedTimes;

            double[] tic = rawFileLayer.Ms1Tic;

            // MS2 retention times
            double[] ms2Rt = rawFileLayer.Ms2Rt;

            // MS1 mass recalibration factors
            double[] ms1MzCalibration = genericPeakListLayer.ScanDependentCalibration;
            // The scan count comes from the retention-time array; every other per-scan array is
            // checked for length before it is indexed.
            int numScans = retentionsTime.Length;

            // `short.MaxValue` is a sentinel meaning "no fraction", tested again before the
            // Fraction column is written.
            short fraction = short.MaxValue;
            if (mqpar.HasFractions) fraction = mqpar.Fractions[rawFileIndex];

            string[] experimentColumns = mqpar.HasExperiments ? new string[] { "Experiment" } : new string[0];
            var experiments = new Dictionary<string, string>();
            foreach (string colName in experimentColumns) experiments[colName] = mqpar.Experiments[rawFileIndex];

            // complexity analysis tables
            // -time
            ComplexityData cdata = genericPeakListLayer.GetComplexityData();

            // Built only when the PASEF column exists; otherwise it stays null, and it is read
            // only under the same condition further down.
            var ms2ScanIndexToPasefMs2Infos = !hasTims || Utils.BuildType.publicVersion ? null : GetMs2ScanIndexToPasefMs2Infos(rawFileLayer);
            for (int ms1ScanIdx = 0; ms1ScanIdx < numScans; ms1ScanIdx++)
            {
                DataRow2 r = table.NewRow();
                r["Raw file"] = posLayer_gen.RawFileName;
                r["Scan index"] = ms1ScanIdx;
                if (ms1ScanNumbers.Length != 0) r["Scan number"] = ms1ScanNumbers[ms1ScanIdx];
                // With no retention times, `rt` stays 0 and the complexity curves below are
                // evaluated at 0.
                double rt = 0;
                if (retentionsTime.Length != 0)
                {
                    rt = retentionsTime[ms1ScanIdx];
                    r["Retention time"] = rt.RoundSignificantDigits(5);
                }

                // cycle length
                if (retentionsTime.Length != 0 && ms1ElapsedTime.Length != 0)
                {
                    // time in seconds between the next and this full scan
                    if (ms1ScanIdx < numScans - 1)
                    {
                        // Retention times are multiplied by 60 to give the cycle in seconds; for
                        // example, scans at 10.00 and 10.02 give 1.2 s. The last scan has no next
                        // scan, so it gets no cycle time or MS/MS count.
                        double deltaT = (retentionsTime[ms1ScanIdx + 1] - retentionsTime[ms1ScanIdx]) * 60;

                        // Bounds the MS2 spectra lying between this full scan's retention time and
                        // the next one's; -1 from either lookup is treated as no spectra in the
                        // cycle.
                        int firstT2IndexInCycle = ms2Rt.CeilIndex(retentionsTime[ms1ScanIdx]);
                        int lastT2IndexInCycle = ms2Rt.FloorIndex(retentionsTime[ms1ScanIdx + 1]);

                        r["Cycle time"] = deltaT.RoundSignificantDigits(5);

                        if (ms2ElapsedTime.Length != 0)
                        {
                            // cycle length in terms of number of tandem spectra
                            int numTandemSpectra = 0;
                            if (firstT2IndexInCycle != -1 && lastT2IndexInCycle != -1)
                            {
                                // The range is inclusive, so first = 12 and last = 21 gives 10
                                // tandem spectra.
                                numTandemSpectra = lastT2IndexInCycle - firstT2IndexInCycle + 1;
                                if (hasTims && !Utils.BuildType.publicVersion)
                                {
                                    // The set counts each precursor once, even when several frames
                                    // in the cycle target it.
                                    HashSet<int> precursors = new HashSet<int>();
                                    for (int index = firstT2IndexInCycle; index <= lastT2IndexInCycle; index++)
                                    {
                                        var pasefMs2InfosList = ms2ScanIndexToPasefMs2Infos[index];
                                        foreach (var pasefFrameInfo in pasefMs2InfosList)
                                        {
                                            precursors.Add(pasefFrameInfo.Precursor);
                                        }
                                    }
                                    r["PASEF precursors count"] = precursors.Count;
                                }
                            }
                            r["MS/MS count"] = numTandemSpectra;
                        }
                    }
                }
                // The index check covers arrays that are shorter than the retention-time array.
                if (ionInjectionTimes.Length != 0 && ms1ScanIdx < ionInjectionTimes.Length)
                    r["Ion injection time"] = ionInjectionTimes[ms1ScanIdx].RoundSignificantDigits(5);
                if (basePeakIntensity.Length != 0 && ms1ScanIdx < basePeakIntensity.Length)
                    r["Base peak intensity"] = basePeakIntensity[ms1ScanIdx].RoundSignificantDigits(5);
                if (tic.Length != 0 && ms1ScanIdx < tic.Length)
                    r["Total ion current"] = tic[ms1ScanIdx].RoundSignificantDigits(5);
                if (ms1MzCalibration != null && ms1MzCalibration.Length != 0 && ms1ScanIdx < ms1MzCalibration.Length)
                    r["Mass calibration"] = ms1MzCalibration[ms1ScanIdx].RoundSignificantDigits(5);
                // Only written when a real fraction was assigned, matching the conditional
                // Fraction column.
                if (fraction != Int16.MaxValue) r["Fraction"] = fraction;
                foreach (string col in experimentColumns) r[col] = experiments[col];

                // complexity analysis tables
                if (cdata.peakLengthTInt != null) r["Peak length"] = cdata.peakLengthTInt.Get(rt).RoundSignificantDigits(4);
                if (cdata.isoLengthTInt != null) r["Isotope pattern length"] = cdata.isoLengthTInt.Get(rt).RoundSignificantDigits(4);
                if (cdata.silLengthTInt != null) r["Multiplet length"] = cdata.silLengthTInt.Get(rt).RoundSignificantDigits(4);
                if (cdata.peakHistTInt != null) r["Peaks / s"] = cdata.peakHistTInt.Get(rt).RoundSignificantDigits(4);
                if (cdata.peakNoIsoHistTInt != null) r["Single peaks / s"] = cdata.peakNoIsoHistTInt.Get(rt).RoundSignificantDigits(4);
                if (cdata.isoHistTInt != null) r["Isotope patterns / s"] = cdata.isoHistTInt.Get(rt).RoundSignificantDigits(4);
                if (cdata.isoNoSilHistTInt != null) r["Single isotope patterns / s"] = cdata.isoNoSilHistTInt.Get(rt).RoundSignificantDigits(4);
                // A missing curve gives NaN. Since NaN > 0 is false, the identification rate is
                // then skipped, while the two per-second columns below are still written.
                double multiplets = cdata.silHistTInt == null ? Double.NaN : cdata.silHistTInt.Get(rt);
                double identifiedMultiplets = cdata.silHistIdenTInt == null ? Double.NaN : cdata.silHistIdenTInt.Get(rt);
                // The rate is a percentage of the two curve values; for example, 3 identified out
                // of 12 multiplets gives 25.
                if (multiplets > 0) r["Multiplet identification rate [%]"] = (identifiedMultiplets / multiplets * 100).RoundSignificantDigits(4);
                r["Multiplets / s"] = multiplets.RoundSignificantDigits(4);
                r["Identified multiplets / s"] = identifiedMultiplets.RoundSignificantDigits(4);
                // The MS/MS curves are used without null checks here, so they must exist whenever
                // this branch runs.
                if (Equals(param.lcmsRunType, RunTypes.LcmsRunTypes.standard) && data.HasMsms)
                {
                    double msMs = cdata.msmsHistTInt.Get(rt);
                    double msMsIdentified = cdata.msmsIdenHistTInt.Get(rt);
                    r["MS/MS / s"] = msMs.RoundSignificantDigits(4);
                    r["Identified MS/MS / s"] = msMsIdentified.RoundSignificantDigits(4);
                    if (msMs > 0) r["MS/MS identification rate [%]"] = (msMsIdentified / msMs * 100).RoundSignificantDigits(4);
                }

                // Diagnostic values are stored exactly as returned, without rounding.
                posLayer_gen.RawFileLayer.GetMs1DiagnosticData(ms1ScanIdx, out var ac, out var iic, out var ofxn, out var agcf);
                r["Intens Comp Factor"] = ac;
                r["CTCD Comp"] = iic;
                r["RawOvFtT"] = ofxn;
                r["AGC Fill"] = agcf;

                table.AddRow(r);
            }
            // Disposes the run's layers once every row has been added.
            run.DeepDispose();
        }
    }
}
