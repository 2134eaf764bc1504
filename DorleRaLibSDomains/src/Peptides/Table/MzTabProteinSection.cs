/*
 * Builds the protein section of an mzTab export, with one PRT row per protein group of the
 * combined search results. CreateColumns must define the columns first, because Fill writes every
 * value by column name, including the per-run columns whose names AddColums and FillRows each
 * rebuild from the same file list. Fill reads each group from CombinedData, takes its first
 * protein annotation as the row's accession and description, and turns the members, site positions
 * and coverage into text cells, writing "null" where no value exists. The class is also a virtual
 * table whose rows come straight from CombinedData.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BaseLibS.Mol;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Table;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using MsLib.Data.Protein;
using MsLib.Search;

namespace DorleRaLibS.Domains.Peptides.Table {
    /// <summary>
    /// Protein Section of the MzTab
    /// </summary>
    public class MzTabProteinSection : VirtualDataTable {
        /// <summary>
        /// Source of the virtual rows only; the static methods take their data as arguments
        /// instead.
        /// </summary>
        private readonly CombinedData combinedData;
        /// <summary>
        /// "PRH" heads the first column, and Fill puts "PRT" into that column on every data row.
        /// </summary>
        private const string prhCol = "PRH";
        private const string prh = "PRT";
        private const string accCol = "accession";
        private const string descriptionCol = "description";
        private const string taxidCol = "taxid";
        private const string speciesCol = "species";
        private const string databaseCol = "database";
        private const string databaseVersionCol = "database_version";
        private const string ambigMembersCol = "ambiguity_members";
        private const string modificationCol = "modifications";
        private const string proteinCoverageCol = "protein_coverage";
        private const string searchEngineCol = "search_engine";
        private const string bestsearchenginescore = "best_search_engine_score[1]";
        /// <summary>
        /// The virtual table reports one row per protein group, so row indices run from 0 to
        /// ProteinGroupCount - 1.
        /// </summary>
        public MzTabProteinSection(CombinedData combinedData) : base("Protein Groups","",combinedData.ProteinGroupCount) {
            this.combinedData = combinedData;
        }
        /// <summary>
        /// The long row index is narrowed to int before the lookup.
        /// </summary>
        public override object[] GetRowData(long row) {
            return combinedData.GetProteinGroupTableRow((int) row);
        }

        /// <summary>
        /// The order of the AddColumn calls fixes the column order of the output, with the per-run
        /// columns placed between best_search_engine_score[1] and ambiguity_members.
        /// </summary>
        public static void CreateColumns(ITable table, IProteinQuantData combinedData, DorleRaParams mqpar, bool hasProteinNames,
            bool hasGeneNames, string[] intMod, string combinedFolder) {
            table.Description = "The Protein Groups table contains information on the identified proteins in the processed raw-files. Each single row contains the group of proteins that could be reconstructed from a set of peptides.";
            table.AddColumn(prhCol, 60, ColumnType.String);
            table.AddColumn(accCol, 60, ColumnType.String);
            table.AddColumn(descriptionCol, 60, ColumnType.String);
            table.AddColumn(taxidCol, 30, ColumnType.String);
            table.AddColumn(speciesCol, 60, ColumnType.String);
            table.AddColumn(databaseCol,40,ColumnType.String);
            table.AddColumn(databaseVersionCol, 40, ColumnType.String);
            table.AddColumn(searchEngineCol,60,ColumnType.String);
            table.AddColumn(bestsearchenginescore,40,ColumnType.Double);
            AddColumnsRawFileBased(table, mqpar);
            table.AddColumn(ambigMembersCol,60,ColumnType.String);
            table.AddColumn(modificationCol,60,ColumnType.String);
            table.AddColumn(proteinCoverageCol,60,ColumnType.Double);
        }
        private static void AddColumnsRawFileBased(ITable table, DorleRaParams mqpar) {
            var files = mqpar.FilePaths;
            AddColums(table, files);
        }
        /// <summary>
        /// Adds four blocks of per-run columns, each with one column per raw file numbered from 1.
        /// Two files give search_engine_score[1]_ms_run[1] and _ms_run[2], then num_psms_ms_run[1]
        /// and [2], and so on: eight columns in all. The score index stays fixed at 1.
        /// </summary>
        private static void AddColums(ITable table, string[] files) {
            for (int i = 0; i < files.Length; i++) {
                int num = i + 1;
                table.AddColumn("search_engine_score[" + 1 + "]_ms_run[" + num + "]", 60, ColumnType.String);
            }
            for (int i = 0; i < files.Length; i++) {
                int num = i + 1;
                table.AddColumn("num_psms_ms_run[" + num + "]", 60, ColumnType.String);
            }
            for (int i = 0; i < files.Length; i++) {
                int num = i + 1;
                table.AddColumn("num_peptides_distinct_ms_run[" + num + "]", 60, ColumnType.String);
            }
            for (int i = 0; i < files.Length; i++) {
                int num = i + 1;
                table.AddColumn("num_peptides_unique_ms_run[" + num + "]", 60, ColumnType.String);
            }
        }
        /// <summary>
        /// Clears the table and rebuilds it with one row per protein group, in index order.
        /// </summary>
        public static void Fill(IDataTable table, CombinedData cdata, ProteinSet proteinSet, DorleRaParams mqpar,
            string[] intMod, string combinedFolder) {
            table.Clear();
            // Every FASTA path gets a trailing semicolon, so two files give "a.fasta;b.fasta;" and
            // no files give an empty string. The same text goes into the database cell of every
            // row.
            string fastaFile="";
            foreach (FastaFileInfo fastaFilePath in mqpar.fastaFiles) {
                string originalFastaPath = fastaFilePath.fastaFilePath;
                fastaFile += originalFastaPath + ";";
            }
            for (int i = 0; i < cdata.ProteinGroupCount; i++) {
                ProteinGroup pg = cdata.GetProteinGroupAt(i);
                // The peptide map is only needed for the coverage calculation below.
                Dictionary<int, MsLib.Data.Peptide.IdentifiedPeptide> peptideMap = pg.GetPeptideMap(cdata);
                var row = table.NewRow();
                row[prhCol] = prh;
                row[accCol] = pg.GetProteinAnnotation(0).Accession;
                row[descriptionCol] = "null";
                // The description stays "null" unless the first annotation has text. An accession
                // containing "REV_" adds the prefix "Decoy of " to the description.
                if (!string.IsNullOrEmpty(pg.GetProteinAnnotation(0).Description)) {
                    if (pg.GetProteinAnnotation(0).Accession.Contains("REV_")) {
                        row[descriptionCol] = "Decoy of " + pg.GetProteinAnnotation(0).Description;
                    }
                    else row[descriptionCol] = pg.GetProteinAnnotation(0).Description;
                }

                // A taxonomy id of -1 is written as the string "null" instead of the number.
                row[taxidCol] = pg.TaxonomyIds[0];
                if (pg.TaxonomyIds[0] == -1) row[taxidCol] = "null";
                row[speciesCol] = "null";
                row[databaseCol] = fastaFile;
                row[databaseVersionCol] = "null";
                // DIA runs are credited to DorleRa and all others to Andromeda, each with the
                // DorleRa version.
                if (mqpar.HasDia) row[searchEngineCol] = "[MS, MS:1001583, DorleRa, " + mqpar.DorleRaVersion + "]";
                else row[searchEngineCol] = "[MS, MS:1002337, Andromeda, " + mqpar.DorleRaVersion + "]";
                row[bestsearchenginescore] = pg.Score;
                // Member accessions are joined with ", " and the final two characters are removed,
                // so members A and B become "A, B".
                var memberlist = new StringBuilder("");
                for (var j = 0; j < pg.ProteinAnnotations.Length; j++) {
                    ProteinAnnotation ann = pg.ProteinAnnotations[j];
                    memberlist.Append(ann.Accession).Append(", ");
                }
                //A list of all protein members associated with this protein group.
                //This element has to be null for MS:1002401 (protein group level) or "the accession numbers of the protein members in the protein database that cannot be distinguished based on the identified peptides" for MS:1002403 (leading protein group level)
                row[ambigMembersCol] = memberlist.ToString().Remove(memberlist.Length - 2);
                // Coverage is divided by 100, so 45.0 becomes 0.45. Without a protein set the cell
                // holds the string "null".
                row[proteinCoverageCol] = (proteinSet != null) ? (object)(pg.CalcSequenceCoverage(proteinSet, peptideMap) / 100.0) : "null";

                // For each site modification j, every site position is raised by one and sorted,
                // then appended as "pos-CHEMMOD:delta," with the delta in invariant culture.
                // Positions {4, 0} become "1-CHEMMOD:d,5-CHEMMOD:d,". The same j picks both the
                // positions from GetSitePositions and the modification name from intMod.
                for (int j = 0; j < intMod.Length; j++) {
                    int[] loc =
                        pg.GetSitePositions(j, cdata, i); //location along the protein of the peptide base sequences
                    for (int k = 0; k < loc.Length; k++) loc[k] = loc[k] + 1;
                    Array.Sort(loc);
                    for (int k = 0; k < loc.Length; k++) {
                        Modification mod = Tables.Modifications[ intMod[j] ];
                        row[modificationCol] = row[modificationCol]?.ToString() + loc[k] + "-CHEMMOD:" + mod.DeltaMass.ToString(CultureInfo.InvariantCulture) + ",";
                    }
                }
                //remove the last comma in the modifications column (applies to both Types and Locations combined)
                row[modificationCol] = row[modificationCol].ToString().Length == 0 ? "null" : row[modificationCol].ToString().Remove(row[modificationCol].ToString().Length - 1);
                // The per-run cells are set under names built the same way as in AddColums, so
                // both places must produce identical names.
                FillRowsRawFileBased(mqpar,row);
                table.AddRow(row);
            }
        }

        private static void FillRowsRawFileBased(DorleRaParams mqpar, DataRow2 row)
        {
            var files = mqpar.FilePaths;
            FillRows(row, files);
        }
        /// <summary>
        /// Sets every per-run cell to "null"; no per-run values are computed here.
        /// </summary>
        private static void FillRows(DataRow2 row,  string[] files)
        {
            for (int i = 0; i < files.Length; i++) {
                int num = i + 1;
                row["search_engine_score[" + 1 + "]_ms_run[" + num + "]"] = "null";
            }
            for (int i = 0; i < files.Length; i++)
            {
                int num = i+1;
                row["num_psms_ms_run[" + num + "]"] = "null";
            }
            for (int i = 0; i < files.Length; i++)
            {
                int num = i + 1;
                row["num_peptides_distinct_ms_run[" + num + "]"] = "null";
            }
            for (int i = 0; i < files.Length; i++)
            {
                int num = i + 1;
                row["num_peptides_unique_ms_run[" + num + "]"] = "null";
            }
        }
    }
}
