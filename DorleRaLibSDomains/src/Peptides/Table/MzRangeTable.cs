/*
 * Builds one table row per 1 Th step of m/z for a raw file, holding peak, isotope-pattern, SILAC
 * and MS/MS densities sampled from the run's mass-indexed complexity curves. CreateColumns defines
 * the columns, FillTable opens the run and writes the rows, and a MzRangeTable instance later
 * serves the stored rows one at a time through its session. The MS/MS columns depend on HasMsms in
 * both methods, so those checks have to agree.
 */
using BaseLibS.Num;
using BaseLibS.Table;

using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Data;
using RunTypes = DorleRaLibS.Domains.Peptides.Data.RunTypes;
using DorleRaLibS.Domains.Peptides.Data.PlistData;

using MsLib.Data.Protein;
using BaseLibS.Ms;
using DorleRaLibS.Domains.Peptides.Basic;

using System;

namespace DorleRaLibS.Domains.Peptides.Table
{
    /// <summary>
    /// Rows are not held here; each one is fetched from the session when it is asked for.
    /// </summary>
    public class MzRangeTable : VirtualDataTable
    {
        private readonly IMzRangeTableData serverSession;

        /// <summary>
        /// The session is queried once for the row count, so rows added to the session afterwards
        /// are not visible through this instance.
        /// </summary>
        public MzRangeTable(string name, IMzRangeTableData serverSession)
            : base(name, "", serverSession.GetMzRangeTableCount())
        {
            this.serverSession = serverSession;
        }

        public override object[] GetRowData(long row)
        {
            return serverSession.GetMzRangeTableRow(row);
        }

        public static void CreateColumns(ITable table, ICombinedDataProvider serverSession)
        {
            serverSession.ReadFileInfo();

            table.AddColumn("Raw file", 120, ColumnType.Text, "The name of the RAW-file the mass spectral data was derived from.");
            table.AddColumn("m/z", 80, ColumnType.Double, "The mass-over-charge value.");
            table.AddColumn("Peaks / Da", 70, ColumnType.Double, "The average number of peaks detected per Dalton.");
            table.AddColumn("Single peaks / Da", 70, ColumnType.Double, "The average number of single peaks detected per Dalton.");
            table.AddColumn("Isotope patterns / Da", 70, ColumnType.Double, "The average number of isotope patterns detected per Dalton.");
            table.AddColumn("Single isotope patterns / Da", 70, ColumnType.Double, "The average number of single isotope patterns detected per Dalton.");
            table.AddColumn("SILAC pairs / Da", 70, ColumnType.Double, "The average number of SILAC pairs detected per Dalton.");
            table.AddColumn("Identified SILAC pairs / Da", 70, ColumnType.Double, "The percentage of SILAC pairs actually identified.");
            table.AddColumn("SILAC identification rate [%]", 70, ColumnType.Double, "The percentage of the detected SILAC pairs that were identified.");
            // FillTable writes these three cells under a stricter condition that also needs a
            // standard run and both MS/MS curves, so these columns can stay empty while still
            // existing.
            if (serverSession.HasMsms)
            {
                table.AddColumn("MS/MS / Da", 70, ColumnType.Double, "The average number of MS/MS events per Dalton.");
                table.AddColumn("Identified MS/MS / Da", 70, ColumnType.Double, "The average number of identified MS/MS events per Dalton.");
                table.AddColumn("Identification rate [%]", 70, ColumnType.Double, "The percentage of tandem MS scans that were identified.");
            }
        }

