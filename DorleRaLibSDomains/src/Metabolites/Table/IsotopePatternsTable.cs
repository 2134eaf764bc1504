/*
 * Builds a table of detected isotope patterns for one raw file. Each row holds the ion mode,
 * charge, mass, derived m/z, point, scan and peak counts, resolution, mass deficit, retention time
 * and width, scan range and intensity. FillTable opens the run and fills rows from the layer
 * returned for true, then from the layer returned for false. It disposes the run only after both
 * layers are written. As a virtual table, an instance reads its row count and rows from a server
 * session proxy. GetProbabilityString is a separate formatting helper that annotates characters
 * with probabilities.
 */
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Table;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Metabolites.Basic;
using DorleRaLibS.Domains.Metabolites.Data;
using DorleRaLibS.Domains.Metabolites.Features;
using MsLib.Util;
using System;
using System.Text;

namespace DorleRaLibS.Domains.Metabolites.Table
{
    public class IsotopePatternsTable : VirtualDataTable
    {
        private readonly IServerSessionProxy serverSession;

        /// <summary>
        /// Unlike the other feature tables, the table name is supplied by the caller.
        /// </summary>
        public IsotopePatternsTable(string name, IServerSessionProxy serverSession) : base(name, "", serverSession.GetMetabolicIsotopePatternTableCount())
        {
            this.serverSession = serverSession;
        }

        public override object[] GetRowData(long row)
        {
            return serverSession.GetMetabolicIsotopePatternTableRow(row);
        }

