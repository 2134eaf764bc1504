/*
 * Lists the isotope clusters (peptide features) found in a TIMS raw file as table rows.
 * AllPeptidesTimsTable serves precomputed rows on demand from a session object, with the row count
 * fixed when it is built. The static helpers build the same kind of table directly. CreateColumns
 * declares the columns, some depending on two parameter flags. FillTable opens the raw file and
 * writes one row per cluster, addressing cells by those column names. GetProbabilityString is a
 * separate formatter that pairs each residue of a sequence with its probability.
 */
using BaseLibS.Table;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Features;
using MsLib.Util;
using System;
using System.Text;
using System.Linq;
using BaseLibS.Util;

namespace DorleRaLibS.Domains.Peptides.Table
{
    public class AllPeptidesTimsTable : VirtualDataTable
    {
        /// <summary>
        /// Supplies both the row count and the row contents, so the table holds no data of its own.
        /// </summary>
        private readonly IAllPeptidesTimsTableData serverSession;


        /// <summary>
        /// The row count is read once here and handed to the base class, so rows added to the
        /// session later are not counted.
        /// </summary>
        public AllPeptidesTimsTable(string name, IAllPeptidesTimsTableData serverSession) :
            base(name, "", serverSession.GetAllPeptideTimsTableCount())
        {
            this.serverSession = serverSession;
        }

        /// <summary>
        /// The row index is passed straight through, and the session decides the order and content
        /// of the returned cell array.
        /// </summary>
        public override object[] GetRowData(long row)
        {
            return serverSession.GetAllPeptideTimsTableRow(row);
        }

