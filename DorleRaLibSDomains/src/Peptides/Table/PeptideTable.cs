/*
 * Builds the "Peptides" output table: a lazily read table view, plus static code that defines its
 * columns and fills one row per identified peptide. CreateColumns and Fill must be used as a pair,
 * because Fill writes every value by column name and those names are built on both sides from the
 * same parameters, multiplicities and experiment lists. Each Add*Columns method has a Fill*
 * counterpart with the same branches, and per-experiment columns add " " plus the experiment name
 * to the combined column's name. Quantitative values come from evidence lists filtered by raw-file
 * set and by quantifiable modifications, then passed to ProteinRatiosAndSignificance or MaxLfq.
 * The public static helpers for protein, gene, site and razor lookups are usable on their own.
 */
using BaseLibS.Table;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using MsLib.Data.Evidence;
using MsLib.Data.Protein;
using MsLib.Data.Sites;
using MsLib.Data.Peptide;
using MsLib.Search;
using MsLib.Util;
using BaseLibS.Ms.Search;
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Num;
using MsLib.Data;
using A = BaseLibS.Mol.AminoAcids;
using NumUtils = BaseLibS.Num.NumUtils;

namespace DorleRaLibS.Domains.Peptides.Table
{
    /// <summary>
    /// The instance side only serves stored rows from a provider. The static side builds columns
    /// and rows for the ITable or IDataTable passed in, which need not be this instance.
    /// </summary>
    public class PeptideTable : VirtualDataTable
    {
        /// <summary>
        /// Half-width of both cleavage windows. It sets the window length (twice this value, 30),
        /// appears in the column descriptions, and is the cut-off below which GetWindow returns
        /// only padding. Changing it changes all three.
        /// </summary>
        private const int cleaveWindowHalf = 15;

        /// <summary>
        /// Supplies the row count once, at construction, and every row on demand afterwards.
        /// </summary>
        private readonly IPeptideTableDataProvider serverSession;

        /// <summary>
        /// The row count is fixed from the provider when the table is constructed; rows are fetched
        /// lazily through GetRowData.
        /// </summary>
        public PeptideTable(IPeptideTableDataProvider serverSession) : base("Peptides", "", serverSession.GetPeptideTableCount())
        {
            this.serverSession = serverSession;
        }

        /// <summary>
        /// Each call goes straight to the provider, with no caching here, so reading the same row
        /// twice asks the provider twice. The returned array must follow the column order set up by
        /// CreateColumns.
        /// </summary>
        public override object[] GetRowData(long row)
        {
            return serverSession.GetPeptideTableRow(row);
        }

        /// <summary>
        /// Defines every column once, conditional on the run parameters. Per-experiment blocks
        /// follow the combined block in AllExperimentValues order.
        /// </summary>
        public new static void CreateColumns(ITable table, ICombinedDataProvider combinedData, DorleRaParams mqpar)
        {
            // The order of this list decides the order of the "<mod> site IDs" columns added near
            // the end. Fill reads the list again from its own data object and indexes by position,
            // so both calls must return the same names in the same order.
            var modsAcc = combinedData.GetInternalModifications();
            // These flags gate the gene-name and protein-name columns. Fill reads the same two
            // flags, so a column exists exactly when Fill writes it.
            var hasProt = combinedData.HasProteinNames;
            var hasGenes = combinedData.HasGeneNames;

            table.Description = "The peptides table contains information on the identified peptides in the processed raw-files.";

            // Columns appear in the order of these AddColumn calls. Fill writes by name in a
            // different order, so reordering here changes only the layout, not the values.
            table.AddColumn("Sequence", 200, ColumnType.String,
                "The amino acid sequence of the identified peptide.");
            {
                // Both window columns are always created. Fill leaves them empty under DIA or when
                // the razor group has no forward protein sequence.
                table.AddColumn("N-term cleavage window", 45,
                    ColumnType.String, "Sequence window from -" + cleaveWindowHalf + " to " + cleaveWindowHalf +
                                       " around the N-terminal cleavage site of this peptide.");
                table.AddColumn("C-term cleavage window", 45,
                    ColumnType.String, "Sequence window from -" + cleaveWindowHalf + " to " + cleaveWindowHalf +
                                       " around the C-terminal cleavage site of this peptide.");
            }

            // The six residue columns hold single characters. The before/after pair needs a
            // protein sequence and falls back to "-", while the four positional columns come from
            // the peptide sequence alone.
            table.AddColumn("Amino acid before", 45,
                ColumnType.String, "The amino acid in the protein sequence before the peptide.");
            table.AddColumn("First amino acid", 45, ColumnType.String,
                "The amino acid in the first position of the peptide sequence.");
            table.AddColumn("Second amino acid", 45, ColumnType.String,
                "The amino acid in the first position of the peptide sequence.");
            table.AddColumn("Second last amino acid", 45, ColumnType.String,
                "The amino acid in the last position of the peptide sequence.");
            table.AddColumn("Last amino acid", 45, ColumnType.String,
                "The amino acid in the last position of the peptide sequence.");
            table.AddColumn("Amino acid after", 45,
                ColumnType.String, "The amino acid in the protein sequence after the peptide.");

            // Adds one integer column per single-letter amino acid, named "<aa> Count", in
            // A.SingleLetterAas order. Fill loops over the same array, so every count column gets
            // a value.
            var aas = A.SingleLetterAas;
            foreach (var aa in aas)
            {
                table.AddColumn(aa + " Count", 45, ColumnType.Integer, "The number of instances of the '" + aa + "' amino acid contained within the sequence.");
            }

            table.AddColumn("Length", 45, ColumnType.Integer,
                "The length of the sequence stored in the column \"Sequence\".");

            // The mutation columns depend only on the variation mode. Fill checks the same
            // condition before writing "Mutated" and "Mutation names".
            if (mqpar.variationMode != VariationMode.none)
            {
                table.AddColumn("Mutated", 45, ColumnType.String);
                table.AddColumn("Mutation names", 45, ColumnType.String);
            }

            // With more than one enzyme, each gets its own column, named by the ';'-joined enzyme
            // array. Fill builds the same name.
            if (combinedData.AllEnzymes.Length > 1)
            {
                foreach (var enz in combinedData.AllEnzymes)
                {
                    // The column suffix is the enzyme's Array joined with ';'. For an enzyme array
                    // of two names the column becomes "Missed cleavages (a;b)", built the same way
                    // in Fill.
                    var ens = BaseLibS.Util.StringUtils.Concat(";", enz.Array);
                    table.AddColumn("Missed cleavages (" + ens + ")", 45,
                        ColumnType.Integer,
                        "Number of missed enzymatic cleavages.");
                }
            }
            else
            {
                table.AddColumn("Missed cleavages", 45, ColumnType.Integer,
                    "Number of missed enzymatic cleavages.");
            }

            // Fill writes the monoisotopic mass with canonical fixed modifications applied,
            // rounded to 8 significant digits.
            table.AddColumn("Mass", 70, ColumnType.Double,
                "Monoisotopic mass of the peptide.");
            table.AddColumn("Proteins", 100, ColumnType.String,
                "Identifiers of proteins this peptide is associated with.");
            // Fill takes this from the razor group's first protein identifier. If no group claims
            // the peptide as razor, it uses the group with the most peptides.
            table.AddColumn("Leading razor protein", 100, ColumnType.String,
                "Identifier of the leading protein in the protein group which uses this peptide for quantification. (Either unique or razor.)");
            // Start and end are one-based and come from the first match of the peptide in the
            // razor group's first forward protein. They stay empty when there is no match or no
            // sequence.
            table.AddColumn("Start position", 100, ColumnType.Integer,
                "Position of the first amino acid of this peptide in the protein sequence. (one-based)");
            table.AddColumn("End position", 100, ColumnType.Integer,
                "Position of the last amino acid of this peptide in the protein sequence. (one-based)");
            if (hasGenes)
            {
                table.AddColumn("Gene names", 80, ColumnType.String,
                    "Names of genes this peptide is associated with.");
            }
            if (hasProt)
            {
                table.AddColumn("Protein names", 80, ColumnType.String,
                    "Names of proteins this peptide is associated with.");
            }
            // Although declared as Flag columns, these two are filled with "yes" or "no" rather
            // than "+".
            table.AddColumn("Unique (Groups)", 45, ColumnType.Flag,
                "When marked with '+', this particular peptide is unique to a single protein group in the proteinGroups file.");
            table.AddColumn("Unique (Proteins)", 45, ColumnType.Flag,
                "When marked with '+', this particular peptide is unique to a single protein sequence in the fasta file(s).");
            table.AddColumn("Charges", 70, ColumnType.String,
                "All charge states that have been observed.");
            // Fill rounds PEP to 5 significant digits. Score is set through SetDouble with the
            // same precision.
            table.AddColumn("PEP", 70, ColumnType.Double,
                "Posterior Error Probability of the identification. This value essentially operates as a p-value, where smaller is more significant.");
            table.AddColumn("Score", 70, ColumnType.Double,
                "Highest Andromeda score for the associated MS/MS spectra.");

            // Both library columns exist only for library-based DIA runs. Fill copies the
            // peptide's LibraryIndices and MajorityLibraryIndex unchanged.
            if (mqpar.HasLibraryDia)
            {
                table.AddColumn("Library indices", 70, ColumnType.StringMemo,
                    "Zero-based indices of the library that this evidence has been identified from.");
                table.AddColumn("Majority library index", 70,ColumnType.Integer,
                    "Most frequently occuring library index.");
            }

            // Needs both matching between runs and defined experiments. Fill repeats this exact
            // pair of checks before writing "Identification type <exp>".
            if (mqpar.matchBetweenRuns && mqpar.HasExperiments)
            {
                var expAll = mqpar.AllExperimentValues;
                foreach (var exp in expAll)
                {
                    table.AddColumn("Identification type " + exp, 55,
                        ColumnType.String,
                        "Indicates whether this experiment was identified by MS/MS or only by matching between runs.");
                }
            }

            // Adds average and standard deviation, then one integer column per configured fraction
            // value. Fill writes counts only for fractions that occur in the peptide's evidence.
            if (mqpar.HasFractions)
            {
                table.AddColumn("Fraction Average", 60, ColumnType.Double);
                table.AddColumn("Fraction Std. Dev.", 60, ColumnType.Double);
                var allFrc = mqpar.AllFractionValues;
                foreach (var frc in allFrc)
                {
                    table.AddColumn("Fraction " + frc, 35, ColumnType.Integer);
                }
            }

            if (mqpar.HasExperiments)
            {
                // A one-element category array makes the names "Experiment <exp>". Fill uses an
                // identical array, so the prefix has to change in both places together.
                var expecats = new[] { "Experiment" };
                foreach (var item in expecats)
                {
                    var expAll = mqpar.AllExperimentValues;
                    foreach (var exp in expAll)
                    {
                        table.AddColumn(item + " " + exp, 35,
                            ColumnType.Integer,
                            "Number of evidence entries for this 'Experiment'.");
                    }
                }
            }

            // The combined block is added first with a null experiment, then one block per
            // experiment in AllExperimentValues order. GetGroupParams(null) supplies the combined
            // multiplicity. Reporter, intensity and NeuCode blocks below follow the same pattern.
            AddRatioColumns(mqpar, table, null);
            if (mqpar.HasExperiments)
            {
                var expAll = mqpar.AllExperimentValues;
                foreach (var exp in expAll)
                {
                    AddRatioColumns(mqpar, table, exp);
                }
            }

            // The explicit cast makes the null argument a string experiment name. A null name
            // selects the unsuffixed column names.
            AddReporterColumns(mqpar, table, (string)null);
            if (mqpar.HasExperiments)
            {
                var expAll = mqpar.AllExperimentValues;
                foreach (var exp in expAll)
                {
                    AddReporterColumns(mqpar, table, exp);
                }
            }

            AddIntensityColumns(mqpar, table, null);
            if (mqpar.HasExperiments)
            {
                var expAll = mqpar.AllExperimentValues;
                foreach (var exp in expAll)
                {
                    AddIntensityColumns(mqpar, table, exp);
                }
            }

            // NeuCode columns, combined and per experiment, exist only when NeuCode is active.
            // Fill checks HasNeuCode in the same way.
            if (mqpar.HasNeuCode)
            {
                AddNeucodeColumns(mqpar, table, null);
                if (mqpar.HasExperiments)
                {
                    var expAll = mqpar.AllExperimentValues;
                    foreach (var exp in expAll)
                    {
                        AddNeucodeColumns(mqpar, table, exp);
                    }
                }
            }

            // Reverse and Potential contaminant get "+" when the peptide's flag is set and stay
            // empty otherwise.
            table.AddColumn("Reverse", 50, ColumnType.Flag,
                "When marked with '+', this particular peptide was found to be part of a protein derived from the reversed part of the decoy database. These should be removed for further data analysis.");
            table.AddColumn("Potential contaminant", 50, ColumnType.Flag,
                "When marked with '+', this particular peptide was found to be part of a commonly occurring contaminant. These should be removed for further data analysis.");
            // Fill stores the peptide's index in the combined data here, so id matches both the
            // row position and the index used for LFQ rows.
            table.AddColumn("id", 45, ColumnType.Integer,
                "A unique (consecutive) identifier for each row in the peptides table, which is used to cross-link the information in this table with the information stored in the other tables.");
            // Listed in Fill in descending order of group peptide count, so the largest group
            // comes first.
            table.AddColumn("Protein group IDs", 45, ColumnType.String,
                "The identifiers of the protein groups this peptide was linked to, referenced against the proteinGroups table.");
            table.AddColumn("Mod. peptide IDs", 45, ColumnType.String,
                "Identifier(s) for peptide sequence(s), associated with the peptide, referenced against the corresponding modified peptides table.");
            table.AddColumn("Evidence IDs", 45, ColumnType.String,
                "Identifier(s) for analyzed peptide evidence associated with the protein group referenced against the evidence table.");
            table.AddColumn("MS/MS IDs", 45, ColumnType.String,
                "The identifiers of the MS/MS scans identifying this peptide, referenced against the msms table.");
            // Empty when the peptide has no best hit.
            table.AddColumn("Best MS/MS", 45, ColumnType.Integer,
                "The identifier of the best (in terms of quality) MS/MS scan identifying this peptide, referenced against the msms table.");

            // One site-ID column per internal modification; Fill writes them by the same index
            // order.
            foreach (string s in modsAcc)
            {
                // One column per internal modification, in modsAcc order. Fill lists only sites in
                // the peptide's protein groups that also contain this peptide, with duplicates
                // removed.
                table.AddColumn(s + " site IDs", 45, ColumnType.String,
                    "Identifier(s) for site(s) associated with the protein group, which show(s) evidence of the modification, referenced against the appropriate modification site file.");
            }

            // Fill derives these from all of the peptide's protein groups through
            // EvidenceTable.GetTaxonomyIds and joins them with ';'.
            table.AddColumn("Taxonomy IDs", 45, ColumnType.String,
                "Taxonomy identifiers.");
            // Declared as Double, and Fill writes it through SetDouble with 5 significant digits,
            // even though it holds a count.
            table.AddColumn("MS/MS Count", 70, ColumnType.Double);
            // Fill writes both deuterium values exactly as GetDeuteriumFraction returns them, with
            // no rounding.
            if (mqpar.isotopeCalc)
            {
                table.AddColumn("Deuterium fraction (mass)", 70, ColumnType.Double);
                table.AddColumn("Deuterium fraction (ratio)", 70, ColumnType.Double);
            }


            // LFQ columns are added per experiment of each label-free result, with the
            // multiplicity looked up per experiment.
            var lfqq = combinedData.LabelFreeResult;
            // A null LabelFreeResult adds no LFQ columns. Otherwise each experiment of each
            // label-free result gets columns sized by that experiment's multiplicity.
            if (lfqq != null)
            {
                foreach (var lf in lfqq)
                {
                    var exps = lf.GetExperiments();
                    foreach (var exp in exps)
                    {
                        AddLfqColumns(mqpar, table, exp);
                    }
                }
            }
        }