        /// <summary>
        /// The column names here are the keys FillIsotopePatternsTableRow writes to, so renaming
        /// one requires the same change there.
        /// </summary>
        public static void CreateColumns(ITable table, DorleRaMParams mqpar)
        {
            table.AddColumn("Raw file", 120, ColumnType.Char, "Name of the raw File the spectral data was extracted from.");
            table.AddColumn("Ion mode", 70, ColumnType.Char, "Indicates whether the isotope pattern belongs to positive or negative ion mode spectra.");
            table.AddColumn("Charge", 70, ColumnType.Int, "The charge state of the peptide.");
            table.AddColumn("m/z", 70, ColumnType.Double, "The mass divided by the charge of the charged peptide.");
            table.AddColumn("Mass", 70, ColumnType.Double, "The mass of the neutral peptide ((m/z-proton) * charge) in positive ion mode.");
            table.AddColumn("Resolution", 70, ColumnType.Double, "The resolution of the peak detected for the peptide measured in Full Width at Half Maximum (FWHM).");
            table.AddColumn("Number of data points", 70, ColumnType.Int, "The number of data points (peak centroids) collected for this peptide feature.");
            table.AddColumn("Number of scans", 70, ColumnType.Int, "The number of MS scans that the 3d peaks of this peptide feature are overlapping with.");
            table.AddColumn("Number of isotopic peaks", 70, ColumnType.Int, "The number of isotopic peaks contained in this peptide feature.");
            table.AddColumn("Mass fractional part", 70, ColumnType.Double, "The values after the radix point (ie value - floor(value)).");
            table.AddColumn("Mass deficit", 70, ColumnType.Double, "Empirically derived deviation measure to the next nearest" +
                " integer scaled to center around 0. Can be used to visually detect contaminants in a plot setting Mass against this value.\n\n" +
                "m*a+b – round(m*a+b)\n" +
                "m: the peptide mass\n" +
                "a: 0.999555\n" +
                "b: -0.10");
            table.AddColumn("Mass precision [ppm]", 70, ColumnType.Double, "The precision of the mass detection of the peptide in parts-per-million.");
            table.AddColumn("Retention time", 70, ColumnType.Double, "The retention time of the peak detected for the peptide measured in minutes.");
            table.AddColumn("Retention length", 70, ColumnType.Double, "The total retention time width of the peak (last timepoint – first timepoint).");
            table.AddColumn("Retention length (FWHM)", 70, ColumnType.Double, "The full width at half maximum value retention time width of the peak.");
            table.AddColumn("Min scan number", 70, ColumnType.Int, "The first scan number at which the peak was encountered.");
            table.AddColumn("Max scan number", 70, ColumnType.Int, "The last scan number at which the peak was encountered.");
            table.AddColumn("Intensity", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
        }

        /// <summary>
        /// Fills the table for the given rawFile.
        /// </summary>
        internal static void FillTable(IDataTable table, string rawFile, CombinedDataM combinedData, 
            DorleRaMParams mqpar, GroupParamsM param)
        {
            // The run is built from the raw file name alone, and both of its layers are read from
            // it.
            var run = new RunM(rawFile);
            FillTableLayer(table, run.GetLayer(true));
            FillTableLayer(table, run.GetLayer(false));
            // Deep disposal comes after both layers have been copied into rows, because the rows
            // only hold values taken from the run.
            run.DeepDispose();
        }

        /// <summary>
        /// One row per isotope pattern, added in pattern index order from 0 to IsotopePatternCount
        /// - 1.
        /// </summary>
        private static void FillTableLayer(IDataTable table, RunLayerM runLayer)
        {
            var peakList = runLayer.PeakListLayer;
            for (var i = 0; i < peakList.IsotopePatternCount; i++)
            {
                var row = table.NewRow();
                FillIsotopePatternsTableRow(i, row, peakList, runLayer);
                table.AddRow(row);
            }
        }

        private static void FillIsotopePatternsTableRow(int i, DataRow2 row, PeakListLayerM peakList, RunLayerM run)
        {

            var isoPattern = peakList.GetIsotopePattern(i);
            var mass = isoPattern.MassUnchecked;
            var charge = isoPattern.Charge;
            // Derives m/z by adding the proton mass to mass/charge in positive mode and
            // subtracting it in negative mode, e.g. mass 500, charge 2: 250 + massProton positive,
            // 250 - massProton negative.
            var mz = (mass / charge) + (run.Positive ? Molecule.massProton : -Molecule.massProton);
            row["Raw file"] = run.RawFileName;
            // The ion mode comes from the layer's own Positive flag, not from which GetLayer
            // argument was used.
            row["Ion mode"] = run.Positive ? "+" : "-";
            row["Mass"] = NumUtils.RoundSignificantDigits(mass, 8);
            row["Number of data points"] = isoPattern.Npoints;
            row["Number of scans"] = isoPattern.Nscans;
            row["Number of isotopic peaks"] = isoPattern.Niso;
            row["Resolution"] = isoPattern.Resolution;
            // The deficit is computed by MolUtil.GetMassDeficit on the unrounded mass.
            row["Mass deficit"] = MolUtil.GetMassDeficit(mass);
            // Keeps only the part after the decimal point, e.g. mass 301.1417 gives 0.1417, then
            // rounds it to 6 significant digits.
            row["Mass fractional part"] = NumUtils.RoundSignificantDigits(mass - Math.Floor(mass), 6);
            row["m/z"] = NumUtils.RoundSignificantDigits(mz, 8);
            // Converts the pattern's retention time bounds to MS1 indices, which are then mapped
            // to scan numbers through Ms1ScanNumbers.
            var min = run.RawFileLayer.GetMs1IndexFromRt(isoPattern.RetentionTimeMin);
            var max = run.RawFileLayer.GetMs1IndexFromRt(isoPattern.RetentionTimeMax);
            var scanNumbers = run.RawFileLayer.Ms1ScanNumbers;

            // An index below 0 or past the end of the scan number array leaves the cell unset
            // rather than failing.
            if (min >= 0 && min < scanNumbers.Length)
            {
                row["Min scan number"] = scanNumbers[min];
            }
            if (max >= 0 && max < scanNumbers.Length)
            {
                row["Max scan number"] = scanNumbers[max];
            }
            row["Charge"] = charge;
            // The retention time is rounded to 3 significant digits but not rescaled, unlike the
            // two length columns below.
            row["Retention time"] = NumUtils.RoundSignificantDigits(isoPattern.RetentionTime, 3);

            // The lengths are multiplied by 60 before rounding, so a stored length of 0.25 is
            // written as 15.
            row["Retention length"] = NumUtils.RoundSignificantDigits(isoPattern.RetentionTimeLength * 60, 3);
            row["Retention length (FWHM)"] = NumUtils.RoundSignificantDigits(isoPattern.RetentionTimeFwhm * 60, 3);
            var intensity = isoPattern.Intensity;
            DorleRaUtils.SetDouble(row, "Intensity", intensity, 5);
        }

        /// <summary>
        /// Appends each character and, when its probability is at least 0.01, the probability
        /// rounded to 3 decimals in parentheses. For example, "AB" with {0.5, 0.005} gives
        /// "A(0.5)B". The profile needs at least as many entries as the sequence has characters, or
        /// indexing throws. The number is appended using the current culture's formatting.
        /// </summary>
        public static String GetProbabilityString(string sequence, double[] profile)
        {
            var str = new StringBuilder();
            for (var i = 0; i < sequence.Length; i++)
            {
                var ch = sequence[i];
                var prob = profile[i];
                str.Append(ch);
                if (prob >= 0.01)
                {
                    str.Append("(");
                    str.Append(Math.Round(prob * 1E3) / 1E3);
                    str.Append(")");
                }
            }
            return str.ToString();
        }
    }
}
