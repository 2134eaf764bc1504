/*
 * Fill first walks all evidences once, counting identified MS/MS scans and distinct sequences per
 * raw file. It then opens each raw file to read its MS1 and MS2 scan counts and adds one row per
 * file through AddRow, followed by a Total row. The column names that AddRow writes must match
 * those defined in CreateColumns. GetRowData reads rows back from the session, and the row count
 * is fixed when the table is built.
 */
using System.Collections.Generic;
using BaseLibS.Num;
using BaseLibS.Table;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;
using DorleRaLibS.Domains.Peptides.Data;
using MsLib.Data.Evidence;
using MsLib.Data.ModPep;
using MsLib.Data.Protein;
using MsLib.Data.Peptide;

namespace DorleRaLibS.Domains.Peptides.Table
{
    /// <summary>
    /// One row per raw file and a closing "Total" row: how many MS and MS/MS scans were taken,
    /// how many MS/MS scans identified a peptide, and how many distinct peptide sequences each
    /// file identified. The pipeline writes it (Fill); the viewer shows the written rows through
    /// the session.
    /// </summary>
    public class SummaryTable : VirtualDataTable
    {
        private readonly ISummaryTableData serverSession;

        /// <summary>
        /// The row count is taken once, here, from the session, which is dereferenced in the base
        /// call and so must not be null.
        /// </summary>
        public SummaryTable(string name, ISummaryTableData serverSession) : base(name, "", serverSession.GetSummaryTableCount())
        {
            this.serverSession = serverSession;
        }

        public override object[] GetRowData(long row)
        {
            return serverSession.GetSummaryTableRow(row);
        }

        public static void CreateColumns(ITable table, ICombinedDataProvider combinedData, DorleRaParams mqpar)
        {
            table.AddColumn("Raw file", 150, ColumnType.Text, "The raw file processed.");
            table.AddColumn("Experiment", 100, ColumnType.Text, "The experiment the raw file belongs to.");
            table.AddColumn("MS", 70, ColumnType.Integer, "The number of MS scans.");
            table.AddColumn("MS/MS", 70, ColumnType.Integer, "The number of MS/MS scans.");
            table.AddColumn("MS/MS Identified", 70, ColumnType.Integer, "The number of MS/MS scans that identified a peptide.");
            table.AddColumn("MS/MS Identified [%]", 70, ColumnType.Double, "The percentage of MS/MS scans that identified a peptide.");
            table.AddColumn("Peptide Sequences Identified", 70, ColumnType.Integer, "The number of distinct peptide sequences identified.");
        }

        public static void Fill(IDataTable table, CombinedData combinedData, DorleRaParams mqpar, string combinedFolder, bool isTims)
        {
            int nfiles = mqpar.FilePaths.Length;
            var identified = new int[nfiles];
            // The extra set at index nfiles collects sequences from every file. The total
            // therefore counts each distinct sequence once: a sequence seen in two files adds 1 to
            // each file's row but only 1 to Total.
            var sequences = new HashSet<string>[nfiles + 1];
            for (int i = 0; i < sequences.Length; i++)
            {
                sequences[i] = new HashSet<string>();
            }
            for (int i = 0; i < combinedData.EvidenceCount; i++)
            {
                AbstractEvidence evidence = combinedData.GetEvidenceAt(i, out ModificationSpecificPeptide _, out IdentifiedPeptide peptide);
                // Evidences without MS/MS hits add nothing to the identified counts or to the
                // sequence sets.
                if (evidence.MsmsHits.Count == 0)
                {
                    continue;
                }
                // Every MS/MS hit counts as one identified scan, and RawFileIndex must lie between
                // 0 and nfiles - 1.
                identified[evidence.RawFileIndex] += evidence.MsmsHits.Count;
                sequences[evidence.RawFileIndex].Add(peptide.Sequence);
                sequences[nfiles].Add(peptide.Sequence);
            }
            int totalMs = 0, totalMsms = 0;
            for (int i = 0; i < nfiles; i++)
            {
                GenericRun run = isTims ? (GenericRun) new TimsRun(mqpar.FilePaths[i], false) : new Run(mqpar.FilePaths[i]);
                GenericRunLayer layer = run.GetPosLayerGeneric();
                int ms = layer.RawFileLayer.Ms1Count;
                int msms = layer.RawFileLayer.Ms2Count;
                // The layer is disposed once its two counts are read and before the next raw file
                // is opened.
                layer.Dispose();
                totalMs += ms;
                totalMsms += msms;
                AddRow(table, mqpar.GetFileNameWithoutExtension(i), mqpar.HasExperiments ? mqpar.Experiments[i] : "", ms, msms,
                    identified[i], sequences[i].Count);
            }
            // The total of identified scans is the plain sum of the per-file counts, unlike the
            // sequence total.
            int totalIdentified = 0;
            foreach (int n in identified)
            {
                totalIdentified += n;
            }
            AddRow(table, "Total", "", totalMs, totalMsms, totalIdentified, sequences[nfiles].Count);
        }

        private static void AddRow(IDataTable table, string rawFile, string experiment, int ms, int msms, int identified, int sequences)
        {
            DataRow2 row = table.NewRow();
            row["Raw file"] = rawFile;
            row["Experiment"] = experiment;
            row["MS"] = ms;
            row["MS/MS"] = msms;
            row["MS/MS Identified"] = identified;
            // For example, 1234 identified of 5000 MS/MS gives 24.68, rounded to 4 significant
            // digits. A file with no MS/MS scans gets 0 instead of a division by zero.
            row["MS/MS Identified [%]"] = msms > 0 ? NumUtils.RoundSignificantDigits(100.0 * identified / msms, 4) : 0;
            row["Peptide Sequences Identified"] = sequences;
            table.AddRow(row);
        }
    }
}