        /// <summary>
        /// Declares 23 columns in all. Each enabled flag adds two array columns, so with both flags
        /// set there are 27.
        /// </summary>
        public static void CreateColumns(ITable table, DorleRaParams mqpar)
        {
            table.AddColumn("Raw file", 120, ColumnType.Text, "Name of the raw file the spectral data was extracted from.");
            table.AddColumn("Charge", 70, ColumnType.Int, "The charge state of the peptide.");
            table.AddColumn("m/z", 70, ColumnType.Double, "The mass divided by the charge of the charged peptide.");
            table.AddColumn("Mass", 70, ColumnType.Double, "The mass of the neutral peptide ((m/z-proton) * charge).");
            table.AddColumn("Number of data points", 70, ColumnType.Int, "The number of data points (peak centroids) collected for this peptide feature.");
            table.AddColumn("Number of frames", 70, ColumnType.Int, "The number of MS scans that the 3d peaks of this peptide feature are overlapping with.");
            table.AddColumn("Number of isotopic peaks", 70, ColumnType.Int, "The number of isotopic peaks contained in this peptide feature.");
            table.AddColumn("Isotope correlation", 70, ColumnType.Int);
            table.AddColumn("Mass fractional part", 70, ColumnType.Double, "The values after the radix point (ie value - floor(value)).");
            table.AddColumn("Mass deficit", 70, ColumnType.Double, "Empirically derived deviation measure to the next nearest integer scaled to center around 0. Can be used to visually detect contaminants in a plot setting Mass against this value.\n\nm*a+b – round(m*a+b)\nm: the peptide mass\na: 0.999555\nb: -0.10");
            table.AddColumn("Retention time", 70, ColumnType.Double, "The retention time of the peak detected for the peptide measured in minutes.");
            table.AddColumn("Retention length", 70, ColumnType.Double, "The total retention time width of the peak (last time point – first time point) in seconds.");
            table.AddColumn("Retention length (FWHM)", 70, ColumnType.Double, "The full width at half maximum value retention time width of the peak in seconds.");
            table.AddColumn("Min frame index", 70, ColumnType.Int, "The first frame index at which the peak was encountered.");
            table.AddColumn("Max frame index", 70, ColumnType.Int, "The last frame index at which the peak was encountered.");
            table.AddColumn("Ion mobility index", 70, ColumnType.Double, "The retention time of the peak detected for the peptide measured in minutes.");
            table.AddColumn("Ion mobility index length", 70, ColumnType.Double, "The total retention time width of the peak (last time point – first time point) in seconds.");
            table.AddColumn("Ion mobility index length (FWHM)", 70, ColumnType.Double, "The full width at half maximum value retention time width of the peak in seconds.");
            table.AddColumn("Intensity", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensities", 70, ColumnType.IntArray, "The intensity values of the isotopes.");
            if (mqpar.showCentroidMassDifferences)
            {
                table.AddColumn("Centroid mass differences [Da]", 70, ColumnType.DoubleArray);
                table.AddColumn("Centroid mass differences [ppm]", 70, ColumnType.DoubleArray);
            }
            if (mqpar.showIsotopeMassDifferences)
            {
                table.AddColumn("Isotope mass differences [Da]", 70, ColumnType.DoubleArray);
                table.AddColumn("Isotope mass differences [ppm]", 70, ColumnType.DoubleArray);
            }
            table.AddColumn("Number of pasef MS/MS", 70, ColumnType.Int);
            table.AddColumn("Pasef MS/MS IDs", 70, ColumnType.IntArray);
            table.AddColumn("MS/MS scan number", 70, ColumnType.Int);
        }

        internal static void FillTable(IDataTable table, string rawFile, DorleRaParams mqpar)
        {
            // Only the positive layer of the run is read. Its peak list and raw file layer feed
            // every row.
            TimsRun timsRun = new TimsRun(rawFile, false);
            TimsRunLayer run = timsRun.GetPosLayer();
            var peakList = run.PeakListLayer;
            // Rows are added in cluster index order, so row k describes cluster k. A peak list
            // with no clusters leaves the table empty.
            for (int i = 0; i < peakList.IsotopeClusterCount; i++)
            {
                var row = table.NewRow();
                FillAllPeptideTableRow(i, row, peakList, run.RawFileLayer, run.RawFileName);
                table.AddRow(row);
            }
            // Releases the run only after every row has been written, because the rows read from
            // its layers until then.
            timsRun.DeepDispose();
        }

        private static void FillAllPeptideTableRow(int i, DataRow2 row, PeakListLayerDataTims peakList,
            BaseLibS.Ms.RawFileLayer rawFile, string rawFileName)
        {
            // Rebuilds the charged m/z from the cluster's neutral mass. For example, mass 1000 at
            // charge 2 gives 500 plus the proton mass.
            IsotopeClusterTims cluster = peakList.GetIsotopeCluster(i);
            double mass = cluster.Mass;
            int charge = cluster.Charge;
            double mz = mass / charge + BaseLibS.Mol.Molecule.massProton;
            row["Raw file"] = rawFileName;
            row["Mass"] = BaseLibS.Num.NumUtils.RoundSignificantDigits(mass, 8);
            row["Number of data points"] = cluster.Npoints;
            row["Number of frames"] = cluster.Nframes;
            row["Number of isotopic peaks"] = cluster.Niso;
            row["Mass deficit"] = MolUtil.GetMassDeficit(mass);
            row["Isotope correlation"] = cluster.IsotopeCorrelation;
            // Keeps only the digits after the decimal point. For example, a mass of 1234.5678
            // gives 0.5678, rounded to 6 significant digits.
            row["Mass fractional part"] = BaseLibS.Num.NumUtils.RoundSignificantDigits(mass - Math.Floor(mass), 6);
            row["m/z"] = BaseLibS.Num.NumUtils.RoundSignificantDigits(mz, 8);

            // The frame indices are found from the cluster's earliest and latest retention times.
            // Each one is written only if it falls inside the MS1 scan number array; otherwise
            // that cell is left unset.
            int frame0 = rawFile.GetMs1IndexFromRt(cluster.RetentionTimeMin);
            int frame1 = rawFile.GetMs1IndexFromRt(cluster.RetentionTimeMax);
            int[] scanMapping = rawFile.Ms1ScanNumbers;
            if (frame0 >= 0 && frame0 < scanMapping.Length)
            {
                row["Min frame index"] = frame0;
            }
            if (frame1 >= 0 && frame1 < scanMapping.Length)
            {
                row["Max frame index"] = frame1;
            }
            row["Charge"] = charge;
            // Timing and mobility values keep 3 significant digits, so 45.678 is stored as 45.7.
            row["Retention time"] = BaseLibS.Num.NumUtils.RoundSignificantDigits(cluster.RetentionTime, 3);
            row["Retention length"] = BaseLibS.Num.NumUtils.RoundSignificantDigits(cluster.RetentionTimeLength, 3);
            row["Retention length (FWHM)"] = BaseLibS.Num.NumUtils.RoundSignificantDigits(cluster.RetentionTimeFwhm, 3);
            row["Ion mobility index"] = BaseLibS.Num.NumUtils.RoundSignificantDigits(cluster.IonMobilityInd, 3);
            row["Ion mobility index length"] = BaseLibS.Num.NumUtils.RoundSignificantDigits(cluster.IonMobilityIndLength, 3);
            row["Ion mobility index length (FWHM)"] = BaseLibS.Num.NumUtils.RoundSignificantDigits(cluster.IonMobilityIndFwhm, 3);
            double intensity = cluster.Intensity;
            DorleRaUtils.SetDouble(row, "Intensity", intensity, 5);
            // Gives the IDs of the MS/MS spectra matched to this cluster. The cluster's match
            // count and the IDs joined by semicolons come from this array.
            int[] matches = peakList.GetMsmsMatchesForIsotopeCluster(i);
            row["Number of pasef MS/MS"] = matches.Length;
            row["Pasef MS/MS IDs"] = StringUtils.Concat(";", matches);
            // A scan number is written only when at least one MS/MS match exists. With no matches
            // the cell stays unset.
            if (matches.Length > 0)
            {
                row["MS/MS scan number"] = cluster.MsmsScanNumber;
            }
        }
        

        /// <summary>
        /// Appends each residue, followed by its probability rounded to three decimals in
        /// parentheses, but only when that probability is at least 0.01. For example, "PEK" with
        /// 0.5, 0.004 and 0.9876 gives "P(0.5)EK(0.988)". The profile needs at least as many
        /// entries as the sequence has characters, or indexing fails.
        /// </summary>
        public static string GetProbabilityString(string sequence, double[] profile)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < sequence.Length; i++)
            {
                char aa = sequence[i];
                double prob = profile[i];
                sb.Append(aa);
                if (prob >= 0.01)
                {
                    sb.Append("(");
                    sb.Append(Math.Round(prob * 1000) / 1000);
                    sb.Append(")");
                }
            }
            return sb.ToString();

        }

        
    }
}
