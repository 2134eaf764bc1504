/*
 * Builds and serves a two-column table of name/value pairs that records the processing parameters.
 * On the write side, CreateColumns declares the Parameter and Value text columns. Fill then
 * appends rows in a fixed order: a version row, the run context (user, machine, time), the
 * settings read from DorleRaParams, the per-group MS/MS settings and finally the site table names.
 * Every entry goes through Add, which fills both cells of a row and hands it to the table. On the
 * read side, a ParameterTable instance takes its row count from the session once, in the
 * constructor, and asks the session for each row on demand.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using BaseLibS.Table;
using BaseLibS.Util;

using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;

using MsLib.Data.Protein;
using MsLib.Fragment;

using Utils;

namespace DorleRaLibS.Domains.Peptides.Table {
    public class ParameterTable : VirtualDataTable {
        private readonly IParameterTableData serverSession;

        /// <summary>
        /// The row count is read from the session only here, when the base table is set up.
        /// </summary>
        public ParameterTable(string name, IParameterTableData serverSession) : base(name, "", serverSession.GetParametersTableCount()) {
            this.serverSession = serverSession;
        }

        /// <summary>
        /// No rows are held locally, so each call goes back to the session for the requested row.
        /// </summary>
        public override object[] GetRowData(long row) {
            return serverSession.GetParametersTableRow(row);
        }

        /// <summary>
        /// The two column names here must equal the keys that Add writes into, or the Add calls
        /// write cells under names this method never declared.
        /// </summary>
        public static void CreateColumns(ITable table) {
            table.Description = "This table contains the values of all parameters that were used for processing the data.";
            table.AddColumn("Parameter", 200, ColumnType.Text, "The name of the parameter.");
            table.AddColumn("Value", 120, ColumnType.Text, "The value of the parameter.");
        }

        /// <summary>
        /// The Version row comes first, followed by all the rows FillParams adds.
        /// GetExecutingAssembly returns the assembly holding this code, so the version reported is
        /// this library's.
        /// </summary>
        public static void Fill(IDataTable table, string[] internalMods, DorleRaParams mqpar) {
            // This row serves only the Version entry, because FillParams creates its own row.
            DataRow2 row = table.NewRow();
            Add(row, table, "Version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            FillParams(table, internalMods, mqpar);
        }

        /// <summary>
        /// Writes the context rows, then the FillMqpar rows, then one final Site tables row. Each
        /// internal modification name gets the suffix Sites.txt, so Phospho (STY) becomes Phospho
        /// (STY)Sites.txt, and the names are passed to StringUtils.Concat with ';' as separator.
        /// </summary>
        private static void FillParams(IDataTable table, IList<string> internalMods, DorleRaParams mqpar) {
            // A single row object is reused by every Add call that follows, and each call
            // overwrites both cells before AddRow.
            DataRow2 row = table.NewRow();
            Add(row, table, "User name", Environment.UserName);
            Add(row, table, "Machine name", Environment.MachineName);
            // The timestamp is the local time at the moment of writing, formatted by
            // Parser.ToString.
            Add(row, table, "Date of writing", Parser.ToString(DateTime.Now));
            FillMqpar(row, table, mqpar);
            string[] mods = new string[internalMods.Count];
            for (int i = 0; i < internalMods.Count; i++) {
                mods[i] = internalMods[i] + "Sites.txt";
            }
            Add(row, table, "Site tables", StringUtils.Concat(";", mods));
        }

        /// <summary>
        /// Emits one row per setting in a fixed order. Some rows appear only when their switch is
        /// on: the restriction modifications need restrictProteinQuantification, the four matching
        /// and alignment windows need matchBetweenRuns, and the FDR and mass bin rows need
        /// dependentPeptides. Null strings are written as empty text. Rows inside the
        /// BuildType.publicVersion check appear only in non-public builds, and the per-group MS/MS
        /// settings come last.
        /// </summary>
        private static void FillMqpar(DataRow2 row, IDataTable table, DorleRaParams mqpar) {
            Add(row, table, "Include contaminants", mqpar.includeContaminants.ToString());
            Add(row, table, "PSM FDR", Parser.ToString(mqpar.peptideFdr));
            Add(row, table, "PSM FDR Crosslink", Parser.ToString(mqpar.psmFdrCrosslink));
            Add(row, table, "Protein FDR", Parser.ToString(mqpar.proteinFdr));
            Add(row, table, "Site FDR", Parser.ToString(mqpar.siteFdr));
            Add(row, table, "Use Normalized Ratios For Occupancy", mqpar.useNormRatiosForOccupancy.ToString());
            Add(row, table, "Min. peptide Length", Parser.ToString(mqpar.minPepLen));
            Add(row, table, "Min. score for unmodified peptides", Parser.ToString(mqpar.minScoreUnmodifiedPeptides));
            Add(row, table, "Min. score for modified peptides", Parser.ToString(mqpar.minScoreModifiedPeptides));
            Add(row, table, "Min. delta score for unmodified peptides", Parser.ToString(mqpar.minDeltaScoreUnmodifiedPeptides));
            Add(row, table, "Min. delta score for modified peptides", Parser.ToString(mqpar.minDeltaScoreModifiedPeptides));
            Add(row, table, "Min. unique peptides", Parser.ToString(mqpar.minUniquePeptides));
            Add(row, table, "Min. razor peptides", Parser.ToString(mqpar.minRazorPeptides));
            Add(row, table, "Min. peptides", Parser.ToString(mqpar.minPeptides));
            Add(row, table, "Use only unmodified peptides and", Parser.ToString(mqpar.restrictProteinQuantification));
            if (mqpar.restrictProteinQuantification) {
                Add(row, table, "Modifications included in protein quantification", StringUtils.Concat(";", mqpar.restrictMods));
            }
            Add(row, table, "Peptides used for protein quantification", GetQuantModeString(mqpar));
            // The stored flag is useCounterparts but the row reports its negation, so
            // useCounterparts = true is written as False.
            Add(row, table, "Discard unmodified counterpart peptides", (!mqpar.useCounterparts).ToString());
            Add(row, table, "Label min. ratio count", Parser.ToString(mqpar.minRatioCount));
            Add(row, table, "Use delta score", mqpar.useDeltaScore.ToString());
            Add(row, table, "iBAQ", mqpar.ibaq.ToString());
            Add(row, table, "iBAQ log fit", mqpar.ibaqLogFit.ToString());
            Add(row, table, "Match between runs", mqpar.matchBetweenRuns.ToString());
            if (mqpar.matchBetweenRuns) {
                Add(row, table, "Matching time window [min]", Parser.ToString(mqpar.matchingTimeWindow));
                Add(row, table, "Match ion mobility window [indices]", Parser.ToString(mqpar.matchingIonMobilityWindow));
                Add(row, table, "Alignment time window [min]", Parser.ToString(mqpar.alignmentTimeWindow));
                Add(row, table, "Alignment ion mobility window [indices]", Parser.ToString(mqpar.alignmentIonMobilityWindow));
            }
            Add(row, table, "Find dependent peptides", mqpar.dependentPeptides.ToString());
            if (mqpar.dependentPeptides) {
                Add(row, table, "Dependent peptide FDR", Parser.ToString(mqpar.dependentPeptideFdr));
                Add(row, table, "Mass bin size", Parser.ToString(mqpar.dependentPeptideMassBin));
            }
            // fastaFiles and fastaFilesFirstSearch are read through Length, so both must be
            // non-null; an empty array leaves its row out.
            if (mqpar.fastaFiles.Length > 0) {
                Add(row, table, "Fasta file", StringUtils.Concat(";", mqpar.fastaFiles));
            }
            if (mqpar.fastaFilesFirstSearch.Length > 0) {
                Add(row, table, "First search fasta file", StringUtils.Concat(";", mqpar.fastaFilesFirstSearch));
            }
            // Null string settings such as decoyMode and the two folder paths below are written as
            // an empty value rather than skipped.
            Add(row, table, "Decoy mode", mqpar.decoyMode ?? "");
            Add(row, table, "Include contaminants", mqpar.includeContaminants.ToString());
            Add(row, table, "Advanced ratios", mqpar.advancedRatios.ToString());
            Add(row, table, "Fixed andromeda index folder", mqpar.fixedSearchFolder ?? "");
            Add(row, table, "Combined folder location", mqpar.fixedCombinedFolder ?? "");
            Add(row, table, "Second peptides", mqpar.secondPeptide.ToString());
            Add(row, table, "Stabilize large LFQ ratios", mqpar.lfqStabilizeLargeRatios.ToString());
            Add(row, table, "Separate LFQ in parameter groups", mqpar.separateLfq.ToString());
            Add(row, table, "Require MS/MS for LFQ comparisons", mqpar.lfqRequireMsms.ToString());
            Add(row, table, "Calculate peak properties", mqpar.calcPeakProperties.ToString());
            Add(row, table, "Main search max. combinations", Parser.ToString(mqpar.mainSearchMaxCombinations));
            Add(row, table, "Advanced site intensities", mqpar.advancedSiteIntensities.ToString());
            Add(row, table, "Write msScans table", mqpar.writeMsScansTable.ToString());
            Add(row, table, "Write msmsScans table", mqpar.writeMsmsScansTable.ToString());
            Add(row, table, "Write ms3Scans table", mqpar.writeMs3ScansTable.ToString());
            Add(row, table, "Write allPeptides table", mqpar.writeAllPeptidesTable.ToString());
            Add(row, table, "Write mzRange table", mqpar.writeMzRangeTable.ToString());
            Add(row, table, "Write DIA fragments table", mqpar.writeDiaFragmentTable.ToString());
            Add(row, table, "Write pasefMsmsScans table", mqpar.writePasefMsmsScansTable.ToString());
            Add(row, table, "Write accumulatedPasefMsmsScans table", mqpar.writeAccumulatedPasefMsmsScansTable.ToString());
            Add(row, table, "Max. peptide mass [Da]", Parser.ToString(mqpar.maxPeptideMass));
            Add(row, table, "Min. peptide length for unspecific search", Parser.ToString(mqpar.minPeptideLengthForUnspecificSearch));
            Add(row, table, "Max. peptide length for unspecific search", Parser.ToString(mqpar.maxPeptideLengthForUnspecificSearch));
            Add(row, table, "Razor protein FDR", mqpar.razorProteinFdr.ToString());
            Add(row, table, "Disable MD5", mqpar.disableMd5.ToString());
            Add(row, table, "Max mods in site table", Parser.ToString(mqpar.nModColumns));
            Add(row, table, "Match unidentified features", mqpar.matchUnidentifiedFeatures.ToString());
            Add(row, table, "Epsilon score for mutations", mqpar.epsilonMutationScore.ToString());
            Add(row, table, "Evaluate variant peptides separately", mqpar.mutatedPeptidesSeparately.ToString());
            Add(row, table, "Variation mode", mqpar.variationMode.ToString());
            // Everything in this block is written only when BuildType.publicVersion is false.
            if (!BuildType.publicVersion) {
                Add(row, table, "Taxonomy level", mqpar.taxonomyLevel ?? "");
                Add(row, table, "Top 3", mqpar.top3.ToString());
                Add(row, table, "Match between runs FDR", Parser.ToString(mqpar.matchBetweenRunsFdr));
                if (mqpar.fastaFilesProteogenomics.Length > 0) {
                    Add(row, table, "Proteogenomics fasta file", StringUtils.Concat(";", mqpar.fastaFilesProteogenomics));
                }
                Add(row, table, "RT shift", Parser.ToString(mqpar.rtShift));
                Add(row, table, "Evaluate proteogenomic peptides separately", mqpar.proteogenomicPeptidesSeparately.ToString());
                Add(row, table, "AVALON", mqpar.avalon.ToString());
                Add(row, table, "De-novo sequencing", mqpar.deNovoSequencing.ToString());
                Add(row, table, "De-novo include variable modifications", mqpar.deNovoVarMods.ToString());
                Add(row, table, "Mass difference search", mqpar.massDifferenceSearch.ToString());
                // A null massDifferenceMods is replaced by an empty array before Concat, so the
                // row is still written.
                Add(row, table, "Mass difference search modifications", StringUtils.Concat(";", mqpar.massDifferenceMods ?? new string[0]));
                Add(row, table, "Variation parse rule", mqpar.variationParseRule ?? "");
                Add(row, table, "Custom protein quantification", mqpar.customProteinQuantification.ToString());
                Add(row, table, "Custom protein quantification file", mqpar.customProteinQuantificationFile ?? "");
                Add(row, table, "Split protein groups by taxonomy ID", mqpar.splitProteinGroupsByTaxonomy.ToString());
                Add(row, table, "Show centroid mass differences", mqpar.showCentroidMassDifferences.ToString());
                Add(row, table, "Show isotope mass differences", mqpar.showIsotopeMassDifferences.ToString());
                Add(row, table, "Composition prediction", mqpar.compositionPrediction.ToString());
                Add(row, table, "Verbose table column headers", mqpar.verboseColumnHeaders.ToString());
            }
            // Writes one block of rows per parameter group, in the enumeration order of Keys. The
            // group name appears in parentheses in every label so that the same setting stays
            // distinct across groups.
            foreach (string paramGroup in mqpar.msmsParams.Keys) {
                FragmentSpectrumSettings paramCur = mqpar.msmsParams[paramGroup];
                // Tolerance and unit share one cell, built by plain string concatenation rather
                // than Parser.ToString. For example, 20 with MatchToleranceInPpm true gives "20
                // ppm", and 0.5 with it false gives "0.5 Da".
                Add(row, table, "MS/MS tol. (" + paramGroup + ")", paramCur.MatchTolerance + " " + (paramCur.MatchToleranceInPpm ? "ppm" : "Da"));
                Add(row, table, "Top MS/MS peaks per Da interval. (" + paramGroup + ")", Parser.ToString(paramCur.Topx));
                Add(row, table, "Da interval. (" + paramGroup + ")", Parser.ToString(paramCur.TopxInterval));
                Add(row, table, "MS/MS deisotoping (" + paramGroup + ")", paramCur.Deisotope.ToString());
                Add(row, table, "MS/MS deisotoping tolerance (" + paramGroup + ")", Parser.ToString(paramCur.DeisotopeTolerance));
                // Unlike the MS/MS tolerance above, the deisotoping tolerance and its unit go into
                // two separate rows.
                Add(row, table, "MS/MS deisotoping tolerance unit (" + paramGroup + ")", paramCur.DeisotopeToleranceInPpm ? "ppm" : "Da");
                Add(row, table, "MS/MS higher charges (" + paramGroup + ")", paramCur.HigherCharges.ToString());
                Add(row, table, "MS/MS water loss (" + paramGroup + ")", paramCur.IncludeWater.ToString());
                Add(row, table, "MS/MS ammonia loss (" + paramGroup + ")", paramCur.IncludeAmmonia.ToString());
                Add(row, table, "MS/MS dependent losses (" + paramGroup + ")", paramCur.DependentLosses.ToString());
                Add(row, table, "MS/MS recalibration (" + paramGroup + ")", paramCur.Recalibration.ToString());
                if (!BuildType.publicVersion) {
                    Add(row, table, "MS/MS de novo tolerance (" + paramGroup + ")", Parser.ToString(paramCur.DeNovoTolerance));
                    Add(row, table, "MS/MS de novo tolerance unit (" + paramGroup + ")", paramCur.DeNovoToleranceInPpm ? "ppm" : "Da");
                }
            }
        }

        /// <summary>
        /// Maps quantMode to its label. Any value other than All, Razor or Unique leaves the
        /// initial empty string.
        /// </summary>
        private static string GetQuantModeString(DorleRaParams mqpar) {
            string quantModeString = "";
            switch (mqpar.quantMode) {
                case QuantMode.All:
                    quantModeString = "All";
                    break;
                case QuantMode.Razor:
                    quantModeString = "Razor";
                    break;
                case QuantMode.Unique:
                    quantModeString = "Unique";
                    break;
            }
            return quantModeString;
        }

        /// <summary>
        /// Sets both cells on the shared row and appends it. The keys must equal the column names
        /// declared in CreateColumns.
        /// </summary>
        private static void Add(DataRow2 row, IDataTable table, string key, string value) {
            row["Parameter"] = key;
            row["Value"] = value;
            table.AddRow(row);
        }
    }
}
