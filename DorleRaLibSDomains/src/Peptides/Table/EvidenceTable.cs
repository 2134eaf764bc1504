/*
 * Builds the evidence output table, with one row per identified evidence, joining the peptide
 * sequence, modifications, protein links, precursor mass errors, retention and ion mobility
 * values, label ratios, intensities and cross-file identifiers. CreateColumns fixes the schema
 * from the combined data and the run parameters. Fill then walks the evidences by index and writes
 * each cell by column name, so it must run after CreateColumns on a table built from the same data
 * and parameters. Private helpers add and fill the reporter and neuCode blocks in matching order.
 * The EvidenceTable instance is a virtual view that fetches each row from a session object.
 */
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Param;
using BaseLibS.Table;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Data;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using BaseLibS.Data;
using MsLib.Data.Evidence;
using MsLib.Data.Evidence.Dia;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Util;

namespace DorleRaLibS.Domains.Peptides.Table
{
    /// <summary>
    /// Holds no row data of its own. Each row request is forwarded to the session given at
    /// construction, and the base class gets the row count once.
    /// </summary>
    public class EvidenceTable : VirtualDataTable
    {
        /// <summary>
        /// The one source for both the row count and the row contents. It is readonly, so the table
        /// stays bound to the session it was built with.
        /// </summary>
        private readonly IEvidenceTableData serverSession;

        /// <summary>
        /// The row count is read once here, so the table's size is fixed when it is constructed.
        /// </summary>
        public EvidenceTable(IEvidenceTableData serverSession)
            : base("Evidence", "", serverSession.GetEvidenceTableCount())
        {
            this.serverSession = serverSession;
        }

        /// <summary>
        /// The row index goes to the session unchanged, with no range check here. The order of
        /// values in the returned array is whatever the session produces for that row.
        /// </summary>
        public override object[] GetRowData(long row)
        {
            return this.serverSession.GetEvidenceTableRow(row);
        }

