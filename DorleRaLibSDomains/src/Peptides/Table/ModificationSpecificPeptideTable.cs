/*
 * Defines the modification-specific peptide table: one row per peptide form that differs by
 * modified sequence. The constructor and GetRowData serve an on-demand table whose rows come from
 * a session object. The static CreateColumns builds the column layout from the data provider's
 * features and the run parameters. The static Fill writes rows from CombinedData by column name,
 * so each name it writes must match one that CreateColumns produced. Both sides consult the same
 * switches (experiments, fractions, label multiplicity, reporter multiplicity, NeuCode, library
 * DIA, enzyme sets). A null experiment means the overall columns, and any other experiment gives
 * the same block with " <exp>" appended to each name.
 */
using BaseLibS.Num;
using BaseLibS.Table;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using MsLib.Search;
using MsLib.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Data;
using BaseLibS.Mol;

namespace DorleRaLibS.Domains.Peptides.Table
{
    /// <summary>
    /// Summary of PSMs grouped according to modified sequence.
    /// </summary>
    public class ModificationSpecificPeptideTable : VirtualDataTable
    {
        /// <summary>
        /// Source of both the row count and the row contents for the virtual table; assigned once
        /// in the constructor and never replaced.
        /// </summary>
        private readonly IModificationSpecificPeptideTableData serverSession;
        /// <summary>
        /// The row count is read from the session while the base is being constructed, before the
        /// field is assigned, so a null session fails here with a NullReferenceException rather
        /// than later in GetRowData.
        /// </summary>
        public ModificationSpecificPeptideTable(IModificationSpecificPeptideTableData serverSession) : base("Modification-specific peptides", "", serverSession.GetModifiedPeptideTableCount())
        {
            this.serverSession = serverSession;
        }
        /// <summary>
        /// Passes the row index straight through to the session; no range check is made here, so
        /// out-of-range handling is whatever the session does.
        /// </summary>
        public override object[] GetRowData(long row)
        {
            return serverSession.GetModifiedPeptideTableRow(row);
        }
        /// <summary>
        /// The order of the AddColumn calls below is the column order of the table. Every name
        /// added here must be spelled exactly as Fill and its helpers write it, including the "
        /// &lt;exp&gt;" suffix for per-experiment blocks, or the written values will not land in a
        /// declared column.
        /// </summary>
        public static void CreateColumns(ITable table, ICombinedDataProvider serverSession, DorleRaParams mqpar)
        {
            bool hasProtNames = serverSession.HasProteinNames;
            bool hasGeneNames = serverSession.HasGeneNames;
            // Internal modification labels; each becomes a "<label> site IDs" column near the end,
            // matching the loop over labels in Fill.
            string[] labels = serverSession.GetInternalModifications();
            char[] allAas = serverSession.AllAas;
            // Variable modification names are turned into indices so the column header can be
            // taken from Tables.ModificationList[t].Name, which is the same lookup Fill uses when
            // it writes the per-modification counts.
            ushort[] allVarModInds = Tables.FromStringsToInds(serverSession.AllVarMods);
            table.AddColumn("Sequence", 200, ColumnType.Text, "The identified AA sequence of the peptide.");
            // One integer column per amino acid letter the provider reports, for example 'K' gives
            // "K Count"; Fill walks the same AllAas array and counts that letter in the sequence.
            foreach (char aa in allAas)
            {
                table.AddColumn(aa.ToString() + " Count", 45, ColumnType.Integer, "The number of instances of the '" + aa + "' AA contained within the sequence. The value for this can reliably be determined in the case of SILAC partners based on the distance between the partners. These counts are used to solidify the peptide identification process.");
            }
            table.AddColumn("Modifications", 120, ColumnType.Text, "Post-translational modifications contained within the sequence. When no modifications exist, this is set to 'unmodified'.");
            table.AddColumn("Mass", 70, ColumnType.Double, "Charge corrected mass of the precursor ion.");
            table.AddColumn("Mass Fractional Part", 70, ColumnType.Double, "The values after the decimal point (ie value - floor(value)).");
            table.AddColumn("Protein Groups", 100, ColumnType.Text, "IDs of the protein groups to which this peptide belongs.");
            table.AddColumn("Proteins", 100, ColumnType.Text, "The identifiers of the proteins this particular peptide is associated with.");
            // Gene and protein name columns exist only when the provider has them; Fill tests the
            // matching flags on CombinedData before writing, so the two sides stay aligned.
            if (hasGeneNames)
                table.AddColumn("Gene Names", 80, ColumnType.Text, "Names of genes this peptide is associated with.");
            if (hasProtNames)
                table.AddColumn("Protein Names", 80, ColumnType.Text, "Names of proteins this peptide is associated with.");
            table.AddColumn("Unique (Groups)", 45, ColumnType.Flag, "When marked with '+', this particular peptide is unique to a single protein group in the proteinGroups file.");
            table.AddColumn("Unique (Proteins)", 45, ColumnType.Flag, "When marked with '+', this particular peptide is unique to a single protein sequence in the fasta file(s).");
            // Headers here are modification names, not indices, so two entries with the same name
            // would produce two columns with the same header.
            foreach (string modStr in allVarModInds.Select(t => Tables.ModificationList[t].Name))
            {
                table.AddColumn(modStr, 45, ColumnType.Integer, "Number of " + modStr + " on this peptide.");
            }
            // With more than one enzyme set, each set gets its own column named by its enzymes
            // joined with ';'; for a set {"A","B"} the header is "Missed cleavages (A;B)".
            // Otherwise one plain column is added, even when no enzyme set exists, in which case
            // Fill leaves it empty.
            if (serverSession.AllEnzymes.Length > 1)
            {
                foreach (EquatableArray<string> enzymeSet in serverSession.AllEnzymes)
                {
                    string enzymes = StringUtils.Concat(";", enzymeSet.Array);
                    table.AddColumn("Missed cleavages (" + enzymes + ")", 45, ColumnType.Integer, "Number of missed enzymatic cleavages.");
                }
            }
            else
            {
                table.AddColumn("Missed cleavages", 45, ColumnType.Integer, "Number of missed enzymatic cleavages.");
            }

            // Identification type is shown per experiment only when matching between runs is on
            // and experiments are defined; Fill applies the same two-part condition.
            if (mqpar.matchBetweenRuns && mqpar.HasExperiments)
            {
                string[] allExps = mqpar.AllExperimentValues;
                foreach (string exp in allExps)
                {
                    table.AddColumn("Identification type " + exp, 55, ColumnType.Text, "Indicates whether this experiment was identified by MS/MS or only by matching between runs.");
                }
            }
            // Fraction columns are a mean, a standard deviation, and one count column per distinct
            // fraction value, for example "Fraction 3".
            if (mqpar.HasFractions)
            {
                table.AddColumn("Fraction Average", 60, ColumnType.Double);
                table.AddColumn("Fraction Std. Dev.", 60, ColumnType.Double);
                short[] fractionValues = mqpar.AllFractionValues;
                foreach (short fr in fractionValues)
                {
                    table.AddColumn("Fraction " + fr, 35, ColumnType.Integer);
                }
            }
            if (mqpar.HasExperiments)
            {
                // The single prefix "Experiment" produces one count column per experiment named
                // "Experiment <exp>"; Fill builds names from the same one-element array.
                string[] expStrings = { "Experiment" };
                foreach (string p in expStrings)
                {
                    string[] allExps = mqpar.AllExperimentValues;
                    foreach (string exp in allExps)
                    {
                        table.AddColumn(p + " " + exp, 35, ColumnType.Integer, "Number of evidence entries for this 'Experiment'.");
                    }
                }
            }

            table.AddColumn("Retention time", 70, ColumnType.Double, "Retention time in minutes averaged over the evidence entries belonging to this modification-specific peptide.");
            table.AddColumn("Calibrated retention time", 70, ColumnType.Double, "Calibrated retention time averaged over the evidence entries belonging to this modification-specific peptide. Obviously this only makes sense if retention time recalibration has been performed which is the case when matching between run is selected.");
            table.AddColumn("Charges", 70, ColumnType.Text, "All charge states that have been observed.");
            table.AddColumn("PEP", 70, ColumnType.Double, "Posterior Error Probability of the identification. This value essentially operates as a p-value, where smaller is more significant.");
            table.AddColumn("MS/MS scan number", 50, ColumnType.Integer, "The RAW-file derived scan number of the MS/MS with the highest peptide identification score (the highest score is stored in the column 'Score').");
            table.AddColumn("Raw file", 120, ColumnType.Flag, "The name of the RAW-file the mass spectral data was derived from.");
            table.AddColumn("Score", 70, ColumnType.Double, "Andromeda score for the best identified among the associated MS/MS spectra.");
            table.AddColumn("Delta score", 70, ColumnType.Double, "Score difference to the second best identified peptide.");
            if (mqpar.HasLibraryDia)
            {
                table.AddColumn("Library indices", 70, ColumnType.List, "Zero-based indices of the library that this evidence has been identified from.");
                table.AddColumn("Majority library index", 70, ColumnType.Integer, "Most frequently occuring library index.");
            }
            table.AddColumn("Reverse", 50, ColumnType.Flag, "When marked with '+', this particular peptide was found to be part of a protein derived from the reversed part of the decoy database. These should be removed for further data analysis.");
            table.AddColumn("Potential contaminant", 50, ColumnType.Flag, "When marked with '+', this particular peptide was found to be part of a commonly occurring contaminant. These should be removed for further data analysis.");

            // Ratio columns come first for all files (null experiment), then repeated for each
            // experiment; AddRatioColumns adds nothing unless the multiplicity for that scope is 2
            // or 3.
            AddRatioColumns(mqpar, table, null);
            if (mqpar.HasExperiments)
            {
                string[] allExps = mqpar.AllExperimentValues;
                foreach (string exp in allExps)
                {
                    AddRatioColumns(mqpar, table, exp);
                }
            }
            // Reporter columns follow the same overall-then-per-experiment pattern; a negative
            // reporter multiplicity suppresses them for that scope.
            AddReporterColumns(mqpar, table, (string)null);
            if (mqpar.HasExperiments)
            {
                string[] allExps = mqpar.AllExperimentValues;
                foreach (string exp in allExps)
                {
                    AddReporterColumns(mqpar, table, exp);
                }
            }
            // Intensity columns follow the same pattern; they exist only for multiplicities 1, 2
            // and 3.
            AddIntensityColumns(mqpar, table, null);
            if (mqpar.HasExperiments)
            {
                string[] allExps = mqpar.AllExperimentValues;
                foreach (string exp in allExps)
                {
                    AddIntensityColumns(mqpar, table, exp);
                }
            }

            // NeuCode intensity columns are added only when NeuCode is configured; Fill checks the
            // same switch before writing them.
            if (mqpar.HasNeuCode)
            {
                AddNeucodeColumns(mqpar, table, null);
                if (mqpar.HasExperiments)
                {
                    string[] allExps = mqpar.AllExperimentValues;
                    foreach (string exp in allExps)
                    {
                        AddNeucodeColumns(mqpar, table, exp);
                    }
                }
            }
            // "id" is the zero-based loop position in Fill, so it depends on the order in which
            // CombinedData returns the peptides.
            table.AddColumn("id", 45, ColumnType.Integer, "A unique (consecutive) identifier for each row in the peptides table, which is used to cross-link the information in this table with the information stored in the other tables.");
            table.AddColumn("Protein group IDs", 45, ColumnType.Text, "The identifiers of the protein groups this peptide was linked to, referenced against the proteinGroups table.");
            table.AddColumn("Peptide ID", 45, ColumnType.Integer, "Identifier of the associated peptide sequence summary, which can be found in the file 'peptides.txt'.");
            table.AddColumn("Evidence IDs", 45, ColumnType.Text, "Identifier(s) for analyzed peptide evidence associated with the protein group referenced against the evidence table.");
            table.AddColumn("MS/MS IDs", 45, ColumnType.Text, "The identifiers of the MS/MS scans identifying this peptide, referenced against the msms table.");
            table.AddColumn("Best MS/MS", 45, ColumnType.Integer, "The identifier of the best (in terms of quality) MS/MS scan identifying this peptide, referenced against the msms table.");
            // One site-ID column per internal modification label, in label order; Fill writes them
            // by label name and label position.
            foreach (string mod in labels)
            {
                table.AddColumn(mod + " site IDs", 45, ColumnType.Text, "Identifier(s) for site(s) associated with this peptide, which show(s) evidence of the modification, referenced against the appropriate modification site file.");
            }
            // MS/MS Count is a Double column and FillMsmsCount writes it through SetDouble, so the
            // two types agree.
            table.AddColumn("MS/MS Count", 70, ColumnType.Double);
            table.AddColumn("Taxonomy IDs", 45, ColumnType.Text, "Taxonomy identifiers.");
        }
        /// <summary>
        /// Column names depend on the consecutive NeuCode label list of the NeuCode group;
        /// FillNeucodeIntensities rebuilds the same list and the same names, so the label order
        /// here must match what it writes.
        /// </summary>
        private static void AddNeucodeColumns(DorleRaParams mqpar, ITable table, string exp)
        {
            GroupParams gp = mqpar.GetNeucodeGroup();
            string[] labs = gp.GetNeucodeLabelsConsecutive();
            if (exp == null)
            {
                foreach (string lab in labs)
                {
                    table.AddColumn("Neucode " + lab, 70, ColumnType.Double);
                }
            }
            else
            {
                foreach (string lab in labs)
                {
                    table.AddColumn("Neucode " + lab + " " + exp, 70, ColumnType.Double);
                }
            }
        }
        /// <summary>
        /// Writes the MS/MS count under the name declared in CreateColumns; a null argument is
        /// passed to GetMsmsCount, which is the only scope this table uses for the count.
        /// </summary>
        private static void FillMsmsCount(ModificationSpecificPeptide pep, DataRow2 row)
        {
            row.SetDouble("MS/MS Count", pep.GetMsmsCount(null), 5);
        }
        /// <summary>
        /// A negative reporter multiplicity means no reporter channels for this scope and adds
        /// nothing; zero also adds nothing because the loops do not run. A null experiment picks
        /// the unsuffixed overload.
        /// </summary>
        private static void AddReporterColumns(DorleRaParams mqpar, ITable table, string exp)
        {
            int mult = mqpar.GetGroupParams(exp).ReporterMultiplicity;
            if (mult < 0)
            {
                return;
            }
            if (exp == null)
            {
                AddReporterColumns(mult, table);
            }
            else
            {
                AddReporterColumns(mult, table, exp);
            }
        }
        /// <summary>
        /// Columns are grouped by kind rather than by channel, and channel numbers are 1-based. For
        /// mult 2 the order is corrected 1, corrected 2, intensity 1, intensity 2, count 1, count
        /// 2.
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table)
        {
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity corrected " + (i + 1), 70, ColumnType.Double);
            }
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity " + (i + 1), 70, ColumnType.Double);
            }
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity count " + (i + 1), 70, ColumnType.Integer);
            }
        }
        /// <summary>
        /// Same three groups in the same order as the unsuffixed overload, with " &lt;exp&gt;"
        /// appended; FillReporterRatios with an experiment writes exactly these names.
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table, string exp)
        {
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity corrected " + (i + 1) + " " + exp, 70, ColumnType.Double);
            }
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity " + (i + 1) + " " + exp, 70, ColumnType.Double);
            }
            for (int i = 0; i < mult; i++)
            {
                table.AddColumn("Reporter intensity count " + (i + 1) + " " + exp, 70, ColumnType.Integer);
            }
        }
        /// <summary>
        /// Intensities come back as an array indexed by label position, so it must hold at least
        /// labs.Length values. The overall scope uses every file; a named experiment restricts the
        /// query to that experiment's file indices.
        /// </summary>
        private static void FillNeucodeIntensities(ModificationSpecificPeptide peptide, DataRow2 row, DorleRaParams mqpar, string exp)
        {
            GroupParams gp = mqpar.GetNeucodeGroup();
            string[] labs = gp.GetNeucodeLabelsConsecutive();
            if (exp == null)
            {
                double[] ints = peptide.GetNeucodeIntensities(labs.Length, 1);
                for (int i = 0; i < labs.Length; i++)
                {
                    row.SetDouble("Neucode " + labs[i], ints[i], 5);
                }
            }
            else
            {
                double[] ints = peptide.GetNeucodeIntensities(mqpar.GetFileIndices(exp), labs.Length, 1);
                for (int i = 0; i < labs.Length; i++)
                {
                    row.SetDouble("Neucode " + labs[i] + " " + exp, ints[i], 5);
                }
            }
        }
        /// <summary>
        /// Picks the fill routine by label multiplicity of the scope. Any value other than 1, 2 or
        /// 3 writes nothing, which matches AddIntensityColumns adding no intensity columns in that
        /// case.
        /// </summary>
        private static void FillIntensities(ModificationSpecificPeptide peptide, DataRow2 row, DorleRaParams mqpar, string exp)
        {
            int mult = mqpar.GetGroupParams(exp).Multiplicity;
            switch (mult)
            {
                case 1:
                    {
                        if (exp == null)
                        {
                            FillSingletIntensities(peptide, row);
                        }
                        else
                        {
                            FillSingletIntensities(peptide, row, mqpar, exp);
                        }
                        break;
                    }
                case 2:
                    {
                        if (exp == null)
                        {
                            FillDoubletIntensities(peptide, row);
                        }
                        else
                        {
                            FillDoubletIntensities(peptide, row, mqpar, exp);
                        }
                        break;
                    }
                case 3:
                    {
                        if (exp == null)
                        {
                            FillTripletIntensities(peptide, row);
                        }
                        else
                        {
                            FillTripletIntensities(peptide, row, mqpar, exp);
                        }
                        break;
                    }
            }
        }
        /// <summary>
        /// Only multiplicities 2 and 3 have ratios; a single-label scope gets no ratio values,
        /// mirroring AddRatioColumns.
        /// </summary>
        private static void FillRatios(ModificationSpecificPeptide peptide, DataRow2 row, DorleRaParams mqpar, string exp)
        {
            int mult = mqpar.GetGroupParams(exp).Multiplicity;
            switch (mult)
            {
                case 2:
                    {
                        if (exp == null)
                        {
                            FillDoubletRatios(peptide, row, mqpar);
                        }
                        else
                        {
                            FillDoubletRatios(peptide, row, exp, mqpar);
                        }
                        break;
                    }
                case 3:
                    {
                        if (exp == null)
                        {
                            FillTripletRatios(peptide, row, mqpar);
                        }
                        else
                        {
                            FillTripletRatios(peptide, row, exp, mqpar);
                        }
                        break;
                    }
            }
        }
        /// <summary>
        /// Declares ratio columns by multiplicity, with the same cases as FillRatios, so the
        /// declared and written ratio columns always come from the same branch for a given scope.
        /// </summary>
        private static void AddRatioColumns(DorleRaParams mqpar, ITable table, string exp)
        {
            int mult = mqpar.GetGroupParams(exp).Multiplicity;
            switch (mult)
            {
                case 2:
                    {
                        if (exp == null)
                        {
                            AddDoubletRatioColumns(table, mqpar);
                        }
                        else
                        {
                            AddDoubletRatioColumns(table, exp, mqpar);
                        }
                        break;
                    }
                case 3:
                    {
                        if (exp == null)
                        {
                            AddTripletRatioColumns(table, mqpar);
                        }
                        else
                        {
                            AddTripletRatioColumns(table, exp, mqpar);
                        }
                        break;
                    }
            }
        }
        /// <summary>
        /// Same dispatch as FillIntensities: 1 adds the total only, 2 adds total, L and H, 3 adds
        /// total, L, M and H.
        /// </summary>
        private static void AddIntensityColumns(DorleRaParams mqpar, ITable table, string exp)
        {
            int mult = mqpar.GetGroupParams(exp).Multiplicity;
            switch (mult)
            {
                case 1:
                    {
                        if (exp == null)
                        {
                            AddSingletIntensityColumns(table);
                        }
                        else
                        {
                            AddSingletIntensityColumns(table, exp);
                        }
                        break;
                    }
                case 2:
                    {
                        if (exp == null)
                        {
                            AddDoubletIntensityColumns(table);
                        }
                        else
                        {
                            AddDoubletIntensityColumns(table, exp);
                        }
                        break;
                    }
                case 3:
                    {
                        if (exp == null)
                        {
                            AddTripletIntensityColumns(table);
                        }
                        else
                        {
                            AddTripletIntensityColumns(table, exp);
                        }
                        break;
                    }
            }
        }
        /// <summary>
        /// Triplet layout per experiment: total, then light, medium and heavy, in that order.
        /// </summary>
        private static void AddTripletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Double,
                 "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L " + exp, 70, ColumnType.Double,
                 "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
            table.AddColumn("Intensity M " + exp, 70, ColumnType.Double,
                 "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the medium label partner.");
            table.AddColumn("Intensity H " + exp, 70, ColumnType.Double,
                 "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
        }
        /// <summary>
        /// Doublet layout has no M column; the heavy partner is the second label here.
        /// </summary>
        private static void AddDoubletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Double,
                 "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L " + exp, 70, ColumnType.Double,
                 "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
            table.AddColumn("Intensity H " + exp, 70, ColumnType.Double,
                 "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
        }
        private static void AddSingletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Double,
                 "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
        }
        private static void AddTripletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
            table.AddColumn("Intensity M", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the medium label partner.");
            table.AddColumn("Intensity H", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
        }
        private static void AddDoubletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
            table.AddColumn("Intensity H", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
        }
        private static void AddSingletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
        }

        /// <summary>
        /// Three ratio blocks per experiment (M/L, H/L, H/M), each holding raw, normalized,
        /// variability, count and iso-count columns, plus a type column only when advanced ratios
        /// are on. FillTripletRatios writes the type under the same condition.
        /// </summary>
        private static void AddTripletRatioColumns(ITable table, string exp, DorleRaParams mqpar)
        {
            table.AddColumn("Ratio M/L " + exp, 70, ColumnType.Double,
                "The ratio between two medium and light label partners.");
            table.AddColumn("Ratio M/L normalized " + exp, 70, ColumnType.Double,
                 "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio M/L variability [%] " + exp, 70, ColumnType.Double,
                 "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio M/L count " + exp, 50, ColumnType.Integer,
                 "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio M/L iso-count " + exp, 50, ColumnType.Integer,
                 "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio M/L type " + exp, 70, ColumnType.Text);
            }

            table.AddColumn("Ratio H/L " + exp, 70, ColumnType.Double,
                 "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized " + exp, 70, ColumnType.Double,
                 "Normalized ratio between two heavy and light label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio H/L variability [%] " + exp, 70, ColumnType.Double,
                 "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio H/L count " + exp, 50, ColumnType.Integer,
                 "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count " + exp, 50, ColumnType.Integer,
                 "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/L type " + exp, 70, ColumnType.Text);
            }

            table.AddColumn("Ratio H/M " + exp, 70, ColumnType.Double,
                 "The ratio between two heavy and medium label partners.");
            table.AddColumn("Ratio H/M normalized " + exp, 70, ColumnType.Double,
                 "Normalized ratio between two heavy and medium label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio H/M variability [%] " + exp, 70, ColumnType.Double,
                 "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio H/M count " + exp, 50, ColumnType.Integer,
                 "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/M iso-count " + exp, 50, ColumnType.Integer,
                 "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/M type " + exp, 70, ColumnType.Text);
            }
        }
        /// <summary>
        /// A doublet has only the H/L block, which FillDoubletRatios fills using label indices 1
        /// over 0.
        /// </summary>
        private static void AddDoubletRatioColumns(ITable table, string exp, DorleRaParams mqpar)
        {
            table.AddColumn("Ratio H/L " + exp, 70, ColumnType.Double,
                 "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized " + exp, 70, ColumnType.Double,
                 "Normalized ratio between two heavy and light label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio H/L variability [%] " + exp, 70, ColumnType.Double,
                 "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio H/L count " + exp, 50, ColumnType.Integer,
                 "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count " + exp, 50, ColumnType.Integer,
                 "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/L type " + exp, 70, ColumnType.Text);
            }
        }
        /// <summary>
        /// Unsuffixed triplet ratio block for the overall scope, laid out exactly like the
        /// per-experiment version.
        /// </summary>
        private static void AddTripletRatioColumns(ITable table, DorleRaParams mqpar)
        {
            table.AddColumn("Ratio M/L", 70, ColumnType.Double,
                "The ratio between two medium and light label partners.");
            table.AddColumn("Ratio M/L normalized", 70, ColumnType.Double,
                 "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio M/L variability [%]", 70, ColumnType.Double,
                 "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio M/L count", 50, ColumnType.Integer,
                 "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio M/L iso-count", 50, ColumnType.Integer,
                 "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio M/L type", 70, ColumnType.Text);
            }

            table.AddColumn("Ratio H/L", 70, ColumnType.Double,
                 "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized", 70, ColumnType.Double,
                 "Normalized ratio between two heavy and light label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio H/L variability [%]", 70, ColumnType.Double,
                 "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio H/L count", 50, ColumnType.Integer,
                 "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count", 50, ColumnType.Integer,
                 "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/L type", 70, ColumnType.Text);
            }

            table.AddColumn("Ratio H/M", 70, ColumnType.Double,
                 "The ratio between two heavy and medium label partners.");
            table.AddColumn("Ratio H/M normalized", 70, ColumnType.Double,
                 "Normalized ratio between two heavy and medium label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio H/M variability [%]", 70, ColumnType.Double,
                 "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio H/M count", 50, ColumnType.Integer,
                 "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/M iso-count", 50, ColumnType.Integer,
                 "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/M type", 70, ColumnType.Text);
            }
        }
        /// <summary>
        /// Unsuffixed doublet ratio block for the overall scope.
        /// </summary>
        private static void AddDoubletRatioColumns(ITable table, DorleRaParams mqpar)
        {
            table.AddColumn("Ratio H/L", 70, ColumnType.Double,
                "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized", 70, ColumnType.Double,
                 "Normalized ratio between two heavy and light label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio H/L variability [%]", 70, ColumnType.Double,
                 "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio H/L count", 50, ColumnType.Integer,
                 "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count", 50, ColumnType.Integer,
                 "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/L type", 70, ColumnType.Text);
            }
        }

        /// <summary>
        /// Fill the peptide table using the combined data class and the mqpar parameters.
        /// </summary>
        public static void Fill(IDataTable table, CombinedData combinedData, DorleRaParams mqpar)
        {
            // Clearing first means a second call replaces the rows instead of appending
            // duplicates.
            table.Clear();

            bool hasProtNames = combinedData.HasProteinNames;
            bool hasGeneNames = combinedData.HasGeneNames;
            // Indices of the variable modifications, used below to read each modification's count
            // and its column name.
            ushort[] allVarModInds = Tables.FromStringsToInds(combinedData.AllVarMods);
            char[] allAas = combinedData.AllAas;
            string[] labels = combinedData.GetInternalModifications();
            // modInds is aligned with labels by position, so modInds[j] is the modification id for
            // labels[j]; GetSiteIds relies on that pairing.
            ushort[] modInds = Tables.ToModificationIds(labels);

            // Each modification-specific peptide becomes one row, and its position i is also
            // written as the row's "id".
            for (int i = 0; i < combinedData.ModSpecificPeptideCount; i++)
            {
                var row = table.NewRow();
                // Returns the modification-specific peptide and, through the out parameter, its
                // underlying identified peptide; sequence, protein groups, uniqueness and
                // decoy/contaminant flags are read from pep, while quantities come from peptide.
                ModificationSpecificPeptide peptide = combinedData.GetModifiedPeptideAt(i, out IdentifiedPeptide pep);
                int[] ids = pep.ProteinGroupIds;
                // Peptide counts are stored negated so that an ascending order puts the groups
                // with the most peptides first. For groups with 2, 5 and 3 peptides the keys are
                // -2, -5, -3 and the order is the second, third, then first group.
                int[] nPeps = new int[ids.Length];
                ProteinGroup[] pgs = new ProteinGroup[ids.Length];
                for (int j = 0; j < ids.Length; j++)
                {
                    pgs[j] = combinedData.GetProteinGroupAt(ids[j]);
                    nPeps[j] = -pgs[j].PeptideIds.Length;
                }
                int[] order = ArrayUtils.Order(nPeps);
                // ids and pgs are reordered with the same permutation so each id stays paired with
                // its group object.
                ids = ArrayUtils.SubArray(ids, order);
                pgs = ArrayUtils.SubArray(pgs, order);
                // Taxonomy IDs are computed from the reordered groups, so they follow the
                // most-peptides-first order.
                int[] taxIds = EvidenceTable.GetTaxonomyIds(pgs);
                row["Taxonomy IDs"] = StringUtils.Concat(";", taxIds);
                row["id"] = i;
                // This column is written from pep.ProteinGroupIds as returned by the peptide, not
                // from the reordered ids used for "Protein Groups" below, so the two columns can
                // list the same groups in different orders.
                row["Protein group IDs"] = StringUtils.Concat(";", pep.ProteinGroupIds);
                row["Peptide ID"] = peptide.PeptideId;
                row["Evidence IDs"] = StringUtils.Concat(";", peptide.EvidenceIds);
                row["MS/MS IDs"] = StringUtils.Concat(";", peptide.MsmsIds);
                // A peptide can lack a best hit; then "Best MS/MS" stays unset for this row.
                MsmsHit bestMs2Hit = peptide.GetBestPeptideHit();
                if (bestMs2Hit != null)
                {
                    row["Best MS/MS"] = bestMs2Hit.Id;
                }
                // Label position j and modInds[j] are passed together so GetSiteIds can first
                // check the modification and then look up sites for that label.
                for (int j = 0; j < labels.Length; j++)
                {
                    row[labels[j] + " site IDs"] = StringUtils.Concat(";", GetSiteIds(peptide, j, modInds[j], combinedData));
                }
                string sequence = pep.Sequence;
                row["Sequence"] = sequence;
                foreach (char aa in allAas)
                {
                    // Counts occurrences of each letter in the plain sequence, matching the
                    // per-letter columns from CreateColumns.
                    row[aa.ToString() + " Count"] = MolUtil.CountAas(sequence, aa);
                }
                // A negative missed-cleavage value from GetMissedCleavages is not written, leaving
                // the cell empty. With no enzyme sets at all, neither branch runs and the plain
                // column stays empty.
                if (combinedData.AllEnzymes.Length > 1)
                {
                    foreach (EquatableArray<string> enzSet in combinedData.AllEnzymes)
                    {
                        int mc = pep.GetMissedCleavages(enzSet);
                        if (!(mc < 0))
                        {
                            row["Missed cleavages (" + StringUtils.Concat(";", enzSet.Array) + ")"] = mc;
                        }
                    }
                }
                else if (combinedData.AllEnzymes.Length != 0)
                {
                    int mc = pep.GetMissedCleavages(combinedData.AllEnzymes[0]);
                    if (!(mc < 0))
                    {
                        row["Missed cleavages"] = mc;
                    }
                }
                // The modification counts are rendered as one semicolon-joined string for the
                // "Modifications" column.
                row["Modifications"] = peptide.Counts.ToStringSemicolon();
                string[] fixedModifications = mqpar.GetCanonicalFixedMods();
                // Mass is the monoisotopic mass of the sequence with the canonical fixed
                // modifications, plus the peptide's DeltaMass for its variable modifications,
                // rounded to 8 significant digits.
                row["Mass"] = NumUtils.RoundSignificantDigits(AminoAcids.CalcMonoisotopicMass(pep.Sequence, fixedModifications) + peptide.DeltaMass, 8);
                // The fractional part is recomputed from the unrounded mass minus its floor, then
                // rounded. A mass of 1234.5678 gives 0.5678.
                row["Mass Fractional Part"] = NumUtils.RoundSignificantDigits(AminoAcids.CalcMonoisotopicMass(pep.Sequence, fixedModifications) + peptide.DeltaMass - Math.Floor(AminoAcids.CalcMonoisotopicMass(pep.Sequence, fixedModifications) + peptide.DeltaMass), 8);
                row["Protein Groups"] = StringUtils.Concat(";", ids);
                // Protein identifiers, names and genes are gathered by PeptideTable helpers from
                // the underlying peptide, so this table reports the same associations as the
                // peptide table.
                row["Proteins"] = StringUtils.Concat(";", PeptideTable.GetProteinIds(pep, combinedData));
                if (hasProtNames)
                {
                    row["Protein Names"] = StringUtils.Concat(";", PeptideTable.GetProteinNames(pep, combinedData));
                }
                if (hasGeneNames)
                {
                    row["Gene Names"] = StringUtils.Concat(";", PeptideTable.GetGeneNames(pep, combinedData));
                }
                // Uniqueness is written as the text "yes" or "no".
                row["Unique (Groups)"] = (pep.UniqueGroup ? "yes" : "no");
                row["Unique (Proteins)"] = (pep.UniqueProtein ? "yes" : "no");
                // One count per variable modification, written under the modification's name; a
                // peptide without that modification gets whatever count GetModificationCount
                // returns for it.
                foreach (ushort t in allVarModInds)
                {
                    row[Tables.ModificationList[t].Name] = peptide.Counts.GetModificationCount(t);
                }
                // Same condition as the column creation; each experiment's value comes from the
                // files that belong to it.
                if (mqpar.matchBetweenRuns && mqpar.HasExperiments)
                {
                    string[] allExps = mqpar.AllExperimentValues;
                    foreach (string exp in allExps)
                    {
                        row["Identification type " + exp] = GetIdentificationType(peptide, exp, mqpar);
                    }
                }

                // The evidence list feeds both the fraction statistics and the per-experiment
                // evidence counts below.
                List<AbstractEvidence> evidence = peptide.Evidence;
                if (mqpar.HasFractions)
                {
                    var fractionCounts = new Dictionary<int, double>();
                    double ifrsum = 0;
                    double ifrvar = 0;
                    int ifrcount = 0;

                    foreach (AbstractEvidence evi in evidence)
                    {
                        // Fractions are looked up by the evidence's raw file index. A file whose
                        // fraction is short.MaxValue is skipped, so it counts toward neither the
                        // fraction counts nor the mean and spread.
                        short fr2 = mqpar.Fractions[evi.RawFileIndex];
                        if (fr2 == short.MaxValue)
                        {
                            continue;
                        }
                        if (!fractionCounts.ContainsKey(fr2))
                        {
                            fractionCounts.Add(fr2, 0);
                        }
                        // Counts are held as doubles but only ever incremented by one, so the
                        // later Math.Round just converts whole numbers back to int.
                        fractionCounts[fr2]++;
                        ifrsum += fr2;
                        // fr2 * fr2 is computed in int after promotion from short; even 32767
                        // squared stays below int.MaxValue, so the product cannot overflow before
                        // it is added.
                        ifrvar += fr2 * fr2;
                        ifrcount++;
                    }
                    // Population standard deviation as sqrt(mean of squares minus square of mean).
                    // For fractions 1, 1, 3: mean 1.667, mean of squares 3.667, variance 0.889,
                    // deviation about 0.943.
                    if (ifrcount > 0)
                    {
                        ifrsum /= ifrcount;
                        ifrvar /= ifrcount;
                        ifrvar -= ifrsum * ifrsum;
                        ifrvar = Math.Sqrt(ifrvar);
                    }
                    else
                    {
                        // With no evidence in a usable fraction, both statistics are NaN instead
                        // of a division by zero.
                        ifrsum = double.NaN;
                        ifrvar = double.NaN;
                    }
                    row.SetDouble("Fraction Average", ifrsum, 3);
                    row.SetDouble("Fraction Std. Dev.", ifrvar, 3);
                    // Only fractions that actually occur are written; the other "Fraction N"
                    // columns stay unset for this row.
                    foreach (int f in fractionCounts.Keys)
                    {
                        row["Fraction " + f] = (int)Math.Round(fractionCounts[f]);
                    }
                }
                if (mqpar.HasExperiments)
                {
                    string[] expStrings = { "Experiment" };
                    foreach (string st in expStrings)
                    {
                        var experimentCounts = new Dictionary<string, double>();
                        foreach (AbstractEvidence evi in evidence)
                        {
                            // Experiments are looked up by raw file index; evidence from a file
                            // with a null experiment is skipped.
                            string ex = mqpar.Experiments[evi.RawFileIndex];
                            if (ex == null)
                            {
                                continue;
                            }
                            if (!experimentCounts.ContainsKey(ex))
                            {
                                experimentCounts.Add(ex, 0);
                            }
                            experimentCounts[ex]++;
                        }
                        // Only experiments present in this peptide's evidence get a count; the
                        // other experiment columns stay unset.
                        string[] allExps = experimentCounts.Keys.ToArray();
                        foreach (string ex in allExps)
                        {
                            row[st + " " + ex] = (int)Math.Round(experimentCounts[ex]);
                        }
                    }
                }
                // Retention times are rounded to 5 significant digits.
                row["Retention time"] = NumUtils.RoundSignificantDigits(peptide.RetentionTime, 5);
                row["Calibrated retention time"] = NumUtils.RoundSignificantDigits(peptide.CalibratedRetentionTime, 5);
                row["Charges"] = StringUtils.Concat(";", peptide.Charges);

                row["PEP"] = NumUtils.RoundSignificantDigits(peptide.GetPep(), 5);
                // Scan number and raw file name are taken from the same best hit as "Best MS/MS"
                // and are left unset when there is none.
                MsmsHit best = peptide.GetBestPeptideHit();
                if (best != null)
                {
                    row["MS/MS scan number"] = best.ScanNumber;
                    row["Raw file"] = mqpar.GetFileNameWithoutExtension(best.RawFileIndex);
                }
                row.SetDouble("Score", peptide.GetAndromedaScore(), 5);
                row.SetDouble("Delta score", peptide.GetAndromedaDelta(), 5);
                // Library columns are written only when library DIA is on, matching the condition
                // that created them.
                if (mqpar.HasLibraryDia)
                {
                    row["Library indices"] = peptide.LibraryIndices;
                    row["Majority library index"] = peptide.MajorityLibraryIndex;
                }

                // Ratios, reporters, intensities and NeuCode values are each filled for the
                // overall scope first and then per experiment, in the same order the column blocks
                // were created.
                FillRatios(peptide, row, mqpar, null);
                if (mqpar.HasExperiments)
                {
                    string[] allExps = mqpar.AllExperimentValues;
                    foreach (string exp in allExps)
                    {
                        FillRatios(peptide, row, mqpar, exp);
                    }
                }
                FillReporters(peptide, mqpar, row, null);
                if (mqpar.HasExperiments)
                {
                    string[] allExps = mqpar.AllExperimentValues;
                    foreach (string exp in allExps)
                    {
                        FillReporters(peptide, mqpar, row, exp);
                    }
                }
                FillIntensities(peptide, row, mqpar, null);
                if (mqpar.HasExperiments)
                {
                    string[] allExps = mqpar.AllExperimentValues;
                    foreach (string exp in allExps)
                    {
                        FillIntensities(peptide, row, mqpar, exp);
                    }
                }
                if (mqpar.HasNeuCode)
                {
                    FillNeucodeIntensities(peptide, row, mqpar, null);
                    if (mqpar.HasExperiments)
                    {
                        string[] allExps = mqpar.AllExperimentValues;
                        foreach (string exp in allExps)
                        {
                            FillNeucodeIntensities(peptide, row, mqpar, exp);
                        }
                    }
                }
                // Written for every row regardless of quantification settings, since the column is
                // always declared.
                FillMsmsCount(peptide, row);

                // Reverse and contaminant cells get "+" only when flagged; otherwise they are left
                // unset rather than written as a negative value.
                if (pep.Reverse)
                {
                    row["Reverse"] = "+";
                }
                if (pep.Contaminant)
                {
                    row["Potential contaminant"] = "+";
                }
                table.AddRow(row);
            }
        }
        /// <summary>
        /// Collects the experiment's file indices, asks the peptide how it was identified within
        /// them, and turns the result into text with the helper shared with the protein group
        /// table.
        /// </summary>
        private static string GetIdentificationType(ModificationSpecificPeptide peptide, string exp, DorleRaParams mqpar)
        {
            HashSet<int> allFileIndices = mqpar.GetFileIndices(exp);
            IdentificationType identificationType = peptide.GetIdentificationType(allFileIndices);
            return ProteinGroupTable.GetIdentificationTypeString(identificationType);
        }
        /// <summary>
        /// A negative reporter multiplicity writes nothing, mirroring AddReporterColumns; otherwise
        /// the group parameters of the scope supply the reporter settings.
        /// </summary>
        private static void FillReporters(ModificationSpecificPeptide group, DorleRaParams mqpar, DataRow2 row, string exp)
        {
            int mult = mqpar.GetGroupParams(exp).ReporterMultiplicity;
            if (mult < 0)
            {
            }
            else
            {
                GroupParams gp = mqpar.GetGroupParams(exp);
                if (exp == null)
                {
                    FillReporterRatios(mult, group, gp, row, mqpar);
                }
                else
                {
                    FillReporterRatios(mult, group, mqpar, gp, row, exp);
                }
            }
        }
        /// <summary>
        /// Reporter intensities over all files come back as three arrays indexed by channel 0 to
        /// mult-1, written to the 1-based column names. The filtering, correction and normalization
        /// options all come from the group parameters, plus the reference channels and the
        /// fill-time constant.
        /// </summary>
        private static void FillReporterRatios(int mult, ModificationSpecificPeptide peptide, GroupParams gp, DataRow2 row, DorleRaParams mqpar)
        {
            peptide.GetReporterIntensities(mult, out var correctedInts, out var uncorrectedInts, out var counts, gp.filterPif, gp.reporterPif, gp.reporterFraction, gp.reporterBasePeakRatio, gp.complementaryReporterType != ComplementaryReporterType.None, gp.reporterNormalization, mqpar.ReferenceChannels, gp.isobaricWeightExponent, DorleRaConstants.useFillTimesForRatioNormalization);
            for (int i = 0; i < mult; i++)
            {
                row.SetDouble("Reporter intensity corrected " + (i + 1), correctedInts[i], 5);
                row.SetDouble("Reporter intensity " + (i + 1), uncorrectedInts[i], 5);
                row["Reporter intensity count " + (i + 1)] = counts[i];
            }
        }
        /// <summary>
        /// Same as the overall version, but the reporter query is restricted to the experiment's
        /// file indices and the names carry the " &lt;exp&gt;" suffix.
        /// </summary>
        private static void FillReporterRatios(int mult, ModificationSpecificPeptide peptide, DorleRaParams mqpar, GroupParams gp, DataRow2 row, string exp)
        {
            HashSet<int> fileIndices = mqpar.GetFileIndices(exp);
            peptide.GetReporterIntensities(mult, fileIndices, out var correctedInts, out var uncorrectedInts, out var counts, gp.filterPif, gp.reporterPif, gp.reporterFraction, gp.reporterBasePeakRatio, gp.complementaryReporterType != ComplementaryReporterType.None, gp.reporterNormalization, mqpar.ReferenceChannels, gp.isobaricWeightExponent, DorleRaConstants.useFillTimesForRatioNormalization);
            for (int i = 0; i < mult; i++)
            {
                row.SetDouble("Reporter intensity corrected " + (i + 1) + " " + exp, correctedInts[i], 5);
                row.SetDouble("Reporter intensity " + (i + 1) + " " + exp, uncorrectedInts[i], 5);
                row["Reporter intensity count " + (i + 1) + " " + exp] = counts[i];
            }
        }
        /// <summary>
        /// The total is the sum of the three label intensities over the experiment's files. For L
        /// 100, M 50, H 25 the total is 175.
        /// </summary>
        private static void FillTripletIntensities(ModificationSpecificPeptide modPeptide, DataRow2 row, IFileIndexProvider mqpar, string exp)
        {
            row.SetDouble("Intensity " + exp, modPeptide.GetIntensity0(mqpar.GetFileIndices(exp)) +
                                               modPeptide.GetIntensity1(mqpar.GetFileIndices(exp)) +
                                               modPeptide.GetIntensity2(mqpar.GetFileIndices(exp)), 5);
            row.SetDouble("Intensity L " + exp, modPeptide.GetIntensity0(mqpar.GetFileIndices(exp)), 5);
            row.SetDouble("Intensity M " + exp, modPeptide.GetIntensity1(mqpar.GetFileIndices(exp)), 5);
            row.SetDouble("Intensity H " + exp, modPeptide.GetIntensity2(mqpar.GetFileIndices(exp)), 5);
        }
        /// <summary>
        /// Doublet total is light plus heavy, with the heavy partner read as the second label.
        /// </summary>
        private static void FillDoubletIntensities(ModificationSpecificPeptide modPeptide, DataRow2 row, IFileIndexProvider mqpar, string exp)
        {
            row.SetDouble("Intensity " + exp, modPeptide.GetIntensity0(mqpar.GetFileIndices(exp)) +
                                                   modPeptide.GetIntensity1(mqpar.GetFileIndices(exp)), 5);
            row.SetDouble("Intensity L " + exp, modPeptide.GetIntensity0(mqpar.GetFileIndices(exp)), 5);
            row.SetDouble("Intensity H " + exp, modPeptide.GetIntensity1(mqpar.GetFileIndices(exp)), 5);
        }
        /// <summary>
        /// A single-label scope has only the total, taken from the first label.
        /// </summary>
        private static void FillSingletIntensities(ModificationSpecificPeptide modPeptide, DataRow2 row, IFileIndexProvider mqpar, string exp)
        {
            row.SetDouble("Intensity " + exp, modPeptide.GetIntensity0(mqpar.GetFileIndices(exp)), 5);
        }
        /// <summary>
        /// Overall triplet values span all files; the total is again the sum of the three label
        /// values.
        /// </summary>
        private static void FillTripletIntensities(ModificationSpecificPeptide modPeptide, DataRow2 row)
        {
            row.SetDouble("Intensity L", modPeptide.GetIntensity0(), 5);
            row.SetDouble("Intensity M", modPeptide.GetIntensity1(), 5);
            row.SetDouble("Intensity H", modPeptide.GetIntensity2(), 5);
            row.SetDouble("Intensity", modPeptide.GetIntensity0() + modPeptide.GetIntensity1() + modPeptide.GetIntensity2(), 5);
        }
        /// <summary>
        /// Overall doublet: light, heavy, then their sum as the total.
        /// </summary>
        private static void FillDoubletIntensities(ModificationSpecificPeptide modPeptide, DataRow2 row)
        {
            row.SetDouble("Intensity L", modPeptide.GetIntensity0(), 5);
            row.SetDouble("Intensity H", modPeptide.GetIntensity1(), 5);
            row.SetDouble("Intensity", modPeptide.GetIntensity0() + modPeptide.GetIntensity1(), 5);
        }
        /// <summary>
        /// Overall singlet: the first label's intensity is the whole total.
        /// </summary>
        private static void FillSingletIntensities(ModificationSpecificPeptide modPeptide, DataRow2 row)
        {
            row.SetDouble("Intensity", modPeptide.GetIntensity0(), 5);
        }
        /// <summary>
        /// GetRatio takes a numerator and denominator label index; (1, 0) is M/L, (2, 0) is H/L and
        /// (2, 1) is H/M for a triplet. The first out value goes to the plain ratio column and the
        /// second to the normalized column.
        /// </summary>
        private static void FillTripletRatios(ModificationSpecificPeptide modPeptide, DataRow2 row, string exp, DorleRaParams mqpar)
        {
            // The initial values are placeholders; each GetRatio call overwrites all of its
            // outputs, and ratio, counts, stdev and type are reused across the three calls.
            double ratio0 = 0, ratio = 0;
            int repCount = 0, isoCount = 0;
            double stdev = 0;
            RatioEstimation type = default;
            modPeptide.GetRatio(out ratio0, out ratio, out repCount, out isoCount, out stdev, mqpar.GetFileIndices(exp), 1, 0, mqpar.advancedRatios, mqpar.pvalThres,
                out type);
            row.SetDouble("Ratio M/L " + exp, ratio0, 5);
            row.SetDouble("Ratio M/L normalized " + exp, ratio, 5);
            row.SetDouble("Ratio M/L variability [%] " + exp, stdev, 5);
            row["Ratio M/L count " + exp] = repCount;
            row["Ratio M/L iso-count " + exp] = isoCount;
            if (mqpar.advancedRatios)
            {
                row["Ratio M/L type " + exp] = ProteinGroupTable.RatioEstimationToString(type);
            }

            // H over L uses label indices 2 and 0 within the same experiment's files.
            double ratioHl = 0;
            modPeptide.GetRatio(out ratioHl, out ratio, out repCount, out isoCount, out stdev, mqpar.GetFileIndices(exp), 2, 0, mqpar.advancedRatios, mqpar.pvalThres,
                out type);
            row.SetDouble("Ratio H/L " + exp, ratioHl, 5);
            row.SetDouble("Ratio H/L normalized " + exp, ratio, 5);
            row.SetDouble("Ratio H/L variability [%] " + exp, stdev, 5);
            row["Ratio H/L count " + exp] = repCount;
            row["Ratio H/L iso-count " + exp] = isoCount;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/L type " + exp] = ProteinGroupTable.RatioEstimationToString(type);
            }

            // H over M uses label indices 2 and 1, the only ratio here whose denominator is not
            // the light label.
            double ratioHm = 0;
            modPeptide.GetRatio(out ratioHm, out ratio, out repCount, out isoCount, out stdev, mqpar.GetFileIndices(exp), 2, 1, mqpar.advancedRatios, mqpar.pvalThres,
                out type);
            row.SetDouble("Ratio H/M " + exp, ratioHm, 5);
            row.SetDouble("Ratio H/M normalized " + exp, ratio, 5);
            row.SetDouble("Ratio H/M variability [%] " + exp, stdev, 5);
            row["Ratio H/M count " + exp] = repCount;
            row["Ratio H/M iso-count " + exp] = isoCount;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/M type " + exp] = ProteinGroupTable.RatioEstimationToString(type);
            }
        }
        /// <summary>
        /// In a doublet, label index 1 is the heavy partner, so the same (1, 0) call that gives M/L
        /// in a triplet gives H/L here.
        /// </summary>
        private static void FillDoubletRatios(ModificationSpecificPeptide modPeptide, DataRow2 row, string exp, DorleRaParams mqpar)
        {
            double ratio0 = 0, ratio = 0;
            int repCount = 0, isoCount = 0;
            double stdev = 0;
            RatioEstimation type = default;
            modPeptide.GetRatio(out ratio0, out ratio, out repCount, out isoCount, out stdev, mqpar.GetFileIndices(exp), 1, 0, mqpar.advancedRatios, mqpar.pvalThres,
                out type);
            row.SetDouble("Ratio H/L " + exp, ratio0, 5);
            row.SetDouble("Ratio H/L normalized " + exp, ratio, 5);
            row.SetDouble("Ratio H/L variability [%] " + exp, stdev, 5);
            row["Ratio H/L count " + exp] = repCount;
            row["Ratio H/L iso-count " + exp] = isoCount;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/L type " + exp] = ProteinGroupTable.RatioEstimationToString(type);
            }
        }
        /// <summary>
        /// Overall triplet ratios use the overload without file indices and the same label pairs as
        /// the per-experiment version.
        /// </summary>
        private static void FillTripletRatios(ModificationSpecificPeptide modPeptide, DataRow2 row, DorleRaParams mqpar)
        {
            double ratio0 = 0, ratio = 0;
            int repCount = 0, isoCount = 0;
            double stdev = 0;
            RatioEstimation type = default;
            modPeptide.GetRatio(out ratio0, out ratio, out repCount, out isoCount, out stdev, 1, 0, mqpar.advancedRatios, mqpar.pvalThres, out type);
            row.SetDouble("Ratio M/L", ratio0, 5);
            row.SetDouble("Ratio M/L normalized", ratio, 5);
            row.SetDouble("Ratio M/L variability [%]", stdev, 5);
            row["Ratio M/L count"] = repCount;
            row["Ratio M/L iso-count"] = isoCount;
            if (mqpar.advancedRatios)
            {
                row["Ratio M/L type"] = ProteinGroupTable.RatioEstimationToString(type);
            }

            double ratioHl = 0;
            modPeptide.GetRatio(out ratioHl, out ratio, out repCount, out isoCount, out stdev, 2, 0, mqpar.advancedRatios, mqpar.pvalThres, out type);
            row.SetDouble("Ratio H/L", ratioHl, 5);
            row.SetDouble("Ratio H/L normalized", ratio, 5);
            row.SetDouble("Ratio H/L variability [%]", stdev, 5);
            row["Ratio H/L count"] = repCount;
            row["Ratio H/L iso-count"] = isoCount;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/L type"] = ProteinGroupTable.RatioEstimationToString(type);
            }

            double ratioHm = 0;
            modPeptide.GetRatio(out ratioHm, out ratio, out repCount, out isoCount, out stdev, 2, 1, mqpar.advancedRatios, mqpar.pvalThres, out type);
            row.SetDouble("Ratio H/M", ratioHm, 5);
            row.SetDouble("Ratio H/M normalized", ratio, 5);
            row.SetDouble("Ratio H/M variability [%]", stdev, 5);
            row["Ratio H/M count"] = repCount;
            row["Ratio H/M iso-count"] = isoCount;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/M type"] = ProteinGroupTable.RatioEstimationToString(type);
            }
        }
        /// <summary>
        /// Overall doublet ratio, heavy over light via label indices 1 and 0.
        /// </summary>
        private static void FillDoubletRatios(ModificationSpecificPeptide modPeptide, DataRow2 row, DorleRaParams mqpar)
        {
            double ratio0 = 0, ratio = 0;
            int repCount = 0, isoCount = 0;
            double stdev = 0;
            RatioEstimation type = default;
            modPeptide.GetRatio(out ratio0, out ratio, out repCount, out isoCount, out stdev, 1, 0, mqpar.advancedRatios, mqpar.pvalThres, out type);
            row.SetDouble("Ratio H/L", ratio0, 5);
            row.SetDouble("Ratio H/L normalized", ratio, 5);
            row.SetDouble("Ratio H/L variability [%]", stdev, 5);
            row["Ratio H/L count"] = repCount;
            row["Ratio H/L iso-count"] = isoCount;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/L type"] = ProteinGroupTable.RatioEstimationToString(type);
            }
        }
        /// <summary>
        /// A peptide without the given modification type gets an empty id array. Otherwise the site
        /// ids come from the underlying peptide at PeptideId, looked up by label position imod, so
        /// all modification forms of one peptide that carry the modification share the same site
        /// ids.
        /// </summary>
        public static int[] GetSiteIds(ModificationSpecificPeptide p, int imod, ushort type, CombinedData data)
        {
            if (!p.HasModification(type))
            {
                return new int[0];
            }
            return PeptideTable.GetSiteIds(data.GetPeptideAt(p.PeptideId), imod, data);
        }
    }
}
