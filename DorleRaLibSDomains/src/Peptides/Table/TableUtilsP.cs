/*
 * Drives the writing of result tables in three phases. A preparation step makes sure the text and
 * binary output folders exist and clears stored row indices in the combined data. A write step
 * runs once per task index and writes either one combined table or one raw file's part of a
 * per-file table. A finish step merges the per-file parts, stores the merged row positions and
 * assembles the tabular exchange file from its section files. Every method rereads the parameter
 * file and opens the combined data again from its folder, so tasks share only files on disk, and
 * TIMS data has its own entry points, task numbering and table set.
 */
using BaseLibS.Mol;
using BaseLibS.Num;
using BaseLibS.Table;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Domains.Peptides.ProteinTasks;
using MsLib.Data.Psm;
using MsLib.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

using iTextSharp.text;
using iTextSharp.text.pdf;

namespace DorleRaLibS.Domains.Peptides.Table
{
    /// <summary>
    /// Holds no fields other than constants, so every method gets what it needs from its arguments,
    /// from the parameter file it rereads and from files in the combined, text and binary folders;
    /// nothing computed by one call is kept in memory for another.
    /// </summary>
    public static class TableUtilsP
    {
        ///////////
        // Tables 
        ///////////

        // Column widths
        public const int idColumnWidth = 45;

        // Column names

        public const string proteinGroupIds = "Protein group IDs";
        /// <summary>
        /// Column name constants are matched as exact strings, so modPeptideIds and modPeptideId
        /// name different columns, and case, spacing and the period after "Mod" all matter for a
        /// lookup.
        /// </summary>
        public const string modPeptideIds = "Mod. peptide IDs";
        public const string modPeptideId = "Mod. peptide ID";
        public const string taxonomyIds = "Taxonomy IDs";
        /// <summary>
        /// The leading space lets this be appended straight after a prefix that has no separator of
        /// its own: "X" + siteIds gives "X site IDs".
        /// </summary>
        public const string siteIds = " site IDs";

        /// <summary>
        /// Each ratio column family below is defined once per label pair, always in the order H/L,
        /// M/L, H/M, so code naming all three pair columns can take them from the same group.
        /// </summary>
        public const string ratioHl = "Ratio H/L";
        public const string ratioMl = "Ratio M/L";
        public const string ratioHm = "Ratio H/M";

        /// <summary>
        /// The raw pair name is a prefix of each of these names, so a lookup by prefix such as
        /// StartsWith(ratioHl) also matches the normalized, shift, count and other variants of that
        /// pair.
        /// </summary>
        public const string ratioHlNormalized = "Ratio H/L normalized";
        public const string ratioMlNormalized = "Ratio M/L normalized";
        public const string ratioHmNormalized = "Ratio H/M normalized";

        /// <summary>
        /// Shift columns follow the same per-pair naming as the normalized ones, differing from the
        /// raw name only by the " shift" suffix.
        /// </summary>
        public const string ratioHlShift = "Ratio H/L shift";
        public const string ratioMlShift = "Ratio M/L shift";
        public const string ratioHmShift = "Ratio H/M shift";
        /// <summary>
        /// The unit "[%]", with its leading space, is part of the column name, so a lookup must
        /// include it.
        /// </summary>
        public const string ratioHlVariability = "Ratio H/L variability [%]";
        public const string ratioMlVariability = "Ratio M/L variability [%]";
        public const string ratioHmVariability = "Ratio H/M variability [%]";

        /// <summary>
        /// Spelled with the abbreviations "unmod." and "pep.", periods included, and lookups need
        /// that exact text.
        /// </summary>
        public const string ratioHlUnmodPep = "Ratio H/L unmod. pep.";
        public const string ratioMlUnmodPep = "Ratio M/L unmod. pep.";
        public const string ratioHmUnmodPep = "Ratio H/M unmod. pep.";

        /// <summary>
        /// Count and iso-count names differ only by "iso-"; descRatioCount and descRatioIsoCount
        /// further down hold their descriptions, each shared by all three pairs.
        /// </summary>
        public const string ratioHlCount = "Ratio H/L count";
        public const string ratioMlCount = "Ratio M/L count";
        public const string ratioHmCount = "Ratio H/M count";

        public const string ratioHlIsoCount = "Ratio H/L iso-count";
        public const string ratioMlIsoCount = "Ratio M/L iso-count";
        public const string ratioHmIsoCount = "Ratio H/M iso-count";

        /// <summary>
        /// Type and localized columns again come once per label pair; no description constant in
        /// this class covers them.
        /// </summary>
        public const string ratioHlType = "Ratio H/L type";
        public const string ratioMlType = "Ratio M/L type";
        public const string ratioHmType = "Ratio H/M type";

        public const string ratioHlLocalized = "Ratio H/L localized";
        public const string ratioMlLocalized = "Ratio M/L localized";
        public const string ratioHmLocalized = "Ratio H/M localized";

        /// <summary>
        /// Occupancy columns are per label state, not per pair, and are listed light first, the
        /// reverse of the heavy-first order of the ratio pair names.
        /// </summary>
        public const string occupancyL = "Occupancy L";
        public const string occupancyM = "Occupancy M";
        public const string occupancyH = "Occupancy H";

        // Column value labels
        public const string contaminant = "Potential contaminant";
        /// <summary>
        /// These two strings are cell values that mark a row, not column headers.
        /// </summary>
        public const string reverse = "Reverse";

        // Column descriptions
        //intensities
        public const string descIntensities
            = "The separate intensities of the peaks making up the isotope cluster of the label partner.";
        /// <summary>
        /// One description per label state L, M and H; descIntensities above is the separate text
        /// for the per-peak intensities.
        /// </summary>
        public const string descIntensityL =
            "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the light label partner.";
        public const string descIntensityM =
            "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the medium label partner.";
        public const string descIntensityH =
            "Summed up eXtracted Ion Current (XIC) of the isotopic cluster belonging to the heavy label partner.";



        //ratio
        public const string descRatioHl = "The ratio between two heavy and light label partners.";
        public const string descRatioHlNormalized =
            "Normalized ratio between two medium and light label partners. The median of ratio sub-populations was shifted to 1.";

        public const string descRatioMl = "The ratio between two medium and light label partners.";
        public const string descRatioMlNormalized =
            "Normalized ratio between two heavy and light label partners. The median of ratio sub-populations was shifted to 1.";

        public const string descRatioHm = "The ratio between two heavy and medium label partners.";
        public const string descRatioHmNormalized =
            "Normalized ratio between two heavy and medium label partners. The median of ratio sub-populations was shifted to 1.";

        /// <summary>
        /// Count and iso-count descriptions come once for all label pairs rather than once per pair
        /// like the column names.
        /// </summary>
        public const string descRatioCount = "Number of redundant peptides (MS1 features) used for quantitation.";
        public const string descRatioIsoCount = "Number of redundant peptides (MS1 features) used for quantitation that are quantified with the re-quantify method.";

        /// <summary>
        /// Text only; by this definition a standard deviation of 0.05 in the natural logarithms of
        /// the ratios is shown as 5.
        /// </summary>
        public const string descRatioVariability =
            "Coefficient of variability over all redundant quantifiable peptides. It is calculated as the standard deviation of the natural logarithm of ratios times 100.";
        /// <summary>
        /// Description for a posterior error probability column; this class defines no column name
        /// constant for it.
        /// </summary>
        public const string descPep =
            "Posterior Error Probability of the identification. This value essentially operates as a p-value, where smaller is more significant.";

        /// <summary>
        /// Run before the write tasks. The writers in this class build paths inside the text and
        /// binary folders without creating them, so both folders are made here first.
        /// </summary>
        public static void PrepareTablesDda(string parameterFile)
        {
            // The parameters come from the file path alone; nothing from an earlier read is
            // reused.
            var mqpar = DorleRaParams.Read(parameterFile);
            // Directory.CreateDirectory already succeeds on an existing folder and creates missing
            // parent folders, so this check only skips a call that would do nothing.
            if (!Directory.Exists(mqpar.TxtFolder))
            {
                Directory.CreateDirectory(mqpar.TxtFolder);
            }
            if (!Directory.Exists(mqpar.SerFolder))
            {
                Directory.CreateDirectory(mqpar.SerFolder);
            }
            // Here the combined folder comes from the parameters, while the write and finish entry
            // points take it as an argument; the indices cleared here are the ones those calls
            // later set only when both name the same folder.
            var table = new CombinedData(mqpar.CombinedFolder);
            // Clears the stored row indices of every per-file table, so indices from a previous
            // run are not taken for the new output.
            table.DeleteMs3ScansTableIndices();
            table.DeleteAllPeptidesTableIndices();
            table.DeleteMsmsScansTableIndices();
            table.DeleteMsScansTableIndices();
            table.DeleteMzRangeTableIndices();
            // The pause comes after the table indices are deleted and before any job starts
            // writing.
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Same steps in the same order as PrepareTablesDda, including the same five index sets;
        /// the two methods are separate, so a change to one does not carry over to the other.
        /// </summary>
        public static void PrepareTablesDia(string parameterFile)
        {
            var mqpar = DorleRaParams.Read(parameterFile);
            if (!Directory.Exists(mqpar.TxtFolder))
            {
                Directory.CreateDirectory(mqpar.TxtFolder);
            }
            if (!Directory.Exists(mqpar.SerFolder))
            {
                Directory.CreateDirectory(mqpar.SerFolder);
            }
            var table = new CombinedData(mqpar.CombinedFolder);
            table.DeleteMs3ScansTableIndices();
            table.DeleteAllPeptidesTableIndices();
            table.DeleteMsmsScansTableIndices();
            table.DeleteMsScansTableIndices();
            table.DeleteMzRangeTableIndices();
            Thread.Sleep(1000);
        }

        /// <summary>
        /// TIMS preparation; folder creation matches the other two methods, and only the set of
        /// cleared indices differs.
        /// </summary>
        public static void PrepareTablesTims(string parameterFile)
        {
            var mqpar = DorleRaParams.Read(parameterFile);
            if (!Directory.Exists(mqpar.TxtFolder))
            {
                Directory.CreateDirectory(mqpar.TxtFolder);
            }
            if (!Directory.Exists(mqpar.SerFolder))
            {
                Directory.CreateDirectory(mqpar.SerFolder);
            }
            var table = new CombinedData(mqpar.CombinedFolder);
            // TIMS data resets the all-peptides and PASEF index sets instead of the MS/MS, MS3 and
            // m/z range ones.
            table.DeleteAllPeptidesTableIndices();
            table.DeletePasefMsmsScansTableIndices();
            table.DeleteAccumulatedPasefMsmsScansTableIndices();
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Entry point for one TIMS write task. The parameter file is read here only to find the
        /// text and binary folders; the chosen writer reads it again itself.
        /// </summary>
        public static void WriteTablesTims(string combinedFolder, string mqparFile, int taskIndex)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            WriteTablesTimsImpl(combinedFolder, mqpar.TxtFolder, mqpar.SerFolder, mqparFile, taskIndex);
        }

        /// <summary>
        /// Non-TIMS entry point; the task index it expects follows the numbering in
        /// WriteTablesImpl, not the TIMS one, so an index is meaningful only with the entry point
        /// it was planned for.
        /// </summary>
        public static void WriteTables(string combinedFolder, string mqparFile, int taskIndex)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            WriteTablesImpl(combinedFolder, mqpar.TxtFolder, mqpar.SerFolder, mqparFile, taskIndex);
        }

