/*
 * Builds the cross-link MS/MS result table: it defines the columns and turns each raw file's
 * cross-link identifications into rows of sequences, proteins, link positions, scores, precursor
 * values and matched fragment annotations. FillAll walks the configured files and passes each
 * identification collection (multiplet, optional second-peptide, isotope, peak, and MS3 when the
 * cross-linker is MS3-cleavable) to WriteCrosslinkIdentifications. That method filters by target
 * status and hands each index to PrepareRow. PrepareRow orders the two peptides, parses the
 * tab-separated link pattern string into residue positions, and has GetAnnotation match
 * theoretical fragment masses against the measured spectrum. Cells are set by column name, so the
 * names CreateColumns registers and the names PrepareRow writes must agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibS.Ms;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Util;
using DorleRaLibS.Domains.Peptides.Cross;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Search;
using BaseLibS.Mol;
using BaseLibS.Table;
using DorleRaLibS.Base;
using MsLib.Fragment;
using MsLib.Search;
using MsLib.Search.Crosslink;
using MsLib.Util;
using DorleRaLibS.Data;
using BaseLibS.Num;
using MsLib.Data.Peptide;
using MsLib.Data.Psm;
using BaseLibS.Data;
using MsLib.Predict.Rank;

namespace DorleRaLibS.Domains.Peptides.Table
{
    /// <summary>
    /// As an instance this is a virtual table whose rows are fetched on demand from the session
    /// object; its static members define the columns and write rows for each raw file.
    /// </summary>
    public class CrosslinkMsmsTable : VirtualDataTable
    {
        /// <summary>
        /// Supplies both the row count given to the base constructor and every row returned by
        /// GetRowData; it is set once in the constructor.
        /// </summary>
        private readonly ICrosslinkMsmsTableData serverSession;

        //keep only target matches in the table
        private static bool DoesKeepOnlyTargets = false;

        /// <summary>
        /// Column names shared by CreateColumns and PrepareRow: a cell is addressed by the same
        /// string that created its column, so changing a constant renames the header and the key
        /// together. Some columns are named with literals instead, and those must be kept in step
        /// by hand.
        /// </summary>
        private const string Sequence1 = "Sequence1";
        private const string Sequence2 = "Sequence2";
        private const string ModSequence1 = "Modified sequence1";
        private const string ModSequence2 = "Modified sequence2";
        private const string LenSequence1 = "Length1";
        private const string LenSequence2 = "Length2";
        private const string nMatches1 = "#Matches1";
        private const string nMatches2 = "#Matches2";
        private const string nFragmentOverlap1 = "#Overlapped Fragments1";
        private const string nFragmentOverlap2 = "#Overlapped Fragments2";
        private const string Decoy = "Decoy";
        private const string SearchMode = "Search Mode";
        private const string Proteins1 = "Proteins1";
        private const string Proteins2 = "Proteins2";
        private const string InterLinks = "InterLinks";
        private const string Charge = "Charge";
        private const string Mz = "m/z";
        private const string Mass = "Mass";
        private const string MassErrPpm = "Mass Error [ppm]";
        private const string Score = "Score";
        private const string DeltaScore = "DeltaScore";
        private const string PartialScore1 = "Partial score 1";
        private const string PartialScore2= "Partial score 2";
        private const string CrosslinkProductType = "Crosslink Product Type";
        private const string Pep = "PEP";
        private const string Annotation = "Annotation";
        private const string QueryType = "Query Type";

        /// <summary>
        /// The row count is read once here and fixed as the table size in the base class; the
        /// second base argument is an empty string.
        /// </summary>
        public CrosslinkMsmsTable(ICrosslinkMsmsTableData serverSession) : base("Crosslink MS/MS", "", serverSession.GetCrosslinkMsmsTableCount())
        {
            this.serverSession = serverSession;
        }

        /// <summary>
        /// Returns whatever the session builds for that row index; no caching or range check
        /// happens here.
        /// </summary>
        public override object[] GetRowData(long row)
        {
            return serverSession.GetCrosslinkMsmsTableRow(row);
        }

        /// <summary>
        /// Registers every column in display order with width, type and help text. PrepareRow later
        /// writes cells by these names, so each name it writes must exist here.
        /// </summary>
        public static void CreateColumns(ITable table)
        {
            table.AddColumn("Raw file", 120, BaseLibS.Table.ColumnType.Category, "The name of the RAW-file the mass spectral data originates from.");
            
            table.AddColumn("Scan number", 80, BaseLibS.Table.ColumnType.Integer, "The RAW-file derived scan number of the MS/MS spectrum.");

            table.AddColumn(Sequence1, 200, BaseLibS.Table.ColumnType.Text, "The amino acid sequence of the identified peptide 1.");

            table.AddColumn(Sequence2, 200, BaseLibS.Table.ColumnType.Text, "The amino acid sequence of the identified peptide 2.");

            table.AddColumn(ModSequence1, 200, BaseLibS.Table.ColumnType.Text, "The amino acid sequence of the identified peptide 1 with its modifications.");

            table.AddColumn(ModSequence2, 200, BaseLibS.Table.ColumnType.Text, "The amino acid sequence of the identified peptide 2 with its modifications.");

            table.AddColumn(LenSequence1, 80, BaseLibS.Table.ColumnType.Integer, "The length of the amino acid sequence of the identified peptide in the column \"Sequence1\".");

            table.AddColumn(LenSequence2, 80, BaseLibS.Table.ColumnType.Integer, "The length of the amino acid sequence of the identified peptide in the column \"Sequence2\".");

            table.AddColumn(nMatches1, 80, BaseLibS.Table.ColumnType.Integer, "Number of fragments ions from the peptide1. This value was stored during the score calculation which is based on " +
                "the most intense peaks. Therefore, this number can be equal or less than the number of the reported annotated peaks in the column \"Annotation\" . ");

            table.AddColumn(nMatches2, 80, BaseLibS.Table.ColumnType.Integer, "Number of fragments ions from the peptide2. This value was stored during the score calculation which is based on the " +
                "most intense peaks. Therefore, this number can be equal or less than the number of the reported annotated peaks in the column \"Annotation\" . ");

            // DoesKeepOnlyTargets is false as declared, so the Decoy column is added. With the
            // flag set, both this column and the Decoy cell written in PrepareRow are skipped, so
            // rows and columns stay consistent.
            if (!DoesKeepOnlyTargets)
                table.AddColumn(Decoy, 80, BaseLibS.Table.ColumnType.Text, "The type for the identified cross-linked peptide during false discovery rate calculation. \"forward\" represents a " +
                    "crosslink product between two target protein sequences." +
                    "\"mixed\" represents a crosslink product between decoy and target protein sequences." +
                    "\"reversed\" represents a crosslink product between two decoy protein sequences.");

            table.AddColumn(Score, 70, BaseLibS.Table.ColumnType.Float2, "Andromeda score of the best cross-linked peptide product for the given MS/MS spectrum.");

            table.AddColumn(CrosslinkProductType, 80, BaseLibS.Table.ColumnType.Category, "The cross-linking product type: i)Single, ii)Mono-linked, iii)Loop-linked, iv)Inter-protein cross-linked and v)Intra-protein cross-linked");

            table.AddColumn(Pep, 70, BaseLibS.Table.ColumnType.Float2, "PEP score for the best associated MS/MS spectrum.");

            // The value is filled in WriteCrosslinkIdentifications after PrepareRow returns, not
            // in PrepareRow itself.
            table.AddColumn(SearchMode, 80, BaseLibS.Table.ColumnType.Text, "To define whether a cross-linked peptide product was identified during either crosslink (Cross) or second "
                                +"cross-linked peptide search (SCross).");
           
            table.AddColumn(Proteins1, 100, BaseLibS.Table.ColumnType.Text, "The protein identifiers from the identified peptide 1 in the column \"Sequence1\".");
           
            table.AddColumn(Proteins2, 100, BaseLibS.Table.ColumnType.Text, "The protein identifiers from the identified peptide 2 in the column \"Sequence2\".");

            // Holds the combined string built by GetXlPatternResult, for example "E13-R25;" for
            // residue E at protein position 13 linked to R at protein position 25.
            table.AddColumn(InterLinks, 80, BaseLibS.Table.ColumnType.Text, "Indices of the inter-linked residues on Protein1 and Protein2 respectively, along with their linked residue and protein ids.");

            // The Pro/Pep/AA triples that follow are filled by WriteXlPattern from the arrays
            // parsed in PrepareRow: Pro is the peptide start offset plus the peptide position, Pep
            // is the peptide position, and AA is the residue letter at that position.
            table.AddColumn("Pro_InterLink1", 80, BaseLibS.Table.ColumnType.Integer, "The index of the inter-linked residue on Protein 1.");

            table.AddColumn("Pep_InterLink1", 80, BaseLibS.Table.ColumnType.Integer, "The index of the inter-linked residue on Peptide 1.");

            table.AddColumn("AA_InterLink1", 80, BaseLibS.Table.ColumnType.Text, "The linked residue of the Peptide 1.");

            table.AddColumn("Pro_InterLink2", 80, BaseLibS.Table.ColumnType.Integer, "The index of the inter-linked residue on Protein 2.");

            table.AddColumn("Pep_InterLink2", 80, BaseLibS.Table.ColumnType.Integer, "The index of the inter-linked residue on Peptide 2.");

            table.AddColumn("AA_InterLink2", 80, BaseLibS.Table.ColumnType.Text, "The linked residue of the Peptide 2.");

            table.AddColumn("Pro_IntraLink1a", 80, BaseLibS.Table.ColumnType.Integer, "The index of the first intra-linked/loop-linked residue on Protein 1.");

            table.AddColumn("Pep_IntraLink1a", 80, BaseLibS.Table.ColumnType.Integer, "The index of the first intra-linked/loop-linked residue on Peptide 1.");

            table.AddColumn("AA_IntraLink1a", 80, BaseLibS.Table.ColumnType.Text, "The first intra-linked/loop-linked residue of the Peptide 1.");

            table.AddColumn("Pro_IntraLink1b", 80, BaseLibS.Table.ColumnType.Integer, "The index of the second intra-linked/loop-linked residue on Protein 1.");

            table.AddColumn("Pep_IntraLink1b", 80, BaseLibS.Table.ColumnType.Integer, "The index of the second intra-linked/loop-linked residue on Peptide 1.");

            table.AddColumn("AA_IntraLink1b", 80, BaseLibS.Table.ColumnType.Text, "The second intra-linked/loop-linked residue of the Peptide 1.");

            table.AddColumn("Pro_IntraLink2a", 80, BaseLibS.Table.ColumnType.Integer, "The index of the first intra-linked/loop-linked residue on Protein 2.");

            table.AddColumn("Pep_IntraLink2a", 80, BaseLibS.Table.ColumnType.Integer, "The index of the first intra-linked/loop-linked residue on Peptide 2.");

            table.AddColumn("AA_IntraLink2a", 80, BaseLibS.Table.ColumnType.Text, "The first intra-linked/loop-linked residue of the Peptide 2.");

            table.AddColumn("Pro_IntraLink2b", 80, BaseLibS.Table.ColumnType.Integer, "The index of the second intra-linked/loop-linked residue on Protein 2.");

            table.AddColumn("Pep_IntraLink2b", 80, BaseLibS.Table.ColumnType.Integer, "The index of the second intra-linked/loop-linked residue on Peptide 2.");

            table.AddColumn("AA_IntraLink2b", 80, BaseLibS.Table.ColumnType.Text, "The second intra-linked/loop-linked residue of the Peptide 2.");

            table.AddColumn("Pro_Unsaturated1", 80, BaseLibS.Table.ColumnType.Integer, "The index of the unsaturated/mono-linked residue on Protein 1.");

            table.AddColumn("Pep_Unsaturated1", 80, BaseLibS.Table.ColumnType.Integer, "The index of the linked residue on Peptide 1.");

            table.AddColumn("AA_Unsaturated1", 80, BaseLibS.Table.ColumnType.Text, "The linked residue of the Peptide 1.");

            table.AddColumn("Pro_Unsaturated2", 80, BaseLibS.Table.ColumnType.Integer, "The index of the unsaturated/mono-linked residue on Protein 2.");

            table.AddColumn("Pep_Unsaturated2", 80, BaseLibS.Table.ColumnType.Integer, "The index of the linked residue on Peptide 2.");

            table.AddColumn("AA_Unsaturated2", 80, BaseLibS.Table.ColumnType.Text, "The linked residue of the Peptide 2.");

            // Filled from GetDeltaScore, which returns a plain score rather than a difference when
            // only one candidate exists.
            table.AddColumn(DeltaScore, 70, BaseLibS.Table.ColumnType.Float2, "Andromeda score difference between the best and the second best identified cross-linked peptides with different amino acid sequences." +
                "Observing a negative value for cross-linked peptides indicates that the best score was assigned to mono-peptide products such as mono-linked or loop-linked peptides.");

            table.AddColumn(PartialScore1, 70, BaseLibS.Table.ColumnType.Float2, "Partial Andromeda score for the peptide1 of the best identified cross-linked peptide product.");

            table.AddColumn(PartialScore2, 70, BaseLibS.Table.ColumnType.Float2, "Partial Andromeda score for the peptide2 of the best identified cross-linked peptide product.");

            table.AddColumn(Charge, 70, BaseLibS.Table.ColumnType.Integer, "The charge state of the precursor ion.");

            // Computed in PrepareRow from the best peptide's mass and charge rather than read from
            // the spectrum.
            table.AddColumn(Mz, 70, BaseLibS.Table.ColumnType.Float2, "The mass-over-charge of the precursor ion.");
            
            table.AddColumn(Mass, 70, BaseLibS.Table.ColumnType.Float2, "The charge corrected mass of the precursor ion.");

            table.AddColumn(MassErrPpm, 70, BaseLibS.Table.ColumnType.Float2, "Mass error of the recalibrated mass-over-charge value of the precursor ion in comparison to the predicted monoisotopic mass of the " +
                "identified peptide sequence (in parts per million.)");

            table.AddColumn(Annotation, 80, BaseLibS.Table.ColumnType.Text, "The fragment annotation of this peptide-to-spectrum match. The complete theoretical spectrum obtained by Andromeda was used for " +
                "annotation against given experimental spectrum.");

            // Filled with the name of the QueryType value passed for each collection in FillAll.
            table.AddColumn(QueryType, 80, BaseLibS.Table.ColumnType.Text, "The type of precursor ion as identified by DorleRa. i) ISO – isotopic cluster.\nii) " +
                "PEAK – single peak.\niii) MULTI – labeling cluster.");

            table.AddColumn(nFragmentOverlap1, 80, BaseLibS.Table.ColumnType.Integer, "Number of overlapped fragments from the Peptide1.");

            table.AddColumn(nFragmentOverlap2, 80, BaseLibS.Table.ColumnType.Integer, "Number of overlapped fragments from the Peptide2.");
        }

        /// <summary>
        /// Get the row data for each file in the mqpar and write it to the given table
        /// </summary>
        /// <param name="table">The table where the row data will be written into</param>
        /// <param name="combinedData"></param>
        /// <param name="proteinSet">The set of proteins search with DorleRa</param>
        /// <param name="mqpar"></param>
        /// <param name="hasProteinNames"></param>
        /// <param name="hasGeneNames"></param>
        /// <param name="allEnzymes"></param>
        /// <param name="getInternalModifications"></param>
        public static void FillAll(DataTableWriterSerializer table, CombinedData combinedData, ProteinSet proteinSet, DorleRaParams mqpar, bool hasProteinNames, bool hasGeneNames, 
                                    EquatableArray<string>[] allEnzymes, string[] getInternalModifications)
        {           
            // Files are processed in the order of mqpar.FilePaths, and rows from all files go into
            // the same table. Within a file, the order of the calls below fixes the row order.
            for (int fileIndex = 0; fileIndex < mqpar.FilePaths.Length; fileIndex++)
            {                
                string rawFilePath = mqpar.FilePaths[fileIndex];
                // This file's group settings drive the MS2 writes; the MS3 writes further down use
                // the settings of another group.
                GroupParams gp = mqpar.GetGroupParamsForFile(fileIndex);
                              
                // A new Run is opened from the file path, and the layer returned by GetPosLayer
                // supplies every identification collection used below.
                RunLayer run = new Run(rawFilePath).GetPosLayer();
                IdentificationsCross ids = run.MultiIdentificationsCross;

                IdentificationsCross idsIso = run.IsotopeIdentificationsCross;
                IdentificationsCross idsSingle = run.PeakIdentificationsCross;
                
                // Multiplet cross-link identifications are written first. The second-peptide
                // collection is passed as null together with doesWriteSCrossIds false, so the
                // writer reads only ids.
                WriteCrosslinkIdentifications(table, proteinSet, ids, null, run, gp, mqpar, false, MsLib.Util.QueryType.Multiplet, false);
                // Second-peptide identifications are written only when mqpar.secondPeptide is set.
                // They go in with doesWriteSCrossIds true and ids null, so their rows get Search
                // Mode "SCross".
                if (mqpar.secondPeptide)
                {
                    IdentificationsSpCross idsSp = run.MultiIdentificationsSpCross;
                    WriteCrosslinkIdentifications(table, proteinSet, null, idsSp, run, gp, mqpar, true, MsLib.Util.QueryType.Multiplet, false);
                }
                
                // Isotope-cluster and single-peak identifications follow, each tagged with its own
                // query type.
                WriteCrosslinkIdentifications(table, proteinSet, idsIso, null, run, gp, mqpar, false, MsLib.Util.QueryType.Isotope, false);
                WriteCrosslinkIdentifications(table, proteinSet, idsSingle, null, run, gp, mqpar, false, MsLib.Util.QueryType.Peak, false);

                GroupParams[] groups = mqpar.groups;                
                // gp is replaced by the group at the index
                // CrosslinkUtils.GetCrosslinkGroupFirstIndex picks from all groups. The MS3 check
                // and the MS3 rows therefore use that group's cross-linker and search settings,
                // not this file's group.
                gp = groups[CrosslinkUtils.GetCrosslinkGroupFirstIndex(groups)];
                // Only an MS3-cleavable cross-linker adds MS3 rows. The trailing true makes
                // PrepareRow read the MS3 analyzer and the MS3 spectrum.
                if (gp.crossLinkingType == CrossLinkingType.MS3cleavable)
                {
                    WriteCrosslinkIdentifications(table, proteinSet, run.MultiIdentificationsCrossMs3, null, run, gp, mqpar, false, MsLib.Util.QueryType.Multiplet, true);
                    WriteCrosslinkIdentifications(table, proteinSet, run.PeakIdentificationsCrossMs3, null, run, gp, mqpar, false, MsLib.Util.QueryType.Peak, true);
                }
            }
        }
        
        /// <summary>
        /// Write the given identification objects to the given DorleRa table
        /// </summary>
        /// <param name="outputTable">The DorleRa table where the identificaiton informations will be written to</param>
        /// <param name="proteinSet">The set of all proteins identified for the given DorleRa run</param>
        /// <param name="ids"></param>
        /// <param name="idsSpCross"></param>
        /// <param name="run"></param>
        /// <param name="gp"></param>
        /// <param name="mqpar"></param>
        /// <param name="doesWriteSCrossIds"></param>
        /// <param name="qType"></param>
        /// <param name="isMs3Identification"></param>
        private static void WriteCrosslinkIdentifications(IDataTable outputTable, ProteinSet proteinSet, IdentificationsCross ids, IdentificationsSpCross idsSpCross, GenericRunLayer run,
                                    GroupParams gp, DorleRaParams mqpar, bool doesWriteSCrossIds, MsLib.Util.QueryType qType, bool isMs3Identification)
        {
            // Exactly one of ids and idsSpCross is read, chosen by doesWriteSCrossIds, and the
            // other may be null, as FillAll passes it. An empty collection writes no rows.
            int nid = doesWriteSCrossIds ? idsSpCross.Count : ids.Count;
            
            for (int i = 0; i < nid; i++)
            {
                AndromedaPeptide bestPeptide = doesWriteSCrossIds ? idsSpCross.GetBestAndromedePeptide(i) : ids.GetBestAndromedePeptide(i);
                // Target status comes from IsForward on the protein set and is used only by the
                // filter below.
                bool doesContainTargetMatches = bestPeptide.IsForward(proteinSet);

                // && binds tighter than ||, so a row is written when filtering is off, or when
                // filtering is on and the best peptide is a target. With the flag false, every
                // identification becomes a row.
                if (DoesKeepOnlyTargets && doesContainTargetMatches || !DoesKeepOnlyTargets)
                {
                    DataRow2 row = PrepareRow(outputTable, proteinSet, run, gp, mqpar, qType, doesWriteSCrossIds, ids, idsSpCross, isMs3Identification, i);
                    // Search Mode is set after the rest of the row is built, from the same flag
                    // that chose the collection.
                    row[SearchMode] = doesWriteSCrossIds ? "SCross" : "Cross";
                    outputTable.AddRow(row);
                }
            }
        }

        /// <summary>
        /// Prepare a table row for the given identification index
        /// </summary>
        /// <param name="outputTable">The table the row will be added to</param>
        /// <param name="proteinSet">The protein set DorleRa identified during its run</param>
        /// <param name="run"></param>
        /// <param name="gp"></param>
        /// <param name="mqpar"></param>
        /// <param name="qType"></param>
        /// <param name="doesWriteSCrossIds"></param>
        /// <param name="ids"></param>
        /// <param name="idsSpCross"></param>
        /// <param name="isMs3Identification"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        private static DataRow2 PrepareRow(IDataTable outputTable, ProteinSet proteinSet, GenericRunLayer run, GroupParams gp, DorleRaParams mqpar, MsLib.Util.QueryType qType, 
                                bool doesWriteSCrossIds, IdentificationsCross ids, IdentificationsSpCross idsSpCross, bool isMs3Identification, int index)
        {
            // Search parameters and the cross-linker both come from gp, so for MS3 rows they
            // reflect the group FillAll chose for MS3.
            AndromedaParams searchParams = gp.GetSearchEngineParams(false, mqpar);                    
            // gp.crossLinker is used as a key into the global cross-linker table.
            CrossLinker crosslinker = Tables.CrossLinkers[gp.crossLinker];
            RawFileLayer cur = run.RawFileLayer;

            DataRow2 row = outputTable.NewRow();
            // The four lookups below read the same collection, so index must be valid in it;
            // dipepInd is passed on to GetDeltaScore.
            AndromedaPeptide bestPeptide = doesWriteSCrossIds ? idsSpCross.GetBestAndromedePeptide(index) : ids.GetBestAndromedePeptide(index);
            int scanNumber = doesWriteSCrossIds ? idsSpCross.ScanNumbers[index] : ids.ScanNumbers[index];
            AndromedaPeptide[] peptides = doesWriteSCrossIds ? idsSpCross.GetPeptidesAt(index) : ids.GetPeptidesAt(index);
            int dipepInd = doesWriteSCrossIds ? idsSpCross.GetFirstDipepIndex(index) : ids.GetFirstDipepIndex(index);
            // For second-peptide rows the MS2 index comes straight from the scan number. Other
            // rows go through AndromedaEnhancementCross.GetMs2Ind, which also receives the MS3
            // flag.
            int ms2Ind = doesWriteSCrossIds ? cur.GetMs2IndexFromScanNumber(scanNumber) : AndromedaEnhancementCross.GetMs2Ind(cur, ids, isMs3Identification, scanNumber);

            // The analyzer, read from MS3 or MS2 metadata at ms2Ind, selects the fragment spectrum
            // settings (tolerance, losses, higher charges) used for annotation. The fragmentation
            // type is read from MS2 metadata in both cases.
            MassAnalyzerEnum analyzerMS2or3 = isMs3Identification ? cur.GetMs3MassAnalyzer(ms2Ind) : cur.GetMs2MassAnalyzer(ms2Ind);
            FragmentSpectrumSettings fss = mqpar.GetFragmentSpectrumSettings(analyzerMS2or3);
            FragmentationType ftMs2or3 = FragmentationType.FromEnum(cur.GetMs2FragmentationType(ms2Ind));

            row["Raw file"] = run.RawFileName;
            row["Scan number"] = scanNumber;
            row[QueryType] = qType.ToString();
            
            AndromedaMonoPeptide alphaPeptide;
            AndromedaMonoPeptide betaPeptide;

            // Alpha is the longer peptide, or, at equal length, the one with more matches. The "1"
            // and "2" columns follow that order rather than the order stored in bestPeptide, and a
            // swap also calls Update on the link pattern data read below.
            GetAlphaBetaPeptide(bestPeptide, out alphaPeptide, out betaPeptide, out var isOrderChanged);

            string sequence1 = alphaPeptide.Sequence;
            // A missing beta peptide or sequence becomes "-", never null. Later code relies on
            // sequence2 being non-null, for example in sequence2.Length and AnnotationsToWrite,
            // and it tests for "-".
            string sequence2 = (betaPeptide != null ? betaPeptide.Sequence : null) ?? "-";

            row[Sequence1] = sequence1;
            row[Sequence2] = sequence2;
            row[LenSequence1] = alphaPeptide.Sequence.Length;
            // Without a beta peptide, its length, match and overlap cells become 0 rather than
            // empty.
            row[LenSequence2] = (betaPeptide != null && betaPeptide.Sequence != null) ? betaPeptide.Sequence.Length : 0;
            row[nMatches1] = alphaPeptide.Nmatches;
            row[nMatches2] = betaPeptide != null ? betaPeptide.Nmatches : 0;
            row[nFragmentOverlap1] = alphaPeptide.FragOverlap;
            row[nFragmentOverlap2] = betaPeptide != null ? betaPeptide.FragOverlap : 0;
            row[PartialScore1] = alphaPeptide.PartialScore;
            // For a single peptide the partial score is NaN rather than 0, unlike the other
            // second-peptide numbers.
            row[PartialScore2] = sequence2.Equals("-") ? Double.NaN : betaPeptide.PartialScore;
            var modifications1 = alphaPeptide.Modifications.GetTrueModifications();
            var modifiedSequence1 = MsUtil.GetModifiedSequence(sequence1, modifications1);
            row[ModSequence1] = modifiedSequence1;
                        
            // Modified sequence2 is set only when a beta peptide exists; otherwise the cell keeps
            // whatever NewRow gave it.
            if (betaPeptide != null)
            {
                var modifications2 = betaPeptide.Modifications.GetTrueModifications();
                string modifiedSequence2 = MsUtil.GetModifiedSequence(sequence2, modifications2);
                row[ModSequence2] = modifiedSequence2;
            }
                        
            // Only the first protein index of each peptide is used, for the name, the decoy status
            // and the full sequence that link positions are measured against.
            int protIndex1 = alphaPeptide.ProteinIndices[0];
            string proName1 = proteinSet.GetName(protIndex1);
            bool isDecoy1 = proteinSet.GetIsDecoy(protIndex1);
            row[Proteins1] = proName1;
            string seqFull1 = proteinSet.Get(proName1).AaSequence;
            // -1 marks a missing beta peptide and is carried through the protein name, the full
            // sequence and the start offset below.
            int protIndex2 = betaPeptide != null ? betaPeptide.ProteinIndices[0] : -1;
            string proName2 = protIndex2 == -1 ? "" : proteinSet.GetName(protIndex2);
            row[Proteins2] = betaPeptide != null && betaPeptide.Sequence != null ? proName2 : "";

            string seqFull2 = protIndex2 == -1 ? "" : proteinSet.Get(proName2).AaSequence;
            // This string is taken after GetAlphaBetaPeptide, whose swap branch calls Update on
            // the same object. When non-empty, it must hold at least five tab-separated fields:
            // inter-links, intra-links of peptide 1, intra-links of peptide 2, unsaturated sites
            // of 1 and unsaturated sites of 2.
            string linkPatternDataString = bestPeptide.LinkPatternData?.ToString() ?? "";

            // These are the zero-based start of each peptide in its protein, found by ordinal
            // search. The value is -1 when the peptide is not found or when there is no beta
            // peptide. For example, a peptide starting at the eleventh residue gives 10.
            int index12 = seqFull1.IndexOf(sequence1, StringComparison.Ordinal);
            int index21 = protIndex2 == -1 ? -1 : seqFull2.IndexOf(sequence2, StringComparison.Ordinal);

            // The one-element defaults make WriteXlPattern take its blank branches when there is
            // no link pattern, because those branches fill columns only for longer arrays.
            string[] parsedInterXl = new string[1] {""};
            string[] parsedIntraXl1 = new string[1] {""};
            string[] parsedIntraXl2 = new string[1] {""};
            string[] parsedUnsat1 = new string[1] {""};
            string[] parsedUnsat2 = new string[1] {""};

            if (linkPatternDataString.Length > 0)
            {
                // Inter-links pair peptide 1 with peptide 2 using both start offsets; when index21
                // is -1, the second side comes back as "-".
                parsedInterXl = GetXlPatternResult(linkPatternDataString.Split('\t')[0], index12, index21, sequence1, sequence2, true);
                row[InterLinks] = isMs3Identification ? "-" : parsedInterXl[6];

                // Intra- and loop-links are parsed with the same peptide and offset on both sides,
                // so each pair of positions lands in the a and b columns of one peptide.
                parsedIntraXl1 = GetXlPatternResult(linkPatternDataString.Split('\t')[1], index12, index12, sequence1, sequence1, false);
                parsedIntraXl2 = GetXlPatternResult(linkPatternDataString.Split('\t')[2], index21, index21, sequence2, sequence2, false);

                // Unsaturated sites carry one position per entry and are parsed against a single
                // peptide.
                parsedUnsat1 = GetUnSatPatternResult(linkPatternDataString.Split('\t')[3], index12, sequence1);
                parsedUnsat2 = GetUnSatPatternResult(linkPatternDataString.Split('\t')[4], index21, sequence2);
            }

            // Called even without link data, so every link column gets a value, blank when nothing
            // was parsed.
            WriteXlPattern(row, parsedInterXl, parsedIntraXl1, parsedIntraXl2, parsedUnsat1, parsedUnsat2);

            // Score and precursor values come from the best peptide, not from the spectrum.
            DorleRaUtils.SetDouble(row, Score, bestPeptide.Score, 5);
            DorleRaUtils.SetDouble(row, DeltaScore, GetDeltaScore(peptides, dipepInd), 5);
            double mass = bestPeptide.Mass;
            int charge = bestPeptide.Charge;
            // m/z is rebuilt from the neutral mass as mass/charge plus one proton mass; for
            // example, mass 3000 at charge 3 gives 1000 plus the proton mass.
            double mz = (mass / charge) + BaseLibS.Mol.Molecule.massProton;
            row[Charge] = charge;
            DorleRaUtils.SetDouble(row, Mass, mass, 5);
            DorleRaUtils.SetDouble(row, Mz, mz, 5);
            DorleRaUtils.SetDouble(row, MassErrPpm, bestPeptide.MassErrorPpm, 5);

            if (!DoesKeepOnlyTargets)
            {
                // Di-peptides report the decoy status of both proteins through GetDecoyString
                // ("forward", "reverse" or "mixed"). Other products report "Decoy" or "Target"
                // from peptide 1 alone.
                if (bestPeptide.IsDipeptide)
                {
                    bool isDecoy2 = proteinSet.GetIsDecoy(protIndex2);
                    row[Decoy] = GetDecoyString(isDecoy1, isDecoy2);
                }
                else
                    row[Decoy] = isDecoy1 ? Decoy : "Target";
            }

            // The product type compares the first protein names, so two peptides mapped to the
            // same first protein count as intra-protein.
            row[CrosslinkProductType] = GetCrosslinkProductType(bestPeptide, proName1, proName2);
            DorleRaUtils.SetDouble(row, Pep, bestPeptide.Pep, 5);

            double[] intensities = null;
            MsLib.Annot.PeakAnnotation[] peakAnnotations = null;
            bool[] isFromSecondSequence = null;

            // Without link pattern data linkResult stays null. GetAnnotationPair dereferences it,
            // so annotating a two-peptide match needs link pattern data. For a single peptide the
            // second length passed is 1, the length of "-".
            LinkPatternResult linkResult = bestPeptide.LinkPatternData != null
                            ? ConvertToLinkResult(bestPeptide.LinkPatternData, sequence1.Length, sequence2.Length, crosslinker)
                            : null;

            // Intensities come back but are not written to the row; the annotations and their
            // alpha/beta flags stay index-aligned for the next step.
            GetAnnotation(gp, alphaPeptide, betaPeptide, ftMs2or3, fss, charge, run, scanNumber, out peakAnnotations, out isFromSecondSequence, 
                            out intensities, crosslinker, linkResult, searchParams, isMs3Identification);

            // sequence2 is never null here, so every annotation gets an alpha- or beta- prefix;
            // for a single peptide all flags are false, so each entry starts with "alpha-". The
            // entries are joined with ';'.
            string[] annotationsToWrite = AnnotationsToWrite(peakAnnotations, sequence2, isFromSecondSequence);
            row[Annotation] = StringUtils.Concat(";", annotationsToWrite);
            return row;
        }

        /// <summary>
        /// For the given peakAnnotations array, if seq2 is not null, prefix each peak annotation with an alpha or beta label
        /// </summary>
        /// <param name="peakAnnotations"></param>
        /// <param name="seq2"></param>
        /// <param name="isFromSecondSequence"></param>
        /// <returns></returns>
        private static string[] AnnotationsToWrite(MsLib.Annot.PeakAnnotation[] peakAnnotations, string seq2, bool[] isFromSecondSequence)
        {
            // The plain strings are returned unchanged only when seq2 is null.
            string[] annotationsToWrite = MsLib.Annot.PeakAnnotation.ToStrings(peakAnnotations);
            if (seq2 != null)
            {
                // The prefixed array is sized from peakAnnotations, and isFromSecondSequence must
                // be at least as long. That holds when both arrays come from the same filtering in
                // GetAnnotation.
                annotationsToWrite = new string[peakAnnotations.Length];
                string[] peakAnnotationStrings = MsLib.Annot.PeakAnnotation.ToStrings(peakAnnotations);
                for (int i = 0; i < peakAnnotationStrings.Length; i++)
                    annotationsToWrite[i] = (isFromSecondSequence[i] ? "beta-" : "alpha-") + peakAnnotationStrings[i];
            }

            return annotationsToWrite;
        }

        /// <summary>
        /// Decides which peptide is reported first. The swap happens only with a beta peptide,
        /// because with beta null both lifted nullable comparisons are false. Examples: lengths 7
        /// and 10 swap; lengths 9 and 9 with 5 and 8 matches swap; 9 and 9 with 8 and 5 matches do
        /// not.
        /// </summary>
        public static void GetAlphaBetaPeptide(AndromedaPeptide bestPeptide, out AndromedaMonoPeptide alphaPeptide, out AndromedaMonoPeptide betaPeptide, out bool isOrderChanged)
        {
            alphaPeptide = bestPeptide.Peptide1;
            betaPeptide = bestPeptide.Peptide2;

            isOrderChanged = false;

            if (alphaPeptide.Sequence.Length < betaPeptide?.Sequence.Length || 
                        alphaPeptide.Sequence.Length == betaPeptide?.Sequence.Length && alphaPeptide.Nmatches < betaPeptide.Nmatches)
            {
                alphaPeptide = bestPeptide.Peptide2;
                betaPeptide = bestPeptide.Peptide1;
                isOrderChanged = true;

                // A swap calls Update on bestPeptide.LinkPatternData directly, so LinkPatternData
                // must be non-null whenever the peptides trade places.
                bestPeptide.LinkPatternData.Update();
            }
        }

        /// <summary>
        /// Turns the five string fields of the link pattern data into numeric arrays and builds a
        /// LinkPatternResult with no cleavable symmetry. It then runs its fragmentation for the two
        /// sequence lengths before GetAnnotationPair reads fragment indices and delta masses from
        /// it.
        /// </summary>
        private static LinkPatternResult ConvertToLinkResult(LinkPatternData bestPeptideLinkPatternData, int seqLen1, int seqLen2, CrossLinker crosslinker)
        {
            var interLinks = ConvertToTuple(bestPeptideLinkPatternData.InterLinks);
            var intraLinks1 = ConvertToTuple(bestPeptideLinkPatternData.IntraLinks1);
            var intraLinks2 = ConvertToTuple(bestPeptideLinkPatternData.IntraLinks2);
            var unsaturatedLinks1 = ConvertToIntArr(bestPeptideLinkPatternData.UnsaturatedLinks1);
            var unsaturatedLinks2 = ConvertToIntArr(bestPeptideLinkPatternData.UnsaturatedLinks2);
            var symmetry = MsCleavableSymmetry.None;
            
            LinkPatternResult linkResult = new LinkPatternResult(interLinks, intraLinks1, intraLinks2, unsaturatedLinks1, unsaturatedLinks2, symmetry);
            linkResult.CalcFragmentation(seqLen1, seqLen2, crosslinker, false);
            return linkResult;
        }

        /// <summary>
        /// Parses entries of the form "a:b;" into pairs, where "-" as b gives -1. For example,
        /// "3:5;7:-;" splits into "3:5", "7:-" and a trailing empty piece, giving (3,5) and (7,-1).
        /// A string with no ';', such as "-" or "", yields an empty array.
        /// </summary>
        private static Tuple<int, int>[] ConvertToTuple(string bestLinksStr)
        {
            var interLinks = new Tuple<int, int>[] { };
            if (bestLinksStr.Contains(';'))
            {
                var occurrences = bestLinksStr.Split(';');

                int j = 0;
                // The array is one shorter than the split result, which fits a string that ends in
                // ';' and has no other empty pieces. An entry not followed by ';' leaves no slot
                // for the last pair.
                interLinks = new Tuple<int, int>[occurrences.Length - 1];
                foreach (var s in occurrences)
                {
                    if (s.Length > 0)
                    {
                        int linkInd1 = int.Parse(s.Split(':')[0]);
                        int linkInd2 = s.Split(':')[1].Equals("-") ? -1 : int.Parse(s.Split(':')[1]);

                        interLinks[j] = new Tuple<int, int>(linkInd1, linkInd2);
                        j++;
                    }
                }
            }

            return interLinks;
        }

        /// <summary>
        /// Uses the same scheme as ConvertToTuple for single positions: "2;9;" gives [2, 9], and
        /// the array is sized by the same trailing-';' rule.
        /// </summary>
        private static int[] ConvertToIntArr(string bestLinksStr)
        {
            var interLinks = new int[] { };
            if (bestLinksStr.Contains(';'))
            {
                var occurrences = bestLinksStr.Split(';');

                int j = 0;
                interLinks = new int[occurrences.Length - 1];
                foreach (string s in occurrences)
                {
                    if (s.Length > 0)
                    {
                        int linkInd1 = int.Parse(s);
                        interLinks[j] = linkInd1;
                        j++;
                    }
                }
            }

            return interLinks;
        }


        /// <summary>
        /// Get Annotations for the given alpha and beta peptides
        /// </summary>
        /// <param name="gp"></param>
        /// <param name="alphaPeptide"></param>
        /// <param name="betaPeptide"></param>
        /// <param name="fragType"></param>
        /// <param name="fss"></param>
        /// <param name="charge"></param>
        /// <param name="run"></param>
        /// <param name="scanNumber"></param>
        /// <param name="peakAnnotations"></param>
        /// <param name="isFromSecondSequence"></param>
        /// <param name="intensities"></param>
        /// <param name="crossLinker"></param>
        /// <param name="linkPattern"></param>
        /// <param name="andromedaParams"></param>
        /// <param name="isMs3Identification"></param>
        /// <returns></returns>
        public static double[] GetAnnotation(GroupParams gp, AndromedaMonoPeptide alphaPeptide, AndromedaMonoPeptide betaPeptide, FragmentationType fragType, FragmentSpectrumSettings fss, 
                                               int charge, GenericRunLayer run, int scanNumber, out MsLib.Annot.PeakAnnotation[] peakAnnotations, out bool[] isFromSecondSequence, out double[] intensities, 
                                               CrossLinker crossLinker, LinkPatternResult linkPattern, AndromedaParams andromedaParams, bool isMs3Identification)
        {
            //figure out the max mass error and in/out ppm for matching spectrum to annotation
            double tolerance = fss.MatchTolerance;
            // The full theoretical peak list is built first. Then only entries with a measured
            // peak within tolerance are kept, and masses, annotations and alpha/beta flags are
            // filtered with the same index list.
            bool inPpm = fss.MatchToleranceInPpm;

            //get the theoretical spectrum masses and look for the closests ones;
            var matches1 = GetTheoreticalAnnotation(gp, alphaPeptide, betaPeptide, fragType, fss, charge, out peakAnnotations, out isFromSecondSequence, 
                                                            crossLinker, linkPattern, andromedaParams);

            // MS3 identifications are annotated against the MS3 spectrum with the same scan
            // number, and all others against the MS/MS spectrum.
            MsmsSpectrum spec = isMs3Identification ? run.Ms3Data.GetSpectrumFromScanNumber(scanNumber) : run.MsmsData.GetSpectrumFromScanNumber(scanNumber);
            double[] specMasses = spec.masses;
            List<int> specMatches = new List<int>();
            List<double> specIntensities = new List<double>();
            for (int i = 0; i < matches1.Length; i++)
            {
                // Each theoretical mass is matched to its nearest measured mass; a negative index
                // means no peak, and that entry is dropped.
                int ind = ArrayUtils.ClosestIndex(specMasses, matches1[i]);
                if (ind < 0) continue;
                double commonMass = specMasses[ind];
                // In ppm mode the allowed error scales with the measured mass, not the theoretical
                // one: 20 ppm at 1000 gives 1000 * 20 * 0.000001 = 0.02.
                double error = inPpm ? tolerance * commonMass * 0.000001 : tolerance;

                // Matching runs from the theoretical side only, so several theoretical entries can
                // claim the same measured peak, and each kept entry records that peak's intensity.
                if (Math.Abs(commonMass - matches1[i]) > error)
                    continue;

                specMatches.Add(i);
                specIntensities.Add(spec.intensities[ind]);
            }

            // The three arrays are cut with the same index list, so position i keeps referring to
            // one annotated peak; intensities were collected in the same order.
            matches1 = ArrayUtils.SubArray(matches1, specMatches);
            peakAnnotations = ArrayUtils.SubArray(peakAnnotations, specMatches);
            isFromSecondSequence = ArrayUtils.SubArray(isFromSecondSequence, specMatches);
            intensities = specIntensities.ToArray();

            return matches1;
        }

        /// <summary>
        /// Get the theoretical annotation (masses) of the alpha and beta peptides belonging to a cross link MS/MS
        /// </summary>
        /// <param name="gp"></param>
        /// <param name="alphaPeptide"></param>
        /// <param name="betaPeptide"></param>
        /// <param name="fragType"></param>
        /// <param name="fss"></param>
        /// <param name="charge"></param>
        /// <param name="peakAnnotations"></param>
        /// <param name="isFromSecondSequence"></param>
        /// <param name="crossLinker"></param>
        /// <param name="linkPattern"></param>
        /// <param name="andromedaParams"></param>
        /// <returns></returns>
        private static double[] GetTheoreticalAnnotation(GroupParams gp, AndromedaMonoPeptide alphaPeptide, AndromedaMonoPeptide betaPeptide, FragmentationType fragType, 
                                    FragmentSpectrumSettings fss, int charge, out MsLib.Annot.PeakAnnotation[] peakAnnotations, out bool[] isFromSecondSequence,
                                    CrossLinker crossLinker, LinkPatternResult linkPattern, AndromedaParams andromedaParams)
        {
            double[] matches;
            // A beta peptide that is null, has a null sequence or has the sequence "-" takes the
            // single-peptide route.
            if (betaPeptide?.Sequence == null || betaPeptide.Sequence.Equals("-"))
            {
                matches = GetAnnotationSingle(gp, alphaPeptide, fragType, fss, charge, out peakAnnotations);
                // No fragment of a single peptide belongs to a second sequence, so the flags are
                // all false, one per theoretical mass.
                isFromSecondSequence = new bool[matches.Length];
            }
            else
            {
                matches = GetAnnotationPair(gp, alphaPeptide, betaPeptide, fragType, fss, charge, out peakAnnotations, out isFromSecondSequence,
                                                crossLinker, linkPattern, andromedaParams);
            }
            return matches;
        }

        /// <summary>
        /// Get the theoretical annotation of the given proposed sequence for a regular MSMS
        /// </summary>
        /// <param name="gp"></param>
        /// <param name="alphaPeptide"></param>
        /// <param name="fragType"></param>
        /// <param name="fss"></param>
        /// <param name="charge"></param>
        /// <param name="peakAnnotations"></param>
        /// <returns></returns>
        private static double[] GetAnnotationSingle(GroupParams gp, AndromedaMonoPeptide alphaPeptide, FragmentationType fragType, FragmentSpectrumSettings fss, 
                                                    int charge, out MsLib.Annot.PeakAnnotation[] peakAnnotations)
        {
            // Only fixed and label modifications plus the peptide's own modifications feed this
            // spectrum; no link pattern is involved.
            string sequence1 = alphaPeptide.Sequence;
            PeptideModificationState label = MsmsHit.GetFixedAndLabelModifications(gp.fixedModifications, sequence1, null);
            
            Dictionary<ushort, Modification2> modsToMasses = new Dictionary<ushort, Modification2>();
            
            // Conflicting modification masses are keyed by residue character.
            var delta = MolUtil.GetConflictingModMasses(Tables.FromIndices(label.GetAllInternalModifications())); // Modified indices
            char[] keys = delta.Keys.ToArray();
            // The keys are sorted and conflictMasses is filled in that order, so keys[i] and
            // conflictMasses[i] describe the same residue when both go to GetQueryMasses.
            Array.Sort(keys);
            double[] conflictMasses = new double[keys.Length];
            for (int i = 0; i < conflictMasses.Length; i++)
                conflictMasses[i] = delta[keys[i]];

            // Terminal and protein-terminal masses come from all modifications of the label state,
            // not only the internal ones.
            MolUtil.GetTerminalModifications(Tables.FromIndices(label.GetAllModifications()), out var terminalModMass, out var protTerminalModMass);

            // The score arguments take higher charges and the water, ammonia and dependent losses
            // from the fragment spectrum settings; the other values are fixed. An empty rank
            // prediction model and an empty modification-mass dictionary are passed, and only the
            // masses and peak annotations are kept from the outputs.
            var scoreArgs = new ScoreArgs(2.0, true, fss.HigherCharges, fss.IncludeWater, fss.IncludeAmmonia, fss.DependentLosses, 100000, 10, false, 1, 1, 1);
            return fragType.GetQueryMasses(scoreArgs, new EmptyRankPredictionModel(), sequence1, null, null, null, null, new PeptideModificationInfo(label),
                                        alphaPeptide.Modifications, fragType, charge, false, true, true, conflictMasses, keys, terminalModMass, 
                                        protTerminalModMass, modsToMasses, out peakAnnotations, out _, out _, out _, out _, null);
        }

        /// <summary>
        /// Get the theoretical annotation of the given proposed sequence pair for cross-link MSMS
        /// </summary>
        /// <param name="gp"></param>
        /// <param name="alphaPeptide"></param>
        /// <param name="betaPeptide"></param>
        /// <param name="fragType"></param>
        /// <param name="fss"></param>
        /// <param name="charge"></param>
        /// <param name="peakAnnotations"></param>
        /// <param name="isFromSecondSequence"></param>
        /// <param name="crossLinker"></param>
        /// <param name="linkPattern"></param>
        /// <param name="andromedaParams"></param>
        /// <returns></returns>
        private static double[] GetAnnotationPair(GroupParams gp, AndromedaMonoPeptide alphaPeptide, AndromedaMonoPeptide betaPeptide, FragmentationType fragType, 
                                    FragmentSpectrumSettings fss, int charge, out MsLib.Annot.PeakAnnotation[] peakAnnotations, out bool[] isFromSecondSequence,
                                    CrossLinker crossLinker, LinkPatternResult linkPattern, AndromedaParams andromedaParams)
        {
            // Builds one theoretical spectrum for both peptides, with fragments shifted by the
            // cross-link through the link pattern.
            var sequence1 = alphaPeptide.Sequence;
            var sequence2 = betaPeptide.Sequence;
            var alphaMods = alphaPeptide.Modifications;
            var betaMods = betaPeptide.Modifications;

            var label1 = MsmsHit.GetFixedAndLabelModifications(gp.fixedModifications, sequence1, null);
            var label2 = MsmsHit.GetFixedAndLabelModifications(gp.fixedModifications, sequence2, null);
            var modsToMasses = new Dictionary<ushort, Modification2>();
            // The modification indices of both label states are concatenated and de-duplicated
            // before conflicts are computed, so one key table serves both peptides.
            var delta = MolUtil.GetConflictingModMasses(Tables.FromIndices(ArrayUtils.UniqueValues(ArrayUtils.Concat(label1.GetAllInternalModifications(),
                label2.GetAllInternalModifications())))); // Modified indices
            char[] keys = delta.Keys.ToArray();
            // Sorting ties keys[i] to conflictMasses[i], as in GetAnnotationSingle.
            Array.Sort(keys);
            var conflictMasses = new double[keys.Length];
            for (int i = 0; i < conflictMasses.Length; i++)
                conflictMasses[i] = delta[keys[i]];
            MolUtil.GetTerminalModifications(Tables.FromIndices(ArrayUtils.UniqueValues(ArrayUtils.Concat(label1.GetAllModifications(), label2.GetAllModifications()))), 
                out var terminalModMass, out var protTerminalModMass);

            // Each peptide mass starts from its monoisotopic residue mass plus the delta of the
            // fixed modifications from the search parameters.
            var fixedModifications = AndromedaScore.FixedModifications(andromedaParams);
            var peptideModificationInfo1 = new PeptideModificationInfo(fixedModifications, sequence1, false, false);
            double mass1 = AminoAcids.CalcMonoisotopicMass(sequence1) + peptideModificationInfo1.GetDeltaMass();
            var peptideModificationInfo2 = sequence2 != null ? new PeptideModificationInfo(fixedModifications, sequence2, false, false) : null;
            double mass2 = sequence2 != null ? AminoAcids.CalcMonoisotopicMass(sequence2) + peptideModificationInfo2.GetDeltaMass() : 0;                

            bool reversed = false;
            // The cross-linker delta masses from the link pattern and each peptide's own
            // modification delta are added next; linkPattern must be non-null here. The reversed
            // flag for peptide 1 is always false.
            mass1 += linkPattern.GetDeltaMass1(crossLinker, reversed) + alphaMods.GetDeltaMass();
            mass2 += linkPattern.GetDeltaMass2(crossLinker) + betaMods.GetDeltaMass();

            // DetermineFragMasses reads mass1 and mass2 after the link and modification deltas
            // were added, so this call must stay below those additions.
            AndromedaScoreLinked.DetermineFragMasses(linkPattern, mass1, mass2, out var masses1L, out var masses2L,
                                            out var masses1LOther, out var masses2LOther);
            var scoreArgs = new ScoreArgs(2.0, true, fss.HigherCharges, fss.IncludeWater, fss.IncludeAmmonia, fss.DependentLosses, 100000, 10, false, 1, 1, 1);
            // The N- and C-terminal fragment index arrays of both peptides come from the link
            // pattern. The isFromSecondSequence output marks which peptide each theoretical mass
            // belongs to.
            return fragType.GetQueryMasses(scoreArgs, new EmptyRankPredictionModel(), sequence1, sequence2, linkPattern.ntermFragInds1, linkPattern.ntermFragInds2, 
                                        linkPattern.ctermFragInds1, linkPattern.ctermFragInds2, masses1L, masses1LOther, masses2L, masses2LOther, 
                                        peptideModificationInfo1, peptideModificationInfo2, alphaMods, betaMods, fragType, charge, false, true, true, 
                                        conflictMasses, keys, terminalModMass, protTerminalModMass, modsToMasses, out peakAnnotations, out _, out _, out _, 
                                        out _, out isFromSecondSequence, null);
        }

        /// <summary>
        /// Copies the parsed arrays into the Pro/Pep/AA columns. For the inter-link array, seven
        /// elements fill both sides, three fill only side 1, and any other length blanks all six.
        /// Intra and unsaturated arrays count as present when they have more than one element.
        /// </summary>
        private static void WriteXlPattern(DataRow2 row, string[] interXl, string[] intraXl1, string[] intraXl2, string[] unsatXl1, string[] unsatXl2)
        {
            if (interXl.Length == 7)
            {
                // Element 6 is the combined string; elements 0–2 are side 1 and elements 3–5 are
                // side 2, matching GetXlPatternResult's return order.
                row[InterLinks] = interXl[6];
                row["Pro_InterLink1"] = interXl[0];
                row["Pep_InterLink1"] = interXl[1];
                row["AA_InterLink1"] = interXl[2];

                row["Pro_InterLink2"] = interXl[3];
                row["Pep_InterLink2"] = interXl[4];
                row["AA_InterLink2"] = interXl[5];
            }
            else if (interXl.Length == 3)
            {
                // The combined cell becomes the side-1 protein value followed by ":-", and the
                // side-2 columns are left blank.
                row[InterLinks] = interXl[0] + ":" + "-";
                row["Pro_InterLink1"] = interXl[0];
                row["Pep_InterLink1"] = interXl[1];
                row["AA_InterLink1"] = interXl[2];

                row["Pro_InterLink2"] = "";
                row["Pep_InterLink2"] = "";
                row["AA_InterLink2"] = "";
            }
            else
            {
                row["Pro_InterLink1"] = "";
                row["Pep_InterLink1"] = "";
                row["AA_InterLink1"] = "";
                row["Pro_InterLink2"] = "";
                row["Pep_InterLink2"] = "";
                row["AA_InterLink2"] = "";
            }

            // Elements 0–2 go to the a columns and 3–5 to the b columns, the two ends of a link
            // within one peptide.
            if (intraXl1.Length > 1)
            {
                row["Pro_IntraLink1a"] = intraXl1[0];
                row["Pep_IntraLink1a"] = intraXl1[1];
                row["AA_IntraLink1a"] = intraXl1[2];

                row["Pro_IntraLink1b"] = intraXl1[3];
                row["Pep_IntraLink1b"] = intraXl1[4];
                row["AA_IntraLink1b"] = intraXl1[5];
            }
            else
            {
                row["Pro_IntraLink1a"] = "";
                row["Pep_IntraLink1a"] = "";
                row["AA_IntraLink1a"] = "";
                row["Pro_IntraLink1b"] = "";
                row["Pep_IntraLink1b"] = "";
                row["AA_IntraLink1b"] = "";
            }

            if (intraXl2.Length > 1)
            {
                row["Pro_IntraLink2a"] = intraXl2[0];
                row["Pep_IntraLink2a"] = intraXl2[1];
                row["AA_IntraLink2a"] = intraXl2[2];

                row["Pro_IntraLink2b"] = intraXl2[3];
                row["Pep_IntraLink2b"] = intraXl2[4];
                row["AA_IntraLink2b"] = intraXl2[5];
            }
            else
            {
                row["Pro_IntraLink2a"] = "";
                row["Pep_IntraLink2a"] = "";
                row["AA_IntraLink2a"] = "";
                row["Pro_IntraLink2b"] = "";
                row["Pep_IntraLink2b"] = "";
                row["AA_IntraLink2b"] = "";
            }

            // GetUnSatPatternResult always returns three elements, so only PrepareRow's
            // one-element default reaches the blank branch.
            if (unsatXl1.Length > 1)
            {
                row["Pro_Unsaturated1"] = unsatXl1[0];
                row["Pep_Unsaturated1"] = unsatXl1[1];
                row["AA_Unsaturated1"] = unsatXl1[2];
            }
            else
            {
                row["Pro_Unsaturated1"] = "";
                row["Pep_Unsaturated1"] = "";
                row["AA_Unsaturated1"] = "";
            }

            if (unsatXl2.Length > 1)
            {
                row["Pro_Unsaturated2"] = unsatXl2[0];
                row["Pep_Unsaturated2"] = unsatXl2[1];
                row["AA_Unsaturated2"] = unsatXl2[2];
            }
            else
            {
                row["Pro_Unsaturated2"] = "";
                row["Pep_Unsaturated2"] = "";
                row["AA_Unsaturated2"] = "";
            }
        }

        /// <summary>
        /// Parses one link field into seven strings: protein positions, peptide positions and
        /// residues for side 1, the same three for side 2, and a combined string. Entries have the
        /// form "p1:p2", separated by ';', and each per-side string collects its values with a
        /// trailing ';'. A field with no ';' but with "-" yields "-" everywhere, and any other
        /// field yields empty strings.
        /// </summary>
        private static string[] GetXlPatternResult(string linkedPatternResultStr, int firstindexseq1, int firstindexseq2, string seq1, string seq2, bool doesLinkTogether)
        {
            string linkedPatternResult = linkedPatternResultStr;

            string proInd1 = "";
            string pepInd1 = "";
            string aa1 = "";
            string proInd2 = "";
            string pepInd2 = "";
            string aa2 = "";

            string allPro2PepProPepaa = "";

            // Only fields containing ';' are treated as link lists, and entries without ':' are
            // skipped.
            if (linkedPatternResult.Contains(";"))
            {
                string[] linkoccurences = linkedPatternResult.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var link in linkoccurences)
                {
                    if (link.Contains(":"))
                    {
                        // The protein position is the peptide's start offset plus the peptide
                        // position: offset 10 and position 3 give 13. If the peptide was not found
                        // and the offset is -1, the same link gives 2.
                        int pepind1 = int.Parse(link.Split(':')[0]);
                        int proind1 = firstindexseq1 + pepind1;

                        // Together with the next check, a peptide position of 0 is written as 1
                        // and its protein position is raised by one, whatever the offset; the bump
                        // happens only once. For example, offset 5 and position 0 give protein 6
                        // and peptide 1.
                        if (firstindexseq1 == 0 && pepind1 == 0)
                        {
                            proind1 += 1;
                            pepind1 += 1;
                        }

                        if(pepind1 == 0)
                        {
                            proind1 += 1;
                            pepind1 += 1;
                        }
                        proInd1 += proind1 + ";";
                        pepInd1 += pepind1 + ";";

                        if (pepind1 == 0)
                        {
                            pepind1 += 1;
                        }

                        // The written position is 1-based and never 0 at this point, so one is
                        // subtracted to read the residue: position 3 of "KPEPTIDE" reads index 2,
                        // which is 'E'.
                        if (pepind1 != 0)
                        {
                            pepind1 = pepind1 - 1;
                        }

                        char c1 = seq1.ToCharArray()[pepind1];
                        aa1 += c1 + ";";

                        // The combined string is assigned here, not appended, so with several
                        // entries element 6 describes only the last entry, while the other six
                        // fields accumulate every entry.
                        allPro2PepProPepaa = c1.ToString() + proind1 + "-";

                        // A side-2 offset of -1, whether from a missing beta peptide or a sequence
                        // not found in its protein, turns side 2 into "-".
                        if (firstindexseq2 != -1)
                        {
                            // Side 2 follows the same offset, zero-bump and 1-based rules against
                            // seq2. For example, "3:5" with seq2 "AGKLR" at offset 20 gives
                            // protein 25, peptide 5 and residue 'R'. With side 1 as in the example
                            // above, the combined string is "E13-R25;".
                            int pepind2 = int.Parse(link.Split(':')[1]);
                            int proind2 = firstindexseq2 + pepind2;

                            if (firstindexseq2 == 0 && pepind2 == 0)
                            {
                                proind2 += 1;
                                pepind2 += 1;
                            }

                            if (pepind2 == 0)
                            {
                                proind2 += 1;
                                pepind2 += 1;
                            }
                            proInd2 += proind2 + ";";
                            pepInd2 += pepind2 + ";";

                            if (pepind2 != 0)
                            {
                                pepind2 = pepind2 - 1;
                            }

                            char c2 = seq2.ToCharArray()[pepind2];
                            aa2 += c2 + ";";

                            allPro2PepProPepaa += c2.ToString() + proind2 + ";";
                        }
                        else
                        {
                            // The side-2 fields are set to "-" rather than appended, so they hold
                            // a single "-" however many entries there are.
                            pepInd2 = "-";
                            proInd2 = "-";
                            aa2 = "-";
                            allPro2PepProPepaa += "-;";
                        }
                    }
                }
            }
            else if (linkedPatternResult.Contains("-"))
            {
                proInd1 = "-";
                pepInd1 = "-";
                aa1 = "-";
                proInd2 = "-";
                pepInd2 = "-";
                aa2 = "-";
                allPro2PepProPepaa = "-";
            }

            // Always returns seven elements, the length WriteXlPattern checks before filling both
            // inter-link sides.
            return new string[7] { proInd1, pepInd1, aa1, proInd2, pepInd2, aa2, allPro2PepProPepaa };
        }

        /// <summary>
        /// Parses an unsaturated field of single positions separated by ';' into protein positions,
        /// peptide positions and residues, using the same offset, zero-bump and 1-based rules as
        /// GetXlPatternResult. For example, "3;" on "KPEPTIDE" at offset 10 gives "13;", "3;" and
        /// "E;". A field without ';' gives "-" for all three when it contains "-", and empty
        /// strings otherwise.
        /// </summary>
        private static string[] GetUnSatPatternResult(string linkedPatternResultStr, int firstindexseq, string seq)
        {
            string[] indexAAData = new string[3] { "", "", "" };

            string pepInd = "";
            string proInd = "";

            string allPro2PepAA = "";

            if (linkedPatternResultStr.Contains(";"))
            {
                // Empty pieces are dropped, so a trailing ';' adds no entry here.
                string[] unsatlinkoccurences = linkedPatternResultStr.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string s in unsatlinkoccurences)
                {
                    int index = int.Parse(s);
                    int proind1 = firstindexseq + index;

                    if (firstindexseq == 0 && index == 0)
                    {
                        proind1 += 1;
                        index += 1;
                    }

                    if (index == 0)
                    {
                        index += 1;
                        proind1 += 1;
                    }

                    pepInd += index + ";";
                    proInd += proind1 + ";";

                    // A position of 0 has already become 1 above, so subtracting one always gives
                    // a zero-based index into seq.
                    if (index != 0)
                    {
                        index = index - 1;
                    }

                    allPro2PepAA += seq.ToCharArray()[index] + ";";
                }
            }
            else if (linkedPatternResultStr.Contains("-"))
            {
                pepInd = "-";
                proInd = "-";
                allPro2PepAA = "-";
            }

            indexAAData[0] = proInd;
            indexAAData[1] = pepInd;
            indexAAData[2] = allPro2PepAA;

            return indexAAData;
        }

        /// <summary>
        /// Classifies the best peptide. Link data together with either a di-peptide or an
        /// inter-link field other than "-" gives an inter- or intra-protein cross-link. Otherwise
        /// the result is a mono-link (combined with loop-link when both flags are set), a
        /// loop-link, or, when none apply, a single-protein product. The enum name is returned as
        /// text.
        /// </summary>
        private static string GetCrosslinkProductType(AndromedaPeptide peptide, string protId1, string protId2)
        {
            bool isInterLink = peptide.IsDipeptide;

            bool isLoopLinked = peptide.IsLooplinkedPeptide;

            bool isMonoLink = peptide.IsMonolinkedPeptide;

            var productType = DorleRaLibS.Domains.Peptides.Table.CrosslinkProductType.SingleProtein;

            if (peptide.LinkPatternData != null && (isInterLink || !peptide.LinkPatternData.InterLinks.Equals("-")))
            {
                productType = DorleRaLibS.Domains.Peptides.Table.CrosslinkProductType.InterProXL;
                // Proteins are compared by name with ordinal equality; with no beta peptide
                // protId2 is "", so the pair stays inter-protein unless protId1 is also empty.
                if (protId1.Equals(protId2))
                    productType = DorleRaLibS.Domains.Peptides.Table.CrosslinkProductType.IntraProXL;
            }
            else if (isMonoLink)
            {
                productType = isLoopLinked ? DorleRaLibS.Domains.Peptides.Table.CrosslinkProductType.Monolinked_Looplinked : DorleRaLibS.Domains.Peptides.Table.CrosslinkProductType.Monolinked;
            }
            else if (isLoopLinked)
            {
                productType = DorleRaLibS.Domains.Peptides.Table.CrosslinkProductType.Looplinked;
            }

            return productType.ToString();
        }

        /// <summary>
        /// Get the difference between the score of the best peptide and second best peptide
        /// </summary>
        /// <param name="px"></param>
        /// <param name="dipepInd"></param>
        /// <returns></returns>
        private static double GetDeltaScore(AndromedaPeptide[] px, int dipepInd)
        {
            // With a positive dipepInd the result is that candidate's score minus the first
            // candidate's, for example 95 - 120 = -25. With a single candidate it is that
            // candidate's full score. Otherwise it is the first minus the second, for example 120
            // - 100 = 20. A dipepInd of 0 or below falls through to the last two cases, and an
            // empty array fails at px[0].
            if (dipepInd > 0)
                return px[dipepInd].Score - px[0].Score;
            else if (px.Length == 1) // Single peptide
                return px[0].Score;
            else
                return px[0].Score - px[1].Score;
        }

        /// <summary>
        /// Get the decoy string for the Xlink type.
        /// For cross-linked  MS/MS, forward means both
        /// peptides are from forward database.  Mixed-forward
        /// /reverse means one is from forward and the other is
        /// from the reverse database.
        /// </summary>
        /// <param name="d1"></param>
        /// <param name="d2"></param>
        /// <returns></returns>
        private static string GetDecoyString(bool d1, bool d2)
        {
            // The non-short-circuit & gives the same result as && on two bools. Both decoy gives
            // "reverse", neither gives "forward", and exactly one gives "mixed".
            if (d1 & d2)
                return "reverse";
            else if (!d1 && !d2)
                return "forward";
            else
                return "mixed";
        }

    }
}