        /// <summary>
        /// The multiplicity comes from the experiment's own group parameters, so experiments in one
        /// run can have different LFQ column counts.
        /// </summary>
        private static void AddLfqColumns(DorleRaParams mqpar, ITable table, string exp)
        {
            var mult = mqpar.GetGroupParams(exp).Multiplicity;
            // Multiplicities other than 1 to 3 add no LFQ columns, and FillLfq then writes
            // nothing.
            switch (mult)
            {
                case 1:
                    AddSingletLfqColumns(table, exp);
                    break;
                case 2:
                    AddDoubletLfqColumns(table, exp);
                    break;
                case 3:
                    AddTripletLfqColumns(table, exp);
                    break;
            }
        }

        /// <summary>
        /// Column order L, M, H matches label indices 0, 1 and 2, which FillTripletLfq reads from
        /// the LFQ result.
        /// </summary>
        private static void AddTripletLfqColumns(ITable table, string exp)
        {
            table.AddColumn("LFQ intensity L " + exp, 70, ColumnType.Double);
            table.AddColumn("LFQ intensity M " + exp, 70, ColumnType.Double);
            table.AddColumn("LFQ intensity H " + exp, 70, ColumnType.Double);
        }

        /// <summary>
        /// For doublets, L is label index 0 and H is label index 1. There is no M column.
        /// </summary>
        private static void AddDoubletLfqColumns(ITable table, string exp)
        {
            table.AddColumn("LFQ intensity L " + exp, 70, ColumnType.Double);
            table.AddColumn("LFQ intensity H " + exp, 70, ColumnType.Double);
        }

        /// <summary>
        /// The singlet name carries no label letter. Any exception from AddColumn is caught and
        /// dropped, so this method never throws. If the add fails, FillSingletLfq writes to a name
        /// that may not exist.
        /// </summary>
        private static void AddSingletLfqColumns(ITable table, string exp)
        {
            try
            {
                table.AddColumn("LFQ intensity " + exp, 70, ColumnType.Double);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes one count per peptide over all raw files. The value is rounded through SetDouble
        /// like the other doubles.
        /// </summary>
        private static void FillMsmsCount(IdentifiedPeptide pep, IProteinQuantData cdata, DorleRaParams mqpar, DataRow2 row)
        {
            // A null raw-file set makes GetMsmsEvidenceRestricted count MS/MS evidence from all
            // files.
            DorleRaUtils.SetDouble(row, "MS/MS Count", GetMsmsCount(pep, cdata, null, mqpar.restrictProteinQuantification), 5);
        }

        private static void AddReporterColumns(DorleRaParams mqpar, ITable table, string exp)
        {
            // A multiplicity of zero passes the check but adds nothing, because each loop in the
            // overloads runs zero times.
            var mult = mqpar.GetGroupParams(exp).ReporterMultiplicity;
            // A negative multiplicity adds no reporter columns; FillReporterIntensities skips the
            // same case.
            if (mult < 0)
            {
            }
            else if (exp == null)
            {
                AddReporterColumns(mult, table);
            }
            else
            {
                AddReporterColumns(mult, table, exp);
            }
        }

        /// <summary>
        /// Adds three blocks of mult columns each: all corrected intensities, then all uncorrected
        /// intensities, then all counts, numbered from 1. For mult 2 the order is corrected 1,
        /// corrected 2, intensity 1, intensity 2, count 1, count 2.
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table)
        {
            for (var k = 0; k < mult; k++)
            {
                table.AddColumn("Reporter intensity corrected " + (k + 1), 70,
                    ColumnType.Double);
            }
            for (var k = 0; k < mult; k++)
            {
                table.AddColumn("Reporter intensity " + (k + 1), 70, ColumnType.Double);
            }
            for (var k = 0; k < mult; k++)
            {
                table.AddColumn("Reporter intensity count " + (k + 1), 70, ColumnType.Integer);
            }
        }

        /// <summary>
        /// Same three blocks as the combined overload, with " " plus the experiment appended after
        /// the channel number, for example "Reporter intensity 3 Exp1".
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table, string exp)
        {
            for (var k = 0; k < mult; k++)
            {
                table.AddColumn("Reporter intensity corrected " + (k + 1) + " " + exp, 70,
                    ColumnType.Double);
            }
            for (var k = 0; k < mult; k++)
            {
                table.AddColumn("Reporter intensity " + (k + 1) + " " + exp, 70, ColumnType.Double);
            }
            for (var k = 0; k < mult; k++)
            {
                table.AddColumn("Reporter intensity count " + (k + 1) + " " + exp, 70, ColumnType.Integer);
            }
        }

        private static void AddNeucodeColumns(DorleRaParams mqpar, ITable table, string exp)
        {
            // One NeuCode group serves the combined block and every experiment, so all blocks get
            // the same label set.
            var gp = mqpar.GetNeucodeGroup();
            // Column names follow the consecutive label order, which FillNeucodeIntensities also
            // uses.
            var labs = gp.GetNeucodeLabelsConsecutive();
            if (exp == null)
            {
                foreach (var l in labs)
                {
                    table.AddColumn("Neucode " + l, 70, ColumnType.Double);
                }
            }
            else
            {
                foreach (var l in labs)
                {
                    table.AddColumn("Neucode " + l + " " + exp, 70, ColumnType.Double);
                }
            }
        }

