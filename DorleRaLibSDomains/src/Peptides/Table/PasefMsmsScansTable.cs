/*
 * Builds and serves a table of PASEF MS/MS precursor records taken from Bruker TDF raw data.
 * CreateColumns declares the columns, and FillTable reads the frame MS/MS records of one raw file
 * and appends one row for each. A table instance reads its row count once from the session proxy
 * and fetches each row from it on demand.
 */
using System.IO;

using BaseLibS.Ms;
using BaseLibS.Ms.Data.Protein;
using BaseLibS.Table;

using DorleRaLibS.Domains.Peptides.Data;
using DorleRaLibS.Base;
using DorleRaLibS.Domains.Peptides.Basic;

using MsLib.Util;

using PluginRawBrukerTdf;

namespace DorleRaLibS.Domains.Peptides.Table {
    public class PasefMsmsScansTable : VirtualDataTable {
        private readonly IServerSessionProxy serverSession;

        public PasefMsmsScansTable(string name, IServerSessionProxy serverSession)
            : base(name, "", serverSession.GetShotgunPasefMsmsScansTableCount()) {
            this.serverSession = serverSession;
        }

        public override object[] GetRowData(long row) {
            return serverSession.GetShotgunPasefMsmsScansTableRow(row);
        }

        public static void CreateColumns(DataTableWriterSerializer table, DorleRaParams mqpar) {
            table.AddColumn("Raw file", 120, ColumnType.Categorical, "Name of the RAW file the spectral MS/MS data was extracted from.");
            table.AddColumn("Frame", 70, ColumnType.Integer);
            table.AddColumn("Precursor", 70, ColumnType.Integer);
            table.AddColumn("IsolationMz", 70, ColumnType.Double);
            table.AddColumn("IsolationWidth", 70, ColumnType.Double);
            table.AddColumn("ScanNumBegin", 70, ColumnType.Integer);
            table.AddColumn("ScanNumEnd", 70, ColumnType.Integer);
            table.AddColumn("CollisionEnergy", 70, ColumnType.Double);
            table.AddColumn("Index", 70, ColumnType.Integer);
        }

        /// <summary>
        /// Raw files that are not BrukerTdfRawFile return without adding rows. Otherwise
        /// analysis.tdf in the raw folder is read through ReadFromSql, and each pasefFrameMsMsInfos
        /// entry becomes one row.
        /// </summary>
        public static void FillTable(DataTableWriterSerializer table, string rawFilePath, int index, ProteinSet proteinSet,
            DorleRaParams mqpar) {
            // The Run and its position layer are set up before the type check because pos supplies
            // the Raw file column.
            Run run = new Run(rawFilePath);
            var pos = run.GetPosLayer();
            var raw = run.RawFile;
            if (!(raw is BrukerTdfRawFile)) {
                return;
            }
            BrukerTdfRawFile rawTdf = (BrukerTdfRawFile)raw;
            string fileName = Path.Combine(rawTdf.Path, "analysis.tdf");
            TdfRawFileData tdfRawFileData = BrukerTdfRawFile.ReadFromSql(fileName);
            var pasefFrameMsMsInfos = tdfRawFileData.pasefFrameMsMsInfos;
            for (int i = 0; i < pasefFrameMsMsInfos.Length; i++) {
                var row = table.NewRow();
                var pasefFrameMsMsInfo = pasefFrameMsMsInfos[i];
                row["Raw file"] = pos.RawFileName;
                row["Frame"] = pasefFrameMsMsInfo.Frame;
                row["Precursor"] = pasefFrameMsMsInfo.Precursor;
                // The IsolationMz column is filled from TriggerMass.
                row["IsolationMz"] = pasefFrameMsMsInfo.TriggerMass;
                row["IsolationWidth"] = pasefFrameMsMsInfo.IsolationWidth;
                row["ScanNumBegin"] = pasefFrameMsMsInfo.ScanNumBegin;
                row["ScanNumEnd"] = pasefFrameMsMsInfo.ScanNumEnd;
                row["CollisionEnergy"] = pasefFrameMsMsInfo.CollisionEnergy;
                // Index is the zero-based position in pasefFrameMsMsInfos, so the third record
                // gets 2.
                row["Index"] = i;
                table.AddRow(row);
            }
        }
    }
}
