/*
 * Builds a table of every detected peptide feature, one row per feature of each raw file, and
 * serves those rows on demand. CreateColumns declares the schema once, choosing columns from the
 * largest labeling multiplicity and from the search options. FillTable then reads one raw file in
 * two passes: first its labeled multiplets, then its lone isotope clusters that carry MS/MS scans.
 * Each row writes its cells by column name, so every name written must match one that
 * CreateColumns declared. The instance class reads rows lazily from a session object rather than
 * holding them itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BaseLibS.Mol;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Num;
using BaseLibS.Table;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Data.PlistData;
using DorleRaLibS.Domains.Peptides.Dependent;
using DorleRaLibS.Domains.Peptides.Features;
using DorleRaLibS.Domains.Peptides.MassDiff;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Util;
using Utils;

namespace DorleRaLibS.Domains.Peptides.Table
{
    /// <summary>
    /// Virtual table whose row count is fixed when it is constructed. Cells are never stored here;
    /// each row is requested from the session when it is shown.
    /// </summary>
    public class AllPeptidesTable : VirtualDataTable
    {
        /// <summary>
        /// Source of both the row count and the row contents. It is set once in the constructor and
        /// never replaced.
        /// </summary>
        private readonly IAllPeptidesTableData serverSession;

        /// <summary>
        /// Asks the session for the row count once, while constructing the base table. Rows that
        /// the session gains later are not reflected in that count.
        /// </summary>
        public AllPeptidesTable(string name, IAllPeptidesTableData serverSession)
            : base(name, "", serverSession.GetAllPeptideTableCount())
        {
            this.serverSession = serverSession;
        }

        /// <summary>
        /// Passes the row index straight to the session. Whether the index is in range is left to
        /// the session.
        /// </summary>
        public override object[] GetRowData(long row)
        {
            return serverSession.GetAllPeptideTableRow(row);
        }

        /// <summary>
        /// Declares the columns in display order. The layout depends on
        /// serverSession.MaxMultiplicity: 1 means label-free, and 2 or 3 mean labeled with L/H or
        /// L/M/H channels. Any other value adds none of the per-channel columns handled by the
        /// switches. The dependent-peptide, mass-difference and mass-difference-diagnostic blocks
        /// are added only when the matching mqpar flag is set. Gene-name and protein-name columns
        /// are added only when the session has those names. The fill methods later write cells by
        /// these exact names.
        /// </summary>
        public static void CreateColumns(ITable table, ICombinedDataProvider serverSession, AminoAcid[] allAas, DorleRaParams mqpar)
        {
            var hasProteinNames = serverSession.HasProteinNames;
            var hasGeneNames = serverSession.HasGeneNames;

            table.AddColumn("Raw file", 120, ColumnType.String, "Name of the raw file the spectral data was extracted from.");
            // The feature id is the multiplet or isotope-cluster index i used by the fill methods.
            // It exists only in non-public builds, and the fill methods guard their writes with
            // the same BuildType test.
            if (!BuildType.publicVersion)
            {
                table.AddColumn("Feature id", 70, ColumnType.Double, "MS1 feature id (Isotope cluster or multiplet). Can be used to match results with the MatchedFeatureTable");
            }
            table.AddColumn("Type", 120, ColumnType.String, "The type of detection for the peptide. MULTI – A labeling multiplet was detected.\nISO – An isotope pattern was detected.");
            table.AddColumn("Charge", 70, ColumnType.Integer, "The charge state of the peptide.");
            table.AddColumn("m/z", 70, ColumnType.Double, "The mass divided by the charge of the charged peptide.");
            table.AddColumn("Mass", 70, ColumnType.Double, "The mass of the neutral peptide ((m/z-proton) * charge).");
            table.AddColumn("Uncalibrated m/z", 70, ColumnType.Double, "m/z before re-calibrations have been applied.");
            table.AddColumn("Number of data points", 70, ColumnType.Integer, "The number of data points (peak centroids) collected for this peptide feature.");
            table.AddColumn("Number of scans", 70, ColumnType.Integer, "The number of MS scans that the 3d peaks of this peptide feature are overlapping with.");
            table.AddColumn("Number of isotopic peaks", 70, ColumnType.Integer, "The number of isotopic peaks contained in this peptide feature.");
            table.AddColumn("PIF", 70, ColumnType.Double, "Short for Parent Ion Fraction; indicates the fraction the target peak makes up of the total intensity in the inclusion window.");
            table.AddColumn("Mass fractional part", 70, ColumnType.Double, "The values after the radix point (ie value - floor(value)).");
            table.AddColumn("Mass deficit", 70, ColumnType.Double, "Empirically derived deviation measure to the next nearest integer scaled to center around 0. Can be used to visually detect contaminants in a plot setting Mass against this value.\n\nm*a+b – round(m*a+b)\nm: the peptide mass\na: 0.99954\nb: -0.04");
            table.AddColumn("Mass precision [ppm]", 70, ColumnType.Double, "The precision of the mass detection of the peptide in parts-per-million.");

            // One "Max intensity m/z k" column per label channel, k = 0 to MaxMultiplicity - 1.
            // For example, MaxMultiplicity 3 adds three columns. The multiplet fill writes as many
            // of these as HighestPeakMzs has entries.
            switch (serverSession.MaxMultiplicity)
            {
                case 1:
                    table.AddColumn("Max intensity m/z 0", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
                case 2:
                    table.AddColumn("Max intensity m/z 0", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Max intensity m/z 1", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
                case 3:
                    table.AddColumn("Max intensity m/z 0", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Max intensity m/z 1", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Max intensity m/z 2", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
            }
            table.AddColumn("Retention time", 70, ColumnType.Double, "The retention time of the peak detected for the peptide measured in minutes.");
            table.AddColumn("Retention length", 70, ColumnType.Double, "The total retention time width of the peak (last time point – first time point) in seconds.");
            table.AddColumn("Retention length (FWHM)", 70, ColumnType.Double, "The full width at half maximum value retention time width of the peak in seconds.");
            table.AddColumn("Min scan number", 70, ColumnType.Integer, "The first scan number at which the peak was encountered.");
            table.AddColumn("Max scan number", 70, ColumnType.Integer, "The last scan number at which the peak was encountered.");

            table.AddColumn("Identified", 50, ColumnType.String, "When marked with '+' this particular MS/MS scan was identified as a peptide; when marked with ‘-‘ no identification was made.");
            table.AddColumn("Reverse", 50, ColumnType.String, "When marked with '+' this particular MS/MS scan was assigned to a decoy sequence.");
            table.AddColumn("MS/MS IDs", 50, ColumnType.Integer, "Unique identifier linking this identification to the MS/MS scans.");
            table.AddColumn("Sequence", 200, ColumnType.StringLong, "The identified AA sequence of the peptide.");
            table.AddColumn("Length", 80, ColumnType.Integer, "The length of the sequence stored in the column “Sequence”.");
            table.AddColumn("Modifications", 120, ColumnType.StringLong, "Post-translational modifications contained within the sequence. When no modifications exist, this is set to ‘unmodified’.\n\nNote: This column only set when this MS/MS spectrum has been identified.");
            table.AddColumn("Modified sequence", 200, ColumnType.StringLong, "Sequence representation of the peptide including location(s) of modified AAs.\n\nNote: This column only set when this MS/MS spectrum has been identified.");
            table.AddColumn("Proteins", 120, ColumnType.StringLong, "Identifiers of proteins this peptide is associated with.\n\nNote: This column only set when this MS/MS spectrum has been identified.");
            table.AddColumn("Score", 80, ColumnType.Double, "The score of the identification (higher is better).");
            table.AddColumn("PEP", 80, ColumnType.Double, "The posterior error probability of the identification (smaller is better).");

            // Amino-acid count columns exist only for labeled data, one per entry of allAas and
            // named from its abbreviation plus " Count". The multiplet fill indexes AaCounts in
            // the order of param.GetAllAas(), so both lists must give the same names.
            if (serverSession.MaxMultiplicity > 1)
            {
                foreach (var aa in allAas)
                {
                    table.AddColumn(aa.Abbreviation + " Count", 70, ColumnType.Integer, "The number of instances of " + aa.Abbreviation + " contained within the sequence. The value for this can reliably be determined in the case of label partners, based on the distance between the partners. These counts are used to solidify the peptide identification process.");
                }
            }
            // Ratio columns: a doublet gets H/L, and a triplet gets M/L, H/L and H/M, each raw and
            // normalized. The fill methods use the same pair order: (1,0), then (2,0), then (2,1).
            switch (serverSession.MaxMultiplicity)
            {
                case 2:
                    table.AddColumn("Ratio H/L", 70, ColumnType.Double, "The ratio between two heavy and light multiplet members.");
                    table.AddColumn("Ratio H/L normalized", 70, ColumnType.Double, "Normalized ratio between two heavy and light multiplet members. The median of the total ratio population was shifted to 1.");
                    break;
                case 3:
                    table.AddColumn("Ratio M/L", 70, ColumnType.Double, "The ratio between two medium and light multiplet members.");
                    table.AddColumn("Ratio M/L normalized", 70, ColumnType.Double, "Normalized ratio between two medium and light multiplet members. The median of the total ratio population was shifted to 1.");
                    table.AddColumn("Ratio H/L", 70, ColumnType.Double, "The ratio between two heavy and light multiplet members.");
                    table.AddColumn("Ratio H/L normalized", 70, ColumnType.Double, "Normalized ratio between two heavy and light multiplet members. The median of the total ratio population was shifted to 1.");
                    table.AddColumn("Ratio H/M", 70, ColumnType.Double, "The ratio between two heavy and medium multiplet members.");
                    table.AddColumn("Ratio H/M normalized", 70, ColumnType.Double, "Normalized ratio between two heavy and medium multiplet members. The median of the total ratio population was shifted to 1.");
                    break;
            }
            // "Intensity" is present for every multiplicity and holds the sum over channels.
            // Per-channel columns are added only for labeled data.
            switch (serverSession.MaxMultiplicity)
            {
                case 1:
                    table.AddColumn("Intensity", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
                case 2:
                    table.AddColumn("Intensity", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Intensity L", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
                    table.AddColumn("Intensity H", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
                    break;
                case 3:
                    table.AddColumn("Intensity", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Intensity L", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
                    table.AddColumn("Intensity M", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the medium label partner.");
                    table.AddColumn("Intensity H", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
                    break;
            }

            // Label-free data gets unsuffixed "Intensities" and "Isotope pattern" columns. Labeled
            // data gets only the L/M/H variants, which is why a label-free group inside a labeled
            // run writes into the L column.
            switch (serverSession.MaxMultiplicity)
            {
                case 1:
                    table.AddColumn("Intensities", 70, ColumnType.StringLong, "Elution profile.");
                    break;
                case 2:
                    table.AddColumn("Intensities L", 70, ColumnType.StringLong, "Elution profile of the light peptide.");
                    table.AddColumn("Intensities H", 70, ColumnType.StringLong, "Elution profile of the heavy peptide.");
                    break;
                case 3:
                    table.AddColumn("Intensities L", 70, ColumnType.StringLong, "Elution profile of the light peptide.");
                    table.AddColumn("Intensities M", 70, ColumnType.StringLong, "Elution profile of the medium peptide.");
                    table.AddColumn("Intensities H", 70, ColumnType.StringLong, "Elution profile of the heavy peptide.");
                    break;
            }
            switch (serverSession.MaxMultiplicity)
            {
                case 1:
                    table.AddColumn("Isotope pattern", 70, ColumnType.StringLong, "Isotope pattern.");
                    break;
                case 2:
                    table.AddColumn("Isotope pattern L", 70, ColumnType.StringLong, "Isotope pattern of the light peptide.");
                    table.AddColumn("Isotope pattern H", 70, ColumnType.StringLong, "Isotope pattern of the heavy peptide.");
                    break;
                case 3:
                    table.AddColumn("Isotope pattern L", 70, ColumnType.StringLong, "Isotope pattern of the light peptide.");
                    table.AddColumn("Isotope pattern M", 70, ColumnType.StringLong, "Isotope pattern of the medium peptide.");
                    table.AddColumn("Isotope pattern H", 70, ColumnType.StringLong, "Isotope pattern of the heavy peptide.");
                    break;
            }
            table.AddColumn("MS/MS Count", 50, ColumnType.Integer, "The number of MS/MS spectra recorded for the peptide.");
            table.AddColumn("MSMS Scan Numbers", 70, ColumnType.StringLong, "The scan numbers where the MS/MS spectra were recorded.");
            // Label states matter only when there is more than one channel, so the column is left
            // out for label-free data.
            if (serverSession.MaxMultiplicity > 1)
            {
                table.AddColumn("MSMS label States", 70, ColumnType.StringLong, "The label partner detected for the peptide. The value 0 is always the light partner. In the case of double label labeling 1 is the heavy partner. In the case of triple label labeling 1 is the medium and 2 the heavy partner.");
            }
            table.AddColumn("MSMS Isotope Indices", 70, ColumnType.StringLong, "Indices of the isotopic peaks that the MS/MS spectra reside on. A value of 0 corresponds to the monoisotopic peak.");

            // Dependent-peptide columns. The base ratio and occupancy columns below follow the
            // same multiplicity split as the main ratio columns.
            if (mqpar.dependentPeptides)
            {
                table.AddColumn("DP Mass Difference", 70, ColumnType.Double, "Dependent peptide search: Mass Difference");
                table.AddColumn("DP Time Difference", 70, ColumnType.Double, "Dependent peptide search: Time Difference");
                table.AddColumn("DP Score", 70, ColumnType.Double, "Dependent peptide search: Score");
                table.AddColumn("DP PEP", 70, ColumnType.Double, "Dependent peptide search: PEP");
                table.AddColumn("DP Positional Probability", 70, ColumnType.Double, "Dependent peptide search: Positional Probability");
                table.AddColumn("DP Base Sequence", 70, ColumnType.StringLong, "Dependent peptide search: Base Sequence");
                table.AddColumn("DP Probabilities", 70, ColumnType.StringLong, "Dependent peptide search: Probabilities");
                table.AddColumn("DP AA", 70, ColumnType.String, "Dependent peptide search: AA");
                table.AddColumn("DP Base Raw File", 70, ColumnType.StringLong, "Dependent peptide search: Base Scan Number");
                table.AddColumn("DP Base Scan Number", 70, ColumnType.Integer, "Dependent peptide search: Base Scan Number");
                table.AddColumn("DP Mod Scan Number", 70, ColumnType.Integer, "Dependent peptide search: Mod Scan Number");
                table.AddColumn("DP Decoy", 70, ColumnType.String, "Dependent peptide search: Decoy");
                table.AddColumn("DP Proteins", 100, ColumnType.StringLong, "Dependent peptide search: Proteins");
                table.AddColumn("DP Cluster Index", 70, ColumnType.Integer, "Dependent peptide search: Cluster Index");
                table.AddColumn("DP Cluster Mass", 70, ColumnType.Double, "Dependent peptide search: Cluster Mass");
                table.AddColumn("DP Cluster Mass SD", 70, ColumnType.Double, "Dependent peptide search: Cluster Mass SD");
                table.AddColumn("DP Cluster Size Total", 70, ColumnType.Integer, "Dependent peptide search: Cluster Size Total");
                table.AddColumn("DP Cluster Size Forward", 70, ColumnType.Integer, "Dependent peptide search: Cluster Size Forward");
                table.AddColumn("DP Cluster Size Reverse", 70, ColumnType.Integer, "Dependent peptide search: Cluster Size Reverse");
                table.AddColumn("DP Modification", 70, ColumnType.StringLong, "Dependent peptide search: Modification");
                table.AddColumn("DP Peptide Length Difference", 70, ColumnType.Integer, "Dependent peptide search: Peptide Length Difference");
                // Both the dependent-peptide and mass-difference blocks make their name columns
                // depend on the session flags. The fill methods test the same flags on
                // CombinedData before writing.
                if (hasGeneNames)
                {
                    table.AddColumn("DP Gene Names", 80, ColumnType.StringLong, "Dependent peptide search: Gene Names");
                }
                if (hasProteinNames)
                {
                    table.AddColumn("DP Protein Names", 80, ColumnType.StringLong, "Dependent peptide search: Protein Names");
                }
                switch (serverSession.MaxMultiplicity)
                {
                    case 1:
                        table.AddColumn("DP Ratio mod/base", 70, ColumnType.Double, "Dependent peptide search: Ratio mod/base");
                        break;
                    case 2:
                        table.AddColumn("DP Ratio mod/base", 70, ColumnType.Double, "Dependent peptide search: Ratio mod/base");
                        table.AddColumn("DP Base Ratio H/L", 70, ColumnType.Double, "Dependent peptide search: Base Ratio H/L");
                        table.AddColumn("DP Base Ratio H/L Normalized", 70, ColumnType.Double, "Dependent peptide search: Base Ratio H/L Normalized");
                        table.AddColumn("DP Occupancy L", 70, ColumnType.Double, "Dependent peptide search: Occupancy L");
                        table.AddColumn("DP Occupancy H", 70, ColumnType.Double, "Dependent peptide search: Occupancy H");
                        break;
                    case 3:
                        table.AddColumn("DP Ratio mod/base", 70, ColumnType.Double, "Dependent peptide search: Ratio mod/base");
                        table.AddColumn("DP Base Ratio M/L", 70, ColumnType.Double, "Dependent peptide search: Base Ratio M/L");
                        table.AddColumn("DP Base Ratio M/L Normalized", 70, ColumnType.Double, "Dependent peptide search: Base Ratio M/L Normalized");
                        table.AddColumn("DP Base Ratio H/L", 70, ColumnType.Double, "Dependent peptide search: Base Ratio H/L");
                        table.AddColumn("DP Base Ratio H/L Normalized", 70, ColumnType.Double, "Dependent peptide search: Base Ratio H/L Normalized");
                        table.AddColumn("DP Base Ratio H/M", 70, ColumnType.Double, "Dependent peptide search: Base Ratio H/M");
                        table.AddColumn("DP Base Ratio H/M Normalized", 70, ColumnType.Double, "Dependent peptide search: Base Ratio H/M Normalized");
                        table.AddColumn("DP Occupancy L", 70, ColumnType.Double, "Dependent peptide search: Occupancy L");
                        table.AddColumn("DP Occupancy M", 70, ColumnType.Double, "Dependent peptide search: Occupancy M");
                        table.AddColumn("DP Occupancy H", 70, ColumnType.Double, "Dependent peptide search: Occupancy H");
                        break;
                }
            }
            // Mass-difference search columns. These are declared without description text.
            if (mqpar.massDifferenceSearch)
            {
                table.AddColumn("MD modification", 70, ColumnType.StringLong);
                table.AddColumn("MD mass error", 70, ColumnType.Double);
                table.AddColumn("MD time difference", 70, ColumnType.Double);
                table.AddColumn("MD sequence", 70, ColumnType.StringLong);
                table.AddColumn("MD base scan number", 70, ColumnType.Integer);
                table.AddColumn("MD proteins", 100, ColumnType.StringLong);
                if (hasGeneNames)
                {
                    table.AddColumn("MD gene names", 80, ColumnType.StringLong);
                }
                if (hasProteinNames)
                {
                    table.AddColumn("MD protein names", 80, ColumnType.StringLong);
                }
            }
            // Columns holding arrays of consecutive m/z differences, in daltons and ppm. The
            // multiplet fill computes them only when the flags are set.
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
        }

        /// <summary>
        /// Appends the rows for one raw file to table. The first pass adds one MULTI row per
        /// multiplet. The second pass adds one ISO row per isotope cluster that belongs to no
        /// multiplet and has at least one MS/MS scan. Each pass opens its own Run from rawFile and
        /// deep-disposes it afterwards. fileIndex identifies this file among mqpar.FilePaths, so
        /// dependent-peptide ratios are computed only when the base scan lies in this same file.
        /// </summary>
        internal static void FillTable(IDataTable table, string rawFile, bool reQuantify, CombinedData combinedData, ProteinSet proteinSet, DorleRaParams mqpar, GroupParams param, int fileIndex)
        {
            // A Run is built from the raw file path, and its positive layer provides the peak
            // list, the dependent and mass-difference identifications, and the requantification
            // result.
            Run runTmp = new Run(rawFile);
            var run = runTmp.GetPosLayer();
            var peakList = run.PeakListLayer;
            var allAas = param.GetAllAas();
            var multiDpi = run.MultiDpi;
            var massDiffIdentifications = run.MassDiffIdentifications;

            // isRecal is read from the first Run's peak list and reused for the second pass. It
            // decides whether "Mass precision [ppm]" is written at all.
            bool isRecal = peakList.IsRecalibrated;
            var reQuantResult = run.ReQuantResult;
            // Multiplet indices run from 0 to MultipletCount - 1, and the same index i is used for
            // the row and for the dependent-peptide and mass-difference lookups.
            for (int i = 0; i < peakList.MultipletCount; i++)
            {
                var row = table.NewRow();
                FillAllPeptideTableRowMulti(i, row, peakList, param, run, multiDpi, massDiffIdentifications, combinedData, isRecal, allAas, reQuantResult, reQuantify, proteinSet, mqpar, fileIndex);
                table.AddRow(row);
            }
            // The first Run is released here, before the second is opened. Any variable still
            // pointing into it is reassigned just below and must not be used in between.
            runTmp.DeepDispose();

            // A fresh Run is opened for the isotope-cluster pass. peakList, run and reQuantResult
            // are all reassigned so nothing from the disposed instance is read.
            runTmp = new Run(rawFile);
            run = runTmp.GetPosLayer();
            peakList = run.PeakListLayer;
            reQuantResult = run.ReQuantResult;

            var isoDpi = run.IsoDpi;
            for (int i = 0; i < peakList.IsotopeClusterCount; i++)
            {
                IsotopeCluster ic = peakList.GetIsotopeCluster(i);
                if (ic.MultipletIndex >= 0) continue; // has been added above
                var msmsIds = peakList.GetMsmsIdsForIsotopeCluster(i);
                // Unidentified, unlabeled clusters without MS/MS are left out. An isotope cluster
                // with no MS/MS scans produces no row.
                if (msmsIds.Count > 0)
                {
                    var row = table.NewRow();
                    FillAllPeptideTableRowIso(i, row, peakList, param, run, reQuantResult, reQuantify, isoDpi, combinedData, isRecal, proteinSet, mqpar, fileIndex);
                    table.AddRow(row);
                }
            }
            runTmp.DeepDispose();
        }

        /// <summary>
        /// Fills one ISO row from isotope cluster i. Mass, m/z and retention come from the cluster
        /// itself. Per-channel "Max intensity" values are set to NaN. Labeled intensities and
        /// ratios are written only when requantification produced an entry for this cluster.
        /// Dependent-peptide values follow the same scheme as the multiplet row, except that
        /// occupancy here respects the normalized-ratio setting. "Uncalibrated m/z" and "PIF" are
        /// never written for ISO rows.
        /// </summary>
        private static void FillAllPeptideTableRowIso(int i, DataRow2 row, PeakListLayerData peakList, GroupParams param, RunLayer run, ReQuantResult reQuantResult, bool reQuantify, DependentIdentifications dpi, CombinedData cdata, bool isRecal, ProteinSet proteinSet, DorleRaParams mqpar, int fileIndex)
        {
            // When set, occupancy is calculated from normalized ratios. Otherwise raw ratios are
            // used for all three inputs of CalcOccupancyDoublets.
            bool showNormRatio = mqpar.useNormRatiosForOccupancy;
            bool hasGeneNames = cdata.HasGeneNames;
            bool hasProteinNames = cdata.HasProteinNames;

            IsotopeCluster ic = peakList.GetIsotopeCluster(i);
            double mass;
            int npoints, nscans, niso;
            // The mass estimate takes one-element arrays: this cluster index and its isotope
            // pattern start. A zeroed single-element double array is passed as the third argument.
            // The out values supply the data-point, scan and isotope-peak counts written below.
            mass = peakList.GetIsotopeClusterMassEstimate(new[] { i }, new[] { ic.IsotopePatternStart }, new double[1], out npoints, out nscans, out niso);
            byte multiplicity = param.multiplicity;
            int charge = ic.Charge;
            // Neutral mass divided by charge plus the proton mass gives the m/z of the charged
            // ion. For example, mass 1000 at charge 2 gives 500 plus one proton mass.
            double mz = mass / charge + Molecule.massProton;

            row["Raw file"] = run.RawFileName;
            if (!BuildType.publicVersion)
            {
                row["Feature id"] = i;
            }
            row["Type"] = "ISO";
            row["Mass"] = NumUtils.RoundSignificantDigits(mass, 8);
            row["Mass deficit"] = MolUtil.GetMassDeficit(mass);
            row["Number of data points"] = npoints;
            row["Number of scans"] = nscans;
            row["Number of isotopic peaks"] = niso;
            // The fractional part is mass minus floor(mass). For example, 1234.5678 gives 0.5678,
            // rounded to 6 significant digits.
            row["Mass fractional part"] = NumUtils.RoundSignificantDigits(mass - Math.Floor(mass), 6);
            row["m/z"] = NumUtils.RoundSignificantDigits(mz, 8);

            // The mass error is converted to ppm of the mass, only for recalibrated data. For
            // example, an error of 0.001 at mass 1000 gives 0.001 / 1000 * 1e6 = 1 ppm.
            var massError = ic.GetMassError(peakList.MassErrorNormalization, mass);
            if (isRecal)
            {
                row["Mass precision [ppm]"] = NumUtils.RoundSignificantDigits(massError / mass * 1e6, 6);
            }
            // A lone isotope cluster has no per-channel highest peak, so each declared "Max
            // intensity m/z" column gets NaN instead of staying empty.
            switch (cdata.MaxMultiplicity)
            {
                case 1:
                    row["Max intensity m/z 0"] = double.NaN;
                    break;
                case 2:
                    row["Max intensity m/z 0"] = double.NaN;
                    row["Max intensity m/z 1"] = double.NaN;
                    break;
                case 3:
                    row["Max intensity m/z 0"] = double.NaN;
                    row["Max intensity m/z 1"] = double.NaN;
                    row["Max intensity m/z 2"] = double.NaN;
                    break;
            }
            row["Charge"] = charge;
            // Retention time is kept in minutes. Length is multiplied by 60 into seconds, so 0.5
            // becomes 30. FWHM is not available for a cluster and is set to NaN.
            row["Retention time"] = NumUtils.RoundSignificantDigits(ic.RetentionTime, 3);
            row["Retention length"] = NumUtils.RoundSignificantDigits(ic.RetentionTimeLength * 60.0, 3);
            row["Retention length (FWHM)"] = double.NaN;
            // Both retention-time bounds are mapped to MS1 scan indices. An index below 0 or past
            // the end of Ms1ScanNumbers leaves the corresponding scan-number cell unset.
            var ms1RawIndMin = run.RawFileLayer.GetMs1IndexFromRt(ic.RetentionTimeMin);
            var ms1RawIndMax = run.RawFileLayer.GetMs1IndexFromRt(ic.RetentionTimeMax);
            var ms1ScanNumbers = run.RawFileLayer.Ms1ScanNumbers;
            if (ms1RawIndMin >= 0 && ms1RawIndMin < ms1ScanNumbers.Length)
            {
                row["Min scan number"] = ms1ScanNumbers[ms1RawIndMin];
            }
            if (ms1RawIndMax >= 0 && ms1RawIndMax < ms1ScanNumbers.Length)
            {
                row["Max scan number"] = ms1ScanNumbers[ms1RawIndMax];
            }

            // A label-free group writes the cluster intensity. For labeled groups the intensity
            // columns stay empty unless requantification supplies values below.
            if (multiplicity == 1)
            {
                double intensity = peakList.GetIsotopeCluster(i).Intensity;
                DorleRaUtils.SetDouble(row, "Intensity", intensity, 5);
            }

            // Labeled ISO rows get ratios and intensities only from the requantification result,
            // and only if reQuantify is on and the result has an entry for cluster i.
            if (multiplicity != 1 && reQuantify)
            {
                if (multiplicity == 2)
                {
                    if (reQuantResult.ContainsIsotopeIndex(i))
                    {
                        // For a doublet, the result holds one ratio, H/L at index 0, and two
                        // intensities, L then H. "Intensity" is their sum.
                        var ratios = reQuantResult.GetRatios(i);
                        var ratio = ratios[0];
                        var normalizedRatios = reQuantResult.GetNormalizedRatios(i);
                        var normalizedRatio = normalizedRatios[0];
                        var intensities = reQuantResult.GetIntensities(i);
                        var intensityL = intensities[0];
                        var intensityH = intensities[1];
                        DorleRaUtils.SetDouble(row, "Ratio H/L", ratio, 5);
                        DorleRaUtils.SetDouble(row, "Ratio H/L normalized", normalizedRatio, 5);
                        DorleRaUtils.SetDouble(row, "Intensity L", intensityL, 5);
                        DorleRaUtils.SetDouble(row, "Intensity H", intensityH, 5);
                        DorleRaUtils.SetDouble(row, "Intensity", intensityL + intensityH, 5);
                    }
                }
                if (multiplicity == 3)
                {
                    if (reQuantResult.ContainsIsotopeIndex(i))
                    {
                        // For a triplet, the ratio arrays follow the pair order M/L, H/L, H/M, and
                        // the intensities follow L, M, H.
                        var ratios = reQuantResult.GetRatios(i);
                        var ratioML = ratios[0];
                        var ratioHL = ratios[1];
                        var ratioHM = ratios[2];
                        var normalizedRatios = reQuantResult.GetNormalizedRatios(i);
                        var normalizedRatioML = normalizedRatios[0];
                        var normalizedRatioHL = normalizedRatios[1];
                        var normalizedRatioHM = normalizedRatios[2];
                        var intensities = reQuantResult.GetIntensities(i);
                        var intensityL = intensities[0];
                        var intensityM = intensities[1];
                        var intensityH = intensities[2];
                        DorleRaUtils.SetDouble(row, "Ratio M/L", ratioML, 5);
                        DorleRaUtils.SetDouble(row, "Ratio M/L normalized", normalizedRatioML, 5);
                        DorleRaUtils.SetDouble(row, "Ratio H/L", ratioHL, 5);
                        DorleRaUtils.SetDouble(row, "Ratio H/L normalized", normalizedRatioHL, 5);
                        DorleRaUtils.SetDouble(row, "Ratio H/M", ratioHM, 5);
                        DorleRaUtils.SetDouble(row, "Ratio H/M normalized", normalizedRatioHM, 5);
                        DorleRaUtils.SetDouble(row, "Intensity L", intensityL, 5);
                        DorleRaUtils.SetDouble(row, "Intensity M", intensityM, 5);
                        DorleRaUtils.SetDouble(row, "Intensity H", intensityH, 5);
                        DorleRaUtils.SetDouble(row, "Intensity", intensityL + intensityM + intensityH, 5);
                    }
                }
            }

            // The MS/MS ids are mapped through peakList.Ms2ScanNumbers and joined with ";". Every
            // entry of "MSMS Isotope Indices" is the cluster index i itself. With no ids the count
            // is written as 0 and the scan lists stay empty.
            var msmsIds = peakList.GetMsmsIdsForIsotopeCluster(i);
            if (msmsIds != null && msmsIds.Count > 0)
            {
                var msmsScanNumbers = new int[msmsIds.Count];
                var isotopeIndices = new int[msmsIds.Count];
                for (int j = 0; j < msmsIds.Count; j++)
                {
                    var msms = peakList.Ms2ScanNumbers[msmsIds[j]];
                    msmsScanNumbers[j] = msms;
                    isotopeIndices[j] = i;
                }
                row["MS/MS Count"] = msmsIds.Count;
                row["MSMS Scan Numbers"] = StringUtils.Concat(";", msmsScanNumbers);
                row["MSMS Isotope Indices"] = StringUtils.Concat(";", isotopeIndices);
            }
            else
            {
                row["MS/MS Count"] = 0;
            }

            if (mqpar.dependentPeptides)
            {
                // The dependent-peptide row is looked up by the index i. A negative result means
                // no dependent-peptide entry, and every DP cell stays empty.
                int dpRow = dpi.GetRowBySilIsoIndex(i);
                if (dpRow >= 0)
                {
                    row["DP Mass Difference"] = NumUtils.RoundSignificantDigits(dpi.GetMassDifference(dpRow), 7);
                    row["DP Time Difference"] = NumUtils.RoundSignificantDigits(dpi.GetTimeDifference(dpRow), 4);
                    row["DP Score"] = NumUtils.RoundSignificantDigits(dpi.GetScore(dpRow), 5);
                    row["DP PEP"] = NumUtils.RoundSignificantDigits(dpi.GetPep(dpRow), 5);
                    var baseSequence = dpi.GetBaseSequence(dpRow);
                    var profile = dpi.GetProfile(dpRow);
                    row["DP Base Sequence"] = baseSequence;
                    // position selects the single localization probability from profile. positions
                    // lists all candidate residues and feeds "DP AA" through GetAaofModifications.
                    // Both must be valid indices into baseSequence and profile.
                    int position = dpi.GetPosition(dpRow);
                    int[] positions = dpi.GetPositions(dpRow);
                    row["DP AA"] = StringUtils.Concat(";", GetAaofModifications(positions, baseSequence));
                    row["DP Positional Probability"] = NumUtils.RoundSignificantDigits(profile[position], 7);
                    row["DP Probabilities"] = GetProbabilityString(baseSequence, profile);
                    // The base raw file is looked up in mqpar.FilePaths by the base file index,
                    // and only its file name without directory is shown.
                    row["DP Base Raw File"] = Path.GetFileName(mqpar.FilePaths[dpi.GetBaseFileIndex(dpRow)]);
                    row["DP Base Scan Number"] = dpi.GetBaseScanNumber(dpRow);
                    row["DP Mod Scan Number"] = dpi.GetModScanNumber(dpRow);
                    row["DP Proteins"] = StringUtils.Concat(";", dpi.GetProteinIds(dpRow, proteinSet));
                    if (hasGeneNames)
                    {
                        row["DP Gene Names"] = StringUtils.Concat(";", dpi.GetGeneNames(dpRow, proteinSet));
                    }
                    if (hasProteinNames)
                    {
                        row["DP Protein Names"] = StringUtils.Concat(";", dpi.GetProteinNames(dpRow, proteinSet));
                    }
                    if (dpi.GetDecoy(dpRow))
                    {
                        row["DP Decoy"] = "+";
                    }
                    // The cluster index is written as a zero-padded string of width 6, so 42
                    // becomes "000042" and sorts correctly as text.
                    row["DP Cluster Index"] = StringUtils.IntToStringLeadingZeroes(dpi.GetClusterIndex(dpRow), 6);
                    DorleRaUtils.SetDouble(row, "DP Cluster Mass", dpi.GetClusterMass(dpRow), 8);
                    DorleRaUtils.SetDouble(row, "DP Cluster Mass SD", dpi.GetClusterMassError(dpRow), 8);
                    // The total cluster size is the forward plus the reverse cluster size.
                    row["DP Cluster Size Total"] = dpi.GetForwardClusterSize(dpRow) + dpi.GetReverseClusterSize(dpRow);
                    row["DP Cluster Size Forward"] = dpi.GetForwardClusterSize(dpRow);
                    row["DP Cluster Size Reverse"] = dpi.GetReverseClusterSize(dpRow);
                    row["DP Modification"] = dpi.GetModName(dpRow);
                    row["DP Peptide Length Difference"] = dpi.GetPepLengthDifference(dpRow);

                    // Intensities and ratios are recomputed only when the base scan comes from
                    // this file. GetIntensities reads the current peak list, which holds only this
                    // run's scans. Otherwise the ratio and occupancy cells stay empty.
                    if (dpi.GetBaseFileIndex(dpRow) == fileIndex)
                    {
                        var baseScanNumber = dpi.GetBaseScanNumber(dpRow);

                        double[] baseRatiosDoublets, baseRatiosDoubletsN;
                        var baseIntensities = GetIntensities(baseScanNumber, peakList, param, reQuantify, reQuantResult, run, out baseRatiosDoublets, out baseRatiosDoubletsN);
                        var modScanNumber = dpi.GetModScanNumber(dpRow);
                        double[] modRatiosDoublets, modRatiosDoubletsN;
                        var modIntensities = GetIntensities(modScanNumber, peakList, param, reQuantify, reQuantResult, run, out modRatiosDoublets, out modRatiosDoubletsN);

                        switch (param.multiplicity)
                        {
                            case 1:
                                // Label-free: mod/base is a plain ratio of the two single
                                // intensities. Double division means base 0 gives infinity, or NaN
                                // when the mod intensity is 0 too.
                                row["DP Ratio mod/base"] = modIntensities[0] / baseIntensities[0];
                                break;
                            case 2:
                                double baseRatioDoublet, baseRatioDoubletN;
                                // Gets the H/L ratio, raw and normalized, for channel pair (1,0)
                                // from dpi.GetProteinRatio. It serves as the third input to the
                                // occupancy calculation, next to the mod and base feature ratios.
                                dpi.GetProteinRatio(cdata, out baseRatioDoublet, out baseRatioDoubletN, 1, 0, dpRow, proteinSet, mqpar);
                                double occHeavyDoublet, occLightDoublet;
                                // CalcOccupancyDoublets combines the mod feature ratio, the base
                                // feature ratio and the protein-level ratio into heavy and light
                                // occupancy. All three inputs are switched together between raw
                                // and normalized by showNormRatio.
                                SiteTable.CalcOccupancyDoublets(showNormRatio ? modRatiosDoubletsN[0] : modRatiosDoublets[0],
                                    showNormRatio ? baseRatiosDoubletsN[0] : baseRatiosDoublets[0],
                                    showNormRatio ? baseRatioDoubletN : baseRatioDoublet, out occHeavyDoublet, out occLightDoublet);

                                // Summing the channels before dividing gives one mod/base ratio
                                // for the whole multiplet. For example, mod 2+2 over base 4+4
                                // gives 0.5.
                                row["DP Ratio mod/base"] = (modIntensities[0] + modIntensities[1]) / (baseIntensities[0] + baseIntensities[1]);
                                row["DP Base Ratio H/L"] = baseRatiosDoublets[0];
                                row["DP Base Ratio H/L Normalized"] = baseRatiosDoubletsN[0];

                                row["DP Occupancy L"] = occLightDoublet;
                                row["DP Occupancy H"] = occHeavyDoublet;
                                break;
                            case 3:
                                var baseRatioDoublets = new double[3];
                                var baseRatioDoubletsN = new double[3];
                                // Three protein-level ratios are fetched for the pairs (1,0) =
                                // M/L, (2,0) = H/L and (2,1) = H/M. They land in index order 0, 1,
                                // 2, matching baseRatiosDoublets and modRatiosDoublets.
                                dpi.GetProteinRatio(cdata, out baseRatioDoublets[0], out baseRatioDoubletsN[0], 1, 0, dpRow, proteinSet, mqpar);
                                dpi.GetProteinRatio(cdata, out baseRatioDoublets[1], out baseRatioDoubletsN[1], 2, 0, dpRow, proteinSet, mqpar);
                                dpi.GetProteinRatio(cdata, out baseRatioDoublets[2], out baseRatioDoubletsN[2], 2, 1, dpRow, proteinSet, mqpar);

                                double occHeavy1, occLight1, occHeavy2, occLight2, occHeavy3, occLight3;
                                SiteTable.CalcOccupancyDoublets(showNormRatio ? modRatiosDoubletsN[0] : modRatiosDoublets[0],
                                    showNormRatio ? baseRatiosDoubletsN[0] : baseRatiosDoublets[0],
                                    showNormRatio ? baseRatioDoubletsN[0] : baseRatioDoublets[0], out occHeavy1, out occLight1);
                                SiteTable.CalcOccupancyDoublets(showNormRatio ? modRatiosDoubletsN[1] : modRatiosDoublets[1],
                                    showNormRatio ? baseRatiosDoubletsN[1] : baseRatiosDoublets[1],
                                    showNormRatio ? baseRatioDoubletsN[1] : baseRatioDoublets[1], out occHeavy2, out occLight2);
                                SiteTable.CalcOccupancyDoublets(showNormRatio ? modRatiosDoubletsN[2] : modRatiosDoublets[2],
                                    showNormRatio ? baseRatiosDoubletsN[2] : baseRatiosDoublets[2],
                                    showNormRatio ? baseRatioDoubletsN[2] : baseRatioDoublets[2], out occHeavy3, out occLight3);

                                row["DP Ratio mod/base"] = (modIntensities[0] + modIntensities[1] + modIntensities[2]) / (baseIntensities[0] + baseIntensities[1] + baseIntensities[2]);
                                row["DP Base Ratio M/L"] = baseRatiosDoublets[0];
                                row["DP Base Ratio M/L Normalized"] = baseRatiosDoubletsN[0];
                                row["DP Base Ratio H/L"] = baseRatiosDoublets[1];
                                row["DP Base Ratio H/L Normalized"] = baseRatiosDoubletsN[1];
                                row["DP Base Ratio H/M"] = baseRatiosDoublets[2];
                                row["DP Base Ratio H/M Normalized"] = baseRatiosDoubletsN[2];

                                // Each channel appears in two of the three pairs, so its occupancy
                                // is the average of two values. L is the lower member of M/L and
                                // H/L. M is the upper member of M/L and the lower member of H/M. H
                                // is the upper member of H/L and H/M.
                                row["DP Occupancy L"] = SiteTable.AvOcc(occLight1, occLight2);
                                row["DP Occupancy M"] = SiteTable.AvOcc(occHeavy1, occLight3);
                                row["DP Occupancy H"] = SiteTable.AvOcc(occHeavy2, occHeavy3);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills one MULTI row from multiplet i. It is called by the first pass of FillTable and
        /// shares its row layout with FillAllPeptideTableRowIso. Beyond the ISO row it writes
        /// uncalibrated m/z, PIF, the highest-peak m/z per channel, FWHM, the best identification,
        /// amino-acid counts, profiles, isotope patterns, label states, mass-difference search
        /// results and the optional m/z difference arrays. Values that vary by channel follow
        /// param.multiplicity, while the columns follow cdata.MaxMultiplicity.
        /// </summary>
        private static void FillAllPeptideTableRowMulti(int i, DataRow2 row, PeakListLayerData peakList, GroupParams param, RunLayer run, DependentIdentifications dpi, MassDiffIdentifications mdi, CombinedData cdata, bool isRecal, IList<AminoAcid> allAas, ReQuantResult reQuantResult, bool reQuantify, ProteinSet proteinSet, DorleRaParams mqpar, int fileIndex)
        {
            bool hasGeneNames = cdata.HasGeneNames;
            bool hasProteinNames = cdata.HasProteinNames;

            Multiplet mp = peakList.GetMultiplet(i);
            // The first isotope cluster of the multiplet stands in for the whole multiplet when
            // indexing the PIF array.
            var isoIndex = mp.IsotopeClusterIndices[0];
            var mass = mp.MassUnchecked;
            var uncalibratedMass = mp.UncalibratedMass;
            int charge = peakList.GetMultipletCharge(i);
            double mz = mass / charge + Molecule.massProton;
            // Uncalibrated m/z is derived from the uncalibrated mass with the same formula as the
            // calibrated one, so the two differ only by the recalibration shift.
            double uncalibratedMz = uncalibratedMass / charge + Molecule.massProton;

            row["Raw file"] = run.RawFileName;
            if (!BuildType.publicVersion)
            {
                row["Feature id"] = i;
            }
            row["Type"] = "MULTI";
            row["Mass"] = NumUtils.RoundSignificantDigits(mass, 8);
            row["Number of data points"] = mp.Npoints;
            row["Number of scans"] = mp.Nscans;
            row["Number of isotopic peaks"] = mp.Niso;
            // PIF is written only when the peak list has intensity fractions, and it is taken for
            // the multiplet's first isotope cluster.
            if (peakList.IntensityFractionsMs != null)
            {
                row["PIF"] = peakList.IntensityFractionsMs[isoIndex];
            }
            row["Mass deficit"] = MolUtil.GetMassDeficit(mass);
            row["Mass fractional part"] = NumUtils.RoundSignificantDigits(mass - Math.Floor(mass), 6);
            row["m/z"] = NumUtils.RoundSignificantDigits(mz, 8);
            row["Uncalibrated m/z"] = NumUtils.RoundSignificantDigits(uncalibratedMz, 8);

            if (isRecal)
            {
                double massError = mp.GetMassError(peakList.MassErrorNormalization);
                row["Mass precision [ppm]"] = NumUtils.RoundSignificantDigits(massError / mass * 1e6, 6);
            }

            var ms1RawIndMin = run.RawFileLayer.GetMs1IndexFromRt(mp.RetentionTimeMin);
            var ms1RawIndMax = run.RawFileLayer.GetMs1IndexFromRt(mp.RetentionTimeMax);
            var ms1ScanNumbers = run.RawFileLayer.Ms1ScanNumbers;
            var ms2ScanNumbers = run.RawFileLayer.Ms2ScanNumbers;
            if (ms1RawIndMin >= 0 && ms1RawIndMin < ms1ScanNumbers.Length)
            {
                row["Min scan number"] = ms1ScanNumbers[ms1RawIndMin];
            }
            if (ms1RawIndMax >= 0 && ms1RawIndMax < ms1ScanNumbers.Length)
            {
                row["Max scan number"] = ms1ScanNumbers[ms1RawIndMax];
            }
            // HighestPeakMzs may be shorter than the declared channel count. The length checks
            // leave the higher "Max intensity m/z k" cells unset instead of indexing past the
            // array.
            var highestPeakMzs = mp.HighestPeakMzs;
            switch (cdata.MaxMultiplicity)
            {
                case 1:
                    row["Max intensity m/z 0"] = highestPeakMzs[0];
                    break;
                case 2:
                    row["Max intensity m/z 0"] = highestPeakMzs[0];
                    if (highestPeakMzs.Length > 1)
                    {
                        row["Max intensity m/z 1"] = highestPeakMzs[1];
                    }
                    break;
                case 3:
                    row["Max intensity m/z 0"] = highestPeakMzs[0];
                    if (highestPeakMzs.Length > 1)
                    {
                        row["Max intensity m/z 1"] = highestPeakMzs[1];
                    }
                    if (highestPeakMzs.Length > 2)
                    {
                        row["Max intensity m/z 2"] = highestPeakMzs[2];
                    }
                    break;
            }
            row["Charge"] = charge;
            row["Retention time"] = NumUtils.RoundSignificantDigits(mp.RetentionTime, 3);
            row["Retention length"] = NumUtils.RoundSignificantDigits(mp.RetentionTimeLength * 60.0, 3);
            // FWHM is available for a multiplet and, like the retention length, is converted from
            // minutes to seconds by multiplying by 60.
            row["Retention length (FWHM)"] = NumUtils.RoundSignificantDigits(mp.RetentionTimeFwhm * 60.0, 3);

            var msmsIds = peakList.GetMsmsIdsForMultiplet(i);
            string sequence = "", seqMod = "", modStrings = "";
            double score = 0.0;
            double pep = Double.NaN;
            string[] proteins = new string[0];
            // IsItIdentified reports a score of -1 for every id. As a result, GetBestInd returns
            // the position of the first identified MS/MS id, or -1 when none is identified.
            int bestIndT = GetBestInd(msmsIds, run, proteinSet, ms2ScanNumbers);
            int sn = -1;
            bool isRev = false;
            if (bestIndT >= 0)
            {
                sn = ms2ScanNumbers[msmsIds[bestIndT]];
                try
                {
                    // A thrown exception is swallowed. The row is still written from the defaults
                    // declared above, or from any out values already assigned before the throw.
                    run.GetPsmInfo(sn, out sequence, out seqMod, out modStrings, out score, out pep, proteinSet, out proteins, out isRev);
                }
                catch (Exception)
                {
                }
            }

            // sequence starts as "" and not null. So with no identified scan this branch still
            // runs with sn = -1, Sequence "", Length 0, Score 0 and PEP NaN. The else branch is
            // taken only when GetPsmInfo itself yields null.
            if (sequence != null)
            {
                MsmsHit dbh = cdata.GetMsmsHit(mqpar, run.RawFileName, sn);
                // The MS/MS hit is looked up by raw file and scan number. A null hit writes -1.
                row["MS/MS IDs"] = dbh?.Id ?? (-1);

                row["Sequence"] = sequence;
                row["Length"] = sequence.Length;
                row["Score"] = score;
                row["PEP"] = pep;
                row["Modified sequence"] = seqMod;
                row["Modifications"] = modStrings;
                row["Proteins"] = StringUtils.Concat(";", proteins);
                row["Reverse"] = isRev ? "+" : "";
            }
            else
            {
                row["MS/MS IDs"] = -1;
                row["Sequence"] = " ";
                row["Length"] = 0;
                row["Score"] = Double.NaN;
                row["PEP"] = Double.NaN;
                row["Modified sequence"] = " ";
                row["Modifications"] = " ";
                row["Proteins"] = " ";
                row["Reverse"] = "";
            }

            // AaCounts is indexed in the same order as allAas. Counts are written only for labeled
            // groups, matching the columns that exist only when MaxMultiplicity is greater than 1.
            if (param.multiplicity != 1)
            {
                var aaCounts = mp.AaCounts;
                for (int j = 0; j < allAas.Count; j++)
                {
                    row[allAas[j].Abbreviation + " Count"] = aaCounts[j];
                }
            }
            // Ratio pairs are (upper channel, lower channel). A doublet uses (1,0) as H/L, and a
            // triplet uses (1,0) M/L, (2,0) H/L and (2,1) H/M. A label-free group writes no
            // ratios.
            switch (param.multiplicity)
            {
                case 2:
                    DorleRaUtils.SetDouble(row, "Ratio H/L", mp.GetRatio(1, 0), 5);
                    DorleRaUtils.SetDouble(row, "Ratio H/L normalized", mp.GetNormalizedRatio(1, 0), 5);
                    break;
                case 3:
                    DorleRaUtils.SetDouble(row, "Ratio M/L", mp.GetRatio(1, 0), 5);
                    DorleRaUtils.SetDouble(row, "Ratio M/L normalized", mp.GetNormalizedRatio(1, 0), 5);
                    DorleRaUtils.SetDouble(row, "Ratio H/L", mp.GetRatio(2, 0), 5);
                    DorleRaUtils.SetDouble(row, "Ratio H/L normalized", mp.GetNormalizedRatio(2, 0), 5);
                    DorleRaUtils.SetDouble(row, "Ratio H/M", mp.GetRatio(2, 1), 5);
                    DorleRaUtils.SetDouble(row, "Ratio H/M normalized", mp.GetNormalizedRatio(2, 1), 5);
                    break;
            }
            switch (param.multiplicity)
            {
                case 1:
                    double intensity = peakList.GetIsotopeCluster(mp.IsotopeClusterIndices[0]).Intensity;
                    DorleRaUtils.SetDouble(row, "Intensity", intensity, 5);
                    break;
                case 2:
                    // An empty label channel (cluster index -1) has no intensity.
                    double intensityL = peakList.GetIsotopeCluster(mp.IsotopeClusterIndices[0])?.Intensity ?? 0;
                    double intensityH = peakList.GetIsotopeCluster(mp.IsotopeClusterIndices[1])?.Intensity ?? 0;
                    DorleRaUtils.SetDouble(row, "Intensity L", intensityL, 5);
                    DorleRaUtils.SetDouble(row, "Intensity H", intensityH, 5);
                    DorleRaUtils.SetDouble(row, "Intensity", intensityL + intensityH, 5);
                    break;
                case 3:
                    double intensityL1 = peakList.GetIsotopeCluster(mp.IsotopeClusterIndices[0])?.Intensity ?? 0;
                    double intensityM1 = peakList.GetIsotopeCluster(mp.IsotopeClusterIndices[1])?.Intensity ?? 0;
                    double intensityH1 = peakList.GetIsotopeCluster(mp.IsotopeClusterIndices[2])?.Intensity ?? 0;
                    DorleRaUtils.SetDouble(row, "Intensity L", intensityL1, 5);
                    DorleRaUtils.SetDouble(row, "Intensity M", intensityM1, 5);
                    DorleRaUtils.SetDouble(row, "Intensity H", intensityH1, 5);
                    DorleRaUtils.SetDouble(row, "Intensity", intensityL1 + intensityM1 + intensityH1, 5);
                    break;
            }
            // Each channel profile is joined with ";". A label-free group in a labeled run has no
            // "Intensities" column, so its single profile goes to "Intensities L".
            double[][] profiles = mp.Profiles;
            switch (param.multiplicity)
            {
                case 1:
                    if (cdata.MaxMultiplicity == 1)
                    {
                        row["Intensities"] = StringUtils.Concat(";", profiles[0]);
                    }
                    else
                    {
                        row["Intensities L"] = StringUtils.Concat(";", profiles[0]);
                    }
                    break;
                case 2:
                    row["Intensities L"] = StringUtils.Concat(";", profiles[0]);
                    row["Intensities H"] = StringUtils.Concat(";", profiles[1]);
                    break;
                case 3:
                    row["Intensities L"] = StringUtils.Concat(";", profiles[0]);
                    row["Intensities M"] = StringUtils.Concat(";", profiles[1]);
                    row["Intensities H"] = StringUtils.Concat(";", profiles[2]);
                    break;
            }

            // Isotope patterns follow the same channel and column rule as the profiles above.
            var isotopePatterns = mp.IsotopePatterns;
            switch (param.multiplicity)
            {
                case 1:
                    if (cdata.MaxMultiplicity == 1)
                    {
                        row["Isotope pattern"] = StringUtils.Concat(";", isotopePatterns[0]);
                    }
                    else
                    {
                        row["Isotope pattern L"] = StringUtils.Concat(";", isotopePatterns[0]);
                    }
                    break;
                case 2:
                    row["Isotope pattern L"] = StringUtils.Concat(";", isotopePatterns[0]);
                    row["Isotope pattern H"] = StringUtils.Concat(";", isotopePatterns[1]);
                    break;
                case 3:
                    row["Isotope pattern L"] = StringUtils.Concat(";", isotopePatterns[0]);
                    row["Isotope pattern M"] = StringUtils.Concat(";", isotopePatterns[1]);
                    row["Isotope pattern H"] = StringUtils.Concat(";", isotopePatterns[2]);
                    break;
            }

            // For each MS/MS id, the scan number comes from peakList.Ms2ScanNumbers. The label
            // state and isotope index come from the multiplet info of that scan. Label states are
            // written only for labeled groups, matching the column's existence.
            if (msmsIds != null && msmsIds.Length > 0)
            {
                var msmsScanNumbers = new int[msmsIds.Length];
                var labelStates = new int[msmsIds.Length];
                var isotopeIndices = new int[msmsIds.Length];
                for (int j = 0; j < msmsIds.Length; j++)
                {
                    var msms = peakList.Ms2ScanNumbers[msmsIds[j]];
                    msmsScanNumbers[j] = msms;
                    // The info array is used here by position: element 1 is the label state and
                    // element 2 is the isotope index.
                    var msmsInfo = peakList.GetMultipletInfoForMsmsScanNumber(msms);
                    labelStates[j] = msmsInfo[1];
                    isotopeIndices[j] = msmsInfo[2];
                }
                row["MS/MS Count"] = msmsIds.Length;
                row["MSMS Scan Numbers"] = StringUtils.Concat(";", msmsScanNumbers);
                if (param.multiplicity != 1)
                {
                    row["MSMS label States"] = StringUtils.Concat(";", labelStates);
                }
                row["MSMS Isotope Indices"] = StringUtils.Concat(";", isotopeIndices);
            }
            else
            {
                row["MS/MS Count"] = 0;
            }

            // Same dependent-peptide lookup and cell layout as the ISO row, keyed by the multiplet
            // index i.
            if (mqpar.dependentPeptides)
            {
                int dpRow = dpi.GetRowBySilIsoIndex(i);
                if (dpRow >= 0)
                {
                    row["DP Mass Difference"] = NumUtils.RoundSignificantDigits(dpi.GetMassDifference(dpRow), 7);
                    row["DP Time Difference"] = NumUtils.RoundSignificantDigits(dpi.GetTimeDifference(dpRow), 4);
                    row["DP Score"] = NumUtils.RoundSignificantDigits(dpi.GetScore(dpRow), 5);
                    row["DP PEP"] = NumUtils.RoundSignificantDigits(dpi.GetPep(dpRow), 5);
                    var baseSequence = dpi.GetBaseSequence(dpRow);
                    var profile = dpi.GetProfile(dpRow);
                    row["DP Base Sequence"] = baseSequence;
                    int position = dpi.GetPosition(dpRow);
                    int[] positions = dpi.GetPositions(dpRow);
                    row["DP AA"] = StringUtils.Concat(";", GetAaofModifications(positions, baseSequence));
                    row["DP Positional Probability"] = NumUtils.RoundSignificantDigits(profile[position], 7);
                    row["DP Probabilities"] = GetProbabilityString(baseSequence, profile);
                    row["DP Base Raw File"] = Path.GetFileName(mqpar.FilePaths[dpi.GetBaseFileIndex(dpRow)]);
                    row["DP Base Scan Number"] = dpi.GetBaseScanNumber(dpRow);
                    row["DP Mod Scan Number"] = dpi.GetModScanNumber(dpRow);
                    row["DP Proteins"] = StringUtils.Concat(";", dpi.GetProteinIds(dpRow, proteinSet));
                    if (hasGeneNames)
                    {
                        row["DP Gene Names"] = StringUtils.Concat(";", dpi.GetGeneNames(dpRow, proteinSet));
                    }
                    if (hasProteinNames)
                    {
                        row["DP Protein Names"] = StringUtils.Concat(";", dpi.GetProteinNames(dpRow, proteinSet));
                    }
                    if (dpi.GetDecoy(dpRow))
                    {
                        row["DP Decoy"] = "+";
                    }
                    row["DP Cluster Index"] = StringUtils.IntToStringLeadingZeroes(dpi.GetClusterIndex(dpRow), 6);
                    DorleRaUtils.SetDouble(row, "DP Cluster Mass", dpi.GetClusterMass(dpRow), 8);
                    DorleRaUtils.SetDouble(row, "DP Cluster Mass SD", dpi.GetClusterMassError(dpRow), 8);
                    row["DP Cluster Size Total"] = dpi.GetForwardClusterSize(dpRow) + dpi.GetReverseClusterSize(dpRow);
                    row["DP Cluster Size Forward"] = dpi.GetForwardClusterSize(dpRow);
                    row["DP Cluster Size Reverse"] = dpi.GetReverseClusterSize(dpRow);
                    row["DP Modification"] = dpi.GetModName(dpRow);
                    row["DP Peptide Length Difference"] = dpi.GetPepLengthDifference(dpRow);

                    if (dpi.GetBaseFileIndex(dpRow) == fileIndex)
                    {
                        var baseScanNumber = dpi.GetBaseScanNumber(dpRow);
                        double[] baseRatiosDoublets, baseRatiosDoubletsN;
                        var baseIntensities = GetIntensities(baseScanNumber, peakList, param, reQuantify, reQuantResult, run, out baseRatiosDoublets, out baseRatiosDoubletsN);
                        var modScanNumber = dpi.GetModScanNumber(dpRow);
                        double[] modRatiosDoublets, modRatiosDoubletsN;
                        var modIntensities = GetIntensities(modScanNumber, peakList, param, reQuantify, reQuantResult, run, out modRatiosDoublets, out modRatiosDoubletsN);

                        switch (param.multiplicity)
                        {
                            case 1:
                                row["DP Ratio mod/base"] = modIntensities[0] / baseIntensities[0];
                                break;
                            case 2:
                                double baseRatioDoublet, baseRatioDoubletN;
                                dpi.GetProteinRatio(cdata, out baseRatioDoublet, out baseRatioDoubletN, 1, 0, dpRow, proteinSet, mqpar);
                                double occHeavyDoublet, occLightDoublet;
                                // In this path the occupancy inputs are always the normalized
                                // ratios, whatever useNormRatiosForOccupancy is set to.
                                SiteTable.CalcOccupancyDoublets(modRatiosDoubletsN[0], baseRatiosDoubletsN[0], baseRatioDoubletN, out occHeavyDoublet, out occLightDoublet);

                                row["DP Ratio mod/base"] = (modIntensities[0] + modIntensities[1]) / (baseIntensities[0] + baseIntensities[1]);
                                row["DP Base Ratio H/L"] = baseRatiosDoublets[0];
                                row["DP Base Ratio H/L Normalized"] = baseRatiosDoubletsN[0];
                                row["DP Occupancy L"] = occLightDoublet;
                                row["DP Occupancy H"] = occHeavyDoublet;
                                break;
                            case 3:
                                var baseRatioDoublets = new double[3];
                                var baseRatioDoubletsN = new double[3];
                                dpi.GetProteinRatio(cdata, out baseRatioDoublets[0], out baseRatioDoubletsN[0], 1, 0, dpRow, proteinSet, mqpar);
                                dpi.GetProteinRatio(cdata, out baseRatioDoublets[1], out baseRatioDoubletsN[1], 2, 0, dpRow, proteinSet, mqpar);
                                dpi.GetProteinRatio(cdata, out baseRatioDoublets[2], out baseRatioDoubletsN[2], 2, 1, dpRow, proteinSet, mqpar);

                                double occHeavy1, occLight1, occHeavy2, occLight2, occHeavy3, occLight3;
                                // The three occupancy pairs follow the index order M/L, H/L, H/M,
                                // using normalized mod, base and protein-level ratios.
                                SiteTable.CalcOccupancyDoublets(modRatiosDoubletsN[0], baseRatiosDoubletsN[0], baseRatioDoubletsN[0], out occHeavy1, out occLight1);
                                SiteTable.CalcOccupancyDoublets(modRatiosDoubletsN[1], baseRatiosDoubletsN[1], baseRatioDoubletsN[1], out occHeavy2, out occLight2);
                                SiteTable.CalcOccupancyDoublets(modRatiosDoubletsN[2], baseRatiosDoubletsN[2], baseRatioDoubletsN[2], out occHeavy3, out occLight3);

                                row["DP Ratio mod/base"] = (modIntensities[0] + modIntensities[1] + modIntensities[2]) / (baseIntensities[0] + baseIntensities[1] + baseIntensities[2]);
                                row["DP Base Ratio M/L"] = baseRatiosDoublets[0];
                                row["DP Base Ratio M/L Normalized"] = baseRatiosDoubletsN[0];
                                row["DP Base Ratio H/L"] = baseRatiosDoublets[1];
                                row["DP Base Ratio H/L Normalized"] = baseRatiosDoubletsN[1];
                                row["DP Base Ratio H/M"] = baseRatiosDoublets[2];
                                row["DP Base Ratio H/M Normalized"] = baseRatiosDoubletsN[2];
                                // The channel averages combine the same pair members as in the ISO
                                // row: L from pairs 1 and 2, M from pairs 1 and 3, H from pairs 2
                                // and 3.
                                row["DP Occupancy L"] = SiteTable.AvOcc(occLight1, occLight2);
                                row["DP Occupancy M"] = SiteTable.AvOcc(occHeavy1, occLight3);
                                row["DP Occupancy H"] = SiteTable.AvOcc(occHeavy2, occHeavy3);
                                break;
                        }
                    }
                }
            }

            // The mass-difference result is looked up by the multiplet index. A negative row
            // leaves all MD cells empty. The fields are parallel arrays indexed by mdRow.
            if (mqpar.massDifferenceSearch)
            {
                int mdRow = mdi.GetRowByIndex(i);
                if (mdRow >= 0)
                {
                    // mdi.mods holds indices into the global modification list, and only the
                    // modification's name is shown.
                    row["MD modification"] = BaseLibS.Mol.Tables.ModificationList[mdi.mods[mdRow]].Name;
                    row["MD mass error"] = mdi.deltaMass[mdRow];
                    row["MD time difference"] = mdi.deltaTs[mdRow];
                    row["MD sequence"] = mdi.peptide[mdRow].Peptide1.Sequence;
                    row["MD base scan number"] = mdi.baseScanNumber[mdRow];
                    row["MD proteins"] = StringUtils.Concat(";", mdi.GetProteinIds(cdata, mdRow, proteinSet));
                    if (hasGeneNames)
                    {
                        row["MD gene names"] = StringUtils.Concat(";", mdi.GetGeneNames(cdata, mdRow, proteinSet));
                    }
                    if (hasProteinNames)
                    {
                        row["MD protein names"] = StringUtils.Concat(";", mdi.GetProteinNames(cdata, mdRow, proteinSet));
                    }
                }
            }

            // The Da and ppm arrays are computed together and joined with ";" as strings, even
            // though the columns are declared as double arrays.
            if (mqpar.showCentroidMassDifferences)
            {
                var massDiffs = GetCentroidMassDifferences(mp, peakList, out var massDiffscPpm);
                row["Centroid mass differences [Da]"] = StringUtils.Concat(";", massDiffs);
                row["Centroid mass differences [ppm]"] = StringUtils.Concat(";", massDiffscPpm);
            }
            // Isotope differences compare monoisotope-corrected m/z values, unlike the raw
            // centroid differences above.
            if (mqpar.showIsotopeMassDifferences)
            {
                var massDiffs = GetIsotopeMassDifferences(mp, peakList, out var massDiffscPpm);
                row["Isotope mass differences [Da]"] = StringUtils.Concat(";", massDiffs);
                row["Isotope mass differences [ppm]"] = StringUtils.Concat(";", massDiffscPpm);
            }
        }

        /// <summary>
        /// Returns the position in msmsIds, not the id itself, of the identified entry with the
        /// highest score, or -1. An empty list returns -1 at once. Ids that fail IsItIdentified are
        /// skipped. Ties keep the earlier position because the comparison is strictly greater.
        /// </summary>
        private static int GetBestInd(IList<int> msmsIds, RunLayer run, ProteinSet proteinSet, int[] ms2Sn)
        {
            if (msmsIds.Count == 0) return -1;
            int best = -1;
            double bestScore = double.NegativeInfinity;
            for (int i = 0; i < msmsIds.Count; i++)
            {
                double score;
                // Only identified scans compete. The first one replaces the initial
                // negative-infinity best score.
                if (!IsItIdentified(msmsIds[i], run, proteinSet, ms2Sn, out score)) continue;
                if (score > bestScore)
                {
                    best = i;
                    bestScore = score;
                }
            }
            return best;
        }

        /// <summary>
        /// Maps the MS/MS id to its scan number through ms2Sn and asks the run whether that scan is
        /// identified. Any exception counts as not identified. score is always set to -1.
        /// </summary>
        private static bool IsItIdentified(int msmsId, RunLayer run, ProteinSet proteinSet, int[] ms2Sn, out double score)
        {
            var msn = ms2Sn[msmsId];
            score = -1;
            var pass = false;
            try
            {
                pass = run.IsIdentified(msn, proteinSet);
            }
            catch (Exception)
            {
            }
            return pass;
        }

        /// <summary>
        /// For each isotope cluster of the multiplet, in order, lists the differences between
        /// consecutive monoisotope-corrected m/z values, in Da and in ppm. Clusters contribute one
        /// fewer value than their usable peaks, and results from all clusters are concatenated into
        /// flat arrays.
        /// </summary>
        private static double[] GetIsotopeMassDifferences(Multiplet multiplet, PeakListLayerData peakList, out double[] diffsPpm)
        {
            var diffsDa = new List<double>();
            var diffsPpmL = new List<double>();
            for (int j = 0; j < multiplet.IsotopeClusterIndices.Length; j++)
            {
                var mzs = GetMonoMzs(peakList, multiplet.IsotopeClusterIndices[j], multiplet.IsotopePatternStarts[j]);
                for (int i = 1; i < mzs.Length; i++)
                {
                    diffsDa.Add(mzs[i] - mzs[i - 1]);
                    // The ppm value divides the difference by the mean of the two m/z values. For
                    // example, 500.0 and 500.5 give 2e6 * 0.5 / 1000.5, about 999.5 ppm.
                    diffsPpmL.Add(2e6 * (mzs[i] - mzs[i - 1]) / (mzs[i] + mzs[i - 1]));
                }
            }
            diffsPpm = diffsPpmL.ToArray();
            return diffsDa.ToArray();
        }

        /// <summary>
        /// Converts each peak of one isotope cluster to neutral mass and subtracts the average
        /// offset for its isotope number, then converts back to m/z. Every usable peak therefore
        /// estimates the monoisotopic m/z.
        /// </summary>
        private static double[] GetMonoMzs(PeakListLayerData pl, int isotopeClusterIndex, int isotopePatternStart)
        {
            var ic = pl.GetIsotopeCluster(isotopeClusterIndex);
            var mzs = new List<double>();
            int c = ic.Charge;
            for (int i = 0; i < ic.Count; i++)
            {
                // The isotope number is the peak position plus the pattern start. With a start of
                // -1, member 0 is skipped and member 1 is treated as the monoisotopic peak.
                if (i + isotopePatternStart < 0) continue;
                int p = ic.Members[i];
                var peak = pl.GetPeak(p);
                var mz = peak.MzCentroidAvg;
                var mass = (mz - Molecule.massProton) * c;
                // The offset depends on both the mass and the isotope number. Isotope 0 is the
                // monoisotopic peak itself.
                var diff = MolUtil.GetAverageDifferenceToMonoisotope(mass, i + isotopePatternStart);
                mzs.Add((mass - diff) / c + Molecule.massProton);
            }
            return mzs.ToArray();
        }

        /// <summary>
        /// For every peak of every isotope cluster in the multiplet, lists differences between
        /// consecutive entries of the peak's MzCentroid array, in Da and in ppm of their mean. A
        /// peak with fewer than two entries contributes nothing.
        /// </summary>
        private static double[] GetCentroidMassDifferences(Multiplet multiplet, PeakListLayerData peakList, out double[] diffsPpm)
        {
            var diffsDa = new List<double>();
            var diffsPpmL = new List<double>();
            foreach (var index in multiplet.IsotopeClusterIndices)
            {
                foreach (var peakIndex in peakList.GetIsotopeCluster(index).Members)
                {
                    var peak = peakList.GetPeak(peakIndex);
                    var ms = peak.MzCentroid;
                    for (int i = 1; i < ms.Length; i++)
                    {
                        diffsDa.Add(ms[i] - ms[i - 1]);
                        diffsPpmL.Add(2e6 * (ms[i] - ms[i - 1]) / (ms[i] + ms[i - 1]));
                    }
                }
            }
            diffsPpm = diffsPpmL.ToArray();
            return diffsDa.ToArray();
        }

        /// <summary>
        /// Turns modification positions into the distinct residues they fall on. Position 0 also
        /// adds "nterm", and the last position also adds "cterm". For example, "PEPTIDE" with
        /// positions 0, 6 and 6 gives "nterm", "P", "cterm" and "E", each once. Every position must
        /// be inside baseSequence.
        /// </summary>
        public static string[] GetAaofModifications(int[] positions, string baseSequence)
        {
            var aaSet = new HashSet<string>();
            foreach (var position in positions)
            {
                if (position == 0)
                {
                    aaSet.Add("nterm");
                }
                if (position == baseSequence.Length - 1)
                {
                    aaSet.Add("cterm");
                }
                // The residue character is turned into a one-character string so it shares the set
                // with the terminus labels.
                aaSet.Add(baseSequence[position] + "");
            }
            return aaSet.ToArray();
        }

        /// <summary>
        /// Writes the sequence with each residue's probability in brackets after it, rounded to
        /// three decimals. For example, "PEK" with 0.005, 0.9876 and 0.0124 gives
        /// "PE(0.988)K(0.012)". profile must have at least one entry per residue. The number is
        /// appended with the current culture's decimal separator.
        /// </summary>
        public static string GetProbabilityString(string sequence, double[] profile)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < sequence.Length; i++)
            {
                var aa = sequence[i];
                var prob = profile[i];
                sb.Append(aa);

                // Probabilities below 0.01 are left out, so unlikely residues show as bare
                // letters.
                if (prob >= 0.01)
                {
                    sb.Append("(");
                    sb.Append(Math.Round(prob * 1000.0) / 1000.0);
                    sb.Append(")");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns per-channel intensities and ratios for the feature behind an MS/MS scan, trying
        /// three sources in order. A scan on a multiplet returns that multiplet's own arrays. A
        /// scan on a lone isotope cluster uses the cluster or the requantification result. Anything
        /// else gets zero intensities and NaN ratios, one per channel. The returned arrays are
        /// indexed by channel, and the ratios follow the pair order used by the fill methods.
        /// </summary>
        public static double[] GetIntensities(int baseScanNumber, PeakListLayerData peakList, GroupParams param, bool reQuantify, ReQuantResult reQuantResult, GenericRunLayer run, out double[] ratios, out double[] normalizedRatios)
        {
            char[] aaSymbols = AminoAcids.GetSingleLetters(param.GetAllAas());

            // Element 0 of the info array is the multiplet index. null means the scan belongs to
            // no multiplet.
            var msmsInfo = peakList.GetMultipletInfoForMsmsScanNumber(baseScanNumber);
            if (msmsInfo != null)
            {
                Multiplet mt = peakList.GetMultiplet(msmsInfo[0]);
                ratios = mt.Ratios;
                normalizedRatios = mt.NormalizedRatios;

                return mt.Intensities;
            }

            // -1 means the scan is on no isotope cluster either, so control falls through to the
            // final default.
            var baseIsotopeIndex = peakList.GetIsotopeIndexForMsmsScanNumber(baseScanNumber);
            if (baseIsotopeIndex != -1)
            {
                // A label-free cluster yields a single intensity and empty ratio arrays. Callers
                // read only intensity index 0 in that case.
                if (param.multiplicity == 1)
                {
                    var intensity = peakList.GetIsotopeCluster(baseIsotopeIndex).Intensity;
                    ratios = new double[0];
                    normalizedRatios = new double[0];
                    return new[] { intensity };
                }
                if (param.multiplicity == 2)
                {
                    // Requantified values take precedence for labeled clusters, but only when
                    // requantification was requested and covers this cluster.
                    if (reQuantify && reQuantResult.ContainsIsotopeIndex(baseIsotopeIndex))
                    {
                        var intensitiesx = reQuantResult.GetIntensities(baseIsotopeIndex);
                        ratios = reQuantResult.GetRatios(baseIsotopeIndex);
                        normalizedRatios = reQuantResult.GetNormalizedRatios(baseIsotopeIndex);
                        return intensitiesx;
                    }
                    // Without requantification, the label channel of the scan is worked out from
                    // the amino-acid symbols and labels. The whole cluster intensity goes into
                    // that channel and the others stay 0. A negative channel leaves every channel
                    // 0. Ratios are NaN either way.
                    var labelIndex = run.GetLabelIndex(baseScanNumber, 0, aaSymbols, param.multiplicity, param.GetLabels());
                    double[] intensities = new double[2];
                    if (labelIndex >= 0)
                    {
                        intensities[labelIndex] = peakList.GetIsotopeCluster(baseIsotopeIndex).Intensity;
                    }
                    ratios = new double[] { double.NaN };
                    normalizedRatios = new double[] { double.NaN };
                    return intensities;
                }
                if (param.multiplicity == 3)
                {
                    if (reQuantify && reQuantResult.ContainsIsotopeIndex(baseIsotopeIndex))
                    {
                        var intensitiesx = reQuantResult.GetIntensities(baseIsotopeIndex);
                        ratios = reQuantResult.GetRatios(baseIsotopeIndex);
                        normalizedRatios = reQuantResult.GetNormalizedRatios(baseIsotopeIndex);
                        return intensitiesx;
                    }
                    var labelIndex = run.GetLabelIndex(baseScanNumber, 0, aaSymbols, param.multiplicity, param.GetLabels());
                    double[] intensities = new double[3];
                    if (labelIndex >= 0)
                    {
                        intensities[labelIndex] = peakList.GetIsotopeCluster(baseIsotopeIndex).Intensity;
                    }
                    ratios = new double[] { double.NaN, double.NaN, double.NaN };
                    normalizedRatios = new double[] { double.NaN, double.NaN, double.NaN };
                    return intensities;
                }
            }
            // Fallback when the scan has no feature: param.multiplicity zero intensities and NaN
            // ratios. So ratio sums give 0 and divisions by the base give NaN or infinity
            // downstream.
            ratios = new double[param.multiplicity];
            normalizedRatios = new double[param.multiplicity];
            for (int i = 0; i < param.multiplicity; i++)
            {
                ratios[i] = double.NaN; normalizedRatios[i] = double.NaN;
            }
            return new double[param.multiplicity];
        }
    }
}
