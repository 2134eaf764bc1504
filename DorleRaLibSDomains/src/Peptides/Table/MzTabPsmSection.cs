/*
 * Produces the PSM section of an mzTab export in two variants. FillDda turns every MS/MS hit of
 * the combined results into rows. FillDia turns the accepted library matches of one raw file into
 * rows and writes those matches to an MSP spectral library that the rows refer to. Each fill
 * clears the table and writes values by column name, so the matching CreateColumnsDda or
 * CreateColumnsDia call must come first. Both paths write one row per protein of a PSM, number
 * PSMs with a running counter from 1, and format variable modifications through GetVarMods; rows
 * appear only for raw files present in the metadata section's ms_run mapping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BaseLibS.Cl;
using BaseLibS.Mol;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Num;
using BaseLibS.Table;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.Dia.Data;
using DorleRaLibS.Domains.Peptides.Dia.DataSimple;
using DorleRaLibS.Domains.Peptides.Dia.DataTims;
using DorleRaLibS.Domains.Peptides.Dia.Library;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Peptide;
using MsLib.Data.Protein;
using MsLib.Data.Psm;
using System.IO;
namespace DorleRaLibS.Domains.Peptides.Table {
    /// <summary>
    /// A table view of the msms file. Used for the msms.txt and the mztab psm section.
    /// </summary>
    public class MzTabPsmSection : VirtualDataTable {
        

        /// <summary>
        /// Source of the virtual MS/MS rows only; the static fill methods take their data as
        /// arguments.
        /// </summary>
        private readonly CombinedData combinedData;

        /// <summary>
        /// "PSH" heads the first column, and each data row puts "PSM" into that column.
        /// </summary>
        public const string pshCol = "PSH";
        private const string pshColEntry = "PSM";
        private const string sequenceCol = "sequence";
        private const string psmidCol = "PSM_ID";
        private const string accessionCol = "accession";
        private const string uniqueCol = "unique";
        private const string databaseCol = "database";
        private const string databaseversionCol = "database_version";
        private const string searchengineCol = "search_engine";
        private const string searchenginescore1Col = "search_engine_score[1]";
        private const string searchenginescore2Col = "search_engine_score[2]";
        /// <summary>
        /// The bracket is left open. FillDda appends the version and "]", giving "[MS, MS:1002338,
        /// Andromeda:score, &lt;version&gt;]".
        /// </summary>
        private const string searchEnginewithCv = "[MS, MS:1002338, Andromeda:score, ";
        private const string modificationsCol = "modifications";        
        private const string retentiontimeCol = "retention_time";
        private const string chargeCol = "charge";
        private const string expmasstochargeCol = "exp_mass_to_charge";
        private const string calcmasstochargeCol = "calc_mass_to_charge";
        private const string spectrarefCol = "spectra_ref";
        private const string preCol = "pre";
        private const string postCol = "post";
        private const string startCol = "start";
        private const string endCol = "end";
        /// <summary>
        /// The scan-number and decoy columns are created only in the DDA layout.
        /// </summary>
        private const string optglobalcv1Col = "opt_global_cv_MS:1000776_scan_number_only_nativeID_format";
        private const string optglobalcv2Col = "opt_global_cv_MS:1002217_decoy_peptide";
        /// <summary>
        /// Created only in the DIA layout, these columns hold the MSP file name and the "reference
        /// num" text that links a row to its entry in that file.
        /// </summary>
        private const string newCvNameSpecLibraryCol = "opt_global_cv_MS:1002751_NIST_MSP_format";
        private const string newCvNameSpecRefCol = "opt_global_cv_MS:1003102_NIST_msp_comment";

        /// <summary>
        /// The DIA names are equal to the DDA ones, so both variants address the same columns.
        /// </summary>
        private const string searchEngineDiaCol = "search_engine";
        private const string searchenginescore1DiaCol = "search_engine_score[1]";
        private const string searchenginescore2DiaCol = "search_engine_score[2]";
        private const string searchEngineDiaWithCv = "[MS, MS:1003100, DorleRa-DIA:score, ";

        /// <summary>
        /// The virtual table reports one row per MS/MS hit.
        /// </summary>
        public MzTabPsmSection(CombinedData combinedData): base("MS/MS","",combinedData.MsmsHitCount) {
            this.combinedData = combinedData;

        }

        /// <summary>
        /// The long row index is narrowed to int before the lookup.
        /// </summary>
        public override object[] GetRowData(long row) {
            return combinedData.GetMsmsTableRow((int) row);
        }

        /// <summary>
        /// The column order here is the output order of the DDA section. PSM_ID, unique,
        /// retention_time and charge are string-typed here, unlike in the DIA layout.
        /// </summary>
        public static void CreateColumnsDda(ITable table)
        {
            table.AddColumn(pshCol,60,ColumnType.String);
            table.AddColumn(sequenceCol,60,ColumnType.String);
            table.AddColumn(psmidCol,60,ColumnType.String);
            table.AddColumn(accessionCol,60,ColumnType.String);
            table.AddColumn(uniqueCol,60,ColumnType.String);
            table.AddColumn(databaseCol,60,ColumnType.String);
            table.AddColumn(databaseversionCol,60,ColumnType.String);
            table.AddColumn(searchengineCol,60,ColumnType.String);
            table.AddColumn(searchenginescore1Col,60,ColumnType.Double);
            table.AddColumn(searchenginescore2Col,60,ColumnType.Double);
            table.AddColumn(modificationsCol,60,ColumnType.String);
            table.AddColumn(retentiontimeCol,60,ColumnType.String);
            table.AddColumn(chargeCol,60,ColumnType.String);
            table.AddColumn(expmasstochargeCol,60,ColumnType.Double);
            table.AddColumn(calcmasstochargeCol,60,ColumnType.Double);
            table.AddColumn(spectrarefCol,60,ColumnType.String);
            table.AddColumn(preCol,60,ColumnType.String);
            table.AddColumn(postCol,60,ColumnType.String);
            table.AddColumn(startCol,60,ColumnType.String);
            table.AddColumn(endCol,60,ColumnType.String);
            table.AddColumn(optglobalcv1Col,60,ColumnType.String);
            table.AddColumn(optglobalcv2Col,60,ColumnType.String);
        }

        /// <summary>
        /// Same order as the DDA layout, except that PSM_ID, unique, retention_time and charge are
        /// numeric and the two MSP columns replace the scan-number and decoy columns.
        /// </summary>
        public static void CreateColumnsDia(ITable table)
        {
            table.AddColumn(pshCol, 30, ColumnType.String);
            table.AddColumn(sequenceCol, 60, ColumnType.String);
            table.AddColumn(psmidCol, 30, ColumnType.Double);
            table.AddColumn(accessionCol, 60, ColumnType.String);
            table.AddColumn(uniqueCol, 60, ColumnType.Double);
            table.AddColumn(databaseCol, 60, ColumnType.String);
            table.AddColumn(databaseversionCol, 60, ColumnType.String);
            table.AddColumn(searchengineCol, 60, ColumnType.String);
            table.AddColumn(searchenginescore1Col, 60, ColumnType.Double);
            table.AddColumn(searchenginescore2Col, 60, ColumnType.Double);
            table.AddColumn(modificationsCol, 60, ColumnType.String);
            table.AddColumn(retentiontimeCol, 60, ColumnType.Double);
            table.AddColumn(chargeCol, 60, ColumnType.Double);
            table.AddColumn(expmasstochargeCol, 60, ColumnType.Double);
            table.AddColumn(calcmasstochargeCol, 60, ColumnType.Double);
            table.AddColumn(spectrarefCol, 60, ColumnType.String);
            table.AddColumn(preCol, 40, ColumnType.String);
            table.AddColumn(postCol, 40, ColumnType.String);
            table.AddColumn(startCol, 40, ColumnType.String);
            table.AddColumn(endCol, 40, ColumnType.String);
            table.AddColumn(newCvNameSpecLibraryCol, 120, ColumnType.String);
            table.AddColumn(newCvNameSpecRefCol, 120, ColumnType.String);

        }

        /// <summary>
        /// Writes the PSM rows for the raw file at fileIndex. The counter i becomes PSM_ID and
        /// grows by one per accepted match, not per row, so a match mapped to three proteins yields
        /// three rows with the same PSM_ID.
        /// </summary>
        public static void FillDia(IDataTable table,  DorleRaParams mqpar,  int fileIndex)
        {
            int i = 1;
            string fastaFile="";
            foreach (FastaFileInfo fastaFilePath in mqpar.fastaFiles) {
                string originalFastaPath = fastaFilePath.fastaFilePath;
                fastaFile += originalFastaPath + ";";
            }
            table.Clear();
            string[] rawFileNames = mqpar.GetAllFileNames();
            ProteinSet proteinSet = mqpar.GetProteinSet();
            GroupParams gp = mqpar.GetGroupParamsForFile(fileIndex);
            string rawFilePath = mqpar.RawFilePath(fileIndex);
            string rawFileName = rawFileNames[fileIndex];
            // A file without an ms_run entry gets no rows and no MSP file. The found msRunAssay
            // text becomes the prefix of spectra_ref.
            bool hasMsrun= MzTabMetadataSection.GetMsRun_fileNum(mqpar).TryGetValue( rawFileName, out string msRunAssay);
            if (hasMsrun)
            {
                // The MSP file is named after the raw file and placed in MspFolder. Any existing
                // file of that name is deleted first, so each call starts a fresh library.
                string mspname = rawFileName + "_msp.msp";
                string mspfolder = mqpar.MspFolder;
                var mspPath = mspfolder + Path.DirectorySeparatorChar + mspname;
                if (File.Exists(mspPath)) File.Delete(mspPath);
                var sw = new StreamWriter(mspPath);
                // TIMS runs use the TIMS run and library types, and all others use the plain ones.
                // The run gives the slice count, and each slice's processed matches are read from
                // the base path derived from the raw file.
                GenericRun run = !gp.lcmsRunType.IsTims? new Run(rawFilePath): new TimsRun(rawFilePath);
                var sliceCount = DiaRangeCombination.GetCount(run);
                var posLayerBasePath = DorleRaTasks.GetPosLayerBasePath(rawFilePath);
                LibraryDia library = !gp.lcmsRunType.IsTims? new LibraryDiaSimple():  new LibraryDiaTims();
                var searchEngineCv = searchEngineDiaWithCv + mqpar.DorleRaVersion + "]";
                for (int scanIndex = 0; scanIndex < sliceCount; scanIndex++)
                {
                    var sliceData = library.ReadDiaDataProcessed(posLayerBasePath, scanIndex);
                    // Slices with no processed data are skipped.
                    if (sliceData == null) continue;

                    var matches = sliceData.Matches;
                    foreach (DiaLibraryMatch match in matches)
                    {
                        // A match is dropped if it is null, a decoy, or has a q-value above
                        // peptideFdr. With peptideFdr 0.01, a q-value of 0.01 is kept and 0.011 is
                        // dropped.
                        if (match == null) continue;
                        if (match.IsDecoy) continue;
                        if (match.Qvalue > mqpar.peptideFdr) continue;
                        // The same reference text goes into the MSP entry and into the row's
                        // spec-ref column, which links the two.
                        string specRef = "reference num " + i;
                        MspEntry entry = new MspEntry(match.Sequence, match.Charge,
                            match.CalibratedPrecMass.RoundSignificantDigits(),
                            specRef,
                            match.CalcFragMasses,
                            match.GetFragIntensitiesForQuant(gp.diaFeatureQuantMethod), match.FragAnnot);
                        // The MSP entry is written once per match, before its protein rows.
                        WriteMspEntry(sw, entry);

                        string[] proteins = match.Proteins;
                        // unique is 1 unless the match lists more than one protein. A match with
                        // no proteins writes no rows, yet its MSP entry is still written and it
                        // still uses up a PSM_ID.
                        var singleProtein = proteins.Length > 1 ? 0 : 1;
                        for (int proteinIndex = 0; proteinIndex < proteins.Length; proteinIndex++)
                        {
                            var row = table.NewRow();
                            row[newCvNameSpecLibraryCol] = mspname;
                            row[newCvNameSpecRefCol] = specRef;
                            row[searchEngineDiaCol] = searchEngineCv;
                            row[searchenginescore1Col] = match.Score;
                            row[searchenginescore2Col] = match.Pep;
                            row[pshCol] = pshColEntry;
                            string pepSeq = match.Sequence;
                            row[sequenceCol] = pepSeq;
                            row[psmidCol] = i;
                            row[uniqueCol] = singleProtein;
                            row[databaseCol] = fastaFile;
                            row[databaseversionCol] = "null";
                            var charge = match.Charge;
                            // Experimental m/z is the calibrated precursor mass over the charge
                            // plus one proton mass. A mass of 1000.0 at charge 2 gives 500.0 +
                            // massProton.
                            var mz = match.CalibratedPrecMass / charge + Molecule.massProton;
                            var modState = match.Modifications.GetTrueModifications();
                            row[modificationsCol] = GetVarMods(modState, gp,", ");
                            string[] fixMods = gp.fixedModifications;
                            // The theoretical mass adds fixed modifications through the sequence
                            // calculation and variable ones from the modification state. It yields
                            // calc_mass_to_charge by the same formula as the experimental value.
                            double monopeptidemass = AminoAcids.CalcMonoisotopicMass(pepSeq, fixMods) + modState.CalcMass();
                            var mz1 = monopeptidemass / charge + Molecule.massProton;
                            // spectra_ref joins the ms_run assay text and the match's scan index,
                            // as "<assay>:scan=<index>".
                            row[spectrarefCol] = msRunAssay + ":scan=" + match.ScanInd;
                            row[expmasstochargeCol] = mz.RoundSignificantDigits();
                            row[calcmasstochargeCol] = mz1.RoundSignificantDigits();
                            row[retentiontimeCol] = match.Rt;
                            row[chargeCol] = charge;
                            string proteinId = proteins[proteinIndex];
                            row[accessionCol] = proteinId;
                            var has_protein = false;
                            // Flanking residues and positions come from the first occurrence of
                            // the peptide in the protein sequence. pre is "-" when the peptide
                            // starts the protein or is not found, and post is "-" when it is not
                            // found or ends the protein. start and end are 1-based and inclusive:
                            // index 9 with length 7 gives start 10 and end 16. When the peptide is
                            // not found, start and end remain unset.
                            if (proteinId != null)
                            {
                                Protein protein = proteinSet.Get(proteinId);
                                if (protein != null)
                                {
                                    has_protein = true;
                                    string protseq = protein.AaSequence;
                                    int index = protein.AaSequence.IndexOf(pepSeq, StringComparison.InvariantCulture);
                                    row[preCol] = index <= 0 ? "-" : (protseq[index - 1]).ToString() ?? "";
                                    row[postCol] = index < 0 ? "-" :
                                        index + pepSeq.Length >= protseq.Length ? "-" :
                                        protseq[index + pepSeq.Length].ToString() ?? "";
                                    if (index >= 0)
                                    {
                                        row[startCol] = index + 1;
                                        row[endCol] = index + pepSeq.Length;
                                    }
                                }
                            }
                            // A null protein id, or one absent from the protein set, sets all four
                            // flank cells to "null".
                            if (!has_protein)
                            {
                                
                                    row[preCol] = "null";
                                    row[postCol] = "null";
                                    row[startCol] = "null";
                                    row[endCol] = "null";
                                
                            }
                            table.AddRow(row);
                        }
                        // The counter advances per match, after all of its protein rows.
                        i++;
                    }
                }
                // The MSP writer is closed only after all slices, so the file is complete only
                // once the loop finishes.
                sw.Close();
            }
        }

        /// <summary>
        /// Defines a single string column named "Value".
        /// </summary>
        public static void CreateColumns(ITable table) {
            table.AddColumn("Value", 60, ColumnType.String);
        }

        /// <summary>
        /// Writes one MSP entry as lines: name, molecular weight, comment, peak count, then one
        /// line per peak. A final empty line separates it from the next entry.
        /// </summary>
        private static void WriteMspEntry(StreamWriter sw, MspEntry entry)
        {
            sw.Write(entry.WriteName());
            sw.Write(sw.NewLine);
            sw.Write(entry.WriteMW());
            sw.Write(sw.NewLine);
            sw.Write(entry.WriteComment());
            sw.Write(sw.NewLine);
            sw.Write(entry.WriteNumPeaks());
            sw.Write(sw.NewLine);
            for (int i = 0; i < entry.NumPeaks; i++)
            {
                sw.Write(entry.WritePeak(i));
                sw.Write(sw.NewLine);
            }
            sw.Write(sw.NewLine);
        }

        /// <summary>
        /// Lists variable and multi modifications as "position-CHEMMOD:delta" items joined by
        /// separator, with deltas in invariant culture. For each configured modification, an
        /// N-terminal match goes to position 0, otherwise a C-terminal match to
        /// Modifications.Length + 1, otherwise each residue carrying it to its 1-based position.
        /// Items follow the configured order, not position: with configured [a, b], b at residue 2
        /// and a at residue 5 give "5-CHEMMOD:da, 2-CHEMMOD:db". A modification found at the
        /// N-terminus is not looked for elsewhere.
        /// </summary>
        private static string GetVarMods(PeptideModificationState trueModifications, GroupParams gp, string separator)
        {
            var sb = new StringBuilder();

            ushort[] varModIndices = Tables.FromStringsToInds(
                gp.variableModifications.Concat(gp.MultiModifications).ToArray());
            bool hasVarMods = false;
            foreach (ushort vmi in varModIndices) {
                if (trueModifications.NTermModification == vmi)
                {
                    sb.Append("0").Append("-").Append("CHEMMOD:").Append(Tables.ModificationList[vmi].DeltaMass.ToString(CultureInfo.InvariantCulture)).Append(separator);
                    hasVarMods = true;
                }
                else if (trueModifications.CTermModification == vmi)
                {
                    sb.Append(trueModifications.Modifications.Length + 1).Append("-").Append("CHEMMOD:").Append(Tables.ModificationList[vmi].DeltaMass.ToString(CultureInfo.InvariantCulture))
                        .Append(separator);
                    hasVarMods = true;
                }
                else
                {
                    for (int j = 0; j < trueModifications.Modifications.Length; j++)
                    {
                        var modificationIndex = trueModifications.Modifications[j];
                        if (modificationIndex == vmi)
                        {
                            int position = j + 1;
                            sb.Append(position).Append("-").Append("CHEMMOD:").Append(Tables.ModificationList[vmi].DeltaMass.ToString(CultureInfo.InvariantCulture)).Append(separator);
                            hasVarMods = true;
                        }
                    }
                }
            }
            // Returns "null" when nothing matched. Otherwise the last two characters are cut,
            // which removes exactly the trailing separator for the two-character ", " both callers
            // pass.
            string modString = "null";
            if (hasVarMods) {
                modString = sb.ToString().Remove(sb.Length - 2);
            }

            return modString;
        }

        /// <summary>
        /// Writes one row per protein of every protein group of each hit's identified peptide. The
        /// counter i grows once per hit, even when no row is written, so all rows of a hit share
        /// its PSM_ID and ids can skip numbers.
        /// </summary>
        public static void FillDda(IDataTable table, CombinedData combinedData, DorleRaParams mqpar, string combinedFolder)
        {
            table.Clear();
            ProteinSet proteinSet = mqpar.GetProteinSet();
            int i = 1;
            string fastaFile = "";
            foreach (FastaFileInfo fastaFilePath in mqpar.fastaFiles) {
                string originalFastaPath = fastaFilePath.fastaFilePath;
                fastaFile += originalFastaPath + ";";
            }
            var searchEngineCv = searchEnginewithCv + mqpar.DorleRaVersion + "]";
            for (int j = 0; j < combinedData.MsmsHitCount; j++) {
                MsmsHit msmsHit = combinedData.GetMsmsHitAt(j, out AbstractEvidence evd, out ModificationSpecificPeptide msp, out IdentifiedPeptide identifiedPeptide);
                string type = evd.Type;
                // Evidence types containing "-SECPEP" mark secondary peptides. For these,
                // exp_mass_to_charge is later replaced by the calculated value.
                var isSecondaryPeptide = (type).Contains("-SECPEP");
                // Modification and label settings come from the parameter group of the hit's raw
                // file, so each hit is formatted with its own group's settings.
                GroupParams gp = mqpar.GetGroupParamsForFile(msmsHit.RawFileIndex);
                ushort[] lmIndices = Tables.FromStringsToInds(gp.variableModifications.Concat(gp.MultiModifications).ToArray());
                // Label masses are rebuilt for every hit, as one dictionary per label set.
                Dictionary<char, double>[] labelMasses = PrecalcLabelMasses(gp.GetLabels());
                int[] proteingroupId = identifiedPeptide.ProteinGroupIds;
                for (int groupIndex = 0; groupIndex < proteingroupId.Length; groupIndex++)
                {
                    int proteinGroupId = proteingroupId[groupIndex];
                    ProteinGroup proteinGroup = combinedData.GetProteinGroupAt(proteinGroupId);
                    string[] proteinIds = proteinGroup.ProteinIds;
                    for (int proteinIndex = 0; proteinIndex < proteinIds.Length; proteinIndex++) {

                        var row = table.NewRow();
                        // The ms_run lookup uses the evidence's raw file name without extension. A
                        // hit whose file is absent from the mapping writes nothing.
                        string rawFileName = mqpar.GetFileNameWithoutExtension(evd.RawFileIndex);

                        bool hasMsrun = MzTabMetadataSection.GetMsRun_fileNum(mqpar).TryGetValue(rawFileName, out string msRunAssay);
                        if (hasMsrun)
                        {
                            row[pshCol] = pshColEntry;
                            row[accessionCol] = proteinIds[proteinIndex];
                            row[sequenceCol] = identifiedPeptide.Sequence;

                            //IDs need to match with other columns in other tables such as spectra_ref in the PSM table
                            //the necessary unique identifier is not given by msms.txt so we just use a running integer
                            row[psmidCol] = i;

                            //0 for peptides that are present in more than one protein
                            row[uniqueCol] = proteinIds.Length > 1 ? 0 : 1;

                            //currently we have one database file containing combined DB+cRAP. This will need to be slightly more complex if we use standard MQ cRAP and user DB
                            row[databaseCol] = fastaFile;
                            row[databaseversionCol] = "null";

                            row["search_engine"] = searchEngineCv;
                            row["search_engine_score[1]"] = msmsHit.Score;
                            row["search_engine_score[2]"] = msmsHit.Pep;

                            //convert modifications to CV terms where possible and output as comma separated list
                            row[modificationsCol] = GetVarMods(msmsHit.TrueModifications, gp, ", ");
                            string[] fixMods = gp.fixedModifications;
                            // The theoretical mass is the sequence mass with fixed modifications
                            // plus the modification-specific peptide's delta mass. When the first
                            // multiplet index is 0 or more, it selects the label set whose mass
                            // difference for the sequence is added.
                            double monopeptidemass = AminoAcids.CalcMonoisotopicMass(identifiedPeptide.Sequence, fixMods) + msp.DeltaMass;
                            int multIndex = msmsHit.MultipletIndexArray[0];
                            if (multIndex >= 0)
                            {
                                monopeptidemass += MsmsTable.CalcLabelDiff(labelMasses[multIndex], identifiedPeptide.Sequence);
                            }
                            double mz1;
                            // On TIMS data the evidence charge replaces the hit charge, both in
                            // the m/z values and in the charge column.
                            if (mqpar.HasTims) mz1 = monopeptidemass / evd.Charge + Molecule.massProton;
                            else mz1 = monopeptidemass / msmsHit.Charge + Molecule.massProton;
                            row[calcmasstochargeCol] = mz1.RoundSignificantDigits();
                            //the precursor mass over charge. 
                            //If only the predicted Mz is given do not report 
                            double mz = msmsHit.Mz;
                            // On TIMS data the experimental m/z is recomputed from the theoretical
                            // mass, so it equals calc_mass_to_charge. Otherwise it is the hit's
                            // own m/z.
                            if (mqpar.HasTims)
                            {
                                var ch = evd.Charge;
                                mz = monopeptidemass/ch + Molecule.massProton;
                            }

                            mz = mz.RoundSignificantDigits();
                            row[spectrarefCol] = msRunAssay + ":scan=" + msmsHit.ScanNumber;

                            //MS:1000776
                            row[optglobalcv1Col] = msmsHit.ScanNumber;
                            // Retention time likewise comes from the evidence on TIMS data and
                            // from the hit otherwise.
                            row[retentiontimeCol] = mqpar.HasTims ? evd.RetentionTime : msmsHit.RetentionTime;
                            //Precursor charge
                            row[chargeCol] = mqpar.HasTims ? evd.Charge: msmsHit.Charge;

                            //peptide sequence minus any mod characters and the two flanking amino acids
                            string bareSequence = identifiedPeptide.Sequence;

                            // The razor protein group decides the decoy flag and the flank
                            // sequence. A negative id falls back to the peptide's first protein
                            // group.
                            int razorProteinGroupId=PeptideTable.GetRazorProteinGroupId(identifiedPeptide, combinedData);
                            if (razorProteinGroupId < 0) razorProteinGroupId = proteingroupId[0];

                            //proteinGroupId of single canonical protein per peptide
                            ProteinGroup pg = combinedData.GetProteinGroupAt(razorProteinGroupId);

                            // The decoy cell is 1 when the razor group is reversed and 0
                            // otherwise.
                            row[optglobalcv2Col] = pg.IsReverse? 1: 0;

                            // Flanks come from the razor group's first forward protein sequence,
                            // not from this row's accession, so they are the same on every row of
                            // the hit. The rules match FillDia: "-" at a terminus or when not
                            // found, 1-based inclusive start and end, and no positions when not
                            // found. Without a sequence all four cells are "null".
                            string protseq = pg.GetFirstForwardProteinSequence(proteinSet);
                            if (protseq != null) {
                                int index = protseq.IndexOf(bareSequence, StringComparison.InvariantCulture);
                                row[preCol] = index <= 0 ? "-" : (protseq[index - 1]).ToString() ?? "";
                                row[postCol] = index < 0 ? "-" :
                                    index + bareSequence.Length >= protseq.Length ? "-" :
                                    protseq[index + bareSequence.Length].ToString() ?? "";
                                if (index >= 0)
                                {
                                    row[startCol] = index + 1;
                                    row[endCol] = index + bareSequence.Length;
                                }
                            }
                            else
                            {
                                row[preCol] = "null";
                                row[postCol] = "null";
                                row[startCol] = "null";
                                row[endCol] = "null";
                            }

                            row[expmasstochargeCol] = mz;
                            // Secondary peptides report the calculated m/z as the experimental
                            // one.
                            if (isSecondaryPeptide)
                            {
                                row[expmasstochargeCol] = mz1.RoundSignificantDigits();
                            }
                            table.AddRow(row);
                        }
                    }
                }
                // The counter advances once per hit, after all of its rows.
                i++;
            }
        }

        /// <summary>
        /// Builds one dictionary per label set, in the order GetLabels returns, so multiplet index
        /// k reads set k.
        /// </summary>
        private static Dictionary<char, double>[] PrecalcLabelMasses(IList<string[]> lmods) {
            Dictionary<char, double>[] massDicts = new Dictionary<char, double>[lmods.Count];
            for (int i = 0; i < massDicts.Length; i++) {
                massDicts[i] = PrecalcLabelMasses(lmods[i]);
            }
            return massDicts;
        }

        /// <summary>
        /// Maps each amino acid of each label modification to that modification's delta mass.
        /// Dictionary.Add throws ArgumentException when two modifications in one set name the same
        /// amino acid.
        /// </summary>
        private static Dictionary<char, double> PrecalcLabelMasses(IEnumerable<string> lmods) {
            Dictionary<char, double> massDict = new Dictionary<char, double>();
            foreach (string mod in lmods) {
                Modification2 mod2 = new Modification2(mod);
                for (int i = 0; i < mod2.AaCount; i++) {
                    massDict.Add(mod2.GetAaAt(i), mod2.DeltaMass);
                }
            }
            return massDict;
        }
    }
}