        /// <summary>
        /// Takes the combined folder as an argument but reads the text and binary folders and the
        /// file count from the parameters, so all three must agree with what the write tasks used.
        /// </summary>
        public static void FinishTablesTims(string combinedFolder, string mqparFile)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            var txtFolder = mqpar.TxtFolder;
            var serFolder = mqpar.SerFolder;
            var table = new CombinedData(combinedFolder);
            // The file count must match the count used to split per-file jobs, or the merge would
            // miss parts or look for ones that were never written.
            var fileCount = mqpar.FilePaths.Length;
            // Each enabled per-file table is merged from its parts into a single text and binary
            // file, and the merged row positions are stored in the combined data. This must run
            // only after every per-file job for that table has finished.
            if(mqpar.writeAllPeptidesTable) { var filePos = new LongList<long>(); DorleRaUtils.CollapseFiles(filePos, txtFolder, serFolder, fileCount, "allPeptides.txt", "allPeptides.ser"); table.SetAllPeptidesTableFilePos(filePos); }
            // Each merge gets a fresh, empty position list; CollapseFiles fills it and the setter
            // stores it for that table, so no list is shared between tables.
            if (mqpar.writePasefMsmsScansTable) { var filePos = new LongList<long>(); DorleRaUtils.CollapseFiles(filePos, txtFolder, serFolder, fileCount, "pasefMsmsScans.txt", "pasefMsmsScans.ser"); table.SetPasefMsmsScansTableFilePos(filePos); }
            // The flags tested here are the ones the per-file jobs test before writing, so as long
            // as the parameter file is unchanged between the phases, a table is merged only when
            // its parts were written.
            if (mqpar.writeAccumulatedPasefMsmsScansTable) { var filePos = new LongList<long>(); DorleRaUtils.CollapseFiles(filePos, txtFolder, serFolder, fileCount, "accumulatedPasefMsmsScans.txt", "accumulatedPasefMsmsScans.ser"); table.SetAccumulatedPasefMsmsScansTableFilePos(filePos); }
            // The exchange file is assembled before MS scans are merged here, unlike the non-TIMS
            // order; the PSM section it appends comes from its own per-file parts.
            if (mqpar.writeMzTab) { CollapseMzTabFiles(txtFolder, mqpar); }
            // MS scans is the last table merged for TIMS; its parts come from table kind 3 in
            // WriteRemainingTablesTims.
            if (mqpar.writeMsScansTable) { var filePos = new LongList<long>(); DorleRaUtils.CollapseFiles(filePos, txtFolder, serFolder, fileCount, "msScans.txt", "msScans.ser"); table.SetMsScansTableFilePos(filePos); }
        }

