/*
 * Builds and fills the protein-groups output table, with one row per protein group and columns
 * that depend on the search and quantification settings. The CreateColumns overloads add columns
 * to an ITable in a fixed order. They choose label blocks by the multiplicity that
 * exp2Multiplicity returns for each experiment, where a null key means the overall values. The
 * Fill overloads walk the groups of an IProteinQuantData and compute counts, coverage, fractions,
 * ratios, intensities, iBAQ, LFQ and reporter values, writing each one into a DataRow2 by column
 * name. Column creation and filling are paired through the same flags, experiment list and
 * multiplicity callbacks, so both sides must receive matching values. As a VirtualDataTable the
 * class serves rows on demand from its provider, and GetPep multiplies the posterior error
 * probabilities of a group's peptides.
 */
using BaseLibS.Data;
using BaseLibS.Mol;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Ms.Search;
using BaseLibS.Num;
using BaseLibS.Table;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;
using MsLib.Data.Evidence;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Output;
using MsLib.Search;
using MsLib.Util;
using System;
using System.Collections.Generic;

namespace DorleRaLibS.Domains.Peptides.Table {

    /**
     * <summary>Class encapsulating DorleRa protein groups table.</summary>
     */
    public class ProteinGroupTable : VirtualDataTable {

        /// <summary>
        /// Source of row count and row contents for the virtual table. It is set once and never
        /// replaced.
        /// </summary>
        private readonly IProteinGroupTableDataProvider serverSession;

        /**
         * <summary>Constructor.</summary>
         * <param name="serverSession">Server side DorleRa session.</param>
         */
        public ProteinGroupTable(IProteinGroupTableDataProvider serverSession) : base("Protein Groups", "", serverSession.GetProteinGroupTableCount()) {
            // The provider is stored only for GetRowData. The base constructor call has already
            // read the row count from it, before this assignment, so a null provider throws at
            // that count call rather than here.
            this.serverSession = serverSession;
        }

        /**
         * <summary>Provides row data for rendering.</summary>
         * <param name="row">Row to get data for.</param>
         * <returns>Row data.</returns>
         */
        public override object[] GetRowData(long row) {
            // Rows are produced on demand by the provider rather than stored in this table.
            return serverSession.GetProteinGroupTableRow(row);
        }

        /**
         * <summary>Create columns for giving table.</summary>
         * <param name="table">Table, which is being created (i.e. table to create columns in).</param>
         * <param name="combinedData">Data containing evidence infos.</param>
         * <param name="mqpar">Global DorleRa parameters.</param>
         */
        public static void CreateColumns(ITable table, ICombinedDataProvider combinedData, DorleRaParams mqpar) {
            // Dependent-peptide columns appear only when both the compile-time constant and the
            // search setting are on. Fill uses the same condition, so the columns and their values
            // stay in step.
            CreateColumns(table, combinedData, combinedData.HasProteinNames, combinedData.HasGeneNames, combinedData.GetInternalModifications(), mqpar.HasExperiments, mqpar.AllExperimentValues, mqpar.variationMode,
                mqpar.HasLibraryDia, mqpar.HasFractions, mqpar.AllFractionValues, mqpar.matchBetweenRuns, mqpar.GetExp2Multiplicity(), mqpar.advancedRatios, mqpar.GetExp2ReporerMultiplicity(), mqpar.HasNeuCode,
                mqpar.ibaq, mqpar.top3, mqpar.avalon, mqpar.splitProteinGroupsByTaxonomy, mqpar.taxonomyLevel, mqpar.GetNeucodeGroup()?.GetNeucodeLabelsConsecutive(),
                DorleRaConstants.hasProteinTableDepPep && mqpar.dependentPeptides);
        }

        /**
       * <summary>Create columns for giving table.</summary>
       * <param name="table">Table, which is being created (i.e. table to create columns in).</param>
       * <param name="combinedData">Data containing evidence infos.</param>
       * <param name="hasProteinNames">Indicates whether protein names are present.</param>
       * <param name="hasGeneNames">Indicates whether genes names are present.</param>
       * <param name="intMod">Internal names of all the modifications present.</param>
       * <param name="hasExperiments">Indicates whether experiments are defined.</param>
       * <param name="allExperimentValues">Some more descriptive name mapping to experiments instead of a complex experiment name.</param>
       * <param name="variationMode">Search variation mode.</param>
       * <param name="hasLibraryDia">Indicates whether dia libraries are present.</param>
       * <param name="hasFractions">Indicates whether sample pre fractionation was used.</param>
       * <param name="allFractionValues">Descriptive names for sample pre fractions.</param>
       * <param name="matchBetweenRuns">Indicates whether match between runs was performed.</param>
       * <param name="exp2Multiplicity">Mapping of experiment names to quant multiplicities.</param>
       * <param name="advancedRatios">Indicates whether the advanced ratio estimation was used.</param>
       * <param name="exp2ReporterMultiplicity">Mapping of experiments to reporter multiplicities.</param>
       * <param name="hasNeuCode">Indicates whether neucode labeling was used.</param>
       * <param name="ibaq">Indicates whether ibaq quants are present.</param>
       * <param name="top3">Indicates whether top3 quants are present.</param>
       * <param name="avalon">Indicates whether avalon quants are present.</param>
       * <param name="splitProteinGroupsByTaxonomy">Indicates whether protein groups are split by taxonomy.</param>
       * <param name="neucodeLabels">Alternative neucode labels.</param>
       * <param name="dependentPeptides">Indicates whether dependent peptides were searched.</param>
       */
        public static void CreateColumns(ITable table, ICombinedDataProvider combinedData, bool hasProteinNames, bool hasGeneNames, string[] intMod, bool hasExperiments, string[] allExperimentValues, VariationMode variationMode,
            bool hasLibraryDia, bool hasFractions, short[] allFractionValues, bool matchBetweenRuns, Func<string, byte> exp2Multiplicity, bool advancedRatios,
            Func<string, int> exp2ReporterMultiplicity, bool hasNeuCode, bool ibaq, bool top3, bool avalon, bool splitProteinGroupsByTaxonomy, string taxonomyLevel, string[] neucodeLabels,
            bool dependentPeptides) {
            // Column creation order is the output column order. Fill sets values by name, so
            // reordering here changes only the layout.
            table.Description = "The Protein Groups table contains information on the identified proteins in the processed raw-files. " +
                                "Each single row contains the group of proteins that could be reconstructed from a set of peptides.";
            // The second argument is the display width. The long semicolon-joined ID lists get
            // 180, while numeric and flag columns mostly use 45 to 70. Fill writes
            // group.ProteinIds here joined with ';', so a group of three proteins gives one cell
            // holding three IDs separated by two semicolons.
            table.AddColumn("Protein IDs", 180, ColumnType.String, ProteinGroupsCol.ProteinIdsDesc);
            // Filled from group.MajorityProteinIds and joined with ';' just like 'Protein IDs'.
            // The selection rule itself lives in the group, not in this class.
            table.AddColumn("Majority protein IDs", 180, ColumnType.String, "These are the IDs of those proteins that have at " + "least half of the peptides that the leading protein has.");
            // The three per-protein count columns are String typed because Fill writes each one as
            // a semicolon-joined list with one entry per protein. For example, two proteins with 5
            // and 3 peptides give '5;3'. The values come from the group's PeptideCountsAll,
            // PeptideCountsRazor and PeptideCountsUnique.
            table.AddColumn("Peptide counts (all)", 45, ColumnType.String,
                "Number of peptides associated with each protein in protein group, occurring in the order as the protein IDs occur in the 'Protein IDs' column. " +
                "Here distinct peptide sequences are counted. Modified forms or different charges are counted as one peptide.");
            table.AddColumn("Peptide counts (razor+unique)", 45, ColumnType.String,
                "Number of peptides associated with each protein in protein group, occurring in the order as the protein IDs occur in the 'Protein IDs' column. " +
                "Here distinct peptide sequences are counted. Modified forms or different charges are counted as one peptide.");
            table.AddColumn("Peptide counts (unique)", 45, ColumnType.String,
                "Number of peptides associated with each protein in protein group, occurring in the order as the protein IDs occur in the 'Protein IDs' column. " +
                "Here distinct peptide sequences are counted. Modified forms or different charges are counted as one peptide.");
            // Added only when protein names are present. The public Fill overloads take their own
            // hasProteinNames, which must carry the same value. Otherwise Fill writes names to a
            // column that does not exist or leaves an existing one empty.
            if (hasProteinNames) {
                table.AddColumn("Protein names", 80, ColumnType.String, "Names of proteins contained within the group.");
            }
            // Gene names follow the same rule as protein names: the flag given here and the flag
            // given to Fill must agree. Fill also passes the joined names through the
            // invalid-character replacement.
            if (hasGeneNames) {
                table.AddColumn("Gene names", 80, ColumnType.String, "Names of the genes associated to the proteins contained within the group.");
            }
            // Mutation columns come as pairs: an overall pair followed by one pair per experiment.
            if (variationMode != VariationMode.none) {
                // Fill fills the overall pair with null file indices, so the count and the names
                // cover all raw files. The count is Numeric and the names are String.
                table.AddColumn("Mutated peptide count", 45, ColumnType.Numeric);
                table.AddColumn("Mutation names", 45, ColumnType.String);
                // Per-experiment pairs need both a variationMode other than none and experiments,
                // and Fill nests its writes under the same two tests. With experiments A and B the
                // order is the overall pair, then 'Mutated peptide count A', 'Mutation names A',
                // 'Mutated peptide count B' and 'Mutation names B'.
                if (hasExperiments) {
                    foreach (string exp in allExperimentValues) {
                        table.AddColumn("Mutated peptide count " + exp, 45, ColumnType.Numeric);
                        table.AddColumn("Mutation names " + exp, 45, ColumnType.String);
                    }
                }
            }
            table.AddColumn("Fasta headers", 150, ColumnType.String, "Fasta headers(s) of protein(s) contained within the group.");
            // Fill writes group.ProteinCount here as a plain number, independent of the header
            // truncation applied to 'Fasta headers'.
            table.AddColumn("Number of proteins", 45, ColumnType.Numeric, "Number of proteins contained within the group. This corresponds to the number of entries in the column 'Protein IDs'.");
            // Filled from group.GetPeptideCount(), which takes no peptide map. 'Unique peptides'
            // below is counted through the map instead.
            table.AddColumn("Peptides", 45, ColumnType.Numeric, "The total number of peptide sequences associated with the protein group " +
                "(i.e. for all the proteins in the group).");
            table.AddColumn("Razor + unique peptides", 45, ColumnType.Numeric,
                "The total number of razor + unique peptides associated with the protein group (i.e. these peptides are shared with another protein group).");
            table.AddColumn("Unique peptides", 45, ColumnType.Numeric,
                "The total number of unique peptides associated with the protein group (i.e. these peptides are not shared with another protein group).");
            // Library columns are created only with DIA libraries. Fill writes both under the same
            // hasLibraryDia flag and reads them through the peptide map.
            if (hasLibraryDia) {
                table.AddColumn("Library indices", 70, ColumnType.IntegerArray, "Zero-based indices of the library that this evidence has been identified from.");
                table.AddColumn("Majority library index", 70, ColumnType.Numeric, "Most frequently occuring library index.");
            }
            // Peptide counts are grouped by kind: every experiment's "Peptides" column comes
            // first, then razor + unique, then unique.
            if (hasExperiments) {
                // Each experiment name is appended after a space, so experiment A gives 'Peptides
                // A'. Three separate loops keep each kind together: with experiments A and B the
                // order is 'Peptides A', 'Peptides B', then the two razor + unique columns, then
                // the two unique ones.
                foreach (string exp in allExperimentValues) {
                    table.AddColumn("Peptides " + exp, 45, ColumnType.Numeric, "Number of peptides (distinct peptide sequences) in experiment " + exp);
                }
                foreach (string exp in allExperimentValues) {
                    table.AddColumn("Razor + unique peptides " + exp, 45, ColumnType.Numeric, "Number of  razor + unique peptides (distinct peptide sequences) in experiment " + exp);
                }
                foreach (string exp in allExperimentValues) {
                    table.AddColumn("Unique peptides " + exp, 45, ColumnType.Numeric, "Number of unique peptides (distinct peptide sequences) in experiment " + exp);
                }
            }
            // The three coverage columns, the molecular weight and the two length columns are
            // always created. Fill fills them only when it has a protein set and DIA is off, so
            // under DIA they stay empty in every row.
            table.AddColumn("Sequence coverage [%]", 45, ColumnType.Double,
                "Percentage of the sequence that is covered by the identified peptides of the best protein sequence contained in the group.");
            table.AddColumn("Unique + razor sequence coverage [%]", 45, ColumnType.Double,
                "Percentage of the sequence that is covered by the identified unique and razor peptides of the best protein sequence contained in the group.");
            table.AddColumn("Unique sequence coverage [%]", 45, ColumnType.Double,
                "Percentage of the sequence that is covered by the identified unique peptides of the best protein sequence contained in the group.");
            // Mol. weight comes from CalcMolecularWeight on the protein set. Fill writes it with a
            // last SetDouble argument of 5, compared with 3 for the coverage percentages.
            table.AddColumn("Mol. weight [kDa]", 60, ColumnType.Double, "Molecular weight of the leading protein sequence contained in the protein group.");
            table.AddColumn("Sequence length", 60, ColumnType.Numeric, "The length of the leading protein sequence contained in the group.");
            table.AddColumn("Sequence lengths", 60, ColumnType.IntegerArray, "The length of all sequences of the proteins contained in the group.");
            // One "Fraction n" column is created per configured fraction value, even if no
            // evidence ever lands there.
            if (hasFractions) {
                short[] fractions = allFractionValues;
                // Fraction columns are named by the fraction value itself, not by position: values
                // {1, 3, 7} give 'Fraction 1', 'Fraction 3' and 'Fraction 7'. Fill writes
                // 'Fraction n' for each value getFraction returns for razor evidence, except
                // short.MaxValue, so all of those values must appear in allFractionValues.
                table.AddColumn("Fraction average", 60, ColumnType.Double);
                foreach (short fraction in fractions) {
                    table.AddColumn("Fraction " + fraction, 35, ColumnType.Numeric);
                }
            }
            // Q-value and Score are filled for every group, including reverse and contaminant
            // groups. Those groups are only marked in their flag columns and are not left out of
            // the table.
            table.AddColumn("Q-value", 70, ColumnType.Double, "This is the ratio of reverse to forward protein groups.");
            table.AddColumn("Score", 70, ColumnType.Double, "Protein score which is derived from peptide posterior error probabilities.");
            // On two bool values the non-short-circuit & gives the same result as &&. Both
            // operands are plain parameters, so evaluating both has no side effect. Fill tests the
            // same expression.
            if (matchBetweenRuns & hasExperiments) {
                foreach (string exp in allExperimentValues) {
                    // Fill writes 'By MS/MS', 'By matching' or an empty string here, judged from
                    // the experiment's file set given by getFileIndices.
                    table.AddColumn("Identification type " + exp, 55, ColumnType.String, "Indicates whether this experiment was identified by MS/MS or only by matching between runs.");
                }
            }
            // Overall ratio columns are created from the multiplicity of the null experiment.
            AddRatioColumns(advancedRatios, table, exp2Multiplicity);
            // Each Exp-n helper adds one ratio field for every experiment. This keeps, for
            // instance, all "Ratio M/L count" columns next to each other. Exp1 to Exp6 cover
            // doublet and triplet experiments, while Exp7 to Exp18 add only triplet fields.
            if (hasExperiments) {
                // With mixed labeling, one field pass can hold different ratio names side by side.
                // For example, A with multiplicity 2 and B with 3 give 'Ratio H/L A' and then
                // 'Ratio M/L B' in the first pass. An experiment with multiplicity 1 adds nothing
                // in any pass.
                AddRatioColumnsExp1(table, allExperimentValues, exp2Multiplicity);
                AddRatioColumnsExp2(table, allExperimentValues, exp2Multiplicity);
                AddRatioColumnsExp3(table, allExperimentValues, exp2Multiplicity);
                AddRatioColumnsExp4(table, allExperimentValues, exp2Multiplicity);
                AddRatioColumnsExp5(table, allExperimentValues, exp2Multiplicity);
                // Exp6, Exp12 and Exp18 take advancedRatios because each adds only the optional
                // 'type' column. With advancedRatios false they add nothing.
                AddRatioColumnsExp6(advancedRatios, table, allExperimentValues, exp2Multiplicity);
                // From here on, doublet experiments add nothing. For example, one triplet
                // experiment gets 12 more columns from Exp7 to Exp18 with advancedRatios on and 10
                // with it off, because Exp12 and Exp18 each add only a type column.
                AddRatioColumnsExp7(table, allExperimentValues, exp2Multiplicity);
                AddRatioColumnsExp8(table, allExperimentValues, exp2Multiplicity);
                AddRatioColumnsExp9(table, allExperimentValues, exp2Multiplicity);
                AddRatioColumnsExp10(table, allExperimentValues, exp2Multiplicity);
                AddRatioColumnsExp11(table, allExperimentValues, exp2Multiplicity);
                AddRatioColumnsExp12(advancedRatios, table, allExperimentValues, exp2Multiplicity);
                AddRatioColumnsExp13(table, allExperimentValues, exp2Multiplicity);
                AddRatioColumnsExp14(table, allExperimentValues, exp2Multiplicity);
                AddRatioColumnsExp15(table, allExperimentValues, exp2Multiplicity);
                AddRatioColumnsExp16(table, allExperimentValues, exp2Multiplicity);
                AddRatioColumnsExp17(table, allExperimentValues, exp2Multiplicity);
                AddRatioColumnsExp18(advancedRatios, table, allExperimentValues, exp2Multiplicity);
            }
            // Reporter columns are grouped by kind across experiments: corrected intensities for
            // all experiments, then raw intensities, then counts.
            if (hasExperiments) {
                // An experiment with a negative reporter multiplicity is skipped in all three
                // passes, so it adds no reporter columns while other experiments still do. Fill
                // skips the same experiments because it tests the same sign.
                foreach (string exp in allExperimentValues) {
                    AddReporterColumns1(table, exp, exp2ReporterMultiplicity);
                }
                foreach (string exp in allExperimentValues) {
                    AddReporterColumns2(table, exp, exp2ReporterMultiplicity);
                }
                foreach (string exp in allExperimentValues) {
                    AddReporterColumns3(table, exp, exp2ReporterMultiplicity);
                }
            } else {
                // Without experiments, the overall helper adds all three kinds in one call. For
                // example, multiplicity 2 gives corrected 1 and corrected 2, then raw 1 and raw 2,
                // then count 1 and count 2.
                AddReporterColumns(table, exp2ReporterMultiplicity);
            }
            if (hasExperiments) {
                foreach (string exp in allExperimentValues) {
                    // The experiment name sits before the unit, e.g. 'Sequence coverage A [%]',
                    // and Fill builds the name in exactly this form. Fill skips these cells under
                    // DIA, so there they stay empty.
                    table.AddColumn("Sequence coverage " + exp + " [%]", 45, ColumnType.Double,
                        "Percentage of the sequence that is covered by the identified peptides in this sample of the longest protein sequence contained within the group.");
                }
            }
            // Overall intensity columns are created first, then one block per experiment.
            AddIntensityColumns(table, null, exp2Multiplicity);
            if (hasExperiments) {
                foreach (string exp in allExperimentValues) {
                    AddIntensityColumns(table, exp, exp2Multiplicity);
                }
            }
            // neucodeLabels is null when no NeuCode group exists. This block must only run when
            // hasNeuCode is true.
            if (hasNeuCode) {
                // The null experiment gives unsuffixed 'Neucode <label>' names. The per-experiment
                // calls below append a space and the experiment after the label, e.g. 'Neucode
                // <label> A'.
                AddNeucodeColumns(table, null, neucodeLabels);
                if (hasExperiments) {
                    foreach (string exp in allExperimentValues) {
                        AddNeucodeColumns(table, exp, neucodeLabels);
                    }
                }
            }
            // The iBAQ, TopN and AVALON columns are omitted for custom quantification, matching
            // the guard used in Fill.
            if (ibaq && !combinedData.IsCustomQuantification) {
                // The null call adds 'iBAQ peptides' and then the overall channel columns, while
                // per-experiment calls add only channel columns. For example, an overall doublet
                // gives 'iBAQ peptides', 'iBAQ', 'iBAQ L' and 'iBAQ H'.
                AddIbaqColumns(table, null, exp2Multiplicity);
                if (hasExperiments) {
                    foreach (string exp in allExperimentValues) {
                        AddIbaqColumns(table, exp, exp2Multiplicity);
                    }
                }
            }
            if (top3 && !combinedData.IsCustomQuantification) {
                // TopN columns follow the same multiplicity rule as iBAQ but have no peptides
                // column.
                AddTop3Columns(table, null, exp2Multiplicity);
                if (hasExperiments) {
                    foreach (string exp in allExperimentValues) {
                        AddTop3Columns(table, exp, exp2Multiplicity);
                    }
                }
            }
            if (avalon && !combinedData.IsCustomQuantification) {
                // AVALON is a single overall column with no per-experiment or per-label variant.
                AddAvalonColumns(table);
            }
            // LFQ and per-experiment MS/MS count columns exist only for experiments listed by a
            // label-free result. Fill iterates the same results in the same order.
            LabelFreeQuantResult[] labelFree = combinedData.LabelFreeResult;
            if (labelFree != null) {
                // Label-free results are visited in array order. All LFQ columns of one result
                // come before its MS/MS count columns, and the next result's columns follow after
                // both.
                foreach (LabelFreeQuantResult lf in labelFree) {
                    string[] exps = lf.GetExperiments();
                    foreach (string exp in exps) {
                        AddLfqColumns(table, exp, exp2Multiplicity);
                    }
                    foreach (string exp in exps) {
                        AddMsmsCountColumns(table, exp, exp2Multiplicity);
                    }
                }
            }
            // The overall MS/MS count column appears only when the null experiment has
            // multiplicity 1.
            AddMsmsCountColumns(table, null, exp2Multiplicity);
            if (splitProteinGroupsByTaxonomy) {
                // The column is named by the taxonomy level itself. Fill uses the same string as
                // the column key.
                table.AddColumn(taxonomyLevel, 60, ColumnType.Char, "Indicates the taxonomy division this protein group belongs to.");
            }
            // 'DP experiments' also requires experiments. Fill writes empty strings to exactly
            // this set of names under the same two tests.
            if (dependentPeptides) {
                table.AddColumn("DP positions", 60, ColumnType.String, "Positions of modifications found by the dependent peptides algorithm in the leading protein sequence. " +
                    "This is the first protein in this protein group. The first amino acid in the protein sequence has position 1.");
                table.AddColumn("DP masses", 60, ColumnType.String, "Masses of modifications found by the dependent peptides algorithm.");
                table.AddColumn("DP cluster IDs", 60, ColumnType.String, "Cluster IDs of modifications found by the dependent peptides algorithm.");
                table.AddColumn("DP names", 60, ColumnType.String, "Names of modifications found by the dependent peptides algorithm.");
                table.AddColumn("DP localization probabilities", 60, ColumnType.String, "Localization probabilities of modifications found by the dependent peptides algorithm.");
                table.AddColumn("DP is possible peptide terminus", 60, ColumnType.String, "Indicates whether the dependent peptide modification has been localized to the n- or c-terminus of the peptide.");
                if (hasExperiments) {
                    table.AddColumn("DP experiments", 60, ColumnType.String, "Experiment(s) in which the modification was found at this site.");
                }
            }
            table.AddColumn("Only identified by site", 50, ColumnType.Char, "When marked with '+', this particular protein group " + "was identified only by a modification site.");
            table.AddColumn("Reverse", 50, ColumnType.Char,
                "When marked with '+', this particular protein group contains no protein, made up of at least 50% of the peptides of the leading protein, with a peptide derived from the reversed part of the decoy database. " +
                "These should be removed for further data analysis. The 50% rule is in place to prevent spurious protein hits to erroneously flag the protein group as reverse.");
            table.AddColumn("Potential contaminant", 50, ColumnType.Char,
                "When marked with '+', this particular protein group was found to be a commonly occurring contaminant. These should be removed for further data analysis.");
            // Fill writes the loop index j here, so ids start at 0 and run consecutively in the
            // order of GetProteinGroupAt.
            table.AddColumn("id", 45, ColumnType.Numeric, "A unique (consecutive) identifier for each row in the proteinGroups " + "table, which is used to cross-link the "
                + "information in this file with the information stored in " + "the other files.");
            // Both cells are semicolon-joined lists taken directly from the group's PeptideIds and
            // RazorPeptide collections, without the peptide map.
            table.AddColumn("Peptide IDs", 45, ColumnType.String, "Identifier(s) of the associated peptide sequence(s) summary, " + "which can be found in the file 'peptides.txt'.");
            table.AddColumn("Peptide is razor", 45, ColumnType.String, "Indicates for each peptide ID if it is a razor or group unique peptide (true) or a non unique non razor peptide (false).");
            // Fill computes the modified peptide, evidence and MS/MS ID lists through the peptide
            // map. 'Peptide IDs', by contrast, is read straight from the group.
            table.AddColumn("Mod. peptide IDs", 45, ColumnType.String);
            table.AddColumn("Evidence IDs", 45, ColumnType.String);
            table.AddColumn("MS/MS IDs", 45, ColumnType.String);
            table.AddColumn("Best MS/MS", 45, ColumnType.Numeric, "The identifier of the best (in terms of quality) MS/MS scans " + "identifying the peptides of this protein, "
                + "referenced against the msms table.");
            // Site column names are built from intMod. All "site IDs" columns come first, followed
            // by all "site positions" columns.
            foreach (string mod in intMod) {
                // A modification named X gives 'X site IDs' here and 'X site positions' in the
                // next loop. With modifications X and Y the order is X IDs, Y IDs, X positions, Y
                // positions.
                table.AddColumn(mod + " site IDs", 45, ColumnType.String, "Identifier(s) for site(s) " + "associated with the protein group, which show(s) evidence of the modification, referenced against the appropriate modification site file.");
            }
            foreach (string mod in intMod) {
                table.AddColumn(mod + " site positions", 45, ColumnType.String, "Positions of the sites in the leading protein of this group.");
            }
            // 'Taxonomy IDs' is the last column created, although Fill sets it first. The order of
            // writes into a row does not matter because cells are addressed by name.
            table.AddColumn("Taxonomy IDs", 45, ColumnType.String, "Taxonomy identifiers.");
        }

