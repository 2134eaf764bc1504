/*
 * Writes the result tables of a combined metabolite run as text files in a "txt" folder and
 * matching serialized files in a "ser" folder, and records the position data each writer gathers.
 * Work runs in three phases. PrepareTables creates the folders and deletes old table indices.
 * WriteTables runs once per task index. FinishTables collapses the per-file partial tables into
 * single tables and stores their positions. Task indices 0 to 3 each write one whole-run table,
 * and every higher index selects one (table kind, raw file) pair, so per-file work can run as
 * separate tasks. Each writer reads the parameter file and opens its own CombinedDataM on the same
 * combined folder.
 */
using BaseLibS.Num;
using BaseLibS.Table;
using BaseLibS.Util;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Metabolites.Basic;
using DorleRaLibS.Domains.Metabolites.Data;
using DorleRaLibS.Domains.Metabolites.Features;
using MsLib.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace DorleRaLibS.Domains.Metabolites.Table {
    public static class TableUtilsM {
        /// <summary>
        /// Must run before any WriteTables task. It creates the txt and ser subfolders when
        /// missing, then deletes the five kinds of table index kept by CombinedDataM so that
        /// readers never see positions left over from an earlier run.
        /// </summary>
        public static void PrepareTables(string combinedFolder) {
            string txtFolder = combinedFolder + Path.DirectorySeparatorChar + "txt";
            if (!Directory.Exists(txtFolder)) {
                Directory.CreateDirectory(txtFolder);
            }
            string serFolder = combinedFolder + Path.DirectorySeparatorChar + "ser";
            if (!Directory.Exists(serFolder)) {
                Directory.CreateDirectory(serFolder);
            }
            CombinedDataM cd = new CombinedDataM(combinedFolder);
            cd.DeleteAllPeaksTableIndices();
            cd.DeleteAllPeptidesTableIndices();
            cd.DeleteMsmsScansTableIndices();
            cd.DeleteMsScansTableIndices();
            cd.DeleteMzRangeTableIndices();
            // must sleep 1 second so that the Windows File System can catch up on the index deletions
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Performs one unit of table writing chosen by taskIndex. Path.Combine yields the same txt
        /// and ser paths that PrepareTables builds by joining with the directory separator.
        /// </summary>
        public static void WriteTables(string combinedFolder, string mqparFile, int taskIndex) {
            string txtFolder = Path.Combine(combinedFolder, "txt");
            string serFolder = Path.Combine(combinedFolder, "ser");
            WriteTablesImpl(combinedFolder, txtFolder, serFolder, mqparFile, taskIndex);
        }

        static void WriteTablesImpl(string combinedFolder, string txtFolder, string serFolder, string mqparFile, int taskIndex) {
            // Index 0 writes parameters, 1 the summary, 2 matched features and 3 the
            // identified-features table; anything higher is shifted down by 4. For example,
            // taskIndex 4 becomes per-file index 0. A full run therefore needs 4 + 5 × fileCount
            // tasks.
            switch (taskIndex) {
                case 0:
                    WriteTablesParameters(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 1:
                    WriteTablesSummary(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 2:
                    WriteTablesMatchedFeatures(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                case 3:
                    WriteTablesEvidence(mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
                default:
                    WriteRemainingTables(taskIndex - 4, mqparFile, combinedFolder, txtFolder, serFolder);
                    break;
            }
        }

        #region write tables

        /// <summary>
        /// Follows the pattern of the whole-run tables: define the columns before filling, close
        /// the writer, then take its positions and persist them through CombinedDataM. The summary
        /// columns and rows also depend on the combined data, and the fill additionally receives
        /// the folder path.
        /// </summary>
        internal static void WriteTablesSummary(String mqparFile, string combinedFolder, string txtFolder, string serFolder) {
            DorleRaMParams mqpar = DorleRaMParams.Read(mqparFile);
            CombinedDataM cd = new CombinedDataM(combinedFolder);
            var writerSer = new DataTableWriterSerializer(txtFolder + Path.DirectorySeparatorChar + "summary.txt", serFolder + Path.DirectorySeparatorChar + "summary.ser", mqpar.verboseColumnHeaders);
            SummaryTableM.CreateColumns(writerSer, cd, mqpar);
            SummaryTableM.Fill(writerSer, cd, mqpar, combinedFolder);
            writerSer.Close();
            cd.SummaryTableFilePos = writerSer.GetFilePos();
            cd.WriteSummaryTableFilePos();
        }

        /// <summary>
        /// Only the parameters determine the rows here; the CombinedDataM instance is used solely
        /// to store and persist the table positions.
        /// </summary>
        internal static void WriteTablesParameters(String mqparFile, string combinedFolder, string txtFolder, string serFolder) {
            DorleRaMParams mqpar = DorleRaMParams.Read(mqparFile);
            CombinedDataM cd = new CombinedDataM(combinedFolder);
            var writerSer = new DataTableWriterSerializer(txtFolder + Path.DirectorySeparatorChar + "parameters.txt", 
                serFolder + Path.DirectorySeparatorChar + "parameters.ser", mqpar.verboseColumnHeaders);
            ParameterTableM.CreateColumns(writerSer);
            ParameterTableM.Fill(writerSer, mqpar);
            writerSer.Close();
            cd.ParametersTableFilePos = writerSer.GetFilePos();
            cd.WriteParametersTableFilePos();
        }

        /// <summary>
        /// The matched-features column layout depends only on the parameters, while filling reads
        /// the combined data.
        /// </summary>
        internal static void WriteTablesMatchedFeatures(String mqparFile, string combinedFolder, string txtFolder, string serFolder) {
            DorleRaMParams mqpar = DorleRaMParams.Read(mqparFile);
            CombinedDataM cd = new CombinedDataM(combinedFolder);
            var writerSer = new DataTableWriterSerializer(txtFolder + Path.DirectorySeparatorChar + "matchedFeatures.txt", 
                serFolder + Path.DirectorySeparatorChar + "matchedFeatures.ser", mqpar.verboseColumnHeaders);
            MatchedFeatureTableM.CreateColumns(writerSer, mqpar);
            MatchedFeatureTableM.Fill(writerSer, cd, mqpar);
            writerSer.Close();
            cd.MatchedFeaturesTableFilePos = writerSer.GetFilePos();
            cd.WriteMatchedFeaturesTableFilePos();
        }

        /// <summary>
        /// Filled by EvidenceTableM but written under the name identifiedFeatures, and its
        /// positions are saved as IdentifiedFeaturesTableFilePos.
        /// </summary>
        internal static void WriteTablesEvidence(String mqparFile, string combinedFolder, string txtFolder, string serFolder) {
            DorleRaMParams mqpar = DorleRaMParams.Read(mqparFile);
            CombinedDataM cd = new CombinedDataM(combinedFolder);
            var writerSer = new DataTableWriterSerializer(txtFolder + Path.DirectorySeparatorChar + "identifiedFeatures.txt", 
                serFolder + Path.DirectorySeparatorChar + "identifiedFeatures.ser", mqpar.verboseColumnHeaders);
            EvidenceTableM.CreateColumns(writerSer, cd, mqpar);
            EvidenceTableM.Fill(writerSer, cd, mqpar);
            writerSer.Close();
            cd.IdentifiedFeaturesTableFilePos = writerSer.GetFilePos();
            cd.WriteIdentifiedFeaturesTableFilePos();
        }

        /// <summary>
        /// Splits index into a raw-file part and a table-kind part. With 3 files, index 7 gives
        /// fileIndex 7 % 3 = 1 and tableIndex 7 / 3 = 2, which writes the peaks partial for the
        /// second file. Table kinds are ordered msmsScans, isotopePatterns, peaks, msScans,
        /// mzRange, and a tableIndex above 4 throws. With no raw files, the modulo throws
        /// DivideByZeroException.
        /// </summary>
        internal static void WriteRemainingTables(int index, string mqparFile, string combinedFolder, string txtFolder, string serFolder) {
            DorleRaMParams mqpar = DorleRaMParams.Read(mqparFile);
            int fileCount = mqpar.FilePaths.Length;
            int fileIndex = index % fileCount;
            int tableIndex = index / fileCount;
            switch (tableIndex) {
                case 0:
                    // Each partial file is named after its table with "_" and the file index
                    // appended. Any such file from an earlier run is deleted before writing. This
                    // name uses Suffix.msmsScansTxt, and FinishTables collapses with the same
                    // constant, so the two must stay aligned.
                    string msmsScansFilenameTxt = txtFolder + Path.DirectorySeparatorChar + Suffix.msmsScansTxt + "_" + fileIndex;
                    if (File.Exists(msmsScansFilenameTxt)) {
                        File.Delete(msmsScansFilenameTxt);
                    }
                    string msmsScansFilenameSer = serFolder + Path.DirectorySeparatorChar + "msmsScans.ser" + "_" + fileIndex;
                    if (File.Exists(msmsScansFilenameSer)) {
                        File.Delete(msmsScansFilenameSer);
                    }
                    FillMsmsScansTable(msmsScansFilenameTxt, msmsScansFilenameSer, mqpar, fileIndex, combinedFolder);
                    break;
                case 1:
                    string isotopePatternsFilenameTxt = txtFolder + Path.DirectorySeparatorChar + "isotopePatterns.txt" + "_" + fileIndex;
                    if (File.Exists(isotopePatternsFilenameTxt)) {
                        File.Delete(isotopePatternsFilenameTxt);
                    }
                    string isotopePatternsFilenameSer = serFolder + Path.DirectorySeparatorChar + "isotopePatterns.ser" + "_" + fileIndex;
                    if (File.Exists(isotopePatternsFilenameSer)) {
                        File.Delete(isotopePatternsFilenameSer);
                    }
                    FillIsotopePatternsTable(isotopePatternsFilenameTxt, isotopePatternsFilenameSer, fileIndex, combinedFolder, mqpar);
                    break;
                case 2:
                    string peaksFilenameTxt = txtFolder + Path.DirectorySeparatorChar + "peaks.txt" + "_" + fileIndex;
                    if (File.Exists(peaksFilenameTxt)) {
                        File.Delete(peaksFilenameTxt);
                    }
                    string peaksFilenameSer = serFolder + Path.DirectorySeparatorChar + "peaks.ser" + "_" + fileIndex;
                    if (File.Exists(peaksFilenameSer)) {
                        File.Delete(peaksFilenameSer);
                    }
                    FillPeaksTable(peaksFilenameTxt, peaksFilenameSer, fileIndex, combinedFolder, mqpar);
                    break;
                case 3:
                    string msScansFilenameTxt = txtFolder + Path.DirectorySeparatorChar + "msScans.txt" + "_" + fileIndex;
                    if (File.Exists(msScansFilenameTxt)) {
                        File.Delete(msScansFilenameTxt);
                    }
                    string msScansFilenameSer = serFolder + Path.DirectorySeparatorChar + "msScans.ser" + "_" + fileIndex;
                    if (File.Exists(msScansFilenameSer)) {
                        File.Delete(msScansFilenameSer);
                    }
                    FillMsScansTable(msScansFilenameTxt, msScansFilenameSer, mqpar, fileIndex, combinedFolder);
                    break;
                case 4:
                    string mzRangeFilenameTxt = txtFolder + Path.DirectorySeparatorChar + "mzRange.txt" + "_" + fileIndex;
                    if (File.Exists(mzRangeFilenameTxt)) {
                        File.Delete(mzRangeFilenameTxt);
                    }
                    string mzRangeFilenameSer = serFolder + Path.DirectorySeparatorChar + "mzRange.ser" + "_" + fileIndex;
                    if (File.Exists(mzRangeFilenameSer)) {
                        File.Delete(mzRangeFilenameSer);
                    }
                    FillMzRangeTable(mzRangeFilenameTxt, mzRangeFilenameSer, mqpar, fileIndex, combinedFolder);
                    break;
                default:
                    throw new Exception("Never get here.");
            }
        }

        /// <summary>
        /// Writes the position list in binary to the named file and closes the writer. Callers name
        /// this file after the partial text file with "Pos" appended.
        /// </summary>
        static void WriteFilePos(IList<long> filePos, string name) {
            BinaryWriter binaryWriter = FileUtils.GetBinaryWriter(name);
            FileUtils.Write(filePos, binaryWriter);
            binaryWriter.Close();
        }

        /// <summary>
        /// Writes one raw file's part of the peaks table using that file's group parameters. The
        /// writer is told whether this is a later file (fileIndex &gt; 0), and the file's raw path
        /// is taken from FilePaths at the same index.
        /// </summary>
        internal static void FillPeaksTable(string filenameTxt, string filenameSer, int fileIndex, string combinedFolder, DorleRaMParams mqpar) {
            CombinedDataM cd = new CombinedDataM(combinedFolder);
            GroupParamsM groupPars = mqpar.GetGroupParamsForFile(fileIndex);
            DataTableWriterSerializer writerSer = new DataTableWriterSerializer(filenameTxt, filenameSer, fileIndex > 0, true, 
                mqpar.verboseColumnHeaders);
            PeaksTable.CreateColumns(writerSer, mqpar); 
            PeaksTable.FillTable(writerSer, mqpar.FilePaths[fileIndex], cd, mqpar, groupPars);
            // For the per-file tables, positions are saved to the side file before the writer is
            // closed, whereas the whole-run tables read them after Close.
            WriteFilePos(writerSer.GetFilePos(), filenameTxt + "Pos");
            writerSer.Close();
        }

        /// <summary>
        /// Same sequence as the peaks partial, with columns and rows from IsotopePatternsTable.
        /// FinishTables later stores these positions under the all-peptides slot.
        /// </summary>
        internal static void FillIsotopePatternsTable(string filenameTxt, string filenameSer, int fileIndex, string combinedFolder, DorleRaMParams mqpar) {
            CombinedDataM cd = new CombinedDataM(combinedFolder);
            GroupParamsM groupPars = mqpar.GetGroupParamsForFile(fileIndex);
            DataTableWriterSerializer writerSer = new DataTableWriterSerializer(filenameTxt, filenameSer, 
                fileIndex > 0, true, mqpar.verboseColumnHeaders);
            IsotopePatternsTable.CreateColumns(writerSer, mqpar);
            IsotopePatternsTable.FillTable(writerSer,  mqpar.FilePaths[fileIndex], cd, mqpar, groupPars);
            WriteFilePos(writerSer.GetFilePos(), filenameTxt + "Pos");
            writerSer.Close();
        }

        /// <summary>
        /// The MS/MS scans partial does not use group parameters. The file index is passed to
        /// FillTable alongside the raw path.
        /// </summary>
        internal static void FillMsmsScansTable(string filenameTxt, string filenameSer, DorleRaMParams mqpar, int index, string combinedFolder) {
            CombinedDataM cd = new CombinedDataM(combinedFolder);
            DataTableWriterSerializer writerSer = new DataTableWriterSerializer(filenameTxt, filenameSer, 
                index > 0, true, mqpar.verboseColumnHeaders);
            MsmsScansTableM.CreateColumns(writerSer, mqpar);
            MsmsScansTableM.FillTable(writerSer, mqpar.FilePaths[index], index, cd, mqpar);
            WriteFilePos(writerSer.GetFilePos(), filenameTxt + "Pos");
            writerSer.Close();
        }

        /// <summary>
        /// The MS scans column set depends on whether the combined data has MS/MS scans. The fill
        /// itself gets the group parameters but not the combined data.
        /// </summary>
        internal static void FillMsScansTable(string filenameTxt, string filenameSer, DorleRaMParams mqpar, int index, string combinedFolder) {
            CombinedDataM cd = new CombinedDataM(combinedFolder);
            DataTableWriterSerializer writerSer = new DataTableWriterSerializer(filenameTxt, filenameSer,
                index > 0, true, mqpar.verboseColumnHeaders);
            MsScansTableM.CreateColumns(writerSer, cd.HasMsms, mqpar);
            MsScansTableM.FillTable(writerSer, mqpar.FilePaths[index], index, 
                mqpar.GetGroupParamsForFile(index), mqpar);
            WriteFilePos(writerSer.GetFilePos(), filenameTxt + "Pos");
            writerSer.Close();
        }

        /// <summary>
        /// The m/z range columns are built from the combined data, and the fill receives both the
        /// combined data and the file's group parameters.
        /// </summary>
        internal static void FillMzRangeTable(string filenameTxt, string filenameSer, DorleRaMParams mqpar, int index, string combinedFolder) {
            CombinedDataM cd = new CombinedDataM(combinedFolder);
            DataTableWriterSerializer writerSer = new DataTableWriterSerializer(filenameTxt, filenameSer,
                index > 0, true, mqpar.verboseColumnHeaders);
            MzRangeTableM.CreateColumns(writerSer, cd);
            MzRangeTableM.FillTable(writerSer, mqpar.FilePaths[index], index, cd, mqpar.GetGroupParamsForFile(index));           
            WriteFilePos(writerSer.GetFilePos(), filenameTxt + "Pos");
            writerSer.Close();
        }

        #endregion

        /// <summary>
        /// Must run after every WriteTables task has finished. For each per-file table,
        /// CollapseFiles is called with a fresh LongList to combine the fileCount partials named
        /// with the same base names used above, and the resulting positions are stored in
        /// CombinedDataM. The lists are never reused between tables, so one table's positions do
        /// not mix with another's.
        /// </summary>
        public static void FinishTables(string combinedFolder, string mqparFile) {
            DorleRaMParams mqpar = DorleRaMParams.Read(mqparFile);
            string txtFolder = Path.Combine(combinedFolder, "txt");
            string serFolder = Path.Combine(combinedFolder, "ser");
            CombinedDataM cd = new CombinedDataM(combinedFolder);
            int fileCount = mqpar.FilePaths.Length;
            LongList<long> pos = new LongList<long>();
            DorleRaUtils.CollapseFiles(pos, txtFolder, serFolder, fileCount, Suffix.msmsScansTxt, "msmsScans.ser");
            cd.SetMsmsScansTableFilePos(pos.ToArray());
            pos = new LongList<long>();
            DorleRaUtils.CollapseFiles(pos, txtFolder, serFolder, fileCount, "msScans.txt", "msScans.ser");
            cd.SetMsScansTableFilePos(pos.ToArray());
            pos = new LongList<long>();
            DorleRaUtils.CollapseFiles(pos, txtFolder, serFolder, fileCount, "peaks.txt", "peaks.ser");
            cd.SetPeaksTableFilePos(pos.ToArray());
            pos = new LongList<long>();
            DorleRaUtils.CollapseFiles(pos, txtFolder, serFolder, fileCount, "isotopePatterns.txt", "isotopePatterns.ser");
            // The isotope-pattern positions go to the all-peptides slot, which matches
            // PrepareTables clearing the all-peptides indices for this table.
            cd.SetAllPeptidesTableFilePos(pos.ToArray());
            pos = new LongList<long>();
            DorleRaUtils.CollapseFiles(pos, txtFolder, serFolder, fileCount, "mzRange.txt", "mzRange.ser");
            cd.SetMzRangeTableFilePos(pos.ToArray());
            // Reads the collapsed peaks.txt, so it has to stay after the peaks collapse above.
            FeatureDetectionMUtil.MergeLibraryAndData(1, Path.Combine(txtFolder, "peaks.txt"), Path.Combine(txtFolder, "compositionsNew.txt"));
        }
    }
}