        /// <summary>
        /// A null experiment selects the combined group parameters and the names without a suffix.
        /// Any other value appends " &lt;exp&gt;" to each name.
        /// </summary>
        private static void AddIntensityColumns(DorleRaParams mqpar, ITable table, string exp)
        {
            var mult = mqpar.GetGroupParams(exp).Multiplicity;
            // Multiplicities other than 1 to 3 add no intensity columns. FillIntensities uses the
            // same switch, so both sides stay aligned.
            switch (mult)
            {
                case 1:
                    if (exp == null)
                    {
                        AddSingletIntensityColumns(table);
                    }
                    else
                    {
                        AddSingletIntensityColumns(table, exp);
                    }
                    break;
                case 2:
                    if (exp == null)
                    {
                        AddDoubletIntensityColumns(table);
                    }
                    else
                    {
                        AddDoubletIntensityColumns(table, exp);
                    }
                    break;
                case 3:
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

        /// <summary>
        /// Every multiplicity adds a total "Intensity" column. Triplets also add L, M and H, which
        /// FillTripletIntensities fills from label indices 0, 1 and 2.
        /// </summary>
        private static void AddTripletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L " + exp, 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
            table.AddColumn("Intensity M " + exp, 70, ColumnType.Double ,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the medium label partner.");
            table.AddColumn("Intensity H " + exp, 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
        }

        /// <summary>
        /// Combined triplet intensities. Fill takes the per-label values from MaxLfq and the total
        /// from GetIntensity.
        /// </summary>
        private static void AddTripletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
            table.AddColumn("Intensity M", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the medium label partner.");
            table.AddColumn("Intensity H", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
        }

        /// <summary>
        /// Doublet per-experiment columns: total, L (label 0) and H (label 1).
        /// </summary>
        private static void AddDoubletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L " + exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
            table.AddColumn("Intensity H " + exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
        }

        /// <summary>
        /// Combined doublet columns. Fill reads label 0 into L and label 1 into H.
        /// </summary>
        private static void AddDoubletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
            table.AddColumn("Intensity H", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
        }

        /// <summary>
        /// A singlet experiment gets only the total intensity column.
        /// </summary>
        private static void AddSingletIntensityColumns(ITable table, string exp)
        {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
        }

        /// <summary>
        /// The combined singlet column is filled from MaxLfq label 0, not from the unlabelled
        /// total.
        /// </summary>
        private static void AddSingletIntensityColumns(ITable table)
        {
            table.AddColumn("Intensity", 70, ColumnType.Double,
                "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
        }

        /// <summary>
        /// Adds three label pairs, M/L, H/L and H/M. Each pair gets ratio, normalized ratio,
        /// variability, count and iso-count, plus a type column with advanced ratios: 15 columns,
        /// or 18. FillTripletRatios writes exactly these names.
        /// </summary>
        private static void AddTripletRatioColumns(ITable table, string exp, DorleRaParams mqpar) 
        {
            table.AddColumn("Ratio M/L " + exp, 70, ColumnType.Double,
                "The ratio between two medium and light label partners.");
            table.AddColumn("Ratio M/L normalized " + exp, 70, ColumnType.Double,
                "The ratio between two medium and light label partners.");
            table.AddColumn("Ratio M/L variability [%] " + exp, 70, ColumnType.Double,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio M/L count " + exp, 50, ColumnType.Integer,
                    "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio M/L iso-count " + exp, 50, ColumnType.Integer,
                    "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio M/L type " + exp, 70, ColumnType.String);
            }

            table.AddColumn("Ratio H/L " + exp, 70, ColumnType.Double,
                "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized " + exp, 70, ColumnType.Double,
                "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio H/L variability [%] " + exp, 70, ColumnType.Double,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio H/L count " + exp, 50, ColumnType.Integer,
                    "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count " + exp, 50, ColumnType.Integer,
                    "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/L type " + exp, 70, ColumnType.String);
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
                table.AddColumn("Ratio H/M type " + exp, 70, ColumnType.String);
            }
        }

        /// <summary>
        /// One pair, H/L: five columns, or six with advanced ratios. FillDoubletRatios reads it
        /// from label indices 1 and 0.
        /// </summary>
        private static void AddDoubletRatioColumns(ITable table, string exp, DorleRaParams mqpar)
        {
            table.AddColumn("Ratio H/L " + exp, 70, ColumnType.Double, "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized " + exp, 70, ColumnType.Double,
                "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio H/L variability [%] " + exp, 70, ColumnType.Double,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio H/L count " + exp, 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count " + exp, 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/L type " + exp, 70, ColumnType.String);
            }
        }

        /// <summary>
        /// Combined version of the triplet ratio block, with the same pairs and the same optional
        /// type columns but no experiment suffix.
        /// </summary>
        private static void AddTripletRatioColumns(ITable table, DorleRaParams mqpar)
        {
            table.AddColumn("Ratio M/L", 70, ColumnType.Double,
                "The ratio between two medium and light label partners.");
            table.AddColumn("Ratio M/L normalized", 70, ColumnType.Double,
                "Normalized ratio between two heavy and light label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio M/L variability [%]", 70, ColumnType.Double,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio M/L count", 50, ColumnType.Integer,
                            "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio M/L iso-count", 50, ColumnType.Integer,
                    "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio M/L type", 70, ColumnType.String);
            }

            table.AddColumn("Ratio H/L", 70, ColumnType.Double, "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized", 70, ColumnType.Double,
                "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio H/L variability [%]", 70, ColumnType.Double,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio H/L count", 50, ColumnType.Integer,
                            "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count", 50, ColumnType.Integer,
                    "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/L type", 70, ColumnType.String);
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
                table.AddColumn("Ratio H/M type", 70, ColumnType.String);
            }
        }

        /// <summary>
        /// Combined doublet ratio block. Its type column depends on the same advancedRatios flag
        /// that FillDoubletRatios checks.
        /// </summary>
        private static void AddDoubletRatioColumns(ITable table, DorleRaParams mqpar)
        {
            table.AddColumn("Ratio H/L", 70, ColumnType.Double, "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized", 70, ColumnType.Double,
                "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio H/L variability [%]", 70, ColumnType.Double,
                "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio H/L count", 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count", 50, ColumnType.Integer,
                "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (mqpar.advancedRatios)
            {
                table.AddColumn("Ratio H/L type", 70, ColumnType.String);
            }
        }

        /// <summary>
        /// Rebuilds the peptides table from scratch, one row per peptide, with the row index used
        /// as "id". Every key written here must match a column name from CreateColumns exactly,
        /// including the trailing " " + experiment suffix, or the write targets a column that does
        /// not exist.
        /// </summary>
        public static void Fill(IDataTable table, CombinedData cdata, BaseLibS.Ms.Data.Protein.ProteinSet proteinSet, DorleRaParams mqpar)
        {
            // Clearing first means rows from an earlier call are not kept alongside the new ones.
            table.Clear();

            var hasProt = cdata.HasProteinNames;
            var hasGenes = cdata.HasGeneNames;
            var modsAcc = cdata.GetInternalModifications();
            var lfqq = cdata.LabelFreeResult;

            // Rows are added in peptide index order, and i doubles as the "id" value and as the
            // LFQ row index.
            for (var i = 0; i < cdata.PeptideCount; i++)
            {
                var row = table.NewRow();
                var pep = cdata.GetPeptideAt(i);

                // Can be null, in which case "Best MS/MS" is left unset.
                var bestHit = pep.GetBestPeptideHit();

                // Sorted by descending peptide count of each group (see GetProteinGroupIds). The
                // fallback below relies on that order.
                var groupIds = GetProteinGroupIds(pep, cdata);
                var razorGroupId = GetRazorProteinGroupId(pep, cdata);
                // No razor group found: fall back to the first entry of groupIds. That list is
                // sorted by descending peptide count, so this is the group with the most peptides.
                // It assumes the peptide has at least one group.
                if (razorGroupId < 0)
                {
                    razorGroupId = groupIds[0];
                }

                // All of the peptide's groups are resolved here only to collect their taxonomy
                // identifiers.
                var protGroups = new ProteinGroup[groupIds.Length];
                for (var k = 0; k < groupIds.Length; k++)
                {
                    protGroups[k] = cdata.GetProteinGroupAt(groupIds[k]);
                }
                // The razor group provides the protein sequence for the windows and positions, and
                // its first protein becomes "Leading razor protein".
                var razorGroup = cdata.GetProteinGroupAt(razorGroupId);

                row["id"] = i;
                row["Protein group IDs"] = BaseLibS.Util.StringUtils.Concat(";", groupIds);
                // IDs are joined with ';' in the order the peptide holds them. An empty collection
                // gives an empty string, not a missing value.
                row["Mod. peptide IDs"] = BaseLibS.Util.StringUtils.Concat(";", pep.ModifiedPeptideIds);
                var owner = EvidenceTable.GetTaxonomyIds(protGroups);
                row["Taxonomy IDs"] = BaseLibS.Util.StringUtils.Concat(";", owner);
                row["Evidence IDs"] = BaseLibS.Util.StringUtils.Concat(";", pep.EvidenceIDs);
                row["MS/MS IDs"] = BaseLibS.Util.StringUtils.Concat(";", pep.MsmsIDs);
                if (bestHit != null)
                {
                    row["Best MS/MS"] = bestHit.Id;
                }
                // k is the modification index, used both to pick the column name and to select the
                // sites of that modification type.
                for (var k = 0; k < modsAcc.Length; k++)
                {
                    row[modsAcc[k] + " site IDs"] = BaseLibS.Util.StringUtils.Concat(";", GetSiteIds(pep, k, cdata));
                }
                var sequence = pep.Sequence;

                // Under DIA no protein sequence is looked up, so the before/after, window and
                // position columns are left empty.
                var protseq = mqpar.HasDia ? null : razorGroup.GetFirstForwardProteinSequence(proteinSet);
                if (protseq != null)
                {
                    // Only the first occurrence in the razor group's first forward protein is
                    // used, so a peptide that repeats within that protein reports the earliest
                    // position. A miss gives -1, which is handled by the checks below.
                    var pos = protseq.IndexOf(sequence, StringComparison.InvariantCulture);
                    // pos 0 means the peptide starts the protein, and -1 means it was not found;
                    // both give "-".
                    row["Amino acid before"] = pos <= 0 ? "-" : protseq[pos - 1].ToString();
                    // "-" is also used when the peptide ends exactly at the protein's C-terminus,
                    // because there is no following residue to report.
                    row["Amino acid after"] = pos < 0 || pos + sequence.Length >= protseq.Length ? "-" : protseq[pos + sequence.Length].ToString();
                    // Window spans 15 residues before the first peptide residue and 14 from it
                    // onward, 30 in total. With pos below 15, GetWindow pads the left side with
                    // underscores; a miss (pos -1) returns only underscores.
                    row["N-term cleavage window"] = GetWindow(pos - cleaveWindowHalf, cleaveWindowHalf * 2, protseq);
                    // Same 30-wide window, centred on the boundary after the last peptide residue.
                    row["C-term cleavage window"] = GetWindow(pos - cleaveWindowHalf + sequence.Length, cleaveWindowHalf * 2, protseq);
                    // Start and end positions stay empty when the peptide is not found. Start is
                    // one-based: pos 0 with length 7 gives 1 to 7.
                    if (pos >= 0)
                    {
                        row["Start position"] = pos + 1;
                        row["End position"] = pos + sequence.Length;
                    }
                }

                row["Sequence"] = sequence;
                // Indexing positions 1 and Length-2 requires sequences of at least two residues.
                row["First amino acid"] = sequence[0];
                row["Second amino acid"] = sequence[1];
                row["Second last amino acid"] = sequence[sequence.Length - 2];
                row["Last amino acid"] = sequence[sequence.Length - 1];

                // Each count is the number of occurrences of that residue letter in the unmodified
                // sequence. A letter that never occurs gets 0, not an empty cell.
                var aas = A.SingleLetterAas;
                for (var j = 0; j < aas.Length; j++)
                {
                    var aa = aas[j];
                    row[aa + " Count"] = MsLib.Util.MolUtil.CountAas(sequence, aa);
                }
                row["Length"] = sequence.Length;

                // A negative missed-cleavage value for an enzyme leaves that enzyme's column empty
                // rather than writing the number.
                if (cdata.AllEnzymes.Length > 1)
                {
                    foreach (var enz in cdata.AllEnzymes)
                    {
                        var mc = pep.GetMissedCleavages(enz);
                        if (mc >= 0)
                        {
                            var ens = BaseLibS.Util.StringUtils.Concat(";", enz.Array);
                            row["Missed cleavages (" + ens + ")"] = mc;
                        }
                    }
                }
                else if (cdata.AllEnzymes.Length > 0)
                {
                    var mc = pep.GetMissedCleavages(cdata.AllEnzymes[0]);
                    if (mc >= 0)
                    {
                        row["Missed cleavages"] = mc;
                    }
                }
                // Mass includes the canonical fixed modifications and is rounded to 8 significant
                // digits.
                row["Mass"] = NumUtils.RoundSignificantDigits(A.CalcMonoisotopicMass(pep.Sequence, mqpar.GetCanonicalFixedMods()), 8);
                // Unlike "Protein group IDs", this list comes from a HashSet, so its order is not
                // tied to group size.
                row["Proteins"] = BaseLibS.Util.StringUtils.Concat(";", GetProteinIds(pep, cdata));
                // Uses razorGroupId after the fallback, so it is never negative here and this
                // column is always written.
                row["Leading razor protein"] = cdata.GetProteinGroupAt(razorGroupId).ProteinIds[0];
                if (hasProt)
                {
                    // The names are joined with ';' and then passed through StringUtils.Replace
                    // with invalidR, so characters matched there are replaced in the stored text.
                    row["Protein names"] = BaseLibS.Util.StringUtils.Replace(BaseLibS.Util.StringUtils.Concat(";", GetProteinNames(pep, cdata)), BaseLibS.Util.StringUtils.invalidR);
                }
                if (hasGenes)
                {
                    row["Gene names"] = BaseLibS.Util.StringUtils.Replace(BaseLibS.Util.StringUtils.Concat(";", GetGeneNames(pep, cdata)), BaseLibS.Util.StringUtils.invalidR);
                }
                // These are Flag columns but are written as "yes"/"no", unlike Reverse and
                // Potential contaminant, which write "+".
                row["Unique (Groups)"] = pep.UniqueGroup ? "yes" : "no";
                row["Unique (Proteins)"] = pep.UniqueProtein ? "yes" : "no";
                // GetPep is rounded to 5 significant digits before it is stored.
                row["PEP"] = NumUtils.RoundSignificantDigits(pep.GetPep(), 5);

                if (mqpar.matchBetweenRuns && mqpar.HasExperiments)
                {
                    var expAll = mqpar.AllExperimentValues;
                    foreach (var exp in expAll)
                    {
                        // The identification type is decided from the raw files of that
                        // experiment, so the same peptide can be MS/MS-identified in one
                        // experiment and matched in another.
                        row["Identification type " + exp] = GetIdentificationType(pep, exp, mqpar);
                    }
                }

                // Charges are joined with ';' in the peptide's own order.
                row["Charges"] = BaseLibS.Util.StringUtils.Concat(";", pep.Charges);

                if (cdata.AllEnzymes.Length > 1)
                {
                    foreach (var enz in cdata.AllEnzymes)
                    {
                        var mc = pep.GetMissedCleavages(enz);
                        if (mc >= 0)
                        {
                            var ens = BaseLibS.Util.StringUtils.Concat(";", enz.Array);
                            row["Missed cleavages (" + ens + ")"] = mc;
                        }
                    }
                }
                else if (cdata.AllEnzymes.Length > 0)
                {
                    var mc = pep.GetMissedCleavages(cdata.AllEnzymes[0]);
                    if (mc >= 0)
                    {
                        row["Missed cleavages"] = mc;
                    }
                }
                // SetDouble handles the rounding to 5 significant digits.
                DorleRaUtils.SetDouble(row, "Score", pep.GetScore(), 5);

                if (mqpar.HasLibraryDia)
                {
                    row["Library indices"] = pep.LibraryIndices;
                    row["Majority library index"] = pep.MajorityLibraryIndex;
                }

                // Fraction and experiment counts use every evidence entry of the peptide, with no
                // quantifiable-modification restriction.
                var evi = pep.Evidence;
                if (mqpar.HasFractions)
                {
                    // Counts evidence per fraction. Raw files whose fraction is short.MaxValue are
                    // skipped, so they affect neither the counts nor the statistics.
                    var frac = new Dictionary<int, double>();
                    // mean and dev first hold the sum and the sum of squares. They are turned into
                    // the average and standard deviation only after the loop.
                    var mean = 0.0;
                    var dev = 0.0;
                    var cnt = 0;
                    foreach (var ev in evi)
                    {
                        // Fraction numbers are looked up by the evidence's raw-file index, so
                        // Fractions must cover every raw file used by the evidence.
                        var frc = mqpar.Fractions[ev.RawFileIndex];
                        if (frc == short.MaxValue)
                        {
                            continue;
                        }
                        if (!frac.ContainsKey(frc))
                        {
                            frac.Add(frc, 0);
                        }
                        // Counts are kept as doubles and rounded to int when written to the row.
                        frac[frc]++;
                        mean += frc;
                        dev += frc * frc;
                        cnt++;
                    }
                    if (cnt > 0)
                    {
                        // Population standard deviation as sqrt(E[x²] - mean²). For fractions 1,
                        // 1, 3: mean 5/3, E[x²] 11/3, variance 8/9, result about 0.943.
                        mean /= cnt;
                        dev /= cnt;
                        dev -= mean * mean;
                        dev = Math.Sqrt(dev);
                    }
                    else
                    {
                        // With no fractioned evidence, NaN is passed to SetDouble for both values.
                        mean = double.NaN;
                        dev = double.NaN;
                    }
                    DorleRaUtils.SetDouble(row, "Fraction Average", mean, 3);
                    DorleRaUtils.SetDouble(row, "Fraction Std. Dev.", dev, 3);
                    var frcAll = frac.Keys.ToArray();
                    // Only fractions that actually occur get a value; other "Fraction n" columns
                    // stay empty.
                    foreach (var frc in frcAll)
                    {
                        row["Fraction " + frc] = (int)Math.Round(frac[frc]);
                    }
                }

                if (mqpar.HasExperiments)
                {
                    var expecats = new[] { "Experiment" };
                    foreach (var item in expecats)
                    {
                        // One count per experiment name. Only experiments that actually occur
                        // become keys, so absent experiments leave their columns empty.
                        var expCounts = new Dictionary<string, double>();
                        var uniqCounts = new Dictionary<string, double>();
                        foreach (var ev in evi)
                        {
                            var isIdentified = pep.UniqueGroup;
                            // Experiment names are looked up by raw-file index, just like
                            // fractions.
                            var exp = mqpar.Experiments[ev.RawFileIndex];
                            // Raw files with no experiment assigned are not counted.
                            if (exp == null)
                            {
                                continue;
                            }
                            if (!expCounts.ContainsKey(exp))
                            {
                                expCounts.Add(exp, 0);
                            }
                            expCounts[exp]++;
                            if (isIdentified)
                            {
                                if (!uniqCounts.ContainsKey(exp))
                                {
                                    uniqCounts.Add(exp, 0);
                                }
                                uniqCounts[exp]++;
                            }
                        }
                        var expAll = expCounts.Keys.ToArray();
                        foreach (var exp in expAll)
                        {
                            // Only experiments with at least one evidence entry are written; the
                            // others stay empty.
                            row[item + " " + exp] = (int)Math.Round(expCounts[exp]);
                        }
                    }
                }


                // Each Fill* call below mirrors an Add*Columns call in CreateColumns: the combined
                // block first with a null experiment, then every experiment in
                // AllExperimentValues. Since writes are by name, the order here does not affect
                // the layout.
                FillRatios(pep, cdata, row, mqpar, null);
                if (mqpar.HasExperiments)
                {
                    var expAll = mqpar.AllExperimentValues;
                    foreach (var exp in expAll)
                    {
                        FillRatios(pep, cdata, row, mqpar, exp);
                    }
                }
                FillReporterIntensities(pep, cdata, mqpar, row, null);
                if (mqpar.HasExperiments)
                {
                    var expAll = mqpar.AllExperimentValues;
                    foreach (var exp in expAll)
                    {
                        FillReporterIntensities(pep, cdata, mqpar, row, exp);
                    }
                }
                FillIntensities(pep, cdata, row, mqpar, null);
                if (mqpar.HasExperiments)
                {
                    var expAll = mqpar.AllExperimentValues;
                    foreach (var exp in expAll)
                    {
                        FillIntensities(pep, cdata, row, mqpar, exp);
                    }
                }
                if (mqpar.HasNeuCode)
                {
                    FillNeucodeIntensities(pep, cdata, row, mqpar, null);
                    if (mqpar.HasExperiments)
                    {
                        var expAll = mqpar.AllExperimentValues;
                        foreach (var exp in expAll)
                        {
                            FillNeucodeIntensities(pep, cdata, row, mqpar, exp);
                        }
                    }
                }


                // Walks the same LFQ results and experiment lists that created the LFQ columns, so
                // each written name exists when the multiplicities agree.
                if (lfqq != null)
                {
                    foreach (var lf in lfqq)
                    {
                        var exps = lf.GetExperiments();
                        for (int k = 0; k < exps.Length; k++)
                        {
                            // i is the peptide index and k the experiment position within this LFQ
                            // result; both index into lf.GetPeptideRow.
                            FillLfq(row, exps, lf, i, k, mqpar, exps[k]);
                        }
                    }
                }
                // Counted from MS/MS evidence of all raw files, with the quantifiable-modification
                // restriction applied.
                FillMsmsCount(pep, cdata, mqpar, row);

                if (pep.Reverse)
                {
                    row["Reverse"] = "+";
                }
                if (pep.Contaminant)
                {
                    row["Potential contaminant"] = "+";
                }

                // "Mutated" is copied as the peptide's MutationString; only the names go through
                // Extract.
                if (mqpar.variationMode != VariationMode.none)
                {
                    row["Mutated"] = pep.MutationString;
                    // Mutation names are de-duplicated and empty names are dropped.
                    row["Mutation names"] = BaseLibS.Util.StringUtils.Concat(";", Extract(pep.MutationNames));
                }

                if (mqpar.isotopeCalc)
                {
                    double mass = 0;
                    double ratio = 0;
                    // Both outputs start at 0, but the out parameters are assigned by
                    // GetDeuteriumFraction, so the written values come from there.
                    pep.GetDeuteriumFraction(out mass, out ratio);
                    row["Deuterium fraction (mass)"] = mass;
                    row["Deuterium fraction (ratio)"] = ratio;
                }

                // The row is added only after every field is set. An exception thrown while
                // filling one peptide leaves earlier rows in place and stops the loop.
                table.AddRow(row);
            }
        }

        /// <summary>
        /// exp is always exps[k] at the call site. The multiplicity of that experiment picks how
        /// many LFQ label rows are read.
        /// </summary>
        private static void FillLfq(DataRow2 row, IList<string> exps, LabelFreeQuantResult lf, int i, int k,
            DorleRaParams mqpar, string exp)
        {
            var mult = mqpar.GetGroupParams(exp).Multiplicity;
            switch (mult)
            {
                case 1:
                    FillSingletLfq(row, exps, lf, i, k);
                    break;
                case 2:
                    FillDoubletLfq(row, exps, lf, i, k);
                    break;
                case 3:
                    FillTripletLfq(row, exps, lf, i, k);
                    break;
            }
        }

        /// <summary>
        /// GetPeptideRow(i, label) returns one value per experiment of this LFQ result, and [k]
        /// picks the experiment. Labels 0, 1 and 2 map to L, M and H.
        /// </summary>
        private static void FillTripletLfq(DataRow2 row, IList<string> exps, LabelFreeQuantResult lf, int i, int k)
        {
            DorleRaUtils.SetDouble(row, "LFQ intensity L " + exps[k], lf.GetPeptideRow(i, 0)[k], 5);
            DorleRaUtils.SetDouble(row, "LFQ intensity M " + exps[k], lf.GetPeptideRow(i, 1)[k], 5);
            DorleRaUtils.SetDouble(row, "LFQ intensity H " + exps[k], lf.GetPeptideRow(i, 2)[k], 5);
        }

        /// <summary>
        /// Doublet LFQ: label row 0 goes to L and label row 1 to H.
        /// </summary>
        private static void FillDoubletLfq(DataRow2 row, IList<string> exps, LabelFreeQuantResult lf, int i, int k)
        {
            DorleRaUtils.SetDouble(row, "LFQ intensity L " + exps[k], lf.GetPeptideRow(i, 0)[k], 5);
            DorleRaUtils.SetDouble(row, "LFQ intensity H " + exps[k], lf.GetPeptideRow(i, 1)[k], 5);
        }

        /// <summary>
        /// Singlet LFQ reads only label row 0, written under the unlabelled name.
        /// </summary>
        private static void FillSingletLfq(DataRow2 row, IList<string> exps, LabelFreeQuantResult lf, int i, int k)
        {
            DorleRaUtils.SetDouble(row, "LFQ intensity " + exps[k], lf.GetPeptideRow(i, 0)[k], 5);
        }

        /// <summary>
        /// Returns the distinct non-empty strings. Output order follows HashSet enumeration, not
        /// input order.
        /// </summary>
        private static string[] Extract(IEnumerable<string> x)
        {
            var set = new HashSet<string>();
            foreach (var s in x)
            {
                if (!string.IsNullOrEmpty(s))
                {
                    set.Add(s);
                }
            }
            return set.ToArray();
        }

        /// <summary>
        /// Limits the classification to the raw files of one experiment. The string comes from
        /// ProteinGroupTable, so both tables use the same wording.
        /// </summary>
        private static string GetIdentificationType(IdentifiedPeptide peptide, string exp, BasicParams mqpar)
        {
            IdentificationType itype = peptide.GetIdentificationType(mqpar.GetFileIndices(exp));
            return ProteinGroupTable.GetIdentificationTypeString(itype);
        }

        /// <summary>
        /// Returns a fixed-width slice of seq starting at start, padded with '_' past the
        /// C-terminal end and before the N-terminal start. A start below -cleaveWindowHalf returns
        /// len underscores and nothing from the sequence. For example, pos 5 gives start -10, so
        /// 10 underscores are followed by the first 20 residues. On the right side: with seq
        /// length 100, start 80 and len 30, num2 is 10, the substring is 20 residues, and 10
        /// underscores follow.
        /// </summary>
        private static string GetWindow(int start, int len, string seq)
        {
            if (start < -cleaveWindowHalf)
            {
                return BaseLibS.Util.StringUtils.Repeat('_', len);
            }

            int num1 = 0;
            int num2 = 0;
            // Left clipping: for start -10 and len 30, num1 becomes 10, len becomes 20 and start
            // becomes 0, giving 10 underscores before 20 residues.
            if (start < 0)
            {
                num1 = -start;
                len -= num1;
                start = 0;
            }
            // Right clipping: the part beyond the sequence end is counted into num2 and removed
            // from len, so Substring stays in bounds.
            if (start + len > seq.Length)
            {
                num2 = start + len - seq.Length;
                len = seq.Length - start;
            }
            // Substring is called only when start lies inside seq. Otherwise the middle part is
            // empty and only the padding is returned.
            string str = start >= seq.Length ? "" : seq.Substring(start, len);
            return BaseLibS.Util.StringUtils.Repeat('_', num1) + str + BaseLibS.Util.StringUtils.Repeat('_', num2);
        }

        private static void FillReporterIntensities(IdentifiedPeptide ipep, IProteinQuantData cdata, DorleRaParams mqpar,
            DataRow2 row, string exp)
        {
            // The reporter multiplicity is separate from the label multiplicity used for
            // intensities and ratios.
            int mult = mqpar.GetGroupParams(exp).ReporterMultiplicity;
            // A negative reporter multiplicity means no reporter columns were created, so nothing
            // is written.
            if (mult < 0)
            {
                return;
            }
            // The group parameters provide the PIF filter, the reporter thresholds, the
            // normalization and the weight exponent. Reference channels are taken from mqpar for
            // both the combined and per-experiment paths.
            var gp = mqpar.GetGroupParams(exp);
            if (exp == null)
            {
                FillReporterIntensities(mult, ipep, cdata, mqpar, gp, row);
            }
            else
            {
                FillReporterIntensities(mult, ipep, cdata, mqpar, gp, row, exp);
            }
        }

        /// <summary>
        /// Combined reporter values use MS/MS evidence from all raw files, because the overload
        /// called here passes a null file set on.
        /// </summary>
        private static void FillReporterIntensities(int mult, IdentifiedPeptide peptide, IProteinQuantData cdata,
            DorleRaParams mqpar, GroupParams gp, DataRow2 row)
        {
            double[] intens;
            double[] intensNotCorrected;
            int[] counts;
            // The last reporter flag passed is true whenever a complementary reporter type is set.
            // It fills the onMonoisotopeOnly parameter of GetReporterIntensities.
            GetReporterIntensities(peptide, mult, cdata, out intens, out intensNotCorrected, out counts,
                mqpar.restrictProteinQuantification,
                gp.filterPif,
                gp.reporterPif,
                gp.reporterFraction,
                gp.reporterBasePeakRatio,
                gp.complementaryReporterType != ComplementaryReporterType.None,
                gp.reporterNormalization,
                mqpar.ReferenceChannels,
                gp.isobaricWeightExponent);
            // intens, intensNotCorrected and counts must each hold at least mult entries.
            for (var k = 0; k < mult; k++)
            {
                DorleRaUtils.SetDouble(row, "Reporter intensity corrected " + (k + 1), intens[k], 5);
            }
            for (var k = 0; k < mult; k++)
            {
                DorleRaUtils.SetDouble(row, "Reporter intensity " + (k + 1), intensNotCorrected[k], 5);
            }
            for (var k = 0; k < mult; k++)
            {
                row["Reporter intensity count " + (k + 1)] = counts[k];
            }
        }

        /// <summary>
        /// Per-experiment reporter values: the same computation, limited to the raw files that
        /// GetFileIndices returns for exp.
        /// </summary>
        private static void FillReporterIntensities(int mult, IdentifiedPeptide peptide, IProteinQuantData cdata,
            DorleRaParams mqpar, GroupParams gp, DataRow2 row, string exp)
        {
            var rawFileIndices = mqpar.GetFileIndices(exp);
            double[] intens;
            double[] intensNotCorrected;
            int[] counts;

            GetReporterIntensities(peptide, mult, rawFileIndices, cdata, out intens, out intensNotCorrected, out counts,
                mqpar.restrictProteinQuantification,
                gp.filterPif,
                gp.reporterPif,
                gp.reporterFraction,
                gp.reporterBasePeakRatio,
                gp.complementaryReporterType != ComplementaryReporterType.None,
                gp.reporterNormalization,
                mqpar.ReferenceChannels,
                gp.isobaricWeightExponent);
            // The three arrays are read at indices 0 to mult-1, so GetReporterIntensities must
            // return at least mult entries in each.
            for (var k = 0; k < mult; k++)
            {
                DorleRaUtils.SetDouble(row, "Reporter intensity corrected " + (k + 1) + " " + exp, intens[k], 5);
            }
            for (var k = 0; k < mult; k++)
            {
                DorleRaUtils.SetDouble(row, "Reporter intensity " + (k + 1) + " " + exp, intensNotCorrected[k], 5);
            }
            for (var k = 0; k < mult; k++)
            {
                row["Reporter intensity count " + (k + 1) + " " + exp] = counts[k];
            }
        }

        private static void FillNeucodeIntensities(IdentifiedPeptide peptide, IProteinQuantData cdata, DataRow2 row, DorleRaParams mqpar, string exp)
        {
            var gp = mqpar.GetNeucodeGroup();
            // Labels are taken in consecutive order, the same order AddNeucodeColumns used for the
            // names, so data[k] lands in the column for labs[k].
            var labs = gp.GetNeucodeLabelsConsecutive();
            if (exp == null)
            {
                // The last argument of 1 is passed through as minRatioCount. Results are indexed
                // in the consecutive label order used for the column names.
                var data = GetNeucodeIntensities(peptide, cdata, labs.Length, mqpar.restrictProteinQuantification, 1);
                for (var k = 0; k < labs.Length; k++)
                {
                    DorleRaUtils.SetDouble(row, "Neucode " + labs[k], data[k], 5);
                }
            }
            else
            {
                // The per-experiment path takes multiplet evidence from that experiment's raw
                // files, while the combined path casts LFQ evidence from MaxLfq.
                var data = GetNeucodeIntensities(peptide, cdata, mqpar.GetFileIndices(exp), labs.Length, mqpar.restrictProteinQuantification, 1);
                for (var k = 0; k < labs.Length; k++)
                {
                    DorleRaUtils.SetDouble(row, "Neucode " + labs[k] + " " + exp, data[k], 5);
                }
            }
        }

        private static void FillIntensities(IdentifiedPeptide peptide, IProteinQuantData cdata, DataRow2 row, DorleRaParams mqpar, string exp)
        {
            // Uses the same multiplicity switch as AddIntensityColumns. Multiplicities other than
            // 1 to 3 write nothing.
            var mult = mqpar.GetGroupParams(exp).Multiplicity;
            switch (mult)
            {
                case 1:
                    if (exp == null)
                    {
                        FillSingletIntensities(peptide, cdata, row, mqpar);
                    }
                    else
                    {
                        FillSingletIntensities(peptide, cdata, row, mqpar, exp);
                    }
                    break;
                case 2:
                    if (exp == null)
                    {
                        FillDoubletIntensities(peptide, cdata, row, mqpar);
                    }
                    else
                    {
                        FillDoubletIntensities(peptide, cdata, row, mqpar, exp);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        FillTripletIntensities(peptide, cdata, row, mqpar);
                    }
                    else
                    {
                        FillTripletIntensities(peptide, cdata, row, mqpar, exp);
                    }
                    break;
            }
        }

        private static void FillRatios(IdentifiedPeptide peptide, IProteinQuantData cdata, DataRow2 row, DorleRaParams mqpar, string exp)
        {
            var mult = mqpar.GetGroupParams(exp).Multiplicity;
            // Singlets have no ratio columns, so only multiplicities 2 and 3 are filled.
            switch (mult)
            {
                case 2:
                    if (exp == null)
                    {
                        FillDoubletRatios(peptide, cdata, row, mqpar);
                    }
                    else
                    {
                        FillDoubletRatios(peptide, cdata, row, mqpar, exp);
                    }
                    break;
                case 3:
                    if (exp == null)
                    {
                        FillTripletRatios(peptide, cdata, row, mqpar);
                    }
                    else
                    {
                        FillTripletRatios(peptide, cdata, row, mqpar, exp);
                    }
                    break;
            }
        }

        private static void AddRatioColumns(DorleRaParams mqpar, ITable table, string exp)
        {
            var mult = mqpar.GetGroupParams(exp).Multiplicity;
            // Ratio columns exist only for multiplicity 2 or 3, matching FillRatios.
            switch (mult)
            {
                case 2:
                    if (exp == null)
                    {
                        AddDoubletRatioColumns(table, mqpar);
                    }
                    else
                    {
                        AddDoubletRatioColumns(table, exp, mqpar);
                    }
                    break;
                case 3:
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

        /// <summary>
        /// All four values use the experiment's raw-file set. The total uses the overload without a
        /// label index, and L, M and H use labels 0, 1 and 2.
        /// </summary>
        private static void FillTripletIntensities(IdentifiedPeptide peptide, IProteinQuantData combinedData, DataRow2 row, DorleRaParams mqpar, string exp)
        {
            DorleRaUtils.SetDouble(row, "Intensity " + exp, GetIntensity(peptide, combinedData, mqpar.GetFileIndices(exp), mqpar.restrictProteinQuantification), 5);
            DorleRaUtils.SetDouble(row, "Intensity L " + exp, GetIntensity(peptide, combinedData, mqpar.GetFileIndices(exp), 0, mqpar.restrictProteinQuantification), 5);
            DorleRaUtils.SetDouble(row, "Intensity M " + exp, GetIntensity(peptide, combinedData, mqpar.GetFileIndices(exp), 1, mqpar.restrictProteinQuantification), 5);
            DorleRaUtils.SetDouble(row, "Intensity H " + exp, GetIntensity(peptide, combinedData, mqpar.GetFileIndices(exp), 2, mqpar.restrictProteinQuantification), 5);
        }
        /// <summary>
        /// Doublet per experiment: total, then labels 0 and 1 written as L and H.
        /// </summary>
        private static void FillDoubletIntensities(IdentifiedPeptide peptide, IProteinQuantData combinedData, DataRow2 row, DorleRaParams mqpar, string exp)
        {
            DorleRaUtils.SetDouble(row, "Intensity " + exp, GetIntensity(peptide, combinedData, mqpar.GetFileIndices(exp), mqpar.restrictProteinQuantification), 5);
            DorleRaUtils.SetDouble(row, "Intensity L " + exp, GetIntensity(peptide, combinedData, mqpar.GetFileIndices(exp), 0, mqpar.restrictProteinQuantification), 5);
            DorleRaUtils.SetDouble(row, "Intensity H " + exp, GetIntensity(peptide, combinedData, mqpar.GetFileIndices(exp), 1, mqpar.restrictProteinQuantification), 5);
        }
        /// <summary>
        /// The singlet per-experiment value is label 0 over the experiment's raw files, written
        /// under the plain "Intensity &lt;exp&gt;" name.
        /// </summary>
        private static void FillSingletIntensities(IdentifiedPeptide peptide, IProteinQuantData combinedData, DataRow2 row, DorleRaParams mqpar, string exp)
        {
            DorleRaUtils.SetDouble(row, "Intensity " + exp, GetIntensity(peptide, combinedData, mqpar.GetFileIndices(exp), 0, mqpar.restrictProteinQuantification), 5);
        }

        private static void FillTripletIntensities(IdentifiedPeptide peptide, IProteinQuantData combinedData, DataRow2 row, DorleRaParams mqpar)
        {
            // Per-label values come from MaxLfq, while the total uses this class's GetIntensity.
            // Label index 0 is L, 1 is M and 2 is H.
            DorleRaUtils.SetDouble(row, "Intensity L", MaxLfq.GetIntensity(peptide, combinedData, 0, mqpar.restrictProteinQuantification), 5);
            DorleRaUtils.SetDouble(row, "Intensity M", MaxLfq.GetIntensity(peptide, combinedData, 1, mqpar.restrictProteinQuantification), 5);
            DorleRaUtils.SetDouble(row, "Intensity H", MaxLfq.GetIntensity(peptide, combinedData, 2, mqpar.restrictProteinQuantification), 5);
            DorleRaUtils.SetDouble(row, "Intensity", GetIntensity(peptide, combinedData, mqpar.restrictProteinQuantification), 5);
        }

        /// <summary>
        /// The total comes from GetIntensity over all raw files, and the two labels come from
        /// MaxLfq.
        /// </summary>
        private static void FillDoubletIntensities(IdentifiedPeptide peptide, IProteinQuantData combinedData, DataRow2 row, DorleRaParams mqpar)
        {
            DorleRaUtils.SetDouble(row, "Intensity", GetIntensity(peptide, combinedData, mqpar.restrictProteinQuantification), 5);
            DorleRaUtils.SetDouble(row, "Intensity L", MaxLfq.GetIntensity(peptide, combinedData, 0, mqpar.restrictProteinQuantification), 5);
            DorleRaUtils.SetDouble(row, "Intensity H", MaxLfq.GetIntensity(peptide, combinedData, 1, mqpar.restrictProteinQuantification), 5);
        }

        /// <summary>
        /// The combined singlet intensity is MaxLfq's label-0 intensity.
        /// </summary>
        private static void FillSingletIntensities(IdentifiedPeptide peptide, IProteinQuantData combinedData, DataRow2 row, DorleRaParams mqpar)
        {
            DorleRaUtils.SetDouble(row, "Intensity", MaxLfq.GetIntensity(peptide, combinedData, 0, mqpar.restrictProteinQuantification), 5);
        }

        /// <summary>
        /// Label pairs (1,0), (2,0) and (2,1) give M/L, H/L and H/M. Each GetRatio call is limited
        /// to the experiment's raw files.
        /// </summary>
        private static void FillTripletRatios(IdentifiedPeptide peptide, IProteinQuantData combinedData, DataRow2 row, DorleRaParams mqpar, string exp)
        {
            double ratio;
            double normRatio;
            int count;
            int isoCount;
            double dev;
            RatioEstimation ratioEstimation;
            // normRatio, count, isoCount, dev and ratioEstimation are reused across the three
            // calls. Each set is written before the next call overwrites it.
            GetRatio(peptide, combinedData, out ratio, out normRatio, out count, out isoCount, out dev, mqpar.GetFileIndices(exp), 1, 0, mqpar.restrictProteinQuantification, mqpar.advancedRatios, mqpar.pvalThres, out ratioEstimation);
            DorleRaUtils.SetDouble(row, "Ratio M/L " + exp, ratio, 5);
            DorleRaUtils.SetDouble(row, "Ratio M/L normalized " + exp, normRatio, 5);
            DorleRaUtils.SetDouble(row, "Ratio M/L variability [%] " + exp, dev, 5);
            row["Ratio M/L count " + exp] = count;
            row["Ratio M/L iso-count " + exp] = isoCount;
            if (mqpar.advancedRatios)
            {
                row["Ratio M/L type " + exp] = ProteinGroupTable.RatioEstimationToString(ratioEstimation);
            }
            double ratio2;
            GetRatio(peptide, combinedData, out ratio2, out normRatio, out count, out isoCount, out dev, mqpar.GetFileIndices(exp), 2, 0, mqpar.restrictProteinQuantification, mqpar.advancedRatios, mqpar.pvalThres, out ratioEstimation);
            DorleRaUtils.SetDouble(row, "Ratio H/L " + exp, ratio2, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/L normalized " + exp, normRatio, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/L variability [%] " + exp, dev, 5);
            row["Ratio H/L count " + exp] = count;
            row["Ratio H/L iso-count " + exp] = isoCount;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/L type " + exp] = ProteinGroupTable.RatioEstimationToString(ratioEstimation);
            }
            double ratio3;
            GetRatio(peptide, combinedData, out ratio3, out normRatio, out count, out isoCount, out dev, mqpar.GetFileIndices(exp), 2, 1, mqpar.restrictProteinQuantification, mqpar.advancedRatios, mqpar.pvalThres, out ratioEstimation);
            DorleRaUtils.SetDouble(row, "Ratio H/M " + exp, ratio3, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/M normalized " + exp, normRatio, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/M variability [%] " + exp, dev, 5);
            row["Ratio H/M count " + exp] = count;
            row["Ratio H/M iso-count " + exp] = isoCount;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/M type " + exp] = ProteinGroupTable.RatioEstimationToString(ratioEstimation);
            }
        }

        /// <summary>
        /// In a doublet, label 1 is heavy, so the pair (1,0) is written as H/L.
        /// </summary>
        private static void FillDoubletRatios(IdentifiedPeptide peptide, IProteinQuantData combinedData, DataRow2 row, DorleRaParams mqpar, string exp)
        {
            double ratio;
            double normRatio;
            int count;
            int isoCount;
            double dev;
            RatioEstimation ratioEstimation;
            GetRatio(peptide, combinedData, out ratio, out normRatio, out count, out isoCount, out dev, mqpar.GetFileIndices(exp), 1, 0, mqpar.restrictProteinQuantification, mqpar.advancedRatios, mqpar.pvalThres, out ratioEstimation);
            DorleRaUtils.SetDouble(row, "Ratio H/L " + exp, ratio, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/L normalized " + exp, normRatio, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/L variability [%] " + exp, dev, 5);
            row["Ratio H/L count " + exp] = count;
            row["Ratio H/L iso-count " + exp] = isoCount;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/L type " + exp] = ProteinGroupTable.RatioEstimationToString(ratioEstimation);
            }
        }

        /// <summary>
        /// Combined triplet ratios over all raw files, using the same three label pairs as the
        /// per-experiment version.
        /// </summary>
        private static void FillTripletRatios(IdentifiedPeptide peptide, IProteinQuantData combinedData, DataRow2 row, DorleRaParams mqpar)
        {
            double ratio;
            double normRatio;
            int count;
            int isoCount;
            double dev;
            RatioEstimation ratioEstimation;
            GetRatio(peptide, combinedData, out ratio, out normRatio, out count, out isoCount, out dev, 1, 0, mqpar.restrictProteinQuantification, mqpar.advancedRatios, mqpar.pvalThres, out ratioEstimation);
            DorleRaUtils.SetDouble(row, "Ratio M/L", ratio, 5);
            DorleRaUtils.SetDouble(row, "Ratio M/L normalized", normRatio, 5);
            DorleRaUtils.SetDouble(row, "Ratio M/L variability [%]", dev, 5);
            row["Ratio M/L count"] = count;
            row["Ratio M/L iso-count"] = isoCount;
            if (mqpar.advancedRatios)
            {
                row["Ratio M/L type"] = ProteinGroupTable.RatioEstimationToString(ratioEstimation);
            }
            double ratio2;
            GetRatio(peptide, combinedData, out ratio2, out normRatio, out count, out isoCount, out dev, 2, 0, mqpar.restrictProteinQuantification, mqpar.advancedRatios, mqpar.pvalThres, out ratioEstimation);
            DorleRaUtils.SetDouble(row, "Ratio H/L", ratio2, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/L normalized", normRatio, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/L variability [%]", dev, 5);
            row["Ratio H/L count"] = count;
            row["Ratio H/L iso-count"] = isoCount;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/L type"] = ProteinGroupTable.RatioEstimationToString(ratioEstimation);
            }
            double ratio3;
            GetRatio(peptide, combinedData, out ratio3, out normRatio, out count, out isoCount, out dev, 2, 1, mqpar.restrictProteinQuantification, mqpar.advancedRatios, mqpar.pvalThres, out ratioEstimation);
            DorleRaUtils.SetDouble(row, "Ratio H/M", ratio3, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/M normalized", normRatio, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/M variability [%]", dev, 5);
            row["Ratio H/M count"] = count;
            row["Ratio H/M iso-count"] = isoCount;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/M type"] = ProteinGroupTable.RatioEstimationToString(ratioEstimation);
            }
        }