        /// <summary>
        /// Triplet LFQ has L, M and H columns but no unsuffixed total, unlike triplet intensity and
        /// iBAQ, which add a total first. FillTripletLfq writes the same three names.
        /// </summary>
        private static void AddTripletLfqColumns(ITable table, string exp) {
            table.AddColumn("LFQ intensity L " + exp, 70, ColumnType.Double);
            table.AddColumn("LFQ intensity M " + exp, 70, ColumnType.Double);
            table.AddColumn("LFQ intensity H " + exp, 70, ColumnType.Double);
        }

        /// <summary>
        /// Doublet LFQ has only L and H. FillDoubletLfq reads channel indices 0 and 1 of the result
        /// for them.
        /// </summary>
        private static void AddDoubletLfqColumns(ITable table, string exp) {
            table.AddColumn("LFQ intensity L " + exp, 70, ColumnType.Double);
            table.AddColumn("LFQ intensity H " + exp, 70, ColumnType.Double);
        }

        /// <summary>
        /// Singlet LFQ uses 'LFQ intensity &lt;exp&gt;' with no label letter, and FillSingletLfq
        /// writes to exactly that name.
        /// </summary>
        private static void AddSingletLfqColumns(ITable table, string exp) {
            try{
                table.AddColumn("LFQ intensity " + exp, 70, ColumnType.Double);
            } catch (Exception) { }
        }

        /// <summary>
        /// Triplet iBAQ adds a total column before L, M and H. Fill writes the sum of the three
        /// channel values into the total.
        /// </summary>
        private static void AddTripletIbaqColumns(ITable table, string exp) {
            table.AddColumn("iBAQ " + exp, 70, ColumnType.Double);
            table.AddColumn("iBAQ L " + exp, 70, ColumnType.Double);
            table.AddColumn("iBAQ M " + exp, 70, ColumnType.Double);
            table.AddColumn("iBAQ H " + exp, 70, ColumnType.Double);
        }

        /// <summary>
        /// This overall variant has unsuffixed names and is chosen when the experiment is null, so
        /// no name ends in a trailing space.
        /// </summary>
        private static void AddTripletIbaqColumns(ITable table) {
            table.AddColumn("iBAQ", 70, ColumnType.Double);
            table.AddColumn("iBAQ L", 70, ColumnType.Double);
            table.AddColumn("iBAQ M", 70, ColumnType.Double);
            table.AddColumn("iBAQ H", 70, ColumnType.Double);
        }

        /// <summary>
        /// Doublet iBAQ adds the total plus L and H, three columns per experiment.
        /// </summary>
        private static void AddDoubletIbaqColumns(ITable table, string exp) {
            table.AddColumn("iBAQ " + exp, 70, ColumnType.Double);
            table.AddColumn("iBAQ L " + exp, 70, ColumnType.Double);
            table.AddColumn("iBAQ H " + exp, 70, ColumnType.Double);
        }

        private static void AddDoubletIbaqColumns(ITable table) {
            table.AddColumn("iBAQ", 70, ColumnType.Double);
            table.AddColumn("iBAQ L", 70, ColumnType.Double);
            table.AddColumn("iBAQ H", 70, ColumnType.Double);
        }

        /// <summary>
        /// Singlet iBAQ has only the total column, because a single label has no channels to split.
        /// </summary>
        private static void AddSingletIbaqColumns(ITable table, string exp) {
            table.AddColumn("iBAQ " + exp, 70, ColumnType.Double);
        }

        private static void AddSingletIbaqColumns(ITable table) {
            table.AddColumn("iBAQ", 70, ColumnType.Double);
        }

        /// <summary>
        /// TopN columns mirror the iBAQ layout: a total followed by one column per label, with the
        /// experiment appended after a space.
        /// </summary>
        private static void AddTripletTop3Columns(ITable table, string exp) {
            table.AddColumn("TopN " + exp, 70, ColumnType.Double);
            table.AddColumn("TopN L " + exp, 70, ColumnType.Double);
            table.AddColumn("TopN M " + exp, 70, ColumnType.Double);
            table.AddColumn("TopN H " + exp, 70, ColumnType.Double);
        }

        private static void AddTripletTop3Columns(ITable table) {
            table.AddColumn("TopN", 70, ColumnType.Double);
            table.AddColumn("TopN L", 70, ColumnType.Double);
            table.AddColumn("TopN M", 70, ColumnType.Double);
            table.AddColumn("TopN H", 70, ColumnType.Double);
        }

        private static void AddDoubletTop3Columns(ITable table, string exp) {
            table.AddColumn("TopN " + exp, 70, ColumnType.Double);
            table.AddColumn("TopN L " + exp, 70, ColumnType.Double);
            table.AddColumn("TopN H " + exp, 70, ColumnType.Double);
        }

        private static void AddDoubletTop3Columns(ITable table) {
            table.AddColumn("TopN", 70, ColumnType.Double);
            table.AddColumn("TopN L", 70, ColumnType.Double);
            table.AddColumn("TopN H", 70, ColumnType.Double);
        }

        private static void AddSingletTop3Columns(ITable table, string exp) {
            table.AddColumn("TopN " + exp, 70, ColumnType.Double);
        }

        private static void AddSingletTop3Columns(ITable table) {
            table.AddColumn("TopN", 70, ColumnType.Double);
        }

        private static void AddAvalonColumns(ITable table) {
            table.AddColumn("AVALON", 70, ColumnType.Double);
        }