        /// <summary>
        /// Defines every column up front, in output order. Fill writes cells by name, so every key
        /// it uses must be created here under the same conditions.
        /// </summary>
        public static void CreateColumns(ITable table, ICombinedDataProvider serverSession, DorleRaParams mqpar)
        {
            // Each flag is read once into a local, so the whole schema is built from one
            // consistent snapshot of the combined data and parameters.
            bool hasProteinNames = serverSession.HasProteinNames;
            bool hasGeneNames = serverSession.HasGeneNames;
            bool hasTims = mqpar.HasTims;
            // These names come straight from the data provider and drive only the site ID columns
            // near the end. They are a separate source from the internal modifications derived
            // from the variable modifications two lines below.
            string[] internalModifications = serverSession.GetInternalModifications();
            char[] aas = serverSession.AllAas;
            // Variable modification names are turned into modification indices. Those indices name
            // the per-modification count columns and, through the subset on the next line, the
            // probability and score-diff columns.
            ushort[] varMods = serverSession.AllVarMods.FromStringsToInds();
            // A subset of the variable modification indices. Only these get localization
            // probability and score difference columns.
            ushort[] internalMods = varMods.GetInternalModifications();
            table.Description =
                "The evidence file combines all the information about the identified peptides and normally is the only file required for processing the results. Additional information about the peptides, modifications, proteins, etc. can be found in the other files by unique identifier linkage.";
            // Sequence and Length lead the table. Fill writes the raw peptide sequence and its
            // character count into them.
            table.AddColumn("Sequence", 200, ColumnType.String,
                "The identified AA sequence of the peptide.");
            table.AddColumn("Length", 45, ColumnType.Integer,
                "The length of the sequence stored in the column 'Sequence'.");
            // One count column per amino acid in the combined alphabet. Fill iterates the same
            // array, so the names line up.
            foreach (char aa in aas)
            {
                // The column name is the amino acid character followed by " Count". For example,
                // 'K' gives "K Count", which Fill writes with the count of that letter in the
                // sequence.
                table.AddColumn(aa + " Count", 45, ColumnType.Integer,
                    "The number of instances of " + aa +
                    " contained within the sequence. The value for this can reliably be determined in the case of labeling partners based on the distance between the partners. These counts are used to solidify the peptide identification process.");
            }
            // Fill writes the text form of the modification counts of the modification-specific
            // peptide here.
            table.AddColumn("Modifications", 120, ColumnType.String,
                "Post-translational modifications contained within the identified peptide sequence.");
            // Fill writes this from the best MS/MS hit's modifications, or from a match evidence's
            // stored variable modifications when there is no best hit.
            table.AddColumn("Modified sequence", 200, ColumnType.String,
                "Sequence representation including the post-translational modifications (abbreviation of the modification in brackets before the modified AA). The sequence is always surrounded by underscore characters ('_').");
            // Probability and score-difference columns are made only for internal modifications
            // among the variable ones. Fill writes them under the same names.
            foreach (string modName in internalMods.Select(t => Tables.ModificationList[t].Name))
            {
                // The name is the modification name plus " Probabilities". For example, a
                // modification named X gives "X Probabilities".
                table.AddColumn(modName + " Probabilities", 200, ColumnType.String,
                    "Sequence representation of the peptide including PTM positioning probabilities ([0..1], where 1 is best match) for '" +
                    modName + "'.");
            }
            foreach (string modName in internalMods.Select(t => Tables.ModificationList[t].Name))
            {
                // This is a second loop over the same modifications, so every probability column
                // comes before every score-diff column rather than the two alternating.
                table.AddColumn(modName + " Score Diffs", 200, ColumnType.String,
                    "Sequence representation for each of the possible PTM positions in each possible configuration, the difference is calculated between the identification score with the PTM added to that position and the best scoring identification where no PTM is added to that position. When this value is negative, it is unlikely that the particular modification is located at this position.");
            }
            // The column is named by the bare modification name. Fill writes into it the number of
            // times that modification occurs on the modification-specific peptide.
            foreach (string modName in varMods.Select(t => Tables.ModificationList[t].Name))
            {
                table.AddColumn(modName, 45, ColumnType.Integer,
                    "The number of occurrences of the modification '" + modName + "'.");
            }
            // The column names built here must match, character for character, the keys written in
            // Fill. Both sides join the enzyme specificity with ";".
            if (serverSession.AllEnzymes.Length > 1)
            {
                // With more than one enzyme setup, each gets its own missed-cleavage column. The
                // single-enzyme case below uses a plain name instead.
                foreach (EquatableArray<string> cleavageSpecificity in serverSession.AllEnzymes)
                {
                    // Joins the specificity entries with ";". For example, entries A and B give
                    // the column "Missed cleavages (A;B)".
                    string enzymeName = StringUtils.Concat(";", cleavageSpecificity.Array);
                    table.AddColumn("Missed cleavages (" + enzymeName + ")", 45,
                        ColumnType.Integer,
                        "Number of missed enzymatic cleavages.");
                }
            }
            else
            {
                // This branch also runs when the enzyme list is empty. The column then exists, but
                // Fill never writes to it, so every cell stays empty.
                table.AddColumn("Missed cleavages", 45,
                    ColumnType.Integer,
                    "Number of missed enzymatic cleavages.");
            }
            // The three protein columns are filled in Fill from the peptide through the
            // PeptideTable helpers, as identifiers joined with ";" or a single razor protein ID.
            table.AddColumn("Proteins", 100, ColumnType.String,
                "The identifiers of the proteins this particular peptide is associated with.");
            table.AddColumn("Leading proteins", 100, ColumnType.String,
                "The identifiers of the proteins in the proteinGroups file, with this protein as best match, this particular peptide is associated with. When multiple matches are found here, the best scoring protein can be found in the 'Leading Razor Protein' column.");
            table.AddColumn("Leading razor protein", 100, ColumnType.String,
                "The identifier of the best scoring protein, from the proteinGroups file this, this peptide is associated to.");
            // Gene names and protein names are optional. Fill checks the same properties on its
            // combined data before writing these cells.
            if (hasGeneNames)
            {
                table.AddColumn("Gene names", 80, ColumnType.String,
                    "Names of genes this peptide is associated with.");
            }
            if (hasProteinNames)
            {
                table.AddColumn("Protein names", 80, ColumnType.String,
                    "Names of proteins this peptide is associated with.");
            }
            // Fill writes the evidence's own Type value here.
            table.AddColumn("Type", 80, ColumnType.Other,
                "The type of the feature. 'MSMS' – for an MS/MS spectrum without an MS1 isotope pattern assigned. 'ISO-MSMS' – MS1 isotope cluster identified by MS/MS. 'MULTI-MSMS' – MS1 labeling cluster identified by MS/MS. 'MULTI-SECPEP' – MS1 labeling cluster identified by MS/MS as second peptide. 'MULTI-MATCH' – MS1 labeling cluster identified by matching between runs. In case of label-free data there is no difference between 'MULTI' and 'ISO'.");
            // A labeling state column only makes sense with label partners, so it exists only for
            // multiplicities above 1. Fill applies the same threshold.
            if (serverSession.MaxMultiplicity > 1)
            {
                table.AddColumn("Labeling State", 70, ColumnType.Other,
                    "Labeling state of the precursor isotope pattern used to identify the peptide.");
            }
            table.AddColumn("Raw file", 120, ColumnType.Other,
                "The name of the RAW-file the mass spectral data was derived from.");
            // Fraction and Experiment follow the parameter flags. Fill reads both by the
            // evidence's raw file index under the same flags.
            if (mqpar.HasFractions)
            {
                table.AddColumn("Fraction", 60, ColumnType.Integer,
                    "The fraction in which this peptide was detected.");
            }
            if (mqpar.HasExperiments)
            {
                table.AddColumn("Experiment", 35, ColumnType.Other);
            }
            // Fill writes this from the best MS/MS hit only, so evidences without a best hit leave
            // it empty.
            table.AddColumn("MS/MS m/z", 70, ColumnType.Double,
                "The m/z used for fragmentation (not necessarily the mono-isotopic m/z).");
            table.AddColumn("Charge", 70, ColumnType.Integer,
                "The charge-state of the precursor ion.");
            // In Fill this is the theoretical m/z from the sequence mass and the charge, not a
            // measured value.
            table.AddColumn("m/z", 70, ColumnType.Double,
                "The recalibrated mass-over-charge value of the precursor ion.");
            table.AddColumn("Mass", 70, ColumnType.Double,
                "The predicted monoisotopic mass of the identified peptide sequence.");
            // The six mass error columns are written by Fill for every evidence. Evidence types
            // without a measured precursor get NaN rather than an empty cell.
            table.AddColumn("Uncalibrated - Calibrated m/z [ppm]", 70, ColumnType.Double,
                "The difference between the uncalibrated and recalibrated mass-over-charge value of the precursor ion measured in parts-per-million. This gives an indication of the mass drift in the original data, which was automatically corrected by DorleRa.");
            table.AddColumn("Uncalibrated - Calibrated m/z [Da]", 70, ColumnType.Double,
                "The difference between the uncalibrated and recalibrated mass-over-charge value of the precursor ion measured in parts-per-million. This gives an indication of the mass drift in the original data, which was automatically corrected by DorleRa.");
            table.AddColumn("Mass error [ppm]", 70, ColumnType.Double,
                "Mass error of the recalibrated mass-over-charge value of the precursor ion in comparison to the predicted monoisotopic mass of the identified peptide sequence in parts per million.");
            table.AddColumn("Mass error [Da]", 70, ColumnType.Double,
                "Mass error of the recalibrated mass-over-charge value of the precursor ion in comparison to the predicted monoisotopic mass of the identified peptide sequence in milli-Dalton.");
            table.AddColumn("Uncalibrated mass error [ppm]", 70, ColumnType.Double,
                "Mass error of the uncalibrated mass-over-charge value of the precursor ion in comparison to the predicted monoisotopic mass of the identified peptide sequence.\n\nNote: This column can contain missing values (denoted as NaN).");
            table.AddColumn("Uncalibrated mass error [Da]", 70, ColumnType.Double,
                "Mass error of the uncalibrated mass-over-charge value of the precursor ion in comparison to the predicted monoisotopic mass of the identified peptide sequence.\n\nNote: This column can contain missing values (denoted as NaN).");
            // Multiplicities other than 1 to 3 get no max-intensity columns. Fill handles the same
            // cases in its own switches.
            switch (serverSession.MaxMultiplicity)
            {
                // Multiplicity 1 gets a single slot. Each higher multiplicity adds one more slot,
                // numbered from 0.
                case 1:
                    table.AddColumn("Max intensity m/z 0", 70, ColumnType.Double,
                        "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
                case 2:
                    table.AddColumn("Max intensity m/z 0", 70, ColumnType.Double,
                        "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Max intensity m/z 1", 70, ColumnType.Double,
                        "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
                case 3:
                    table.AddColumn("Max intensity m/z 0", 70, ColumnType.Double,
                        "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Max intensity m/z 1", 70, ColumnType.Double,
                        "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Max intensity m/z 2", 70, ColumnType.Double,
                        "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
            }
            // Fill writes the raw retention time and peak length, and derives the calibrated start
            // and finish by shifting with the apex calibration offset.
            table.AddColumn("Retention time", 70, ColumnType.Double,
                "The uncalibrated retention time in minutes in the elution profile of the precursor ion.");
            table.AddColumn("Retention length", 70, ColumnType.Double,
                "The total retention time length of the peak (last time  point – first time point).");
            table.AddColumn("Calibrated retention time", 70, ColumnType.Double,
                "The recalibrated retention time in minutes in the elution profile of the precursor ion.");
            table.AddColumn("Calibrated retention time start", 70, ColumnType.Double,
                "The recalibrated retention start in minutes in the elution profile of the precursor ion.");
            table.AddColumn("Calibrated retention time finish", 70, ColumnType.Double,
                "The recalibrated retention finish in minutes in the elution profile of the precursor ion.");
            table.AddColumn("Retention time calibration", 70, ColumnType.Double,
                "The difference in minutes between the uncalibrated and recalibrated retention time. This gives an indication of the retention time drift in the original data, which was automatically corrected by DorleRa.\n\nNote: This column can contain missing values (NaN).");
            // The ion mobility columns exist only for TIMS runs. Fill writes them only for the
            // TIMS multiplet MS/MS and TIMS multiplet match evidence types.
            if (hasTims)
            {
                table.AddColumn("Ion mobility index", 70, ColumnType.Double, "The center ion mobility index of the peak.");
                table.AddColumn("Ion mobility length", 70, ColumnType.Double, "The total length of the peak in ion mobility direction. (last index - first index + 1)");
                table.AddColumn("1/K0", 70, ColumnType.Double, "The center 1/K0 value of the peak.");
                table.AddColumn("1/K0 length", 70, ColumnType.Double, "1/K0 width of the peak");
                table.AddColumn("Calibrated 1/K0", 70, ColumnType.Double, "Calibrated 1/K0");
                // The profile and dip columns depend on global constants, not on the run
                // parameters. Fill checks the same constants before writing them.
                if (DorleRaConstants.writeIonMobilityProfiles)
                {
                    table.AddColumn("1/K0 values", 70, ColumnType.StringList, "The 1/K0 values for the ion mobility profile.");
                    table.AddColumn("Calibrated 1/K0 values", 70, ColumnType.StringList, "The 1/K0 values for the ion mobility profile.");
                    table.AddColumn("Intensity values", 70, ColumnType.StringList, "The intensity values for the ion mobility profile.");
                    table.AddColumn("Ion mobility indices", 70, ColumnType.DoubleList, "The ion mobility indices for the ion mobility profile.");
                }
                if (DorleRaConstants.writeIonMobilityDip)
                {
                    table.AddColumn("Ion mobility dip", 70, ColumnType.Double, "Score for bi-modality of ion mobility profiles.");
                }
                // The three CCS columns close the TIMS block. Fill fills them from the same
                // evidence types as the 1/K0 columns.
                table.AddColumn("CCS", 70, ColumnType.Double, "The collision cross section.");
                table.AddColumn("Calibrated CCS", 70, ColumnType.Double, "Calibrated collision cross section.");
                table.AddColumn("CCS length", 70, ColumnType.Double, "Collision cross section width of the peak.");
            }
            // The match columns are filled only for match evidence types. Other rows leave them
            // empty.
            table.AddColumn("Match time difference", 70, ColumnType.Double,
                "When the option “match between runs” is used in DorleRa, this value indicates the time difference between the feature from the raw file it was taken from and the feature from the raw file it was matched to.");
            table.AddColumn("Match m/z difference", 70, ColumnType.Double,
                "When the option “match between runs” is used in DorleRa, this value indicates the m/z difference between the feature from the raw file it was taken from and the feature from the raw file it was matched to.");
            if (hasTims)
            {
                // Only TIMS match evidences carry an ion mobility difference, so this column
                // exists only with TIMS.
                table.AddColumn("Match K0 difference", 70, ColumnType.Double,
                    "When the option “match between runs” is used in DorleRa, this value indicates the 1/K0 difference between the feature from the raw file it was taken from and the feature from the raw file it was matched to.");
            }
            table.AddColumn("Match q-value", 70, ColumnType.Double,
                "This is the q-value for features that have been identified by 'matching between runs'.");
            table.AddColumn("Match score", 70, ColumnType.Double,
                "The andromeda score of the MS/MS identification that is the source of this identification by 'matching between runs'.");
            // These three counts are written only for multiplet evidences.
            table.AddColumn("Number of data points", 70, ColumnType.Integer,
                "The number of data points (peak centroids) collected for this peptide feature.");
            table.AddColumn("Number of scans", 70, ColumnType.Integer,
                "The number of MS scans that the 3d peaks of this peptide feature are overlapping with.");
            table.AddColumn("Number of isotopic peaks", 70, ColumnType.Integer,
                "The number of isotopic peaks contained in this peptide feature.");
            // The three spectrum fraction columns come from the best MS/MS hit and are NaN when
            // there is none.
            table.AddColumn("PIF", 70, ColumnType.Double,
                 "Short for Parent Ion Fraction; indicates the fraction the target peak makes up of the total intensity in the inclusion window.");
            table.AddColumn("Fraction of total spectrum", 70, ColumnType.Double,
                 "The percentage the ion intensity makes up of the total intensity of the whole spectrum.");
            table.AddColumn("Base peak fraction", 70, ColumnType.Double,
                "The percentage the parent ion intensity in comparison to the highest peak in the MS spectrum.");
            table.AddColumn("PEP", 70, ColumnType.Double,
                "Posterior Error Probability of the identification. This value essentially operates as a p-value, where smaller is more significant.");
            // Fill writes the number of MS/MS hits attached to the evidence.
            table.AddColumn("MS/MS count", 50, ColumnType.Integer,
                "The number of sequencing events for this sequence, which matches the number of identifiers stored in the column “MS/MS IDs”.");
            // Written only when a best hit exists, so it can be empty while MS/MS count is
            // nonzero.
            table.AddColumn("MS/MS scan number", 50, ColumnType.Integer,
                "The RAW-file derived scan number of the MS/MS with the highest peptide identification score (the highest score is stored in the column 'Score').");
            table.AddColumn("Score", 70, ColumnType.Double,
                "Andromeda score for the best associated MS/MS spectrum.");
            table.AddColumn("Delta score", 70, ColumnType.Double,
                "Score difference to the second best identified peptide.");
            // Fill writes the evidence's score combinatorics value as an integer.
            table.AddColumn("Combinatorics", 70, ColumnType.Integer,
                "Number of possible distributions of the modifications over the peptide sequence.");
            // The library DIA columns depend on the run parameters. Fill writes most of them from
            // DIA evidence types, and the library index and retention difference only when
            // HasLibraryDia is set.
            if (mqpar.HasLibraryDia)
            {
                table.AddColumn("Library index", 70, ColumnType.Integer,
                    "Zero-based index of the library that this evidence has been identified from.");
                // Fill writes the sample retention time minus the library retention time here.
                table.AddColumn("Sample rt - library rt", 70, ColumnType.Double, "");
                table.AddColumn("Precursor found", 70, ColumnType.String,
                    "Indicates if a precursor was found for this evidence entry.");
                table.AddColumn("Fragment overlap", 70, ColumnType.Double,
                    "A score quantifying the degree of overlap between n-terminal and c-terminal fragments. A value of '0' means no overlap.");
                table.AddColumn("Intensity correlation", 70, ColumnType.Double,
                    "Pearson correlation between library and sample fragment intensities.");
                table.AddColumn("Precursor intensity", 70, ColumnType.Double,
                    "Intensity of the precursor.");
                table.AddColumn("Summed fragment intensity", 70, ColumnType.Double,
                    "Summed intensity of all the fragments assigned to this evidence.");
                if (mqpar.HasTims)
                {
                    // A nested TIMS check, so this column exists only for library DIA runs that
                    // also use TIMS.
                    table.AddColumn("Sample 1/K0 - library 1/K0", 70, ColumnType.Double, "");
                }
            }
            // Multiplicity 1 has no partner to form a ratio, so that case is left out of this
            // switch.
            switch (serverSession.MaxMultiplicity)
            {
                // Two labels give a single heavy-over-light pair, plus its normalized form and its
                // shift.
                case 2:
                    table.AddColumn("Ratio H/L", 70, ColumnType.Double,
                        "The ratio between two heavy and light label partners.");
                    table.AddColumn("Ratio H/L normalized", 70, ColumnType.Double,
                        "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
                    table.AddColumn("Ratio H/L shift", 70, ColumnType.Integer);
                    break;
                // Three labels give three pairs, in the fixed order M/L, H/L, H/M, each followed
                // by its normalized and shift columns.
                case 3:
                    table.AddColumn("Ratio M/L", 70, ColumnType.Double,
                        "The ratio between two medium and light label partners.");
                    table.AddColumn("Ratio M/L normalized", 70, ColumnType.Double,
                        "Normalized ratio between two heavy and light label partners. The median of ratio sub-populations was shifted to 1.");
                    table.AddColumn("Ratio M/L shift", 70, ColumnType.Integer);
                    table.AddColumn("Ratio H/L", 70, ColumnType.Double,
                        "The ratio between two heavy and light label partners.");
                    table.AddColumn("Ratio H/L normalized", 70, ColumnType.Double,
                        "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
                    table.AddColumn("Ratio H/L shift", 70, ColumnType.Integer);
                    table.AddColumn("Ratio H/M", 70, ColumnType.Double,
                        "The ratio between two heavy and medium label partners.");
                    table.AddColumn("Ratio H/M normalized", 70, ColumnType.Double,
                        "Normalized ratio between two heavy and medium label partners. The median of ratio sub-populations was shifted to 1.");
                    table.AddColumn("Ratio H/M shift", 70, ColumnType.Integer);
                    break;
            }
            // The total intensity column exists at every multiplicity from 1 to 3. Per-label
            // columns are added only when there are two or three labels.
            switch (serverSession.MaxMultiplicity)
            {
                case 1:
                    table.AddColumn("Intensity", 70, ColumnType.Double,
                        "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    break;
                case 2:
                    table.AddColumn("Intensity", 70, ColumnType.Double,
                        "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Intensity L", 70, ColumnType.Double,
                        "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
                    table.AddColumn("Intensity H", 70, ColumnType.Double,
                        "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
                    break;
                case 3:
                    table.AddColumn("Intensity", 70, ColumnType.Double,
                        "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
                    table.AddColumn("Intensity L", 70, ColumnType.Double,
                        "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
                    table.AddColumn("Intensity M", 70, ColumnType.Double,
                        "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the medium label partner.");
                    table.AddColumn("Intensity H", 70, ColumnType.Double,
                        "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
                    break;
            }
            if (mqpar.HasNeuCode)
            {
                // The neuCode columns are added only when the parameters flag neuCode. Fill uses
                // the same flag before filling them.
                AddNeucodeColumns(mqpar, table);
            }
            // Always called. The helper reads the reporter multiplicity itself and returns without
            // adding columns when there are no reporters.
            AddReporterColumns(mqpar, table);
            // Reverse and Potential contaminant hold "+" when the peptide's flag is set and are
            // empty otherwise.
            table.AddColumn("Reverse", 50, ColumnType.Other,
                "When marked with '+', this particular peptide was found to be part of a protein derived from the reversed part of the decoy database. These should be removed for further data analysis.");
            table.AddColumn("Potential contaminant", 50, ColumnType.Other,
                "When marked with '+', this particular peptide was found to be part of a commonly occurring contaminant. These should be removed for further data analysis.");
            // Fill writes the evidence index here, so ids start at 0 and rise by one per row.
            table.AddColumn("id", 45, ColumnType.Integer,
                "A unique (consecutive) identifier for each row in the evidence table, which is used to cross-link the information in this file with the information stored in the other files.");
            // Fill writes the group IDs ordered by each group's peptide count, largest first,
            // joined with ";".
            table.AddColumn("Protein group IDs", 100, ColumnType.String,
                "The identifier of the protein-group this redundant peptide sequence is associated with, which can be used to look up the extended protein information in the file 'proteinGroups.txt'. As a single peptide can be linked to multiple proteins (e.g. in the case of razor-proteins), multiple id’s can be stored here separated by a semicolon. As a protein can be identified by multiple peptides, the same id can be found in different rows.");
            table.AddColumn("Peptide ID", 45, ColumnType.Integer,
                "The identifier of the non-redundant peptide sequence.");
            table.AddColumn("Mod. peptide ID", 45, ColumnType.Integer,
                "Identifier of the associated modification summary stored in the file 'modificationSpecificPeptides.txt'.");
            // MS/MS IDs lists every hit joined with ";". Best MS/MS holds only the single best
            // hit's ID.
            table.AddColumn("MS/MS IDs", 45, ColumnType.String,
                "Identifier(s) of the associated MS/MS summary(s) stored in the file 'msms.txt'.");
            table.AddColumn("Best MS/MS", 45, ColumnType.String,
                "Identifier(s) of the best MS/MS associated spectrum stored in the file 'msms.txt'.");
            // One site ID column per internal modification name. Fill walks the same name array to
            // build the same keys.
            foreach (string internalModification in internalModifications)
            {
                table.AddColumn(internalModification + " site IDs", 45, ColumnType.String,
                    "Identifier(s) of the modification summary stored in the file '" + internalModification + "Sites.txt'.");
            }
            // Fill writes the distinct taxonomy IDs of the peptide's protein groups, joined with
            // ";".
            table.AddColumn("Taxonomy IDs", 45, ColumnType.String,
                "Taxonomy identifiers.");
        }

        /// <summary>
        /// Adds one column per neuCode label, in the consecutive label order that
        /// FillNeucodeColumns relies on.
        /// </summary>
        private static void AddNeucodeColumns(DorleRaParams mqpar, ITable table)
        {
            // The neuCode labels come from the parameters' neuCode group. FillNeucodeColumns asks
            // a group for its labels in the same consecutive form, so the names match.
            GroupParams groupParams = mqpar.GetNeucodeGroup();
            string[] labels = groupParams.GetNeucodeLabelsConsecutive();
            foreach (string label in labels)
            {
                // The column name is "Neucode " followed by the label, with no description.
                table.AddColumn("Neucode " + label, 70, ColumnType.Double);
            }
        }

        /// <summary>
        /// Reads the reporter multiplicity from the parameters, then hands off to the overload that
        /// builds the three reporter blocks.
        /// </summary>
        private static void AddReporterColumns(DorleRaParams mqpar, ITable table)
        {
            // Column creation reads group parameters with a null experiment, as FillReporters
            // does. Both sides therefore agree on the reporter count.
            int mult = mqpar.GetGroupParams(null).ReporterMultiplicity;
            // A zero or negative multiplicity adds no reporter columns.
            if (mult <= 0)
            {
                return;
            }
            AddReporterColumns(mult, table);
        }

        /// <summary>
        /// Adds all corrected columns first, then the raw ones, then the counts, so each kind forms
        /// its own contiguous block.
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table)
        {
            // Numbering starts at 1. For example, a multiplicity of 3 gives corrected 1 to 3, then
            // raw 1 to 3, then count 1 to 3.
            for (int ri = 0; ri < mult; ri++)
            {
                table.AddColumn("Reporter intensity corrected " + (ri + 1), 70, ColumnType.Double);
            }
            for (int ri = 0; ri < mult; ri++)
            {
                table.AddColumn("Reporter intensity " + (ri + 1), 70, ColumnType.Double);
            }
            for (int ri = 0; ri < mult; ri++)
            {
                table.AddColumn("Reporter intensity count " + (ri + 1), 70, ColumnType.Integer);
            }
        }

        /// <summary>
        /// Writes one row per evidence into a table that already has the columns from
        /// CreateColumns. Every key used here is a name built there under matching conditions.
        /// </summary>
        public static void Fill(IDataTable table, CombinedData combinedData,
            DorleRaParams mqpar)
        {
            // The table is cleared first, so a repeated fill replaces the rows instead of
            // appending to them.
            table.Clear();
            bool hasGeneNames = combinedData.HasGeneNames;
            bool hasProteinNames = combinedData.HasProteinNames;
            bool hasTims = mqpar.HasTims;
            // These names are used only for the site ID cells. The modification ids on the next
            // line are derived from them, so the two arrays share an index.
            string[] internalModificationNames = combinedData.GetInternalModifications();
            ushort[] internalModificationIds = internalModificationNames.ToModificationIds();
            // Variable modifications are mapped to indices just as in CreateColumns, so the count
            // and probability keys match the created names.
            ushort[] varMods = combinedData.AllVarMods.FromStringsToInds();
            ushort[] internalMods = varMods.GetInternalModifications();
            char[] aas = combinedData.AllAas;
            // The loop index is both the evidence position in the combined data and the row id
            // written below.
            for (int i = 0; i < combinedData.EvidenceCount; i++)
            {
                // The row is built in full before it is added at the end of the iteration.
                DataRow2 row = table.NewRow();
                ModificationSpecificPeptide modpep;
                IdentifiedPeptide pep;
                // Returns the evidence and, through the out parameters, its modification-specific
                // peptide and its identified peptide. Both are used for the rest of the row.
                AbstractEvidence evi = combinedData.GetEvidenceAt(i, out modpep, out pep);
                // Group parameters are chosen by the evidence's raw file. They give the fixed
                // modifications for the mass and the run type for the neuCode columns.
                GroupParams gp = mqpar.GetGroupParamsForFile(evi.RawFileIndex);
                int[] pgis = pep.ProteinGroupIds;
                int[] npeps = new int[pgis.Length];
                ProteinGroup[] pgs = new ProteinGroup[pgis.Length];
                for (int j = 0; j < pgis.Length; j++)
                {
                    pgs[j] = combinedData.GetProteinGroupAt(pgis[j]);
                    // Each entry is the negated peptide count of its protein group, so the
                    // ascending Order() below ranks groups with more peptides first. For example,
                    // counts 3, 7 and 5 become -3, -7 and -5, which gives the order 7, 5, 3.
                    npeps[j] = -pgs[j].PeptideIds.Length;
                }
                // The same permutation is applied to both pgis and pgs, so the IDs and the group
                // objects stay paired by index.
                int[] order = npeps.Order();
                pgis = pgis.SubArray(order);
                pgs = pgs.SubArray(order);
                // Taxonomy IDs are collected from the reordered groups. The result still follows
                // set order, not group order.
                int[] taxIds = GetTaxonomyIds(pgs);
                row["Taxonomy IDs"] = StringUtils.Concat(";", taxIds);
                // The row id is the evidence index, so ids run 0, 1, 2 and so on in table order,
                // and other tables can link to them.
                row["id"] = i;
                // Joins the reordered IDs. For example, groups 4 and 12 with 2 and 9 peptides give
                // "12;4".
                row["Protein group IDs"] = StringUtils.Concat(";", pgis);
                row["Peptide ID"] = pep.Id;
                row["Mod. peptide ID"] = evi.ModifiedPeptideId;
                // All hit IDs are joined with ";", so an evidence with no hits gets an empty
                // string here.
                row["MS/MS IDs"] = StringUtils.Concat(";", evi.MsmsHitIds);
                // Site IDs are looked up by position, so internalModificationNames and
                // internalModificationIds must stay aligned index for index.
                for (int ind = 0; ind < internalModificationNames.Length; ind++)
                {
                    // The site IDs for modification position ind are joined with ";" under the key
                    // "<name> site IDs", the same key CreateColumns built.
                    row[internalModificationNames[ind] + " site IDs"] = StringUtils.Concat(";", ModificationSpecificPeptideTable.GetSiteIds(modpep, ind, internalModificationIds[ind], combinedData));
                }
                string seq = pep.Sequence;
                row["Sequence"] = seq;
                // The length is the sequence's character count, without modifications.
                row["Length"] = seq.Length;
                foreach (char aa in aas)
                {
                    // Each count goes under the same "<aa> Count" key built in CreateColumns. For
                    // example, sequence "PEPTIDE" gives 3 for 'E'.
                    row[aa + " Count"] = MolUtil.CountAas(seq, aa);
                }
                row["Modifications"] = modpep.Counts.ToString();
                // The best hit is fetched once and reused for the modified sequence, the
                // localization columns, the spectrum fractions and the scan number.
                MsmsHit bestHit = evi.GetBestPepMsmsHit();
                // When there is no best hit, match evidences fall back to their stored variable
                // modifications. Any other evidence without a hit gets no modified sequence, MS/MS
                // ID or MS/MS m/z.
                if (bestHit != null)
                {
                    // The modified sequence is built from the peptide sequence and the best hit's
                    // modifications.
                    row["Modified sequence"] = MsUtil.GetModifiedSequence(pep.Sequence, bestHit.TrueModifications);
                    row["Best MS/MS"] = bestHit.Id;
                    row["MS/MS m/z"] = bestHit.Mz;
                }
                else if (evi is MultipletMatchEvidence matchEvidence && matchEvidence.VarMods != null)
                {
                    // The pattern match binds matchEvidence and checks its VarMods for null in the
                    // same condition.
                    row["Modified sequence"] = MsUtil.GetModifiedSequence(pep.Sequence, matchEvidence.VarMods);
                }
                foreach (ushort varMod in varMods)
                {
                    // Each variable modification's count is written under its bare name, so every
                    // row gets a value for every variable modification column.
                    row[Tables.ModificationList[varMod].Name] = modpep.Counts.GetModificationCount(varMod);
                }
                // Localization probabilities and score differences need a best hit. Without one
                // these cells stay empty.
                if (bestHit != null)
                {
                    foreach (ushort internalMod in internalMods)
                    {
                        string modName = Tables.ModificationList[internalMod].Name;
                        // Both strings are built per internal modification from the peptide
                        // sequence and the best hit.
                        row[modName + " Probabilities"] = TableUtilsP.GetProbabilitySequence(pep.Sequence, bestHit, internalMod);
                        row[modName + " Score Diffs"] = TableUtilsP.GetScoreDiffSequence(pep.Sequence, bestHit, internalMod);
                    }
                }
                // Type comes straight from the evidence object.
                row["Type"] = evi.Type;
                // The protein identifiers and names are derived from the identified peptide
                // through the PeptideTable helpers, so every evidence of the same peptide gets the
                // same values here.
                row["Proteins"] = StringUtils.Concat(";", PeptideTable.GetProteinIds(pep, combinedData));
                row["Leading proteins"] = StringUtils.Concat(";", PeptideTable.GetLeadingProteinIds(pep, combinedData));
                row["Leading razor protein"] = PeptideTable.GetLeadingRazorProteinId(pep, combinedData);
                if (hasProteinNames)
                {
                    // The names are joined first, and then the characters listed in
                    // StringUtils.invalidR are replaced in the joined text.
                    row["Protein names"] = StringUtils.Concat(";", PeptideTable.GetProteinNames(pep, combinedData)).Replace(StringUtils.invalidR);
                }
                if (hasGeneNames)
                {
                    // Gene names get the same join and the same character replacement as protein
                    // names.
                    row["Gene names"] = StringUtils.Concat(";", PeptideTable.GetGeneNames(pep, combinedData)).Replace(StringUtils.invalidR);
                }
                // Uses the file name without its extension, looked up by the evidence's raw file
                // index.
                row["Raw file"] = mqpar.GetFileNameWithoutExtension(evi.RawFileIndex);
                if (mqpar.HasFractions)
                {
                    // Fractions are stored per raw file, indexed like the file list.
                    short frac = mqpar.Fractions[evi.RawFileIndex];
                    // short.MaxValue marks a file with no fraction. In that case the cell is left
                    // empty rather than written.
                    if (frac != short.MaxValue)
                    {
                        row["Fraction"] = frac;
                    }
                }
                if (mqpar.HasExperiments)
                {
                    // The experiment name is looked up by the evidence's raw file index.
                    row["Experiment"] = mqpar.Experiments[evi.RawFileIndex];
                }
                // The charge is the divisor in every mass-to-m/z step below, for the theoretical
                // value and for the measured ones alike.
                int charge = evi.Charge;
                row["Charge"] = charge;
                // This is the theoretical mass: the sequence mass with the file's fixed
                // modifications, plus the variable modification delta. The measured values are
                // compared against it further down.
                double mhp = AminoAcids.CalcMonoisotopicMass(pep.Sequence, gp.fixedModifications) + modpep.DeltaMass;
                // Neutral mass to m/z for a protonated ion. For example, 1000.0 Da at charge 2
                // gives 1000.0 / 2 + proton mass, about 501.007.
                double mz = mhp / charge + Molecule.massProton;
                // Rounds to 9 significant digits. For example, 501.007276467 becomes 501.007276.
                row["m/z"] = mz.RoundSignificantDigits(9);
                row["Mass"] = mhp.RoundSignificantDigits(9);
                // Mirrors the column branches in CreateColumns: several enzymes use keyed columns,
                // and exactly one uses the plain column.
                if (combinedData.AllEnzymes.Length > 1)
                {
                    foreach (EquatableArray<string> cleavageSpecificity in combinedData.AllEnzymes)
                    {
                        int mc = pep.GetMissedCleavages(cleavageSpecificity);
                        // A negative count means no missed cleavage value exists for this enzyme,
                        // so the cell stays empty.
                        if (mc >= 0)
                        {
                            // The key is built with the same ";" join as in CreateColumns, so the
                            // name matches exactly.
                            row["Missed cleavages (" + StringUtils.Concat(";", cleavageSpecificity.Array) + ")"] = mc;
                        }
                    }
                }
                else if (combinedData.AllEnzymes.Length > 0)
                {
                    // The single enzyme case writes the plain "Missed cleavages" column.
                    int mc = pep.GetMissedCleavages(combinedData.AllEnzymes[0]);
                    if (mc >= 0)
                    {
                        row["Missed cleavages"] = mc;
                    }
                }
                // Multiplets carry measured uncalibrated and calibrated masses. Both are turned
                // into m/z with the same formula as the theoretical value, so the differences
                // below compare like with like.
                if (evi is MultipletEvidence multipletEvidence)
                {
                    double uncalMass = multipletEvidence.UncalibratedMass;
                    double uncalMz = uncalMass / charge + Molecule.massProton;
                    double calMass = multipletEvidence.CalibratedMass;
                    double calMz = calMass / charge + Molecule.massProton;
                    // All ppm values are relative to the theoretical m/z, not the measured one.
                    // For example, a difference of 0.0005 at m/z 500 gives 1 ppm.
                    row["Uncalibrated - Calibrated m/z [ppm]"] = ((uncalMz - calMz) / mz * 1e6).RoundSignificantDigits(5);
                    row["Uncalibrated - Calibrated m/z [Da]"] = (uncalMz - calMz).RoundSignificantDigits(5);
                    // Differences are measured minus theoretical, so a positive value means the
                    // measured m/z is higher. For example, 500.001 against 500.0 gives +0.001 Da
                    // and +2 ppm.
                    row["Uncalibrated mass error [ppm]"] = ((uncalMz - mz) / mz * 1e6).RoundSignificantDigits(5);
                    row["Uncalibrated mass error [Da]"] = (uncalMz - mz).RoundSignificantDigits(5);
                    row["Mass error [ppm]"] = ((calMz - mz) / mz * 1e6).RoundSignificantDigits(5);
                    row["Mass error [Da]"] = (calMz - mz).RoundSignificantDigits(5);
                    // The point, scan and isotope peak counts are written only in this multiplet
                    // branch.
                    row["Number of data points"] = multipletEvidence.Npoints;
                    row["Number of scans"] = multipletEvidence.Nscans;
                    row["Number of isotopic peaks"] = multipletEvidence.Niso;
                }
                else if (evi is IsotopeEvidence)
                {
                    // Isotope evidences give their mass error directly in ppm, and the Da value on
                    // the next step is derived from it.
                    row["Mass error [ppm]"] = evi.GetMassErrorPpm().RoundSignificantDigits(5);
                    // Converts the ppm error back to Da at the theoretical m/z. For example, 2 ppm
                    // at m/z 500 gives 0.001.
                    row["Mass error [Da]"] = (evi.GetMassErrorPpm() * mz / 1e6).RoundSignificantDigits(5);
                    // Isotope evidences carry no uncalibrated mass, so the calibration columns are
                    // written as NaN rather than left empty.
                    row["Uncalibrated - Calibrated m/z [ppm]"] = double.NaN;
                    row["Uncalibrated - Calibrated m/z [Da]"] = double.NaN;
                    row["Uncalibrated mass error [ppm]"] = double.NaN;
                    row["Uncalibrated mass error [Da]"] = double.NaN;
                }
                else if (evi is DiaEvidence diaEvidence)
                {
                    // DIA evidences use the same mass-to-m/z conversion and the same
                    // measured-minus-theoretical sign as the multiplet branch.
                    double uncalMass = diaEvidence.UncalibratedMass;
                    double uncalMz = uncalMass / charge + Molecule.massProton;
                    double calMass = diaEvidence.CalibratedMass;
                    double calMz = calMass / charge + Molecule.massProton;
                    row["Mass error [ppm]"] = ((calMz - mz) / mz * 1e6).RoundSignificantDigits(5);
                    row["Mass error [Da]"] = (calMz - mz).RoundSignificantDigits(5);
                    row["Uncalibrated - Calibrated m/z [ppm]"] = ((uncalMz - calMz) / mz * 1e6).RoundSignificantDigits(5);
                    row["Uncalibrated - Calibrated m/z [Da]"] = (uncalMz - calMz).RoundSignificantDigits(5);
                    row["Uncalibrated mass error [ppm]"] = ((uncalMz - mz) / mz * 1e6).RoundSignificantDigits(5);
                    row["Uncalibrated mass error [Da]"] = (uncalMz - mz).RoundSignificantDigits(5);
                    // These two cells exist only when CreateColumns added the library DIA columns.
                    // Any change to that condition has to be mirrored here.
                    row["Precursor intensity"] = ((double) diaEvidence.precursorIntensity).RoundSignificantDigits(5);
                    row["Summed fragment intensity"] = ((double) diaEvidence.summedFragmentIntensity).RoundSignificantDigits(5);
                }
                else
                {
                    // Other evidence types have no precursor mass measurement, so every mass error
                    // column is set to NaN.
                    row["Mass error [ppm]"] = double.NaN;
                    row["Mass error [Da]"] = double.NaN;
                    row["Uncalibrated - Calibrated m/z [ppm]"] = double.NaN;
                    row["Uncalibrated - Calibrated m/z [Da]"] = double.NaN;
                    row["Uncalibrated mass error [ppm]"] = double.NaN;
                    row["Uncalibrated mass error [Da]"] = double.NaN;
                }
                if (evi is MultipletEvidence me)
                {
                    // Index 0 is read without a length check, so each multiplet is expected to
                    // carry at least one highest-peak m/z.
                    double[] mzs = me.HighestPeakMzs;
                    // The switch uses the table-wide maximum multiplicity, not the evidence's own
                    // label count, so it writes into exactly the slots CreateColumns made.
                    switch (combinedData.MaxMultiplicity)
                    {
                        case 1:
                            row["Max intensity m/z 0"] = mzs[0];
                            break;
                        case 2:
                            row["Max intensity m/z 0"] = mzs[0];
                            // HighestPeakMzs can be shorter than the maximum multiplicity, so
                            // higher label slots are written only when present.
                            if (mzs.Length > 1)
                            {
                                row["Max intensity m/z 1"] = mzs[1];
                            }
                            break;
                        case 3:
                            row["Max intensity m/z 0"] = mzs[0];
                            if (mzs.Length > 1)
                            {
                                row["Max intensity m/z 1"] = mzs[1];
                            }
                            if (mzs.Length > 2)
                            {
                                row["Max intensity m/z 2"] = mzs[2];
                            }
                            break;
                    }
                }
                else
                {
                    // Non-multiplet evidences get NaN in every max-intensity slot the table
                    // defines.
                    switch (combinedData.MaxMultiplicity)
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
                }
                // Retention values are rounded to 5 significant digits. For example, 45.678912
                // becomes 45.679.
                row["Retention time"] = evi.RetentionTime.RoundSignificantDigits(5);
                row["Retention length"] = evi.RetentionTimeLength.RoundSignificantDigits(5);
                // The apex calibration offset is also added to the start and finish times. This
                // shifts the whole peak window by one constant. For example, a peak from 10.0 to
                // 10.4 with an offset of +0.2 becomes 10.2 to 10.6.
                double diff = evi.CalibratedRetentionTime - evi.RetentionTime;
                // The offset is calibrated minus uncalibrated, so a positive value means
                // calibration moved the peak later.
                row["Retention time calibration"] = diff.RoundSignificantDigits(5);
                row["Calibrated retention time"] = (evi.CalibratedRetentionTime).RoundSignificantDigits(5);
                row["Calibrated retention time start"] = (evi.RetentionTimeMin + diff).RoundSignificantDigits(5);
                row["Calibrated retention time finish"] = (evi.RetentionTimeMax + diff).RoundSignificantDigits(5);
                // Both conditions must hold. A TIMS evidence in a non-TIMS run writes nothing
                // here, which keeps the writes to the TIMS keys that CreateColumns made.
                if (hasTims && evi is TimsMultipletMsmsEvidence timsMultipletMsmsEvidence)
                {
                    row["Ion mobility index"] = timsMultipletMsmsEvidence.ImsInd;
                    // Index bounds are inclusive, hence the +1. For example, indices 3 to 7 give a
                    // length of 5.
                    row["Ion mobility length"] = timsMultipletMsmsEvidence.ImsIndMax - timsMultipletMsmsEvidence.ImsIndMin + 1d;
                    row["1/K0"] = timsMultipletMsmsEvidence.K0Inv;
                    // The 1/K0 length is a plain max-minus-min width, unlike the index length,
                    // which counts inclusive bounds.
                    row["1/K0 length"] = timsMultipletMsmsEvidence.K0InvMax - timsMultipletMsmsEvidence.K0InvMin;
                    // These flags gate both column creation and filling. Writing to these keys
                    // with the columns absent would target columns that do not exist.
                    if (DorleRaConstants.writeIonMobilityProfiles)
                    {
                        row["1/K0 values"] = StringUtils.Concat(";", timsMultipletMsmsEvidence.ProfileK0Inv);
                        row["Calibrated 1/K0 values"] = StringUtils.Concat(";", timsMultipletMsmsEvidence.ProfileCalibratedK0Inv);
                        row["Intensity values"] = StringUtils.Concat(";", timsMultipletMsmsEvidence.ProfileIntensities);
                        row["Ion mobility indices"] = StringUtils.Concat(";", timsMultipletMsmsEvidence.ProfileIndices);
                    }
                    if (DorleRaConstants.writeIonMobilityDip)
                    {
                        row["Ion mobility dip"] = timsMultipletMsmsEvidence.ImsIndDip;
                    }
                    // The CCS width is max minus min, like the 1/K0 width.
                    row["CCS"] = timsMultipletMsmsEvidence.Ccs;
                    row["CCS length"] = timsMultipletMsmsEvidence.CcsMax - timsMultipletMsmsEvidence.CcsMin;
                    row["Calibrated 1/K0"] = timsMultipletMsmsEvidence.CalibratedK0Inv;
                    row["Calibrated CCS"] = timsMultipletMsmsEvidence.CalibratedCcs;
                }
                // The match difference, q-value and score columns are written only for this type.
                // All other rows leave them empty.
                if (evi is MultipletMatchEvidence multipletMatchEvidence)
                {
                    row["Match time difference"] = multipletMatchEvidence.MatchTimeDifference.RoundSignificantDigits(5);
                    row["Match m/z difference"] = multipletMatchEvidence.MatchMassDifference.RoundSignificantDigits(5);
                    row["Match q-value"] = multipletMatchEvidence.Qvalue.RoundSignificantDigits(5);
                    row["Match score"] = multipletMatchEvidence.MatchedScore.RoundSignificantDigits(5);
                }
                // This block writes the match and ion mobility values for this evidence type.
                // Where a key was already set above for the same row, the later assignment is the
                // one that remains.
                if (evi is TimsMultipletMatchEvidence timsMultipletMatchEvidence)
                {
                    row["Match time difference"] = timsMultipletMatchEvidence.MatchTimeDifference.RoundSignificantDigits(5);
                    row["Match m/z difference"] = timsMultipletMatchEvidence.MatchMassDifference.RoundSignificantDigits(5);
                    // Only this TIMS match type writes the K0 difference, and only the TIMS run
                    // condition created that column.
                    row["Match K0 difference"] = timsMultipletMatchEvidence.MatchIonMobilityDifference.RoundSignificantDigits(5);
                    row["Match q-value"] = timsMultipletMatchEvidence.Qvalue.RoundSignificantDigits(5);
                    row["Match score"] = timsMultipletMatchEvidence.MatchedScore.RoundSignificantDigits(5);
                    // The ion mobility fields here mirror the TIMS MS/MS block above, with the
                    // same inclusive index length and max-minus-min widths.
                    row["Ion mobility index"] = timsMultipletMatchEvidence.ImsInd;
                    row["Ion mobility length"] = timsMultipletMatchEvidence.ImsIndMax - timsMultipletMatchEvidence.ImsIndMin + 1d;
                    row["1/K0"] = timsMultipletMatchEvidence.K0Inv;
                    row["1/K0 length"] = timsMultipletMatchEvidence.K0InvMax - timsMultipletMatchEvidence.K0InvMin;
                    row["CCS"] = timsMultipletMatchEvidence.Ccs;
                    row["CCS length"] = timsMultipletMatchEvidence.CcsMax - timsMultipletMatchEvidence.CcsMin;
                    row["Calibrated 1/K0"] = timsMultipletMatchEvidence.CalibratedK0Inv;
                    if (DorleRaConstants.writeIonMobilityProfiles)
                    {
                        row["1/K0 values"] = StringUtils.Concat(";", timsMultipletMatchEvidence.ProfileK0Inv);
                        row["Calibrated 1/K0 values"] = StringUtils.Concat(";", timsMultipletMatchEvidence.ProfileCalibratedK0Inv);
                        row["Intensity values"] = StringUtils.Concat(";", timsMultipletMatchEvidence.ProfileIntensities);
                        row["Ion mobility indices"] = StringUtils.Concat(";", timsMultipletMatchEvidence.ProfileIndices);
                    }
                    if (DorleRaConstants.writeIonMobilityDip)
                    {
                        row["Ion mobility dip"] = timsMultipletMatchEvidence.ImsIndDip;
                    }
                }
                // Without a best MS/MS hit, these spectrum fractions become NaN rather than an
                // empty cell.
                row["PIF"] = bestHit?.IntensityFractionWindow ?? double.NaN;
                row["Fraction of total spectrum"] = bestHit?.IntensityFractionTotal ?? double.NaN;
                row["Base peak fraction"] = bestHit?.BasePeakFraction ?? double.NaN;
                // PEP is rounded to 5 significant digits like the other score values.
                row["PEP"] = evi.GetPep().RoundSignificantDigits(5);
                // The count is the number of attached MS/MS hits, matching the number of IDs
                // joined into "MS/MS IDs".
                row["MS/MS count"] = evi.MsmsHits.Count;
                if (bestHit != null)
                {
                    // The scan number is written only with a best hit, because it comes from that
                    // hit.
                    row["MS/MS scan number"] = bestHit.ScanNumber;
                }
                // Score and delta score go through the shared setter with 5 significant digits
                // instead of a direct assignment.
                DorleRaUtils.SetDouble(row, "Score", evi.GetScore(), 5);
                DorleRaUtils.SetDouble(row, "Delta score", evi.GetDeltaScore(), 5);
                // Combinatorics is written as the evidence's score combinatorics value with no
                // rounding.
                row["Combinatorics"] = evi.GetScoreCombinatorics();
                // Mirrors the column condition in CreateColumns, so the labeling state is written
                // only when the column exists.
                if (combinedData.MaxMultiplicity > 1)
                {
                    MsmsHit mh = evi.GetBestPepMsmsHit();
                    if (mh != null)
                    {
                        // The label text comes from the best hit's multiplet state. A null result
                        // leaves the cell empty.
                        string label = mh.GetMultipletStateString();
                        // The labeling state is written only for evidences that are not
                        // multiplets. Multiplet rows leave it empty even when the best hit has a
                        // label.
                        if (label != null && !(evi is MultipletEvidence))
                        {
                            row["Labeling State"] = label;
                        }
                    }
                }
                if (evi is IsotopeMsmsEvidence isotopeMsmsEvidence)
                {
                    // -1 in the first multiplet index means the hit has no label partner. Ratios
                    // and intensities are then skipped entirely for this evidence.
                    int mi = isotopeMsmsEvidence.GetBestPepMsmsHit().MultipletIndexArray[0];
                    if (mi != -1)
                    {
                        // The ratio keys and index pairs match the CreateColumns switch.
                        // Multiplicity 1 has no case here, just as it has no ratio columns.
                        switch (combinedData.MaxMultiplicity)
                        {
                            case 2:
                                DorleRaUtils.SetDouble(row, "Ratio H/L", isotopeMsmsEvidence.GetRatio(1, 0), 5);
                                DorleRaUtils.SetDouble(row, "Ratio H/L normalized", isotopeMsmsEvidence.GetNormalizedRatio(1, 0), 5);
                                row["Ratio H/L shift"] = isotopeMsmsEvidence.GetShift(1, 0);
                                break;
                            case 3:
                                DorleRaUtils.SetDouble(row, "Ratio M/L", isotopeMsmsEvidence.GetRatio(1, 0), 5);
                                DorleRaUtils.SetDouble(row, "Ratio M/L normalized", isotopeMsmsEvidence.GetNormalizedRatio(1, 0), 5);
                                row["Ratio M/L shift"] = isotopeMsmsEvidence.GetShift(1, 0);
                                DorleRaUtils.SetDouble(row, "Ratio H/L", isotopeMsmsEvidence.GetRatio(2, 0), 5);
                                DorleRaUtils.SetDouble(row, "Ratio H/L normalized", isotopeMsmsEvidence.GetNormalizedRatio(2, 0), 5);
                                row["Ratio H/L shift"] = isotopeMsmsEvidence.GetShift(2, 0);
                                DorleRaUtils.SetDouble(row, "Ratio H/M", isotopeMsmsEvidence.GetRatio(2, 1), 5);
                                DorleRaUtils.SetDouble(row, "Ratio H/M normalized", isotopeMsmsEvidence.GetNormalizedRatio(2, 1), 5);
                                row["Ratio H/M shift"] = isotopeMsmsEvidence.GetShift(2, 1);
                                break;
                        }
                        // At multiplicity 1 only the total intensity is written. It equals the
                        // single channel's intensity.
                        switch (combinedData.MaxMultiplicity)
                        {
                            case 1:
                                DorleRaUtils.SetDouble(row, "Intensity", isotopeMsmsEvidence.GetIntensity(0), 5);
                                break;
                            case 2:
                                // The total intensity is the sum of all label channels. For
                                // example, L = 100 and H = 300 give 400.
                                DorleRaUtils.SetDouble(row, "Intensity", isotopeMsmsEvidence.GetIntensity(0) + isotopeMsmsEvidence.GetIntensity(1), 5);
                                DorleRaUtils.SetDouble(row, "Intensity L", isotopeMsmsEvidence.GetIntensity(0), 5);
                                DorleRaUtils.SetDouble(row, "Intensity H", isotopeMsmsEvidence.GetIntensity(1), 5);
                                break;
                            case 3:
                                // With three labels the total is the sum of all three channels.
                                // For example, 100, 200 and 300 give 600.
                                DorleRaUtils.SetDouble(row, "Intensity", isotopeMsmsEvidence.GetIntensity(0) + isotopeMsmsEvidence.GetIntensity(1) + isotopeMsmsEvidence.GetIntensity(2), 5);
                                DorleRaUtils.SetDouble(row, "Intensity L", isotopeMsmsEvidence.GetIntensity(0), 5);
                                DorleRaUtils.SetDouble(row, "Intensity M", isotopeMsmsEvidence.GetIntensity(1), 5);
                                DorleRaUtils.SetDouble(row, "Intensity H", isotopeMsmsEvidence.GetIntensity(2), 5);
                                break;
                        }
                    }
                }
                // Multiplets fill ratios and intensities the same way, but without the
                // label-partner check used for isotope MS/MS evidences.
                if (evi is MultipletEvidence multipletEvidence2)
                {
                    switch (combinedData.MaxMultiplicity)
                    {
                        case 2:
                            // Index pairs are (numerator, denominator): 1,0 is H/L at multiplicity
                            // 2, but M/L at multiplicity 3.
                            DorleRaUtils.SetDouble(row, "Ratio H/L", multipletEvidence2.GetRatio(1, 0), 5);
                            DorleRaUtils.SetDouble(row, "Ratio H/L normalized", multipletEvidence2.GetNormalizedRatio(1, 0), 5);
                            row["Ratio H/L shift"] = multipletEvidence2.GetShift(1, 0);
                            break;
                        case 3:
                            DorleRaUtils.SetDouble(row, "Ratio M/L", multipletEvidence2.GetRatio(1, 0), 5);
                            DorleRaUtils.SetDouble(row, "Ratio M/L normalized", multipletEvidence2.GetNormalizedRatio(1, 0), 5);
                            row["Ratio M/L shift"] = multipletEvidence2.GetShift(1, 0);
                            DorleRaUtils.SetDouble(row, "Ratio H/L", multipletEvidence2.GetRatio(2, 0), 5);
                            DorleRaUtils.SetDouble(row, "Ratio H/L normalized", multipletEvidence2.GetNormalizedRatio(2, 0), 5);
                            row["Ratio H/L shift"] = multipletEvidence2.GetShift(2, 0);
                            DorleRaUtils.SetDouble(row, "Ratio H/M", multipletEvidence2.GetRatio(2, 1), 5);
                            DorleRaUtils.SetDouble(row, "Ratio H/M normalized", multipletEvidence2.GetNormalizedRatio(2, 1), 5);
                            row["Ratio H/M shift"] = multipletEvidence2.GetShift(2, 1);
                            break;
                    }
                    // The intensity switch mirrors the isotope MS/MS case: the total is the
                    // channel sum, followed by the per-label values.
                    switch (combinedData.MaxMultiplicity)
                    {
                        case 1:
                            DorleRaUtils.SetDouble(row, "Intensity", multipletEvidence2.GetIntensity(0), 5);
                            break;
                        case 2:
                            DorleRaUtils.SetDouble(row, "Intensity", multipletEvidence2.GetIntensity(0) + multipletEvidence2.GetIntensity(1), 5);
                            DorleRaUtils.SetDouble(row, "Intensity L", multipletEvidence2.GetIntensity(0), 5);
                            DorleRaUtils.SetDouble(row, "Intensity H", multipletEvidence2.GetIntensity(1), 5);
                            break;
                        case 3:
                            DorleRaUtils.SetDouble(row, "Intensity", multipletEvidence2.GetIntensity(0) + multipletEvidence2.GetIntensity(1) + multipletEvidence2.GetIntensity(2), 5);
                            DorleRaUtils.SetDouble(row, "Intensity L", multipletEvidence2.GetIntensity(0), 5);
                            DorleRaUtils.SetDouble(row, "Intensity M", multipletEvidence2.GetIntensity(1), 5);
                            DorleRaUtils.SetDouble(row, "Intensity H", multipletEvidence2.GetIntensity(2), 5);
                            break;
                    }
                }
                // Only the DIA evidence types write these cells. The fragment overlap and
                // intensity correlation are copied without rounding.
                if (evi is DiaEvidence diaEvidence1)
                {
                    // For DIA evidence the quantified intensity fills the single "Intensity"
                    // column. No per-label columns are written.
                    DorleRaUtils.SetDouble(row, "Intensity", diaEvidence1.quantIntensity, 5);
                    // The absence of a precursor is written as an empty string, not "-".
                    row["Precursor found"] = diaEvidence1.hasPrecursor ? "+" : "";
                    // These keys exist only when CreateColumns added the library DIA columns, the
                    // same condition noted for the precursor intensity above.
                    row["Fragment overlap"] = diaEvidence1.fragmentOverlap;
                    row["Intensity correlation"] = diaEvidence1.intensityCorrelation;
                }
                // Reporter values are always filled with a null experiment, so every row reads the
                // same group parameters as AddReporterColumns did.
                FillReporters(evi, mqpar, row, null);
                if (mqpar.HasNeuCode)
                {
                    // Unlike the reporters, neuCode values use the group parameters of the
                    // evidence's raw file, which also decide the run type check inside.
                    FillNeucodeColumns(evi, gp, row);
                }
                // Only library DIA runs get the library index and offset columns, and only for
                // evidences that implement the library DIA interface.
                if (mqpar.HasLibraryDia)
                {
                    if (evi is ILibraryDiaEvidence libEvi)
                    {
                        row["Library index"] = libEvi.LibraryIndex;
                        // Sample minus library retention time. For example, 30.5 in the sample and
                        // 30.0 in the library give 0.5.
                        row["Sample rt - library rt"] = evi.RetentionTime - libEvi.LibraryRt;
                        if (libEvi is TimsDiaEvidence timsDiaEvidence)
                        {
                            // The 1/K0 offset is also sample minus library, and is written only
                            // for the TIMS DIA evidence type.
                            row["Sample 1/K0 - library 1/K0"] = timsDiaEvidence.K0Inv - timsDiaEvidence.LibraryK0Inv;
                        }
                    }
                }
                // The reverse and contaminant flags come from the identified peptide, so every
                // evidence of that peptide shares them.
                if (pep.Reverse)
                {
                    row["Reverse"] = "+";
                }
                if (pep.Contaminant)
                {
                    row["Potential contaminant"] = "+";
                }
                // The row enters the table only here, after all its cells are set.
                table.AddRow(row);
            }
        }

        /// <summary>
        /// Collects the distinct taxonomy IDs across the given groups, dropping -1 entries.
        /// Duplicates collapse to one, and the result order follows the HashSet, not any sorting.
        /// </summary>
        internal static int[] GetTaxonomyIds(ProteinGroup[] pgs)
        {
            // A set drops repeats. For example, groups listing 9606, -1 and 9606 give just 9606.
            HashSet<int> taxIdSet = new HashSet<int>();
            foreach (ProteinGroup pg in pgs)
            {
                foreach (int taxId in pg.TaxonomyIds)
                {
                    // -1 entries are skipped, so a group whose IDs are all -1 adds nothing, and
                    // the joined cell can end up empty.
                    if (taxId != -1)
                    {
                        taxIdSet.Add(taxId);
                    }
                }
            }
            // The set is copied to an array for the ";" join in Fill.
            return taxIdSet.ToArray();
        }

        /// <summary>
        /// Reads the reporter multiplicity for the given experiment and passes it with that
        /// experiment's group parameters to the overload that writes the cells.
        /// </summary>
        private static void FillReporters(AbstractEvidence evidence, DorleRaParams mqpar, DataRow2 row, string exp)
        {
            int mult = mqpar.GetGroupParams(exp).ReporterMultiplicity;
            // A multiplicity of 0 passes this check, but the fill loop then runs zero times and
            // writes nothing.
            if (mult < 0)
            {
                return;
            }
            // The group parameters are looked up again for the same experiment to pass their
            // reporter settings along.
            GroupParams gp = mqpar.GetGroupParams(exp);
            FillReporters(mult, evidence, gp, row, mqpar);
        }

        /// <summary>
        /// Fills three blocks of reporter columns, numbered from 1 to match the names created in
        /// AddReporterColumns. This assumes each returned array has at least mult entries.
        /// </summary>
        private static void FillReporters(int mult, AbstractEvidence evidence, GroupParams gp, DataRow2 row, DorleRaParams mqpar)
        {
            // The three arrays come back through out parameters: corrected intensities, raw
            // intensities and per-channel counts. The filters and normalization come from the
            // group parameters and the reference channels.
            evidence.GetReporterIntensities(mult, out double[] intsCorr, out double[] ints, out int[] counts, gp.filterPif, gp.reporterPif, gp.reporterFraction, gp.reporterBasePeakRatio, gp.complementaryReporterType != ComplementaryReporterType.None, gp.reporterNormalization, mqpar.ReferenceChannels, gp.isobaricWeightExponent, DorleRaConstants.useFillTimesForRatioNormalization);
            // Index r is written as r + 1. For example, r = 0 fills "Reporter intensity corrected
            // 1", "Reporter intensity 1" and "Reporter intensity count 1".
            for (int r = 0; r < mult; r++)
            {
                DorleRaUtils.SetDouble(row, "Reporter intensity corrected " + (r + 1), intsCorr[r], 5);
                DorleRaUtils.SetDouble(row, "Reporter intensity " + (r + 1), ints[r], 5);
                // Counts are assigned as integers directly, without the rounding used for
                // intensities.
                row["Reporter intensity count " + (r + 1)] = counts[r];
            }
        }

        private static void FillNeucodeColumns(AbstractEvidence evidence, GroupParams gp, DataRow2 row)
        {
            // Only neuCode runs carry these intensities. For other run types the neuCode cells
            // stay empty.
            if (!Equals(gp.lcmsRunType, Data.RunTypes.LcmsRunTypes.neuCode))
            {
                return;
            }
            // Non-multiplet evidences, and multiplets without neuCode values, leave the row
            // untouched.
            MultipletEvidence m = evidence as MultipletEvidence;
            if (m?.neucodeIntensities == null)
            {
                return;
            }
            // An empty intensity array also returns early, so no neuCode cell is written for it.
            if (m.neucodeIntensities.Length == 0)
            {
                return;
            }
            // The labels are listed again, in consecutive order, from the evidence's own group
            // parameters.
            string[] labels = gp.GetNeucodeLabelsConsecutive();
            // Label i is paired with intensity i, in the same consecutive label order used when
            // the columns were created.
            for (int i = 0; i < labels.Length; i++)
            {
                string label = labels[i];
                // Each label's column gets the intensity at the same index, rounded to 5
                // significant digits by the shared setter.
                DorleRaUtils.SetDouble(row, "Neucode " + label, m.neucodeIntensities[i], 5);
            }
        }
    }
}