        /// <summary>
        /// Combined doublet ratio. Pair (1,0) again means H/L.
        /// </summary>
        private static void FillDoubletRatios(IdentifiedPeptide peptide, IProteinQuantData combinedData, DataRow2 row, DorleRaParams mqpar)
        {
            double ratio;
            double normRatio;
            int count;
            double dev;
            RatioEstimation ratioEstimation;
            int isoCount;
            GetRatio(peptide, combinedData, out ratio, out normRatio, out count, out isoCount, out dev, 1, 0, mqpar.restrictProteinQuantification, mqpar.advancedRatios, mqpar.pvalThres, out ratioEstimation);
            DorleRaUtils.SetDouble(row, "Ratio H/L", ratio, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/L normalized", normRatio, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/L variability [%]", dev, 5);
            row["Ratio H/L count"] = count;
            row["Ratio H/L iso-count"] = isoCount;
            if (mqpar.advancedRatios)
            {
                row["Ratio H/L type"] = ProteinGroupTable.RatioEstimationToString(ratioEstimation);
            }
        }

        /// <summary>
        /// Combines the restricted LFQ evidence and isotope MS/MS evidence into one unlabelled
        /// total. The null raw-file argument is cast so that MaxLfq's ICollection&lt;int&gt;
        /// overload is chosen.
        /// </summary>
        public static double GetIntensity(IdentifiedPeptide peptide, IProteinQuantData combinedData, bool restrictProteinQuantification)
        {
            return ProteinRatiosAndSignificance.GetIntensity(
                MaxLfq.GetLfqEvidenceRestricted(peptide, combinedData, restrictProteinQuantification),
                MaxLfq.GetIsotopeMsmsEvidenceRestricted(peptide, combinedData, (ICollection<int>)null, restrictProteinQuantification));
        }