        /// <summary>
        /// Non-TIMS counterpart of FinishTablesTims, also run after every write task. It merges
        /// MS/MS scans, MS3 scans, MS scans, all peptides and the m/z range table, each only when
        /// its flag is set, and then assembles the exchange file.
        /// </summary>
        public static void FinishTables(string combinedFolder, string mqparFile)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            var txtFolder = mqpar.TxtFolder;
            var serFolder = mqpar.SerFolder;
            var table = new CombinedData(combinedFolder);
            var fileCount = mqpar.FilePaths.Length;
            // The text name comes from Suffix.msmsScansTxt, the same constant WriteRemainingTables
            // uses for the parts, while the binary name is a literal; both must match what the
            // per-file job wrote.
            if (mqpar.writeMsmsScansTable) { var filePos = new LongList<long>(); DorleRaUtils.CollapseFiles(filePos, txtFolder, serFolder, fileCount, Suffix.msmsScansTxt, "msmsScans.ser"); table.SetMsmsScansTableFilePos(filePos); }
            if (mqpar.writeMs3ScansTable) { var filePos = new LongList<long>(); DorleRaUtils.CollapseFiles(filePos, txtFolder, serFolder, fileCount, "ms3Scans.txt", "ms3Scans.ser"); table.SetMs3ScansTableFilePos(filePos); }
            if (mqpar.writeMsScansTable) { var filePos = new LongList<long>(); DorleRaUtils.CollapseFiles(filePos, txtFolder, serFolder, fileCount, "msScans.txt", "msScans.ser"); table.SetMsScansTableFilePos(filePos); }
            if (mqpar.writeAllPeptidesTable) { var filePos = new LongList<long>(); DorleRaUtils.CollapseFiles(filePos, txtFolder, serFolder, fileCount, "allPeptides.txt", "allPeptides.ser"); table.SetAllPeptidesTableFilePos(filePos); }
            if (mqpar.writeMzRangeTable) { var filePos = new LongList<long>(); DorleRaUtils.CollapseFiles(filePos, txtFolder, serFolder, fileCount, "mzRange.txt", "mzRange.ser"); table.SetMzRangeTableFilePos(filePos); }
            // Here the exchange file is assembled after every per-file table has been merged; for
            // DIA, CollapseMzTabFiles also merges the PSM section parts itself.
            if (mqpar.writeMzTab) { CollapseMzTabFiles(txtFolder, mqpar); }
        }

        /// <summary>
        /// Builds the exchange file in a fixed order: metadata, then proteins, then PSMs, with an
        /// empty line after each section. The metadata file is moved rather than copied, so it no
        /// longer exists under its own name afterwards, and a second run needs it to be written
        /// again.
        /// </summary>
        private static void CollapseMzTabFiles(string baseFolder, DorleRaParams mqpar)
        {
            // The exchange file goes into the same folder that holds its three section files.
            var mzTabFile = Path.Combine(baseFolder, "mzTab.mzTab");
            // File.Move throws when the target already exists, so an exchange file left by an
            // earlier run is deleted first.
            if (File.Exists(mzTabFile))
            {
                File.Delete(mzTabFile);
            }
            // File.Move throws if metadataSection.txt does not exist, so the metadata task (13, or
            // 9 for TIMS) must have run with the exchange file switched on before this step.
            File.Move(Path.Combine(baseFolder, "metadataSection.txt"), mzTabFile);
            // Opened in append mode only to add one empty line and closed at once, before
            // DorleRaUtils.Append is given the same file; the same open, write, close sequence
            // follows each section.
            var sw = new StreamWriter(mzTabFile, true);
            sw.WriteLine();
            sw.Close();

            // The variable named var is reused for each section path in turn: first the protein
            // section, then the PSM section.
            var var = Path.Combine(baseFolder, "proteinSection.txt");

            // The protein section, written by task 14 (10 for TIMS), comes directly after the
            // metadata and its empty line.
            DorleRaUtils.Append(mzTabFile, var);
            sw = new StreamWriter(mzTabFile, true);
            sw.WriteLine();
            sw.Close();

            var = Path.Combine(baseFolder, "psmSection.txt");
            // For DIA the PSM section was written as one part per raw file, so these parts are
            // merged first and then renumbered before being appended. Otherwise a single section
            // file was written by one job and is appended as it is.
            if (mqpar.HasDia)
            {
                var serFolder = mqpar.SerFolder;
                var fileCount = mqpar.FilePaths.Length;
                var filePos = new LongList<long>();
                // The merge produces psmSection.txt from its per-file parts; UpdatePsmid then
                // reads that merged file.
                DorleRaUtils.CollapseFiles(filePos, baseFolder, serFolder, fileCount, "psmSection.txt", "psmSection.ser");
                // The renumbered copy is written beside the merged section under its own name, and
                // that copy is the one appended.
                var updatedFile = Path.Combine(baseFolder, "psmSection-updated.txt");
                // After this call psmSection.txt no longer exists, because UpdatePsmid deletes its
                // input at the end.
                UpdatePsmid(var, updatedFile);
                DorleRaUtils.Append(mzTabFile, updatedFile);
                sw = new StreamWriter(mzTabFile, true);
                sw.WriteLine();
                sw.Close();
            }
            else
            {
                // Without DIA, psmSection.txt is the single file written by task 15 (11 for TIMS)
                // and is appended without renumbering.
                DorleRaUtils.Append(mzTabFile, var);
                sw = new StreamWriter(mzTabFile, true);
                sw.WriteLine();
                sw.Close();
            }
        }

        /// <summary>
        /// Reads the merged PSM section and writes a copy in which column 2 is renumbered
        /// consecutively, so that IDs from separately written per-file parts form one sequence. An
        /// existing output file is replaced.
        /// </summary>
        private static void UpdatePsmid(string input, string updated)
        {
            // index holds the last ID written and old the last original ID kept; both persist
            // across all rows, including across the boundary between merged parts.
            int index = 0;
            // Because old starts at 0, a first original ID of 0 gives d = 0 and is written as 0,
            // while any other first ID is written as 1.
            int old = 0;
            if (File.Exists(updated))
            {
                File.Delete(updated);
            }
            // The section is read and written line by line, so the merged file never has to fit in
            // memory at once.
            using (var sr = new StreamReader(input))
            {
                using (var sw = new StreamWriter(updated))
                {
                    string s;
                    while ((s = sr.ReadLine()) != null)
                    {
                        // Header rows beginning with "PSH" are copied unchanged, except that the
                        // line ending is always written as '\n'.
                        if (s.StartsWith("PSH"))
                        {
                            sw.Write(s);
                            sw.Write('\n');
                            continue;
                        }
                        var sb = new StringBuilder(s.Length);
                        // Each PSM row is split on tabs and rebuilt field by field, with every
                        // field followed by a tab, so an output row ends in a trailing tab before
                        // its '\n'.
                        var res = s.Split('\t');
                        // A row with fewer than three fields never reaches field 2 and is copied
                        // with a tab after each field; an empty line becomes a single tab.
                        for (int i = 0; i < res.Length; i++)
                        {
                            // Field 2 is rewritten as a running counter that starts at 0. A value
                            // equal to the last one kept repeats the counter; a jump of 1 or
                            // more takes the next counter value and becomes the new
                            // reference.
                            if (i == 2)
                            {
                                // int.Parse throws on a field 2 that is not an integer, and also
                                // on a row with fewer than three fields does nothing here because
                                // the loop never reaches index 2; a malformed value aborts the
                                // whole rewrite.
                                int num = int.Parse(res[i]);
                                // Math.Abs makes a decrease count as a change as well, which
                                // happens where a part that numbers from the start follows
                                // another. Example: part 0 holds IDs 1, 1, 2 and part 1 holds 1,
                                // 2; the output is 1, 1, 2, 3, 4, since going from 2 to 1 gives d
                                // = 1.
                                int d = Math.Abs(num - old);
                                // Example: with old starting at 0, a first value of 1 writes 1, a
                                // repeated 1 writes 1 again, then 2 writes 2. A first value of 5
                                // (d = 5) writes 1 and sets old to 5.
                                if (d == 1)
                                {
                                    // The d == 1 and d >= 2 branches do the same thing; only d ==
                                    // 0 keeps the current counter.
                                    ++index;
                                    sw.Write(index);
                                    old = num;
                                }
                                else if (d == 0)
                                {
                                    // A repeated ID keeps the counter, and so does the first ID of
                                    // a new part when it equals the last ID of the part before.
                                    sw.Write(index);
                                }
                                else if (d >= 2)
                                {
                                    ++index;
                                    sw.Write(index);
                                    old = num;
                                }
                            }
                            else
                            {
                                sw.Write(res[i]);
                            }
                            sw.Write('\t');
                        }
                        // '\n' is written directly, so rows end in a line feed whatever the
                        // platform's default line ending is.
                        sw.Write('\n');
                    }
                }
            }
            // The source section file is removed after the rewrite, so only the updated file
            // remains to be appended to the exchange file.
            File.Delete(input);
        }

        /// <summary>
        /// Picks one writer per task index. With n raw files the valid indices run from 0 to 18 +
        /// 6n − 1, so 4 files give 42 tasks, 0 to 41. Several writers return early when their
        /// feature is off, so a task can finish without producing a file.
        /// </summary>
        private static void WriteTablesImpl(
            string combinedFolder,
            string txtFolder,
            string serFolder,
            string mqparFile,
            int taskIndex)
        {
            // Task indices 0 to 17 each write one combined table. Every index from 18 up is passed
            // on as a per-file job index, counted from 0.
            switch (taskIndex)
            {
                case 0: WriteTablesProteinGroups(mqparFile, combinedFolder, txtFolder, serFolder); break;
                case 1: WriteTablesSites(mqparFile, combinedFolder, txtFolder, serFolder); break;
                case 2: WriteTablesCustomQuant(mqparFile, combinedFolder, txtFolder, serFolder); break;
                // false selects the non-TIMS way of filling the summary; the columns are created
                // the same way in both cases.
                case 3: WriteTablesSummary(mqparFile, combinedFolder, txtFolder, serFolder, false); break;
                case 4: WriteTablesParameters(mqparFile, combinedFolder, txtFolder, serFolder); break;
                case 5: WriteTablesPeptides(mqparFile, combinedFolder, txtFolder, serFolder); break;
                case 6: WriteTablesModSpecPeptides(mqparFile, combinedFolder, txtFolder, serFolder); break;
                case 7: WriteTablesEvidence(mqparFile, combinedFolder, txtFolder, serFolder); break;
                case 8: WriteTablesMsms(mqparFile, combinedFolder, txtFolder, serFolder); break;
                case 9: WriteTablesMatchedFeatures(mqparFile, combinedFolder, txtFolder, serFolder); break;
                // Documentation takes no binary folder; it writes only a PDF into the text folder.
                case 10: WriteDocumentation(mqparFile, combinedFolder, txtFolder); break;
                case 11: WriteTablesDiaLibraries(mqparFile, combinedFolder, txtFolder, serFolder); break;

                case 12: WriteTablesCrosslinkMsms(mqparFile, combinedFolder, txtFolder, serFolder); break;

                // Tasks 13, 14 and 15 produce the section files that FinishTables joins later; all
                // three must have finished before it runs.
                case 13: WriteTablesMzTabMetadataSection(mqparFile, combinedFolder, txtFolder, serFolder); break;
                case 14: WriteTablesMzTabProteinSection(mqparFile, combinedFolder, txtFolder, serFolder); break;
                case 15: WriteTablesMzTabPsmSection(mqparFile, combinedFolder, txtFolder, serFolder); break;

                case 16: WriteTablesDependentPeptidesTable(mqparFile, combinedFolder, txtFolder, serFolder); break;
                // Task 17 is the last fixed task; the default branch takes every index from 18 on.
                case 17: WriteTablesFragment(mqparFile, combinedFolder, txtFolder, serFolder); break;
                // Example with 4 raw files: index 18 becomes job 0, the MS/MS scans of file 0;
                // index 22 becomes job 4, the all-peptides table of file 0.
                default: WriteRemainingTables(taskIndex - 18, mqparFile, combinedFolder, txtFolder, serFolder); break;
            }
        }

        /// <summary>
        /// TIMS numbering: with n raw files the valid indices run from 0 to 15 + 5n − 1, so 4 files
        /// give 0 to 34. The crosslink, documentation and dependent-peptides writers have no case
        /// here, so they are never reached for TIMS data.
        /// </summary>
        private static void WriteTablesTimsImpl(
            string combinedFolder,
            string txtFolder,
            string serFolder,
            string mqparFile,
            int taskIndex)
        {
            // Same scheme for TIMS data with 15 fixed tasks; per-file jobs start at index 15.
            // Index 3 passes true so that the summary is filled the TIMS way.
            switch (taskIndex)
            {
                case 0: WriteTablesProteinGroups(mqparFile, combinedFolder, txtFolder, serFolder); break;
                case 1: WriteTablesSites(mqparFile, combinedFolder, txtFolder, serFolder); break;
                case 2: WriteTablesCustomQuant(mqparFile, combinedFolder, txtFolder, serFolder); break;
                case 3: WriteTablesSummary(mqparFile, combinedFolder, txtFolder, serFolder, true); break;
                case 4: WriteTablesParameters(mqparFile, combinedFolder, txtFolder, serFolder); break;
                case 5: WriteTablesPeptides(mqparFile, combinedFolder, txtFolder, serFolder); break;
                case 6: WriteTablesModSpecPeptides(mqparFile, combinedFolder, txtFolder, serFolder); break;
                case 7: WriteTablesEvidence(mqparFile, combinedFolder, txtFolder, serFolder); break;
                case 8: WriteTablesMsms(mqparFile, combinedFolder, txtFolder, serFolder); break;
                // The exchange-file sections sit at 9 to 11 here instead of 13 to 15, so the same
                // section writers are reached under different numbers.
                case 9: WriteTablesMzTabMetadataSection(mqparFile, combinedFolder, txtFolder, serFolder); break;
                case 10: WriteTablesMzTabProteinSection(mqparFile, combinedFolder, txtFolder, serFolder); break;
                case 11: WriteTablesMzTabPsmSection(mqparFile, combinedFolder, txtFolder, serFolder); break;
                case 12: WriteTablesMatchedFeatures(mqparFile, combinedFolder, txtFolder, serFolder); break;
                case 13: WriteTablesFragment(mqparFile, combinedFolder, txtFolder, serFolder); break;
                case 14: WriteTablesDiaLibraries(mqparFile, combinedFolder, txtFolder, serFolder); break;

                // The folder arguments are passed in a different order here than in
                // WriteRemainingTables, matching that method's own parameter order.
                default: WriteRemainingTablesTims(taskIndex - 15, mqparFile, txtFolder, serFolder, combinedFolder); break;
            }
        }

        /// <summary>
        /// Returns early unless the data is DIA and the library flag is on; otherwise follows the
        /// same create, fill, close and store pattern as the protein group writer below.
        /// </summary>
        private static void WriteTablesDiaLibraries(string mqparFile, string combinedFolder, string txtFolder,
            string serFolder)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            if (!mqpar.HasDia)
            {
                return;
            }
            // When the flag is false the method returns at once, so the library table is written
            // only while the flag is true.
            if (!DorleRaConstants.writeDiaLibraryTable)
            {
                return;
            }
            var table = new CombinedData(combinedFolder);

            // Uses the three-argument writer form like the other combined tables, with verbose
            // headers taken from the parameters.
            var table2 = new DataTableWriterSerializer(
            txtFolder + Path.DirectorySeparatorChar + "diaLibraries.txt",
            serFolder + Path.DirectorySeparatorChar + "diaLibraries.ser", mqpar.verboseColumnHeaders);
            DiaLibraryTable.CreateColumns(table2, table, mqpar);
            DiaLibraryTable.Fill(table2, table, mqpar);
            table2.Close();
            // Positions are read after Close and then handed to the combined data, which writes
            // them out in the next call.
            table.DiaLibraryTableFilePos = table2.GetFilePos();
            table.WriteDiaLibraryTableFilePos();
        }


        /// <summary>
        /// Each table writer follows the same pattern: create the columns, fill the rows, close the
        /// writer, then take its row positions and store them in the combined data. The positions
        /// are read only after Close.
        /// </summary>
        private static void WriteTablesProteinGroups(
            string mqparFile,
            string combinedFolder,
            string txtFolder,
            string serFolder)
        {
            // The protein set comes from the parameters and goes to Fill; names, enzymes and
            // modifications come from the combined data.
            var mqpar = DorleRaParams.Read(mqparFile);
            var proteins = mqpar.GetProteinSet();
            var table = new CombinedData(combinedFolder);
            var table2 = new DataTableWriterSerializer(
                txtFolder + Path.DirectorySeparatorChar + "proteinGroups.txt",
                serFolder + Path.DirectorySeparatorChar + "proteinGroups.ser", mqpar.verboseColumnHeaders);
            // The writer gets its columns before Fill is called; WriteDocumentation calls the same
            // CreateColumns to describe them in the PDF.
            ProteinGroupTable.CreateColumns(table2, table, mqpar);
            ProteinGroupTable.Fill(
                table2, table,
                proteins,
                table.HasProteinNames, table.HasGeneNames,
                table.AllEnzymes, table.GetInternalModifications(), mqpar);
            table2.Close();
            table.ProteinTableFilePos = table2.GetFilePos();
            table.WriteProteinTableFilePos();
        }

        /// <summary>
        /// No row positions are stored for exchange-file sections; they are only building blocks
        /// for the file assembled in CollapseMzTabFiles.
        /// </summary>
        private static void WriteTablesMzTabProteinSection(
            string mqparFile,
            string combinedFolder,
            string txtFolder,
            string serFolder)
        {
            // Returns when the exchange file is off; FinishTables and FinishTablesTims skip
            // assembly under the same flag, so no section is asked for then.
            var mqpar = DorleRaParams.Read(mqparFile);
            if (!mqpar.writeMzTab)
            {
                return;
            }
            var proteins = mqpar.GetProteinSet();
            var table = new CombinedData(combinedFolder);
            var table2 = new DataTableWriterSerializer(
                txtFolder + Path.DirectorySeparatorChar + "proteinSection.txt",
                serFolder + Path.DirectorySeparatorChar + "proteinSection.ser",
                mqpar.verboseColumnHeaders);
            // Columns and rows each make their own call to GetInternalModifications and get the
            // combined folder path, so the modification list is read twice.
            MzTabProteinSection.CreateColumns(table2, table, mqpar, 
                table.HasProteinNames, table.HasGeneNames, table.GetInternalModifications(), combinedFolder);
            MzTabProteinSection.Fill(table2, table, proteins, mqpar, 
                table.GetInternalModifications(), combinedFolder);
            // Only Close follows Fill; the section's positions are not read.
            table2.Close();
        }

        private static void WriteTablesCrosslinkMsms(string mqparFile, string combinedFolder, string txtFolder,
            string serFolder)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            // Crosslink output is written only when the parameters report crosslinking.
            if (!mqpar.HasCrosslink)
            {
                return;
            }
            var proteins = mqpar.GetProteinSet();
            var table = new CombinedData(combinedFolder);
            var table2 = new DataTableWriterSerializer(
                txtFolder + Path.DirectorySeparatorChar + "crosslinkMsms.txt",
                serFolder + Path.DirectorySeparatorChar + "crosslinkMsms.ser",
                mqpar.verboseColumnHeaders);
            // CreateColumns is given only the writer, unlike most tables here, which also pass the
            // combined data and parameters.
            CrosslinkMsmsTable.CreateColumns(table2);
            CrosslinkMsmsTable.FillAll(table2, table, proteins, mqpar, table.HasProteinNames, table.HasGeneNames,
                table.AllEnzymes, table.GetInternalModifications());
            table2.Close();
            table.CrosslinkMsmsTableFilePos = table2.GetFilePos();
            table.WriteCrosslinkMsmsTableFilePos();
        }

        private static void WriteTablesCustomQuant(
            string mqparFile,
            string combinedFolder,
            string txtFolder,
            string serFolder)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            // Custom quantification is optional; without it neither the custom protein table nor
            // its positions are written.
            if (!mqpar.customProteinQuantification)
            {
                return;
            }
            var proteins = mqpar.GetProteinSet();
            var table = new CombinedData(combinedFolder);
            var table2 = new DataTableWriterSerializer(txtFolder + Path.DirectorySeparatorChar + "proteinGroupsCustom.txt",
                serFolder + Path.DirectorySeparatorChar + "proteinGroupsCustom.ser", mqpar.verboseColumnHeaders);
            // CustomProteinQuantData wraps the combined data and is passed where the protein group
            // writer normally gets the combined data itself, so the same ProteinGroupTable code
            // produces this second table.
            var customQuant = new CustomProteinQuantData(table);
            ProteinGroupTable.CreateColumns(table2, customQuant, mqpar);
            ProteinGroupTable.Fill(
                table2, customQuant,
                proteins, table.HasProteinNames, table.HasGeneNames,
                table.AllEnzymes, table.GetInternalModifications(), mqpar);
            table2.Close();
            // Stored under its own property, separate from ProteinTableFilePos, so the two protein
            // tables keep their own row positions.
            table.CustomProteinTableFilePos = table2.GetFilePos();
            table.WriteCustomProteinTableFilePos();
        }

        private static void WriteTablesSites(
            string mqparFile,
            string combinedFolder,
            string txtFolder,
            string serFolder)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            // Site tables are not written for DIA data.
            if (mqpar.HasDia)
            {
                return;
            }
            var proteins = mqpar.GetProteinSet();
            var table = new CombinedData(combinedFolder);
            // With no internal modifications the loop writes no site table, but the site positions
            // are still written after it.
            string[] modNames = table.GetInternalModifications();
            // One table per internal modification, with the name adapted for use as a file name
            // and "Sites" appended. The loop index is passed on as the position of that
            // modification, and the total count is passed along with each position.
            for (int i = 0; i < modNames.Length; i++)
            {
                // The file name is the modification name passed through
                // ReplaceCharactersForFilename with "Sites" appended; WriteDocumentation builds
                // its page titles the same way.
                var table2 = new DataTableWriterSerializer(
                    txtFolder + Path.DirectorySeparatorChar + modNames[i].ReplaceCharactersForFilename() +
                    "Sites.txt",
                    serFolder + Path.DirectorySeparatorChar + modNames[i].ReplaceCharactersForFilename() +
                    "Sites.ser", mqpar.verboseColumnHeaders);
                // IsLfqOccModification is asked separately for the columns and for the rows, so
                // both calls receive the same flag for this modification.
                SiteTable.CreateColumns(table2, table, modNames[i], mqpar, mqpar.IsLfqOccModification(modNames[i]));
                SiteTable.Fill(
                    table2, table, modNames[i], i, proteins, mqpar, mqpar.IsLfqOccModification(modNames[i]));
                table2.Close();
                // Example: with three modifications, the second table's positions are set with i =
                // 1 and count 3.
                table.SetSiteTableFilePos(table2.GetFilePos(), i, modNames.Length);
            }
            // The site positions are written once, after every modification's table is done.
            table.WriteSiteTableFilePos();
        }

        /// <summary>
        /// isTims reaches only Fill; CreateColumns is called the same way for both data kinds.
        /// </summary>
        private static void WriteTablesSummary(
            string mqparFile,
            string combinedFolder,
            string txtFolder,
            string serFolder,
            bool isTims)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            var table = new CombinedData(combinedFolder);
            var table2 = new DataTableWriterSerializer(
                txtFolder + Path.DirectorySeparatorChar + "summary.txt",
                serFolder + Path.DirectorySeparatorChar + "summary.ser", mqpar.verboseColumnHeaders);
            SummaryTable.CreateColumns(table2, table, mqpar);
            SummaryTable.Fill(table2, table, mqpar, combinedFolder, isTims);
            table2.Close();
            table.SummaryTableFilePos = table2.GetFilePos();
            table.WriteSummaryTableFilePos();
        }

        private static void WriteTablesMzTabMetadataSection(
            string mqparFile,
            string combinedFolder,
            string txtFolder,
            string serFolder)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            if (!mqpar.writeMzTab)
            {
                return;
            }
            var table = new CombinedData(combinedFolder);
            // This longer constructor differs from the per-file form (index > 0, true, verbose
            // headers, false) in all three extra flags: false, false and true.
            var table2 = new DataTableWriterSerializer(
                txtFolder + Path.DirectorySeparatorChar + "metadataSection.txt",
                serFolder + Path.DirectorySeparatorChar + "metadataSection.ser", false, false, 
                mqpar.verboseColumnHeaders, true);
            MzTabMetadataSection.CreateColumns(table2);
            // Fill receives the combined folder path rather than the combined data opened above.
            MzTabMetadataSection.Fill(table2, mqpar, combinedFolder);
            table2.Close();
        }

        private static void WriteTablesParameters(
            string mqparFile,
            string combinedFolder,
            string txtFolder,
            string serFolder)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            var table = new CombinedData(combinedFolder);
            var table2 = new DataTableWriterSerializer(
                txtFolder + Path.DirectorySeparatorChar + "parameters.txt",
                serFolder + Path.DirectorySeparatorChar + "parameters.ser", mqpar.verboseColumnHeaders);
            // Parameter columns are created without the combined data; Fill needs only the
            // modification names from it.
            ParameterTable.CreateColumns(table2);
            ParameterTable.Fill(table2, table.GetInternalModifications(), mqpar);
            table2.Close();
            table.ParametersTableFilePos = table2.GetFilePos();
            table.WriteParametersTableFilePos();
        }

        /// <summary>
        /// Follows the protein group pattern; only the table class, the file names and the position
        /// property change.
        /// </summary>
        private static void WriteTablesPeptides(
            string mqparFile,
            string combinedFolder,
            string txtFolder,
            string serFolder)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            var proteins = mqpar.GetProteinSet();
            var table = new CombinedData(combinedFolder);
            var table2 = new DataTableWriterSerializer(
                txtFolder + Path.DirectorySeparatorChar + "peptides.txt",
                serFolder + Path.DirectorySeparatorChar + "peptides.ser", mqpar.verboseColumnHeaders);
            PeptideTable.CreateColumns(table2, table, mqpar);
            PeptideTable.Fill(table2, table, proteins, mqpar);
            table2.Close();
            table.PeptideTableFilePos = table2.GetFilePos();
            table.WritePeptideTableFilePos();
        }

        private static void WriteTablesModSpecPeptides(
            string mqparFile,
            string combinedFolder,
            string txtFolder,
            string serFolder)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            var table = new CombinedData(combinedFolder);
            var table2 = new DataTableWriterSerializer(
                txtFolder + Path.DirectorySeparatorChar + "modificationSpecificPeptides.txt",
                serFolder + Path.DirectorySeparatorChar + "modificationSpecificPeptides.ser", mqpar.verboseColumnHeaders);
            ModificationSpecificPeptideTable.CreateColumns(table2, table, mqpar);
            ModificationSpecificPeptideTable.Fill(table2, table, mqpar);
            table2.Close();
            table.ModifiedPeptideTableFilePos = table2.GetFilePos();
            table.WriteModifiedPeptideTableFilePos();
        }

        /// <summary>
        /// Evidence, MS/MS and modification-specific peptide writers take no protein set; their
        /// Fill gets only the writer, the combined data and the parameters.
        /// </summary>
        private static void WriteTablesEvidence(
            string mqparFile,
            string combinedFolder,
            string txtFolder,
            string serFolder)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            var table = new CombinedData(combinedFolder);
            var table2 = new DataTableWriterSerializer(
                txtFolder + Path.DirectorySeparatorChar + "evidence.txt",
                serFolder + Path.DirectorySeparatorChar + "evidence.ser", mqpar.verboseColumnHeaders);
            EvidenceTable.CreateColumns(table2, table, mqpar);
            EvidenceTable.Fill(table2, table, mqpar);
            table2.Close();
            table.EvidenceTableFilePos = table2.GetFilePos();
            table.WriteEvidenceTableFilePos();
        }

        private static void WriteTablesMsms(
            string mqparFile,
            string combinedFolder,
            string txtFolder,
            string serFolder)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            var table = new CombinedData(combinedFolder);
            var table2 = new DataTableWriterSerializer(
                txtFolder + Path.DirectorySeparatorChar + "msms.txt",
                serFolder + Path.DirectorySeparatorChar + "msms.ser", mqpar.verboseColumnHeaders);
            MsmsTable.CreateColumns(table2, table, mqpar);
            MsmsTable.Fill(table2, table, mqpar);
            table2.Close();
            table.MsmsTableFilePos = table2.GetFilePos();
            table.WriteMsmsTableFilePos();
        }

        /// <summary>
        /// Fragment table, gated by its own parameter flag; the combined data is named combinedData
        /// here but used as table is elsewhere.
        /// </summary>
        private static void WriteTablesFragment(string mqparFile, string combinedFolder, string txtFolder, string serFolder)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            if (!mqpar.writeDiaFragmentTable)
            {
                return;
            }
            var combinedData = new CombinedData(combinedFolder);
            var table2 = new DataTableWriterSerializer(
                txtFolder + Path.DirectorySeparatorChar + "fragment.txt",
                serFolder + Path.DirectorySeparatorChar + "fragment.ser",
                mqpar.verboseColumnHeaders);
            FragmentTable.CreateColumns(table2, combinedData, mqpar);
            FragmentTable.Fill(table2, combinedData, mqpar);
            table2.Close();
            combinedData.FragmentTableFilePos = table2.GetFilePos();
            combinedData.WriteFragmentTableFilePos();
        }

        private static void WriteTablesMzTabPsmSection(
            string mqparFile,
            string combinedFolder,
            string txtFolder,
            string serFolder)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            if (!mqpar.writeMzTab)
            {
                return;
            }
            // For DIA the PSM section is written per raw file by the remaining jobs instead, so
            // this combined job writes nothing.
            if (mqpar.HasDia)
            {
                return;
            }
            // Only the DDA column and fill methods are used here; the DIA ones are called from
            // FillPsmMzTabDia.
            var table = new CombinedData(combinedFolder);
            var table2 = new DataTableWriterSerializer(
                txtFolder + Path.DirectorySeparatorChar + "psmSection.txt",
                serFolder + Path.DirectorySeparatorChar + "psmSection.ser", mqpar.verboseColumnHeaders);
            MzTabPsmSection.CreateColumnsDda(table2);
            MzTabPsmSection.FillDda(table2, table, mqpar, combinedFolder);
            table2.Close();
        }

        /// <summary>
        /// Rows are filled through FillTable here, but the order is the same as in the other
        /// combined writers: columns, rows, Close, positions.
        /// </summary>
        private static void WriteTablesMatchedFeatures(
            string mqparFile,
            string combinedFolder,
            string txtFolder,
            string serFolder)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            var proteins = mqpar.GetProteinSet();
            var table = new CombinedData(combinedFolder);
            var table2 = new DataTableWriterSerializer(
                txtFolder + Path.DirectorySeparatorChar + "matchedFeatures.txt",
                serFolder + Path.DirectorySeparatorChar + "matchedFeatures.ser", mqpar.verboseColumnHeaders);
            MatchedFeatureTable.CreateColumns(table2, table, mqpar);
            MatchedFeatureTable.FillTable(table2, table, proteins, mqpar);
            table2.Close();
            table.MatchedFeaturesTableFilePos = table2.GetFilePos();
            table.WriteMatchedFeaturesTableFilePos();
        }

        /// <summary>
        /// Adds one table's documentation to an open PDF: title, table description, a spacer and a
        /// three-column grid with a header row and one row per column of the model. Only names and
        /// descriptions are read, so a model without rows is enough.
        /// </summary>
        private static void WriteDocumentationTable(ITableModel table, IElementListener document)
        {
            // Indentation is in PDF points, so 36 is half an inch; the font size is set on the
            // paragraph's existing Font object.
            var title = new Paragraph(table.Name)
                            {
                                IndentationLeft = 36,
                                Alignment = Element.ALIGN_LEFT,
                                Font = { Size = 20 }
                            };
            document.Add(title);
            // A paragraph holding a single space serves as vertical spacing between blocks.
            document.Add(new Paragraph(" "));
            var p = new Paragraph(table.Description)
                        {
                            Alignment = Element.ALIGN_JUSTIFIED,
                            IndentationLeft = 36,
                            Font = { Size = 10 }
                        };
            document.Add(p);
            document.Add(new Paragraph(" "));
            // Regular and bold 8-point Helvetica: bold for the header row, regular for the column
            // rows.
            var font = new Font(Font.HELVETICA, 8);
            var fontB = new Font(Font.HELVETICA, 8, Font.BOLD);
            // Three columns with relative widths 1.75 : 0.75 : 3, so the description column takes
            // 3/5.5, about 55 %, of the width.
            var table2 = new PdfPTable(3) { TotalWidth = 250 };
            table2.SetWidths(new[] { 1.75f, 0.75f, 3f });
            // Cells fill a row left to right and a new row starts after every third, so each loop
            // pass below must add exactly three cells to keep rows aligned.
            table2.AddCell(new PdfPCell(new Phrase("Name", fontB)));
            table2.AddCell(new PdfPCell(new Phrase("Separator", fontB)));
            table2.AddCell(new PdfPCell(new Phrase("Description", fontB)));
            for (int i = 0; i < table.ColumnCount; i++)
            {
                table2.AddCell(new PdfPCell(new Phrase(table.GetColumnName(i), font)));
                // The second column is always left empty; what is held in "separator" is the
                // column description, and it goes in the third column.
                var separator = table.GetColumnDescription(i);
                table2.AddCell(new PdfPCell(new Phrase("", font)));
                table2.AddCell(new PdfPCell(new Phrase(separator, font)));
            }
            document.Add(table2);
        }

        /// <summary>
        /// Writes one PDF page per table, documenting its columns. Tables are built without rows,
        /// only with their column definitions, in the same way the writers create them.
        /// </summary>
        private static void WriteDocumentation(string mqparFile, string combinedFolder, string txtFolder)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            var table = new CombinedData(combinedFolder);
            // A4 page size; the PDF goes to tables.pdf in the text folder, and FileMode.Create
            // replaces any existing file.
            var document = new Document(PageSize.A4);
            document.AddAuthor("Sample Research Lab, Data Group");
            document.AddSubject("DorleRa table documentation.");
            // GetInstance binds the writer to the document and must come before Open.
            PdfWriter.GetInstance(
                document,
                new FileStream(txtFolder + Path.DirectorySeparatorChar + "tables.pdf", FileMode.Create));
            // Content can be added only after Open.
            document.Open();
            // Each DataTable2 is built with an empty description, so the description paragraph on
            // every page is empty.
            var table2 = new DataTable2("Summary", "");
            // CreateColumns is the same call the writers make, so the PDF lists the columns the
            // real tables get under the current parameters.
            SummaryTable.CreateColumns(table2, table, mqpar);
            WriteDocumentationTable(table2, document);
            document.NewPage();
            table2 = new DataTable2("Evidence", "");
            EvidenceTable.CreateColumns(table2, table, mqpar);
            WriteDocumentationTable(table2, document);
            document.NewPage();
            table2 = new DataTable2("Peptides", "");
            PeptideTable.CreateColumns(table2, table, mqpar);
            WriteDocumentationTable(table2, document);
            document.NewPage();
            table2 = new DataTable2("Modification-specific peptides", "");
            ModificationSpecificPeptideTable.CreateColumns(table2, table, mqpar);
            WriteDocumentationTable(table2, document);
            document.NewPage();
            // Same list of internal modifications that WriteTablesSites iterates when naming its
            // files.
            string[] modNames = table.GetInternalModifications();
            // One page per internal modification's site table, titled with the same name that the
            // site table's file uses.
            foreach (string t in modNames)
            {
                table2 = new DataTable2(t.ReplaceCharactersForFilename() + "Sites", "");
                SiteTable.CreateColumns(table2, table, t, mqpar, mqpar.IsLfqOccModification(t));
                WriteDocumentationTable(table2, document);
                document.NewPage();
            }
            table2 = new DataTable2("Protein groups", "");
            ProteinGroupTable.CreateColumns(table2, table, mqpar);
            WriteDocumentationTable(table2, document);
            document.NewPage();
            table2 = new DataTable2("All peptides", "");
            // All-peptides columns need the combined data's amino acid letters passed through
            // FromLetters, exactly as FillAllPeptidesTable does.
            AllPeptidesTable.CreateColumns(table2, table, table.AllAas.FromLetters(), mqpar);
            WriteDocumentationTable(table2, document);
            document.NewPage();
            // The non-TIMS per-file tables follow; TIMS tables such as the PASEF scans get no
            // page.
            table2 = new DataTable2("MS scans", "");
            MsScansTable.CreateColumns(table2, table, mqpar);
            WriteDocumentationTable(table2, document);
            document.NewPage();
            table2 = new DataTable2("MZ range", "");
            MzRangeTable.CreateColumns(table2, table);
            WriteDocumentationTable(table2, document);
            document.NewPage();
            table2 = new DataTable2("MS/MS scans", "");
            MsmsScansTable.CreateColumns(table2, table, mqpar);
            WriteDocumentationTable(table2, document);
            document.NewPage();
            table2 = new DataTable2("MS/MS", "");
            MsmsTable.CreateColumns(table2, table, mqpar);
            WriteDocumentationTable(table2, document);
            document.NewPage();
            // The dependent-peptides page appears only when that table is also written.
            if (mqpar.dependentPeptides)
            {
                table2 = new DataTable2("Dependent peptides", "");
                DependentPeptidesTable.CreateColumns(table2, table, mqpar);
                WriteDocumentationTable(table2, document);
                document.NewPage();
            }
            // Closing the document completes the PDF.
            document.Close();
        }

        /// <summary>
        /// Handles one per-file TIMS job: gets the table kind and raw file from the job index,
        /// returns without output when that table is off, and otherwise deletes leftover parts and
        /// writes the part for that file.
        /// </summary>
        private static void WriteRemainingTablesTims(int index, string mqparFile, string txtFolder, string serFolder,
            string combinedFolder)
        { 
            var mqpar = DorleRaParams.Read(mqparFile);
            // Must equal the file count FinishTablesTims uses when merging.
            int fileCount = mqpar.FilePaths.Length;
            // The job index is split into a file index (the remainder) and a table kind (the
            // quotient), so consecutive jobs cover every file of one table kind before moving to
            // the next. With 3 files, index 7 becomes file 1 of table kind 2.
            int index2 = index % fileCount;
            // Integer division by the file count throws DivideByZeroException when the parameters
            // list no raw files.
            int index3 = index / fileCount;
            // Table kind 4 is the last one handled; a quotient above it, which comes from a task
            // index beyond 15 + 5 × file count, throws.
            switch (index3)
            {
                // Kind 0, all peptides, uses the TIMS table class and opens no combined data.
                case 0: // allPeptides
                    if (!mqpar.writeAllPeptidesTable)
                    {
                        break;
                    }
                    // The text part name is the table file name plus "_" and the file index, such
                    // as allPeptides.txt_2 for file 2; the binary part has the same form.
                    string filenameTxt = txtFolder + Path.DirectorySeparatorChar + "allPeptides.txt" + "_" +
                                         index2;
                    if (File.Exists(filenameTxt))
                    {
                        File.Delete(filenameTxt);
                    }
                    string filenameSer = serFolder + Path.DirectorySeparatorChar + "allPeptides.ser_" +
                                         index2;
                    if (File.Exists(filenameSer))
                    {
                        File.Delete(filenameSer);
                    }
                    FillAllPeptidesTableTims(filenameTxt, filenameSer, index2, mqpar);

                    break;

                // Kind 1, PASEF MS/MS scans, also needs no combined data.
                case 1: // pasef
                    if (!mqpar.writePasefMsmsScansTable)
                    {
                        break;
                    }
                    var filenameTxt1 = txtFolder + Path.DirectorySeparatorChar + "pasefMsmsScans.txt" + "_" +
                                         index2;
                    if (File.Exists(filenameTxt1))
                    {
                        File.Delete(filenameTxt1);
                    }
                    var filenameSer1 = serFolder + Path.DirectorySeparatorChar + "pasefMsmsScans.ser_" +
                                         index2;
                    if (File.Exists(filenameSer1))
                    {
                        File.Delete(filenameSer1);
                    }
                    FillPasefMsmsScansTable(filenameTxt1, filenameSer1, mqpar, index2);
                    break;
                // Kind 2 is the only PASEF kind that is given the combined folder.
                case 2: // accumulatedPasef
                    if (!mqpar.writeAccumulatedPasefMsmsScansTable)
                    {
                        break;
                    }
                    var filenameTxt2 = txtFolder + Path.DirectorySeparatorChar + "accumulatedPasefMsmsScans.txt" + "_" +
                                         index2;
                    if (File.Exists(filenameTxt2))
                    {
                        File.Delete(filenameTxt2);
                    }
                    var filenameSer2 = serFolder + Path.DirectorySeparatorChar + "accumulatedPasefMsmsScans.ser_" +
                                         index2;
                    if (File.Exists(filenameSer2))
                    {
                        File.Delete(filenameSer2);
                    }
                    FillAccumulatedPasefMsmsScansTable(filenameTxt2, filenameSer2, mqpar, index2, combinedFolder);
                    break;
                // Kind 3 uses the same MS scans writer as the non-TIMS jobs.
                case 3: // msScans
                    if (!mqpar.writeMsScansTable)
                    {
                        break;
                    }
                    var filenameTxt3 = txtFolder + Path.DirectorySeparatorChar + "msScans.txt" + "_" +
                                         index2;
                    if (File.Exists(filenameTxt3))
                    {
                        File.Delete(filenameTxt3);
                    }
                    var filenameSer3 = serFolder + Path.DirectorySeparatorChar + "msScans.ser_" +
                                         index2;
                    if (File.Exists(filenameSer3))
                    {
                        File.Delete(filenameSer3);
                    }
                    FillMsScansTable(filenameTxt3, filenameSer3, mqpar, index2, combinedFolder);
                    break; // msScans
                // Kind 4 writes a PSM section part only when the exchange file is on and the data
                // is DIA; under any other setting the job does nothing.
                case 4: // psmSectionTxt
                    if (!mqpar.writeMzTab)
                    {
                        break;
                    }
                    // The DIA PSM section is written per raw file; DDA writes it in one piece as a
                    // fixed task.
                    if (!mqpar.HasDia) { break; }
                    var filenameTxt4 = txtFolder + Path.DirectorySeparatorChar + "psmSection.txt" + "_" + index2;
                    if (File.Exists(filenameTxt4))
                    {
                        File.Delete(filenameTxt4);
                    }
                    // psmSection.ser + "_" + index gives the same form, psmSection.ser_2, as the
                    // other binary part names.
                    var filenameSer4 = serFolder + Path.DirectorySeparatorChar + "psmSection.ser" + "_" + index2;
                    if (File.Exists(filenameSer4))
                    {
                        File.Delete(filenameSer4);
                    }
                    FillPsmMzTabDia(mqpar, combinedFolder, filenameTxt4, filenameSer4, index2);
                    break;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Non-TIMS counterpart with six table kinds in this order: MS/MS scans, all peptides, MS
        /// scans, m/z range, MS3 scans and the DIA PSM section part.
        /// </summary>
        private static void WriteRemainingTables(int jobIndex, string mqparFile, string combinedFolder, string txtFolder, string serFolder)
        {
            var mqpar = DorleRaParams.Read(mqparFile);
            int fileCount = mqpar.FilePaths.Length;
            // Same split as for TIMS. With 3 files, job 10 becomes file 1 of table kind 3, the m/z
            // range table.
            int index2 = jobIndex % fileCount;
            // Example with 4 files: job 9 gives file 1 (9 % 4) and kind 2 (9 / 4), the MS scans
            // part of file 1. As in the TIMS version, zero raw files make these divisions throw.
            int index3 = jobIndex / fileCount;

            // Table kinds 0 to 5 are handled here, so valid per-file jobs run from 0 to 6 × file
            // count − 1; any higher value throws.
            switch (index3)
            {
                case 0: // msms scans
                    if (!mqpar.writeMsmsScansTable)
                    {
                        break;
                    }
                    // The per-file part is named with a "_" and the file index after it, the
                    // naming the later merge step reads back by index.
                    string filenameTxt = txtFolder + Path.DirectorySeparatorChar + Suffix.msmsScansTxt + "_" +
                                         index2;
                    // Parts left from an earlier run are deleted first, so the writer starts with
                    // empty files.
                    if (File.Exists(filenameTxt))
                    {
                        File.Delete(filenameTxt);
                    }
                    string filenameSer = serFolder + Path.DirectorySeparatorChar + "msmsScans.ser_" +
                                         index2;
                    if (File.Exists(filenameSer))
                    {
                        File.Delete(filenameSer);
                    }
                    // combinedFolder is passed as a path; the writer opens its own CombinedData
                    // from it.
                    FillMsmsScansTable(filenameTxt, filenameSer, mqpar, index2, combinedFolder);

                    break;
                // The all-peptides part also needs the file's group parameters, which
                // FillAllPeptidesTable looks up itself.
                case 1: // all peptides
                    if (!mqpar.writeAllPeptidesTable)
                    {
                        break;
                    }
                    string filenameTxt1 = txtFolder + Path.DirectorySeparatorChar + "allPeptides.txt" + "_" +
                                         index2;
                    if (File.Exists(filenameTxt1))
                    {
                        File.Delete(filenameTxt1);
                    }
                    string filenameSer1 = serFolder + Path.DirectorySeparatorChar + "allPeptides.ser_" +
                                         index2;
                    if (File.Exists(filenameSer1))
                    {
                        File.Delete(filenameSer1);
                    }
                    FillAllPeptidesTable(filenameTxt1, filenameSer1, index2, combinedFolder, mqpar);

                    break;
                case 2: // msScans
                    if (!mqpar.writeMsScansTable)
                    {
                        break;
                    }
                    var filenameTxt2 = txtFolder + Path.DirectorySeparatorChar + "msScans.txt" + "_" +
                                         index2;
                    if (File.Exists(filenameTxt2))
                    {
                        File.Delete(filenameTxt2);
                    }
                    var filenameSer2 = serFolder + Path.DirectorySeparatorChar + "msScans.ser_" +
                                         index2;
                    if (File.Exists(filenameSer2))
                    {
                        File.Delete(filenameSer2);
                    }
                    FillMsScansTable(filenameTxt2, filenameSer2, mqpar, index2, combinedFolder);
                    break; // msScans
                case 3: // mzRange_txt
                    if (!mqpar.writeMzRangeTable)
                    {
                        break;
                    }
                    var filenameTxt3 = txtFolder + Path.DirectorySeparatorChar + "mzRange.txt" + "_" +
                                         index2;
                    if (File.Exists(filenameTxt3))
                    {
                        File.Delete(filenameTxt3);
                    }
                    var filenameSer3 = serFolder + Path.DirectorySeparatorChar + "mzRange.ser_" +
                                         index2;
                    if (File.Exists(filenameSer3))
                    {
                        File.Delete(filenameSer3);
                    }
                    FillMzRangeTable(filenameTxt3, filenameSer3, mqpar, index2, combinedFolder);
                    break; // Mz range
                case 4: // ms3Scans
                    if (!mqpar.writeMs3ScansTable)
                    {
                        break;
                    }
                    var filenameTxt4 = txtFolder + Path.DirectorySeparatorChar + "ms3Scans.txt" + "_" +
                                         index2;
                    if (File.Exists(filenameTxt4))
                    {
                        File.Delete(filenameTxt4);
                    }
                    var filenameSer4 = serFolder + Path.DirectorySeparatorChar + "ms3Scans.ser_" +
                                         index2;
                    if (File.Exists(filenameSer4))
                    {
                        File.Delete(filenameSer4);
                    }
                    FillMs3ScansTable(filenameTxt4, filenameSer4, mqpar, index2, combinedFolder);
                    break; //ms3Scans
                // Same DIA-only condition as TIMS kind 4; non-DIA PSM sections come from fixed
                // task 15.
                case 5: // psmSectionTxt
                    if (!mqpar.writeMzTab)
                    {
                        break;
                    }
                    if (!mqpar.HasDia) { break; }
                    var filenameTxt5 = txtFolder + Path.DirectorySeparatorChar + "psmSection.txt" + "_" + index2;
                    if (File.Exists(filenameTxt5))
                    {
                        File.Delete(filenameTxt5);
                    }
                    var filenameSer5 = serFolder + Path.DirectorySeparatorChar + "psmSection.ser" + "_" + index2;
                    if (File.Exists(filenameSer5))
                    {
                        File.Delete(filenameSer5);
                    }
                    FillPsmMzTabDia(mqpar, combinedFolder, filenameTxt5, filenameSer5, index2);
                    break;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Writes a list of row positions as a binary file. The merge step uses such files to build
        /// the positions for the combined table.
        /// </summary>
        private static void WriteFilePos(IList<long> filePos, string name)
        {
            // The list is written through an extension method Write, and the writer is closed
            // right away so the file is complete before any merge reads it.
            BinaryWriter writer = FileUtils.GetBinaryWriter(name);
            filePos.Write(writer);
            writer.Close();
        }

        /// <summary>
        /// Writes the all-peptides part of one TIMS raw file; unlike the non-TIMS version it opens
        /// neither combined data nor the protein set.
        /// </summary>
        private static void FillAllPeptidesTableTims(
            string filenameTxt,
            string filenameSer,
            int fileIndex,
            DorleRaParams mqpar)
        {
            // The third argument is fileIndex > 0, false only for file 0; every per-file writer in
            // this class passes the same expression.
            var table = new DataTableWriterSerializer(
                filenameTxt, filenameSer, fileIndex > 0, true, mqpar.verboseColumnHeaders, false);
            AllPeptidesTimsTable.CreateColumns(table, mqpar);
            // fileIndex comes from a remainder by the file count, so it is always below the length
            // of FilePaths.
            AllPeptidesTimsTable.FillTable(table, mqpar.FilePaths[fileIndex], mqpar);
            // The row positions are stored beside the text part, with "Pos" appended to its name.
            // This is done before Close, while the writer still holds them.
            WriteFilePos(table.GetFilePos(), filenameTxt + "Pos");
            table.Close();
        }

        /// <summary>
        /// No row positions are stored for the dependent-peptides table.
        /// </summary>
        private static void WriteTablesDependentPeptidesTable(string mqparFile, string combinedFolder, string txtFolder,
            string serFolder)
        {
            // Writes only when dependent peptides are switched on; the documentation page for this
            // table uses the same flag.
            var mqpar = DorleRaParams.Read(mqparFile);
            if (!(mqpar.dependentPeptides))
            {
                return;
            }
            var combinedData = new CombinedData(combinedFolder);
            var proteins = mqpar.GetProteinSet();
            var file = Path.Combine(txtFolder, "dependentPeptides.txt");
            var table2 = new DataTableWriterSerializer(
                file,
                Path.Combine(serFolder, "dependentPeptides.ser"), mqpar.verboseColumnHeaders);
            DependentPeptidesTable.CreateColumns(table2, combinedData, mqpar);
            DependentPeptidesTable.Fill(table2, mqpar, combinedData, proteins);
            table2.Close();
        }

        /// <summary>
        /// Writes the all-peptides part of one non-TIMS raw file with that file's group parameters,
        /// whose reQuantify setting is also passed to FillTable on its own.
        /// </summary>
        private static void FillAllPeptidesTable(string filenameTxt, string filenameSer, int fileIndex, string combinedFolder, DorleRaParams mqpar)
        {
            var combinedData = new CombinedData(combinedFolder);
            var proteins = mqpar.GetProteinSet();
            // Group parameters are looked up per file index, so files in different groups are
            // filled with their own settings.
            var groupParams = mqpar.GetGroupParamsForFile(fileIndex);
            var table = new DataTableWriterSerializer(
                filenameTxt, filenameSer, fileIndex > 0, true, mqpar.verboseColumnHeaders, false);
            AllPeptidesTable.CreateColumns(table, combinedData, combinedData.AllAas.FromLetters(), mqpar);
            AllPeptidesTable.FillTable(table, mqpar.FilePaths[fileIndex], groupParams.reQuantify, combinedData, 
                proteins, mqpar, groupParams, fileIndex);
            // Same position file naming as the TIMS version: allPeptides.txt_2Pos for file 2.
            WriteFilePos(table.GetFilePos(), filenameTxt + "Pos");
            table.Close();
        }

        /// <summary>
        /// Per-file MS/MS scans part; gets the combined data and protein set and passes the file
        /// index to FillTable along with the file path.
        /// </summary>
        private static void FillMsmsScansTable(string filenameTxt, string filenameSer, DorleRaParams mqpar, int index, string combinedFolder)
        {
            var combinedData = new CombinedData(combinedFolder);
            var table = new DataTableWriterSerializer(
                filenameTxt, filenameSer, index > 0, true, mqpar.verboseColumnHeaders, false);
            var proteins = mqpar.GetProteinSet();
            MsmsScansTable.CreateColumns(table, combinedData, mqpar);
            MsmsScansTable.FillTable(
                table, mqpar.FilePaths[index], index, combinedData, proteins, mqpar);
            WriteFilePos(table.GetFilePos(), filenameTxt + "Pos");
            table.Close();
        }

        /// <summary>
        /// Per-file PASEF MS/MS scans part; needs the protein set but no combined data.
        /// </summary>
        private static void FillPasefMsmsScansTable(string filenameTxt, string filenameSer, 
            DorleRaParams mqpar, int index)
        {
            var table = new DataTableWriterSerializer(
                filenameTxt, filenameSer, index > 0, true, mqpar.verboseColumnHeaders, false);
            var proteins = mqpar.GetProteinSet();
            PasefMsmsScansTable.CreateColumns(table, mqpar);
            PasefMsmsScansTable.FillTable(
                table, mqpar.FilePaths[index], index, proteins, mqpar);
            WriteFilePos(table.GetFilePos(), filenameTxt + "Pos");
            table.Close();
        }

        /// <summary>
        /// Same as FillPasefMsmsScansTable except that it also opens the combined data for
        /// FillTable.
        /// </summary>
        private static void FillAccumulatedPasefMsmsScansTable(string filenameTxt, string filenameSer,
            DorleRaParams mqpar, int index, string combinedFolder)
        {
            var table = new DataTableWriterSerializer(
                filenameTxt, filenameSer, index > 0, true, mqpar.verboseColumnHeaders, false);
            var proteins = mqpar.GetProteinSet();
            var combinedData = new CombinedData(combinedFolder);
            AccumulatedPasefMsmsScansTable.CreateColumns(table, mqpar);
            AccumulatedPasefMsmsScansTable.FillTable(
                table, mqpar.FilePaths[index], index, proteins, mqpar, combinedData);
            WriteFilePos(table.GetFilePos(), filenameTxt + "Pos");
            table.Close();
        }

        /// <summary>
        /// Per-file MS3 scans part, built the same way as the MS/MS scans part.
        /// </summary>
        private static void FillMs3ScansTable(string filenameTxt, string filenameSer, DorleRaParams mqpar, int index, string combinedFolder)
        {
            var combinedData = new CombinedData(combinedFolder);
            var table = new DataTableWriterSerializer(
                filenameTxt, filenameSer, index > 0, true, mqpar.verboseColumnHeaders, false);
            var proteins = mqpar.GetProteinSet();
            Ms3ScansTable.CreateColumns(table, combinedData, mqpar);
            Ms3ScansTable.FillTable(
                table, mqpar.FilePaths[index], index, combinedData, proteins, mqpar);
            WriteFilePos(table.GetFilePos(), filenameTxt + "Pos");
            table.Close();
        }

        private static void FillPsmMzTabDia(DorleRaParams mqpar, string combinedFolder, string filenameTxt, string filenameSer, int fileIndex)
        {
            // The MSP folder is created even when the exchange file is switched off and nothing
            // else happens here.
            if (!Directory.Exists(mqpar.MspFolder))
            {
                Directory.CreateDirectory(mqpar.MspFolder);
            }
            if (!mqpar.writeMzTab)
            {
                return;
            }
            var table = new CombinedData(combinedFolder);
            var table2 = new DataTableWriterSerializer(filenameTxt, filenameSer, fileIndex > 0, true, 
                mqpar.verboseColumnHeaders, false);
            // DIA column set; FillDia gets only the parameters and the file index.
            MzTabPsmSection.CreateColumnsDia(table2);
            MzTabPsmSection.FillDia(table2, mqpar, fileIndex);
            // These parts are what CollapseMzTabFiles merges into psmSection.txt before
            // renumbering.
            WriteFilePos(table2.GetFilePos(), filenameTxt + "Pos");
            table2.Close();
        }

        /// <summary>
        /// Per-file MS scans part used by TIMS and non-TIMS jobs alike; here table is the combined
        /// data and table2 the writer.
        /// </summary>
        private static void FillMsScansTable(string filenameTxt, string filenameSer, DorleRaParams mqpar, int index, string combinedFolder)
        {
            var table = new CombinedData(combinedFolder);
            var table2 = new DataTableWriterSerializer(
                filenameTxt, filenameSer, index > 0, true, mqpar.verboseColumnHeaders, false);
            MsScansTable.CreateColumns(table2, table, mqpar);
            // The file's group parameters go to FillTable together with the combined data.
            MsScansTable.FillTable(
                table2, mqpar.FilePaths[index], index, mqpar.GetGroupParamsForFile(index), mqpar, table);
            WriteFilePos(table2.GetFilePos(), filenameTxt + "Pos");
            table2.Close();
        }

        /// <summary>
        /// Per-file m/z range part; its columns need only the combined data.
        /// </summary>
        private static void FillMzRangeTable(string filenameTxt, string filenameSer, DorleRaParams mqpar, int index, string combinedFolder)
        {
            var table = new CombinedData(combinedFolder);
            var table2 = new DataTableWriterSerializer(
                filenameTxt, filenameSer, index > 0, true, mqpar.verboseColumnHeaders, false);
            MzRangeTable.CreateColumns(table2, table);
            MzRangeTable.FillTable(
                table2, mqpar.FilePaths[index], index, table, mqpar.GetGroupParamsForFile(index));
            WriteFilePos(table2.GetFilePos(), filenameTxt + "Pos");
            table2.Close();
        }

        /// <summary>
        /// Returns the sequence with each residue followed by its rounded positional probability in
        /// parentheses, for example "PEPT(0.873)IDE". A value that rounds to 0 is left out; when no
        /// residue has a value, null is returned instead of the plain sequence.
        /// </summary>
        internal static string GetProbabilitySequence(string sequence, MsmsHit msmsHit, ushort mod)
        {
            var sb = new StringBuilder();
            // count records how many residues got a value and decides between the annotated string
            // and null.
            int count = 0;
            // Position i in the sequence is used directly as the position for the probability
            // lookup, starting at 0 for the first residue.
            for (int i = 0; i < sequence.Length; i++)
            {
                sb.Append(sequence[i]);
                double diff = msmsHit.GetPositionalProbability(mod, i);
                // Rounds to three decimals: 0.87349 becomes 0.873.
                diff = Math.Round(diff * 1000.0) / 1000.0;
                // Example: 0.0004 rounds to 0 and is left out, while 0.0006 rounds to 0.001 and is
                // shown.
                if (diff <= 0)
                {
                    continue;
                }
                // The residue letter is already appended, so each value follows the residue it
                // belongs to.
                sb.Append("(" + Parser.ToString(diff) + ")");
                count++;
            }
            // Example: "AB" with values 0.2 and 0 gives A, then 0.2 in parentheses, then B; with
            // both values 0 the result is null.
            return count == 0 ? null : sb.ToString();
        }

        /// <summary>
        /// Like GetProbabilitySequence, but appends the score difference rounded to two significant
        /// digits. Only NaN is skipped, so zero and negative differences are still shown; null is
        /// returned when every position is NaN.
        /// </summary>
        internal static string GetScoreDiffSequence(string sequence, MsmsHit msmsHit, ushort mod)
        {
            var sb = new StringBuilder();
            int count = 0;
            for (int i = 0; i < sequence.Length; i++)
            {
                sb.Append(sequence[i]);
                // Same position indexing as GetProbabilitySequence, but the value comes from
                // GetScoreDiff.
                double diff = msmsHit.GetScoreDiff(mod, i);
                // NaN marks a position with no value; a score difference of exactly 0 is still
                // appended.
                if (double.IsNaN(diff))
                {
                    continue;
                }
                // Two significant digits: 12.34 becomes 12, and −0.0567 becomes −0.057.
                diff = diff.RoundSignificantDigits(2);
                sb.Append("(" + Parser.ToString(diff) + ")");
                count++;
            }
            // Example: "AB" with NaN and 3.456 gives A, then B followed by 3.5 in parentheses.
            return count == 0 ? null : sb.ToString();
        }
    }
}