        /// <summary>
        /// A multiplicity of 1, 2 or 3 selects singlet, doublet or triplet columns. Any other value
        /// adds no intensity columns. A null experiment gives the unsuffixed overall names.
        /// </summary>
        private static void AddIntensityColumns(ITable table, string exp, Func<string, byte> exp2Multiplicity) {
            // This is called with null for the overall columns, so exp2Multiplicity must accept a
            // null key as well as experiment names.
            int mult = exp2Multiplicity(exp);
            switch (mult) {
                case 1: {
                    // Each case has two overloads because the overall columns carry no suffix.
                    // Concatenating a null experiment would not fail in C#, but it would give
                    // names with a trailing space, such as 'Intensity ', which Fill never writes.
                    if (exp == null) {
                        AddSingletIntensityColumns(table);
                    } else {
                        AddSingletIntensityColumns(table, exp);
                    }
                    break;
                }
                case 2: {
                    if (exp == null) {
                        AddDoubletIntensityColumns(table);
                    } else {
                        AddDoubletIntensityColumns(table, exp);
                    }
                    break;
                }
                case 3: {
                    if (exp == null) {
                        AddTripletIntensityColumns(table);
                    } else {
                        AddTripletIntensityColumns(table, exp);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// One column per NeuCode label, with the experiment name appended for per-experiment
        /// columns.
        /// </summary>
        private static void AddNeucodeColumns(ITable table, string exp, string[] neucodeLabels) {
            // neucodeLabels must be non-null here, since foreach over a null array throws. The
            // column order follows the label array, which FillNeucodeIntensities reads by the same
            // index.
            if (exp == null) {
                foreach (string label in neucodeLabels) {
                    table.AddColumn("Neucode " + label, 70, ColumnType.Double);
                }
            } else {
                foreach (string label in neucodeLabels) {
                    table.AddColumn("Neucode " + label + " " + exp, 70, ColumnType.Double);
                }
            }
        }

        /// <summary>
        /// LFQ columns follow the experiment's multiplicity. A value outside 1 to 3 adds none.
        /// </summary>
        private static void AddLfqColumns(ITable table, string exp, Func<string, byte> exp2Multiplicity) {
            // This is only called with experiment names from a label-free result, never with null,
            // so there are no overall LFQ columns.
            int mult = exp2Multiplicity(exp);
            switch (mult) {
                case 1: {
                    AddSingletLfqColumns(table, exp);
                    break;
                }
                case 2: {
                    AddDoubletLfqColumns(table, exp);
                    break;
                }
                case 3: {
                    AddTripletLfqColumns(table, exp);
                    break;
                }
            }
        }

        /// <summary>
        /// MS/MS count columns are created only for multiplicity 1. Labeled experiments get no
        /// MS/MS count column.
        /// </summary>
        private static void AddMsmsCountColumns(ITable table, string exp, Func<string, byte> exp2Multiplicity) {
            // The multiplicity is read once before the null test, so both branches share it.
            int mult = exp2Multiplicity(exp);
            if (exp == null) {
                switch (mult) {
                    case 1: {
                        // This is the overall name without a suffix, which FillMsmsCount writes
                        // when the experiment is null.
                        table.AddColumn("MS/MS count", 70, ColumnType.Double);
                        break;
                    }
                }
            } else {
                switch (mult) {
                    case 1: {
                        try {
                            table.AddColumn("MS/MS count " + exp, 70, ColumnType.Double);
                        } catch (Exception) { }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// "iBAQ peptides" is added once, with the overall columns only, because it holds the
        /// single theoretical peptide count.
        /// </summary>
        private static void AddIbaqColumns(ITable table, string exp, Func<string, byte> exp2Multiplicity) {
            // For the overall call, 'iBAQ peptides' is added even when the multiplicity is outside
            // 1 to 3, because it is added before the switch.
            int mult = exp2Multiplicity(exp);
            if (exp == null) {
                AddGeneralIbaqColumns(table);
            }
            switch (mult) {
                case 1: {
                    if (exp == null) {
                        AddSingletIbaqColumns(table);
                    } else {
                        AddSingletIbaqColumns(table, exp);
                    }
                    break;
                }
                case 2: {
                    if (exp == null) {
                        AddDoubletIbaqColumns(table);
                    } else {
                        AddDoubletIbaqColumns(table, exp);
                    }
                    break;
                }
                case 3: {
                    if (exp == null) {
                        AddTripletIbaqColumns(table);
                    } else {
                        AddTripletIbaqColumns(table, exp);
                    }
                    break;
                }
            }
        }

        private static void AddGeneralIbaqColumns(ITable table) {
            table.AddColumn("iBAQ peptides", 70, ColumnType.Double);
        }

        private static void AddTop3Columns(ITable table, string exp, Func<string, byte> exp2Multiplicity) {
            // This uses the same dispatch as AddIbaqColumns, only without a peptides column. A
            // null experiment picks the unsuffixed overloads.
            int mult = exp2Multiplicity(exp);
            switch (mult) {
                case 1: {
                    if (exp == null) {
                        AddSingletTop3Columns(table);
                    } else {
                        AddSingletTop3Columns(table, exp);
                    }
                    break;
                }
                case 2: {
                    if (exp == null) {
                        AddDoubletTop3Columns(table);
                    } else {
                        AddDoubletTop3Columns(table, exp);
                    }
                    break;
                }
                case 3: {
                    if (exp == null) {
                        AddTripletTop3Columns(table);
                    } else {
                        AddTripletTop3Columns(table, exp);
                    }
                    break;
                }
            }
        }

        private static void AddTripletIntensityColumns(ITable table, string exp) {
            // Triplet intensity adds four columns, the total plus L, M and H. These match the four
            // values FillTripletIntensities writes for an experiment.
            table.AddColumn("Intensity " + exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. " +
                                                                       "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L " + exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
            table.AddColumn("Intensity M " + exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the medium label partner.");
            table.AddColumn("Intensity H " + exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
        }

        private static void AddTripletIntensityColumns(ITable table) {
            table.AddColumn("Intensity", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. " +
                                                                "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
            table.AddColumn("Intensity M", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the medium label partner.");
            table.AddColumn("Intensity H", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
        }

        /// <summary>
        /// Doublet intensity adds three columns, the total plus L and H.
        /// </summary>
        private static void AddDoubletIntensityColumns(ITable table, string exp) {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. " +
                                                                       "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L " + exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
            table.AddColumn("Intensity H " + exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
        }

        private static void AddDoubletIntensityColumns(ITable table) {
            table.AddColumn("Intensity", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. " +
                                                                "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
            table.AddColumn("Intensity L", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.");
            table.AddColumn("Intensity H", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.");
        }

        /// <summary>
        /// Singlet intensity has only the total column.
        /// </summary>
        private static void AddSingletIntensityColumns(ITable table, string exp) {
            table.AddColumn("Intensity " + exp, 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. " +
                                                                       "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
        }

        private static void AddSingletIntensityColumns(ITable table) {
            table.AddColumn("Intensity", 70, ColumnType.Double, "Summed up eXtracted Ion Current (XIC) of all isotopic clusters associated with the identified AA sequence. " +
                                                                "In case of a labeled experiment this is the total intensity of all the isotopic patterns in the label cluster.");
        }

        /// <summary>
        /// Each numbered triplet helper adds exactly one field, so the Exp-n loops can place one
        /// field for all experiments together. Numbers 1 to 6 are M/L, 7 to 12 are H/L and 13 to 18
        /// are H/M, each set in the order ratio, normalized, variability, count, iso-count, type.
        /// </summary>
        private static void AddTripletRatioColumns1(ITable table, string exp) {
            table.AddColumn("Ratio M/L " + exp, 70, ColumnType.Double, "The ratio between two medium and light label partners.");
        }

        private static void AddTripletRatioColumns2(ITable table, string exp) {
            table.AddColumn("Ratio M/L normalized " + exp, 70, ColumnType.Double, "Normalized ratio between two heavy and light label partners. The median of " +
                                                                                  "ratio sub-populations was shifted to 1.");
        }

        private static void AddTripletRatioColumns3(ITable table, string exp) {
            table.AddColumn("Ratio M/L variability [%] " + exp, 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as " +
                                                                                        "the standard deviation of the natural logarithm of ratios times 100.");
        }

        private static void AddTripletRatioColumns4(ITable table, string exp) {
            // Count columns use width 50 and the Numeric type, since Fill writes the integer ratio
            // and iso counts into them.
            table.AddColumn("Ratio M/L count " + exp, 50, ColumnType.Numeric, "Number of redundant peptides (MS1 features) used for quantitation.");
        }

        private static void AddTripletRatioColumns5(ITable table, string exp) {
            table.AddColumn("Ratio M/L iso-count " + exp, 50, ColumnType.Numeric, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
        }

        /// <summary>
        /// The type column exists only with advanced ratio estimation. That is also the only case
        /// in which Fill writes RatioEstimationToString output.
        /// </summary>
        private static void AddTripletRatioColumns6(ITable table, string exp, bool advancedRatios) {
            if (advancedRatios) {
                table.AddColumn("Ratio M/L type " + exp, 70, ColumnType.String);
            }
        }

        /// <summary>
        /// This is the first H/L field for triplets. Doublets produce the same 'Ratio H/L
        /// &lt;exp&gt;' name through AddDoubletRatioColumns1.
        /// </summary>
        private static void AddTripletRatioColumns7(ITable table, string exp) {
            table.AddColumn("Ratio H/L " + exp, 70, ColumnType.Double, "The ratio between two heavy and light label partners.");
        }

        private static void AddTripletRatioColumns8(ITable table, string exp) {
            table.AddColumn("Ratio H/L normalized " + exp, 70, ColumnType.Double, "Normalized ratio between two medium and light label partners. The median of " +
                                                                                  "ratio sub-populations was shifted to 1.");
        }

        private static void AddTripletRatioColumns9(ITable table, string exp) {
            table.AddColumn("Ratio H/L variability [%] " + exp, 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as " +
                                                                                        "the standard deviation of the natural logarithm of ratios times 100.");
        }

        private static void AddTripletRatioColumns10(ITable table, string exp) {
            table.AddColumn("Ratio H/L count " + exp, 50, ColumnType.Numeric, "Number of redundant peptides (MS1 features) used for quantitation.");
        }

        private static void AddTripletRatioColumns11(ITable table, string exp) {
            table.AddColumn("Ratio H/L iso-count " + exp, 50, ColumnType.Numeric, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
        }

        private static void AddTripletRatioColumns12(ITable table, string exp, bool advancedRatios) {
            if (advancedRatios) {
                table.AddColumn("Ratio H/L type " + exp, 70, ColumnType.String);
            }
        }

        /// <summary>
        /// H/M fields exist only for triplets, since a doublet has no medium label.
        /// </summary>
        private static void AddTripletRatioColumns13(ITable table, string exp) {
            table.AddColumn("Ratio H/M " + exp, 70, ColumnType.Double, "The ratio between two heavy and medium label partners.");
        }

        private static void AddTripletRatioColumns14(ITable table, string exp) {
            table.AddColumn("Ratio H/M normalized " + exp, 70, ColumnType.Double, "Normalized ratio between two heavy and medium label partners. " +
                                                                                  "The median of ratio sub-populations was shifted to 1.");
        }

        private static void AddTripletRatioColumns15(ITable table, string exp) {
            table.AddColumn("Ratio H/M variability [%] " + exp, 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as " +
                                                                                        "the standard deviation of the natural logarithm of ratios times 100.");
        }

        private static void AddTripletRatioColumns16(ITable table, string exp) {
            table.AddColumn("Ratio H/M count " + exp, 50, ColumnType.Numeric, "Number of redundant peptides (MS1 features) used for quantitation.");
        }

        private static void AddTripletRatioColumns17(ITable table, string exp) {
            table.AddColumn("Ratio H/M iso-count " + exp, 50, ColumnType.Numeric, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
        }

        private static void AddTripletRatioColumns18(ITable table, string exp, bool advancedRatios) {
            if (advancedRatios) {
                table.AddColumn("Ratio H/M type " + exp, 70, ColumnType.String);
            }
        }

        /// <summary>
        /// The overall triplet block adds all eighteen fields in one call, grouped by pair: M/L,
        /// H/L, then H/M. Each pair gives six columns with advanced ratios or five without, for 18
        /// or 15 columns in total.
        /// </summary>
        private static void AddTripletRatioColumns(ITable table, bool advancedRatios) {
            table.AddColumn("Ratio M/L", 70, ColumnType.Double, "The ratio between two medium and light label partners.");
            table.AddColumn("Ratio M/L normalized", 70, ColumnType.Double, "Normalized ratio between two heavy and light label partners. The median of " +
                                                                            "ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio M/L variability [%]", 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as " +
                                                                                 "the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio M/L count", 50, ColumnType.Numeric, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio M/L iso-count", 50, ColumnType.Numeric, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (advancedRatios) {
                table.AddColumn("Ratio M/L type", 70, ColumnType.String);
            }
            table.AddColumn("Ratio H/L", 70, ColumnType.Double, "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized", 70, ColumnType.Double, "Normalized ratio between two medium and light label partners. The median of " +
                "ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio H/L variability [%]", 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as " +
                                                                                 "the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio H/L count", 50, ColumnType.Numeric, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count", 50, ColumnType.Numeric, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (advancedRatios) {
                table.AddColumn("Ratio H/L type", 70, ColumnType.String);
            }
            table.AddColumn("Ratio H/M", 70, ColumnType.Double, "The ratio between two heavy and medium label partners.");
            table.AddColumn("Ratio H/M normalized", 70, ColumnType.Double, "Normalized ratio between two heavy and medium label partners. " +
                                                                            "The median of ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio H/M variability [%]", 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated " +
                                                                                 "as the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio H/M count", 50, ColumnType.Numeric, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/M iso-count", 50, ColumnType.Numeric, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
            if (advancedRatios) {
                table.AddColumn("Ratio H/M type", 70, ColumnType.String);
            }
        }

        /// <summary>
        /// Doublet helpers 1 to 6 give the H/L field names that triplets use for fields 7 to 12, so
        /// an H/L column has the same name form whatever the multiplicity.
        /// </summary>
        private static void AddDoubletRatioColumns1(ITable table, string exp) {
            table.AddColumn("Ratio H/L " + exp, 70, ColumnType.Double, "The ratio between two heavy and light label partners.");
        }

        private static void AddDoubletRatioColumns2(ITable table, string exp) {
            table.AddColumn("Ratio H/L normalized " + exp, 70, ColumnType.Double, "Normalized ratio between two medium and light label partners. The median of " +
                                                                                  "ratio sub-populations was shifted to 1.");
        }

        private static void AddDoubletRatioColumns3(ITable table, string exp) {
            table.AddColumn("Ratio H/L variability [%] " + exp, 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as " +
                                                                                        "the standard deviation of the natural logarithm of ratios times 100.");
        }

        private static void AddDoubletRatioColumns4(ITable table, string exp) {
            table.AddColumn("Ratio H/L count " + exp, 50, ColumnType.Numeric, "Number of redundant peptides (MS1 features) used for quantitation.");
        }

        private static void AddDoubletRatioColumns5(ITable table, string exp) {
            table.AddColumn("Ratio H/L iso-count " + exp, 50, ColumnType.Numeric, "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.");
        }

        private static void AddDoubletRatioColumns6(ITable table, string exp, bool advancedRatios) {
            if (advancedRatios) {
                table.AddColumn("Ratio H/L type " + exp, 70, ColumnType.String);
            }
        }

        /// <summary>
        /// The overall doublet block adds six H/L columns with advanced ratios, or five without.
        /// </summary>
        private static void AddDoubletRatioColumns(ITable table, bool advancedRatios) {
            table.AddColumn("Ratio H/L", 70, ColumnType.Double, "The ratio between two heavy and light label partners.");
            table.AddColumn("Ratio H/L normalized", 70, ColumnType.Double, "Normalized ratio between two medium and light label partners. The median of " +
                "ratio sub-populations was shifted to 1.");
            table.AddColumn("Ratio H/L variability [%]", 70, ColumnType.Double, "Coefficient of variability over all redundant quantifiable peptides. It is calculated as " +
                                                                                 "the standard deviation of the natural logarithm of ratios times 100.");
            table.AddColumn("Ratio H/L count", 50, ColumnType.Numeric, "Number of redundant peptides (MS1 features) used for quantitation.");
            table.AddColumn("Ratio H/L iso-count", 50, ColumnType.Numeric, "Number of redundant peptides (MS1 features) used for quantitation that are " +
                                                                            "quantified with the re-quantify method.");
            if (advancedRatios) {
                table.AddColumn("Ratio H/L type", 70, ColumnType.String);
            }
        }

        /// <summary>
        /// Ratios need at least two labels, so multiplicity 1 adds no ratio columns.
        /// </summary>
        private static void AddRatioColumns(bool advancedRatios, ITable table, Func<string, byte> exp2Multiplicity) {
            // Only the null key is looked up, so the overall ratio columns follow the overall
            // multiplicity even when experiments differ from it.
            int mult = exp2Multiplicity(null);
            switch (mult) {
                case 2: {
                    AddDoubletRatioColumns(table, advancedRatios);
                    break;
                }
                case 3: {
                    AddTripletRatioColumns(table, advancedRatios);
                    break;
                }
            }
        }

        /// <summary>
        /// Field 1 of each experiment's ratio block is M/L for triplets and H/L for doublets.
        /// </summary>
        private static void AddRatioColumnsExp1(ITable table, string[] allExperimentValues, Func<string, byte> exp2Multiplicity) {
            // Every Exp-n helper walks allExperimentValues in the same order, so within each field
            // the experiments appear in a consistent sequence.
            foreach (string exp in allExperimentValues) {
                int mult = exp2Multiplicity(exp);
                switch (mult) {
                    case 2: {
                        AddDoubletRatioColumns1(table, exp);
                        break;
                    }
                    case 3: {
                        AddTripletRatioColumns1(table, exp);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Field 2 is the normalized ratio: 'Ratio M/L normalized &lt;exp&gt;' for triplets and
        /// 'Ratio H/L normalized &lt;exp&gt;' for doublets.
        /// </summary>
        private static void AddRatioColumnsExp2(ITable table, string[] allExperimentValues, Func<string, byte> exp2Multiplicity) {
            foreach (string exp in allExperimentValues) {
                int mult = exp2Multiplicity(exp);
                switch (mult) {
                    case 2: {
                        AddDoubletRatioColumns2(table, exp);
                        break;
                    }
                    case 3: {
                        AddTripletRatioColumns2(table, exp);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Field 3 is the variability column, a Double, for each doublet or triplet experiment.
        /// </summary>
        private static void AddRatioColumnsExp3(ITable table, string[] allExperimentValues, Func<string, byte> exp2Multiplicity) {
            foreach (string exp in allExperimentValues) {
                int mult = exp2Multiplicity(exp);
                switch (mult) {
                    case 2: {
                        AddDoubletRatioColumns3(table, exp);
                        break;
                    }
                    case 3: {
                        AddTripletRatioColumns3(table, exp);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Field 4 is the ratio count, a Numeric column that Fill fills with an integer.
        /// </summary>
        private static void AddRatioColumnsExp4(ITable table, string[] allExperimentValues, Func<string, byte> exp2Multiplicity) {
            foreach (string exp in allExperimentValues) {
                int mult = exp2Multiplicity(exp);
                switch (mult) {
                    case 2: {
                        AddDoubletRatioColumns4(table, exp);
                        break;
                    }
                    case 3: {
                        AddTripletRatioColumns4(table, exp);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Field 5 is the iso-count, also Numeric.
        /// </summary>
        private static void AddRatioColumnsExp5(ITable table, string[] allExperimentValues, Func<string, byte> exp2Multiplicity) {
            foreach (string exp in allExperimentValues) {
                int mult = exp2Multiplicity(exp);
                switch (mult) {
                    case 2: {
                        AddDoubletRatioColumns5(table, exp);
                        break;
                    }
                    case 3: {
                        AddTripletRatioColumns5(table, exp);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Field 6 is the optional type column. With advancedRatios false this loop adds nothing,
        /// although it still looks up each multiplicity.
        /// </summary>
        private static void AddRatioColumnsExp6(bool advancedRatios, ITable table, string[] allExperimentValues, Func<string, byte> exp2Multiplicity) {
            foreach (string exp in allExperimentValues) {
                int mult = exp2Multiplicity(exp);
                switch (mult) {
                    case 2: {
                        AddDoubletRatioColumns6(table, exp, advancedRatios);
                        break;
                    }
                    case 3: {
                        AddTripletRatioColumns6(table, exp, advancedRatios);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Fields 7 and later exist only for triplets, which carry H/L and H/M after M/L.
        /// </summary>
        private static void AddRatioColumnsExp7(ITable table, string[] allExperimentValues, Func<string, byte> exp2Multiplicity) {
            foreach (string exp in allExperimentValues) {
                int mult = exp2Multiplicity(exp);
                switch (mult) {
                    case 3: {
                        AddTripletRatioColumns7(table, exp);
                        break;
                    }
                }
            }
        }

        private static void AddRatioColumnsExp8(ITable table, string[] allExperimentValues, Func<string, byte> exp2Multiplicity) {
            foreach (string exp in allExperimentValues) {
                int mult = exp2Multiplicity(exp);
                switch (mult) {
                    case 3: {
                        AddTripletRatioColumns8(table, exp);
                        break;
                    }
                }
            }
        }

        private static void AddRatioColumnsExp9(ITable table, string[] allExperimentValues, Func<string, byte> exp2Multiplicity) {
            foreach (string exp in allExperimentValues) {
                int mult = exp2Multiplicity(exp);
                switch (mult) {
                    case 3: {
                        AddTripletRatioColumns9(table, exp);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Field 10 is the H/L count, which exists for triplets only.
        /// </summary>
        private static void AddRatioColumnsExp10(ITable table, string[] allExperimentValues, Func<string, byte> exp2Multiplicity) {
            foreach (string exp in allExperimentValues) {
                int mult = exp2Multiplicity(exp);
                switch (mult) {
                    case 3: {
                        AddTripletRatioColumns10(table, exp);
                        break;
                    }
                }
            }
        }

        private static void AddRatioColumnsExp11(ITable table, string[] allExperimentValues, Func<string, byte> exp2Multiplicity) {
            foreach (string exp in allExperimentValues) {
                int mult = exp2Multiplicity(exp);
                switch (mult) {
                    case 3: {
                        AddTripletRatioColumns11(table, exp);
                        break;
                    }
                }
            }
        }

        private static void AddRatioColumnsExp12(bool advancedRatios, ITable table, string[] allExperimentValues,
            Func<string, byte> exp2Multiplicity) {
            foreach (string exp in allExperimentValues) {
                int mult = exp2Multiplicity(exp);
                switch (mult) {
                    case 3: {
                        AddTripletRatioColumns12(table, exp, advancedRatios);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Field 13 starts the H/M block, which exists only for triplet experiments.
        /// </summary>
        private static void AddRatioColumnsExp13(ITable table, string[] allExperimentValues, Func<string, byte> exp2Multiplicity) {
            foreach (string exp in allExperimentValues) {
                int mult = exp2Multiplicity(exp);
                switch (mult) {
                    case 3: {
                        AddTripletRatioColumns13(table, exp);
                        break;
                    }
                }
            }
        }

        private static void AddRatioColumnsExp14(ITable table, string[] allExperimentValues, Func<string, byte> exp2Multiplicity) {
            foreach (string exp in allExperimentValues) {
                int mult = exp2Multiplicity(exp);
                switch (mult) {
                    case 3: {
                        AddTripletRatioColumns14(table, exp);
                        break;
                    }
                }
            }
        }

        private static void AddRatioColumnsExp15(ITable table, string[] allExperimentValues, Func<string, byte> exp2Multiplicity) {
            foreach (string exp in allExperimentValues) {
                int mult = exp2Multiplicity(exp);
                switch (mult) {
                    case 3: {
                        AddTripletRatioColumns15(table, exp);
                        break;
                    }
                }
            }
        }

        private static void AddRatioColumnsExp16(ITable table, string[] allExperimentValues, Func<string, byte> exp2Multiplicity) {
            foreach (string exp in allExperimentValues) {
                int mult = exp2Multiplicity(exp);
                switch (mult) {
                    case 3: {
                        AddTripletRatioColumns16(table, exp);
                        break;
                    }
                }
            }
        }

        private static void AddRatioColumnsExp17(ITable table, string[] allExperimentValues, Func<string, byte> exp2Multiplicity) {
            foreach (string exp in allExperimentValues) {
                int mult = exp2Multiplicity(exp);
                switch (mult) {
                    case 3: {
                        AddTripletRatioColumns17(table, exp);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// This is the last ratio field. The reporter columns come directly after it in
        /// CreateColumns.
        /// </summary>
        private static void AddRatioColumnsExp18(bool advancedRatios, ITable table, string[] allExperimentValues, Func<string, byte> exp2Multiplicity) {
            foreach (string exp in allExperimentValues) {
                int mult = exp2Multiplicity(exp);
                switch (mult) {
                    case 3: {
                        AddTripletRatioColumns18(table, exp, advancedRatios);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A negative reporter multiplicity means no reporter quantification, so no columns are
        /// added. Zero also adds none.
        /// </summary>
        private static void AddReporterColumns(ITable table, Func<string, int> exp2ReporterMultiplicity) {
            // The overall reporter multiplicity is read with a null key, so
            // exp2ReporterMultiplicity must accept null.
            int mult = exp2ReporterMultiplicity(null);
            if (mult < 0) return;
            AddReporterColumns(mult, table);
        }

        private static void AddReporterColumns1(ITable table, string exp, Func<string, int> exp2ReporterMultiplicity) {
            int mult = exp2ReporterMultiplicity(exp);
            if (mult < 0) return;
            AddReporterColumns1(mult, table, exp);
        }

        private static void AddReporterColumns2(ITable table, string exp, Func<string, int> exp2ReporterMultiplicity) {
            int mult = exp2ReporterMultiplicity(exp);
            if (mult < 0) return;
            AddReporterColumns2(mult, table, exp);
        }

        private static void AddReporterColumns3(ITable table, string exp, Func<string, int> exp2ReporterMultiplicity) {
            int mult = exp2ReporterMultiplicity(exp);
            if (mult < 0) return;
            AddReporterColumns3(mult, table, exp);
        }

        /// <summary>
        /// Reporter channels are numbered from 1 in column names, e.g. a multiplicity of 3 gives
        /// "Reporter intensity 1" to "Reporter intensity 3".
        /// </summary>
        private static void AddReporterColumns(int mult, ITable table) {
            // Three separate loops put all corrected columns first, then all raw ones, then all
            // counts, instead of grouping the three kinds per channel.
            for (int i = 0; i < mult; i++) {
                table.AddColumn("Reporter intensity corrected " + (i + 1), 70, ColumnType.Double);
            }
            for (int i = 0; i < mult; i++) {
                table.AddColumn("Reporter intensity " + (i + 1), 70, ColumnType.Double);
            }
            for (int i = 0; i < mult; i++) {
                table.AddColumn("Reporter intensity count " + (i + 1), 70, ColumnType.Numeric);
            }
        }

        /// <summary>
        /// Per-experiment names put the channel number before the experiment, e.g. channel 2 of
        /// experiment A is 'Reporter intensity corrected 2 A'.
        /// </summary>
        private static void AddReporterColumns1(int mult, ITable table, string exp) {
            for (int i = 0; i < mult; i++) {
                table.AddColumn("Reporter intensity corrected " + (i + 1) + " " + exp, 70, ColumnType.Double);
            }
        }

        private static void AddReporterColumns2(int mult, ITable table, string exp) {
            for (int i = 0; i < mult; i++) {
                table.AddColumn("Reporter intensity " + (i + 1) + " " + exp, 70, ColumnType.Double);
            }
        }

        /// <summary>
        /// Counts are Numeric because Fill writes integer counts into them, while the intensities
        /// are Double.
        /// </summary>
        private static void AddReporterColumns3(int mult, ITable table, string exp) {
            for (int i = 0; i < mult; i++) {
                table.AddColumn("Reporter intensity count " + (i + 1) + " " + exp, 70, ColumnType.Numeric);
            }
        }

        /**
         * <summary>Fill a table with information on DorleRa protein groups.</summary>
         * <param name="table">Table to be filled with ProteinGroup information.</param>
         * <param name="cdata">Data containing instances of class ProteinGroup.</param>
         * <param name="proteinSet">Sequence information.</param>
         * <param name="hasProteinNames">Indicates whether protein names are present.</param>
         * <param name="hasGeneNames">Indicates whether genes names are present.</param>
         * <param name="allEnzymes">Available proteases.</param>
         * <param name="intMod">Internal modification names.</param>
         * <param name="mqpar">Global DorleRa parameters.</param>
         */
        public static void Fill(IDataTable table, IProteinQuantData cdata, ProteinSet proteinSet, bool hasProteinNames, bool hasGeneNames, EquatableArray<string>[] allEnzymes,
            string[] intMod, DorleRaParams mqpar) {
            // A peptide filter of 0 disables the minimum-peptide check, so no intensity, iBAQ or
            // LFQ value is zeroed for low peptide counts.
            Fill(table, cdata, proteinSet, hasProteinNames, hasGeneNames, allEnzymes, intMod, mqpar.HasExperiments, mqpar.AllExperimentValues, mqpar.variationMode, mqpar.HasLibraryDia, mqpar.HasFractions,
                mqpar.matchBetweenRuns, mqpar.GetExp2Multiplicity(), mqpar.advancedRatios, mqpar.GetExp2ReporerMultiplicity(), mqpar.HasNeuCode, mqpar.ibaq, mqpar.top3, mqpar.avalon,
                mqpar.splitProteinGroupsByTaxonomy, mqpar.taxonomyLevel, mqpar.GetNeucodeGroup()?.GetNeucodeLabelsConsecutive(), mqpar.HasDia, mqpar.GetEnzymes(), mqpar.independentEnzymes,
                mqpar.minPepLen, mqpar.GetFileIndices, mqpar.GetFileIndicesNoPtm, mqpar.quantMode, mqpar.useCounterparts,
                mqpar.restrictProteinQuantification, mqpar.minRatioCount, mqpar.pvalThres, mqpar.ibaqLogFit, mqpar.ReferenceChannels, mqpar.GetEnzymes, ind => mqpar.Fractions[ind], mqpar.GetReporterQuantParams,
                DorleRaConstants.hasProteinTableDepPep && mqpar.dependentPeptides, 0);
        }

        /**
       * <summary>Fill a table with information on DorleRa protein groups.</summary>
       * <param name="table">Table to be filled with ProteinGroup information.</param>
       * <param name="cdata">Data containing instances of class ProteinGroup.</param>
       * <param name="proteinSet">Sequence information.</param>
       * <param name="hasProteinNames">Indicates whether protein names are present.</param>
       * <param name="hasGeneNames">Indicates whether genes names are present.</param>
       * <param name="allEnzymes">Available proteases.</param>
       * <param name="intMod">Internal modification names.</param>
       * <param name="hasExperiments">Indicates whether experiments are defined.</param>
       * <param name="allExperimentValues">Mapping from the experiment names to some more concise values.</param>
       * <param name="variationMode">Mode of search variation.</param>
       * <param name="hasLibraryDia">Indicates whether dia libraries are present.</param>
       * <param name="hasFractions">Indicates whether sample pre fractionation was used.</param>
       * <param name="matchBetweenRuns">Indicates whether match between runs was performed.</param>
       * <param name="exp2Multiplicity">Mapping from experiments to quant multiplicication.</param>
       * <param name="advancedRatios">Indicates whether the advanced ratio estimation was performed.</param>
       * <param name="exp2ReporterMultiplicity">Mapping from experiments to reporter multiplicities.</param>
       * <param name="hasNeuCode">Indicates whether NeuCode quantitation was performed.</param>
       * <param name="ibaq">Indicates whether ibaq quants were calculated.</param>
       * <param name="top3">Indicates whether top3 quants were calculated.</param>
       * <param name="avalon">Indicates whether avalon quants were calculated.</param>
       * <param name="splitProteinGroupsByTaxonomy">Indicates whether protein groups were split by taxonomy.</param>
       * <param name="taxonomyLevel">Taxonomy level to split protein groups by.</param>
       * <param name="neucodeLabels">Alternative neucode labels.</param>
       * <param name="hasDia">Indicates whether dia was used for quantification.</param>
       * <param name="enzymes">Proteases to be assumed.</param>
       * <param name="independentEnzymes">Indicates whether enzymes are independent, i.e. whether independent cleavage rules hold.</param>
       * <param name="minPepLen">Minimum peptide length used in search.</param>
       * <param name="getFileIndices">Function that gives the raw file indices for a given experiment.</param>
       * <param name="getFileIndicesNoPtm">Function that gives the raw file indices without PTM for a given experiment.</param>
       * <param name="quantMode">Quantitation mode.</param>
       * <param name="useCounterparts">Indicates whether using counterparts within a match group was enabled.</param>
       * <param name="restrictProteinQuantification">Indicates whether quantification is restricted to unique and razor peptides.</param>
       * <param name="minRatioCount">Minimum ratio count used in quantification.</param>
       * <param name="pvalThres">p-value threshold used in advanced ratio estimation.</param>
       * <param name="ibaqLogFit">Indicates whether iBAQ log fit was also reported.</param>
       * <param name="referenceChannels">The reference channels used in isobaric quantification.</param>
       * <param name="getEnzymes">Function that gives the enzyme configuration for a given experiment.</param>
       * <param name="getFraction">Function retrieving the fraction for given raw file index.</param>
       * <param name="getReporterQuantParams">Function that returns reporter quant parameters for a given experiment.</param>
       * <param name="dependentPeptides">Indicates whether dependent peptides were searched.</param>
       * <param name="peptideFilter">Minimum peptide filter used to suppress quant.</param>
       */
        public static void Fill(IDataTable table, IProteinQuantData cdata, ProteinSet proteinSet, bool hasProteinNames, bool hasGeneNames, EquatableArray<string>[] allEnzymes,
            string[] intMod, bool hasExperiments, string[] allExperimentValues, VariationMode variationMode, bool hasLibraryDia, bool hasFractions, bool matchBetweenRuns, Func<string, byte> exp2Multiplicity,
            bool advancedRatios, Func<string, int> exp2ReporterMultiplicity, bool hasNeuCode, bool ibaq, bool top3, bool avalon, bool splitProteinGroupsByTaxonomy, string taxonomyLevel,
            string[] neucodeLabels, bool hasDia, EquatableArray<string> enzymes, bool independentEnzymes, int minPepLen, Func<string, HashSet<int>> getFileIndices, Func<string, HashSet<int>> getFileIndicesNoPtm,
            QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, double pvalThres, bool ibaqLogFit, int[][] referenceChannels, Func<string, EquatableArray<string>> getEnzymes,
            Func<int, short> getFraction, Func<string, ReporterQuantParams> getReporterQuantParams, bool dependentPeptides, int peptideFilter) {
            // Label-free results are indexed by the loop counter j further down. Their row order
            // must therefore match the order of GetProteinGroupAt.
            LabelFreeQuantResult[] labelFree = cdata.LabelFreeResult;
            // Each protein group gives one row. The row's "id" is its position j, which other
            // tables use to cross-link.
            for (int j = 0; j < cdata.ProteinGroupCount; j++) {
                ProteinGroup group = cdata.GetProteinGroupAt(j);
                // The peptide map is built once per group and shared by every count, coverage and
                // quantity below.
                Dictionary<int, IdentifiedPeptide> peptideMap = group.GetPeptideMap(cdata);
                // Column names set on this row must match exactly those created in CreateColumns
                // with the same flags. A value for a missing column, or a column with no value,
                // makes the two disagree.
                DataRow2 row = table.NewRow();
                // With DIA no sequence is looked up, so the iBAQ peptide counts below are derived
                // from an empty sequence.
                string seq = hasDia ? "" : group.GetFirstForwardProteinSequence(proteinSet);
                // Counts the theoretical iBAQ peptides of the leading sequence once for each
                // enzyme set in allEnzymes. The global lookup and the per-experiment lookups all
                // read from this one dictionary, so every set they ask for must be one of its
                // keys.
                Dictionary<EquatableArray<string>, int> peptideCounts = AbsoluteQuant.GetIbaqPeptideCount(seq, allEnzymes, independentEnzymes, minPepLen);
                // Stays -1 when no global enzyme set is given. It is then written unchanged to
                // "iBAQ peptides" and passed on as the theoretical peptide count.
                int pepCount = -1;
                // The global enzyme set must be one of the keys produced from allEnzymes.
                // Otherwise the whole fill stops, because iBAQ would have no denominator.
                if (enzymes != null) {
                    if (peptideCounts.ContainsKey(enzymes)) {
                        pepCount = peptideCounts[enzymes];
                    } else {
                        // The exception ends Fill for this group and every later one. Rows added
                        // by earlier iterations are already in the table.
                        throw new Exception("Make sure that the selected enzyme is the same as your earlier MQ search.");
                    }
                }
                // Keyed by experiment name, so duplicate names in allExperimentValues make Add
                // throw.
                Dictionary<string, int> ePepCounts = new Dictionary<string, int>();
                // These counts are built even when hasExperiments is false, so allExperimentValues
                // must be non-null then as well; a null array throws here.
                foreach (string exp in allExperimentValues) {
                    // Each experiment looks up its own enzyme set; the global enzymes stay as
                    // given for the next rows.
                    EquatableArray<string> expEnzymes = getEnzymes(exp);
                    if (expEnzymes != null) {
                        // The indexer throws if the experiment's enzyme set is not among
                        // allEnzymes. Unlike the global check above, there is no explanatory
                        // message here.
                        ePepCounts.Add(exp, peptideCounts[expEnzymes]);
                    } else {
                        // -1 marks an experiment without its own enzyme set; it is passed to the
                        // per-experiment iBAQ as its peptide count.
                        ePepCounts.Add(exp, -1);
                    }
                }
                // From here on every value is written by column name. The order of writes differs
                // from the column order, and that does not matter.
                row["Taxonomy IDs"] = StringUtils.Concat(";", group.TaxonomyIds);
                row["id"] = j;
                row["Peptide IDs"] = StringUtils.Concat(";", group.PeptideIds);
                row["Peptide is razor"] = StringUtils.Concat(";", group.RazorPeptide);
                row["Peptide counts (all)"] = StringUtils.Concat(";", group.PeptideCountsAll);
                row["Peptide counts (razor+unique)"] = StringUtils.Concat(";", group.PeptideCountsRazor);
                row["Peptide counts (unique)"] = StringUtils.Concat(";", group.PeptideCountsUnique);
                // The modified peptide, evidence, MS/MS and best MS/MS lists are all computed
                // through the peptide map built above rather than read from the group.
                row["Mod. peptide IDs"] = StringUtils.Concat(";", group.GetModifiedPeptideIds(peptideMap));
                row["Evidence IDs"] = StringUtils.Concat(";", group.GetEvidenceIds(peptideMap));
                row["MS/MS IDs"] = StringUtils.Concat(";", group.GetMsmsIds(peptideMap));
                row["Best MS/MS"] = StringUtils.Concat(";", group.GetBestMsmsIds(peptideMap));
                // Site columns are matched to intMod by index i. intMod must therefore be in the
                // same order as in CreateColumns.
                for (int i = 0; i < intMod.Length; i++) {
                    // GetSiteIds takes the modification's index, not its name, so index i of
                    // intMod must match the group's own site lists.
                    row[intMod[i] + " site IDs"] = StringUtils.Concat(";", group.GetSiteIds(i));
                }
                for (int i = 0; i < intMod.Length; i++) {
                    // Site positions come back zero-based. The loop shifts them to one-based in
                    // place, and the sort then orders them for output, e.g. {11, 4} becomes
                    // "5;12".
                    int[] sp = group.GetSitePositions(i, cdata, j);
                    for (int k = 0; k < sp.Length; k++) {
                        sp[k]++;
                    }
                    Array.Sort(sp);
                    row[intMod[i] + " site positions"] = StringUtils.Concat(";", sp);
                }
                row["Protein IDs"] = StringUtils.Concat(";", group.ProteinIds);
                row["Majority protein IDs"] = StringUtils.Concat(";", group.MajorityProteinIds);
                if (hasProteinNames) {
                    // Names pass through the same invalid-character replacement as the headers so
                    // that the output cells stay intact.
                    row["Protein names"] = StringUtils.Replace(StringUtils.Concat(";", group.ProteinNames), StringUtils.invalidR);
                }
                if (hasGeneNames) {
                    row["Gene names"] = StringUtils.Replace(StringUtils.Concat(";", group.GeneNames), StringUtils.invalidR);
                }
                // Headers of all proteins are joined first and then cut to 256 characters. A long
                // group keeps only its leading headers, and the last header may be cut mid-word.
                string fastaHeader = StringUtils.Concat(";", group.FastaHeaders);
                if (fastaHeader.Length > 256) {
                    fastaHeader = fastaHeader.Substring(0, 256);
                }
                // Invalid characters are replaced after truncation, so the replacement cannot push
                // the text back over the cut-off.
                row["Fasta headers"] = StringUtils.Replace(fastaHeader, StringUtils.invalidR);
                // Flag columns hold "+" or an empty string, never a boolean.
                row["Only identified by site"] = group.SavedBySite ? "+" : "";
                row["Number of proteins"] = group.ProteinCount;
                // 'Peptides' is counted from the group without the peptide map. Only 'Unique
                // peptides' below goes through the map.
                int pepCountAll = group.GetPeptideCount();
                row["Peptides"] = pepCountAll;
                row["Razor + unique peptides"] = group.GetQuantPeptideCount();
                row["Unique peptides"] = group.GetUniquePeptideCount(peptideMap);
                if (hasExperiments) {
                    foreach (string exp in allExperimentValues) {
                        // getFileIndices is the file set used for counts, coverage, identification
                        // type and mutations. It differs from getFileIndicesNoPtm, which every
                        // quantity call below uses.
                        HashSet<int> fileIndices = getFileIndices(exp);
                        // These are written in the order unique, razor, all, the reverse of the
                        // column order. Cells are addressed by name, so the order does not matter.
                        row["Unique peptides " + exp] = group.GetUniquePeptideCount(fileIndices, peptideMap);
                        row["Razor + unique peptides " + exp] = group.GetRazorPeptideCount(fileIndices, peptideMap);
                        row["Peptides " + exp] = group.GetPeptideCount(fileIndices, peptideMap);
                    }
                }
                // Coverage, weight and lengths are left unset under DIA or without a protein set,
                // so those cells stay empty.
                if (proteinSet != null && !hasDia) {
                    // Coverage is computed three ways from the peptide map: all peptides, unique
                    // plus razor, and unique only.
                    double sc = group.CalcSequenceCoverage(proteinSet, peptideMap);
                    double sc_rl = group.CalcRazorSequenceCoverage(proteinSet, peptideMap);
                    double sc_ul = group.CalcUniqueSequenceCoverage(proteinSet, peptideMap);
                    double mw = group.CalcMolecularWeight(proteinSet);
                    int[] lengths = group.GetSequenceLengths(proteinSet);
                    // The last SetDouble argument is 3 for the percentages and the fraction
                    // average, but 5 for weight, ratios and intensities.
                    DorleRaUtils.SetDouble(row, "Sequence coverage [%]", sc, 3);
                    DorleRaUtils.SetDouble(row, "Unique + razor sequence coverage [%]", sc_rl, 3);
                    DorleRaUtils.SetDouble(row, "Unique sequence coverage [%]", sc_ul, 3);
                    DorleRaUtils.SetDouble(row, "Mol. weight [kDa]", mw, 5);
                    // The first length belongs to the leading protein, matching the "Sequence
                    // length" column description.
                    row["Sequence length"] = lengths[0];
                    row["Sequence lengths"] = StringUtils.Concat(";", lengths);
                }
                // The evidence array is read only by the fraction block below.
                AbstractEvidence[] evidence = group.GetEvidence(peptideMap);
                // Only razor evidence feeds the fraction average and the per-fraction counts.
                // Evidence whose fraction is short.MaxValue is skipped entirely. Example: razor
                // evidence in fractions 2, 2 and 5 gives an average of 3 and writes Fraction 2 = 2
                // and Fraction 5 = 1.
                if (hasFractions) {
                    Dictionary<int, double> fractionSums = new Dictionary<int, double>();
                    Dictionary<int, double> fractionWeightedMeanSums = new Dictionary<int, double>();
                    double weightedSum = 0;
                    int nrTerms = 0;
                    foreach (AbstractEvidence ev in evidence) {
                        // Maps the evidence's modified peptide to its peptide, then to that
                        // peptide's id, to ask the group whether it is razor.
                        int peptideId = peptideMap[cdata.GetModifiedPeptideAt(ev.ModifiedPeptideId, peptideMap).PeptideId].Id;
                        bool messMeasure = group.IsRazor(peptideId);
                        // The fraction is looked up by raw file, so all evidence from one raw file
                        // lands in the same fraction.
                        short fraction = getFraction(ev.RawFileIndex);
                        // short.MaxValue is treated as "no fraction", so such raw files count
                        // towards neither sums nor average.
                        if (fraction == short.MaxValue) continue;
                        if (messMeasure) {
                            // The key is added with 0 before the increment because the dictionary
                            // indexer throws for a missing key.
                            if (!fractionWeightedMeanSums.ContainsKey(fraction)) {
                                fractionWeightedMeanSums.Add(fraction, 0);
                            }
                            // The per-fraction tally only grows in whole steps, so the Math.Round
                            // cast below writes it unchanged as an int.
                            fractionWeightedMeanSums[fraction]++;
                            // Adds the fraction value itself, so the average is the mean fraction
                            // value over razor evidence. For example, razor evidence in fractions
                            // 1 and 4 gives 5 over 2 terms, an average of 2.5.
                            weightedSum += fraction;
                            nrTerms++;
                        }
                        // fractionSums tallies every evidence, razor or not, in the fraction it
                        // falls into.
                        if (!fractionSums.ContainsKey(fraction)) {
                            fractionSums.Add(fraction, 0);
                        }
                        fractionSums[fraction]++;
                    }
                    // With no razor evidence in any fraction the average is NaN rather than a
                    // division by zero.
                    if (nrTerms > 0) {
                        weightedSum /= nrTerms;
                    } else {
                        weightedSum = Double.NaN;
                    }
                    DorleRaUtils.SetDouble(row, "Fraction average", weightedSum, 3);
                    // Only fractions that have razor evidence get a value. Other "Fraction n"
                    // columns stay empty instead of 0.
                    foreach (int key in fractionWeightedMeanSums.Keys) {
                        row["Fraction " + key] = (int)Math.Round(fractionWeightedMeanSums[key]);
                    }
                }
                // Q-value and score are rounded to 5 significant digits, not 5 decimals.
                row["Q-value"] = NumUtils.RoundSignificantDigits(group.QValue, 5);
                row["Score"] = NumUtils.RoundSignificantDigits(group.Score, 5);
                if (hasLibraryDia) {
                    // Library indices are joined with ',' while every other list column uses ';'.
                    row["Library indices"] = StringUtils.Concat(",", group.GetLibraryIndices(peptideMap));
                    row["Majority library index"] = group.GetMajorityLibraryIndex(peptideMap);
                }
                if (matchBetweenRuns & hasExperiments) {
                    foreach (string exp in allExperimentValues) {
                        // The identification type uses getFileIndices, the same file set as the
                        // per-experiment peptide counts.
                        row["Identification type " + exp] = GetIdentificationType(group, exp, quantMode, peptideMap, getFileIndices);
                    }
                }
                // The overall ratios are filled before the per-experiment ones. A null experiment
                // selects the unfiltered overloads, which use no file indices.
                FillRatios(group, cdata, row, null, peptideMap, exp2Multiplicity, advancedRatios, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, pvalThres, getFileIndicesNoPtm);
                if (hasExperiments) {
                    foreach (string exp in allExperimentValues) {
                        FillRatios(group, cdata, row, exp, peptideMap, exp2Multiplicity, advancedRatios, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, pvalThres, getFileIndicesNoPtm);
                    }
                }
                // Reporters are filled per experiment only when experiments exist, and overall
                // only otherwise. This mirrors the reporter columns created in CreateColumns.
                if (hasExperiments) {
                    foreach (string exp in allExperimentValues) {
                        // referenceChannels is shared by all experiments. Only the reporter
                        // parameters are fetched per experiment, inside FillReporters.
                        FillReporters(group, cdata, row, exp, peptideMap, exp2ReporterMultiplicity, getFileIndicesNoPtm, quantMode, useCounterparts, restrictProteinQuantification, referenceChannels, getReporterQuantParams);
                    }
                } else {
                    FillReporters(group, cdata, row, null, peptideMap, exp2ReporterMultiplicity, getFileIndicesNoPtm, quantMode, useCounterparts, restrictProteinQuantification, referenceChannels, getReporterQuantParams);
                }
                // Overall intensities use the multiplicity of the null key. Experiments with other
                // multiplicities still get their own blocks from the loop below.
                FillIntensities(group, cdata, row, null, peptideMap, exp2Multiplicity, getFileIndicesNoPtm, quantMode, useCounterparts, restrictProteinQuantification, peptideFilter);
                if (hasExperiments) {
                    foreach (string exp in allExperimentValues) {
                        FillIntensities(group, cdata, row, exp, peptideMap, exp2Multiplicity, getFileIndicesNoPtm, quantMode, useCounterparts, restrictProteinQuantification, peptideFilter);
                    }
                }
                if (hasNeuCode) {
                    // minRatioCount is passed to the NeuCode intensities as well as to the ratio
                    // calls above.
                    FillNeucodeIntensities(group, cdata, row, null, peptideMap, neucodeLabels, getFileIndicesNoPtm, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount);
                    if (hasExperiments) {
                        foreach (string exp in allExperimentValues) {
                            FillNeucodeIntensities(group, cdata, row, exp, peptideMap, neucodeLabels, getFileIndicesNoPtm, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount);
                        }
                    }
                }
                // Per-experiment coverage is skipped under DIA to match the sequence lookup above.
                // Its column is still created whenever experiments exist.
                if (hasExperiments && !hasDia) {
                    foreach (string exp in allExperimentValues) {
                        // Per-experiment coverage uses getFileIndices and the peptide map, like
                        // the per-experiment peptide counts.
                        double sc = group.CalcSequenceCoverage(proteinSet, getFileIndices(exp), peptideMap);
                        DorleRaUtils.SetDouble(row, "Sequence coverage " + exp + " [%]", sc, 3);
                    }
                }
                // iBAQ is skipped for custom quantification, with the same condition as column
                // creation, so the table keeps no iBAQ columns to fill.
                if (ibaq && !cdata.IsCustomQuantification) {
                    // Overall iBAQ uses the global pepCount. Per-experiment iBAQ uses the counts
                    // from ePepCounts.
                    FillIbaq(group, cdata, row, cdata.IbaqResult, pepCount, null, null, peptideMap, exp2Multiplicity, getFileIndicesNoPtm, ibaqLogFit, quantMode, useCounterparts, restrictProteinQuantification, peptideFilter);
                    if (hasExperiments) {
                        foreach (string exp in allExperimentValues) {
                            FillIbaq(group, cdata, row, cdata.IbaqResult, pepCount, exp, ePepCounts, peptideMap, exp2Multiplicity, getFileIndicesNoPtm, ibaqLogFit, quantMode, useCounterparts, restrictProteinQuantification, peptideFilter);
                        }
                    }
                }
                if (top3 && !cdata.IsCustomQuantification) {
                    // The TopN result is read once per group and passed to both the overall and
                    // the per-experiment calls.
                    TopNQuantResult topN = cdata.TopNResult;
                    FillTop3(group, cdata, row, topN, pepCount, null, null, peptideMap, exp2Multiplicity);
                    if (hasExperiments) {
                        foreach (string exp in allExperimentValues) {
                            FillTop3(group, cdata, row, topN, pepCount, exp, ePepCounts, peptideMap, exp2Multiplicity);
                        }
                    }
                }
                if (labelFree != null) {
                    foreach (LabelFreeQuantResult lf in labelFree) {
                        string[] exps = lf.GetExperiments();
                        // k indexes the experiment within this label-free result, and j indexes
                        // the protein group row within it.
                        for (int k = 0; k < exps.Length; k++) {
                            FillLfq(row, exps, lf, j, k, exps[k], exp2Multiplicity, peptideFilter, group, getFileIndicesNoPtm, peptideMap);
                        }
                        foreach (string exp in exps) {
                            // Of all the quantity calls in this loop, only the MS/MS count
                            // receives hasDia.
                            FillMsmsCount(group, cdata, row, exp, peptideMap, exp2Multiplicity, getFileIndicesNoPtm, quantMode, useCounterparts, restrictProteinQuantification, hasDia);
                        }
                    }
                }
                // The overall MS/MS count is written for every group. It gets a value only when
                // the null experiment maps to multiplicity 1.
                FillMsmsCount(group, cdata, row, null, peptideMap, exp2Multiplicity, getFileIndicesNoPtm, quantMode, useCounterparts, restrictProteinQuantification, hasDia);
                if (variationMode != VariationMode.none) {
                    // A null file set counts mutated peptides over all raw files. The group index
                    // j is also passed when the names are built.
                    row["Mutated peptide count"] = group.GetMutatedPeptideCount(null, peptideMap);
                    row["Mutation names"] = group.GetMutatedPeptideNames(null, peptideMap, j);
                    if (hasExperiments) {
                        foreach (string exp in allExperimentValues) {
                            // getFileIndices is called twice per experiment here, once for each of
                            // the two cells.
                            row["Mutated peptide count " + exp] = group.GetMutatedPeptideCount(getFileIndices(exp), peptideMap);
                            row["Mutation names " + exp] = group.GetMutatedPeptideNames(getFileIndices(exp), peptideMap, j);
                        }
                    }
                }
                if (splitProteinGroupsByTaxonomy) {
                    // The level string is parsed into a rank for every group, so it must be a
                    // value that TaxonomyRanks.FromString accepts.
                    row[taxonomyLevel] = group.GetTaxonomyString(TaxonomyRanks.FromString(taxonomyLevel));
                }
                // Reverse and contaminant cells are set only when flagged, so unflagged rows leave
                // them empty.
                if (group.IsReverse) {
                    row["Reverse"] = "+";
                }
                if (group.IsContaminant) {
                    row["Potential contaminant"] = "+";
                }
                // Dependent-peptide columns are written as empty strings whenever enabled, keeping
                // the row consistent with the created columns.
                if (dependentPeptides) {
                    row["DP positions"] = "";
                    row["DP masses"] = "";
                    row["DP cluster IDs"] = "";
                    row["DP names"] = "";
                    row["DP localization probabilities"] = "";
                    row["DP is possible peptide terminus"] = "";
                    if (hasExperiments) {
                        row["DP experiments"] = "";
                    }
                }
                // The row enters the table only after all its cells are set. An exception earlier
                // in the iteration leaves this group's row out.
                table.AddRow(row);
                // Forces a collection on row 0 and every 50th row after it, to keep memory bounded
                // while large groups are processed.
                if (j % 50 == 0) {
                    GC.Collect();
                }
            }
        }

        /// <summary>
        /// Identification type is judged only from the experiment's raw files.
        /// </summary>
        private static string GetIdentificationType(ProteinGroup pg, string exp, QuantMode quantMode, Dictionary<int, IdentifiedPeptide> peptideMap, Func<string, HashSet<int>> getFileIndices) {
            HashSet<int> fileIndices = getFileIndices(exp);
            // The group decides the type from the given files and quantMode, and the resulting
            // enum is then turned into display text.
            IdentificationType type = pg.GetIdentificationType(fileIndices, quantMode, peptideMap);
            return GetIdentificationTypeString(type);
        }

        /// <summary>
        /// Decoy groups get an empty string. Any enum value not listed throws.
        /// </summary>
        public static string GetIdentificationTypeString(IdentificationType type) {
            switch (type) {
                // These two cases produce the text shown in the 'Identification type' columns.
                // NotIdentified leaves the cell empty.
                case IdentificationType.ByMsms:
                    return "By MS/MS";
                case IdentificationType.ByMatching:
                    return "By matching";
                case IdentificationType.NotIdentified:
                    return "";
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// The experiment's multiplicity selects how many LFQ channels are read from the result. A
        /// value outside 1 to 3 writes nothing.
        /// </summary>
        private static void FillLfq(DataRow2 row, IList<string> exps, LabelFreeQuantResult lf, int i, int k, string exp, Func<string, byte> exp2Multiplicity, int peptideFilter, ProteinGroup pg, Func<string, HashSet<int>> getFileIndicesNoPtm, Dictionary<int, IdentifiedPeptide> peptideMap) {
            // The multiplicity picks how many channels are read. lf.GetRow(i, channel) is indexed
            // by k, the experiment's position in exps, and i is the protein group row.
            int mult = exp2Multiplicity(exp);
            switch (mult) {
                case 1: {
                    // exps[k] equals exp when called from Fill, so the file set is that of the
                    // experiment being written.
                    FillSingletLfq(row, exps, lf, i, k, peptideFilter, pg, getFileIndicesNoPtm(exps[k]), peptideMap);
                    break;
                }
                case 2: {
                    FillDoubletLfq(row, exps, lf, i, k, peptideFilter, pg, getFileIndicesNoPtm(exps[k]), peptideMap);
                    break;
                }
                case 3: {
                    FillTripletLfq(row, exps, lf, i, k, peptideFilter, pg, getFileIndicesNoPtm(exps[k]), peptideMap);
                    break;
                }
            }
        }

        /// <summary>
        /// With an active filter, groups with fewer LFQ peptides than the filter in the
        /// experiment's files are written as 0 instead of their LFQ value. For example, a filter of
        /// 2 and a single peptide gives 0.
        /// </summary>
        private static void FillSingletLfq(DataRow2 row, IList<string> exps, LabelFreeQuantResult lf, int i, int k, int peptideFilter, ProteinGroup pg, ICollection<int> fileIndices, IDictionary<int, IdentifiedPeptide> peptideMap) {
            // For example, a filter of 0 leaves check false, so the LFQ value is written
            // unchanged. The peptide count call is then skipped because && stops early.
            bool check = peptideFilter > 0 && pg.GetPeptideCountLfq(fileIndices, peptideMap) < peptideFilter;
            DorleRaUtils.SetDouble(row, "LFQ intensity " + exps[k], check ? 0 : lf.GetRow(i, 0)[k], 5);
        }

        private static void FillDoubletLfq(DataRow2 row, IList<string> exps, LabelFreeQuantResult lf, int i, int k, int peptideFilter, ProteinGroup pg, ICollection<int> fileIndices, IDictionary<int, IdentifiedPeptide> peptideMap) {
            // check is computed once and applied to both channels, so a filtered group gets 0 in
            // each.
            bool check = peptideFilter > 0 && pg.GetPeptideCountLfq(fileIndices, peptideMap) < peptideFilter;
            DorleRaUtils.SetDouble(row, "LFQ intensity L " + exps[k], check ? 0 : lf.GetRow(i, 0)[k], 5);
            DorleRaUtils.SetDouble(row, "LFQ intensity H " + exps[k], check ? 0 : lf.GetRow(i, 1)[k], 5);
        }

        private static void FillTripletLfq(DataRow2 row, IList<string> exps, LabelFreeQuantResult lf, int i, int k, int peptideFilter, ProteinGroup pg, ICollection<int> fileIndices, IDictionary<int, IdentifiedPeptide> peptideMap) {
            bool check = peptideFilter > 0 && pg.GetPeptideCountLfq(fileIndices, peptideMap) < peptideFilter;
            // Channel index 0, 1 and 2 selects L, M and H from the result.
            DorleRaUtils.SetDouble(row, "LFQ intensity L " + exps[k], check ? 0 : lf.GetRow(i, 0)[k], 5);
            DorleRaUtils.SetDouble(row, "LFQ intensity M " + exps[k], check ? 0 : lf.GetRow(i, 1)[k], 5);
            DorleRaUtils.SetDouble(row, "LFQ intensity H " + exps[k], check ? 0 : lf.GetRow(i, 2)[k], 5);
        }

        private static void FillTopN(DataRow2 row, IList<string> exps, TopNQuantResult lf, int i, int k, string exp, Func<string, byte> exp2Multiplicity, int peptideFilter, ProteinGroup pg, Func<string, HashSet<int>> getFileIndicesNoPtm, Dictionary<int, IdentifiedPeptide> peptideMap) {
            int mult = exp2Multiplicity(exp);
            switch (mult) {
                case 1: {
                    FillSingletTopN(row, exps, lf, i, k, peptideFilter, pg, getFileIndicesNoPtm(exps[k]), peptideMap);
                    break;
                }
                case 2: {
                    FillDoubletTopN(row, exps, lf, i, k, peptideFilter, pg, getFileIndicesNoPtm(exps[k]), peptideMap);
                    break;
                }
                case 3: {
                    FillTripletTopN(row, exps, lf, i, k, peptideFilter, pg, getFileIndicesNoPtm(exps[k]), peptideMap);
                    break;
                }
            }
        }

        private static void FillSingletTopN(DataRow2 row, IList<string> exps, TopNQuantResult lf, int i, int k, int peptideFilter, ProteinGroup pg, ICollection<int> fileIndices, IDictionary<int, IdentifiedPeptide> peptideMap) {
            bool check = peptideFilter > 0 && pg.GetPeptideCountLfq(fileIndices, peptideMap) < peptideFilter;
            DorleRaUtils.SetDouble(row, "LFQ intensity " + exps[k], check ? 0 : lf.GetRow(i, 0)[k], 5);
        }

        private static void FillDoubletTopN(DataRow2 row, IList<string> exps, TopNQuantResult lf, int i, int k, int peptideFilter, ProteinGroup pg, ICollection<int> fileIndices, IDictionary<int, IdentifiedPeptide> peptideMap) {
            bool check = peptideFilter > 0 && pg.GetPeptideCountLfq(fileIndices, peptideMap) < peptideFilter;
            DorleRaUtils.SetDouble(row, "LFQ intensity L " + exps[k], check ? 0 : lf.GetRow(i, 0)[k], 5);
            DorleRaUtils.SetDouble(row, "LFQ intensity H " + exps[k], check ? 0 : lf.GetRow(i, 1)[k], 5);
        }

        private static void FillTripletTopN(DataRow2 row, IList<string> exps, TopNQuantResult lf, int i, int k, int peptideFilter, ProteinGroup pg, ICollection<int> fileIndices, IDictionary<int, IdentifiedPeptide> peptideMap) {
            bool check = peptideFilter > 0 && pg.GetPeptideCountLfq(fileIndices, peptideMap) < peptideFilter;
            DorleRaUtils.SetDouble(row, "LFQ intensity L " + exps[k], check ? 0 : lf.GetRow(i, 0)[k], 5);
            DorleRaUtils.SetDouble(row, "LFQ intensity M " + exps[k], check ? 0 : lf.GetRow(i, 1)[k], 5);
            DorleRaUtils.SetDouble(row, "LFQ intensity H " + exps[k], check ? 0 : lf.GetRow(i, 2)[k], 5);
        }

        /// <summary>
        /// The per-experiment total iBAQ is the sum of the label channels. Under the peptide filter
        /// all channels and the total become 0.
        /// </summary>
        private static void FillTripletIbaq(ProteinGroup group, IProteinQuantData cdata, DataRow2 row, IbaqResult ir, string exp, IDictionary<string, int> ePepCounts,
            IDictionary<int, IdentifiedPeptide> peptideMap, Func<string, HashSet<int>> getFileIndicesNoPtm, bool ibaqLogFit, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int peptideFilter) {
            // getFileIndicesNoPtm(exp) is called again for the filter check and for each channel,
            // so the callback should return the same set each time.
            bool check = peptideFilter > 0 && group.GetPeptideCountLfq(getFileIndicesNoPtm(exp), peptideMap) < peptideFilter;
            // Channel indices 0, 1 and 2 are L, M and H. Each channel uses the experiment's own
            // fit parameters and its own theoretical peptide count.
            double ib_l = check ? 0 : group.GetIbaq(cdata, getFileIndicesNoPtm(exp), 0, ePepCounts[exp], ir.GetIbaqA(exp), ir.GetIbaqB(exp), ibaqLogFit, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            double ib_m = check ? 0 : group.GetIbaq(cdata, getFileIndicesNoPtm(exp), 1, ePepCounts[exp], ir.GetIbaqA(exp), ir.GetIbaqB(exp), ibaqLogFit, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            double ib_h = check ? 0 : group.GetIbaq(cdata, getFileIndicesNoPtm(exp), 2, ePepCounts[exp], ir.GetIbaqA(exp), ir.GetIbaqB(exp), ibaqLogFit, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            // For example, L 10, M 20 and H 30 for experiment A give an 'iBAQ A' of 60. With the
            // filter active, all four cells are 0.
            DorleRaUtils.SetDouble(row, "iBAQ " + exp, ib_l + ib_m + ib_h, 5);
            DorleRaUtils.SetDouble(row, "iBAQ L " + exp, ib_l, 5);
            DorleRaUtils.SetDouble(row, "iBAQ M " + exp, ib_m, 5);
            DorleRaUtils.SetDouble(row, "iBAQ H " + exp, ib_h, 5);
        }

        private static void FillDoubletIbaq(ProteinGroup group, IProteinQuantData cdata, DataRow2 row, IbaqResult ir, string exp, IDictionary<string, int> ePepCounts,
            IDictionary<int, IdentifiedPeptide> peptideMap, Func<string, HashSet<int>> getFileIndicesNoPtm, bool ibaqLogFit, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int peptideFilter) {
            // Doublet channel 1 is H, so H reads index 1 rather than 2.
            bool check = peptideFilter > 0 && group.GetPeptideCountLfq(getFileIndicesNoPtm(exp), peptideMap) < peptideFilter;
            double ib_l = check ? 0 : group.GetIbaq(cdata, getFileIndicesNoPtm(exp), 0, ePepCounts[exp], ir.GetIbaqA(exp), ir.GetIbaqB(exp), ibaqLogFit, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            double ib_h = check ? 0 : group.GetIbaq(cdata, getFileIndicesNoPtm(exp), 1, ePepCounts[exp], ir.GetIbaqA(exp), ir.GetIbaqB(exp), ibaqLogFit, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            DorleRaUtils.SetDouble(row, "iBAQ " + exp, ib_l + ib_h, 5);
            DorleRaUtils.SetDouble(row, "iBAQ L " + exp, ib_l, 5);
            DorleRaUtils.SetDouble(row, "iBAQ H " + exp, ib_h, 5);
        }

        private static void FillSingletIbaq(ProteinGroup group, IProteinQuantData cdata, DataRow2 row, IbaqResult ir, string exp, IDictionary<string, int> ePepCounts,
            IDictionary<int, IdentifiedPeptide> peptideMap, Func<string, HashSet<int>> getFileIndicesNoPtm, bool ibaqLogFit, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification,
            int peptideFilter) {
            // ePepCounts[exp] is -1 when the experiment had no enzyme set of its own, and that
            // value reaches GetIbaq unchanged.
            double ib = peptideFilter > 0 && group.GetPeptideCountLfq(getFileIndicesNoPtm(exp), peptideMap) < peptideFilter ? 0 : group.GetIbaq(cdata, getFileIndicesNoPtm(exp), 0, ePepCounts[exp], ir.GetIbaqA(exp), ir.GetIbaqB(exp), ibaqLogFit, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            DorleRaUtils.SetDouble(row, "iBAQ " + exp, ib, 5);
        }

        private static void FillTripletTop3(ProteinGroup group, IProteinQuantData cdata, DataRow2 row, TopNQuantResult ir, string exp, IDictionary<string, int> ePepCounts, IDictionary<int, IdentifiedPeptide> peptideMap) { }

        private static void FillDoubletTop3(ProteinGroup group, IProteinQuantData cdata, DataRow2 row, TopNQuantResult ir, string exp, IDictionary<string, int> ePepCounts, IDictionary<int, IdentifiedPeptide> peptideMap) { }

        private static void FillSingletTop3(ProteinGroup group, IProteinQuantData cdata, DataRow2 row, TopNQuantResult ir, string exp, IDictionary<string, int> ePepCounts, IDictionary<int, IdentifiedPeptide> peptideMap) { }

        /// <summary>
        /// Overall iBAQ uses the global fit parameters and theoretical peptide count. No peptide
        /// filter applies here.
        /// </summary>
        private static void FillTripletIbaq(ProteinGroup group, IProteinQuantData cdata, DataRow2 row, IbaqResult ir, int tPepCount, IDictionary<int, IdentifiedPeptide> peptideMap, bool ibaqLogFit, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification) {
            // The overload without a file set covers all raw files. IbaqA and IbaqB are the
            // result's global fit values, not per-experiment ones.
            double ib_l = group.GetIbaq(cdata, 0, tPepCount, ir.IbaqA, ir.IbaqB, ibaqLogFit, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            double ib_m = group.GetIbaq(cdata, 1, tPepCount, ir.IbaqA, ir.IbaqB, ibaqLogFit, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            double ib_h = group.GetIbaq(cdata, 2, tPepCount, ir.IbaqA, ir.IbaqB, ibaqLogFit, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            // For example, L 10, M 20 and H 30 give an overall 'iBAQ' of 60.
            DorleRaUtils.SetDouble(row, "iBAQ", ib_l + ib_m + ib_h, 5);
            DorleRaUtils.SetDouble(row, "iBAQ L", ib_l, 5);
            DorleRaUtils.SetDouble(row, "iBAQ M", ib_m, 5);
            DorleRaUtils.SetDouble(row, "iBAQ H", ib_h, 5);
        }

        private static void FillDoubletIbaq(ProteinGroup group, IProteinQuantData cdata, DataRow2 row, IbaqResult ir, int tPepCount, IDictionary<int, IdentifiedPeptide> peptideMap, bool ibaqLogFit, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification) {
            // Doublet channels 0 and 1 are L and H, and the total is their sum.
            double ib_l = group.GetIbaq(cdata, 0, tPepCount, ir.IbaqA, ir.IbaqB, ibaqLogFit, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            double ib_h = group.GetIbaq(cdata, 1, tPepCount, ir.IbaqA, ir.IbaqB, ibaqLogFit, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            DorleRaUtils.SetDouble(row, "iBAQ", ib_l + ib_h, 5);
            DorleRaUtils.SetDouble(row, "iBAQ L", ib_l, 5);
            DorleRaUtils.SetDouble(row, "iBAQ H", ib_h, 5);
        }

        private static void FillSingletIbaq(ProteinGroup group, IProteinQuantData cdata, DataRow2 row, IbaqResult ir, int tPepCount, IDictionary<int, IdentifiedPeptide> peptideMap, bool ibaqLogFit, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification) {
            // Singlet writes only the total, taken from channel 0.
            double ib = group.GetIbaq(cdata, 0, tPepCount, ir.IbaqA, ir.IbaqB, ibaqLogFit, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            DorleRaUtils.SetDouble(row, "iBAQ", ib, 5);
        }

        private static void FillTripletTop3(ProteinGroup group, IProteinQuantData cdata, DataRow2 row, TopNQuantResult ir, int tPepCount, IDictionary<int, IdentifiedPeptide> peptideMap) { }

        private static void FillDoubletTop3(ProteinGroup group, IProteinQuantData cdata, DataRow2 row, TopNQuantResult ir, int tPepCount, IDictionary<int, IdentifiedPeptide> peptideMap) { }

        private static void FillSingletTop3(ProteinGroup group, IProteinQuantData cdata, DataRow2 row, TopNQuantResult ir, int tPepCount, IDictionary<int, IdentifiedPeptide> peptideMap) { }

        /// <summary>
        /// The per-experiment intensity is zeroed under the peptide filter, while the overall
        /// intensity below never is.
        /// </summary>
        private static void FillSingletIntensities(ProteinGroup group, IProteinQuantData cdata, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap, Func<string, HashSet<int>> getFileIndicesNoPtm, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int peptideFilter) {
            // For example, a filter of 3 and two LFQ peptides in the experiment's files give 0. A
            // filter of 0 always computes the intensity.
            double intensity = peptideFilter > 0 && group.GetPeptideCountLfq(getFileIndicesNoPtm(exp), peptideMap) < peptideFilter ? 0 : group.GetIntensity(cdata, getFileIndicesNoPtm(exp), 0, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            DorleRaUtils.SetDouble(row, "Intensity " + exp, intensity, 5);
        }

        /// <summary>
        /// The total intensity is the sum of the channels, e.g. L 100, M 50 and H 25 give an
        /// "Intensity" of 175.
        /// </summary>
        private static void FillTripletIntensities(ProteinGroup group, IProteinQuantData cdata, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap, Func<string, HashSet<int>> getFileIndicesNoPtm,
            QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int peptideFilter) {
            bool check = peptideFilter > 0 && group.GetPeptideCountLfq(getFileIndicesNoPtm(exp), peptideMap) < peptideFilter;
            double int_l = check ? 0 : group.GetIntensity(cdata, getFileIndicesNoPtm(exp), 0, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            double int_m = check ? 0 : group.GetIntensity(cdata, getFileIndicesNoPtm(exp), 1, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            double int_h = check ? 0 : group.GetIntensity(cdata, getFileIndicesNoPtm(exp), 2, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            DorleRaUtils.SetDouble(row, "Intensity " + exp, int_l + int_m + int_h, 5);
            DorleRaUtils.SetDouble(row, "Intensity L " + exp, int_l, 5);
            DorleRaUtils.SetDouble(row, "Intensity M " + exp, int_m, 5);
            DorleRaUtils.SetDouble(row, "Intensity H " + exp, int_h, 5);
        }

        private static void FillDoubletIntensities(ProteinGroup group, IProteinQuantData cdata, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap, Func<string, HashSet<int>> getFileIndicesNoPtm,
            QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int peptideFilter) {
            bool check = peptideFilter > 0 && group.GetPeptideCountLfq(getFileIndicesNoPtm(exp), peptideMap) < peptideFilter;
            // Doublet channels 0 and 1 are L and H, and the total cell holds their sum.
            double int_l = check ? 0 : group.GetIntensity(cdata, getFileIndicesNoPtm(exp), 0, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            double int_h = check ? 0 : group.GetIntensity(cdata, getFileIndicesNoPtm(exp), 1, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            DorleRaUtils.SetDouble(row, "Intensity " + exp, int_l + int_h, 5);
            DorleRaUtils.SetDouble(row, "Intensity L " + exp, int_l, 5);
            DorleRaUtils.SetDouble(row, "Intensity H " + exp, int_h, 5);
        }

        private static void FillTripletIntensities(ProteinGroup group, IProteinQuantData cdata, DataRow2 row, IDictionary<int, IdentifiedPeptide> peptideMap, QuantMode quantMode, bool useCounterparts,
            bool restrictProteinQuantification) {
            // The overload without files counts all raw files, and no peptide filter applies.
            double int_l = group.GetIntensity(cdata, 0, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            double int_m = group.GetIntensity(cdata, 1, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            double int_h = group.GetIntensity(cdata, 2, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            DorleRaUtils.SetDouble(row, "Intensity", int_l + int_m + int_h, 5);
            DorleRaUtils.SetDouble(row, "Intensity L", int_l, 5);
            DorleRaUtils.SetDouble(row, "Intensity M", int_m, 5);
            DorleRaUtils.SetDouble(row, "Intensity H", int_h, 5);
        }

        private static void FillDoubletIntensities(ProteinGroup group, IProteinQuantData cdata, DataRow2 row, IDictionary<int, IdentifiedPeptide> peptideMap, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification) {
            double int_l = group.GetIntensity(cdata, 0, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            double int_h = group.GetIntensity(cdata, 1, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            DorleRaUtils.SetDouble(row, "Intensity", int_l + int_h, 5);
            DorleRaUtils.SetDouble(row, "Intensity L", int_l, 5);
            DorleRaUtils.SetDouble(row, "Intensity H", int_h, 5);
        }

        private static void FillSingletIntensities(ProteinGroup group, IProteinQuantData cdata, DataRow2 row, IDictionary<int, IdentifiedPeptide> peptideMap, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification) {
            double int_l = group.GetIntensity(cdata, 0, quantMode, useCounterparts, restrictProteinQuantification, peptideMap);
            DorleRaUtils.SetDouble(row, "Intensity", int_l, 5);
        }

        /// <summary>
        /// The intensity array is expected to have one entry per label, in label order. The null
        /// experiment selects the overall, unfiltered call.
        /// </summary>
        private static void FillNeucodeIntensities(ProteinGroup pg, IProteinQuantData cdata, DataRow2 row, string exp, Dictionary<int, IdentifiedPeptide> peptideMap, string[] neucodeLabels,
            Func<string, HashSet<int>> getFileIndicesNoPtm, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount) {
            if (exp == null) {
                // The overall call passes the number of labels, and the returned array is read by
                // position: entry i goes to 'Neucode' plus label i.
                double[] intensities = pg.GetNeucodeIntensities(cdata, neucodeLabels.Length, quantMode, useCounterparts, restrictProteinQuantification, peptideMap, minRatioCount);
                for (int i = 0; i < neucodeLabels.Length; i++) {
                    DorleRaUtils.SetDouble(row, "Neucode " + neucodeLabels[i], intensities[i], 5);
                }
            } else {
                // The per-experiment overload adds the file set and a final true argument that the
                // overall call does not pass.
                double[] intensities = pg.GetNeucodeIntensities(cdata, getFileIndicesNoPtm(exp), neucodeLabels.Length, quantMode, useCounterparts, restrictProteinQuantification, peptideMap, minRatioCount, true);
                for (int i = 0; i < neucodeLabels.Length; i++) {
                    DorleRaUtils.SetDouble(row, "Neucode " + neucodeLabels[i] + " " + exp, intensities[i], 5);
                }
            }
        }

        /// <summary>
        /// Dispatches on multiplicity and on whether an experiment is given. The null experiment
        /// fills the unsuffixed overall columns.
        /// </summary>
        private static void FillIntensities(ProteinGroup group, IProteinQuantData cdata, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap, Func<string, byte> exp2Multiplicity,
                                            Func<string, HashSet<int>> getFileIndicesNoPtm, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int peptideFilter) {
            // Multiplicities outside 1 to 3 write nothing, matching AddIntensityColumns, which
            // created no intensity columns for them.
            int mult = exp2Multiplicity(exp);
            switch (mult) {
                case 1: {
                    if (exp == null) {
                        FillSingletIntensities(group, cdata, row, peptideMap, quantMode, useCounterparts, restrictProteinQuantification);
                    } else {
                        FillSingletIntensities(group, cdata, row, exp, peptideMap, getFileIndicesNoPtm, quantMode, useCounterparts,
                            restrictProteinQuantification, peptideFilter);
                    }
                    break;
                }
                case 2: {
                    if (exp == null) {
                        FillDoubletIntensities(group, cdata, row, peptideMap, quantMode, useCounterparts, restrictProteinQuantification);
                    } else {
                        FillDoubletIntensities(group, cdata, row, exp, peptideMap, getFileIndicesNoPtm, quantMode, useCounterparts,
                            restrictProteinQuantification, peptideFilter);
                    }
                    break;
                }
                case 3: {
                    if (exp == null) {
                        FillTripletIntensities(group, cdata, row, peptideMap, quantMode, useCounterparts, restrictProteinQuantification);
                    } else {
                        FillTripletIntensities(group, cdata, row, exp, peptideMap, getFileIndicesNoPtm, quantMode, useCounterparts,
                            restrictProteinQuantification, peptideFilter);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// A null experiment passes null file indices, meaning all files. Only multiplicity 1
        /// writes a value, matching the columns created.
        /// </summary>
        private static void FillMsmsCount(ProteinGroup group, IProteinQuantData cdata, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap, Func<string, byte> exp2Multiplicity,
            Func<string, HashSet<int>> getFileIndicesNoPtm, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, bool hasDia) {
            int mult = exp2Multiplicity(exp);
            // The file set is fetched before the switch, so the callback runs even when the
            // multiplicity is not 1.
            HashSet<int> fileIndices = exp == null ? null : getFileIndicesNoPtm(exp);
            switch (mult) {
                case 1: {
                    // The name is built inline here instead of through two overloads. A null
                    // experiment selects the unsuffixed name.
                    DorleRaUtils.SetDouble(row, exp == null ? "MS/MS count" : "MS/MS count " + exp, group.GetMsmsCount(cdata, fileIndices, quantMode, useCounterparts, restrictProteinQuantification, peptideMap, hasDia), 5);
                    break;
                }
            }
        }

        /// <summary>
        /// The theoretical peptide count is written once, with the overall values.
        /// </summary>
        private static void FillIbaq(ProteinGroup group, IProteinQuantData cdata, DataRow2 row, IbaqResult ir, int tPepCount, string exp, IDictionary<string, int> ePepCounts, IDictionary<int, IdentifiedPeptide> peptideMap,
            Func<string, byte> exp2Multiplicity, Func<string, HashSet<int>> getFileIndicesNoPtm, bool ibaqLogFit, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int peptideFilter) {
            if (exp == null) {
                // The peptides cell is written before the multiplicity is looked up, so it is set
                // even for a multiplicity outside 1 to 3.
                FillGeneralIbaq(row, tPepCount);
            }
            int mult = exp2Multiplicity(exp);
            switch (mult) {
                case 1: {
                    if (exp == null) {
                        FillSingletIbaq(group, cdata, row, ir, tPepCount, peptideMap, ibaqLogFit, quantMode, useCounterparts, restrictProteinQuantification);
                    } else {
                        FillSingletIbaq(group, cdata, row, ir, exp, ePepCounts, peptideMap, getFileIndicesNoPtm, ibaqLogFit, quantMode, useCounterparts, restrictProteinQuantification, peptideFilter);
                    }
                    break;
                }
                case 2: {
                    if (exp == null) {
                        FillDoubletIbaq(group, cdata, row, ir, tPepCount, peptideMap, ibaqLogFit, quantMode, useCounterparts, restrictProteinQuantification);
                    } else {
                        FillDoubletIbaq(group, cdata, row, ir, exp, ePepCounts, peptideMap, getFileIndicesNoPtm, ibaqLogFit, quantMode, useCounterparts, restrictProteinQuantification, peptideFilter);
                    }
                    break;
                }
                case 3: {
                    if (exp == null) {
                        FillTripletIbaq(group, cdata, row, ir, tPepCount, peptideMap, ibaqLogFit, quantMode, useCounterparts, restrictProteinQuantification);
                    } else {
                        FillTripletIbaq(group, cdata, row, ir, exp, ePepCounts, peptideMap, getFileIndicesNoPtm, ibaqLogFit, quantMode, useCounterparts, restrictProteinQuantification, peptideFilter);
                    }
                    break;
                }
            }
        }

        private static void FillGeneralIbaq(DataRow2 row, int tPepCount) {
            // An int is written into a Double column here.
            row["iBAQ peptides"] = tPepCount;
        }

        private static void FillTop3(ProteinGroup group, IProteinQuantData cdata, DataRow2 row, TopNQuantResult ir, int tPepCount, string exp, IDictionary<string, int> ePepCounts,
            IDictionary<int, IdentifiedPeptide> peptideMap, Func<string, byte> exp2Multiplicity) {
            int mult = exp2Multiplicity(exp);
            switch (mult) {
                case 1: {
                    if (exp == null) {
                        FillSingletTop3(group, cdata, row, ir, tPepCount, peptideMap);
                    } else {
                        FillSingletTop3(group, cdata, row, ir, exp, ePepCounts, peptideMap);
                    }
                    break;
                }
                case 2: {
                    if (exp == null) {
                        FillDoubletTop3(group, cdata, row, ir, tPepCount, peptideMap);
                    } else {
                        FillDoubletTop3(group, cdata, row, ir, exp, ePepCounts, peptideMap);
                    }
                    break;
                }
                case 3: {
                    if (exp == null) {
                        FillTripletTop3(group, cdata, row, ir, tPepCount, peptideMap);
                    } else {
                        FillTripletTop3(group, cdata, row, ir, exp, ePepCounts, peptideMap);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Multiplicity 1 writes no ratios, matching AddRatioColumns.
        /// </summary>
        private static void FillRatios(ProteinGroup group, IProteinQuantData cdata, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap, Func<string, byte> exp2Multiplicity, bool advancedRatios,
                                       QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, double pvalThres, Func<string, HashSet<int>> getFileIndicesNoPtm) {
            // The cases mirror AddRatioColumns for the null key and the Exp-n helpers for named
            // experiments.
            int mult = exp2Multiplicity(exp);
            switch (mult) {
                case 2: {
                    if (exp == null) {
                        FillDoubletRatios(group, cdata, row, peptideMap, advancedRatios, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, pvalThres);
                    } else {
                        FillDoubletRatios(group, cdata, row, exp, peptideMap, advancedRatios, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, pvalThres, getFileIndicesNoPtm);
                    }
                    break;
                }
                case 3: {
                    if (exp == null) {
                        FillTripletRatios(group, cdata, row, peptideMap, advancedRatios, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, pvalThres);
                    } else {
                        FillTripletRatios(group, cdata, row, exp, peptideMap, advancedRatios, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, pvalThres, getFileIndicesNoPtm);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// A negative reporter multiplicity skips reporters entirely, so the reporter parameters
        /// are not fetched.
        /// </summary>
        private static void FillReporters(ProteinGroup group, IProteinQuantData cdata, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap, Func<string, int> exp2ReporterMultiplicity,
            Func<string, HashSet<int>> getFileIndicesNoPtm, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int[][] referenceChannels, Func<string, ReporterQuantParams> getReporterQuantParams) {
            // This is called with null when there are no experiments, so both
            // exp2ReporterMultiplicity and getReporterQuantParams must accept null.
            int mult = exp2ReporterMultiplicity(exp);
            if (mult < 0) return;
            ReporterQuantParams rqp = getReporterQuantParams(exp);
            if (exp == null) {
                FillReporterIntensities(mult, group, cdata, rqp, row, peptideMap, quantMode, useCounterparts,
                    restrictProteinQuantification, referenceChannels);
            } else {
                FillReporterIntensities(mult, group, cdata, rqp, row, exp, peptideMap, getFileIndicesNoPtm, quantMode, useCounterparts,
                    restrictProteinQuantification, referenceChannels);
            }
        }

        /// <summary>
        /// Corrected, raw and count arrays are indexed by channel from 0 and written under names
        /// numbered from 1.
        /// </summary>
        private static void FillReporterIntensities(int mult, ProteinGroup proteinGroup, IProteinQuantData cdata, ReporterQuantParams rqp, DataRow2 row, IDictionary<int, IdentifiedPeptide> peptideMap,
            QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int[][] referenceChannels) {
            // The group fills three out arrays for mult channels. Every filter, normalization and
            // weighting setting comes from rqp, and complementaryReporterType is reduced to a flag
            // that is true for any value other than None.
            proteinGroup.GetReporterIntensities(mult, cdata, out double[] intensities, out double[] rawIntensities, out int[] intensityCounts,
                quantMode, useCounterparts, restrictProteinQuantification, rqp.filterPif, rqp.reporterPif, rqp.reporterFraction, rqp.reporterBasePeakRatio, peptideMap, rqp.complementaryReporterType != ComplementaryReporterType.None,
                rqp.reporterNormalization, referenceChannels, rqp.isobaricWeightExponent, DorleRaConstants.useFillTimesForRatioNormalization);
            // The arrays are read at indices 0 to mult - 1, so GetReporterIntensities must return
            // at least mult entries in each.
            for (int i = 0; i < mult; i++) {
                DorleRaUtils.SetDouble(row, "Reporter intensity corrected " + (i + 1), intensities[i], 5);
                DorleRaUtils.SetDouble(row, "Reporter intensity " + (i + 1), rawIntensities[i], 5);
                row["Reporter intensity count " + (i + 1)] = intensityCounts[i];
            }
        }

        private static void FillReporterIntensities(int mult, ProteinGroup proteinGroup, IProteinQuantData cdata, ReporterQuantParams rqp, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap,
            Func<string, HashSet<int>> getFileIndicesNoPtm, QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int[][] referenceChannels) {
            // Uses getFileIndicesNoPtm, like every other quantity in the fill.
            HashSet<int> fileIndices = getFileIndicesNoPtm(exp);
            proteinGroup.GetReporterIntensities(mult, fileIndices, cdata, out double[] intensities, out double[] rawIntensities, out int[] intensityCounts,
                quantMode, useCounterparts, restrictProteinQuantification, rqp.filterPif, rqp.reporterPif, rqp.reporterFraction, rqp.reporterBasePeakRatio, peptideMap, rqp.complementaryReporterType != ComplementaryReporterType.None,
                rqp.reporterNormalization, referenceChannels, rqp.isobaricWeightExponent, DorleRaConstants.useFillTimesForRatioNormalization);
            for (int i = 0; i < mult; i++) {
                DorleRaUtils.SetDouble(row, "Reporter intensity corrected " + (i + 1) + " " + exp, intensities[i], 5);
                DorleRaUtils.SetDouble(row, "Reporter intensity " + (i + 1) + " " + exp, rawIntensities[i], 5);
                row["Reporter intensity count " + (i + 1) + " " + exp] = intensityCounts[i];
            }
        }

        /// <summary>
        /// Label index 1 over index 0 gives H/L for a doublet.
        /// </summary>
        private static void FillDoubletRatios(ProteinGroup group, IProteinQuantData cdata, DataRow2 row, IDictionary<int, IdentifiedPeptide> peptideMap, bool advancedRatios,
                                              QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, double pvalThres) {
            // The first two arguments are the numerator and denominator label indices, so (1, 0)
            // is channel 1 over channel 0, with all raw files included.
            group.GetRatio(1, 0, cdata, out double ratio, out double normRatio, out int ratioCount, out int isoCount, out double variability, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount,
                advancedRatios, pvalThres, peptideMap, out RatioEstimation usedEstimation);
            DorleRaUtils.SetDouble(row, "Ratio H/L", ratio, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/L normalized", normRatio, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/L variability [%]", variability, 5);
            row["Ratio H/L count"] = ratioCount;
            row["Ratio H/L iso-count"] = isoCount;
            if (advancedRatios) {
                row["Ratio H/L type"] = RatioEstimationToString(usedEstimation);
            }
        }

        /// <summary>
        /// Every estimation not listed, including the default, is reported as "Median".
        /// </summary>
        public static string RatioEstimationToString(RatioEstimation ratioEstimation) {
            switch (ratioEstimation) {
                case RatioEstimation.Linear:
                    return "Linear";
                case RatioEstimation.Plateau:
                    return "Plateau";
                case RatioEstimation.LeaveOutIso:
                    return "Leave out requantified";
                default:
                    return "Median";
            }
        }

        private static void FillDoubletRatios(ProteinGroup group, IProteinQuantData cdata, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap, bool advancedRatios,
            QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, double pvalThres, Func<string, HashSet<int>> getFileIndicesNoPtm) {
            // The file set is fetched once and used by the single ratio call.
            HashSet<int> fileIndices = getFileIndicesNoPtm(exp);
            group.GetRatio(1, 0, fileIndices, cdata, out double ratio, out double normRatio, out int ratioCount,
                out int isoCount, out double variablity, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres,
                peptideMap, out RatioEstimation usedEstimation);
            DorleRaUtils.SetDouble(row, "Ratio H/L " + exp, ratio, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/L normalized " + exp, normRatio, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/L variability [%] " + exp, variablity, 5);
            row["Ratio H/L count " + exp] = ratioCount;
            row["Ratio H/L iso-count " + exp] = isoCount;
            if (advancedRatios) {
                row["Ratio H/L type " + exp] = RatioEstimationToString(usedEstimation);
            }
        }

        /// <summary>
        /// Triplet label indices are 0 = L, 1 = M and 2 = H. The three calls give M/L (1,0), H/L
        /// (2,0) and H/M (2,1), and each reuses the out variables from the previous one.
        /// </summary>
        private static void FillTripletRatios(ProteinGroup group, IProteinQuantData cdata, DataRow2 row, string exp, IDictionary<int, IdentifiedPeptide> peptideMap, bool advancedRatios,
            QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, double pvalThres, Func<string, HashSet<int>> getFileIndicesNoPtm) {
            HashSet<int> fileIndices = getFileIndicesNoPtm(exp);
            group.GetRatio(1, 0, fileIndices, cdata, out double ratio, out double normRatio, out int ratioCount,
                out int isoCount, out double variablity, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres,
                peptideMap, out RatioEstimation usedEstimation);
            DorleRaUtils.SetDouble(row, "Ratio M/L " + exp, ratio, 5);
            DorleRaUtils.SetDouble(row, "Ratio M/L normalized " + exp, normRatio, 5);
            DorleRaUtils.SetDouble(row, "Ratio M/L variability [%] " + exp, variablity, 5);
            row["Ratio M/L count " + exp] = ratioCount;
            row["Ratio M/L iso-count " + exp] = isoCount;
            if (advancedRatios) {
                row["Ratio M/L type " + exp] = RatioEstimationToString(usedEstimation);
            }
            // ratio2 is a new variable, while normRatio, ratioCount, isoCount, variablity and
            // usedEstimation are overwritten, so the M/L cells must be written before this call.
            group.GetRatio(2, 0, fileIndices, cdata, out double ratio2, out normRatio, out ratioCount,
                out isoCount, out variablity, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres,
                peptideMap, out usedEstimation);
            DorleRaUtils.SetDouble(row, "Ratio H/L " + exp, ratio2, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/L normalized " + exp, normRatio, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/L variability [%] " + exp, variablity, 5);
            row["Ratio H/L count " + exp] = ratioCount;
            row["Ratio H/L iso-count " + exp] = isoCount;
            if (advancedRatios) {
                row["Ratio H/L type " + exp] = RatioEstimationToString(usedEstimation);
            }
            // H/M is heavy over medium: numerator index 2, denominator index 1.
            group.GetRatio(2, 1, fileIndices, cdata, out double ratio3, out normRatio, out ratioCount,
                out isoCount, out variablity, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres,
                peptideMap, out usedEstimation);
            DorleRaUtils.SetDouble(row, "Ratio H/M " + exp, ratio3, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/M normalized " + exp, normRatio, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/M variability [%] " + exp, variablity, 5);
            row["Ratio H/M count " + exp] = ratioCount;
            row["Ratio H/M iso-count " + exp] = isoCount;
            if (advancedRatios) {
                row["Ratio H/M type " + exp] = RatioEstimationToString(usedEstimation);
            }
        }

        private static void FillTripletRatios(ProteinGroup group, IProteinQuantData cdata, DataRow2 row, IDictionary<int, IdentifiedPeptide> peptideMap, bool advancedRatios,
            QuantMode quantMode, bool useCounterparts, bool restrictProteinQuantification, int minRatioCount, double pvalThres) {
            // Overall triplet ratios use the overload without files, so every raw file counts.
            group.GetRatio(1, 0, cdata, out double ratio, out double normRatio, out int ratioCount,
                out int isoCount, out double variablity, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres,
                peptideMap, out RatioEstimation usedEstimation);
            DorleRaUtils.SetDouble(row, "Ratio M/L", ratio, 5);
            DorleRaUtils.SetDouble(row, "Ratio M/L normalized", normRatio, 5);
            DorleRaUtils.SetDouble(row, "Ratio M/L variability [%]", variablity, 5);
            row["Ratio M/L count"] = ratioCount;
            row["Ratio M/L iso-count"] = isoCount;
            if (advancedRatios) {
                row["Ratio M/L type"] = RatioEstimationToString(usedEstimation);
            }
            group.GetRatio(2, 0, cdata, out double ratio2, out normRatio, out ratioCount,
                out isoCount, out variablity, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres,
                peptideMap, out usedEstimation);
            DorleRaUtils.SetDouble(row, "Ratio H/L", ratio2, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/L normalized", normRatio, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/L variability [%]", variablity, 5);
            row["Ratio H/L count"] = ratioCount;
            row["Ratio H/L iso-count"] = isoCount;
            if (advancedRatios) {
                row["Ratio H/L type"] = RatioEstimationToString(usedEstimation);
            }
            group.GetRatio(2, 1, cdata, out double ratio3, out normRatio, out ratioCount,
                out isoCount, out variablity, quantMode, useCounterparts, restrictProteinQuantification, minRatioCount, advancedRatios, pvalThres,
                peptideMap, out usedEstimation);
            DorleRaUtils.SetDouble(row, "Ratio H/M", ratio3, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/M normalized", normRatio, 5);
            DorleRaUtils.SetDouble(row, "Ratio H/M variability [%]", variablity, 5);
            row["Ratio H/M count"] = ratioCount;
            row["Ratio H/M iso-count"] = isoCount;
            if (advancedRatios) {
                row["Ratio H/M type"] = RatioEstimationToString(usedEstimation);
            }
        }

        /**
         * <summary>Calculate pep for a given protein group.</summary>
         * <param name="pg">Protein group to calculate pep for.</param>
         * <param name="cData">Data containing instances of class ProteinGroup.</param>
         * <returns>Pep for given protein group.</returns>
         */
        public static double GetPep(ProteinGroup pg, IProteinQuantData cData) {
            // The product starts at 1, so a group with no peptide IDs returns 1.0.
            double totalPep = 1.0;
            foreach (int pep in pg.PeptideIds) {
                IdentifiedPeptide peptide = cData.GetPeptideAt(pep);
                // For example, peptide PEPs of 0.1 and 0.2 give 0.02.
                totalPep *= peptide.GetPep();
            }
            return totalPep;
        }
    }
}