        /// <summary>
        /// Collects isotope MS/MS evidence from every modification-specific form of the peptide,
        /// with no raw-file filter.
        /// </summary>
        internal static IsotopeMsmsEvidence[] GetIsotopeMsmsEvidenceRestricted(IdentifiedPeptide peptide,
            IProteinQuantData combinedData, bool restrictProteinQuantification)
        {
            var list = new List<IsotopeMsmsEvidence>();
            foreach (var pep in peptide.ModifcationSpecificPeptides)
            {
                // With restriction on, modified forms whose modifications are not quantifiable
                // contribute no evidence.
                if (restrictProteinQuantification &&
                    !combinedData.AreQuantifiableModifications(pep.Counts.ModificationTypes))
                {
                    continue;
                }
                foreach (var ev in pep.IsotopeMsmsEvidence)
                {
                    list.Add(ev);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Ratio input for the all-files GetRatio overload: restricted isotope MS/MS evidence with
        /// no raw-file limit, keeping only requantified entries.
        /// </summary>
        internal static IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestricted(IdentifiedPeptide peptide,
            IProteinQuantData combinedData, bool restrictProteinQuantification)
        {
            var list = new List<int>();
            var evs = GetIsotopeMsmsEvidenceRestricted(peptide, combinedData, restrictProteinQuantification);
            for (var i = 0; i < evs.Length; i++)
            {
                var ev = evs[i];
                // Keeps only evidence flagged IsRequantified, as indices into evs, and then
                // projects them.
                if (((IsotopeEvidence)ev).IsRequantified)
                {
                    list.Add(i);
                }
            }
            var ind = list.ToArray();
            return ArrayUtils.SubArray(evs, ind);
        }

        /// <summary>
        /// The evidence comes from MaxLfq's file-limited method rather than this class's
        /// GetIsotopeMsmsEvidenceRestricted.
        /// </summary>
        internal static IsotopeMsmsEvidence[] GetQuantifiableIsotopeMsmsEvidenceRestricted(IdentifiedPeptide peptide,
            IProteinQuantData combinedData, HashSet<int> fileIndices, bool restrictProteinQuantification)
        {
            var list = new List<int>();
            var evs = MaxLfq.GetIsotopeMsmsEvidenceRestricted(peptide, combinedData, (ICollection<int>)fileIndices,
                restrictProteinQuantification);
            for (var i = 0; i < evs.Length; i++)
            {
                var ev = evs[i];
                // Same filter as the overload above, limited to the given raw files.
                if (((IsotopeEvidence)ev).IsRequantified)
                {
                    list.Add(i);
                }
            }
            var ind = list.ToArray();
            return ArrayUtils.SubArray(evs, ind);
        }

        /// <summary>
        /// Collects multiplet evidence from the given raw files, skipping forms with
        /// non-quantifiable modifications when restriction is on. Used by the per-experiment ratio
        /// and NeuCode paths.
        /// </summary>
        internal static MultipletEvidence[] GetMultipletEvidenceRestricted(IdentifiedPeptide peptide,
            IProteinQuantData combinedData,
            ICollection<int> fileIndices, bool restrictProteinQuantification)
        {
            var list = new List<MultipletEvidence>();
            foreach (var pep in peptide.ModifcationSpecificPeptides)
            {
                // With restriction on, modified forms whose modifications are not quantifiable
                // contribute no evidence.
                if (restrictProteinQuantification &&
                    !combinedData.AreQuantifiableModifications(pep.Counts.ModificationTypes))
                {
                    continue;
                }
                foreach (var ev in pep.MultipletEvidence)
                {
                    // fileIndices must not be null here, because Contains is called
                    // unconditionally.
                    if (fileIndices.Contains(((AbstractEvidence)ev).RawFileIndex))
                    {
                        list.Add(ev);
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Same filtering as GetMultipletEvidenceRestricted, but over LFQ evidence, returned as
        /// ILfqEvidence.
        /// </summary>
        internal static ILfqEvidence[] GetLfqEvidenceRestricted(IdentifiedPeptide peptide,
            IProteinQuantData combinedData, ICollection<int> fileIndices, bool restrictProteinQuantification)
        {
            var list = new List<ILfqEvidence>();
            foreach (var pep in peptide.ModifcationSpecificPeptides)
            {
                // With restriction on, modified forms whose modifications are not quantifiable
                // contribute no evidence.
                if (restrictProteinQuantification &&
                    !combinedData.AreQuantifiableModifications(pep.Counts.ModificationTypes))
                {
                    continue;
                }
                foreach (var ev in pep.LfqEvidence)
                {
                    // fileIndices must not be null here, because Contains is called
                    // unconditionally.
                    if (fileIndices.Contains(ev.RawFileIndex))
                    {
                        list.Add(ev);
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Shared by the reporter and MS/MS count paths. Evidence is returned in
        /// modification-specific-peptide order, then in the order of each form's MsmsEvidence.
        /// </summary>
        internal static IMsmsEvidence[] GetMsmsEvidenceRestricted(IdentifiedPeptide peptide,
            IProteinQuantData combinedData,
            ICollection<int> fileIndices, bool restrictProteinQuantification, int[][] commonChannels,
            out int[][] normChannels)
        {
            var list = new List<IMsmsEvidence>();
            var normChannelsList = new List<int[]>();
            foreach (var pep in peptide.ModifcationSpecificPeptides)
            {
                // With restriction on, modified forms whose modifications are not quantifiable
                // contribute no evidence.
                if (restrictProteinQuantification &&
                    !combinedData.AreQuantifiableModifications(pep.Counts.ModificationTypes))
                {
                    continue;
                }
                foreach (var ev in pep.MsmsEvidence)
                {
                    // A null fileIndices means all raw files. normChannels stays parallel to the
                    // returned evidence only when commonChannels is non-null; otherwise it is
                    // empty. commonChannels must be indexable by raw-file index.
                    if (fileIndices == null || fileIndices.Contains(ev.RawFileIndex))
                    {
                        list.Add(ev);
                        if (commonChannels != null)
                        {
                            normChannelsList.Add(commonChannels[ev.RawFileIndex]);
                        }
                    }
                }
            }
            normChannels = normChannelsList.ToArray();
            return list.ToArray();
        }

        /// <summary>
        /// Checks groups in the peptide's own ProteinGroupIds order, not the peptide-count order
        /// that GetProteinGroupIds produces.
        /// </summary>
        public static int GetRazorProteinGroupId(IdentifiedPeptide peptide, IProteinQuantData combinedData)
        {
            var groupIds = peptide.ProteinGroupIds;
            // Returns the first group in peptide.ProteinGroupIds order that claims this peptide as
            // razor, or -1 if none does. Callers must handle -1.
            return (from t in groupIds let pg = combinedData.GetProteinGroupAt(t) select new { t, pg }).Where(a => a.pg.IsRazor(peptide.Id)).Select(a => a.t).DefaultIfEmpty(-1).First();
        }

        /// <summary>
        /// Returns null when no group claims the peptide as razor. Fill instead falls back to the
        /// largest group.
        /// </summary>
        public static string GetLeadingRazorProteinId(IdentifiedPeptide peptide, IProteinQuantData combinedData)
        {
            var groupId = GetRazorProteinGroupId(peptide, combinedData);
            if (groupId < 0)
            {
                return null;
            }
            var pg = combinedData.GetProteinGroupAt(groupId);
            // The leading protein is taken to be the first entry of the group's ProteinIds.
            return pg.ProteinIds[0];
        }

        /// <summary>
        /// Per-experiment entry point: evidence limited to rawFileIndices, with one
        /// normalization-channel entry per evidence when commonChannel is non-null, then passed to
        /// ProteinRatiosAndSignificance.
        /// </summary>
        public static void GetReporterIntensities(IdentifiedPeptide peptide, int mult, HashSet<int> rawFileIndices,
            IProteinQuantData combinedData,
            out double[] intens, out double[] intensNotCorrected, out int[] counts, bool restrictProteinQuantification,
            bool filterPif, double reporterPif, double repFracThreshold, double bpfThreshold, bool onMonoisotopeOnly,
            ReporterNormalization normalization, int[][] commonChannel, double isobaricWeightExponent)
        {
            IMsmsEvidence[] evs;
            int[][] normChannels;
            evs = GetMsmsEvidenceRestricted(peptide, combinedData, rawFileIndices, restrictProteinQuantification,
                commonChannel, out normChannels);
            ProteinRatiosAndSignificance.GetReporterIntensities(
                filterPif,
                reporterPif,
                repFracThreshold,
                bpfThreshold,
                mult,
                evs,
                normChannels,
                out intens, out intensNotCorrected,
                out counts, onMonoisotopeOnly, normalization, isobaricWeightExponent, DorleRaConstants.useFillTimesForRatioNormalization);
        }


        /// <summary>
        /// Same as the overload above, but passes null as the file set, so MS/MS evidence from all
        /// raw files is used.
        /// </summary>
        public static void GetReporterIntensities(IdentifiedPeptide peptide, int mult, IProteinQuantData combinedData,
    out double[] intens, out double[] intensNotCorrected, out int[] counts, bool restrictProteinQuantification,
    bool filterPif, double reporterPif, double repFracThreshold, double bpfThreshold, bool onMonoisotopeOnly,
    ReporterNormalization normalization, int[][] commonChannel, double isobaricWeightExponent)
        {
            IMsmsEvidence[] evs;
            int[][] normChannels;
            evs = GetMsmsEvidenceRestricted(peptide, combinedData, null, restrictProteinQuantification, commonChannel,
                out normChannels);
            ProteinRatiosAndSignificance.GetReporterIntensities(
                filterPif,
                reporterPif,
                repFracThreshold,
                bpfThreshold,
                mult,
                evs,
                normChannels,
                out intens, out intensNotCorrected,
                out counts, onMonoisotopeOnly, normalization, isobaricWeightExponent, DorleRaConstants.useFillTimesForRatioNormalization);
        }

        /// <summary>
        /// Combined NeuCode intensities: MaxLfq's restricted LFQ evidence, cast to
        /// MultipletEvidence through CastMe, so every entry must be a MultipletEvidence.
        /// </summary>
        public static double[] GetNeucodeIntensities(IdentifiedPeptide peptide, IProteinQuantData combinedData, int len, bool restrictProteinQuantification,
            int minRatioCount)
        {
            return
                ProteinRatiosAndSignificance.GetNeucodeIntensities(CastMe(MaxLfq.GetLfqEvidenceRestricted(peptide, combinedData, restrictProteinQuantification))
                    , len, minRatioCount);
        }
        /// <summary>
        /// Per-experiment NeuCode intensities from multiplet evidence in the given raw files. len
        /// sets how many label values are expected.
        /// </summary>
        public static double[] GetNeucodeIntensities(IdentifiedPeptide peptide, IProteinQuantData combinedData, HashSet<int> rawFileIndices, int len, bool restrictProteinQuantification, int minRatioCount)
        {
            return
                ProteinRatiosAndSignificance.GetNeucodeIntensities(GetMultipletEvidenceRestricted(peptide, combinedData, rawFileIndices, restrictProteinQuantification)
                    , len, minRatioCount);
        }

        /// <summary>
        /// which selects the label index, 0 for L, 1 for M or H, 2 for H, with both evidence lists
        /// limited to rawFileIndices.
        /// </summary>
        public static double GetIntensity(IdentifiedPeptide peptide, IProteinQuantData combinedData, HashSet<int> rawFileIndices, int which, bool restrictProteinQuantification)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetLfqEvidenceRestricted(peptide, combinedData, rawFileIndices, restrictProteinQuantification),
                MaxLfq.GetIsotopeMsmsEvidenceRestricted(peptide, combinedData, (ICollection<int>)rawFileIndices, restrictProteinQuantification), which);
        }

        /// <summary>
        /// Unlabelled total over the given raw files, used for the "Intensity &lt;exp&gt;" column
        /// of doublets and triplets.
        /// </summary>
        public static double GetIntensity(IdentifiedPeptide peptide, IProteinQuantData combinedData, HashSet<int> rawFileIndices, bool restrictProteinQuantification)
        {
            return ProteinRatiosAndSignificance.GetIntensity(GetLfqEvidenceRestricted(peptide, combinedData, rawFileIndices, restrictProteinQuantification),
                MaxLfq.GetIsotopeMsmsEvidenceRestricted(peptide, combinedData, (ICollection<int>)rawFileIndices, restrictProteinQuantification));
        }

        public static void GetRatio(IdentifiedPeptide peptide, IProteinQuantData combinedData, out double ratio, out double normalizedRatio,
    out int count, out int isoCount, out double dev, int ind1, int ind2, bool restrictProteinQuantification, bool advancedRatios,
    double pvalThres, out RatioEstimation ratioEstimation)
        {
            var mult = 1; 
            // Uses all raw files. ind1 and ind2 are label indices: 1,0 is M/L in triplets or H/L
            // in doublets, 2,0 is H/L, and 2,1 is H/M.
            var lfqEvidences = CastMe(MaxLfq.GetLfqEvidenceRestricted(peptide, combinedData, restrictProteinQuantification));
            // Only requantified isotope MS/MS evidence feeds the ratio, and it is used together
            // with the cast LFQ evidence.
            var quantMsmsEvidences = GetQuantifiableIsotopeMsmsEvidenceRestricted(peptide, combinedData, restrictProteinQuantification);
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2,
                lfqEvidences, quantMsmsEvidences, mult, 
                out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres, out ratioEstimation);
        }

        /// <summary>
        /// Converts element by element into a new array of the same length. An empty input gives an
        /// empty array.
        /// </summary>
        private static MultipletEvidence[] CastMe(ILfqEvidence[] x)
        {
            var y = new MultipletEvidence[x.Length];
            for (var i = 0; i < y.Length; i++)
            {
                // Throws InvalidCastException if any LFQ evidence is not a MultipletEvidence.
                y[i] = (MultipletEvidence)x[i];
            }
            return y;
        }

        public static void GetRatio(IdentifiedPeptide peptide, IProteinQuantData combinedData, out double ratio, out double normalizedRatio,
            out int count, out int isoCount, out double dev, HashSet<int> rawFileIndices, int ind1, int ind2, bool restrictProteinQuantification,
            bool advancedRatios, double pvalThres, out RatioEstimation ratioEstimation)
        {
            // As in the all-files overload, a fixed value of 1 is passed to
            // ProteinRatiosAndSignificance.GetRatio as the multiplicity argument.
            var mult = 1; 
            // Per-experiment variant; both evidence lists are limited to rawFileIndices.
            var lfqEvidences = GetMultipletEvidenceRestricted(peptide, combinedData, rawFileIndices, restrictProteinQuantification);
            // The MS/MS side keeps only requantified entries, like the all-files variant.
            var quantMsmsEvidences = GetQuantifiableIsotopeMsmsEvidenceRestricted(peptide, combinedData, rawFileIndices, restrictProteinQuantification);
            ProteinRatiosAndSignificance.GetRatio(ind1, ind2,
                lfqEvidences, quantMsmsEvidences, mult,
                out ratio, out normalizedRatio, out count, out isoCount, out dev, advancedRatios, pvalThres, out ratioEstimation);
        }

        /// <summary>
        /// The out array is discarded; with null commonChannels it is empty.
        /// </summary>
        public static int GetMsmsCount(IdentifiedPeptide peptide, IProteinQuantData combinedData, HashSet<int> rawFileIndices, bool restrictProteinQuantification)
        {
            int[][] a;
            // Counts whatever GetMsmsEvidenceRestricted returns. A null rawFileIndices counts all
            // raw files.
            return ProteinGroup.GetMsmsCount(GetMsmsEvidenceRestricted(peptide, combinedData, rawFileIndices, restrictProteinQuantification, null, out a));
        }

        /// <summary>
        /// Returns the peptide's groups ordered by descending peptide count. Negating the counts
        /// lets an ascending Order produce that. For example, groups with 3, 10 and 5 peptides come
        /// out as 10, 5, 3.
        /// </summary>
        public static int[] GetProteinGroupIds(IdentifiedPeptide peptide, IProteinQuantData combinedData)
        {
            var groupIds = peptide.ProteinGroupIds;
            var wgid = new int[groupIds.Length];
            for (var k = 0; k < groupIds.Length; k++)
            {
                var protGroup = combinedData.GetProteinGroupAt(groupIds[k]);
                // Negated sizes let an ascending order put larger groups first. Groups of equal
                // size keep whatever relative order ArrayUtils.Order gives them.
                wgid[k] = -protGroup.PeptideIds.Length;
            }
            var ordGid = ArrayUtils.Order(wgid);
            return ArrayUtils.SubArray(groupIds, ordGid);
        }

        /// <summary>
        /// Returns one leading protein per group, in the peptide's ProteinGroupIds order.
        /// Identifiers are not de-duplicated.
        /// </summary>
        public static string[] GetLeadingProteinIds(IdentifiedPeptide peptide, IProteinQuantData combinedData)
        {
            var groupIds = peptide.ProteinGroupIds;
            var Ids = new string[groupIds.Length];
            for (var k = 0; k < groupIds.Length; k++)
            {
                var protGroup = combinedData.GetProteinGroupAt(groupIds[k]);
                Ids[k] = protGroup.ProteinIds[0];
            }
            return Ids;
        }

        /// <summary>
        /// Collects, over all of the peptide's groups, the sites of modification imod that list
        /// this peptide, using the same index as the site-ID columns.
        /// </summary>
        public static int[] GetSiteIds(IdentifiedPeptide peptide, int imod, IProteinQuantData combinedData)
        {
            var result = new List<int>();
            foreach (var groupId in peptide.ProteinGroupIds)
            {
                var siteIds = combinedData.GetProteinGroupAt(groupId).GetSiteIds(imod);
                foreach (var siteId in siteIds)
                {
                    var site = combinedData.GetSiteAt(siteId, imod);
                    if (site.ContainsPeptide(peptide.Id))
                    {
                        result.Add(siteId);
                    }
                }
            }
            // A site reached through several protein groups is reported only once.
            return ArrayUtils.UniqueValues(result.ToArray());
        }

        /// <summary>
        /// A protein is included only if it is not a decoy and its peptide list contains this
        /// peptide. Being a member of the group is not enough.
        /// </summary>
        public static string[] GetProteinIds(IdentifiedPeptide peptide, IProteinQuantData combinedData)
        {
            var groupIds = peptide.ProteinGroupIds;
            var ids = new HashSet<string>();
            foreach (var groupId in groupIds)
            {
                var protGroup = combinedData.GetProteinGroupAt(groupId);
                var proteinIds = protGroup.ProteinIds;
                for (var j = 0; j < proteinIds.Length; j++)
                {
                    var pid = proteinIds[j];
                    // Proteins from the reversed decoy part are excluded. Duplicates across groups
                    // collapse in the HashSet, so the output order is unspecified.
                    if (protGroup.Reverse[j])
                    {
                        continue;
                    }
                    // BinarySearch only finds the peptide if PeptideIdsPerProtein[j] is sorted
                    // ascending.
                    if (Array.BinarySearch(protGroup.PeptideIdsPerProtein[j], peptide.Id) >= 0)
                    {
                        ids.Add(pid);
                    }
                }
            }
            return ids.ToArray();
        }

        /// <summary>
        /// Names of the non-decoy proteins that contain the peptide, de-duplicated. Fill joins them
        /// with ';' and replaces characters through invalidR.
        /// </summary>
        public static string[] GetProteinNames(IdentifiedPeptide peptide, IProteinQuantData combinedData)
        {
            var groupIds = peptide.ProteinGroupIds;
            var names = new HashSet<string>();
            foreach (var groupId in groupIds)
            {
                var protGroup = combinedData.GetProteinGroupAt(groupId);
                var proteinIds = protGroup.ProteinIds;
                for (var j = 0; j < proteinIds.Length; j++)
                {
                    if (protGroup.Reverse[j])
                    {
                        continue;
                    }
                    // Same membership test and decoy exclusion as GetProteinIds. Empty names are
                    // dropped.
                    if (Array.BinarySearch(protGroup.PeptideIdsPerProtein[j], peptide.Id) >= 0)
                    {
                        string name = protGroup.GetProteinAnnotation(j).ProteinName;
                        if (!string.IsNullOrEmpty(name))
                        {
                            names.Add(name);
                        }
                    }
                }
            }
            return names.ToArray();
        }

        /// <summary>
        /// Gene names follow the same rules as protein names, read from the protein annotation's
        /// GeneName instead.
        /// </summary>
        public static string[] GetGeneNames(IdentifiedPeptide peptide, IProteinQuantData combinedData)
        {
            var groupIds = peptide.ProteinGroupIds;
            var names = new HashSet<string>();
            foreach (var groupId in groupIds)
            {
                var protGroup = combinedData.GetProteinGroupAt(groupId);
                var proteinIds = protGroup.ProteinIds;
                for (var j = 0; j < proteinIds.Length; j++)
                {
                    if (protGroup.Reverse[j])
                    {
                        continue;
                    }
                    // Same membership test and decoy exclusion as GetProteinIds. Empty gene names
                    // are dropped.
                    if (Array.BinarySearch(protGroup.PeptideIdsPerProtein[j], peptide.Id) >= 0)
                    {
                        string name = protGroup.GetProteinAnnotation(j).GeneName;
                        if (!string.IsNullOrEmpty(name))
                        {
                            names.Add(name);
                        }
                    }
                }
            }
            return names.ToArray();
        }
    }
}