        public static void FillTable(IDataTable table, string rawFile, int rawFileIndex, CombinedData combinedData, GroupParams param)
        {
            combinedData.ReadFileInfo();

            // The run stays open until DeepDispose at the end of FillTable. The early return for
            // missing complexity data leaves it open.
            Run run = new Run(rawFile);
            RunLayer posLayer = run.GetPosLayer();
            PeakListLayerData peakListLayer = posLayer.PeakListLayer;

            ComplexityData cdata = peakListLayer.GetComplexityData();
            // Without complexity data no rows are written, and the run returns here without
            // DeepDispose.
            if (cdata == null) return;


            RawFileLayer rawFileLayer = posLayer.RawFileLayer;

            // complexity analysis tables
            // -M
            double minMass = Math.Min(rawFileLayer.Ms1MassMin, rawFileLayer.Ms2MassMin);
            double maxMass = Math.Max(rawFileLayer.Ms1MassMax, rawFileLayer.Ms2MassMax);

            // The run name and the mass bounds are copied into locals here, because the layers
            // they come from are disposed before the loop starts.
            string runName = posLayer.RawFileName;
            RunTypes.LcmsRunType lcmsRunType = param.lcmsRunType;

            // heavy optimization
            posLayer.PeakListLayer.Dispose();
            // From here on the loop reads only cdata and the local copies, never the disposed
            // layers.
            posLayer.RawFileLayer.Dispose();

            // One row is written per 1 Th step, starting at the smallest observed mass. For
            // example, a range of 300.4–302.9 gives rows at 300.4, 301.4 and 302.4, so the top
            // partial unit is left out.
            for (double m = minMass; m <= maxMass; m += 1)
            {
                DataRow2 row = table.NewRow();
                row["Raw file"] = runName;
                row["m/z"] = m;
                // Each curve is sampled at the current m. A curve that is absent leaves its cell
                // empty rather than writing zero.
                if (cdata.peakHistMInt != null) row["Peaks / Da"] = cdata.peakHistMInt.Get(m).RoundSignificantDigits(4);
                if (cdata.peakNoIsoHistMInt != null) row["Single peaks / Da"] = cdata.peakNoIsoHistMInt.Get(m).RoundSignificantDigits(4);
                if (cdata.isoHistMInt != null) row["Isotope patterns / Da"] = cdata.isoHistMInt.Get(m).RoundSignificantDigits(4);
                if (cdata.isoNoSilHistMInt != null) row["Single isotope patterns / Da"] = cdata.isoNoSilHistMInt.Get(m).RoundSignificantDigits(4);
                // A missing SILAC curve becomes NaN, so both per-Da SILAC cells still receive a
                // value.
                double multiplets = cdata.silHistMInt == null ? Double.NaN : cdata.silHistMInt.Get(m);
                double identifiedMultiplets = cdata.silHistIdenMInt == null ? Double.NaN : cdata.silHistIdenMInt.Get(m);
                row["SILAC pairs / Da"] = multiplets.RoundSignificantDigits(4);
                row["Identified SILAC pairs / Da"] = identifiedMultiplets.RoundSignificantDigits(4);
                // This division is not guarded. Zero or missing SILAC pairs give NaN or infinity
                // in the rate cell, unlike the guarded MS/MS rate below.
                row["SILAC identification rate [%]"] = (identifiedMultiplets / multiplets * 100).RoundSignificantDigits(4);
                // The MS/MS histograms are read for standard runs with MS/MS data and histograms.
                // The MS/MS columns exist only when CreateColumns saw HasMsms.
                if (Equals(lcmsRunType, RunTypes.LcmsRunTypes.standard) && combinedData.HasMsms &&
                    cdata.msmsHistMInt != null && cdata.msmsIdenHistMInt != null)
                {
                    double msMs = cdata.msmsHistMInt.Get(m);
                    double msMsIdentified = cdata.msmsIdenHistMInt.Get(m);
                    row["MS/MS / Da"] = msMs.RoundSignificantDigits(4);
                    row["Identified MS/MS / Da"] = msMsIdentified.RoundSignificantDigits(4);
                    // The rate is written only when msMs > 0. For example, 8 identified out of 40
                    // gives 20%.
                    if (msMs > 0) row["Identification rate [%]"] = (msMsIdentified / msMs * 100).RoundSignificantDigits(4);
                }
                table.AddRow(row);
            }

            // DeepDispose runs only after every row has been added. An exception inside the loop
            // skips it.
            run.DeepDispose();
        }
    }
}
